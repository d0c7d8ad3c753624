/*
 * Keeps a borderless notification strip on the right edge of the screen work area, running its
 * full height, with four panels: ViewQueue, ViewNotDispensed, ViewNotifications and ViewUpdate.
 * The QueueNotify field holds a single queue-status control that is created once and then reused.
 * Not-dispensed, plain and update notices are added as new controls on every call, and each one's
 * exit handler takes it out of its panel. The public Show methods run their work through
 * Utils.ExecuteUiActionSync on this window's Dispatcher. After each change they turn Topmost off
 * and back on so the window is placed on top again.
 */
using System.Windows;
using Belvero.Source;
using System.Runtime.CompilerServices;
using Belvero.Controls;

namespace Belvero.Windows
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {
        /// <summary>
        /// Takes no arguments and is used by OnShowUpdate, which tells subscribers that the user
        /// asked to see the update.
        /// </summary>
        public delegate void CustomButtonHandler();

        public event CustomButtonHandler OnShowUpdate;

        /// <summary>
        /// When this is null, the next ShowQueueNotification builds a fresh control.
        /// HideQueueNotification clears it, and so does the exit handler when the control is not at
        /// Success level.
        /// </summary>
        private NotifyControl QueueNotify = null;

        private void QueueNotify_OnExitTriggered(NotifyControl control)
        {
            Utils.ExecuteUiActionSync(this.Dispatcher, () => //sync, to wait for removal from stackpanel
            {
                ViewQueue.Children.Remove(control);
            });
            if (control.NotificationType != NotifyControl.NotificationLevel.Success) //if queue stopped in state error, must remove instance
            {
                QueueNotify = null;
            }
        }

        private void NotDispensedNotification_OnExitTriggered(NotifyControl control)
        {
            Utils.ExecuteUiActionSync(this.Dispatcher, () => //sync, to wait for removal from stackpanel
            {
                ViewNotDispensed.Children.Remove(control);
            });
        }

        private void NotifyControl_OnExitTriggered(NotifyControl control)
        {
            Utils.ExecuteUiActionSync(this.Dispatcher, () => //sync, to wait for removal from stackpanel
            {
                ViewNotifications.Children.Remove(control);
            });
        }

        /// <summary>
        /// The null-conditional call means pressing the button with no subscriber just hides the
        /// notice.
        /// </summary>
        private void NewUpdate_OnButtonTriggered(NotifyControl control)
        {
            OnShowUpdate?.Invoke();
            HideNewUpdateNotification();
        }

        private void NewUpdate_OnExitTriggered(NotifyControl control)
        {
            HideNewUpdateNotification();
        }

        public NotificationWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Rect WorkingArea = SystemParameters.WorkArea;
            // For example, a work area whose right edge is at 1920 with a window width of 400
            // gives Left = 1520.
            this.Left = WorkingArea.Right - this.Width; //set at the end of the working area
            this.Top = 0; //maximize window
            // Because Top is 0, a height equal to the work area's bottom edge stretches the window
            // down to the bottom of the work area.
            this.Height = WorkingArea.Bottom;
            Topmost = true;
        }
        #region Queue Notification
        /// <summary>
        /// qPos 0 means the user's turn is active (Success). A positive value is a queue position
        /// (Warning), and a negative value is ignored. For example, qPos 3 builds the
        /// LabelTurnQueued1 text, then " 3 ", then the LabelTurnQueued2 text.
        /// </summary>
        public void ShowQueueNotification(int qPos)
        {
            if (qPos < 0) return;
            if (QueueNotify == null) //create it for the first time
            {
                Utils.ExecuteUiActionSync(this.Dispatcher, () =>
                {
                    QueueNotify = new NotifyControl();
                    QueueNotify.OnExitTriggered += QueueNotify_OnExitTriggered;
                    // Clearing the panel first means it never holds more than this one queue
                    // control.
                    ViewQueue.Children.Clear();
                    ViewQueue.Children.Add(QueueNotify);
                    Topmost = false;
                    this.Topmost = true;
                });
            }
            // QueueNotify is assigned inside a synchronous dispatcher call, so it is set by the
            // time these lines run. They touch the control and the window's resources, so they run
            // on the UI thread too.
            Utils.ExecuteUiActionSync(this.Dispatcher, () =>
            {
                if (qPos == 0)
                {
                    QueueNotify.NotificationType = NotifyControl.NotificationLevel.Success;
                    QueueNotify.Message = this.FindResource("LabelTurnActive").ToString();
                }
                else
                {
                    QueueNotify.NotificationType = NotifyControl.NotificationLevel.Warning;
                    QueueNotify.Message = this.FindResource("LabelTurnQueued1").ToString() + " " + qPos + " " + this.FindResource("LabelTurnQueued2").ToString();
                }
            });
        }

        public void HideQueueNotification()
        {
            // The field is cleared before the panel is emptied, so a later Show call creates a new
            // control instead of reusing the one being removed.
            QueueNotify = null;
            Utils.ExecuteUiActionSync(this.Dispatcher, () => //sync, to wait for removal from stackpanel
            {
                ViewQueue.Children.Clear();
                Topmost = false;
                this.Topmost = true;
            });
        }
        #endregion
        #region Not dispensed Notification
        /// <summary>
        /// Every call adds another Error-level control, so several not-dispensed notices can stack
        /// until each one is exited. The message is the label, then the currency symbol, then the
        /// formatted amount.
        /// </summary>
        public void ShowNotDispensedNotification(int amount, string currency)
        {
            Utils.ExecuteUiActionSync(this.Dispatcher, () =>
            {
                NotifyControl NotDispensedNotification = new NotifyControl()
                {
                    NotificationType = NotifyControl.NotificationLevel.Error,
                    Message = this.FindResource("LabelNotDispensed").ToString() + " " + Utils.GetCurrencySymbol(currency) + Utils.FormatAmout(amount)
                };
                NotDispensedNotification.OnExitTriggered += NotDispensedNotification_OnExitTriggered;
                ViewNotDispensed.Children.Add(NotDispensedNotification);
                Topmost = false;
                this.Topmost = true;
            });
        }
        #endregion

        #region Notifications
        public void ShowNotification(string message)
        {
            Utils.ExecuteUiActionSync(this.Dispatcher, () =>
            {
                NotifyControl NotifyControl = new NotifyControl()
                {
                    NotificationType = NotifyControl.NotificationLevel.Message,
                    Message = message
                };
                // The close timer is started before the control is added to the panel.
                NotifyControl.StartCloseTimer();
                NotifyControl.OnExitTriggered += NotifyControl_OnExitTriggered;
                ViewNotifications.Children.Add(NotifyControl);
                Topmost = false;
                this.Topmost = true;
            });
        }
        #endregion

        #region New update Notification
        public void ShowNewUpdateNotification()
        {
            Utils.ExecuteUiActionSync(this.Dispatcher, () =>
            {
                // Setting ButtonMessage gives this control a button, which
                // NewUpdate_OnButtonTriggered handles.
                NotifyControl NewUpdateNotification = new NotifyControl()
                {
                    NotificationType = NotifyControl.NotificationLevel.Message,
                    Message = Utils.GetMessage("LabelUpdateFound"),
                    ButtonMessage = Utils.GetMessage("LabelShowUpdate"),
                };
                NewUpdateNotification.OnButtonTriggered += NewUpdate_OnButtonTriggered;
                NewUpdateNotification.OnExitTriggered += NewUpdate_OnExitTriggered;
                ViewUpdate.Children.Add(NewUpdateNotification);
                Topmost = false;
                this.Topmost = true;
            });
        }

        public void HideNewUpdateNotification()
        {
            // Both update handlers call this, so any exit or button press removes every update
            // notice at once, not just the one that raised the event.
            ViewUpdate.Children.Clear();
        }
        #endregion
    }
}
