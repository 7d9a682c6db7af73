/*
 * Routes log messages to per-name NLog file targets, writing them through a shared background
 * queue. The static FileLog facade lazily builds one NLogger and forwards every call to it.
 * NLogger's Debug, Warning and Error queue an action on the static BackgroundProcessor. On that
 * thread, createLogger registers an async file target and a rule for the name on first use, then
 * logs the message. Flush waits for the actions queued before it and then flushes NLog, and a
 * timer deletes old .txt files from the log folder every hour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace FileLogLib
{
    /// <summary>
    /// Simple logging framework to send debug and error messages to timestamped logfiles
    /// </summary>
    public static class FileLog {
        public static string baseDir;
        /// <summary>
        /// When non-empty, NLog's internal diagnostics are turned on at Debug level and written
        /// both to this file and to the console.
        /// </summary>
        public static string internalLoggerLogFile;
        private static NLogger loggerInstance;
        private static readonly object loggerLock = new object();

        private static NLogger logger {
            get {
                // Created on first use, so baseDir and internalLoggerLogFile must be set before
                // any other FileLog member is called. The lock keeps concurrent first calls to one
                // instance.
                lock (loggerLock) {
                    if (loggerInstance == null) {
                        loggerInstance = new NLogger("logs", "Log", baseDir, internalLoggerLogFile);
                    }
                }

                return loggerInstance;
            }
        }

        public static string Path {
            get { return logger.Path; }
            // Moves the file targets already created to the new folder, through NLogger.Path.
            set { logger.Path = value; }
        }

        public static void FlushAllFiles() {
            logger.Flush();
        }

        public static void Warning(string message) {
            logger.Warning(message);
        }

        public static void Warning(string file, string message) {
            logger.Warning(file, message);
        }

        public static void Error(string message) {
            logger.Error(message);
        }

        public static void Error(string file, string message) {
            logger.Error(file, message);
        }

        public static void Debug(string message) {
            logger.Debug(message);
        }

        public static void Debug(string file, string message) {
            logger.Debug(file, message);
        }

        public static void ClearAllFiles() {
            logger.ClearAllFiles();
        }
    }

    public class NLogger
    {
        /// <summary>
        /// Shared by every NLogger, so all instances' messages are written in one order on one
        /// thread.
        /// </summary>
        private static BackgroundProcessor backgroundProc = new BackgroundProcessor();
        private readonly string defaultLoggerName;
        private readonly TimeSpan DELETE_CALLBACK_PERIOD = TimeSpan.FromHours(1);
        private readonly object lockObj = new object();
        private string logDir;
        private int maxDaysOfLogs;

        private readonly Timer timer;
        private readonly Dictionary<string, string> knownLogs;

        private readonly LoggingConfiguration config;

        public NLogger(string logDir) : this(logDir, "Log") { }

        public NLogger(string logDir, string baseName) : this(logDir, baseName, null, null) { }
        public NLogger(string logDir, string baseName, string baseDir, string InternalLoggerLogFile) {
            if (!string.IsNullOrEmpty(InternalLoggerLogFile)) {
                NLog.Common.InternalLogger.LogLevel = LogLevel.Debug;
                NLog.Common.InternalLogger.LogToConsole = true;
                NLog.Common.InternalLogger.LogFile = InternalLoggerLogFile;
            }

            maxDaysOfLogs = 90;
            knownLogs = new Dictionary<string, string>();
            this.logDir = logDir;
            
            // Example: baseDir "app" with baseName "Log" gives the default name "app" joined to
            // "Log" by the platform separator, so single-argument calls write into an "app"
            // subfolder of logDir.
            if (string.IsNullOrEmpty(baseDir)) {
                defaultLoggerName = baseName;
            } else {
                defaultLoggerName = System.IO.Path.Combine(baseDir, baseName);
            }

            config = new LoggingConfiguration();
            LogManager.Configuration = config;

            // This registers the plain base name, which differs from defaultLoggerName when
            // baseDir is set.
            createLogger(baseName);

            // the scheduled deletion of old log files
            timer = new Timer(deleteLogsCallback, null, DELETE_CALLBACK_PERIOD, DELETE_CALLBACK_PERIOD);

            // run once at the beginning, just in case the app runs for long time
            deleteLogsCallback(null);
        }

        /// <summary>
        /// Waits until backgroundProc has run every action queued before this call, then flushes
        /// NLog's buffers.
        /// </summary>
        public void Flush() {
            using (var queueDone = new ManualResetEvent(false)) {
                backgroundProc.QueueAction(() => { queueDone.Set(); });
                // Must not be called from an action running on backgroundProc, because that thread
                // would wait for a marker queued behind itself and never return.
                queueDone.WaitOne();
            }

            lock (lockObj) {
                LogManager.Flush();
            }
        }

        /// <summary>
        /// Deletes every file in the log folder, after a Flush so no queued message is written
        /// after the delete.
        /// </summary>
        public void ClearAllFiles() {
            Flush();
            lock (lockObj) {
                if (Directory.Exists(logDir)) {
                    // Deletes every file in the folder, not only .txt logs; a file that can't be
                    // deleted is skipped.
                    foreach (string fileStr in Directory.GetFiles(logDir)) {
                        try {
                            File.Delete(fileStr);
                        } catch (Exception e) { }
                    }
                }
            }
        }

        public string Path {
            get { return logDir; }
            set {
                lock (lockObj) {
                    logDir = value;

                    // re-configure all the targets with new log path given
                    foreach (var target in LogManager.Configuration.ConfiguredNamedTargets) {
                        // Only async-wrapped file targets, the kind createLogger builds, are
                        // changed.
                        if (target is AsyncTargetWrapper) {
                            Target actual = ((AsyncTargetWrapper) target).WrappedTarget;
                            if (actual is FileTarget) {
                                ((FileTarget) actual).FileName = logDir + "/" + target.Name + " ${shortdate}.txt";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the background thread for each message, so the target lookup keeps each name to
        /// a single target and output file.
        /// </summary>
        private Logger createLogger(string name) {
            lock (lockObj) {
                // if we haven't made a logger under the given name yet, do it now
                if (LogManager.Configuration.FindTargetByName(name) == null) {
                    // Any failure while building the target is ignored, and the logger is still
                    // returned.
                    try {
                        // Example: name "Log" in folder "logs" writes to "logs/Log " plus NLog's
                        // short date and ".txt", so there is one file per day. Each line has the
                        // time on a 12-hour clock with milliseconds and AM/PM, then the
                        // upper-cased level padded to five characters, then the message.
                        var fileTarget = new FileTarget() {
                            AutoFlush = false, Name = name, FileName = logDir + "/" + name + " ${shortdate}.txt",
                            ArchiveFileName = logDir + "/" + name + " ${shortdate}.txt",
                            Layout = "${date:format=hh\\:mm\\:ss.fff tt} ${pad:padding=5:inner=${level:uppercase=true}} ${message}"
                        };
                        // Writes happen on the wrapper's own thread, and at most 2000 events are
                        // held pending.
                        var asyncTarget = new AsyncTargetWrapper(fileTarget) {
                            Name = name, QueueLimit = 2000
                        };

                        LogManager.Configuration.AddTarget(name, asyncTarget);
                        // The rule matches the logger with this exact name at Debug level and
                        // above, so each name logs only to its own file.
                        LogManager.Configuration.LoggingRules.Add(new LoggingRule(name, LogLevel.Debug, asyncTarget));

                        LogManager.Configuration.Reload();
                        LogManager.ReconfigExistingLoggers();
                    } catch (Exception e) { }
                }

                return LogManager.GetLogger(name);
            }
        }

        public void Debug(string message) {
            Debug(defaultLoggerName, message);
        }

        public void Debug(string name, string message) {
            // The message is captured now but written later on the background thread, so callers
            // don't wait on configuration or disk.
            backgroundProc.QueueAction(() => { createLogger(name).Debug(message); });
        }

        public void Warning(string message) {
            Warning(defaultLoggerName, message);
        }

        public void Warning(string name, string message) {
            backgroundProc.QueueAction(() => { createLogger(name).Warn(message); });
        }

        public void Error(string message) {
            Error(defaultLoggerName, message);
        }

        public void Error(string name, string message) {
            backgroundProc.QueueAction(() => { createLogger(name).Error(message); });
        }

        private void deleteLogsCallback(object state) {
            DeleteLogsFromDisk();
        }

        private void DeleteLogsFromDisk() {
            if (Directory.Exists(logDir)) {
                var files = Directory.GetFiles(logDir, "*.txt");
                foreach (string fileStr in files) {
                    FileInfo file = new FileInfo(fileStr);
                    float days = (float) DateTime.Now.Subtract(file.CreationTime).TotalDays;

                    // Example: a file created 90 days ago gives 90 >= 90 and is deleted; a file
                    // whose creation time is more than a day in the future gives days below -1 and
                    // is deleted too.
                    if (days < -1f || days >= maxDaysOfLogs) {
                        try {
                            file.Delete();
                        } catch (Exception e) { }
                    }
                }
            }
        }
    }
}
