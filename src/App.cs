using Belvero.Source;
using Belvero.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;

namespace Belvero
{
    /// <summary>
    /// A plain static class rather than an Application, so that the classes in Source that read
    /// these members also load where WPF is missing. Main creates the WPF Application itself.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// Shared by every OS user of the till, and created at first use so that the first save
        /// finds it. It ends with a separator.
        /// </summary>
        public static string DataDirectory { get; } = Utils.FixFolderPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solvano"));

        public static string WorkingDirectory { get; } = Utils.FixFolderPath(AppDomain.CurrentDomain.BaseDirectory);

        public static DirectorySecurity EveryoneDirectorySecurity
        {
            get
            {
                DirectorySecurity security = new DirectorySecurity();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                return security;
            }
        }

        public static FileSecurity EveryoneFileAccess
        {
            get
            {
                FileSecurity security = new FileSecurity();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
                return security;
            }
        }

        /// <summary>
        /// Compared with the "v" numbers of the update server's changelog.
        /// </summary>
        public static int Version { get { return 1; } }

        public static string Language
        {
            get
            {
                Settings.Language language = Settings.LoadLanguage();
                return language.IsValid ? language.Code : "en";
            }
        }

        public static string CurrentApplicationName { get { return Process.GetCurrentProcess().ProcessName; } }

        /// <summary>
        /// Set once an update has been handed to the launcher, so that closing skips the
        /// confirmation.
        /// </summary>
        public static bool UpdateRequested { get; set; }

        static App()
        {
            if (!Directory.Exists(DataDirectory)) Directory.CreateDirectory(DataDirectory, EveryoneDirectorySecurity);
        }

        /// <summary>
        /// The language dictionary is the only one merged into the application's resources.
        /// </summary>
        public static void SwapLanguage()
        {
            Application.Current.Resources.MergedDictionaries.Clear();
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Resources/Lang." + Language + ".xaml")
            });
        }

        [STAThread]
        public static void Main()
        {
            LogService.InitializeService();
            Updater.Clean();

            Application application = new Application();
            SwapLanguage();
            application.Run(new ScanWindow());

            LogService.DeinitializeService();
        }
    }
}
