using System;
using System.Xml;
using System.Xml.XPath;

using System.Text.RegularExpressions;

using Microsoft.Win32;

using System.IO;
using System.Diagnostics;

using System.Collections;
using System.Collections.Generic;




namespace TordaFen.Agent.Sprocket 
{
    /// <summary>
    /// The implementation of the SSContentHanlder class for processing content
    /// for 'back2work' and 'AHW' applications.  This class is responsible for reading a messages.xml
    /// file, looking for new messages, and providing message functionality for downstream applications.
    /// </summary>
    public class SSSupportMessage : SSContentHandler   
    {
        // running registry triggers
        private ArrayList m_regTriggers = new ArrayList();

        private const string MessagesXMLFile = "messages.xml";

        // sprocket xml file details
        private const string XmlAttribGuid = "guid";
        private const string XmlAttribVersion = "ver";
        private const string XmlNodeMsgRoot = "sprt";
        private const string XmlNodeMessages = "msgs";
        private const string XmlNodeMessage = "msg";

        // Default value for time in an each process session (managed and synchrnoized content items) that
        // content is pulled (this is relative to 0 time which is when the user account is created)
        private const int Default_SlowFreqHours = 24; // 1 day

        // Trigger content fields
        private const string CntFldTriggerPath = "Trigger Executable";
        private const string CntFldTriggerType = "TriggerType";
        private const string CntFldTriggerHotkey = "Hotkey:::";
        private const string CntFldTriggerErrorText = "Trigger Definitions:::";
        private const string CntFldTriggerMsgDef = "Trigger Definitions:::";
        private const string CntFldRegTriggerMsgDef = "Trigger Definitions:::";

        // Trigger type guids (make sure any changes to the xml bom are reflected here)
        private const string TrigTypeErrorDialog = "ErrorDialog";
        private const string TrigTypeHotkey = "HotKey";
        private const string TrigTypeAdvanced = "Advanced";
        private const string TriggerHotkeyTypeGuid = "D2BD3FDF-A42A-4F6C-B202-A691167F8F27";
        private const string TriggerErrordlgTypeGuid = "562FA328-C782-48E8-A721-81FD6F5A5DE0";
        private const string TriggerAdvancedTypeGuid = "E1D25866-834B-4f6c-933D-FE023B6807FE";
        private const string TriggerRegistryTypeGuid = "4D409AE6-3F1D-48ea-82CC-861D795F6D7F";

        /// <summary>
        /// This is the base constructor for the ContentHandler class.  This class is used
        /// for reading a bom file in order to update sprocket controlled registry content.
        /// </summary>
        /// <param name="logHandler">
        /// LogHandler association (to sprocket logging).
        /// </param>
        /// <param name="username">Username owning the session.</param>
        ///  <param name="providerid">Provider ID owning the session.</param>

        public SSSupportMessage(SSSprocket.LogHandler logHandler, string username, string providerid)
            : base(logHandler, username, providerid)
        {
        }
        
        
        // ********************************** Methods to process and prepare triggers. ***********************************

        /// <summary>
        /// Starts a registry monitoring thread for each trigger definition of a registry trigger.
        /// Each definition holds seven '|' separated parts: type, hive, key path, value, value type,
        /// data and the command to run.  DWORD data is checked and converted before the thread is started.
        /// </summary>
        /// <param name="triggerID">Guid (and version number) of the trigger</param>
        /// <param name="triggerNodes">XML tree with the messages data</param>
        /// <returns>Always true.</returns>
        public bool AddRegistryTrigger(string triggerID, XPathNavigator triggerNodes)
        {
            XPathNodeIterator rit = triggerNodes.Select("field[starts-with(@name,'Trigger Definitions:::')]");

            while (rit.MoveNext())
            {
                string msgDef = rit.Current.Value;

                string[] parts = msgDef.Split('|');

                if (parts.Length == 7)
                {
                    // Get the parts
                    string type     = parts[0]; // New Key/Del Val/Add Key/Chg Val/Del Key
                    string hkey     = parts[1]; // HKEY to observe (HKCU, HKLM)
                    string keypath  = parts[2]; // Registry key to observe
    	            string cmdstr   = parts[6]; // Command that replaces supportmessage triggerpath

                    // Get sub-key if appropriate
                    SupportMessage.Triggers.SSRegistryTrigger ssTrigger = null;

                    if ( type == SupportMessage.Triggers.SSRegistryTrigger.REG_TRIGGER_ADDKEY || type == SupportMessage.Triggers.SSRegistryTrigger.REG_TRIGGER_DELKEY )
                    {
                        // Pull off SubKey
                        string[] keys = keypath.Split('\\');
                        keypath = string.Join( "\\", keys, 0, keys.Length - 1 );
                        ssTrigger = new SupportMessage.Triggers.SSRegistryTrigger( hkey + "\\" + keypath );
                        ssTrigger.SubKey = keys[keys.Length-1];
                    }
                    else
                    {
                        ssTrigger = new SupportMessage.Triggers.SSRegistryTrigger( hkey + "\\" + keypath );
                        ssTrigger.SubKey = null;
                    }

				    ssTrigger.Type = type;
				    ssTrigger.Logger = new TordaFen.Agent.Sprocket.SupportMessage.Triggers.SSRegistryTrigger.LogHandler( m_logHandler.Invoke );
                    ssTrigger.Value = parts[3];
				    ssTrigger.ValueType = parts[4];
				    ssTrigger.Data = parts[5];
					
					bool valueTypeOK = false;

					string pattern = "";
					RegexOptions ro = RegexOptions.IgnoreCase;
					Regex regex = null;

					switch ( ssTrigger.ValueType )
					{
						case "REG_DWORD" :
							pattern = @"[\*\+\?\.\-\{\}\[\]\(\)]+";
							regex = new Regex(pattern, ro);
							if ( regex.IsMatch( ssTrigger.Data ) )
							{
								break;
							}
							
							ssTrigger.Data = ssTrigger.Data.ToLower();

							pattern = @"^0x[0-9a-f]+$";
							regex = new Regex(pattern, ro);                            
                            bool isHex = regex.IsMatch( ssTrigger.Data );
							
							uint parsedData = 0;
							try
							{
								if ( isHex )
								{
									string hexPart = ssTrigger.Data.Replace("0x","");
									parsedData = UInt32.Parse( hexPart, System.Globalization.NumberStyles.HexNumber );
								}
								else
								{
									parsedData = UInt32.Parse( ssTrigger.Data, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint );
								}

								valueTypeOK = true;

								ssTrigger.Data = parsedData.ToString();
							}
							catch ( ArgumentException)
							{
							}
							catch ( FormatException )
							{
							}
							catch ( OverflowException )
							{
							}

							break;

						default :
							valueTypeOK = true;
							break;
					}


                    ssTrigger.Command = m_context.MacroReplace(cmdstr);

					if (valueTypeOK)
					{
                        LogInfo("Starting Registry Trigger thread - Monitoring key:" + keypath +"\\"+ ssTrigger.SubKey + " - value: " + ssTrigger.Value);
						ssTrigger.Start();
						m_regTriggers.Add(ssTrigger);
					}
					else
					{
                        LogInfo("Mismatch between the valueType and Data - Monitoring key:" + keypath +"\\"+ ssTrigger.SubKey + " - value: " + ssTrigger.Value + " valueType : " + ssTrigger.ValueType + " Data : " + ssTrigger.Data);
					}
                }
            }

            return true;
        }

        /// <summary>
        /// Stores the Trigger data for a ErrorDialog type within the HKCU HIVE.
        /// Next stage would be to have the service directly invoke functions within the HKCU HIVE in the Runtime scenarios.
        /// </summary>
        /// <param name="triggerID">Guid (and version number) of the trigger that is being used under new alt message method</param>
        /// <param name="triggerNodes">XML tree with the messages data</param>
        /// <returns>True if the trigger xml was interpreted and moved to the new hive successfully.</returns>
        public bool AddErrDialogTrigger(string triggerID, XPathNavigator triggerNodes)
        {
            // get the trigger exec path and hotkey
            XPathNodeIterator eit = triggerNodes.Select("field[@name='Trigger Executable']");
            string trigExecPath = "";
            if (eit.MoveNext())
            {
                trigExecPath = eit.Current.Value;
            }
            else
            {
                // exec path not defined
                return false;
            }

            if (String.Compare(trigExecPath, "") == 0)
            {
                return false;
            }

            // get all error dialogs for this trigger
            XPathNodeIterator nit = triggerNodes.Select("field[starts-with(@name,'" + CntFldTriggerErrorText + "')]");
            int nErrItem = 0;

            while (nit.MoveNext())
            {
                string errValue = nit.Current.Value;
                string[] parts = errValue.Split('|');

                // see bom FrmB2W.xml TriggerDef-ErrorDialog
                // use the same fields as used in the b2wadmin (icon, title, content, trigger)
                string v_dlgTitle = parts[0];    // dlgTitle
                string v_dlgContent = parts[1];  // dlgContentMsg
                string v_dlgTrigger = parts[2];  // dlgPath

                // fill out the registry
                string subkey = "SupportTriggers\\Apps\\" + trigExecPath + "\\ErrorDialog\\" + triggerID + "." + nErrItem.ToString();
                if (!m_context.SetPrefString(subkey, "Id", triggerID))
                {
                    return false;
                }
                if (!m_context.SetPrefString(subkey, "Title", v_dlgTitle))
                {
                    return false;
                }
                if (!m_context.SetPrefString(subkey, "Content", v_dlgContent))
                {
                    return false;
                }
                if (!m_context.SetPrefString(subkey, "Command", v_dlgTrigger))
                {
                    return false;
                }

                nErrItem++;
            }

            return true;
        }

        /// <summary>
        /// Stores the Trigger data for a HotKey within the HKCU HIVE.  This HIVE will be monitored
        /// by the sprocket service, which will allow for the reading of the HKCU space.
        /// </summary>
        /// <param name="triggerID">Guid (and version number) of the trigger that is being used under new alt message method</param>
        /// <param name="triggerNodes">XML tree with the messages data</param>
        /// <returns>True if the trigger xml was interpreted and moved to the new hive successfully.</returns>
        public bool AddHotkeyTrigger(string triggerID, XPathNavigator triggerNodes)
        {
            // get the trigger exec path and hotkey
            XPathNodeIterator eit = triggerNodes.Select("field[@name='Trigger Executable']");
            string trigExecPath = "";
            if (eit.MoveNext())
            {
                trigExecPath = eit.Current.Value;
            }
            else
            {
                // exec path not defined
                return false;
            }

            if (String.Compare(trigExecPath, "") == 0)
            {
                return false;
            }

            // get all hotkeys for this trigger (theoretically there should only be one hotkey)
            XPathNodeIterator nit = triggerNodes.Select("field[starts-with(@name,'" + CntFldTriggerHotkey + "')]");
            int nHotKeyItem = 0;

            while (nit.MoveNext())
            {
                string hkDef = nit.Current.Value;
                string[] parts = hkDef.Split('|');

                // see bom FrmB2W.xml HotKey-??-??
                // use the same fields as used in the b2wadmin (icon, title, content, trigger)
                string v_hkTrigger = parts[1];   // hkPath
                int hkValue = 0;

                // NOTE: hotkeys are stored in hex, we have to unhex it to store in the registry
                try
                {
                    hkValue = int.Parse(parts[0], System.Globalization.NumberStyles.HexNumber);
                }
                catch (ArgumentException)
                {
                    LogError("Error converting hotkey value: " + parts[0] + " to DWORD.");
                    return false;
                }
                catch (FormatException)
                {
                    LogError("Error converting hotkey value: " + parts[0] + " to DWORD.");
                    return false;
                }

                // fill out the registry
                string subkey = "SupportTriggers\\Apps\\" + trigExecPath + "\\HotKey\\" + triggerID + "." + nHotKeyItem.ToString();
                if (!m_context.SetPrefString(subkey, "Id", triggerID))
                {
                    return false;
                }
                if (!m_context.SetPrefString(subkey, "Command", v_hkTrigger))
                {
                    return false;
                }
                if (!m_context.SetPrefDword(subkey, TrigTypeHotkey, hkValue))
                {
                    return false;
                }
                nHotKeyItem++;
            }

            return true;
        }
        
        /// <summary>
        /// Stores the Trigger data for a Advanced within the HKCU HIVE.  This HIVE will be monitored
        /// by the sprocket service, which will allow for the reading of the HKCU space.
        /// </summary>
        /// <param name="triggerID">Guid (and version number) of the trigger that is being used under new alt message method</param>
        /// <param name="triggerNodes">XML tree with the messages data</param>
        /// <returns>True if the trigger xml was interpreted and moved to the new hive successfully.</returns>
        public bool AddAdvancedTrigger(string triggerID, XPathNavigator triggerNodes)
        {
            // get the trigger exec path and hotkey
            XPathNodeIterator eit = triggerNodes.Select("field[@name='Trigger Executable']");
            string trigExecPath = "";
            if (eit.MoveNext())
            {
                trigExecPath = eit.Current.Value;
            }
            else
            {
                // exec path not defined
                return false;
            }

            if (String.Compare(trigExecPath, "") == 0)
            {
                return false;
            }

            // get all advanced tabs for this trigger
            XPathNodeIterator nit = triggerNodes.Select("field[starts-with(@name,'" + CntFldTriggerMsgDef + "')]");
            int nMsgValueItem = 0;

            while (nit.MoveNext())
            {
                string msgValue = nit.Current.Value;
                string[] parts = msgValue.Split('|');

                // see bom FrmB2W.xml Advanced-??-??
                // use the same fields as used in the b2wadmin (icon, title, content, trigger)
                double v_msgType = 0;       // MsgTypeValue <Hardware=1,Software=2>
                double v_msgNthCount = 0;   // NthCountValue
                double v_msgOption = 0;     // OptionValue <Notify=1,Fix=2>
                string v_msgTitle = "";     // dlgTitle
                string v_msgContent = "";   // dlgContentMsg
                string v_msgTrigger = "";   // dlgPath

                // convert the string values into floating point numbers
                if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Integer, null,
                    out v_msgType))
                {
                    return false;
                }
                if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Integer, null,
                    out v_msgNthCount))
                {
                    return false;
                }
                v_msgTitle = parts[2];
                v_msgContent = parts[3];
                if (!double.TryParse(parts[4], System.Globalization.NumberStyles.Integer, null,
                    out v_msgOption))
                {
                    return false;
                }
                v_msgTrigger = parts[5];

                // default to 1 occurrence
                if (v_msgNthCount == 0)
                {
                    v_msgNthCount = 1;
                }

                // fill out the registry
                string subkey = "SupportTriggers\\Apps\\" + trigExecPath + "\\Advanced\\" + triggerID + "." + nMsgValueItem.ToString();
                if (!m_context.SetPrefString(subkey, "Id", triggerID))
                {
                    return false;
                }
                if (!m_context.SetPrefDword(subkey, "MsgType", System.Convert.ToInt32(v_msgType)))
                {
                    return false;
                }
                if (!m_context.SetPrefDword(subkey, "NthTime", System.Convert.ToInt32(v_msgNthCount)))
                {
                    return false;
                }
                if (!m_context.SetPrefString(subkey, "Title", v_msgTitle))
                {
                    return false;
                }
                if (!m_context.SetPrefString(subkey, "Content", v_msgContent))
                {
                    return false;
                }
                if (!m_context.SetPrefDword(subkey, "Option", System.Convert.ToInt32(v_msgOption)))
                {
                    return false;
                }
                if (!m_context.SetPrefString(subkey, "Command", v_msgTrigger))
                {
                    return false;
                }

                nMsgValueItem++;
            }

            return true;
        }

        /// <summary>
        /// Clears the trigger space of all trigger data in the event of a trigger cleanup action.  
        /// Note this is, going to HIVE where sprocket writes the data to the trigger entries.  The
        /// active Acrobat (my docs tool) and Explorer (my computer tool) should be stopped before
        /// the cleanup happens, otherwise clean up will fail -- particularly if the active application
        /// has loaded the plugin and is listening for a win2k message (hotkeys) or begun a win2k connection (errorDialog).
        /// </summary>
        public void ClearTriggerRegistry()
        {
            // app root
            string appRootPath = m_context.GetFullRegPath( "SupportTriggers\\Apps" );
            RegistryKey appRootKey = Registry.CurrentUser.OpenSubKey( appRootPath );
            if ( appRootKey != null )
            {
                appRootKey.Close();
                Registry.CurrentUser.DeleteSubKeyTree( appRootPath );
            }

            // trigger state info
            string stateRootPath = m_context.GetFullRegPath( "SupportTriggers\\State" );
            RegistryKey stateRootKey = Registry.CurrentUser.OpenSubKey( stateRootPath );
            if ( stateRootKey != null )
            {
                stateRootKey.Close();
                Registry.CurrentUser.DeleteSubKeyTree( stateRootPath );
            }
        }
        
        /// <summary>
        /// Parses all messages in the content directory.  Each message is identified by
        /// its trigger type and parsed accordingly. 
        /// </summary>
        /// <returns>The number of hotkey, error dialog and advanced triggers added.</returns>
        public SSTriggerTypeCount InitTriggers()
		{
            SSTriggerTypeCount typeCounter = new SSTriggerTypeCount();

            // get all existing messages
            ArrayList contentList = new ArrayList(GetExistingContent( m_contentDir ));

            // init trigger info
            foreach (SSContentItem msg in contentList)
            {
                XPathDocument xDoc = null;
                if (!GetContentXML(msg.FullPath, ref xDoc))
                {
                    // error reading xml file
                    continue;
                }

                XPathNavigator nav = xDoc.CreateNavigator();

                // get the first message item
                String xPathFilter = @"/sprt/content-set/content/field-set";
                XPathNodeIterator it = nav.Select(xPathFilter);

                // there should only be one message item
                if (it.MoveNext()) 
                {
                    XPathNodeIterator trigIt =
                        it.Current.Select("field[@name='TriggerType']");
                    if (trigIt.MoveNext())
                    {
                        switch (trigIt.Current.Value)
                        {
                            case TriggerHotkeyTypeGuid:
                                //trigger type is Hotkey
                                LogInfo("Found HotKey Trigger - " + msg.Guid);
                                if (!AddHotkeyTrigger(msg.Guid, it.Current))
                                {
                                    continue;
                                }
                                typeCounter.HotkeyTypeCount += 1;
                                break;
                            case TriggerErrordlgTypeGuid:
                                LogInfo("Found Error Dialog Trigger - " + msg.Guid);
                                if (!AddErrDialogTrigger(msg.Guid, it.Current))
                                {
                                    continue;
                                }
                                typeCounter.ErrTypeCount += 1;
                                break;
                            case TriggerAdvancedTypeGuid:
                                LogInfo("Found Advanced Trigger - " + msg.Guid);
                                if (!AddAdvancedTrigger(msg.Guid, it.Current))
                                {
                                    continue;
                                }
                                typeCounter.MsgTypeCount += 1;
                                break;

                            case TriggerRegistryTypeGuid:
                                {
                                    LogInfo("Found Registry Trigger - " + msg.Guid);
                                    AddRegistryTrigger(msg.Guid, it.Current);
                                    break;
                                }
                        }
                    }
                }
            }

            return typeCounter;
        }
        
        
        // ********************************** SSContentHandler Overrides ***********************************

        protected override string GetSprocketName()
        {
            return "Message";
        }
        
        public override string GetContentIdentifier()
        {
            return "sprt_msg";
        }

        /// <summary>
        /// Compares the content table with the messages.xml file to see if there
        /// are any new messages to process.
        /// </summary>
        /// <param name="contentDir">Location of where the new messages will be located.</param>
        /// <param name="msgXML">Fully qualified path to location of the messages.xml file.</param>
        /// <param name="newMessages">List of new messages to process.</param>        
        /// <returns>False if the messages.xml file could not be read.</returns>
        private bool GetNewContent(string contentDir, string msgXML, ref ArrayList newMessages)
        {
            // get all messages that this user had previously
            ArrayList currentMessages = GetExistingContent( contentDir );
            if (currentMessages.Count == 0)
            {
                // no current messages to process
                return true;
            }

            string fullMsgXmlPath = m_contentDir + "\\" + msgXML;
            FileInfo msgXmlInfo = new FileInfo(fullMsgXmlPath);
            if (msgXmlInfo.Exists)
            {
                // reading the messages.xml to find new messages
                XPathDocument xDoc = null;
                try
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Ignore;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(fullMsgXmlPath, settings))
                    {
                        xDoc = new XPathDocument(reader);
                    }
                }
                catch (XmlException)
                {
                    LogError( "Error reading messages.xml." );
                    return false;
                }
                
                foreach ( SSContentItem msg in currentMessages )
                {
                    string guid = msg.Guid;
                    string version = msg.Version;

                    // message exists in content dir
                    XPathNavigator nav = xDoc.CreateNavigator();
                    string curMsgAsChild = "/sprt/msgs/msg[@guid='" + guid + "' and @ver='" + version + "']";
                    XPathNodeIterator it = nav.Select( curMsgAsChild );

                    if (!it.MoveNext())
                    {
                        // message not found in messages.xml file
                        // add to the pending message queue
                        newMessages.Add( msg );
                    }
                }
            }
            else
            {
                // messages file not found, assume no messages processed yet
                newMessages = currentMessages;
            }

            return true;
        }
        
		public void SetWakeDate()
		{
            string userRootPath = m_context.GetFullRegPath( "Message" );

            uint slowFreqHours = Default_SlowFreqHours;
            uint slowFreqMinutes = 0;

            // check to see if the LowFreqHours registry key exists
            RegistryKey messageKey = Registry.CurrentUser.OpenSubKey( userRootPath, true );
            if ( messageKey != null )
            {
                // 1 day default
                try
                {
                    slowFreqHours = uint.Parse(
                        messageKey.GetValue( "LowFreqHours", Default_SlowFreqHours.ToString() ).ToString() );
                    slowFreqMinutes = uint.Parse(
                        messageKey.GetValue("LowFreqMinutes", "0").ToString() ); // 0 meaning not used
                }
                catch (Exception)
                {
                    LogError( "Exception occurred - couldn't convert LowFreqHours registry value to unsigned long." );
                }
            }
            else
            {
                messageKey = Registry.CurrentUser.CreateSubKey( userRootPath );
            }

            DateTime n = DateTime.Now;

            if ( slowFreqMinutes != 0 )
            {
                n = n.AddMinutes( slowFreqMinutes );
            }
            else
            {
                n = n.AddHours( slowFreqHours );
            }

            messageKey.SetValue( "WakeDate", n.ToString() );
            messageKey.Close();
		}
        
        public uint GetSlowFreq()
        {
            // format is
            // 1) pull from regsistry
            string userRootPath = m_context.GetFullRegPath( "Message" );

            string wakeStr = "";
            RegistryKey messageKey = Registry.CurrentUser.OpenSubKey( userRootPath );
            if ( messageKey != null )
            {
                wakeStr = messageKey.GetValue("WakeDate", "").ToString();
                messageKey.Close();
            }
            else
            {
                // make sure registry key exists for state tracking
                messageKey = Registry.CurrentUser.CreateSubKey( userRootPath );
                if ( messageKey == null )
                {
                    return Default_SlowFreqHours * 60 * 60 * 1000;
                }
                messageKey.Close();
            }

            if ( String.Compare( wakeStr, "" ) == 0 )
            {
                // fire off the first (or ithe last) time
                return 0;
            }

            DateTime now = DateTime.Now;
            DateTime wake;
            try
            {
               wake = DateTime.Parse( wakeStr );
            }
            catch (Exception)
            {
                LogError( "Exception occurred converting WakeDate " + wakeStr + " to DateTime" );
                return Default_SlowFreqHours * 60 * 60 * 1000;
            }

            // check if it's ok to pull content
            if ( DateTime.Compare( now, wake ) >= 0 )
            {
                // fire off ASAP (and recalcuate next window)
                return 0;
            }
            else
            {
                // compute the out of day diff
                TimeSpan elapsed = wake.Subtract( now );
                return (uint) elapsed.TotalMilliseconds;
            }
        }
        
        // ********************************** Event triggering methods ***********************************
        public bool RunMessageEvent(string args)
        {
            String messagePath = "";

            // do not fire off event if sync event is not defined
            if (m_context.GetProviderPrefAsString(RegistrySubkey, "SyncCmd", ref messagePath ))
            {
                String messageArgs = "";
                if (!m_context.GetProviderPrefAsString(RegistrySubkey, "SyncCmdArgs", ref messageArgs ))
                {
                    messageArgs = "";
                }

                // Construct execution command
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = messagePath;
                if ( messageArgs == "" )
                {
                    // if command args not explicitly defined, then just call executable
                    info.Arguments = args;
                }
                else
                {
                    // otherwise insert our paramters (assume the existence of "/syncevent" with no trailing space)
                    messageArgs = messageArgs.Replace( "/syncevent", "" );
                    info.Arguments = messageArgs + " " + args;
                }
               
                info.UseShellExecute = false;

                // Fire off the executable
                try
                {
                    LogDebug("Executing the following command: " + messagePath + " " + info.Arguments);
                    Process.Start( info );
                }
                catch ( System.ComponentModel.Win32Exception e ) 
                {
                    LogError("Can not execute:" + messagePath + " - exception: " + e.Message);
                    return false;
                }
                
                return true;
            }

            // No command defined defined
            return true;
        }

        public bool ProcessContent( bool isSlowEvent )
        {
            if (String.Compare( m_contentDir, "" ) == 0)
            {
                return false;
            }

            // have any messages been processed?
            DirectoryInfo contentStateRoot = new DirectoryInfo( m_contentDir );
            if (! contentStateRoot.Exists)
            {
                // no messages, skip this
                return true;
            }

            // do not fire off event if slow/sync event is not defined
            String messagePath = "";
            String commandArgs = "";
            String commandPrefName = "";

            if ( isSlowEvent )
            {
                commandPrefName = "TimerCmd";
                LogDebug("About to run command due to slow timer.");
            }
            else
            {
                commandPrefName = "SyncCmd";
                LogDebug("About to run command due to sync event.");
            }

            // do not fire off event if slow/sync event is not defined
            if (m_context.GetProviderPrefAsString(RegistrySubkey, commandPrefName, ref messagePath ))
            {
                if (!m_context.GetProviderPrefAsString(RegistrySubkey, commandPrefName + "Args", ref commandArgs ))
                {
                    commandArgs = "";
                }

                // Construct execution command
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = messagePath;
                info.Arguments = commandArgs;
                info.UseShellExecute = false;

                // fire off command
                try
                {
                    LogDebug("Executing the following command: " + messagePath + " " + commandArgs);
                    Process.Start(info);
                }
                catch ( System.ComponentModel.Win32Exception e )
                {
                    LogError( "Can not execute:" + messagePath + " - exception: " + e.Message );
                    return false;
                }
            }

            return true;
        }
    }
}
