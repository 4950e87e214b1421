using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Management;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;

namespace htmlEdit
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private static string m_sdr = "C:\\torritix.sdr";//windows check
		private static string m_companyLine = "is cust_ref";
		private static string m_countryLine = "hw destination";
		private static string m_host = "";
		private static string m_st;
		private static string m_country;
		private static string m_company;

		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section,string key,string def, StringBuilder retVal,int size,string filePath);
		[DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string section,string key,string val,string filePath);

		private static void WriteIniValue(string filename,string Section,string Key,string Value)
		{
			WritePrivateProfileString(Section,Key,Value,filename);
		}

		private static string ReadIniString(string fileName,string Section,string Key)
		{
			StringBuilder ret = new StringBuilder(255);
			// Values longer than the 255-character buffer come back truncated.
			GetPrivateProfileString(Section,Key,"NULL",ret,255,fileName);
			return ret.ToString();
		}
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.Size = new System.Drawing.Size(300,300);
			this.Text = "Form1";
		}
		#endregion


		[STAThread]
		static void Main() 
		{
			try
			{
				//	REM - Save off date
					retrieveSystemValues();
					// Save failures are swallowed inside, so the page update still runs.
					saveSystemValues();

				//	
				//	REM - Update the html with the appropriate values.
				updateHTML();
			}
			catch(Exception)
			{
				return;
			}
		}

		private static int updateHTML()
		{
			try
			{
				string[] args = Environment.GetCommandLineArgs(); 
				if(args.Length > 1)
				{
					string fileIni = Application.StartupPath + "\\config.ini";

					//get host from the ini....
					m_host = ReadIniString(fileIni,"Default","host");
				
					// "NULL" is the default ReadIniString returns for a missing key, so without a
					// configured host the page is left untouched.
					if(m_host != "NULL")
					{
						//	step 1 - open the file for editing....
						string fileName = "";
						string contents = "";
						// Arguments are rejoined with single spaces so an unquoted path containing
						// spaces still works. args[0] is the program itself.
						for(int i = 1; i < args.Length; i++)
						{
							fileName += args[i] + " ";
						}
						fileName = fileName.Trim();

						// Each placeholder is replaced in full, so a second run finds nothing to
						// change.
						string originalHost = "%HOST%";
						string originalST = "st=" + m_st;
						string otherSTPossibilities = "st=%xyzst%";
						string originalCt = "ct=" + m_country;
						string otherCtPossibilities = "ct=%xyzct%";
						string originalCID = "cid=" + m_company;
						string otherCID = "cid=%xyzcid%";

						StreamReader sr = new StreamReader (fileName);
						contents = sr.ReadToEnd();
						sr.Close();

						//STEP 2 - replace things in the contents..
						contents = contents.Replace(originalHost,m_host);

						contents = contents.Replace(otherSTPossibilities,originalST);

						contents = contents.Replace(otherCtPossibilities, originalCt);

						contents = contents.Replace(otherCID, originalCID);

						//write out to the file...
						StreamWriter sw = new StreamWriter(fileName);
						sw.Write(contents);
						sw.Close();
					}

				}
			}
			catch(Exception)
			{
				// Returns 0 on any failure. Otherwise returns 1, even when nothing was changed.
				return 0;
			}

			return 1;
		}

		private static void retrieveSystemValues()
		{
			retrieveST();

			retrieveCountry();

			retrieveCompanyID();
		}

		private static void retrieveST()
		{
			try
			{
				m_st = "na";
				ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_SystemEnclosure");
				ManagementObjectCollection sysEnclosures = searcher.Get();
				// Only the first enclosure's serial number is used. Without one, "na" remains.
				foreach (ManagementObject obj in sysEnclosures) 
				{
					m_st = (string)obj.GetPropertyValue("SerialNumber");                    					
					break;
				}
			}
			catch(Exception)
			{
				m_st = "na";
			}
		}

		private static void retrieveCountry()
		{
			try
			{
				m_country = "ctna";
				string line;
				bool done= false;
				using (StreamReader sr = new StreamReader (m_sdr))
				while(done == false)
				{
					line = sr.ReadLine();
					if (line == null)
					{
						done = true;
					}
					else if(line.ToLower().IndexOf(m_countryLine) > -1) 
					{
						done = true;
						string[] values =  line.Split(" ".ToCharArray());
						// The line is split on single spaces, so "hw destination XX" yields the
						// value at index 2. Extra spaces add empty entries and shift it; fewer
						// than three parts throws, and the catch restores "ctna".
						m_country = values[2];
					}
				}
			}
			catch(Exception)
			{
				m_country = "ctna";
			}
		}

		private static void retrieveCompanyID()
		{
			try
			{
				m_company = "na";
				string line;
				bool done= false;
				using (StreamReader sr = new StreamReader (m_sdr))
				while(done == false)
				{
					line = sr.ReadLine();
					if (line == null)
					{
						done = true;
					}
					else if(line.ToLower().IndexOf(m_companyLine) > -1) 
					{
						done = true;
						string[] values =  line.Split(" ".ToCharArray());
						// Same layout as the country line: the third space-separated word. A short
						// line throws and leaves "na".
						m_company = values[2];
					}
				}
			}
			catch(Exception)
			{
				m_company = "na";
			}
		}

		private static void saveSystemValues()
		{
			try
			{
				string file = "C:\\Torritix\\torritix.cae";//windows
				//Add The dir....
				System.IO.Directory.CreateDirectory("C:\\Torritix");//windows

				WriteIniValue(file,"Default","serviceTag",m_st);
				WriteIniValue(file,"Default","destCountry",m_country);
				WriteIniValue(file,"Default","companyID",m_company);
			}
			catch(Exception)
			{
			}
		}
	}
}
