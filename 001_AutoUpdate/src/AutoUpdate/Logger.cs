/*
 * Writes timestamped entries to a log file under the data folder's logs directory, named with the
 * minute the logger was created. The constructor creates the logs folder and prunes old logs. Each
 * WriteLog call opens, appends and closes the file, starting a new file once the current one
 * passes 5,000,000 bytes. Every failure is swallowed, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Linq;

namespace AutoUpdate
{
    class Logging
    {
        string logFolderPath = AutoUpdate.talviren + "/logs";
        /// <summary>
        /// The name has minute resolution and is fixed at construction, so every entry from one run
        /// shares it until rollover.
        /// </summary>
        string logFilePath = AutoUpdate.talviren + "/logs/UpdateLog" + DateTime.Now.ToString("dd-MM-yyyy HH-mm") + ".log";
        public Logging()
        {
            try
            {
                DirectoryInfo logFolder = new DirectoryInfo(logFolderPath);
                // The logs folder is created only inside an existing data folder; otherwise writes
                // fail silently.
                if (Directory.Exists(AutoUpdate.talviren) && !logFolder.Exists)
                {
                    logFolder.Create();
                }

                DeleteLogFile(logFolderPath);
            }
            catch (Exception ex) { }
        }

        public void WriteLog(string info)
        {
            try
            {
                StreamWriter sw;

                if (!File.Exists(logFilePath))
                {
                    sw = new StreamWriter(logFilePath);
                }
                else
                {
                    FileInfo logFileInfo = new FileInfo(logFilePath);
                    // Past 5,000,000 bytes, a name with the current minute is built and a new
                    // writer opens on it.
                    if (logFileInfo.Length > 5000000)
                    {
                        logFilePath = AutoUpdate.talviren + "/logs/UpdateLog" + DateTime.Now.ToString("dd-MM-yyyy HH-mm") + ".log";
                        sw = new StreamWriter(logFilePath);
                    }
                    else
                    {
                        sw = File.AppendText(logFilePath);
                    }
                }
                sw.WriteLine(DateTime.Now);
                sw.WriteLine("info : " + info + "\n");
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
            catch (Exception ex) { }
        }

        public void WriteLog(Exception ex)
        {
            try
            {
                StreamWriter sw;
                if (!File.Exists(logFilePath))
                {
                    sw = new StreamWriter(logFilePath);
                }
                else
                {
                    FileInfo logFileInfo = new FileInfo(logFilePath);
                    if (logFileInfo.Length > 5000000)
                    {
                        logFilePath = AutoUpdate.talviren + "/logs/UpdateLog" + DateTime.Now.ToString("dd-MM-yyyy HH-mm") + ".log";
                        sw = new StreamWriter(logFilePath);
                    }
                    else
                    {
                        sw = File.AppendText(logFilePath);
                    }
                }
                sw.WriteLine(DateTime.Now);
                // Writes the exception's full ToString text, including its stack trace.
                sw.WriteLine("info : " + ex + "\n");
                sw.Close();
            }
            catch (Exception e) { }
        }

        private void DeleteLogFile(string path)
        {
            if (Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                var files = directory.GetFiles()
                    .OrderByDescending(p => p.CreationTime)
                    .ToArray();

                // Files are sorted newest first and deleted from the oldest end down to index 21,
                // keeping the 21 newest: with 25 files, indices 24 to 21 go, so 4 are deleted.
                for (int i = files.Length - 1; i > 20; i--)
                {
                    files[i].Delete();
                }
            }
        }
    }
}
