/*
 * Tests the older logging path: FileLogHolder, which queues lines and appends them to one file on
 * flush or dispose, and the static FileLogOld, which routes messages by log name to dated files in
 * a shared folder. Each test gets a fresh folder from NewFolder. FileLogOld tests set the static
 * path first, and setting it also starts the cleanup of old files.
 */
using System;
using System.IO;
using System.Threading;
using FileLogLib;
using Xunit;

// NLogger replaces NLog's process-wide configuration, and FileLog and FileLogOld are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileLogLib.Tests
{
    public class FileLogOldTests
    {
        /// <summary>
        /// Returns a unique path under the temp folder without creating it, so tests that need the
        /// folder to exist create it themselves.
        /// </summary>
        public static string NewFolder() {
            return Path.Combine(Path.GetTempPath(), "FileLogLib.Tests", Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void HolderAppendsQueuedLinesOnFlushAndDispose() {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "holder.txt");
            File.WriteAllText(file, "before" + Environment.NewLine);

            var holder = new FileLogHolder(file);
            holder.CacheOutputLine("one");
            holder.FlushToFile();
            // The blank line appears once, before the first line this holder writes; the write at
            // Dispose below appends without one.
            Assert.Equal(new[] { "before", "", "one" }, File.ReadAllLines(file));

            holder.CacheOutputLine("two");
            holder.Dispose();
            Assert.Equal(new[] { "before", "", "one", "two" }, File.ReadAllLines(file));
        }

        [Fact]
        public void HolderDropsQueueOnReaching500Lines() {
            // The folder is never created here, so the read at the end also shows that the holder
            // creates missing directories.
            string file = Path.Combine(NewFolder(), "full.txt");
            var holder = new FileLogHolder(file);
            for (int i = 0; i < 500; i++) {
                holder.CacheOutputLine("dropped " + i);
            }
            holder.CacheOutputLine("kept");
            holder.Dispose();

            // Once the queue holds 500 lines it is emptied, so all 500 are lost and only the later
            // line reaches the file.
            Assert.Equal(new[] { "", "kept" }, File.ReadAllLines(file));
        }

        [Fact]
        public void HolderTurnsLoggingOffWhenFileCannotBeOpened() {
            // A plain file stands where the log's directory should be, so opening the log fails.
            string notAFolder = Path.Combine(NewFolder(), "file");
            Directory.CreateDirectory(Path.GetDirectoryName(notAFolder));
            File.WriteAllText(notAFolder, "");

            var holder = new FileLogHolder(Path.Combine(notAFolder, "log.txt"));
            holder.CacheOutputLine("lost");
            holder.FlushToFile();
            holder.Dispose();

            // Nothing is written, and neither Flush nor Dispose throws.
            Assert.Equal("", File.ReadAllText(notAFolder));
        }

        [Fact]
        public void LogsToDefaultAndNamedFilesAndClearsThem() {
            string folder = NewFolder();
            FileLogOld.path = folder;
            FileLogOld.Debug("d1");
            FileLogOld.Warning("w1");
            FileLogOld.Error("e1");
            FileLogOld.Debug("Orders", "d2");
            FileLogOld.Warning("Orders", "w2");
            FileLogOld.Error("Orders", "e2");
            FileLogOld.FlushAllFiles();

            string date = DateTime.Now.ToString("yyyy-MM-dd");
            // Each log name maps to '<name> yyyy-MM-dd.txt' using the local date, and messages
            // without a name go to 'Log'.
            AssertLines(Path.Combine(folder, "Log " + date + ".txt"), "d1", "w1", "e1");
            AssertLines(Path.Combine(folder, "Orders " + date + ".txt"), "d2", "w2", "e2");

            FileLogOld.ClearAllFiles();
            Assert.Empty(Directory.GetFiles(folder));
        }

        /// <summary>
        /// Checks the leading blank line, then one line per level with the level name padded to 11
        /// characters and the message after two spaces.
        /// </summary>
        private static void AssertLines(string file, string debug, string warning, string error) {
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(4, lines.Length);
            Assert.Equal("", lines[0]);
            Assert.StartsWith("Debug      ", lines[1]);
            Assert.EndsWith("  " + debug, lines[1]);
            Assert.StartsWith("Warning    ", lines[2]);
            Assert.EndsWith("  " + warning, lines[2]);
            Assert.StartsWith("Error      ", lines[3]);
            Assert.EndsWith("  " + error, lines[3]);
        }

        [Fact]
        public void BackgroundThreadDeletesOldFiles() {
            string folder = NewFolder();
            Directory.CreateDirectory(folder);
            string oldFile = Path.Combine(folder, "old.txt");
            string newFile = Path.Combine(folder, "new.txt");
            File.WriteAllText(oldFile, "");
            File.WriteAllText(newFile, "");
            File.SetCreationTime(oldFile, DateTime.Now.AddDays(-40));

            FileLogOld.path = folder;
            // Cleanup runs in the background, so this polls up to 120 times at 100 ms each, about
            // 12 seconds.
            for (int i = 0; i < 120 && File.Exists(oldFile); i++) {
                Thread.Sleep(100);
            }

            Assert.False(File.Exists(oldFile));
            Assert.True(File.Exists(newFile));
        }
    }
}
