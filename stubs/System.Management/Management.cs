// Stand-in for the WMI classes of System.Management that htmlEdit calls, for running under Mono,
// whose own System.Management throws NotImplementedException from ManagementObjectSearcher.Get().
// Only Win32_SystemEnclosure is answered: one enclosure whose SerialNumber is the machine's chassis
// serial from /sys/class/dmi/id/chassis_serial, or no enclosure where that file can't be read.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		private const string ChassisSerialFile = "/sys/class/dmi/id/chassis_serial";
		private string m_query;

		public ManagementObjectSearcher(string queryString)
		{
			m_query = queryString;
		}

		public ManagementObjectCollection Get()
		{
			ManagementObjectCollection objects = new ManagementObjectCollection();
			if (m_query.IndexOf("FROM Win32_SystemEnclosure", StringComparison.OrdinalIgnoreCase) < 0)
			{
				return objects;
			}
			try
			{
				ManagementObject enclosure = new ManagementObject();
				enclosure.Properties["SerialNumber"] = File.ReadAllText(ChassisSerialFile).Trim();
				objects.Add(enclosure);
			}
			catch (Exception)
			{
				// no readable chassis serial: no enclosure
			}
			return objects;
		}
	}

	public class ManagementObjectCollection : List<ManagementObject>
	{
	}

	public class ManagementObject
	{
		internal Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object GetPropertyValue(string propertyName)
		{
			return Properties[propertyName];
		}
	}
}
