/*
 * Code-behind for a plain window that only loads its XAML.
 */
using System.Windows;

namespace ZalleTec
{
    public partial class MessageWindow : Window
    {
        public MessageWindow()
        {
            InitializeComponent();
        }
    }
}
