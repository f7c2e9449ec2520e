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
            LoadFile(filePath);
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
                string? line;
                int lines = 0;
                while ((line = sr.ReadLine()) != null)
                {
                    sb.AppendLine(line);
                    lines++;
                    // The check runs after appending, so 200,001 lines are kept before the marker.
                    if (lines > 200_000) { sb.AppendLine("\n--- FILE TOO LARGE, VIEW TRUNCATED ---"); break; }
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
