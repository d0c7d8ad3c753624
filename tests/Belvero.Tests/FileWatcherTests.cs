/*
 * Drives a FileWatcher on a fresh temporary folder by writing request files into it, then checks
 * the events it raises and the answer files it writes. Each handler set in the constructor turns
 * its event into a string on a blocking queue, so a test can wait up to five seconds for the next
 * one with Next and compare it as text. Tests wait for each request file to disappear before
 * writing the next, and Dispose stops the watcher before deleting the folder.
 */
using Belvero.Source;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using static Belvero.Source.FileWatcher;

namespace Belvero.Tests
{
    /// <summary>
    /// The checkout program's side of the exchange folder, through FileWatcher on a folder of the
    /// test's own.
    /// </summary>
    [Collection("Data")]
    public class FileWatcherTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps each test's folder apart, and the trailing separator lets tests write
        /// folder + name; only StartClearsLeftoversAndConnectedComesBack creates the folder itself,
        /// the other tests rely on watcher.Start for it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "belvero-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        private readonly FileWatcher watcher = new FileWatcher();
        /// <summary>
        /// The handlers run on the watcher's threads, and the blocking collection lets the test
        /// thread wait for what they add.
        /// </summary>
        private readonly BlockingCollection<string> raised = new BlockingCollection<string>();

        public FileWatcherTests()
        {
            watcher.OnPaymentRequest += amount => raised.Add("payment " + amount);
            watcher.OnWithdrawalRequest += amount => raised.Add("withdrawal " + amount);
            // The amount of the cancel event is dropped, so tests compare only the word.
            watcher.OnAnnullaRequest += amount => raised.Add("annulla");
            // Each command is recorded by its enum name, which
            // CmdRaisesEachKnownCommandAndAnswersUnknownOnes compares against.
            watcher.OnCommandRequest += cmd => { raised.Add(cmd.ToString()); return true; };
        }

        public void Dispose()
        {
            watcher.Stop();
            Directory.Delete(folder, true);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Up to 50 polls of 100 ms, about five seconds; the final assertion makes a condition
            // that never holds fail the test instead of passing silently.
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private string Next()
        {
            Assert.True(raised.TryTake(out string item, TimeSpan.FromSeconds(5)), "no event raised");
            return item;
        }

        /// <summary>
        /// A request is written beside the folder and moved in whole: under Mono, a file that is
        /// still being written can be read before its content is there.
        /// </summary>
        private void Request(string name, string content)
        {
            // For a folder of /tmp/belvero-<guid>/ the staging file is /tmp/belvero-<guid>.part,
            // outside the watched folder, so the watcher sees the request only when File.Move puts
            // the finished file in place.
            string staging = folder.TrimEnd(Path.DirectorySeparatorChar) + ".part";
            File.WriteAllText(staging, content);
            File.Move(staging, folder + name);
        }

        /// <summary>
        /// The watcher takes the next request once it has removed the last one. Stop aborts the
        /// threads of requests still being handled, so each test waits for its last one.
        /// </summary>
        private void Handled(string name)
        {
            WaitFor(() => !File.Exists(folder + name));
            // The extra 200 ms lets the handling thread finish its work after the file is gone,
            // before the next request or Stop.
            Thread.Sleep(200);
        }

        [Fact]
        public void SubtotaleRaisesPaymentOrRefundAndIsRemoved()
        {
            watcher.Start(folder);

            // The amount is nine digits in cents: 000001250 becomes a payment of 1250, and a
            // leading minus, as in -000000500, turns it into a withdrawal of 500.
            Request("subtotale.txt", "000001250");
            Assert.Equal("payment 1250", Next());
            Handled("subtotale.txt");

            Request("subtotale.txt", "-000000500");
            Assert.Equal("withdrawal 500", Next());
            Handled("subtotale.txt");
        }

        [Fact]
        public void EncryptedSubtotaleMakesTheAnswersEncrypted()
        {
            watcher.Start(folder);

            // While an encrypted request is handled, every answer is written encrypted; the plain
            // request after it switches the answers back to plain text, and WriteRefill's flag
            // picks partial_refill.txt for true and total_refill.txt for false.
            Request("subtotale.txt", Utils.EncryptAmount("000001250"));
            Assert.Equal("payment 1250", Next());
            watcher.WriteTransactionFile(Files.Pagato, 1250);
            watcher.WriteCmdResponse(300);
            watcher.WriteRefill(200, true);
            Assert.Equal("000001250", Utils.DecryptAmount(File.ReadAllText(folder + "pagato.txt")));
            Assert.Equal("000000300", Utils.DecryptAmount(File.ReadAllText(folder + "cmd_response")));
            Assert.Equal("000000200", Utils.DecryptAmount(File.ReadAllText(folder + "partial_refill.txt")));
            Handled("subtotale.txt");

            Request("subtotale.txt", "000000700");
            Assert.Equal("payment 700", Next());
            watcher.WriteTransactionFile(Files.NonErogato, 700);
            watcher.WriteRefill(900, false);
            Assert.Equal("000000700", File.ReadAllText(folder + "nonerogato.txt"));
            Assert.Equal("000000900", File.ReadAllText(folder + "total_refill.txt"));
            Handled("subtotale.txt");
        }

        [Fact]
        public void UnreadableSubtotaleRaisesNothingAndStays()
        {
            watcher.Start(folder);

            Request("subtotale.txt", "twelve euros");
            // Nothing is raised within a second and the file stays, so an unreadable amount is
            // neither taken as a payment nor removed.
            Assert.False(raised.TryTake(out _, TimeSpan.FromSeconds(1)));
            Assert.True(File.Exists(folder + "subtotale.txt"));
        }

        [Fact]
        public void AfterAPaymentEachRequestFileIsRemovedByItsOwnCall()
        {
            watcher.Start(folder);
            // Stopping right after Start leaves the folder but no running watcher, so the two
            // files written next are not handled and only the two Delete calls remove them, each
            // its own file.
            watcher.Stop();
            File.WriteAllText(folder + "subtotale.txt", "000001250");
            File.WriteAllText(folder + "annulla.txt", string.Empty);

            watcher.DeleteSubtotale();
            Assert.False(File.Exists(folder + "subtotale.txt"));
            Assert.True(File.Exists(folder + "annulla.txt"));
            watcher.DeleteAnnulla();
            Assert.False(File.Exists(folder + "annulla.txt"));
        }

        [Fact]
        public void AnnullaRaisesCancel()
        {
            watcher.Start(folder);

            Request("annulla.txt", string.Empty);
            Assert.Equal("annulla", Next());
            Handled("annulla.txt");
        }

        [Fact]
        public void CheckLevelsWritesLevelsByGroup()
        {
            // The assertions below show the grouping: recycled coins go under coins, recycled
            // notes under notes, and cashbox entries of either type under stacker, numbered
            // channel1, channel2 in list order, so 2000 comes before 200; entries without Type or
            // Routing land with the recycled coins.
            watcher.OnLevelsRequest += () => new[]
            {
                new Denomination { Value = 50, Level = 12 },
                new Denomination { Value = 2000, Level = 2, Type = Denomination.Types.Note, Routing = Denomination.Routings.Cashbox },
                new Denomination { Value = 500, Level = 4, Type = Denomination.Types.Note },
                new Denomination { Value = 100, Level = 3 },
                new Denomination { Value = 200, Level = 7, Routing = Denomination.Routings.Cashbox },
            }.ToList();
            watcher.Start(folder);

            Request("checklevels.txt", string.Empty);
            XDocument levels = null;
            // levels.xml can exist before it is fully written, so a load that throws counts as not
            // ready yet and is tried again.
            WaitFor(() => { try { levels = XDocument.Load(folder + "levels.xml"); return true; } catch (Exception) { return false; } });

            Func<string, string> group = name => string.Join(" ", levels.Root.Element(name).Elements().Select(x => x.Name + "=" + x.Attribute("value").Value + ":" + x.Value));
            Assert.Equal("channel1=50:12 channel2=100:3", group("coins"));
            Assert.Equal("channel1=500:4", group("notes"));
            Assert.Equal("channel1=2000:2 channel2=200:7", group("stacker"));

            // The request is removed, so the checkout program can ask again.
            Handled("checklevels.txt");
            // Deleting the answer first makes the next WaitFor prove that a new levels.xml was
            // written for the second request.
            File.Delete(folder + "levels.xml");
            Request("checklevels.txt", string.Empty);
            WaitFor(() => File.Exists(folder + "levels.xml"));
            Handled("checklevels.txt");
        }

        [Fact]
        public void CmdRaisesEachKnownCommandAndAnswersUnknownOnes()
        {
            watcher.Start(folder);

            var words = new[] { "coins_partial_withdrawal", "coins_total_withdrawal", "notes_partial_transfer", "notes_total_transfer", "notes_total_withdrawal", "start_refill", "stop_refill" };
            foreach (string word in words)
            {
                Request("cmd", word);
                // The words follow the order of Commands, so the word at index i must be raised as
                // the Commands value i.
                Assert.Equal(((Commands)Array.IndexOf(words, word)).ToString(), Next());
                Handled("cmd");
            }

            // An unknown word raises no event and is answered with unknown_command in
            // cmd_response, encrypted when the request was.
            Request("cmd", "open_safe");
            Handled("cmd");
            Assert.Equal("unknown_command", File.ReadAllText(folder + "cmd_response"));

            Request("cmd", Utils.EncryptAmount("open_safe"));
            Handled("cmd");
            Assert.Equal(Utils.EncryptAmount("unknown_command"), File.ReadAllText(folder + "cmd_response"));
            // Every known command was taken by Next above, so any count left would be an event
            // raised for an unknown one.
            Assert.Equal(0, raised.Count);
        }

        [Fact]
        public void StartClearsLeftoversAndConnectedComesBack()
        {
            Directory.CreateDirectory(folder);
            // Start removes all these leftovers, disconnected included, before watching, so none
            // of them is handled and raised stays empty.
            foreach (string name in new[] { "subtotale.txt", "annulla.txt", "checklevels.txt", "cmd", "disconnected" })
                File.WriteAllText(folder + name, "000000100");
            watcher.Start(folder);
            Assert.Empty(Directory.GetFiles(folder));

            watcher.CreateConnected();
            // After CreateConnected, deleting connected makes the watcher write it again.
            File.Delete(folder + "connected");
            WaitFor(() => File.Exists(folder + "connected"));
            Assert.Equal(0, raised.Count);
        }
    }
}
