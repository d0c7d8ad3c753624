/*
 * Shows a login form whose bindings read and write this window's own properties, because the
 * constructor makes the window its own DataContext. Each setter raises PropertyChanged so bound
 * controls refresh. LoginCanceled starts true, and only the login button clears it before closing,
 * so any other way of closing leaves it true. Password is filled in only on that click, so callers
 * should read Password and LoginCanceled after the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Belvero.Windows
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The event fires only when a name is present and someone has subscribed. CallerMemberName
        /// fills the name when no argument is passed.
        /// </summary>
        private void NotifyChanges([CallerMemberName] string name = null)
        {
            if (name != null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private string _Username;
        public string Username
        {
            get { return _Username; }
            set
            {
                _Username = value;
                NotifyChanges(nameof(Username));
            }
        }

        private string _Password;
        public string Password
        {
            get { return _Password; }
            set
            {
                _Password = value;
                NotifyChanges(nameof(Password));
            }
        }

        private string _ErrorMessage;
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set
            {
                _ErrorMessage = value;
                NotifyChanges(nameof(ErrorMessage));
            }
        }

        private bool _LoginCanceled;
        public bool LoginCanceled
        {
            get { return _LoginCanceled; }
            set
            {
                _LoginCanceled = value;
                NotifyChanges(nameof(LoginCanceled));
            }
        }

        public LoginWindow(string Username, string ErrorMessage)
        {
            // These values are set before DataContext is assigned, so the bindings pick them up
            // when the context is attached.
            this.Username = Username;
            this.ErrorMessage = ErrorMessage;
            // Defaults to canceled so that closing the window without the button still counts as a
            // cancel.
            LoginCanceled = true;

            InitializeComponent();
            this.DataContext = this;
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The password is read from the box only here, at submit time, so Password stays at
            // its earlier value until the button is pressed.
            Password = PbUser.Password;
            LoginCanceled = false;
            Close();
        }

    }
}
