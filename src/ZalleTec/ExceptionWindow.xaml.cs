/*
 * Modal dialog for an exception: Show sets the exception as the data context and blocks until the
 * window closes.
 */
using System;
using System.Windows;

namespace ZalleTec
{
    public partial class ExceptionWindow : Window
    {
        public static void Show(Exception e)
        {
            var window = new ExceptionWindow() {DataContext = e};
            window.ShowDialog();
        }
        public ExceptionWindow()
        {
            InitializeComponent();
        }
    }
}
