/*
 * Window that hosts the troubleshooting wizard and binds to a new view model built from the
 * caller's connection settings.
 */
using System.Windows;

namespace ZalleTec
{
    public partial class TroubleshootWindow : Window
    {
        public TroubleshootWindow(ConnectionViewModel connectionViewModel)
        {
            troubleshootViewModel_ = new TroubleshootViewModel(connectionViewModel);
            DataContext = troubleshootViewModel_;
            InitializeComponent();
        }

        private readonly TroubleshootViewModel troubleshootViewModel_;
    }
}
