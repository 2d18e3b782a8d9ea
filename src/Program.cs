/*
 * Checks the KoLmafia releases page for the highest release number and downloads that jar if it is
 * not already in the working directory. It then copies the jar to KoLmafia-latest.jar, can delete
 * other KoLmafia*.jar files and can launch the copy. Main drives everything through one Update
 * instance, whose WriteLog echoes each message to the console and the log file. GetPageStream
 * returns null and DownloadFile returns false after logging a failure. Flags are read before any
 * network access, so -h exits without fetching the page.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

namespace KoLMafiaUpdate
{
	class Program
	{
		public static void Main(string[] args)
		{
			Update update = new Update();
			
			update.WriteLog("---------------");
			update.WriteLog(DateTime.Now.ToString());
			
			bool openLatest = true;
			bool deleteFiles = true;
			
			// Each flag is matched as a substring of the lowercased argument, so one argument like
			// "-do" clears both flags, and -h returns at once.
			foreach (string arg in args)
			{
				if (arg.ToLower().Contains("-o"))
				{
					openLatest = false;
				}
				if (arg.ToLower().Contains("-d"))
				{
					deleteFiles = false;
				}
				if (arg.ToLower().Contains("-h"))
				{
					update.WriteLog("KoLMafiaUpdate - Written by Sam Example");
					update.WriteLog("Update to the latest daily build of KoLmafia automatically.");
					update.WriteLog("Command Line Arguments:");
					update.WriteLog("\t-d: Don't automatically delete old versions after updating");
					update.WriteLog("\t-o: Don't automatically open KoLmafia-latest.jar after updating");
					update.WriteLog("\t-h: Show this help message");
					update.WriteLog("\nPress any key to exit.");
					update.WriteLog("---------------");
					Console.ReadKey(true);
					return;
				}
			}

			update.WriteLog("KoLMafiaUpdate jank version 1.1 by Alex Sample on 2024.06.21");

			update.WriteLog("Checking https://github.com/kolmafia/kolmafia/releases/latest for the latest version of KoLMafia...");

			Stream page = update.GetPageStream();
			if (page == null)
			{
				// opening page failed, we already logged why
				return;
			}

			StreamReader reader = new StreamReader(page);
			
			string line = reader.ReadLine();
			
			
			// Stops at the first line mentioning a release tag; if none exists, line ends as null
			// and the update is skipped, though launching still runs.
			while (line != null)
			{
				if (line.Contains("/tag/r"))
				{
					break;
				}
				
				line = reader.ReadLine();
			}
			
			// Closed here because the caller owns the stream GetPageStream returns.
			reader.Close();
			page.Close();
			
			if (line != null)
			{
				// Splitting on double quotes puts each href holding "/tag/r" in its own element,
				// and the loop keeps the largest parsed number.
				List<string> split = new List<string>(line.Split("\"".ToCharArray()));
                List<string> tags = split.FindAll(s => s.Contains("/tag/r"));

				int latest = 0;
				
				foreach(string tag in tags)
				{
					int version = 0;
					// TrimStart strips leading characters found anywhere in the set, not the
					// prefix as a string; the set has no digits, so
					// "/kolmafia/kolmafia/releases/tag/r123" becomes "123", and non-numeric
					// leftovers fail TryParse.
					if (Int32.TryParse(tag.TrimStart("kolmafia/kolmafia/releases/tag/r".ToCharArray()), out version) && version > latest)
					{
						latest = version;
					}
				}
				
				// latest stays 0 when no tag parsed.
				if (latest > 0)
				{
					// File names
					string filename = string.Format("KoLmafia-{0}.jar", latest);
					string url = string.Format(Update.Site + "/kolmafia/kolmafia/releases/download/r{0}/KoLmafia-{0}.jar", latest);
					
					// Does our latest version exist?
					update.WriteLog(filename + " is the latest version");
                    
					// An existing file counts as current, so the copy happens only right after a
					// fresh download.
					if (!File.Exists(filename))
					{
						// No, try to download it
						if (update.DownloadFile(url, filename))
						{
							// Then, copy to KoLmafia-latest.jar
							update.WriteLog("Copying " + filename + " to KoLmafia-latest.jar");
							try
							{
								File.Copy(filename, "KoLmafia-latest.jar", true);
							}
							catch (Exception e)
							{
								update.WriteLog("An error occured when copying " + filename + " to KoLmafia-latest.jar");
								update.WriteLog("Exception Message: " + e.Message);
							}
						}
					}
					else
					{
						// Yes, we have the latest version
						update.WriteLog(filename + " exists, you have the latest version");
					}

					// Delete all but latest
					if (deleteFiles)
					{
						DirectoryInfo dir = new DirectoryInfo(".");
						foreach (FileInfo file in dir.GetFiles("KoLmafia*.jar"))
						{
							// The pattern also matches KoLmafia-latest.jar, hence its exclusion.
							if (file.Name != filename && file.Name != "KoLmafia-latest.jar")
							{
								update.WriteLog("Deleting old version " + file.Name);
								try
								{
									File.Delete(file.Name);
								}
								catch (Exception e)
								{
									update.WriteLog("An error occured when deleting " + file.Name);
									update.WriteLog("Exception Message: " + e.Message);
								}
							}
						}
					}
				}
				else
				{
					// version parse failed
					update.WriteLog("Failed to parse latest version number of KoLmafia.");
				}
			}
				
			// Launch KoLmafia
			if (openLatest && File.Exists("KoLmafia-latest.jar"))
			{
				// Shell execution lets the .jar file association choose the program that runs it.
				update.WriteLog("Running KoLmafia-latest.jar...");
				Process KoLmafia = new Process();
				KoLmafia.StartInfo.FileName = "KoLmafia-latest.jar";
				KoLmafia.StartInfo.UseShellExecute = true;
				try
				{
					KoLmafia.Start();
				}
				catch (Exception e)
				{
					update.WriteLog("An error occured when starting KoLmafia-latest.jar");
					update.WriteLog("Exception Message: " + e.Message);
				}
			}
			
			update.WriteLog("---------------");
		}
	}
}
