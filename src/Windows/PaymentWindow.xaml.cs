/*
 * Shows a cash payment or withdrawal in a topmost window placed at the bottom-right corner of the
 * work area. ShowPayment or ShowWithdrawal stores the transaction and the mode, then opens the
 * window; Window_Loaded then draws it once with a forced UpdateTransaction. Later
 * UpdateTransaction calls refresh only the text blocks whose amounts differ from the previous
 * snapshot, and every UI write goes through Utils.ExecuteUiActionSync on the window's Dispatcher.
 * The cancel button signals by creating an empty file in the configured exchange folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Belvero.Source;
using static Belvero.Source.SolvanoApi;

namespace Belvero.Windows
{
    /// <summary>
    /// Logica di interazione per PaymentWindow.xaml
    /// </summary>
    public partial class PaymentWindow : Window
    {
        private bool isPayment; //true=payment, false=withdrawal
        /// <summary>
        /// Set the first time the dispense grid is shown and never cleared in this class, so the
        /// insert grid is not shown again for this window instance.
        /// </summary>
        private bool paymentDispense;
        /// <summary>
        /// Snapshot from the previous UpdateTransaction call, used to skip text blocks whose amount
        /// has not changed; it starts as a default Transaction.
        /// </summary>
        private Transaction LastTransaction;
        /// <summary>
        /// Set by ShowPayment or ShowWithdrawal and drawn on load; it also supplies the currency
        /// symbol for every formatted amount.
        /// </summary>
        private Transaction LoadedTransaction;

        private string FormatAmountWithCurrencySymbol(int amount)
        {
            // The symbol always comes from LoadedTransaction, not from the transaction being
            // drawn.
            return Utils.GetCurrencySymbol(LoadedTransaction.Currency) + Utils.FormatAmout(amount);
        }

        public PaymentWindow()
        {
            InitializeComponent();
            LastTransaction = new Transaction();
            LoadedTransaction = new Transaction();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Rect workingArea = SystemParameters.WorkArea;
            Left = workingArea.Right - Width;
            Top = workingArea.Bottom - Height;
            Topmost = true;
            // Forced so every text block is filled even where the amount equals the default
            // snapshot's value.
            UpdateTransaction(LoadedTransaction, true);
            DataContext = this;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = new Settings();
                settings.LoadSettings();
                // Close releases the handle returned by File.Create, so only an empty file
                // remains; settings are reloaded on each click so the current exchange folder is
                // used.
                System.IO.File.Create(Utils.FixFolderPath(settings.ExchangeFolder) + "annulla.txt").Close();
            }
            catch (Exception ex)
            {
                // Any failure, such as loading settings or creating the file, is shown to the user
                // instead of propagating.
                MessageBox.Show(ex.Message, "Solvano");
            }
        }

        public void ShowPayment(Transaction transaction)
        {
            isPayment = true;
            LoadedTransaction = transaction;
            Show();
        }

        public void ShowWithdrawal(Transaction transaction)
        {
            isPayment = false;
            LoadedTransaction = transaction;
            Show();
        }

        /// <summary>
        /// Draws a transaction in the current mode; forced redraws the compared fields regardless
        /// of the snapshot.
        /// </summary>
        public void UpdateTransaction(Transaction transaction, bool forced = false)
        {
            try
            {
                if (isPayment)
                {
                    if (transaction.StatusString == "running")
                    {
                        // Once the inserted amount covers the request, the window switches to
                        // showing change, e.g. requested 500 and inserted 700 gives 200 to
                        // dispense.
                        if (transaction.Inserted >= transaction.Requested)
                        {
                            // The first switch sets both dispense fields at once, so the per-field
                            // checks below only run on later calls.
                            if (!paymentDispense)
                            {
                                paymentDispense = true;
                                Utils.ExecuteUiActionSync(Dispatcher, delegate
                                {
                                    GridDispense.Visibility = Visibility.Visible;
                                    GridInsert.Visibility = Visibility.Hidden;
                                    TblkToDispense.Text = FormatAmountWithCurrencySymbol(transaction.Inserted - transaction.Requested);
                                    TblkDispensed.Text = FormatAmountWithCurrencySymbol(transaction.Dispensed);
                                });
                            }
                            else
                            {
                                if ((transaction.Inserted != LastTransaction.Inserted) | forced)
                                {
                                    Utils.ExecuteUiActionSync(Dispatcher, delegate
                                    {
                                        TblkToDispense.Text = FormatAmountWithCurrencySymbol(transaction.Inserted - transaction.Requested);
                                    });
                                }
                                if ((transaction.Dispensed != LastTransaction.Dispensed) | forced)
                                {
                                    Utils.ExecuteUiActionSync(Dispatcher, delegate
                                    {
                                        TblkDispensed.Text = FormatAmountWithCurrencySymbol(transaction.Dispensed);
                                    });
                                }
                            }
                        }
                        else
                        {
                            // Still collecting money: only the requested and inserted amounts are
                            // refreshed.
                            if ((LastTransaction.Requested != transaction.Requested) | forced)
                            {
                                Utils.ExecuteUiActionSync(Dispatcher, delegate
                                {
                                    TblkRequested.Text = FormatAmountWithCurrencySymbol(transaction.Requested);
                                });
                            }
                            if ((LastTransaction.Inserted != transaction.Inserted) | forced)
                            {
                                Utils.ExecuteUiActionSync(Dispatcher, delegate
                                {
                                    TblkIn.Text = FormatAmountWithCurrencySymbol(transaction.Inserted);
                                });
                            }
                        }
                    }
                    else if (transaction.StatusString == "cancelling")
                    {
                        if (!paymentDispense)
                        {
                            paymentDispense = true;
                            Utils.ExecuteUiActionSync(Dispatcher, delegate
                            {
                                GridDispense.Visibility = Visibility.Visible;
                                GridInsert.Visibility = Visibility.Hidden;
                                TblkToDispense.Text = FormatAmountWithCurrencySymbol(transaction.Inserted);
                                TblkDispensed.Text = FormatAmountWithCurrencySymbol(transaction.Dispensed);
                            });
                        }
                        // Unlike the running branch, these checks also run right after the switch,
                        // repeating the writes when the amounts changed.
                        if ((transaction.Inserted != LastTransaction.Inserted) | forced)
                        {
                            Utils.ExecuteUiActionSync(Dispatcher, delegate
                            {
                                TblkToDispense.Text = FormatAmountWithCurrencySymbol(transaction.Inserted);
                            });
                        }
                        if ((transaction.Dispensed != LastTransaction.Dispensed) | forced)
                        {
                            Utils.ExecuteUiActionSync(Dispatcher, delegate
                            {
                                TblkDispensed.Text = FormatAmountWithCurrencySymbol(transaction.Dispensed);
                            });
                        }
                    }
                }
                else
                {
                    // A withdrawal has nothing to insert, so the dispense grid is shown on the
                    // first call with Requested as the amount to pay out.
                    if (!paymentDispense)
                    {
                        paymentDispense = true;
                        Utils.ExecuteUiActionSync(Dispatcher, delegate
                        {
                            GridDispense.Visibility = Visibility.Visible;
                            GridInsert.Visibility = Visibility.Hidden;
                            TblkToDispense.Text = FormatAmountWithCurrencySymbol(transaction.Requested);
                            TblkDispensed.Text = FormatAmountWithCurrencySymbol(transaction.Dispensed);
                        });
                    }
                    else
                    {
                        if ((transaction.Requested != LastTransaction.Requested) | forced)
                        {
                            Utils.ExecuteUiActionSync(Dispatcher, delegate
                            {
                                TblkToDispense.Text = FormatAmountWithCurrencySymbol(transaction.Requested);
                            });
                        }
                        if ((transaction.Dispensed != LastTransaction.Dispensed) | forced)
                        {
                            Utils.ExecuteUiActionSync(Dispatcher, delegate
                            {
                                TblkDispensed.Text = FormatAmountWithCurrencySymbol(transaction.Dispensed);
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Runs even after a swallowed exception, so the next call compares against this
            // transaction.
            LastTransaction = transaction;
        }
    }
}
