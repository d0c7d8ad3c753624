#region

using System;
using System.Linq;
using System.Windows;

#endregion

namespace Belvero.Windows
{
    public partial class SettingsWindow : Window
    {
        public Source.Settings Settings { get; private set; }

        public SettingsWindow()
        {
            InitializeComponent();
        }

        #region Window Events
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var languages = Source.Settings.Languages;
                // The saved language is matched by Code. If nothing matches, selected is null and
                // the box shows no selection.
                var selected = languages.Where(x => x.Code == Source.Settings.LoadLanguage().Code).FirstOrDefault();
                CboxLanguage.ItemsSource = languages;
                // Setting SelectedItem fires CboxLanguage_SelectionChanged, which saves and
                // applies the language even while the window is loading.
                CboxLanguage.SelectedItem = selected;

                Settings = new Source.Settings();
                Settings.LoadSettings();                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            // This is set even if loading failed, in which case Settings can be null.
            DataContext = this;
        }

        private void BtnSelectFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    System.Windows.Forms.DialogResult result = fbd.ShowDialog();
                    // A cancelled dialog or an empty path leaves the folder unchanged.
                    if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(fbd.SelectedPath))
                    {
                        Settings.ExchangeFolder = fbd.SelectedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Settings.SaveSettings();
                // The window closes only when saving succeeded. On failure it stays open with the
                // error shown.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void CboxLanguage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = CboxLanguage.SelectedItem as Source.Settings.Language;
            if (selected != null)
            {
                // The language is stored and applied as soon as it is picked, separately from the
                // Save button.
                Source.Settings.SaveLanguage(selected);
                App.SwapLanguage();
            }
        }
        #endregion
    }
}
