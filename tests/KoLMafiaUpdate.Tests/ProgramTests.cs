using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace KoLMafiaUpdate.Tests
{
	/// <summary>
	/// Runs the program as a user does: its own process, in a fresh folder, with stubs/ first on PATH.
	/// </summary>
	public class ProgramTests
	{
		static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
		static readonly string Program = Path.Combine(AppContext.BaseDirectory, "KoLMafiaUpdate.dll");

		// A fresh folder holding the named files, each with the text "older".
		static string NewFolder(params string[] files)
		{
			string dir = Path.Combine(Path.GetTempPath(), "kmu-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			foreach (string file in files)
			{
				File.WriteAllText(Path.Combine(dir, file), "older");
			}
			return dir;
		}

		// The file's text, or null when it is missing.
		static string Read(string dir, string file)
		{
			string path = Path.Combine(dir, file);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		// Runs a command in dir; a key, when given, is typed on its standard input.
		static string Run(string dir, string file, string args, string site, string key = null)
		{
			ProcessStartInfo info = new ProcessStartInfo(file, args);
			info.WorkingDirectory = dir;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
			info.Environment["KOLMAFIA_SITE"] = site;
			using (Process process = Process.Start(info))
			{
				process.StandardInput.Write(key);
				process.StandardInput.Close();
				string output = process.StandardOutput.ReadToEnd();
				Assert.True(process.WaitForExit(60000));
				Assert.Equal(0, process.ExitCode);
				return output;
			}
		}

		static string RunProgram(string dir, string args, string site)
		{
			return Run(dir, "dotnet", "\"" + Program + "\" " + args, site);
		}

		// Console.ReadKey needs a terminal, so help runs under a pseudo-terminal.
		static string RunHelp(string dir, string args)
		{
			return Run(dir, "script", "-qec \"dotnet '" + Program + "' " + args + "\" /dev/null", null, "x");
		}

		/// <summary>
		/// The stand-in release site, serving a folder with one sub-folder per release; the first
		/// release's jar holds "new build", the others have none.
		/// </summary>
		sealed class Site : IDisposable
		{
			public readonly string Address;
			readonly Process server;

			public Site(params int[] releases)
			{
				string folder = NewFolder();
				foreach (int release in releases)
				{
					Directory.CreateDirectory(Path.Combine(folder, "r" + release));
				}
				File.WriteAllText(Path.Combine(folder, "r" + releases[0], "KoLmafia-" + releases[0] + ".jar"), "new build");
				ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "site.py") + "\" \"" + folder + "\"");
				info.RedirectStandardOutput = true;
				server = Process.Start(info);
				Address = server.StandardOutput.ReadLine();
			}

			public void Dispose()
			{
				server.Kill();
				server.WaitForExit();
			}
		}

		[Fact]
		public void HelpShowsUsageAndWaitsForAKey()
		{
			string dir = NewFolder();
			// Switches match as substrings in any case, so "--HELP" asks for help.
			string output = RunHelp(dir, "--HELP");
			Assert.Contains("\t-d:", output);
			Assert.Contains("\t-o:", output);
			Assert.Contains("\t-h:", output);
			Assert.Contains("Press any key to exit.", output);
			Assert.DoesNotContain("Checking", output);
			Assert.Empty(Directory.GetFiles(dir, "*.jar"));
		}

		[Fact]
		public void UpdateDownloadsTheNewestReleaseAndCopiesItToLatest()
		{
			using (Site site = new Site(28001, 27999))
			{
				string dir = NewFolder("KoLmafia-27000.jar");
				// Several switches share one argument, in any case; each matches as a substring.
				string output = RunProgram(dir, "-O-D", site.Address);
				Assert.Equal("new build", Read(dir, "KoLmafia-28001.jar"));
				Assert.Equal("new build", Read(dir, "KoLmafia-latest.jar"));
				Assert.Equal("older", Read(dir, "KoLmafia-27000.jar"));
				Assert.DoesNotContain("Running KoLmafia-latest.jar", output);
				Assert.DoesNotContain("xdg-open", output);
			}
		}

		[Fact]
		public void UpdateDeletesOnlyOldVersions()
		{
			using (Site site = new Site(28001))
			{
				string dir = NewFolder("KoLmafia-27000.jar", "KoLmafia-latest.jar", "KoLmafia.txt");
				RunProgram(dir, "-o", site.Address);
				Assert.Null(Read(dir, "KoLmafia-27000.jar"));
				Assert.Equal("new build", Read(dir, "KoLmafia-28001.jar"));
				Assert.Equal("new build", Read(dir, "KoLmafia-latest.jar"));
				Assert.Equal("older", Read(dir, "KoLmafia.txt"));
			}
		}

		[Fact]
		public void ExistingJarIsKeptAndLatestIsOpened()
		{
			using (Site site = new Site(28001))
			{
				string dir = NewFolder("KoLmafia-28001.jar", "KoLmafia-latest.jar");
				string output = RunProgram(dir, "", site.Address);
				Assert.Contains("KoLmafia-28001.jar exists", output);
				Assert.DoesNotContain("Attempting to download", output);
				Assert.Equal("older", Read(dir, "KoLmafia-28001.jar"));
				Assert.Equal("older", Read(dir, "KoLmafia-latest.jar"));
				int running = output.IndexOf("Running KoLmafia-latest.jar...");
				Assert.True(running >= 0);
				Assert.True(output.IndexOf("xdg-open stand-in: opening KoLmafia-latest.jar") > running);
			}
		}

		[Fact]
		public void FailedDownloadLeavesNoJarAndStillDeletesOldVersions()
		{
			using (Site site = new Site(28001, 28002))
			{
				string dir = NewFolder("KoLmafia-27000.jar", "KoLmafia-latest.jar");
				string output = RunProgram(dir, "-o", site.Address);
				Assert.Contains("An error occurred while downloading " + site.Address, output);
				Assert.Null(Read(dir, "KoLmafia-28002.jar"));
				Assert.Equal("older", Read(dir, "KoLmafia-latest.jar"));
				Assert.Null(Read(dir, "KoLmafia-27000.jar"));
			}
		}

		[Fact]
		public void UnreachableSiteEndsTheRunAndTheLogKeepsEveryRun()
		{
			string dir = NewFolder("KoLmafia-latest.jar");
			string help = RunHelp(dir, "-h");
			string output = RunProgram(dir, "", "http://127.0.0.1:9");
			Assert.Contains("An error occurred while downloading data from http://127.0.0.1:9", output);
			Assert.DoesNotContain("Running KoLmafia-latest.jar", output);
			// The terminal echoes the key before the help's first line.
			string expected = help.Substring(help.IndexOf("---")) + output;
			Assert.Equal(expected.Replace("\r\n", "\n"), Read(dir, "KoLMafiaUpdate.log").Replace("\r\n", "\n"));
		}
	}
}
