using Belvero.Source;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;

namespace Belvero.Tests
{
    /// <summary>
    /// Runs against the stand-in update server of stubs/UpdateServer, which the test namespace
    /// reaches under Updater's own address.
    /// </summary>
    [Collection("Data")]
    public class UpdaterTests
    {
        private static void Releases(string json)
        {
            MachineTests.Control(new Uri(new Uri(Updater.ApiUrl), "/sim/Releases").ToString(), json);
        }

        [Fact]
        public void ScanUpdateListsOnlyNewerReleases()
        {
            var raised = new BlockingCollection<string>();
            var updater = new Updater();
            updater.UpdateFound += () => raised.Add("found");
            updater.UpdateNotFound += () => raised.Add("not found");
            updater.Initialize();
            try
            {
                Releases("[{\"v\":" + App.Version + ",\"t\":\"This one\"},{\"v\":" + (App.Version + 1) + ",\"t\":\"Faster payments\"},{\"v\":" + (App.Version + 2) + ",\"t\":\"Queue status\"}]");
                updater.ScanUpdate();
                Assert.True(raised.TryTake(out string result, TimeSpan.FromSeconds(15)));
                Assert.Equal("found", result);
                Assert.Equal(" - Faster payments" + Environment.NewLine + " - Queue status", updater.Changelog);

                Releases("[{\"v\":" + (App.Version - 1) + ",\"t\":\"Older\"},{\"v\":" + App.Version + ",\"t\":\"This one\"}]");
                updater.ScanUpdate();
                Assert.True(raised.TryTake(out result, TimeSpan.FromSeconds(15)));
                Assert.Equal("not found", result);
            }
            finally
            {
                updater.Deinitialize();
            }
        }

        [Fact]
        public void DownloadUnpacksTheUpdateUnderItsFileName()
        {
            var failed = new ManualResetEventSlim();
            var updater = new Updater();
            updater.UpdateFailed += () => failed.Set();
            updater.Initialize();
            try
            {
                Releases("[{\"v\":" + (App.Version + 1) + ",\"t\":\"Faster payments\"}]");
                updater.DownloadAndInstallUpdate();
                // The launcher's path, .\Tools\updater.exe, leads to it only on Windows from the
                // program's folder, so here the download ends as failed once it is unpacked.
                Assert.True(failed.Wait(TimeSpan.FromSeconds(15)));
                Assert.True(File.Exists(Updater.UpdateFolderPath + "client-" + (App.Version + 1) + Path.DirectorySeparatorChar + "changes.txt"));
            }
            finally
            {
                updater.Deinitialize();
                Updater.Clean();
            }
        }
    }
}
