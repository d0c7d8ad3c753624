using Belvero;
using Belvero.Source;
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belvero.Tests
{
    /// <summary>
    /// Every test class runs in this one collection: they share App.DataDirectory and the log
    /// writer, which the program starts once in App.Main.
    /// </summary>
    [CollectionDefinition("Data")]
    public class DataCollection : ICollectionFixture<DataFolder>
    {
    }

    public class DataFolder : IDisposable
    {
        public DataFolder()
        {
            LogService.InitializeService();
        }

        public static void Remove(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        public void Dispose()
        {
            LogService.DeinitializeService();
            if (Directory.Exists(LogService.FullDirectoryLog)) Directory.Delete(LogService.FullDirectoryLog, true);
            if (Directory.Exists(LogService.MainDirectoryLog) && !Directory.EnumerateFileSystemEntries(LogService.MainDirectoryLog).Any())
                Directory.Delete(LogService.MainDirectoryLog);
        }
    }
}
