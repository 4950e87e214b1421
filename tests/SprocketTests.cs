/*
 * Exercises SSSupportMessage through a Provider built for each test. Each Provider has a random id
 * and a fresh folder registered as the user's or the machine's app-data folder, and it writes
 * message XML files under the content folder the sprocket reads. Tests then call the sprocket's
 * jobs and check the registry keys it writes, the counts it returns, the wait it reports, and the
 * lines its configured commands append to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TordaFen.Agent.Sprocket;
using Xunit;

namespace Tests
{
	/// <summary>A provider with its registry values and content folder, made for one test.</summary>
	class Provider
	{
		public const string HotkeyType = "D2BD3FDF-A42A-4F6C-B202-A691167F8F27";
		public const string ErrorDialogType = "562FA328-C782-48E8-A721-81FD6F5A5DE0";
		public const string AdvancedType = "E1D25866-834B-4f6c-933D-FE023B6807FE";
		public const string RegistryType = "4D409AE6-3F1D-48ea-82CC-861D795F6D7F";

		/// <summary>
		/// Guid format N gives lower-case hex, so the id is unchanged when MacroReplace lowers its
		/// result.
		/// </summary>
		public readonly string Id = "p" + Guid.NewGuid().ToString("N").Substring(0, 12);
		public readonly string User;
		public readonly string Folder = Helpers.NewFolder();
		public readonly List<string> Log = new List<string>();

		public Provider(string user = "alice")
		{
			User = user;
			string appData = Path.Combine(Folder, "appdata");
			// The SYSTEM user's app-data folder is set in HKEY_LOCAL_MACHINE as Common AppData.
			// Any other user's is set in HKEY_CURRENT_USER as Local AppData.
			if (user == "SYSTEM")
			{
				Helpers.SetValue(Registry.LocalMachine, Helpers.ShellFolders, "Common AppData", appData);
			}
			else
			{
				Helpers.SetValue(Registry.CurrentUser, Helpers.ShellFolders, "Local AppData", appData);
			}
			ContentDir = appData + @"\TordaFen\" + Id + @"\" + user + @"\data\sprt_msg";
		}

		public readonly string ContentDir;

		public string RegRoot
		{
			get { return @"Software\TordaFen\ProviderList\" + Id; }
		}

		public string UserRoot
		{
			get { return RegRoot + @"\users\" + User; }
		}

		public SSSupportMessage Sprocket()
		{
			return new SSSupportMessage(delegate(int type, string message) { lock (Log) Log.Add(message); }, User, Id);
		}

		public void WriteMessage(string guid, string triggerType, string fieldName, params string[] values)
		{
			string name = guid + ".1";
			Directory.CreateDirectory(Path.Combine(ContentDir, name));
			string fields = "<field name=\"TriggerType\">" + triggerType + "</field><field name=\"Trigger Executable\">app.exe</field>";
			for (int i = 0; i < values.Length; i++)
			{
				// Field names are numbered from 1, so "Hotkey:::" with two values gives the fields
				// Hotkey:::1 and Hotkey:::2. The Trigger Executable app.exe is the key name that
				// Stored reads under.
				fields += "<field name=\"" + fieldName + (i + 1) + "\">" + values[i] + "</field>";
			}
			File.WriteAllText(Path.Combine(ContentDir, name + @"\" + name + ".xml"),
				"<sprt><content-set><content><field-set>" + fields + "</field-set></content></content-set></sprt>");
		}

		public object Stored(string kind, string trigger, string valueName)
		{
			// Triggers are expected under SupportTriggers\Apps\app.exe\kind\name, where name is
			// the message guid plus ".0", for example hk.0. A missing key gives null.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserRoot + @"\SupportTriggers\Apps\app.exe\" + kind + @"\" + trigger))
			{
				return key == null ? null : key.GetValue(valueName);
			}
		}
	}

	public class SprocketTests
	{
		[Fact]
		public void InitTriggersStoresAndCountsEachKind()
		{
			Provider provider = new Provider();
			provider.WriteMessage("hk", Provider.HotkeyType, "Hotkey:::", "2A|help.exe");
			// zz is not hexadecimal, so this hotkey is expected to be skipped: it is not counted
			// and no key is stored for it.
			provider.WriteMessage("badhk", Provider.HotkeyType, "Hotkey:::", "zz|bad.exe");
			provider.WriteMessage("err", Provider.ErrorDialogType, "Trigger Definitions:::", "Save failed|Disk is full|cleanup.exe");
			provider.WriteMessage("adv", Provider.AdvancedType, "Trigger Definitions:::", "2|0|Slow|Disk is slow|1|defrag.exe");

			SSTriggerTypeCount counts = provider.Sprocket().InitTriggers();

			Assert.Equal(new[] { 1, 1, 1 }, new[] { counts.HotkeyTypeCount, counts.ErrTypeCount, counts.MsgTypeCount });
			// The hotkey field is read as hexadecimal, so 2A becomes 42.
			Assert.Equal(42, provider.Stored("HotKey", "hk.0", "HotKey"));
			Assert.Equal("help.exe", provider.Stored("HotKey", "hk.0", "Command"));
			Assert.Null(provider.Stored("HotKey", "badhk.0", "Id"));
			Assert.Equal(new object[] { "err", "Save failed", "Disk is full", "cleanup.exe" },
				new[] { "Id", "Title", "Content", "Command" }.Select(v => provider.Stored("ErrorDialog", "err.0", v)));
			// An nth count of 0 is stored as 1.
			Assert.Equal(new object[] { "adv", 2, 1, "Slow", "Disk is slow", 1, "defrag.exe" },
				new[] { "Id", "MsgType", "NthTime", "Title", "Content", "Option", "Command" }.Select(v => provider.Stored("Advanced", "adv.0", v)));
		}

		[Fact]
		public void ClearTriggerRegistryRemovesTriggersAndState()
		{
			Provider provider = new Provider();
			provider.WriteMessage("hk", Provider.HotkeyType, "Hotkey:::", "1B|help.exe");
			SSSupportMessage sprocket = provider.Sprocket();
			sprocket.InitTriggers();
			Helpers.SetValue(Registry.CurrentUser, provider.UserRoot + @"\SupportTriggers\State\hk", "Shown", 1);

			sprocket.ClearTriggerRegistry();

			Assert.Null(Registry.CurrentUser.OpenSubKey(provider.UserRoot + @"\SupportTriggers\Apps"));
			Assert.Null(Registry.CurrentUser.OpenSubKey(provider.UserRoot + @"\SupportTriggers\State"));
		}

		[Fact]
		public void TheSystemUserReadsTheMachineWideFolder()
		{
			Provider provider = new Provider("SYSTEM");
			provider.WriteMessage("err", Provider.ErrorDialogType, "Trigger Definitions:::", "t|c|x.exe");

			SSSupportMessage sprocket = provider.Sprocket();

			Assert.Equal(1, sprocket.InitTriggers().ErrTypeCount);
			Assert.Equal(@"Sprtsvc\Sprockets\Message", sprocket.RegistrySubkey);
		}

		[Fact]
		public void WakeDateSetsTheWaitOfTheSlowTimer()
		{
			Provider provider = new Provider();
			SSSupportMessage sprocket = provider.Sprocket();
			Assert.Equal(0u, sprocket.GetSlowFreq());

			sprocket.SetWakeDate();
			uint wait = sprocket.GetSlowFreq();
			// Without LowFreqMinutes the wait is about a day. 23 hours is 82,800,000 ms and 24
			// hours is 86,400,000 ms, both well inside a uint.
			Assert.InRange(wait, 23 * 3600 * 1000u, 24 * 3600 * 1000u);

			Helpers.SetValue(Registry.CurrentUser, provider.UserRoot + @"\Message", "LowFreqMinutes", "5");
			sprocket.SetWakeDate();
			// LowFreqMinutes of 5 gives a wait between 240,000 and 300,000 ms. The lower bound
			// leaves room for time passing after SetWakeDate.
			Assert.InRange(sprocket.GetSlowFreq(), 4 * 60 * 1000u, 5 * 60 * 1000u);

			// A wake date already past gives a wait of 0. It is written with DateTime.ToString, in
			// the current culture's format.
			Helpers.SetValue(Registry.CurrentUser, provider.UserRoot + @"\Message", "WakeDate", DateTime.Now.AddMinutes(-1).ToString());
			Assert.Equal(0u, sprocket.GetSlowFreq());
		}

		[Fact]
		public void ContentAndMessageEventsRunTheConfiguredCommands()
		{
			Provider provider = new Provider();
			string output = Path.Combine(provider.Folder, "ran.txt");
			string command = Helpers.WriteRecorder(provider.Folder, "cmd.exe", output);
			string prefs = provider.RegRoot + @"\Sprtcmd\Sprockets\Message";
			Helpers.SetValue(Registry.LocalMachine, prefs, "TimerCmd", command);
			Helpers.SetValue(Registry.LocalMachine, prefs, "TimerCmdArgs", "slow run");
			Helpers.SetValue(Registry.LocalMachine, prefs, "SyncCmd", command);
			Helpers.SetValue(Registry.LocalMachine, prefs, "SyncCmdArgs", "sync/syncevent");
			SSSupportMessage sprocket = provider.Sprocket();

			// No content folder yet: nothing runs.
			Assert.True(sprocket.ProcessContent(true));
			Directory.CreateDirectory(provider.ContentDir);
			Assert.True(sprocket.ProcessContent(true));
			// Each wait lets the previous command append its line before the next one starts. That
			// fixes the file's order: timer, then sync, then the event.
			Helpers.WaitForLines(output, 1);
			Assert.True(sprocket.ProcessContent(false));
			Helpers.WaitForLines(output, 2);
			// The event is expected to run the sync command with "sync " followed by the event
			// text, not with SyncCmdArgs.
			Assert.True(sprocket.RunMessageEvent("user event"));

			Assert.Equal(new[] { "slow run", "sync/syncevent", "sync user event" }, Helpers.WaitForLines(output, 3));
		}

		[Fact]
		public void MacroReplaceExpandsTheProviderMacros()
		{
			Provider provider = new Provider();
			SSContext context = provider.Sprocket().Context;
			// With no ProgramRoot value that macro expands to empty and PROVIDERID expands to the
			// id. The whole result is lowered, so Run.exe becomes run.exe.
			Assert.Equal("/" + provider.Id + "/run.exe", context.MacroReplace("%ProgramRoot%/%PROVIDERID%/Run.exe"));

			Helpers.SetValue(Registry.LocalMachine, provider.RegRoot + @"\InstallPaths", "ProgramRoot", "/opt/agent");
			Environment.SetEnvironmentVariable("torritix_test_dir", "/data");
			// Macro names match in any case. An unknown macro stays in place but lowered, and
			// environment variables expand as well.
			Assert.Equal("/opt/agent/x %unset_macro%/data", context.MacroReplace("%programroot%/X %UNSET_MACRO%%torritix_test_dir%"));
		}
	}
}
