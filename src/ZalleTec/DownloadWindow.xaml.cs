/*
 * Code-behind for the download view that keeps the details text box scrolled to its last line
 * whenever its text changes.
 */
using System.Windows.Controls;

namespace ZalleTec
{
    public partial class DownloadWindow
    {
        public DownloadWindow()
        {
            InitializeComponent();
        }

        private void OnDetailsTextChanged_(object sender, TextChangedEventArgs e)
        {
            if (sender != detailsTextBox)
            {
                return;
            }
            // LineCount is -1 while layout information is not yet available, so scrolling waits
            // until the line count is known.
            if (detailsTextBox.LineCount != -1)
            {
                detailsTextBox.ScrollToLine(detailsTextBox.LineCount - 1);
            }
        }
    }
}
