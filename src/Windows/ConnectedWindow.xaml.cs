/*
 * Bridges a cash-handling device, reached through SolvanoApi, with a folder of exchange files
 * watched by FileWatcher, and keeps running totals of money taken in and paid out on screen. On
 * load the window reads Settings, attaches its handlers to the watcher's payment, withdrawal,
 * cancel, levels and command events, and starts watching the configured folder; it also starts the
 * updater and the on-screen keyboard. The payment and withdrawal handlers start a device operation
 * and then poll the active transaction about every 200 ms. While polling they mirror inserted and
 * dispensed amounts into exchange files until the device is idle, then read the last transaction
 * to write final figures and update TotalPayment or TotalOut. Maintenance commands return at once
 * and finish their polling on background tasks, answering through WriteCmdResponse or WriteRefill.
 * Closing the window reverses the setup, and the disconnect button closes it without asking for
 * confirmation.
 */
using Belvero.Source;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Belvero.Windows
{
    /// <summary>
    /// Interaction logic for ConnectedWindow.xaml
    /// </summary>
    public partial class ConnectedWindow : Window
    {
        /// <summary>
        /// Device connection passed in by the constructor; every handler in this window drives the
        /// device through it.
        /// </summary>
        public SolvanoApi Api { get; private set; }
        /// <summary>
        /// Loaded in Window_Loaded and replaced as a whole by BtnSettings_Click, so handlers read
        /// the current flags each time they check one.
        /// </summary>
        Settings Settings;
        FileWatcher SolvanoWatcher;
        /// <summary>
        /// Set by BtnDisconnect_Click so Window_Closing skips the close confirmation; reset to
        /// false on load.
        /// </summary>
        bool CloseRequest;
        NotificationWindow NotificationWindow;
        Updater Updater;
        KeyboardWindow KeyboardWindow;
        /// <summary>
        /// Backing fields for the two totals; set them through the properties so the text boxes
        /// stay in step.
        /// </summary>
        private int _TotalPayment;
        private int _TotalOut;

        /// <summary>
        /// Sum of money kept from finished payments, added to by the payment handler from a worker
        /// thread.
        /// </summary>
        public int TotalPayment
        {
            get
            {
                return _TotalPayment;
            }
            set
            {     
                // The field is stored first and the text box is updated synchronously on the UI
                // thread through the Dispatcher, so the setter can be called from pool threads, as
                // the payment handler does.
                _TotalPayment = value;
                Utils.ExecuteUiActionSync(Dispatcher, delegate 
                {
                    TboxTotalIn.Text = Utils.FormatAmout(value);
                });
            }
        }

        /// <summary>
        /// Sum dispensed by finished withdrawals; the setter works the same way as TotalPayment's.
        /// </summary>
        public int TotalOut 
        {
            get
            {
                return _TotalOut;
            }
            set
            {
                _TotalOut = value;
                Utils.ExecuteUiActionSync(Dispatcher, delegate
                {
                    TboxTotalOut.Text = Utils.FormatAmout(value);
                });
            }
        }

        /// <summary>
        /// Builds one notification listing recycled coin and note denominations that are at 20
        /// percent of their float level or below. The check runs on a pool thread so callers at the
        /// end of a payment or withdrawal do not wait for the device query.
        /// </summary>
        void SendLevelsNotifications()
        {
            // With the notification center disabled, nothing is queried at all.
            if (!Settings.EnableNotificationCenter)
                return;
            Task.Factory.StartNew(delegate
            {
                try
                {
                    string Coins = string.Empty;
                    string Notes = string.Empty;
                    foreach (SolvanoApi.Denomination Denomination in Api.GetAllLevels())
                    {
                        // Only recycled denominations count, and a zero float level is skipped
                        // here before it can be used as a divisor below.
                        if (Denomination.Routing != SolvanoApi.Denomination.Routings.Recycle || Denomination.FloatLevel == 0)
                            continue;
                        // Integer percentage of the float: a level of 5 with float 30 gives 500/30
                        // = 16, which is listed; a level of 7 gives 700/30 = 23, which is skipped.
                        if ((100 * Denomination.Level / Denomination.FloatLevel) > 20)
                            continue;
                        switch (Denomination.Type)
                        {
                            case SolvanoApi.Denomination.Types.Coin:
                                // Each low denomination is appended as currency symbol plus
                                // formatted value, followed by a space.
                                Coins += Utils.GetCurrencySymbol(Denomination.Currency) + Utils.FormatAmout(Denomination.Value) + " ";
                                break;
                            case SolvanoApi.Denomination.Types.Note:
                                Notes += Utils.GetCurrencySymbol(Denomination.Currency) + Utils.FormatAmout(Denomination.Value) + " ";
                                break;
                        }
                    }
                    // Coins come first, separated from the notes section by a blank line; each
                    // section appears only if it has entries, and no window is shown when both are
                    // empty.
                    string Notification = string.Empty;
                    if (!string.IsNullOrEmpty(Coins))
                        Notification += FindResource("LabelMoneteInEsaurimento").ToString() + Environment.NewLine + Coins + Environment.NewLine + Environment.NewLine;
                    if (!string.IsNullOrEmpty(Notes))
                        Notification += FindResource("LabelBanconoteInEsaurimento").ToString() + Environment.NewLine + Notes;
                    if (!string.IsNullOrEmpty(Notification))
                        NotificationWindow.ShowNotification(Notification);
                } 
                catch (Exception ex)
                {
                    // Any failure, including a device query error, is only logged, so a failed
                    // level check never affects the operation that triggered it.
                    LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                }
            });
        }

        /// <summary>
        /// Raised by the notification window; opens the update dialog modally and hands it the
        /// shared Updater by reference.
        /// </summary>
        private void NotificationWindow_OnShowUpdate()
        {
            UpdateWindow UpdateWindow = new UpdateWindow(ref Updater);
            UpdateWindow.ShowDialog();
        }

        /// <summary>
        /// Runs a whole payment from start to final totals and blocks the calling thread while it
        /// polls; the keyboard path calls it through Task.Run.
        /// </summary>
        private void SolvanoWatcher_OnPaymentRequest(int Amount)
        {
            // Each payment has its own window, so payments queued side by side do not close or
            // update each other's.
            PaymentWindow PaymentWindow = null;
            try
            {
                SolvanoApi.Transaction Transaction = new SolvanoApi.Transaction();
                // A failure to read the status is logged with its own message and rethrown, so the
                // outer catch ends the payment before anything is started.
                try { Transaction = Api.GetActiveTransaction(); }
                catch (Exception ex)
                {
                    LogService.WriteLog(LogService.Levels.Error, "Unable to get transaction status: " + ex.ToString());
                    throw;
                }

                // A new payment may start when the device is idle, or alongside a running payment
                // only when the queue service is enabled; any other active operation aborts with
                // an exception.
                if (Transaction.Operation != SolvanoApi.Transaction.TransactionType.Idle && 
                    (Transaction.Operation != SolvanoApi.Transaction.TransactionType.Payment || !Settings.EnableQueueService))
                        throw new Exception("Cannot start transaction, other operation active: " + Transaction.OperationString);

                // The queue flag is passed on, so with queueing on the device may place this
                // payment behind others.
                Api.StartPayment(Amount, Settings.EnableQueueService);
                LogService.WriteLog(LogService.Levels.Info, "Start payment for " + Utils.FormatAmout(Amount));
                // Saldato is reset to 0 so readers see the new payment start with nothing
                // inserted.
                SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Saldato, 0);

                // After a short pause the active transaction is read again and used as the
                // baseline that the first poll compares against.
                Thread.Sleep(TimeSpan.FromMilliseconds(200));

                Transaction = Api.GetActiveTransaction();

                if (Settings.ShowPaymentWindow)
                {
                    // The window is created on the UI thread, and the call waits for it, so
                    // PaymentWindow is set before polling begins.
                    Utils.ExecuteUiActionSync(Dispatcher, delegate
                    {
                        PaymentWindow = new PaymentWindow();
                        PaymentWindow.ShowPayment(Transaction);
                    });
                }

                // Failure counts poll errors over the whole loop and is never reset; ReceiptSended
                // and DispenseSended make sure Pagato and the first Erogazione are written once;
                // WaitConfirm holds when full payment was first seen.
                int Failure = 0;
                bool ReceiptSended = false;
                bool DispenseSended = false;
                bool Cancelled = false;
                DateTime WaitConfirm = DateTime.MinValue;
                do
                {
                    try
                    {
                        // Each poll reads the live transaction, refreshes the optional window and,
                        // when enabled, shows this payment's place in the queue.
                        SolvanoApi.Transaction CurrentTransaction = Api.GetActiveTransaction();
                        PaymentWindow?.UpdateTransaction(CurrentTransaction, false);

                        if (Settings.ShowQueueStatus) 
                            NotificationWindow.ShowQueueNotification(CurrentTransaction.QueuePosition);

                        // Files are written only while this payment is at queue position 0; while
                        // it waits in the queue, the loop just keeps polling.
                        if (CurrentTransaction.QueuePosition == 0)
                        {
                            if (CurrentTransaction.StatusString == "running")
                            {
                                if (!ReceiptSended)
                                {
                                    // Saldato is rewritten only when the inserted amount differs
                                    // from the previous poll, not on every poll.
                                    if (CurrentTransaction.Inserted != Transaction.Inserted)
                                    {
                                        LogService.WriteLog(LogService.Levels.Info, "Inserting " + Utils.FormatAmout(CurrentTransaction.Inserted));
                                        SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Saldato, CurrentTransaction.Inserted);
                                    }

                                    // Full payment is not confirmed at once. The first poll that
                                    // sees Inserted reach Requested only records the time, and
                                    // Pagato is written on a later poll once more than 2 seconds
                                    // have passed or change has started to be dispensed. For
                                    // example, if 1000 is requested and 1000 is seen at time t,
                                    // Pagato follows at the first poll after t plus 2 s, carrying
                                    // the inserted amount as read at that moment.
                                    if (CurrentTransaction.Inserted >= CurrentTransaction.Requested)
                                    {
                                        if (WaitConfirm == DateTime.MinValue)
                                        {
                                            WaitConfirm = DateTime.Now;
                                        }
                                        else
                                        {
                                            TimeSpan WaitConfirmTime = (DateTime.Now - WaitConfirm);
                                            if ((WaitConfirmTime.TotalSeconds > 2) || (CurrentTransaction.Dispensed > 0))
                                            {
                                                LogService.WriteLog(LogService.Levels.Info, "Inserted " + Utils.FormatAmout(CurrentTransaction.Inserted));
                                                SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Pagato, CurrentTransaction.Inserted);
                                                ReceiptSended = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // After the receipt, the first pass writes Erogazione even if
                                    // nothing is dispensed yet, so readers get a starting value;
                                    // later passes write it only when Dispensed changes.
                                    if (!DispenseSended)
                                    {
                                        LogService.WriteLog(LogService.Levels.Info, "Dispensing " + Utils.FormatAmout(CurrentTransaction.Dispensed));
                                        SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Erogazione, CurrentTransaction.Dispensed);
                                        DispenseSended = true;
                                    }
                                    else if (CurrentTransaction.Dispensed != Transaction.Dispensed)
                                    {
                                        LogService.WriteLog(LogService.Levels.Info, "Dispensing " + Utils.FormatAmout(CurrentTransaction.Dispensed));
                                        SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Erogazione, CurrentTransaction.Dispensed);
                                    }
                                }
                            }
                            else if (CurrentTransaction.StatusString == "cancelling")
                            {
                                // In the cancelling state the inserted amount is still mirrored,
                                // the cancellation is logged once, and Erogazione follows the same
                                // first-then-on-change pattern as above, sharing the
                                // DispenseSended flag.
                                if (CurrentTransaction.Inserted != Transaction.Inserted)
                                {
                                    LogService.WriteLog(LogService.Levels.Info, "Inserting " + Utils.FormatAmout(CurrentTransaction.Inserted));
                                    SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Saldato, CurrentTransaction.Inserted);
                                }

                                if(!Cancelled)
                                {
                                    Cancelled = true;
                                    LogService.WriteLog(LogService.Levels.Info, "Payment cancelled");
                                }

                                if (!DispenseSended)
                                {
                                    LogService.WriteLog(LogService.Levels.Info, "Dispensing " + Utils.FormatAmout(CurrentTransaction.Dispensed));
                                    SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Erogazione, CurrentTransaction.Dispensed);
                                    DispenseSended = true;
                                }
                                else if (CurrentTransaction.Dispensed != Transaction.Dispensed)
                                {
                                    LogService.WriteLog(LogService.Levels.Info, "Dispensing " + Utils.FormatAmout(CurrentTransaction.Dispensed));
                                    SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Erogazione, CurrentTransaction.Dispensed);
                                }
                            }
                        }
                        // The current reading becomes the previous one, so the change checks on
                        // the next poll compare against this poll, and the loop condition uses it.
                        Transaction = CurrentTransaction;
                    }
                    catch (Exception)
                    {
                        // A failed poll waits 800 ms and retries; the fourth failure rethrows, and
                        // the outer catch logs it and skips the final totals.
                        Failure++;
                        Thread.Sleep(TimeSpan.FromMilliseconds(800));
                        if (Failure > 3)
                        {
                            LogService.WriteLog(LogService.Levels.Error, "Max failure count reached, transaction implicit closed");
                            throw;
                        }
                    }
                    // The loop exits once the device reports idle or a negative queue position;
                    // after a failed poll the condition still uses the last good reading.
                    Thread.Sleep(TimeSpan.FromMilliseconds(200));
                } 
                while (Transaction.Operation != SolvanoApi.Transaction.TransactionType.Idle && Transaction.QueuePosition >= 0);

                // Final figures come from the last completed transaction. If Pagato was never
                // written but the payment was fully covered, it is written now so readers always
                // see a receipt for a covered payment.
                Transaction = Api.GetLastTransaction();
                if (!ReceiptSended && Transaction.Inserted >= Transaction.Requested)
                {
                    ReceiptSended = true;
                    SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Pagato, Transaction.Inserted);
                }

                PaymentWindow?.UpdateTransaction(Transaction, false);

                // Any amount the device could not pay out is written to NonErogato and, when
                // enabled, shown as a notification with its currency.
                if (Transaction.NotDispensed > 0)
                {
                    LogService.WriteLog(LogService.Levels.Info, "Not dispensed " + Utils.FormatAmout(Transaction.NotDispensed));
                    SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.NonErogato, Transaction.NotDispensed);
                    if (Settings.EnableNotificationCenter)
                        NotificationWindow.ShowNotDispensedNotification(Transaction.NotDispensed, Transaction.Currency);
                }
                LogService.WriteLog(LogService.Levels.Info, "Dispensed " + Utils.FormatAmout(Transaction.Dispensed));
                // Erogato is always written with the final dispensed amount, even when that amount
                // is zero.
                SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Erogato, Transaction.Dispensed);
                LogService.WriteLog(LogService.Levels.Info, "Payment end, requested " + Utils.FormatAmout(Transaction.Requested) + ", inserted " + Utils.FormatAmout(Transaction.Inserted) + ", dispensed " + Utils.FormatAmout(Transaction.Dispensed) + ", not dispensed " + Utils.FormatAmout(Transaction.NotDispensed));

                // Money kept is inserted minus dispensed minus not dispensed. For example, 2000
                // inserted with 700 dispensed and 50 not dispensed gives 1250; only a positive
                // result is added to TotalPayment.
                int Incassato = Transaction.Inserted - Transaction.Dispensed - Transaction.NotDispensed;
                if (Incassato > 0)
                    TotalPayment = TotalPayment + Incassato;
            }
            catch (Exception ex)
            {
                // Every failure inside the payment ends up here as a log entry, and the cleanup
                // below still runs.
                LogService.WriteLog(LogService.Levels.Error, "Payment execution failed: " + ex.ToString());
            }

            // Cleanup runs whether the payment finished or failed.
            if (PaymentWindow != null)
            {
                // The window is closed on the UI thread, because this method runs off it.
                Utils.ExecuteUiActionSync(Dispatcher, delegate
                {
                    PaymentWindow.Close();
                });
                PaymentWindow = null;
            }

            // The queue notice is hidden, and the Subtotale and Annulla exchange files are
            // removed, so the next request starts without leftover files.
            NotificationWindow.HideQueueNotification();
            SolvanoWatcher.DeleteSubtotale();
            SolvanoWatcher.DeleteAnnulla();

            // The keyboard is shown again only if it is enabled in the current settings, and a
            // level check is then started for the denominations this payment may have drawn down.
            if (Settings.KeyboardEnabled)
                Utils.ExecuteUiActionSync(Dispatcher, delegate
                {
                    KeyboardWindow.Show();
                });

            SendLevelsNotifications();
        }

        /// <summary>
        /// Runs a withdrawal of the given amount and blocks while polling, following the same steps
        /// as the payment handler but without receipt, queue or cancel handling.
        /// </summary>
        private void SolvanoWatcher_OnWithdrawalRequest(int Amount)
        {
            PaymentWindow PaymentWindow = null;
            try
            {
                SolvanoApi.Transaction Transaction = new SolvanoApi.Transaction();
                try { Transaction = Api.GetActiveTransaction(); }
                catch (Exception ex)
                {
                    LogService.WriteLog(LogService.Levels.Error, "Unable to get transaction status: " + ex.ToString());
                    throw;
                }

                // A withdrawal needs an idle device; queueing does not apply here.
                if (Transaction.Operation != SolvanoApi.Transaction.TransactionType.Idle)
                    throw new Exception("Cannot start withdrawa for " + Utils.FormatAmout(Amount) + " other operation active");

                Api.StartWithdrawal(Amount);
                LogService.WriteLog(LogService.Levels.Info, "Start withdrawal for " + Utils.FormatAmout(Amount));
                // Both Saldato and Erogazione are reset to 0 before polling starts.
                SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Saldato, 0);
                SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Erogazione, 0);

                // After a short pause the transaction is re-read to give the first poll a baseline
                // for the dispensed amount.
                Thread.Sleep(TimeSpan.FromMilliseconds(200));

                Transaction = Api.GetActiveTransaction();

                if (Settings.ShowPaymentWindow)
                {
                    Utils.ExecuteUiActionSync(Dispatcher, delegate
                    {
                        PaymentWindow = new PaymentWindow();
                        PaymentWindow.ShowWithdrawal(Transaction);
                    });
                }

                // Failure is never reset here either, so a fourth failed poll in the whole
                // withdrawal rethrows.
                int Failure = 0;
                do
                {
                    try
                    {
                        SolvanoApi.Transaction CurrentTransaction = Api.GetActiveTransaction();
                        PaymentWindow?.UpdateTransaction(CurrentTransaction, false);

                        // Erogazione is rewritten only when the dispensed amount changes between
                        // polls.
                        if (CurrentTransaction.Dispensed != Transaction.Dispensed)
                        {
                            LogService.WriteLog(LogService.Levels.Info, "Dispensing " + Utils.FormatAmout(CurrentTransaction.Dispensed));
                            SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Erogazione, CurrentTransaction.Dispensed);
                        }

                        Transaction = CurrentTransaction;
                    }
                    catch (Exception)
                    {
                        Failure++;
                        Thread.Sleep(TimeSpan.FromMilliseconds(800));
                        if (Failure > 3)
                        {
                            LogService.WriteLog(LogService.Levels.Error, "Max failure count reached, withdrawal implicit closed");
                            throw;
                        }
                    }
                    Thread.Sleep(TimeSpan.FromMilliseconds(200));
                }
                while (Transaction.Operation != SolvanoApi.Transaction.TransactionType.Idle);

                // Final figures come from the last transaction; an undispensed amount is logged as
                // an error, unlike in the payment handler.
                Transaction = Api.GetLastTransaction();

                PaymentWindow?.UpdateTransaction(Transaction, false);
                if (Transaction.NotDispensed > 0)
                {
                    LogService.WriteLog(LogService.Levels.Error, "Not dispensed " + Utils.FormatAmout(Transaction.NotDispensed));
                    SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.NonErogato, Transaction.NotDispensed);
                    if (Settings.EnableNotificationCenter)
                        NotificationWindow.ShowNotDispensedNotification(Transaction.NotDispensed, Transaction.Currency);
                }
                LogService.WriteLog(LogService.Levels.Info, "Dispensed " + Utils.FormatAmout(Transaction.Dispensed));
                SolvanoWatcher.WriteTransactionFile(FileWatcher.Files.Erogato, Transaction.Dispensed);
                LogService.WriteLog(LogService.Levels.Info, "Withdrawal end, requested " + Utils.FormatAmout(Transaction.Requested) + ", dispensed " + Utils.FormatAmout(Transaction.Dispensed) + ", not dispensed " + Utils.FormatAmout(Transaction.NotDispensed));

                // Only a positive dispensed amount is added to TotalOut.
                if (Transaction.Dispensed > 0)
                    TotalOut = TotalOut + Transaction.Dispensed;
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, "Withdrawal execution failed: " + ex.ToString());
            }

            if (PaymentWindow != null)
            {
                Utils.ExecuteUiActionSync(Dispatcher, delegate
                {
                    PaymentWindow.Close();
                });
                PaymentWindow = null;
            }

            // Cleanup matches the payment handler, except that there is no queue notice to hide.
            SolvanoWatcher.DeleteSubtotale();
            SolvanoWatcher.DeleteAnnulla();

            if (Settings.KeyboardEnabled)
                Utils.ExecuteUiActionSync(Dispatcher, delegate
                {
                    KeyboardWindow.Show();
                });

            SendLevelsNotifications();
        }

        /// <summary>
        /// Asks the device to cancel the current payment; a running payment loop then handles the
        /// cancelling status itself. A failure is logged and not passed back to the watcher.
        /// </summary>
        private void SolvanoWatcher_OnAnnullaRequest(int Amount)
        {
            try 
            { 
                Api.CancelPayment();
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, "Unable to cancel payment: " + ex.ToString());
            }
        }

        /// <summary>
        /// Converts device levels into the watcher's own denomination type. Any type other than
        /// Coin maps to Note, and any routing other than Recycle maps to Cashbox.
        /// </summary>
        private List<FileWatcher.Denomination> SolvanoWatcher_OnLevelsRequest()
        {
            List<FileWatcher.Denomination> Denominations = new List<FileWatcher.Denomination>();
            try
            {
                foreach (SolvanoApi.Denomination Denomination in Api.GetAllLevels())
                {
                    Denominations.Add(new FileWatcher.Denomination()
                    {
                        Value = Denomination.Value,
                        Level = Denomination.Level,
                        Currency = Denomination.Currency,
                        Type = (Denomination.Type == SolvanoApi.Denomination.Types.Coin) ? FileWatcher.Denomination.Types.Coin : FileWatcher.Denomination.Types.Note,
                        Routing = (Denomination.Routing == SolvanoApi.Denomination.Routings.Recycle) ? FileWatcher.Denomination.Routings.Recycle : FileWatcher.Denomination.Routings.Cashbox
                    });
                }
            }
            catch (Exception ex)
            {
                // On a device error the list gathered so far is returned, which may be empty,
                // instead of throwing to the watcher.
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
            return Denominations;
        }

        /// <summary>
        /// Starts a maintenance operation and returns true as soon as the device accepts it, or
        /// false if starting it throws. Completion is reported later from a pool task through
        /// WriteCmdResponse with the dispensed amount, or 0 on failure. A command with no case here
        /// also returns true.
        /// </summary>
        private bool SolvanoWatcher_OnCommandRequest(FileWatcher.Commands Cmd)
        {
            try
            {
                switch (Cmd)
                {
                    // Each task polls every 200 ms until the active operation is no longer this
                    // command's type, then reports the last transaction. In this case and the next
                    // three, Failed is never reset, so three failed polls in total end the wait.
                    case FileWatcher.Commands.CoinPartialWithdrawal:
                        Api.StartFloatCoins();
                        Task.Factory.StartNew(delegate
                        {
                            try
                            {
                                int Failed = 0;
                                bool Active = true;
                                while (Active && Failed < 3)
                                {
                                    Thread.Sleep(TimeSpan.FromMilliseconds(200));
                                    try
                                    {
                                        SolvanoApi.Transaction CurrentTransaction = Api.GetActiveTransaction();

                                        if (CurrentTransaction.Operation != SolvanoApi.Transaction.TransactionType.FloatCoins)
                                            Active = false;
                                    }
                                    catch (Exception) { Failed++; }
                                }
                                // Still being active here means the loop stopped on failures;
                                // throwing sends the task to its catch, which reports 0.
                                if (Active)
                                    throw new Exception("Max communication failure count reached, on coin partial withdrawal transaction status");
                                SolvanoApi.Transaction LastTransaction = Api.GetLastTransaction();
                                SolvanoWatcher.WriteCmdResponse(LastTransaction.Dispensed);
                            }
                            catch (Exception ex)
                            {
                                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                                SolvanoWatcher.WriteCmdResponse(0);
                            }
                        });
                        break;
                    case FileWatcher.Commands.CoinTotalWithdrawal:
                        Api.StartEmptyCoins();
                        Task.Factory.StartNew(delegate
                        {
                            try
                            {
                                int Failed = 0;
                                bool Active = true;
                                while (Active && Failed < 3)
                                {
                                    Thread.Sleep(TimeSpan.FromMilliseconds(200));
                                    try
                                    {
                                        SolvanoApi.Transaction CurrentTransaction = Api.GetActiveTransaction();

                                        if (CurrentTransaction.Operation != SolvanoApi.Transaction.TransactionType.EmptyCoins)
                                            Active = false;
                                    }
                                    catch (Exception) { Failed++; }
                                }
                                if (Active)
                                    throw new Exception("Max communication failure count reached, on coin total withdrawal transaction status");
                                SolvanoApi.Transaction LastTransaction = Api.GetLastTransaction();
                                SolvanoWatcher.WriteCmdResponse(LastTransaction.Dispensed);
                            }
                            catch (Exception ex)
                            {
                                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                                SolvanoWatcher.WriteCmdResponse(0);
                            }
                        });
                        break;
                    case FileWatcher.Commands.NotePartialTransfer:
                        Api.StartFloatNotes();
                        Task.Factory.StartNew(delegate
                        {
                            try
                            {
                                int Failed = 0;
                                bool Active = true;
                                while (Active && Failed < 3)
                                {
                                    Thread.Sleep(TimeSpan.FromMilliseconds(200));
                                    try
                                    {
                                        SolvanoApi.Transaction CurrentTransaction = Api.GetActiveTransaction();

                                        if (CurrentTransaction.Operation != SolvanoApi.Transaction.TransactionType.FloatNotes)
                                            Active = false;
                                    }
                                    catch (Exception) { Failed++; }
                                }
                                if (Active)
                                    throw new Exception("Max communication failure count reached, on note partial transfer transaction status");
                                SolvanoApi.Transaction LastTransaction = Api.GetLastTransaction();
                                SolvanoWatcher.WriteCmdResponse(LastTransaction.Dispensed);
                            }
                            catch (Exception ex)
                            {
                                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                                SolvanoWatcher.WriteCmdResponse(0);
                            }
                        });
                        break;
                    case FileWatcher.Commands.NoteTotalTransfer:
                        Api.StartEmptyNotes();
                        Task.Factory.StartNew(delegate
                        {
                            try
                            {
                                int Failed = 0;
                                bool Active = true;
                                while (Active && Failed < 3)
                                {
                                    Thread.Sleep(TimeSpan.FromMilliseconds(200));
                                    try
                                    {
                                        SolvanoApi.Transaction CurrentTransaction = Api.GetActiveTransaction();

                                        if (CurrentTransaction.Operation != SolvanoApi.Transaction.TransactionType.EmptyNotes)
                                            Active = false;
                                    }
                                    catch (Exception) { Failed++; }
                                }
                                if (Active)
                                    throw new Exception("Max communication failure count reached, on note total transfer transaction status");
                                SolvanoApi.Transaction LastTransaction = Api.GetLastTransaction();
                                SolvanoWatcher.WriteCmdResponse(LastTransaction.Dispensed);
                            }
                            catch (Exception ex)
                            { 
                                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                                SolvanoWatcher.WriteCmdResponse(0);
                            }
                        });
                        break;
                    // Unlike the previous cases, a successful poll resets Failed, so only three
                    // failed polls in a row end the wait.
                    case FileWatcher.Commands.NoteTotalWithdrawal:
                        Api.StartEmptyCashboxNotes();
                        Task.Factory.StartNew(delegate
                        {
                            try
                            {
                                int Failed = 0;
                                bool Active = true;
                                while (Active && Failed < 3)
                                {
                                    Thread.Sleep(TimeSpan.FromMilliseconds(200));
                                    try
                                    {
                                        SolvanoApi.Transaction CurrentTransaction = Api.GetActiveTransaction();
                                        Failed = 0;

                                        if (CurrentTransaction.Operation != SolvanoApi.Transaction.TransactionType.CashboxNotes)
                                            Active = false;
                                    }
                                    catch (Exception) { Failed++; }
                                }
                                if (Active)
                                    throw new Exception("Max communication failure count reached, on note total withdrawal transaction status");
                                SolvanoApi.Transaction LastTransaction = Api.GetLastTransaction();
                                SolvanoWatcher.WriteCmdResponse(LastTransaction.Dispensed);
                            }
                            catch (Exception ex)
                            {
                                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                                SolvanoWatcher.WriteCmdResponse(0);
                            }
                        });
                        break;
                    // Refill reports progress as well as the result: WriteRefill is called with
                    // true whenever the inserted amount changes, and once with false and the final
                    // amount when the refill ends.
                    case FileWatcher.Commands.StartRefill:
                        Api.StartRefill();
                        Task.Factory.StartNew(delegate 
                        {
                            try
                            {
                                int Failed = 0;
                                bool Active = true;
                                // Starting at -1 makes the first successful poll write the
                                // inserted amount even when it is 0.
                                int OldValue = -1;
                                while (Active && Failed < 3)
                                {
                                    Thread.Sleep(TimeSpan.FromMilliseconds(200));
                                    try
                                    {
                                        SolvanoApi.Transaction CurrentTransaction = Api.GetActiveTransaction();
                                        // A successful poll resets the failure count, so only
                                        // consecutive failures abort.
                                        Failed = 0;

                                        if (CurrentTransaction.Operation != SolvanoApi.Transaction.TransactionType.Refill)
                                            Active = false;
                                        else if (OldValue != CurrentTransaction.Inserted)
                                        {
                                            SolvanoWatcher.WriteRefill(CurrentTransaction.Inserted, true);
                                            OldValue = CurrentTransaction.Inserted;
                                        }
                                    }
                                    catch (Exception) { Failed++; }
                                }
                                if (Active)
                                    throw new Exception("Max communication failure count reached, on refill status");
                                SolvanoApi.Transaction LastTransaction = Api.GetLastTransaction();
                                SolvanoWatcher.WriteRefill(LastTransaction.Inserted, false);
                            }
                            catch (Exception ex)
                            {
                                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                                // A failed refill answers through WriteCmdResponse(0), not through
                                // WriteRefill.
                                SolvanoWatcher.WriteCmdResponse(0);
                            }
                        });
                        break;
                    case FileWatcher.Commands.StopRefill:
                        // Only asks the device to stop; the StartRefill task sees the operation
                        // change and writes the final refill figures.
                        Api.StopRefill();
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// The updater result is shown as a notification; the user opens the update dialog from
        /// there.
        /// </summary>
        private void Updater_UpdateFound()
        {
            NotificationWindow.ShowNewUpdateNotification();
        }

        private void Updater_UpdateNotFound()
        {
            
        }

        /// <summary>
        /// A failed update is reported in a message box, shown on the UI thread through the
        /// Dispatcher.
        /// </summary>
        private void Updater_UpdateFailed()
        {
            Utils.ExecuteUiActionSync(Dispatcher, delegate 
            {
                MessageBox.Show(Utils.GetMessage("LabelUpdateFailed"), "Solvano");
            });
        }

        /// <summary>
        /// Takes an amount typed on the on-screen keyboard and dispatches it without waiting for
        /// the result.
        /// </summary>
        private void KeyboardWindow_OnPaymentRequest(int Amount)
        {
            // Zero is rejected with an exception thrown back to the keyboard window that raised
            // the event.
            if (Amount == 0)
                throw new Exception("Invalid amount: " + Amount.ToString());

            // The sign selects the operation: negative goes to withdrawal and positive to payment.
            // A withdrawal gets the absolute value, as from a negative subtotale. Both run on the
            // thread pool, because the handlers block with their poll loops.
            if (Amount < 0)
            {
                Task.Run(delegate
                {
                    // For example, -500 starts a withdrawal of 500, and 500 starts a payment of
                    // 500.
                    SolvanoWatcher_OnWithdrawalRequest(Math.Abs(Amount));
                });
            }
            else
            {
                Task.Run(delegate
                {
                    SolvanoWatcher_OnPaymentRequest(Amount);
                });
            }
        }

        /// <summary>
        /// Only stores the connection; everything else is set up when the window loads.
        /// </summary>
        public ConnectedWindow(SolvanoApi Api)
        {
            InitializeComponent();
            this.Api = Api;
            // Bindings in the window's markup resolve against this window's own properties.
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LogService.WriteLog(LogService.Levels.Info, "Device connected " + Api.IpAddress);

            // The notification window is created and shown first, because the update and level
            // handlers use it.
            NotificationWindow = new NotificationWindow();
            NotificationWindow.OnShowUpdate += NotificationWindow_OnShowUpdate;
            NotificationWindow.Show();

            // The window is placed at the bottom-right corner of the desktop work area, then
            // minimized.
            Rect workingArea = SystemParameters.WorkArea;
            Left = workingArea.Right - Width;
            Top = workingArea.Bottom - Height;

            WindowState = WindowState.Minimized;
            CloseRequest = false;
            // Zeroing through the properties also clears both total text boxes.
            TotalPayment = 0;
            TotalOut = 0;

            Api.StartLoginTimer();

            try
            {
                // Settings are loaded, then the watcher gets all its handlers before it starts on
                // the exchange folder. Any failure in this block is logged and shown in a message
                // box, and loading carries on.
                Settings = new Settings();
                Settings.LoadSettings();

                SolvanoWatcher = new FileWatcher();
                SolvanoWatcher.OnPaymentRequest += SolvanoWatcher_OnPaymentRequest;
                SolvanoWatcher.OnWithdrawalRequest += SolvanoWatcher_OnWithdrawalRequest;
                SolvanoWatcher.OnAnnullaRequest += SolvanoWatcher_OnAnnullaRequest;
                SolvanoWatcher.OnLevelsRequest += SolvanoWatcher_OnLevelsRequest;
                SolvanoWatcher.OnCommandRequest += SolvanoWatcher_OnCommandRequest;
                SolvanoWatcher.Start(Settings.ExchangeFolder);
                // The disconnected entry is replaced by a connected one; Window_Closed does the
                // reverse.
                SolvanoWatcher.DeleteDisconnected();
                SolvanoWatcher.CreateConnected();
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                MessageBox.Show(ex.ToString());
            }

            // The updater gets its handlers before it is initialized and asked to scan.
            Updater = new Updater();
            Updater.UpdateFound += Updater_UpdateFound;
            Updater.UpdateNotFound += Updater_UpdateNotFound;
            Updater.UpdateFailed += Updater_UpdateFailed;
            Updater.Initialize();
            Updater.ScanUpdate();

            // The keyboard window is always created, so it can be shown or hidden later, but it is
            // shown here only when enabled.
            KeyboardWindow = new KeyboardWindow();
            KeyboardWindow.OnPaymentRequest += KeyboardWindow_OnPaymentRequest;
            if (Settings.KeyboardEnabled)
                KeyboardWindow.Show();
        }

        /// <summary>
        /// Tears down in roughly the reverse order of Window_Loaded. The watcher and device steps
        /// are wrapped so a failure there is logged and the exit is still recorded.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Updater.Deinitialize();

            NotificationWindow.Close();

            // The keyboard's CloseRequest flag is set before Close is called.
            KeyboardWindow.CloseRequest = true;
            KeyboardWindow.Close();

            try
            {
                Api.StopLoginTimer();

                // After the watcher stops, the connected entry is swapped back for a disconnected
                // one.
                SolvanoWatcher.Stop();
                SolvanoWatcher.DeleteConnected();
                SolvanoWatcher.CreateDisconnected();
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
            LogService.WriteLog(LogService.Levels.Info, "Application exit");
        }

        /// <summary>
        /// Opens the settings dialog modally and applies what changed. Both checks compare the
        /// dialog's settings with the current ones, so the field is replaced only after them.
        /// </summary>
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsWindow SettingsWindow = new SettingsWindow();
            SettingsWindow.ShowDialog();

            // The watcher is restarted only when the exchange folder changed.
            if (SettingsWindow.Settings.ExchangeFolder != Settings.ExchangeFolder)
            {
                SolvanoWatcher.Stop();
                SolvanoWatcher.Start(SettingsWindow.Settings.ExchangeFolder);
            }
            // The keyboard is shown or hidden only when its enabled flag changed.
            if (SettingsWindow.Settings.KeyboardEnabled != Settings.KeyboardEnabled)
            {
                if (SettingsWindow.Settings.KeyboardEnabled)
                    KeyboardWindow.Show();
                else
                    KeyboardWindow.Hide();
            }
            Settings = SettingsWindow.Settings;
        }

        /// <summary>
        /// Opens the scan window and then closes this one, with CloseRequest set so no confirmation
        /// is asked.
        /// </summary>
        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            ScanWindow ScanWindow = new ScanWindow(true);
            ScanWindow.Show();
            CloseRequest = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Confirmation is asked only for a close the user started, when no update is pending
            // and the setting asks for it; any answer but Yes cancels the close. The message box
            // is reached only when the first three checks pass.
            if(!CloseRequest && !App.UpdateRequested && Settings.ConfirmClosing &&
                (MessageBox.Show(FindResource("LabelCloseConfirm").ToString(), "Solvano", MessageBoxButton.YesNo) != MessageBoxResult.Yes))
                    e.Cancel = true;
        }
    }
}
