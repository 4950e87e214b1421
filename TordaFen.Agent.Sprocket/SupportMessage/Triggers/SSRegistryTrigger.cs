/*
 * Watches one registry key on a background thread and runs a command line when a configured
 * condition on that key or one of its values becomes true. Start launches MonitorThread, which
 * runs ThreadLoop: it opens the key through RegOpenKeyEx, records a snapshot with UpdateState,
 * arms a one-shot RegNotifyChangeKeyValue on an event and waits for that event or the terminate
 * event. On each change OnRegChanged has CheckPrequal compare the registry with the snapshot, and
 * if the condition named by Type holds, ExecCommand runs Command. The public fields are read by
 * the monitor thread, and the snapshot fields are rewritten by it on every pass.
 */
#region Using directives

using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.ComponentModel;

#endregion


namespace TordaFen.Agent.Sprocket.SupportMessage.Triggers
{
    /// <summary>
    /// Bit flags passed as dwNotifyFilter to RegNotifyChangeKeyValue; they combine with |, e.g. Key
    /// | Value = 5, the default held in _regFilter.
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8
    }

    /// <summary>
    /// Each instance watches one hive and path, fixed by its constructor, and holds one trigger
    /// condition; apart from readonly handles no state is static.
    /// </summary>
    public class SSRegistryTrigger : IDisposable
    {
        /// <summary>
        /// Receives every log line; messageType is one of the *_Type level constants below.
        /// </summary>
        public delegate void LogHandler (int messageType, string message);

        /// <summary>
        /// Level codes handed to Logger as messageType; they are distinct powers of two.
        /// </summary>
        private const int Debug_Type = 1;
        private const int Info_Type = 2;
        private const int Warn_Type = 4;
        private const int Error_Type = 8;
        private const int Fatal_Type = 16;
        
        //Types
        public const string REG_TRIGGER_ADDKEY = "1";
        /// <summary>
        /// Trigger kinds compared as strings against Type in CheckPrequal and UpdateState; a Type
        /// matching none of them makes CheckPrequal return false and leaves the snapshot empty.
        /// </summary>
        public const string REG_TRIGGER_DELKEY = "2";
        public const string REG_TRIGGER_ADDVAL = "4";
        public const string REG_TRIGGER_DELVAL = "8";
        public const string REG_TRIGGER_DATACHANGE = "16";
        /// <summary>
        /// Selects the condition and must equal one of the REG_TRIGGER_* strings exactly, e.g. "4"
        /// for ADDVAL.
        /// </summary>
        public string Type;
        /// <summary>
        /// Name of the registry value read from the watched key by the value kinds.
        /// </summary>
        public string Value;
        public string ValueType;
        /// <summary>
        /// Regular expression matched case-insensitively against the new value text for DATACHANGE;
        /// a malformed pattern throws on the monitor thread and ends monitoring through
        /// MonitorThread's catch.
        /// </summary>
        public string Data;
        /// <summary>
        /// Command line run by ExecCommand when the condition passes; it must contain ".exe".
        /// </summary>
        public string Command;
        /// <summary>
        /// Child key name, relative to the watched key, checked by ADDKEY and DELKEY.
        /// </summary>
        public string SubKey;
        /// <summary>
        /// Snapshot written by UpdateState and compared by CheckPrequal: the value text, and
        /// whether the key or the value existed.
        /// </summary>
        public string PreviousData;
        public bool PreviousKeyExists;
        public bool PreviousValueExists;

        /// <summary>
        /// Invoked without a null check, first of all in Start, so it must be assigned before
        /// Start.
        /// </summary>
        public LogHandler Logger;

        /// <summary>
        /// Access rights OR'ed together for RegOpenKeyEx so the handle can be queried and used for
        /// change notification.
        /// </summary>
        private const int KEY_QUERY_VALUE = 0x1;
        private const int KEY_NOTIFY = 0x10;
        private const int STANDARD_RIGHTS_READ = 0x00020000;
        /// <summary>
        /// Guards _thread and _regFilter between Start, Stop and the filter setter.
        /// </summary>
        private object _threadLock = new object();
        private bool _disposed = false;
        /// <summary>
        /// Signalled by Stop to end ThreadLoop; Start resets it, so a stopped instance can be
        /// started again.
        /// </summary>
        private ManualResetEvent _eventTerminate = new ManualResetEvent(false);
        private RegChangeNotifyFilter _regFilter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value;
        
        /// <summary>
        /// Predefined hive handle chosen by InitRegistryKey; OpenRegistrySubKey compares it by
        /// value with HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER.
        /// </summary>
        private IntPtr _registryHive;
        /// <summary>
        /// Path under the hive without the hive name; empty when only a hive was given.
        /// </summary>
        private string _registrySubName;
        /// <summary>
        /// Non-null while the monitor thread runs; MonitorThread clears it on exit, and
        /// IsMonitoring reports exactly this.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Windows predefined root-key handles, built from int so the value is sign-extended on
        /// 64-bit the way Windows defines them.
        /// </summary>
        private static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
        private static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
        private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        private static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
        private static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
        private static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
        private static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));

		/// <summary>
		/// The key is opened natively because RegNotifyChangeKeyValue needs a raw handle.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, int samDesired, out IntPtr phkResult);

		/// <summary>
		/// With fAsynchronous true the call returns at once and signals hEvent on the next change;
		/// each registration fires once, so ThreadLoop re-arms it every pass.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, RegChangeNotifyFilter dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

		[DllImport("advapi32.dll", SetLastError=true)]
        private static extern int RegCloseKey(IntPtr hKey);

        [DllImport("kernel32.dll")]
        private static extern bool CreateProcess(
            string lpApplicationName,
            string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes,
            ref SECURITY_ATTRIBUTES lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            [In] ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation
            );

        #region Process Creation Structures
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        private struct STARTUPINFO
        {
            int cb;
            string lpReserved;
            string lpDesktop;
            string lpTitle;
            int dwX;
            int dwY;
            int dwXSize;
            int dwYSize;
            int dwXCountChars;
            int dwYCountChars;
            int dwFillAttribute;
            int dwFlags;
            Int16 wShowWindow;
            Int16 cbReserved2;
            IntPtr lpReserved2;
            IntPtr hStdInput;
            IntPtr hStdOutput;
            IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Filled with the marshaled size of this class, which the native structure expects in
            /// its first field.
            /// </summary>
            public int nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            public IntPtr lpSecurityDescriptor = IntPtr.Zero;
            public bool bInheritHandle = false;
        }

        internal struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }
       #endregion 

        /// <summary>
        /// Splits cmdline at the first ".exe" into program and arguments and starts it without the
        /// shell, returning false for a line without ".exe" or a launch failure; the match is
        /// case-sensitive. E.g. "C:\t\a.exe -v" gives FileName "C:\t\a.exe" and Arguments "-v".
        /// </summary>
        private bool ExecCommand(string cmdline)
        {
            string cmd = "";
            string args = "";
            int len;

            if (cmdline.IndexOf(".exe") != -1)
            {                                
                cmd = cmdline.Substring(0, cmdline.IndexOf(".exe") + 4);
            }
            else
            {
                Logger(Error_Type, "Cannot execute:" + cmdline + " - NOT AN .EXE");
                return false;
            }

            // Arguments exist only when ".exe" is followed by a space; everything after the first
            // ".exe " is taken as one argument string.
            if (cmdline.IndexOf(".exe ") != -1)
            {
                // Example: in "a.exe -v" ".exe " starts at 1, so arguments start at 6 and len = 8
                // - 6 = 2; a line ending in ".exe " gives len 0 and no arguments.
                len = cmdline.Length - (cmdline.IndexOf(".exe ") + 5);

                if (len > 0)
                {
                    args = cmdline.Substring(cmdline.IndexOf(".exe ") + 5, len);
                }
            }

            ProcessStartInfo startinfo = new ProcessStartInfo();
            startinfo.FileName = cmd;
            if (args != "")
            {
                startinfo.Arguments = args;
            }
            // With UseShellExecute false, FileName must name an executable directly rather than a
            // document or verb.
            startinfo.UseShellExecute = false;
            try
            {
                Logger(Info_Type, "Registry Trigger - Executing the following command: ["+startinfo.FileName+" "+startinfo.Arguments+"]");
                // The new program is not waited for; disposing the returned Process only releases
                // its handle.
                Process.Start(startinfo).Dispose();
            }
            catch (Win32Exception e)
            {
                Logger(Error_Type, "Cannot execute:" + cmd + " - exception: " + e.Message);
                return false;
            }

            return true;
        }

	    /// <summary>
	    /// Shared pause event: ThreadLoop creates it, ThreadLoop and OpenRegistrySubKey wait on it,
	    /// OnTimerEvent sets it. Every retrying open is reached from ThreadLoop after it is
	    /// created.
	    /// </summary>
	    ManualResetEvent mre = null;

        /// <summary>
        /// Opens regKey read-only under HKLM or HKCU; any other hive gives null. With retry, a
        /// missing key is tried once more after about 300 ms, timed by a one-shot timer that sets
        /// mre. The caller closes the returned key.
        /// </summary>
        private RegistryKey OpenRegistrySubKey(string regKey, bool retry)
        {
            RegistryKey registryKey = null;
            System.Threading.Timer timer = null;

            if (_registryHive == HKEY_LOCAL_MACHINE)
            {
                registryKey = Registry.LocalMachine.OpenSubKey(regKey, false);

                if (registryKey == null)
                {
                    if (retry == true)
                    {
                        // Period 0 makes the timer fire once; the Reset after the wait readies mre
                        // for its next pause.
                        timer = new System.Threading.Timer(new TimerCallback(OnTimerEvent), this, 300, 0);
                        mre.WaitOne();
                        timer.Dispose();
                        mre.Reset();
                        registryKey = Registry.LocalMachine.OpenSubKey(regKey, false);
                    }
                }
            }
            else if (_registryHive == HKEY_CURRENT_USER)
            {
                registryKey = Registry.CurrentUser.OpenSubKey(regKey, false);
                if (registryKey == null)
                {
                    if (retry == true)
                    {
                        timer = new System.Threading.Timer(new TimerCallback(OnTimerEvent), this, 300, 0);
                        mre.WaitOne();
                        timer.Dispose();
                        mre.Reset();
                        registryKey = Registry.CurrentUser.OpenSubKey(regKey, false);
                    }
                }
            }
            
            return registryKey;
        }

        /// <summary>
        /// Compares the registry now with the snapshot from UpdateState and returns true only when
        /// the change named by Type has happened, such as a key appearing that was absent before.
        /// Every kind but DATACHANGE returns false at once when the snapshot already shows the
        /// outcome it waits for.
        /// </summary>
        private bool CheckPrequal()
        {
            bool bret = false;
            RegistryKey registryKey = null;
            switch (Type)
            {
                case REG_TRIGGER_ADDKEY:
                    if (PreviousKeyExists == true)
                    {                        
                        return false;
                    }
                    else
                    {
                        // Joins the watched path and SubKey, e.g. "Software" and "App" give
                        // "Software\App"; an empty watched path uses SubKey alone.
                        string regKey = (_registrySubName.Length == 0) ? SubKey : _registrySubName + "\\" + SubKey;
                        registryKey = OpenRegistrySubKey(regKey, true);
                        if (registryKey != null)
                        {
                            Logger(Info_Type, "SSRegistryTrigger - Prequalification check for ADDKEY : " + _registrySubName + "\\" + SubKey+" passed.");
                            registryKey.Close();
                            bret = true;
                        }
                    }
                break;

                case REG_TRIGGER_DELKEY:
                    if (PreviousKeyExists == false)
                    {
                        return false;
                    }
                    else
                    {
                        string regKey = (_registrySubName.Length == 0) ? SubKey : _registrySubName + "\\" + SubKey;

                        // No retry here: a missing key is the outcome DELKEY waits for, so a retry
                        // would only delay the pass.
                        registryKey = OpenRegistrySubKey(regKey, false);
                        if (registryKey == null)
                        {
                            Logger(Info_Type, "SSRegistryTrigger - Prequalification check for DELKEY : " + _registrySubName + "\\" + SubKey+" passed.");
                            bret = true;
                        }
                        else
                        {
                            registryKey.Close();
                        }
                    }
                break;

                case REG_TRIGGER_ADDVAL:
                    if (PreviousValueExists == true)
                    {
                        return false;
                    }
                    else
                    {
                        // The value kinds open the watched key itself, not SubKey.
                        registryKey = OpenRegistrySubKey(_registrySubName, true);
                        if (registryKey != null)
                        {
                            object dataValue = registryKey.GetValue(Value);
                            registryKey.Close();

                            if (dataValue != null)
                            {
                                Logger(Info_Type, "SSRegistryTrigger - Prequalification check for ADDVAL : " + _registrySubName + "\\" + SubKey + "\\" + Value+" passed.");                                
                                bret = true;                                
                            }
                        }
                    }
                break;

                case REG_TRIGGER_DELVAL:
                    if (PreviousValueExists == false)
                    {
                        return false;
                    }
                    else
                    {                        
                        registryKey = OpenRegistrySubKey(_registrySubName, true);
                        if (registryKey != null)
                        {
                            object dataValue = registryKey.GetValue(Value);
                            registryKey.Close();

                            if (PreviousValueExists == true && dataValue == null)
                            {
                                Logger(Info_Type, "SSRegistryTrigger - Prequalification check for DELVAL : " + _registrySubName + "\\" + SubKey + "\\" + Value+" passed.");
                                bret = true;                                
                            }
                        }
                        else
                        {
                            // When the watched key itself can no longer be opened, DELVAL counts
                            // the value as deleted.
                            return true;
                        }
                    }
                break;

                case REG_TRIGGER_DATACHANGE:
                    registryKey = OpenRegistrySubKey(_registrySubName, true);
                    if (registryKey != null)
                    {
                        object dataValue = registryKey.GetValue(Value);
                        registryKey.Close();

                        if (dataValue != null)
                        {
                            // DATACHANGE passes only when the value exists, its text differs from
                            // the snapshot and Data matches it. E.g. snapshot "1", new "2", Data
                            // "^2$" passes; new "3" fails, and a removed value never passes.
                            if (dataValue.ToString() != PreviousData)
                            {
                                Regex regex = new Regex(Data, RegexOptions.IgnoreCase);
                                bool bmatched = regex.IsMatch(dataValue.ToString());

                                if (dataValue.ToString() != PreviousData)
                                {
                                    if (bmatched == true)
                                    {
                                        Logger(Info_Type, "SSRegistryTrigger - Prequalification check for DATACHANGE : " + _registrySubName + "\\" + SubKey + "\\" + Value + " passed.");
                                        bret = true;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }

            return bret;
        }

        /// <summary>
        /// Shared handler for the first successful open and each notification; a failed launch in
        /// ExecCommand shows only in the log.
        /// </summary>
        private void OnRegChanged(object sender, EventArgs e)
        {
            if (CheckPrequal() == true)
            {
                ExecCommand(Command);
            }
        }

        /// <summary>
        /// Raised on the monitor thread with the exception that ended it.
        /// </summary>
        public event ErrorEventHandler Error;


        /// <summary>
        /// Raises Error only when a handler is attached; a derived class can override it.
        /// </summary>
        protected virtual void OnError(Exception e)
        {
            if (this.Error != null)
                this.Error(this, new ErrorEventArgs(e));
        }


        /// <summary>
        /// Takes hive and path from the key's full name, e.g. "HKEY_CURRENT_USER\Software".
        /// </summary>
        public SSRegistryTrigger(RegistryKey registryKey)
        {
            InitRegistryKey(registryKey.Name);
        }

        /// <summary>
        /// Accepts full or short hive names such as "HKLM\Software"; null or empty throws
        /// ArgumentNullException.
        /// </summary>
        public SSRegistryTrigger(string name)
        {
            if ((name == null) || (name.Length == 0))
            {
                throw new ArgumentNullException("name");
            }
            InitRegistryKey(name);
        }

        public SSRegistryTrigger(RegistryHive registryHive, string subKey)
        {
            InitRegistryKey(registryHive, subKey);
        }

        /// <summary>
        /// Stop must run before _disposed is set, because Stop throws on a disposed instance; a
        /// second Dispose therefore throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Filter used for each RegNotifyChangeKeyValue registration; it can be changed only while
        /// no monitor thread runs.
        /// </summary>
        public RegChangeNotifyFilter RegChangeNotifyFilter
        {
            get { return _regFilter; }
            set
            {
                lock (_threadLock)
                {
                    if (IsMonitoring)
                    {
                        throw new InvalidOperationException("Monitoring thread is already running");
                    }
                    _regFilter = value;
                }
            }
        }

        /// <summary>
        /// An unknown enum value throws InvalidEnumArgumentException before either field is
        /// changed.
        /// </summary>
        private void InitRegistryKey(RegistryHive hive, string name)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    _registryHive = HKEY_CLASSES_ROOT;
                    break;
                case RegistryHive.CurrentConfig:
                    _registryHive = HKEY_CURRENT_CONFIG;
                    break;
                case RegistryHive.CurrentUser:
                    _registryHive = HKEY_CURRENT_USER;
                    break;
                case RegistryHive.DynData:
                    _registryHive = HKEY_DYN_DATA;
                    break;
                case RegistryHive.LocalMachine:
                    _registryHive = HKEY_LOCAL_MACHINE;
                    break;
                case RegistryHive.PerformanceData:
                    _registryHive = HKEY_PERFORMANCE_DATA;
                    break;
                case RegistryHive.Users:
                    _registryHive = HKEY_USERS;
                    break;
                default:
                    throw new InvalidEnumArgumentException("hive", (int)hive, typeof(RegistryHive));
            }
            _registrySubName = name;
        }

        /// <summary>
        /// Splits on backslashes: the first part, matched case-sensitively, picks the hive and the
        /// rest, rejoined, becomes the path. E.g. "HKLM\Software\App" gives HKLM and
        /// "Software\App"; "HKCU" alone gives an empty path. Only HKCR, HKCU and HKLM have short
        /// names; an unknown hive throws ArgumentException.
        /// </summary>
        private void InitRegistryKey(string name)
        {
            string[] nameParts = name.Split('\\');

            switch (nameParts[0])
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    _registryHive = HKEY_CLASSES_ROOT;
                    break;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    _registryHive = HKEY_CURRENT_USER;
                    break;
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    _registryHive = HKEY_LOCAL_MACHINE;
                    break;
                case "HKEY_USERS":
                    _registryHive = HKEY_USERS;
                    break;
                case "HKEY_CURRENT_CONFIG":
                    _registryHive = HKEY_CURRENT_CONFIG;
                    break;
                default:
                    _registryHive = IntPtr.Zero;
                    throw new ArgumentException("The registry hive '" + nameParts[0] + "' is not supported", "value");
            }

            _registrySubName = string.Join("\\", nameParts, 1, nameParts.Length - 1);
        }

        public bool IsMonitoring
        {
            get { return !(_thread == null); }
        }

        /// <summary>
        /// Starts at most one background thread; a call while monitoring only logs. A background
        /// thread does not keep the process alive.
        /// </summary>
        public void Start()
        {
            Logger(Info_Type, "SSRegistryTrigger - Registry Monitoring started for: "+_registryHive+"\\"+ _registrySubName+"\\"+Value);

            if (_disposed)
            {
                throw new ObjectDisposedException(null, "This instance is already disposed");
            }

            lock (_threadLock)
            {
                if (!IsMonitoring)
                {
                    // Clears a terminate signal left by an earlier Stop so the new loop does not
                    // exit at once.
                    _eventTerminate.Reset();

                    _thread = new Thread(new ThreadStart(MonitorThread));

                    _thread.IsBackground = true;

                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Signals the loop and blocks until the thread ends; the loop checks the signal only
        /// between waits, so a running 300 ms or 1-second pause completes first.
        /// </summary>
        public void Stop()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(null, "This instance is already disposed");
            }

            lock (_threadLock)
            {
                Thread t = _thread;

                if (t != null)
                {
                    _eventTerminate.Set();
                    // Join happens under _threadLock, so Start and the filter setter wait until
                    // the thread has exited.
                    t.Join();
                }
            }
        }

        /// <summary>
        /// Any exception from the loop is logged and raised through Error rather than escaping the
        /// thread; _thread is cleared on every exit so Start can run again.
        /// </summary>
        private void MonitorThread()
        {
            try
            {
                ThreadLoop();
            }
            catch (Exception ex)
            {
                Logger(Error_Type, "Exception in Registry Monitor thread for "+ _registrySubName + " - exception: " + ex.Message);
                OnError(ex);
            }
            _thread = null;
        }

        /// <summary>
        /// Resets and retakes the snapshot CheckPrequal compares with: whether the SubKey path
        /// exists for the key kinds, or the watched value's existence and text for the value kinds.
        /// </summary>
        private void UpdateState()
        {
            RegistryKey registryKey = null;
            PreviousData = string.Empty;
            PreviousKeyExists = false;
            PreviousValueExists = false;

            switch (Type)
            {
                case REG_TRIGGER_ADDKEY:
                case REG_TRIGGER_DELKEY:
                    string regKey = (_registrySubName.Length == 0) ? SubKey : _registrySubName + "\\" + SubKey;
                    registryKey = OpenRegistrySubKey(regKey, true);

                    if (registryKey != null)
                    {
                        PreviousKeyExists = true;
                        registryKey.Close();
                    }
                break;

                case REG_TRIGGER_ADDVAL:
                case REG_TRIGGER_DELVAL:
                case REG_TRIGGER_DATACHANGE:
                    registryKey = OpenRegistrySubKey(_registrySubName, true);
                    if (registryKey != null)
                    {
                        object dataValue = registryKey.GetValue(Value);
                        registryKey.Close();

                        if (dataValue != null)
                        {
                            PreviousValueExists = true;
                            // Values are kept as ToString text, e.g. a DWORD 5 becomes "5", and
                            // DATACHANGE compares that text.
                            PreviousData = dataValue.ToString();
                        }
                    }
                break;
            }
            
            Logger(Debug_Type, "PreviousData = " + PreviousData + " PreviousKeyExists = " + PreviousKeyExists.ToString() +" PreviousValueExists = " + PreviousValueExists + " For  _registrySubName = " + _registrySubName + " Subkey = "+SubKey);
        }

        /// <summary>
        /// Timer callback on a pool thread: source is the instance passed as timer state, whose mre
        /// it sets to end the waiter's pause.
        /// </summary>
        void OnTimerEvent(Object source)
        {
            SSRegistryTrigger reg = (SSRegistryTrigger)source;
            reg.mre.Set();
        }

        /// <summary>
        /// Each pass opens the key if needed, re-arms the notification, then either pauses about 1
        /// second when the key is unavailable or waits for a change or for Stop; it exits once
        /// _eventTerminate is set.
        /// </summary>
        private void ThreadLoop()
        {
            IntPtr registryKeyHandle = IntPtr.Zero;

		    // Created before the first UpdateState, which may wait on it through a retrying open.
		    mre = new ManualResetEvent(false);

            AutoResetEvent eventNotify = new AutoResetEvent(false);
            Timer timer;

            int resultError;
            bool isWatching= false;
            // Index 0 is the change event and index 1 the terminate event; the WaitAny test below
            // relies on this order.
            WaitHandle[] waitHandles = new WaitHandle[] { eventNotify, _eventTerminate };

            try
            {
            // Initial snapshot, taken before any key handle is open.
            UpdateState();

            while (!_eventTerminate.WaitOne(0, true))
            {
                    if (registryKeyHandle == IntPtr.Zero)
                    {
                        // Success is judged by the handle: a zero handle means the key could not
                        // be opened, and the pass ends in the 1-second pause.
                        resultError = RegOpenKeyEx(_registryHive, _registrySubName, 0, KEY_QUERY_VALUE | KEY_NOTIFY | STANDARD_RIGHTS_READ, out registryKeyHandle);
                        if (registryKeyHandle != IntPtr.Zero)
                        {
                            // When the key becomes openable, the condition is checked once against
                            // the snapshot, which covers a change made before any notification was
                            // armed.
                            OnRegChanged(this, null);
                        }
                    }

                if (registryKeyHandle != IntPtr.Zero)
                {
                    // The snapshot is retaken before arming, so the next notification is compared
                    // with the state just before it.
                    UpdateState();
                    // Watches the whole subtree with _regFilter; a failure closes the handle so
                    // the next pass reopens it.
                    resultError = RegNotifyChangeKeyValue(registryKeyHandle, true, _regFilter, eventNotify.Handle, true);
                    if (resultError != 0)
                    {
                        RegCloseKey(registryKeyHandle);
                        registryKeyHandle = IntPtr.Zero;
                        isWatching = false;
                    }
                    else
                    {
                        isWatching = true;
                    }
                }

                if (registryKeyHandle == IntPtr.Zero)
                {
                    // A pause of about 1 second through mre; _eventTerminate is not observed
                    // during it.
                    timer = new System.Threading.Timer(new TimerCallback(OnTimerEvent), this, 1000, 0);
                    mre.WaitOne();
                    timer.Dispose();
                    mre.Reset();
                }
                else if (isWatching && WaitHandle.WaitAny(waitHandles) == 0)
                {
                    // A change was signalled: check the condition, then refresh the snapshot. When
                    // WaitAny returns 1 instead, the loop test sees the set terminate event and
                    // exits.
                    OnRegChanged(this, null);
                    UpdateState();
                }
            }
            }
            finally
            {
            // Only a handle that is still open gets closed here, also when an exception ends the
            // loop. On the failure path it was already closed and zeroed. Closing it ends its
            // notification, so the events of this run are released after it.
            if (registryKeyHandle != IntPtr.Zero)
            {
                RegCloseKey(registryKeyHandle);
            }
            eventNotify.Close();
            mre.Close();
            }
            // Runs after the finally block, so it is skipped when an exception propagates to
            // MonitorThread.
            Logger(Debug_Type, "Registry Monitor thread for " + _registrySubName + " is quitting");
        }
    }
}
