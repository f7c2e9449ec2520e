using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LandaLia
{
    /// <summary>
    /// Flat dark location picker. Uses the same service instance as the
    /// taskbar ticker to check and apply the location.
    /// </summary>
    public partial class InternetTickerLocationWindow : Window
    {
        private readonly InternetEventTickerService _service;

        public InternetTickerLocationWindow(InternetEventTickerService service)
        {
            InitializeComponent();
            _service = service;
            // Starts from the service's current query so an unchanged Save re-applies it.
            LocationTextBox.Text = service.LocationQuery;

            Loaded += delegate(object _, RoutedEventArgs __)
            {
                LocationTextBox.Focus();
                LocationTextBox.SelectAll();
            };
        }

        /// <summary>
        /// Save stays disabled while the check runs so Enter (IsDefault) or repeated clicks cannot
        /// start a second SetLocationAsync; it is re-enabled only on failure.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveButton.IsEnabled = false;
            StatusText.Text = "Checking location…";
            var result = await _service.SetLocationAsync(LocationTextBox.Text);
            // Cancel, Esc or Alt+F4 may have closed the window during the check; a closed
            // window takes no DialogResult.
            if (!IsVisible)
            {
                return;
            }

            if (result.Ok)
            {
                // Setting DialogResult closes a ShowDialog window and reports success; Cancel
                // leaves it false.
                DialogResult = true;
                Close();
                return;
            }

            StatusText.Text = result.Message;
            SaveButton.IsEnabled = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws InvalidOperationException if the left button is already released
                // when it runs; the exception is swallowed so a quick click does nothing.
                try { DragMove(); }
                catch { }
            }
        }
    }
}
