/*
 * Tests the NLog-backed logging: the static FileLog, and NLogger instances built directly from a
 * folder, a log name, an optional subfolder and an optional internal log file. Lines are checked
 * against a 12-hour timestamp pattern, and files are named '<name> yyyy-MM-dd.txt' by local date.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using FileLogLib;
using NLog.Common;
using Xunit;

namespace FileLogLib.Tests
{
    public class NLoggerTests
    {
        /// <summary>
        /// Computed once when the class loads, and shared by every test's expected file name.
        /// </summary>
        private static readonly string date = DateTime.Now.ToString("yyyy-MM-dd");

        // Each line: "hh:mm:ss.fff AM|PM", the level padded to 5, the message.
        private static void AssertLog(string file, params string[] levelsAndMessages) {
            string[] lines = File.ReadAllLines(file);
            // Equal counts mean that, unlike FileLogOld files, no leading blank line or other
            // extra line is written.
            Assert.Equal(levelsAndMessages.Length, lines.Length);
            for (int i = 0; i < lines.Length; i++) {
                // A line such as '03:07:09.123 PM DEBUG d1' matches; the hour must be 01 to 12 and
                // the message must end the line.
                Assert.Matches(@"^(0[1-9]|1[0-2]):[0-5]\d:[0-5]\d\.\d{3} [AP]M " + Regex.Escape(levelsAndMessages[i]) + "$", lines[i]);
            }
        }

        [Fact]
        public void FileLogWritesDefaultAndNamedLogsByFlush() {
            string folder = FileLogOldTests.NewFolder();
            FileLog.Path = folder;
            FileLog.Debug("d1");
            FileLog.Warning("w1");
            FileLog.Error("e1");
            FileLog.Debug("Orders", "d2");
            FileLog.Warning("Orders", "w2");
            FileLog.Error("Orders", "e2");
            FileLog.FlushAllFiles();

            AssertLog(Path.Combine(folder, "Log " + date + ".txt"), "DEBUG d1", " WARN w1", "ERROR e1");
            AssertLog(Path.Combine(folder, "Orders " + date + ".txt"), "DEBUG d2", " WARN w2", "ERROR e2");
        }

        [Fact]
        public void BaseDirPrefixesDefaultLog() {
            string folder = FileLogOldTests.NewFolder();
            // The third argument adds a subfolder between the folder and the log file.
            var logger = new NLogger(folder, "BaseDirLog", "app", null);
            logger.Debug("hello");
            logger.Flush();

            AssertLog(Path.Combine(folder, "app", "BaseDirLog " + date + ".txt"), "DEBUG hello");
        }

        [Fact]
        public void InternalLoggerFileIsWritten() {
            string folder = FileLogOldTests.NewFolder();
            string internalLog = Path.Combine(folder, "internal.log");
            try {
                // The fourth argument names a file for NLog's own diagnostics.
                var logger = new NLogger(folder, "InternalLog", null, internalLog);
                logger.Debug("hello");
                logger.Flush();

                Assert.NotEmpty(File.ReadAllText(internalLog));
            } finally {
                // InternalLogger is process-wide, so it is reset even when the test fails, which
                // keeps later tests from writing to this file.
                InternalLogger.Reset();
            }
        }

        [Fact]
        public void SettingPathMovesLaterWrites() {
            string first = FileLogOldTests.NewFolder();
            string second = FileLogOldTests.NewFolder();
            FileLog.Path = first;
            FileLog.Debug("one");
            FileLog.FlushAllFiles();
            // Changing the path after a flush leaves the first file with only 'one'.
            FileLog.Path = second;
            FileLog.Debug("two");
            FileLog.FlushAllFiles();

            AssertLog(Path.Combine(first, "Log " + date + ".txt"), "DEBUG one");
            AssertLog(Path.Combine(second, "Log " + date + ".txt"), "DEBUG two");
        }

        [Fact]
        public void ClearAllFilesEmptiesFolderAndLaterMessagesReturn() {
            string folder = FileLogOldTests.NewFolder();
            FileLog.Path = folder;
            FileLog.Debug("a");
            FileLog.Debug("Orders", "b");
            FileLog.ClearAllFiles();
            // 'a' and 'b' were never flushed, and they do not reappear after clearing: 'c' is the
            // only line written afterwards.
            Assert.Empty(Directory.GetFiles(folder));

            FileLog.Debug("c");
            FileLog.FlushAllFiles();
            AssertLog(Path.Combine(folder, "Log " + date + ".txt"), "DEBUG c");
        }

        [Fact]
        public void CreatingLoggerDeletesOldTxtFiles() {
            string folder = FileLogOldTests.NewFolder();
            Directory.CreateDirectory(folder);
            string oldTxt = Path.Combine(folder, "old.txt");
            string oldOther = Path.Combine(folder, "old.log");
            string newTxt = Path.Combine(folder, "new.txt");
            foreach (string file in new[] { oldTxt, oldOther, newTxt }) {
                File.WriteAllText(file, "");
            }
            File.SetCreationTime(oldTxt, DateTime.Now.AddDays(-100));
            File.SetCreationTime(oldOther, DateTime.Now.AddDays(-100));

            // Constructing the logger is all it takes; old .txt files are deleted, while an
            // equally old .log file and a fresh .txt file stay.
            new NLogger(folder, "CleanupLog");

            Assert.False(File.Exists(oldTxt));
            Assert.True(File.Exists(oldOther));
            Assert.True(File.Exists(newTxt));
        }
    }
}
