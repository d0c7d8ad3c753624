#region

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Belvero.Source;
using static Belvero.Source.NetScan;

#endregion

namespace Belvero.Windows
{
    public partial class ScanWindow : INotifyPropertyChanged
    {
        #region Fields
        private UserSetting _UserActive;

        public UserSetting UserActive
        {
            get => _UserActive;
            set
            {
                _UserActive = value;
                NotifyChanges();
            }
        }

        private bool _Connecting;

        public bool Connecting
        {
            get => _Connecting;
            set
            {
                _Connecting = value;
                NotifyChanges();
            }
        }

        private bool _Scanning;

        public bool Scanning
        {
            get => _Scanning;
            set
            {
                _Scanning = value;
                NotifyChanges();
            }
        }

        private readonly bool _SkipLogin;
        private CancellationTokenSource _CtsScan;
        private CancellationTokenSource _CtsConnecting;
        private CancellationTokenSource _CtsConnectingSn;

        private ObservableCollection<Device> _DeviceList;
        #endregion

        #region Scan Events
        private void DeviceScanner_OnNewDeviceReceived(Device device)
        {
            // Devices are keyed by serial number, so a device reported again is ignored. The check
            // runs on the scan thread, before the add is sent to the UI thread.
            if (_DeviceList.Where(x => x.SerialNumber == device.SerialNumber).Count() > 0) return;
            Utils.ExecuteUiActionSync(Dispatcher, delegate
            {
                _DeviceList.Add(device);
            });

            // A newly found device whose serial matches the last used one triggers an automatic
            // connect, unless the window was opened with SkipLogin.
            if ((device.SerialNumber == UserActive.DeviceSerial) && (!_SkipLogin))
            {
                Task.Factory.StartNew(delegate
                {
                    // The registration is made on the task's own thread, so cancelling
                    // _CtsConnectingSn aborts that thread. The abort lands in the
                    // ThreadAbortException catch below.
                    using (_CtsConnectingSn.Token.Register(Thread.CurrentThread.Abort))
                    {
                        try
                        {
                            // Polls every 100 ms until any connect already in progress has cleared
                            // the flag, then takes the scanned address before connecting.
                            while (_Connecting)
                                Thread.Sleep(TimeSpan.FromMilliseconds(100));
                            UserActive.IpAddress = device.IpAddress;
                            BtnConnetti_Click(null, null);
                        }
                        catch (ThreadAbortException)
                        {
                        }
                        catch(Exception e)
                        {
                            LogService.WriteLog(LogService.Levels.Error, "Connecting from SN exception: " + e.Message);
                        }
                    }
                });
              
            }
        }
        #endregion

        #region Ctor
        /// <summary>
        /// Default ctor
        /// </summary>
        /// <param name="SkipLogin">If true window will not skip login process to main window and continue to become visible for settings change etc...</param>
        public ScanWindow(bool SkipLogin = false)
        {
            // When true, neither the saved address at load nor a serial match starts a connect, so
            // the window stays open for settings.
            _SkipLogin = SkipLogin;
            InitializeComponent();
            DataContext = this;
        }
        #endregion

        #region Window Events
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _DeviceList = new ObservableCollection<Device>();
            ViewDevices.ItemsSource = _DeviceList;

            UserActive = new UserSetting();
            UserActive.LoadSettings();

            Settings settings = new Settings();
            try
            {
                settings.LoadSettings();
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error,
                    "Scan device, unable to load settings " + ex.Message);
            }
            DirectoryInfo di = new DirectoryInfo(settings.ExchangeFolder);
            if (!di.Exists)
            {
                try
                {
                    di.Create(App.EveryoneDirectorySecurity);
                }
                catch (Exception ex)
                {
                    LogService.WriteLog(LogService.Levels.Error,
                        "Scan device, unable to create exchange directory on path " + settings.ExchangeFolder + " :" +
                        ex.Message);
                }
            }

            // The name is appended with no separator, so ExchangeFolder has to end with one. For
            // example "C:\x\" gives "C:\x\disconnected".
            FileInfo fi = new FileInfo(settings.ExchangeFolder + @"disconnected");
            if (!fi.Exists)
            {
                try
                {
                    fi.Create().Close();
                }
                catch (Exception ex)
                {
                    LogService.WriteLog(LogService.Levels.Error,
                        "Scan device, unable to create disconnected file on path " + settings.ExchangeFolder + " :" +
                        ex.Message);
                }
            }
            

            try
            {
                // A saved address is tried first, and the scan still starts whatever that connect
                // attempt does.
                if ((!_SkipLogin) && (!string.IsNullOrEmpty(UserActive.IpAddress)))
                    BtnConnetti_Click(null, null);

                BtnScan_Click(null, new RoutedEventArgs());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Solvano");
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Each source is cancelled in its own try, so a throw from one does not stop the
            // others from being cancelled.
            NetScan.AbortScan();
            NetScan.OnNewDeviceReceived -= DeviceScanner_OnNewDeviceReceived;

            try
            {
                _CtsScan?.Cancel();
            }
            catch (Exception)
            {
                //ignored
            }

            try
            {
                _CtsConnecting?.Cancel();
            }
            catch (Exception)
            {
                //ignored
            }

            try
            {
                _CtsConnectingSn?.Cancel();
            }
            catch (Exception)
            {
                //ignored
            }
        }
        #endregion

        #region Connecting
        private void BtnConnetti_Click(object sender, RoutedEventArgs e)
        {
            if (Connecting) return;
            // The flag is set before the task starts, so a second click or a serial match
            // arriving meanwhile finds it set.
            Connecting = true;
            // Connect runs off the UI thread. Anything it does on the UI goes through
            // ExecuteUiActionSync.
            Task.Factory.StartNew(Connect);
        }

        private void Connect()
        {
            _CtsConnecting = new CancellationTokenSource();
            // Only the first pass uses the saved credentials. Every later pass asks through
            // LoginWindow.
            bool useSavedCredentials = true;
            SolvanoApi api = new SolvanoApi(UserActive.IpAddress);
            bool success = false;
            string errorMessage = string.Empty;
            do
            {
                try
                {
                    using (_CtsConnecting.Token.Register(Thread.CurrentThread.Abort))
                    {
                        if (!useSavedCredentials)
                        {
                            LoginWindow loginWindow = null;
                            // The dialog is shown on the UI thread, and this thread waits until it
                            // closes.
                            Utils.ExecuteUiActionSync(Dispatcher, delegate
                            {
                                loginWindow = new LoginWindow(UserActive.Username, errorMessage);
                                loginWindow.ShowDialog();
                            });
                            // An error is shown once, then cleared before the next attempt.
                            errorMessage = string.Empty;
                            if (loginWindow.LoginCanceled)
                            {
                                LogService.WriteLog(LogService.Levels.Info, "Login canceled by user");
                                // A cancelled login ends the loop without opening ConnectedWindow.
                                success = true;
                                continue;
                            }
                            else
                            {
                                UserActive.Username = loginWindow.Username;
                                UserActive.Password = loginWindow.Password;

                                api.Login(loginWindow.Username, loginWindow.Password);
                            }
                        }
                        else
                        {
                            useSavedCredentials = false;
                            api.Login(UserActive.Username, UserActive.Password);
                        }


                        // Settings are written only after Login returned without throwing.
                        UserActive.SaveSettings();

                        // Login OK
                        Utils.ExecuteUiActionSync(Dispatcher, delegate
                        {
                            ConnectedWindow connectedWindow = new ConnectedWindow(api);
                            connectedWindow.ShowActivated = false;
                            connectedWindow.Show();
                            Close();
                        });
                        success = true;
                    }
                }
                catch (ThreadAbortException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    LogService.WriteLog(LogService.Levels.Error, "Login failed: " + e.Message);
                    // The error text goes to the next dialog only when both saved fields were
                    // filled. With empty credentials the dialog opens with no error text.
                    if ((!string.IsNullOrEmpty(UserActive.Username)) && (!string.IsNullOrEmpty(UserActive.Password)))
                        errorMessage = e.Message;
                    continue;
                }
            } while (!success);

            Connecting = false;
        }
        #endregion

        #region Scan
        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            if (Scanning) return;
            // Clears the list and creates new sources before the worker starts. A serial-match
            // connect started earlier keeps the source it registered with.
            _DeviceList.Clear();
            _CtsScan = new CancellationTokenSource();
            _CtsConnectingSn = new CancellationTokenSource();
            Scanning = true;
            Task.Factory.StartNew(Scan);
        }

        private void Scan()
        {
            try
            {
                Utils.ExecuteUiActionSync(Dispatcher, delegate { _DeviceList.Clear(); });

                // The registration binds to the scan thread, so cancelling _CtsScan aborts it.
                using (_CtsScan.Token.Register(Thread.CurrentThread.Abort))
                {
                    // Removed first, so repeated scans keep one subscription.
                    NetScan.OnNewDeviceReceived -= DeviceScanner_OnNewDeviceReceived;
                    NetScan.OnNewDeviceReceived += DeviceScanner_OnNewDeviceReceived;
                    NetScan.ScanDevices();
                }
            }
            catch (ThreadAbortException)
            {
                // Stops the scanner when the scan thread is aborted.
                NetScan.AbortScan();
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                Utils.ExecuteUiActionSync(Dispatcher,
                    delegate
                    {
                        MessageBox.Show(Utils.GetMessage("LabelScanFailed"),
                            "Solvano");
                    });
            }
            finally
            {
                // Scanning is always reset, so the scan button works again after failure or abort.
                Scanning = false;
            }
        }

        /// <summary>
        /// Just clean list
        /// </summary>
        private void ClearList()
        {
            _DeviceList.Clear();
        }
        #endregion

        #region Settings
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {            
            SettingsWindow settingsWindow = new SettingsWindow();
            settingsWindow.ShowDialog();            
        }

        private void ViewDevices_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListView listView = sender as ListView;
            if (listView != null)
            {
                Device device = listView.SelectedItem as Device;
                if (device != null)
                {
                    UserActive.IpAddress = device.IpAddress;
                    UserActive.DeviceSerial = device.SerialNumber;
                    BtnConnetti_Click(null, null);
                }              
            }
        }

        /// <summary>
        /// An empty selection clears the target address and serial.
        /// </summary>
        private void ViewDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Device device = ViewDevices.SelectedItem as Device;
            if (device != null)
            {
                UserActive.IpAddress = device.IpAddress;
                UserActive.DeviceSerial = device.SerialNumber;
            }
            else
            {
                UserActive.IpAddress = string.Empty;
                UserActive.DeviceSerial = string.Empty;
            }
        }
        #endregion

        #region Notify
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        private void NotifyChanges([CallerMemberName] string name = null)
        {
            if (name != null)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
