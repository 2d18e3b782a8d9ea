using System;
using System.IO;
using System.Net;

namespace KoLMafiaUpdate
{
	/// <summary>
	/// Holds one web client and one open log stream for the whole run; each call appends to the log
	/// stream.
	/// </summary>
	class Update
	{
		WebClient client;
		FileStream log;
		// The release site; KOLMAFIA_SITE points it elsewhere, such as a local stand-in.
		public static readonly string Site = Environment.GetEnvironmentVariable("KOLMAFIA_SITE") ?? "https://github.com";
		
		public Update()
		{
			// Ensure we always use TLS 1.2
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			
			client = new WebClient();
			// FileMode.Append creates the log if it is missing and keeps earlier runs, writing
			// after their end.
			log = File.Open("KoLMafiaUpdate.log", FileMode.Append);
		}

		/// <summary>
		/// Access the release page on GitHub to check for the latest release.
		/// Return it as a stream. The caller needs to close the stream.
		/// </summary>
		public Stream GetPageStream()
		{
            Stream page;
            try
            {
                page = client.OpenRead(Site + "/kolmafia/kolmafia/releases");
            } catch (WebException e)
			{
				WriteLog("An error occurred while downloading data from " + Site + "/kolmafia/kolmafia/releases");
				WriteLog("Exception Message: " + e.Message);
				// Null signals failure to the caller, which checks for it before reading.
				return null;
			}

			return page;
		}

		/// <summary>
		/// Download a file. Returns true on success, false on failure.
		/// </summary>
		public bool DownloadFile(string url, string filename)
		{
			WriteLog("Attempting to download " + url + "...");
			try
			{
				client.DownloadFile(url, filename);
			}
			catch (WebException e)
			{
				WriteLog("An error occurred while downloading " + url);
				WriteLog("Exception Message: " + e.Message);
				// Only WebException is caught here; other exceptions reach the caller.
				return false;
			}
			WriteLog("Successfully downloaded " + url);
			return true;
        }

        /// <summary>
        /// Write a message to both the log file and the console.
        /// </summary>
        public void WriteLog(string value)
        {
            Console.WriteLine(value);
            value = value + "\r\n";
            // GetBytes never writes a byte order mark, so appended lines do not get one in the
            // middle of the log.
            Byte[] data = new System.Text.UTF8Encoding(true).GetBytes(value);
            log.Write(data, 0, data.Length);
            log.Flush();
        }
    }
}
