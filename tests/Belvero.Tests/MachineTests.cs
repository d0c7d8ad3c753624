/*
 * Exercises SolvanoApi and NetScan against the machine at the address in SOLVANO_MACHINE, logging
 * in with fixed credentials and putting cash in through that machine's /sim/Insert control.
 * LastWhenIdle polls until no operation is active and then reads the last transaction, so
 * assertions see the result after the pay-out delay. A test that starts an operation has to end
 * it, because the machine accepts one active operation at a time and would refuse the next test's
 * start.
 */
using Belvero.Source;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Xunit;
using static Belvero.Source.SolvanoApi;

namespace Belvero.Tests
{
    /// <summary>
    /// Runs against the stand-in machine of stubs/Machine, whose address the test command sets.
    /// </summary>
    [Collection("Data")]
    public class MachineTests
    {
        internal static readonly string Address = Environment.GetEnvironmentVariable("SOLVANO_MACHINE");

        internal static SolvanoApi LoggedIn()
        {
            var api = new SolvanoApi(Address);
            api.Login("operator", "s3cret");
            return api;
        }

        /// <summary>
        /// A customer puts a coin or a note into the stand-in.
        /// </summary>
        internal static void Insert(int value)
        {
            Control("https://" + Address + ":50301/sim/Insert", "{\"value\":" + value + "}");
        }

        /// <summary>
        /// Posts to a stand-in's own control, outside the API the program calls.
        /// </summary>
        internal static void Control(string url, string json)
        {
            using (var client = new HttpClient())
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                client.PostAsync(url, content).Result.EnsureSuccessStatusCode();
        }

        internal static Transaction LastWhenIdle(SolvanoApi api)
        {
            // Up to 50 polls of 100 ms; when the wait runs out it still returns the last
            // transaction, and the caller's assertions then fail on it.
            for (int i = 0; i < 50 && api.GetActiveTransaction().Operation != Transaction.TransactionType.Idle; i++)
                Thread.Sleep(100);
            return api.GetLastTransaction();
        }

        [Fact]
        public void DiscoveryReportsTheMachine()
        {
            // NetScan broadcasts on every interface it sees: it may only run where the test veth is the only one.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
            Assert.Equal(Environment.GetEnvironmentVariable("SOLVANO_INTERFACE"), Assert.Single(interfaces).Name);

            var found = new List<NetScan.Device>();
            NetScan.DeviceReceivedHandler handler = device => { lock (found) found.Add(device); };
            NetScan.OnNewDeviceReceived += handler;
            // Removing the handler in finally keeps it off the static event for later scans, even
            // when ScanDevices throws.
            try { NetScan.ScanDevices(); }
            finally { NetScan.OnNewDeviceReceived -= handler; }

            var machine = Assert.Single(found);
            Assert.Equal("SPS-II", machine.Model);
            Assert.Equal("0123456789", machine.SerialNumber);
            Assert.Equal("10.8.0.7", machine.VpnAddress);
            Assert.Equal(Address, machine.IpAddress);
        }

        [Fact]
        public void WrongPasswordKeepsStoredCredentialsAndExpiredTokenLogsInAgain()
        {
            var api = LoggedIn();
            // Had the wrong password replaced the stored one, the automatic login after the token
            // expires would fail and the call below would throw.
            var error = Assert.Throws<Exception>(() => api.Login("operator", "wrong"));
            Assert.Contains("Unauthorized", error.Message);

            // The stand-in's tokens live 3 s: the next call is refused once and logs in again.
            Thread.Sleep(3500);
            Assert.Equal(Transaction.TransactionType.Idle, api.GetActiveTransaction().Operation);
        }

        [Fact]
        public void PaymentTakesCashAndDispensesChange()
        {
            var api = LoggedIn();
            api.StartPayment(1250, false);
            Assert.Equal(Transaction.TransactionType.Payment, api.GetActiveTransaction().Operation);
            Insert(1000);
            // 1000 + 500 = 1500 is inserted against 1250, so 250 is owed; the recycler pays it
            // largest piece first, one 200 and one 50, leaving 0 not dispensed.
            Insert(500);

            var last = LastWhenIdle(api);
            Assert.Equal(Transaction.TransactionType.Payment, last.Operation);
            Assert.Equal(1250, last.Requested);
            Assert.Equal(1500, last.Inserted);
            Assert.Equal(250, last.Dispensed);
            Assert.Equal(0, last.NotDispensed);
        }

        [Fact]
        public void CancelPaysBackWhatWasInserted()
        {
            var api = LoggedIn();
            api.StartPayment(2000, false);
            Insert(500);
            api.CancelPayment();
            // Right after the cancel the payment is still active, with status cancelling, until
            // its pay-out time passes; the 500 inserted then shows as dispensed.
            Assert.Equal("cancelling", api.GetActiveTransaction().StatusString);

            var last = LastWhenIdle(api);
            Assert.Equal(500, last.Inserted);
            Assert.Equal(500, last.Dispensed);
        }

        [Fact]
        public void StartWhileAnotherOperationRunsThrowsWithTheApiCode()
        {
            var api = LoggedIn();
            api.StartPayment(500, false);
            try
            {
                // The running payment makes the machine refuse the withdrawal with code 1, which
                // SolvanoApi puts at the start of the exception message.
                var error = Assert.Throws<Exception>(() => api.StartWithdrawal(100));
                Assert.StartsWith("Api exception, code: 1,", error.Message);
            }
            finally
            {
                // Cancelling in finally ends the payment even when an assertion fails, so it
                // cannot block the next test.
                api.CancelPayment();
                LastWhenIdle(api);
            }
        }

        [Fact]
        public void LevelsMapTypeAndRouting()
        {
            var levels = LoggedIn().GetAllLevels();

            // 200 is the largest coin, recycled with a maximum of 100 pieces; 2000 is a note, and
            // its cashbox entry must map to Cashbox.
            Assert.Contains(levels, x => x.Value == 200 && x.Type == Denomination.Types.Coin && x.Routing == Denomination.Routings.Recycle && x.MaxLevel == 100);
            Assert.Contains(levels, x => x.Value == 2000 && x.Type == Denomination.Types.Note && x.Routing == Denomination.Routings.Cashbox);
        }
    }
}
