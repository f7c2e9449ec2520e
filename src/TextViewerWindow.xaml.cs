using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace LandaLia
{
    public partial class TextViewerWindow : Window
    {
        public TextViewerWindow(string filePath)
        {
            InitializeComponent();
            Title = "F3 Viewer — " + Path.GetFileName(filePath);
            // A file that is gone, or that another program holds open without sharing, shows the
            // error in the viewer.
            try { LoadFile(filePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ViewerBox.Text = ex.Message; }
        }

        private void LoadFile(string path)
        {
            // Read with a cap to avoid hanging on giant text files.
            var sb = new StringBuilder(64 * 1024);
            // FileShare.ReadWrite lets the viewer open files that another process still holds open
            // for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                // Read in blocks, not lines, so a file with few or no line breaks is capped too.
                var block = new char[64 * 1024];
                int read;
                int lines = 0;
                while ((read = sr.Read(block, 0, block.Length)) > 0)
                {
                    sb.Append(block, 0, read);
                    lines += block.AsSpan(0, read).Count('\n');
                    // The checks run after appending a block, so up to one block more than 200,000
                    // lines or 16M characters is kept before the marker.
                    if (lines > 200_000 || sb.Length > 16 * 1024 * 1024) { sb.AppendLine("\n--- FILE TOO LARGE, VIEW TRUNCATED ---"); break; }
                }
                ViewerBox.Text = sb.ToString();
                ViewerBox.ScrollToHome();
            }
        }

        // ESC or F3 closes the viewer.
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.F3)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
