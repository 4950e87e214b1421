/*
 * Resolves the per-user, per-provider registry locations and data folders for a sprocket, and
 * reads the XML content stored under them. SSContext holds a user name and a provider id, and
 * builds every registry path and directory from those two values. SSSprocket creates that context
 * in its constructor, takes its name from the subclass, and sends log messages to a
 * caller-supplied handler. SSContentHandler adds a content identifier, and with it a content
 * directory. Inside that directory it lists message folders named "guid.version" and loads their
 * XML files.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using Microsoft.Win32;
using System.Security.Principal;
using System.Xml;
using System.Xml.XPath;
using System.IO;

namespace TordaFen.Agent.Sprocket
{
	public class SSContext
	{
		const string ProviderRegpath = @"SOFTWARE\TordaFen\ProviderList\";
		const string ShellFolderReg = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
		const string ContentDir = @"data";

		public string Username 
		{ 
			get { return m_username; }
			set { m_username = value; }
		}

		public string ProviderID
		{
			get { return m_providerid; }
			set { m_providerid = value; }
		}

		private string m_username = "";
		private string m_providerid = "";

		public SSContext(string userName, string providerID)
		{
			m_username = userName;
			m_providerid = providerID;
		}

		/// <summary>
		/// An empty user name or "SYSTEM" (any case) reads the machine-wide "Common AppData" folder
		/// from HKLM. Any other name reads "Local AppData" from Registry.CurrentUser, which belongs
		/// to the account running the process, not to m_username. If the key is missing, the result
		/// is "".
		/// </summary>
		public string GetLocalAppDataDir() 
		{
			string LADataDir = "";
			if(String.Compare(m_username, "SYSTEM", true) == 0 || String.Compare(m_username, "") == 0) 
			{
				RegistryKey CommonLocalAppDataKey = Registry.LocalMachine.OpenSubKey(ShellFolderReg);
				if(CommonLocalAppDataKey != null)
				{
					LADataDir = CommonLocalAppDataKey.GetValue("Common AppData", "").ToString();
					CommonLocalAppDataKey.Close();
				}
			}
			else 
			{
                RegistryKey UserLocalAppDataKey = Registry.CurrentUser.OpenSubKey(ShellFolderReg);
				if(UserLocalAppDataKey != null)
				{
					LADataDir = UserLocalAppDataKey.GetValue("Local AppData", "").ToString();
					UserLocalAppDataKey.Close();
				}
			}
			return LADataDir;
		}

		public string GetInstallDir() 
		{
			string sInstallDir = "";
			// A missing key or value leaves sInstallDir as "", so callers get an empty string
			// rather than null.
			GetProviderPrefAsString("InstallPaths", "ProgramRoot", ref sInstallDir);
			return sInstallDir;
		}

		public string MacroReplace(string strToMacroReplace)
		{
			// Lowercasing first makes the macro match ignore case, but the whole result comes back
			// in lowercase except for the text that is substituted in.
			string sRet = strToMacroReplace.ToLower();

			// %programroot%
			sRet = sRet.Replace("%programroot%", GetInstallDir());
			
			// %providerid%
			sRet = sRet.Replace("%providerid%", m_providerid);
			
			// environment variables, e.g. %programfiles%
			sRet = System.Environment.ExpandEnvironmentVariables(sRet);

			return sRet;
		}

		public string GetProviderRegRoot()
		{
			return @"Software\TordaFen\ProviderList\" + m_providerid;
		}

		/// <summary>
		/// Reads from HKLM under GetProviderRegRoot(), while SetPrefString and SetPrefDword write
		/// to HKCU under GetFullRegPath(), so values written here are not read back by this method.
		/// It returns false and sets outVal to "" when either the key or the value is absent.
		/// </summary>
		public bool GetProviderPrefAsString(string keyPath, string valueName, ref string outVal)
		{
			string fullRegPath = GetProviderRegRoot() + @"\" + keyPath;
			RegistryKey rk = Registry.LocalMachine.OpenSubKey( fullRegPath );
			if (rk != null)
			{
				object regVal = rk.GetValue(valueName);
				rk.Close();

				if (regVal != null)
				{
					outVal = regVal.ToString();
				}
				else
				{
					outVal = "";
					return false;
				}
			}
			else
			{
				outVal = "";
				return false;
			}

			return true;
		}

		public bool SetPrefString(string keypath, string valname, string val)
		{
			string fullRegPath = GetFullRegPath(keypath); 
			RegistryKey rk = Registry.CurrentUser.CreateSubKey(fullRegPath);

			if(rk != null)
			{
				// The string overload makes SetValue store the value as REG_SZ. SetPrefDword
				// passes an int, which is stored as REG_DWORD.
				rk.SetValue(valname, val);
				rk.Close();
			}
			else
			{
				return false;
			}

			return true;
		}

		public bool SetPrefDword(string keypath, string valname, int val)
		{
			string fullRegPath = GetFullRegPath(keypath); 
			RegistryKey rk = Registry.CurrentUser.CreateSubKey(fullRegPath);

			if(rk != null)
			{
				rk.SetValue(valname, val);
				rk.Close();
			}
			else
			{
				return false;
			}

			return true;
		}

		public string GetFullRegPath(string keypath)
		{
			return ProviderRegpath + m_providerid + @"\users\" + m_username + @"\" + keypath;
		}

		public string GetContentDir(string contentIdentifier)
		{
			string localAppDataDir = GetLocalAppDataDir();
			string retVal = "";
			// With no app data folder there is no base to build on, so the content directory is ""
			// and no relative path is returned.
			if(String.Compare(localAppDataDir, "") == 0)
			{
				retVal = "";
			}
			else
			{
				if(!localAppDataDir.EndsWith(@"\")) localAppDataDir = localAppDataDir + @"\";
				// For app data "C:\X", provider "p1", user "bob" and identifier "news", this gives
				// C:\X\TordaFen\p1\bob\data\news.
				retVal = localAppDataDir + @"TordaFen\" + m_providerid + @"\" + m_username + @"\" + ContentDir + @"\" + contentIdentifier;
			}
            
			return retVal;
		}
    }
    
    public abstract class SSSprocket
    {
        public delegate void LogHandler(int messageType, string message);

        /// <summary>
        /// These are single-bit flags (1, 2, 4, 8, 16), which lets a handler test the level with a
        /// mask.
        /// </summary>
        const int Debug_Type  = 0x0001;
        const int Info_Type   = 0x0002;
        const int Warn_Type   = 0x0004;	
        const int Error_Type  = 0x0008;
        const int Fatal_Type  = 0x0010;

        public SSContext m_context;
        /// <summary>
        /// The Log* helpers call this handler without a null check, so the constructor must receive
        /// a non-null handler before any logging happens.
        /// </summary>
        protected SSSprocket.LogHandler m_logHandler;
        protected string m_sprocketName ;
        public string m_sprocketRegPath;

        protected abstract string GetSprocketName();

        protected void LogDebug(string message)
        {
            m_logHandler(Debug_Type, message);
        }

        protected void LogInfo(string message)
        {
            m_logHandler(Info_Type, message);
        }

        protected void LogWarn(string message)
        {
            m_logHandler(Warn_Type, message);
        }

        protected void LogError(string message)
        {
            m_logHandler(Error_Type, message);
        }

        protected void LogFatal(string message)
        {
            m_logHandler(Fatal_Type, message);
        }

        public string Name
        {
            get { return m_sprocketName; }
        }

        public SSContext Context
        {
            get { return m_context; }
            set { m_context = value; }
        }

        public string RegistrySubkey
        {
            get { return m_sprocketRegPath; }
        }

        /// <summary>
        /// This follows the same SYSTEM-or-empty test as GetLocalAppDataDir. Service contexts map
        /// to Sprtsvc and user contexts to Sprtcmd, and either one ends with the sprocket name.
        /// </summary>
        private string GetSprocketRegSubKey()
        {
            string retVal = "";
            if (String.Compare(m_context.Username, "SYSTEM", true) == 0 || String.Compare(m_context.Username, "") == 0)
            {
                retVal = @"Sprtsvc\Sprockets\" + m_sprocketName;
            }
            else
            {
                retVal = @"Sprtcmd\Sprockets\" + m_sprocketName;
            }

            return retVal;
        }

        protected SSSprocket(SSSprocket.LogHandler logHandler, string userName, string providerID)
        {
            m_logHandler = logHandler;
            m_context = new SSContext(userName, providerID);
            // This is a virtual call made from the base constructor, so the override runs before
            // the derived constructor body. It must not rely on fields that the derived class sets
            // there.
            m_sprocketName = GetSprocketName();
            // This has to follow the name assignment, because the subkey path is built from
            // m_sprocketName.
            m_sprocketRegPath = GetSprocketRegSubKey();
        }
    }

    public abstract class SSContentHandler : SSSprocket
    {
        //XML content node names
        protected const string XmlNodeRoot = "sprt";
        protected const string XmlNodeContentSet = "content-set";
        protected const string XmlNodeContent = "content";
        protected const string XmlNodeFieldSet = "field-set";
        protected const string XmlNodeField = "field";
        protected const string XmlNodeValue = "value";

        //XML attribute names
        protected const string XmlAttribName = "name";

        protected string m_contentIdentifier;
        protected string m_contentDir;

        /// <summary>
        /// A value type, so the copies stored in the ArrayList are independent. Its fields start
        /// out null until they are set.
        /// </summary>
        public struct SSContentItem
        {
            string version;
            string guid;
            string filename;

            public string Version
            {
                get { return version; }
                set { version = value; }
            }
			
            public string Guid
            {
                get { return guid; }
                set { guid = value; }
            }

            public string FullPath
            {
                get { return filename; }
                set { filename = value; }
            }
        }

        public abstract string GetContentIdentifier();

        public SSContentHandler(SSSprocket.LogHandler logHandler, string username, string providerid) : base(logHandler, username, providerid)
        {
            // Like GetSprocketName, the override runs before the derived class's own constructor.
            // m_contentDir therefore depends only on state the override can already see.
            m_contentIdentifier = this.GetContentIdentifier();
            m_contentDir = m_context.GetContentDir(m_contentIdentifier);
        }

        /// <summary>
        /// Returns false when the file does not exist or its XML is malformed, and in that case
        /// xmlDoc is left unassigned. Other I/O exceptions are not caught and propagate to the
        /// caller.
        /// </summary>
        public bool GetContentXML(string contentXmlFile, ref XPathDocument xmlDoc)
        {
            FileInfo contentFile = new FileInfo(contentXmlFile);

            if (contentFile.Exists)
            {
                try
                {
                    // Read through the file itself rather than as a URI, which would turn the
                    // backslashes of a path into separators where they are part of a file name.
                    using (FileStream contentStream = contentFile.OpenRead())
                    {
                        xmlDoc = new XPathDocument(contentStream);
                    }
                }
                catch (XmlException)
                {
                    LogError("Error reading content xml file:" + contentXmlFile);
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns an empty list when contentDir does not exist. The built paths are not checked,
        /// so an item may name an XML file that is absent.
        /// </summary>
        public ArrayList GetExistingContent(string contentDir)
        {
            ArrayList xmlFiles = new ArrayList();

            DirectoryInfo dirInfo = new DirectoryInfo(contentDir);
            if (dirInfo.Exists)
            {
                string[] splitContentFile;
                SSContentItem scItem;
                string folderPath;

                foreach (DirectoryInfo folderInfo in dirInfo.GetDirectories())
                {
                    // Folder names are read as "guid.version"; a folder whose name has no dot is
                    // not a message and is skipped, and any part after a second dot is dropped
                    // from Version and the file name.
                    splitContentFile = folderInfo.Name.Split('.');
                    if (splitContentFile.Length < 2) continue;
                    scItem = new SSContentItem();
                    scItem.Guid = splitContentFile[0];
                    scItem.Version = splitContentFile[1];

                    folderPath = folderInfo.FullName;
                    if (!folderPath.EndsWith(@"\")) folderPath += @"\" ;
                    // The folder "abc.2.1" gives Guid "abc", Version "2" and FullPath
                    // "<folder>\abc.2.xml".
                    scItem.FullPath = folderPath 
						+ splitContentFile[0] + "." + splitContentFile[1] + ".xml";

                    xmlFiles.Add(scItem);
                }
            }
            return xmlFiles;
        }
    }
}
