/*
 * Shows an update's changelog and lets the user cancel or start the download, switching to a
 * downloading view, and closes itself when the Updater reports a failure.
 */
using Belvero.Source;
using System;
using System.Windows;

namespace Belvero.Windows
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow
    {
        readonly Updater Updater;

        /// <summary>
        /// Swaps the changelog grid for the downloading grid; runs directly on the UI thread,
        /// otherwise waits on Dispatcher.Invoke, so any thread may call it.
        /// </summary>
        private void SetDownloadUpdate(bool enabled)
        {
            Action action = () =>
            {
                GridChangelog.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
                GridDownloading.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            };

            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.Invoke(action);
        }
        private void Updater_UpdateFailed()
        {
            Utils.ExecuteUiActionSync(Dispatcher, () =>
            {
                Close();
            });
        }

        /// <summary>
        /// Subscribes to UpdateFailed before the UI is built, so a failure reported while the
        /// window is open closes it.
        /// </summary>
        public UpdateWindow(ref Updater Updater)
        {
            this.Updater = Updater;
            this.Updater.UpdateFailed += Updater_UpdateFailed;
            InitializeComponent();
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TextChangelog.Text = Updater.Changelog;
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Updater.Cancel();
            Close();
        }
        private void BtnDownloadAndInstall_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the downloading view first, then hands off to the Updater.
            SetDownloadUpdate(true);
            Updater.DownloadAndInstallUpdate();
        }
    }
}
