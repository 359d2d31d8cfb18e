/*
 * Code-behind for the connection view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalleTec
{
    public partial class ConnectionWindow : UserControl
    {
        public ConnectionWindow()
        {
            InitializeComponent();
        }
    }
}
