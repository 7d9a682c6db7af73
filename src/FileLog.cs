/*
 * Buffers log lines in memory per dated file and writes them to disk from a single background
 * thread. FileLogOld's static methods format each message, pick the file "<path>/<name>
 * yyyy-MM-dd.txt" for the current day, and hand the line to that file's FileLogHolder, which is
 * created on first use and kept in a locked dictionary. Every 5 seconds the background thread
 * flushes each holder's cached lines, closes holders unused for more than 5 minutes and deletes
 * old files from the log folder. A holder whose file could not be opened keeps accepting lines but
 * never writes them.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;


namespace FileLogLib
{
    /// <summary>
    /// Simple logging framework to send debug and error messages to timestamped logfiles
    /// </summary>
    public class FileLogHolder : IDisposable
    {
        /// <summary>
        /// Once the cache reaches this many lines, CacheOutputLine discards all of them.
        /// </summary>
        private const Int32 MAX_LOG_QUEUE_SIZE = 500;
        private String logFilePath;
        private TextWriter textWriter;
        private bool disableLogging = false;
        /// <summary>
        /// Set on construction and on each cached line; RemoveUnusedFiles closes the holder once
        /// this is more than 5 minutes old.
        /// </summary>
        private DateTime lastUsed = DateTime.Now;
        private Queue<String> logTextQueue = new Queue<String>();

        public FileLogHolder(String logFilePath)
        {
            this.logFilePath = logFilePath;
            this.lastUsed = DateTime.Now;

            String dir = Path.GetDirectoryName(logFilePath);

            try
            {
                // Create log directory if it doesn't exist (i.e. first message logged)
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Open log file for appending
                textWriter = TextWriter.Synchronized(File.AppendText(logFilePath));
                // Writes an empty line on opening, so each new holder's output in the appended
                // file starts after a blank line.
                textWriter.WriteLine("");
            }
            catch (Exception e)
            {
                // Turn off logging if can't open log
                disableLogging = true;
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);  // Make sure Garbage Collector doesnt call this again if already disposed
            FlushToFile();
            logTextQueue.Clear();
            try
            {
                textWriter.Dispose();
                textWriter = null;
            }
            catch (Exception e)
            { }
        }

        ~FileLogHolder()
        {
            Dispose();
        }

        public void CacheOutputLine(String data)
        {
            this.lastUsed = DateTime.Now;
            lock (logTextQueue)
            {
                logTextQueue.Enqueue(data);
                // This clears the whole cache, not only the oldest line: with 499 lines pending,
                // the 500th enqueue leaves the queue empty and none of those lines are written.
                if (logTextQueue.Count >= MAX_LOG_QUEUE_SIZE)
                    logTextQueue.Clear();
            }
        }
        public void FlushToFile()
        {
            if (disableLogging)
                return;

            // The lock is held for the whole write, so CacheOutputLine callers wait until the
            // flush ends.
            lock (logTextQueue)
            {
                // A write error ends this flush silently, and lines not yet dequeued stay cached
                // for the next flush.
                try
                {
                    while (logTextQueue.Count > 0)
                    {
                        textWriter.WriteLine(logTextQueue.Dequeue());
                    }
                    textWriter.Flush();
                }
                catch
                { }
            }
        }
        public DateTime LastUsed
        {
            get { return lastUsed; }
        }

        public String FilePath
        {
            get { return logFilePath; }
        }





    }

    public class FileLogOld
    {
        /// <summary>
        /// Pause before each pass of RunThread.
        /// </summary>
        private const Int32 BACKGROUND_SLEEP_TIME = 5 * 1000;
        /// <summary>
        /// Minutes without a cached line after which a holder is closed and dropped from the
        /// dictionary.
        /// </summary>
        private const double CLOSE_UNUSED_FILE_MINS = 5.0;
        /// <summary>
        /// Age, measured from file creation time, at which DeleteLogsFromDisk removes a file.
        /// </summary>
        private const double DELETE_LOGS_FROM_DISK_DAYS = 30.0;

        /// <summary>
        /// Maps each full file path to its holder; every lookup and change after setup happens
        /// under a lock on this dictionary.
        /// </summary>
        private static Dictionary<String, FileLogHolder> holderHash;
        public static String path = "logs";

        public static Thread thread = null;

        /// <summary>
        /// Starts the flushing thread the first time any FileLogOld member is used; because it is a
        /// background thread, it doesn't keep the process alive.
        /// </summary>
        static FileLogOld()
        {
            holderHash = new Dictionary<String, FileLogHolder>();
            thread = new Thread(new ThreadStart(RunThread));
            thread.Priority = ThreadPriority.BelowNormal;
            thread.IsBackground = true;
            thread.Start();
        }

        public static void Debug(String filename, String msg)
        {
            appendMsg("Debug", filename, msg);
        }

        public static void Debug(String msg)
        {
            appendMsg("Debug", msg);
        }

        public static void Warning(String filename, String msg)
        {
            appendMsg("Warning", filename, msg);
        }

        public static void Warning(String msg)
        {
            appendMsg("Warning", msg);
        }

        public static void Error(String filename, String msg)
        {
            appendMsg("Error", filename, msg);
        }

        public static void Error(String msg)
        {
            appendMsg("Error", msg);
        }

        private static void appendMsg(String type, String msg)
        {
            appendMsg(type, "Log", msg);
        }

        private static void appendMsg(String type, String filename, String msg)
        {
            // Putting the date in the file name sends each day's messages to a new file, and so to
            // a new holder.
            String dateStr = DateTime.Now.ToString("yyyy-MM-dd");
            String filepath = Path.Combine(path, filename) + " " + dateStr + ".txt";

            FileLogHolder filelog = GetFileLogHolder(filepath);
            if (filelog != null)
            {
                // The type is padded to 11 characters, so "Debug" gets six trailing spaces and the
                // messages line up; the date and time use the current culture's formats.
                String outputStr = type.PadRight(11)
                    + DateTime.Now.ToShortDateString()
                    + " " + DateTime.Now.ToLongTimeString()
                    + "  " + msg;
                filelog.CacheOutputLine(outputStr);
            }
        }

        private static FileLogHolder GetFileLogHolder(string filepath)
        {
            FileLogHolder logHolder = null;
            lock (holderHash)
            {
                if (holderHash.ContainsKey(filepath))
                {
                    logHolder = holderHash[filepath];
                }
                else
                {
                    // If the constructor throws, null is stored under the path, so later messages
                    // for that file are dropped by appendMsg's null check without a retry.
                    try
                    {
                        logHolder = new FileLogHolder(filepath);
                    }
                    catch
                    { }
                    holderHash[filepath] = logHolder;
                }
            }
            return logHolder;
        }

        private static void RunThread()
        {
            while (true)
            {
                // Because it sleeps first, the first flush happens 5 seconds after startup.
                Thread.Sleep(BACKGROUND_SLEEP_TIME);
                // Each step has its own try, so a failure in one still lets the others run on this
                // pass.
                try
                {
                    FlushAllFiles();
                }
                catch
                { }
                try
                {
                    RemoveUnusedFiles();
                }
                catch
                { }
                try
                {
                    DeleteLogsFromDisk();
                }
                catch
                { }
            }
        }

        private static FileLogHolder[] GetAllHolders()
        {
            lock (holderHash)
            {
                FileLogHolder[] holders = new FileLogHolder[holderHash.Count];
                holderHash.Values.CopyTo(holders, 0);
                return holders;
            }
        }

        public static void FlushAllFiles()
        {
            FileLogHolder[] holders = GetAllHolders();
            if (holders != null)
            {
                foreach (FileLogHolder filelog in holders)
                    filelog.FlushToFile();
            }
        }

        public static void ClearAllFiles()
        {
            // This runs under the dictionary lock so no message can open a new holder while files
            // are being closed and deleted. Every file in the folder is deleted, not only log
            // files, and files that can't be deleted are skipped.
            lock (holderHash)
            {
                foreach (FileLogHolder filelog in holderHash.Values)
                {
                    filelog.Dispose();
                }
                holderHash.Clear();

                DirectoryInfo dir = new DirectoryInfo(path);
                foreach (FileInfo fInfo in dir.GetFiles())
                {
                    try
                    {
                        fInfo.Delete();
                    }
                    catch (Exception e)
                    { }
                }
            }
        }


        private static void RemoveUnusedFiles()
        {
            FileLogHolder[] holders = GetAllHolders();
            List<FileLogHolder> oldHolders = new List<FileLogHolder>();
            if (holders != null)
            {
                foreach (FileLogHolder holder in holders)
                {
                    if (DateTime.Now.Subtract(holder.LastUsed).TotalMinutes > CLOSE_UNUSED_FILE_MINS)
                        oldHolders.Add(holder);
                }

                if (oldHolders.Count >= 0)
                {
                    // Removed before being disposed, under the lock, so a message that looks up the
                    // path afterwards gets a new holder, opened only once the old writer is closed.
                    lock (holderHash)
                    {
                        foreach (FileLogHolder oldHolder in oldHolders)
                            holderHash.Remove(oldHolder.FilePath);

                        foreach (FileLogHolder oldHolder in oldHolders)
                            oldHolder.Dispose();
                    }
                }
            }
        }

        private static void DeleteLogsFromDisk()
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            foreach (FileInfo fInfo in dir.GetFiles())
            {
                // Deletes any file in the folder created 30 or more days ago, or with a creation
                // time in the future; a file that can't be deleted is left for the next pass.
                if ((float)DateTime.Now.Subtract(fInfo.CreationTime).TotalDays >= DELETE_LOGS_FROM_DISK_DAYS ||
                    fInfo.CreationTime > DateTime.Now)
                {
                    try
                    {
                        fInfo.Delete();
                    }
                    catch (Exception e)
                    { }
                }
            }
        }
    }
}
