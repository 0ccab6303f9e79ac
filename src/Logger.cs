/*
 * Appends timestamped lines to a log file beside the executable, swallowing every error so logging
 * never throws to the caller. Before each write, a file larger than 500 KB (512000 bytes) is
 * renamed to .bak, replacing any older .bak, and a fresh log is started, so at most two files
 * remain.
 */
using System;
using System.IO;
using System.Reflection;

namespace MoviNeoServerUpdater
{
    public class Logger
    {
        private static string location = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "mneo_serverupdate.log");
        private static int maxLogFileSizeKb = 500;
        private object thisLock = new Object();

        public Logger()
        {
        }

        public void writeLine(string line)
        {
            try
            {
                if (!File.Exists(location))
                {
                    File.CreateText(location).Close();
                }

                FileInfo fi = new FileInfo(location);
                // The size is checked before writing, so the log can exceed the limit by the line
                // written now.
                if (fi.Length > maxLogFileSizeKb * 1024)
                {
                    try
                    {
                        // The lock belongs to this instance, so it only serialises rollovers made
                        // through the same Logger.
                        lock (thisLock)
                        {
                            if (File.Exists(location.Replace(".log", ".bak")))
                            {
                                File.Delete(location.Replace(".log", ".bak"));
                            }

                            File.Move(location, location.Replace(".log", ".bak"));
                            File.CreateText(location).Close();
                        }
                    }
                    catch (Exception) { }
                }

                
                TextWriter tw = TextWriter.Synchronized(File.AppendText(location));
                tw.WriteLine(DateTime.Now.ToString() + ": " + line);
                tw.Close();
            }
            catch (Exception) { }
        }
    }
}
