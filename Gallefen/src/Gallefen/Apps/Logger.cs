/*
 * Appends timestamped messages to one text file per day, creating the log directory when needed.
 * The shared instance logs under data\log in the application base directory. Writes are serialized
 * per instance and failures while writing are ignored.
 */
using System;
using System.IO;

namespace Gallefen.Apps
{
    public class Logger
    {
        public Logger(string dir)
        {
            Dir = dir;
        }

        private static Logger _instance;

        /// <summary>
        /// Lazily created under the application base directory; concurrent first callers all get the one instance.
        /// </summary>
        public static Logger Instance
        {
            get
            {
                if (_instance == null)
                {
                    // CompareExchange stores the new Logger only if the field is still null, so a
                    // racing caller's extra Logger is discarded.
                    System.Threading.Interlocked.CompareExchange(ref _instance, new Logger(System.AppDomain.CurrentDomain.BaseDirectory + @"\data\log"), null);
                }
                return _instance;
            }
        }

        public string Dir { get; private set; }

        public void Write(string message)
        {
            // Keeps entries from concurrent threads from interleaving in the same file.
            lock (this)
            {
                try
                {
                    if (!Directory.Exists(this.Dir))
                    {
                        Directory.CreateDirectory(this.Dir);
                    }
                    // Opens in append mode; the name comes from today's date, e.g. 24-03-05.txt.
                    using (StreamWriter sw = new StreamWriter(this.Dir + @"\" + DateTime.Today.ToString("yy-MM-dd") + ".txt", true))
                    {
                        sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        sw.WriteLine(message);
                        // A blank line separates entries.
                        sw.WriteLine();
                    }
                }
                catch { }
            }
        }

        public void Write(Exception e)
        {
            this.Write(e.ToString());
        }
    }
}
