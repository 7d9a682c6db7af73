/*
 * Points FileLog at the folder named by the first argument, logs three levels to the default and
 * an Orders log, flushes, then prints each file there.
 */
using System;
using System.IO;
using FileLogLib;

// Usage: dotnet run --project example -- <folder>
string folder = Path.GetFullPath(args[0]);
FileLog.Path = folder;

FileLog.Debug("Example started");
FileLog.Warning("Disk almost full");
FileLog.Error("Could not save");
FileLog.Debug("Orders", "Order 1 received");
FileLog.Warning("Orders", "Order 1 is late");
FileLog.Error("Orders", "Order 1 failed");
FileLog.FlushAllFiles();

foreach (string file in Directory.GetFiles(folder)) {
    Console.WriteLine(file);
    Console.Write(File.ReadAllText(file));
}
