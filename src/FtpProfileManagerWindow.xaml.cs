/*
 * An editor for saved FTP profiles: choosing one fills the form, and Save, Delete and Test go
 * through the connection manager, reloading the list after each change. _originalName holds the
 * name the form was loaded under, or null for a new entry, and is passed to SaveProfile together
 * with the edited values. SelectedProfileName follows the last profile loaded or saved, so the
 * selector window can select it again after this window closes. Test saves the form first and then
 * connects using the saved profile.
 */
using System;
using System.Linq;
using System.Windows;
using FluentFTP;

namespace LandaLia
{
    public partial class FtpProfileManagerWindow : Window
    {
        private string? _originalName;

        public string? SelectedProfileName { get; private set; }

        public FtpProfileManagerWindow()
        {
            InitializeComponent();
            CustomWindowTheme.Apply(this);
            ReloadProfiles();
        }

        private void ReloadProfiles(string? selectName = null)
        {
            var profiles = MyApp.FtpConnectionManager.GetProfiles();
            ProfilesList.ItemsSource = profiles;
            // The name lookup ignores case, and without a name no item is selected here.
            if (!string.IsNullOrWhiteSpace(selectName))
                ProfilesList.SelectedItem = profiles.FirstOrDefault(p =>
                    p.Name.Equals(selectName, StringComparison.OrdinalIgnoreCase));
        }

        private void ProfilesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Returns early when the selection is cleared, as New_Click does, so the form keeps
            // its fresh values.
            if (ProfilesList.SelectedItem is not MyApp.FtpConnectionManager.FtpProfileSummary profile) return;
            _originalName = profile.Name;
            SelectedProfileName = profile.Name;
            NameBox.Text = profile.Name;
            HostBox.Text = profile.Host;
            UserBox.Text = profile.User;
            // The saved password is never shown; the field always starts blank.
            PasswordBox.Password = "";
            StatusText.Text = "Loaded. Leave password empty to keep the saved value.";
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ProfilesList.SelectedItem = null;
            _originalName = null;
            // A new entry starts with a fixed default name, which the user can change before
            // saving.
            NameBox.Text = "FTP1";
            HostBox.Text = "";
            UserBox.Text = "";
            PasswordBox.Password = "";
            StatusText.Text = "Enter all connection details.";
            HostBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The password is not checked, so it may be left empty.
            if (string.IsNullOrWhiteSpace(NameBox.Text) ||
                string.IsNullOrWhiteSpace(HostBox.Text) ||
                string.IsNullOrWhiteSpace(UserBox.Text))
            {
                StatusText.Text = "Session name, host and user are required.";
                return;
            }

            MyApp.FtpConnectionManager.SaveProfile(NameBox.Text, HostBox.Text, UserBox.Text, PasswordBox.Password,
                _originalName);
            // The trimmed name is what the next save passes as the original name, and it is also
            // what the list reselects.
            _originalName = NameBox.Text.Trim();
            SelectedProfileName = _originalName;
            ReloadProfiles(_originalName);
            StatusText.Text = "Connection saved securely on disk.";
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (ProfilesList.SelectedItem is not MyApp.FtpConnectionManager.FtpProfileSummary profile) return;
            if (MessageBox.Show(this, $"Delete FTP connection '{profile.Name}'?", "FTP Connection Manager",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            MyApp.FtpConnectionManager.DeleteProfile(profile.Name);
            SelectedProfileName = null;
            // New_Click clears the form and the selection before the list is reloaded with nothing
            // selected.
            New_Click(sender, e);
            ReloadProfiles();
            StatusText.Text = "Connection deleted.";
        }

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            // Tests what is on screen by saving it first; if validation fails nothing was saved,
            // so nothing is tested and the validation message stays.
            Save_Click(sender, e);
            if (string.IsNullOrWhiteSpace(SelectedProfileName) || string.IsNullOrWhiteSpace(NameBox.Text) ||
                string.IsNullOrWhiteSpace(HostBox.Text) || string.IsNullOrWhiteSpace(UserBox.Text)) return;
            StatusText.Text = "Testing connection...";
            try
            {
                // The using declaration disposes the client when the try block ends, including
                // after a failed listing.
                using var client = await MyApp.FtpConnectionManager.ConnectProfileAsync(SelectedProfileName) ??
                                   throw new InvalidOperationException("Profile was not found.");
                // Listing the root checks that both login and a directory listing work, not just
                // that a connection opens.
                await client.GetListing("/");
                await client.Disconnect();
                StatusText.Text = "Connection successful.";
            }
            catch (Exception ex)
            {
                // Errors from connecting, listing or disconnecting all end up here as status text,
                // not in a dialog.
                StatusText.Text = $"Connection failed: {ex.Message}";
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
