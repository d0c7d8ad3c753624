/*
 * Holds one notification's level, text and optional button label as bindable properties, with the
 * control itself as DataContext so its XAML binds to them. Removal is only requested, through
 * OnExitTriggered, which either the exit button or the five-second timer started by
 * StartCloseTimer raises, while the action button raises OnButtonTriggered; the owner decides what
 * happens to the control in both cases.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Belvero.Controls
{
    /// <summary>
    /// One entry of the notification center. The properties are plain ones that raise
    /// PropertyChanged, because they are also set from worker threads.
    /// </summary>
    public partial class NotifyControl : UserControl, INotifyPropertyChanged
    {
        public enum NotificationLevel
        {
            Error,
            Message,
            Warning,
            Success
        }

        public delegate void NotifyControlHandler(NotifyControl control);
        public event NotifyControlHandler OnExitTriggered;
        public event NotifyControlHandler OnButtonTriggered;

        public event PropertyChangedEventHandler PropertyChanged;

        private NotificationLevel _NotificationType;
        private string _Message;
        private string _ButtonMessage;
        private DispatcherTimer _CloseTimer;

        public NotificationLevel NotificationType
        {
            get { return _NotificationType; }
            set { _NotificationType = value; NotifyChanges(); }
        }

        public string Message
        {
            get { return _Message; }
            set { _Message = value; NotifyChanges(); }
        }

        /// <summary>
        /// The button is shown only when this is not empty.
        /// </summary>
        public string ButtonMessage
        {
            get { return _ButtonMessage; }
            set { _ButtonMessage = value; NotifyChanges(); }
        }

        public NotifyControl()
        {
            // The fields are set directly, so no PropertyChanged is raised here; the bindings read
            // these values once DataContext is set below.
            _NotificationType = NotificationLevel.Message;
            _Message = string.Empty;
            _ButtonMessage = string.Empty;
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter reports itself
        /// without passing a string; a null name, possible only when a caller passes one
        /// explicitly, raises nothing.
        /// </summary>
        private void NotifyChanges([CallerMemberName] string name = null)
        {
            if (name != null)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The control asks to be removed by itself after a few seconds.
        /// </summary>
        public void StartCloseTimer()
        {
            _CloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _CloseTimer.Tick += delegate
            {
                // Stopping before raising the event makes each timer raise OnExitTriggered once,
                // not every five seconds.
                _CloseTimer.Stop();
                OnExitTriggered?.Invoke(this);
            };
            _CloseTimer.Start();
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer keeps it from raising OnExitTriggered a second time after the
            // button has; it is null when StartCloseTimer was never called.
            _CloseTimer?.Stop();
            OnExitTriggered?.Invoke(this);
        }

        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            OnButtonTriggered?.Invoke(this);
        }
    }
}
