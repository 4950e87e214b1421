using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The registry and the working folders are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	static class Helpers
	{
		public const string ShellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

		public static string BinDir
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "torritix-tests");

		static Helpers()
		{
			// The folders of the last run go.
			if (Directory.Exists(TestRoot))
			{
				Directory.Delete(TestRoot, true);
			}
		}

		/// <summary>A new empty folder, in lower case so that it survives MacroReplace.</summary>
		public static string NewFolder()
		{
			string dir = Path.Combine(TestRoot, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Runs a .NET program under mono in the given folder, as a user would.</summary>
		public static void RunProgram(string exe, string args, string workDir)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
			info.WorkingDirectory = workDir;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process p = Process.Start(info))
			{
				p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(60000), exe + " did not finish");
			}
		}

		/// <summary>A shell script, runnable as a command, that appends its arguments to a file.</summary>
		public static string WriteRecorder(string dir, string name, string outFile)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, "#!/bin/sh\necho \"$*\" >> " + outFile + "\n");
			Process.Start("chmod", "+x " + path).WaitForExit();
			return path;
		}

		/// <summary>The lines of a file once it holds at least the given number, within a bound.</summary>
		public static string[] WaitForLines(string file, int count, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			string[] lines = new string[0];
			while (DateTime.Now < end)
			{
				lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
				if (lines.Length >= count)
				{
					break;
				}
				Thread.Sleep(100);
			}
			return lines;
		}

		public static void SetValue(RegistryKey hive, string path, string name, object value)
		{
			using (RegistryKey key = hive.CreateSubKey(path))
			{
				key.SetValue(name, value);
				key.Flush();
			}
		}
	}
}
