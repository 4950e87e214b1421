/*
 * Checks that registry triggers loaded by InitTriggers run their command when a watched key under
 * HKEY_CURRENT_USER changes. Each test writes one registry-trigger message whose definitions point
 * at its own key. Each definition's command appends its index to ran.txt. The test then changes
 * the key and waits for the expected lines.
 */
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Registry triggers started by InitTriggers. Their watches last until the process ends, so each
	/// test watches keys of its own.
	/// </summary>
	public class RegistryTriggerTests
	{
		readonly Provider provider = new Provider();
		readonly string watched;

		public RegistryTriggerTests()
		{
			// The key is created with a value up front, so it exists before any watch starts and
			// the delete test has a value to remove.
			watched = @"Software\Watched\" + provider.Id;
			Helpers.SetValue(Registry.CurrentUser, watched, "other", "x");
		}

		/// <summary>Starts one registry-trigger message; each definition's command records its name.</summary>
		string StartTriggers(params string[] definitions)
		{
			string output = Path.Combine(provider.Folder, "ran.txt");
			string command = Helpers.WriteRecorder(provider.Folder, "notify.exe", output);
			for (int i = 0; i < definitions.Length; i++)
			{
				// Fills in the key path and appends the recorder with the definition's index. For
				// example, "4|HKCU||state|REG_SZ|.*" becomes "4|HKCU|Software\Watched\ +
				// id|state|REG_SZ|.*|recorder 0", so the recorder writes 0.
				definitions[i] = definitions[i].Replace("HKCU|", "HKCU|" + watched) + "|" + command + " " + i;
			}
			provider.WriteMessage("reg", Provider.RegistryType, "Trigger Definitions:::", definitions);
			provider.Sprocket().InitTriggers();
			// Let the watches take their first look at the key before it changes.
			Thread.Sleep(1500);
			return output;
		}

		[Fact]
		public void AnAddedValueRunsTheCommand()
		{
			string output = StartTriggers("4|HKCU||state|REG_SZ|.*");

			Helpers.SetValue(Registry.CurrentUser, watched, "state", "on");
			Assert.Equal(new[] { "0" }, Helpers.WaitForLines(output, 1));
		}

		[Fact]
		public void ChangedDataRunsTheCommandOnlyWhenItMatches()
		{
			string output = StartTriggers("16|HKCU||state|REG_SZ|^on$");

			Helpers.SetValue(Registry.CurrentUser, watched, "state", "off");
			Thread.Sleep(1500);
			Helpers.SetValue(Registry.CurrentUser, watched, "state", "on");
			Assert.Equal(new[] { "0" }, Helpers.WaitForLines(output, 1));
			Thread.Sleep(1000);
			Assert.Single(File.ReadAllLines(output));
		}

		[Fact]
		public void DwordDataIsReadAsANumberAndPatternsAreRefused()
		{
			// 0x1A is 26, so the first definition matches the stored DWORD. The second is a
			// pattern and is expected never to run, which Single confirms after a further second.
			string output = StartTriggers("16|HKCU||level|REG_DWORD|0x1A", "16|HKCU||level|REG_DWORD|2[6]");

			Helpers.SetValue(Registry.CurrentUser, watched, "level", 26);

			Assert.Equal(new[] { "0" }, Helpers.WaitForLines(output, 1));
			Thread.Sleep(1000);
			Assert.Single(File.ReadAllLines(output));
		}

		[Fact]
		public void AnAddedKeyAndADeletedValueRunTheirCommands()
		{
			string output = StartTriggers(@"1|HKCU|\child|||", "8|HKCU||other||");

			Registry.CurrentUser.CreateSubKey(watched + @"\child").Close();
			Assert.Equal(new[] { "0" }, Helpers.WaitForLines(output, 1));
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(watched, true))
			{
				key.DeleteValue("other");
				key.Flush();
			}

			Assert.Equal(new[] { "0", "1" }, Helpers.WaitForLines(output, 2));
		}
	}
}
