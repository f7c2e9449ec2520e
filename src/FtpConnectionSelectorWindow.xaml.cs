/*
 * A modal picker that lists saved FTP profiles and, when DialogResult is true, hands back the
 * chosen name through SelectedProfileName. The list is loaded from the connection manager when the
 * window opens and again after the configure window closes, and it selects the profile that window
 * last chose.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LandaLia
{
    public partial class FtpConnectionSelectorWindow : Window
    {
        public string? SelectedProfileName { get; private set; }

        public FtpConnectionSelectorWindow()
        {
            InitializeComponent();
            CustomWindowTheme.Apply(this);
            Reload();
        }

        /// <summary>
        /// Selection prefers an exact, case-sensitive name match, then the first profile; with no
        /// profiles, nothing is selected.
        /// </summary>
        private void Reload(string? preferred = null)
        {
            var profiles = MyApp.FtpConnectionManager.GetProfiles();
            ProfilesGrid.ItemsSource = profiles;
            ProfilesGrid.SelectedItem = profiles.FirstOrDefault(profile => profile.Name == preferred) ??
                                        profiles.FirstOrDefault();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Double-click also reaches this check, so an empty selection, or one that is not a
            // profile, stops here with a hint.
            if (ProfilesGrid.SelectedItem is not MyApp.FtpConnectionManager.FtpProfileSummary profile)
            {
                MessageBox.Show(this, "Create or select an FTP connection first.", "Connect to FTP",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedProfileName = profile.Name;
            // Setting DialogResult closes a window opened with ShowDialog, so no Close call is
            // needed here.
            DialogResult = true;
        }

        private void ProfilesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Connect_Click(sender, e);
        }

        private void Configure_Click(object sender, RoutedEventArgs e)
        {
            var manager = new FtpProfileManagerWindow { Owner = this };
            manager.ShowDialog();
            // The list is reloaded even if the manager was just closed, since profiles may have
            // been added, renamed or deleted there.
            Reload(manager.SelectedProfileName);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
