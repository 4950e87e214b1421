/*
 * Runs info.exe and htmlEdit.exe as mono processes, each in a fresh folder, and checks the files
 * they leave there. Each test writes a record file, runs the program with that folder as its
 * working directory, and then compares the lines of the torritix.cae file it writes. For htmlEdit
 * it also compares the rewritten page. htmlEdit is first copied with its config.ini into a second
 * fresh folder, so each run reads only the config the test gives it.
 */
using System.IO;
using Xunit;

namespace Tests
{
	/// <summary>info.exe and htmlEdit.exe, run as processes in a folder of their own.</summary>
	public class ProgramTests
	{
		/// <summary>
		/// These are Windows-style paths. Under mono on a Unix-like system they are not rooted, so
		/// Path.Combine puts them inside the test folder, where the program run there is expected
		/// to find them.
		/// </summary>
		const string Record = @"C:\torritix.sdr";
		const string AlternateRecord = @"C:\Torritix\CAE\torritix.sdr";
		const string Cae = @"C:\Torritix\torritix.cae";

		static string[] RunInfo(string recordName, params string[] recordLines)
		{
			string dir = Helpers.NewFolder();
			if (recordName != null)
			{
				File.WriteAllLines(Path.Combine(dir, recordName), recordLines);
			}
			Helpers.RunProgram(Path.Combine(Helpers.BinDir, "info.exe"), "", dir);
			string cae = Path.Combine(dir, Cae);
			// Returns null when no cae file was written, so a test can tell that case from an
			// empty file.
			return File.Exists(cae) ? File.ReadAllLines(cae) : null;
		}

		[Fact]
		public void InfoWritesTheValuesOfTheRecord()
		{
			Assert.Equal(new[] { "[Default]", "destCountry=us", "companyID=12345", "sdrLocation=" + Record },
				RunInfo(Record, "HW destination us", "IS cust_ref 12345"));
		}

		[Fact]
		public void InfoFallsBackToTheAlternateRecord()
		{
			Assert.Equal(new[] { "[Default]", "destCountry=fr", "companyID=na", "sdrLocation=" + AlternateRecord },
				RunInfo(AlternateRecord, "HW destination fr"));
		}

		[Fact]
		public void InfoWritesNothingWithoutARecord()
		{
			Assert.Null(RunInfo(null));
		}

		[Fact]
		public void InfoKeepsTheDefaultForAShortLine()
		{
			// Index 1 is the destCountry line. A destination line with no third word leaves the
			// default ctna in place.
			Assert.Equal("destCountry=ctna", RunInfo(Record, "HW destination", "IS cust_ref 9")[1]);
		}

		/// <summary>Runs htmlEdit.exe, installed with the given config.ini, on a page; returns the page.</summary>
		static string RunHtmlEdit(string config, string record, out string[] cae)
		{
			string app = Helpers.NewFolder();
			// htmlEdit gets a folder of its own with these files, so the config.ini written beside
			// it is the only one it sees.
			foreach (string file in new[] { "htmlEdit.exe", "System.Management.dll", "libkernel32.so" })
			{
				File.Copy(Path.Combine(Helpers.BinDir, file), Path.Combine(app, file));
			}
			File.WriteAllText(Path.Combine(app, "config.ini"), config);

			string dir = Helpers.NewFolder();
			if (record != null)
			{
				File.WriteAllText(Path.Combine(dir, Record), record);
			}
			File.WriteAllText(Path.Combine(dir, "page.html"), "<a href=\"http://%HOST%/s?st=%xyzst%&ct=%xyzct%&cid=%xyzcid%\">");
			Helpers.RunProgram(Path.Combine(app, "htmlEdit.exe"), "page.html", dir);
			cae = File.ReadAllLines(Path.Combine(dir, Cae));
			return File.ReadAllText(Path.Combine(dir, "page.html"));
		}

		static string ExpectedSerial()
		{
			const string serialFile = "/sys/class/dmi/id/chassis_serial";
			try
			{
				return File.ReadAllText(serialFile).Trim();
			}
			catch (IOException)
			{
				// This is the serial htmlEdit is expected to record when the chassis serial can't
				// be read.
				return "na";
			}
			catch (System.UnauthorizedAccessException)
			{
				return "na";
			}
		}

		[Fact]
		public void HtmlEditStampsThePageAndRecordsTheValues()
		{
			string[] cae;
			string page = RunHtmlEdit(File.ReadAllText(Path.Combine(Helpers.BinDir, "config.ini")),
				"HW destination de\nIS cust_ref 777\n", out cae);

			string serial = ExpectedSerial();
			Assert.Equal("<a href=\"http://localhost/s?st=" + serial + "&ct=de&cid=777\">", page);
			Assert.Equal(new[] { "[Default]", "serviceTag=" + serial, "destCountry=de", "companyID=777" }, cae);
		}

		[Fact]
		public void HtmlEditWithoutHostLeavesThePageButRecordsTheDefaults()
		{
			string[] cae;
			string page = RunHtmlEdit("[Default]\nport=80\n", null, out cae);

			Assert.Equal("<a href=\"http://%HOST%/s?st=%xyzst%&ct=%xyzct%&cid=%xyzcid%\">", page);
			Assert.Equal(new[] { "[Default]", "serviceTag=" + ExpectedSerial(), "destCountry=ctna", "companyID=na" }, cae);
		}
	}
}
