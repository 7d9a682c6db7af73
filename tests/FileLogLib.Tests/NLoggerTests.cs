using System;
using System.IO;
using FileLogLib;
using Xunit;

namespace FileLogLib.Tests
{
    public class NLoggerTests
    {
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

            new NLogger(folder, "CleanupLog");

            Assert.False(File.Exists(oldTxt));
            Assert.True(File.Exists(oldOther));
            Assert.True(File.Exists(newTxt));
        }
    }
}
