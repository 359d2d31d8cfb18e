/*
 * Window that hosts the installer view model, built from the shared core, connection data and an
 * optional product to update. The connection settings are saved whenever the window starts
 * closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZalleTec
{
	public partial class InstallClientWindow : Window
	{
		private readonly InstallClientVm installClientVm_;
		
		public InstallClientWindow(InstallClientCore installClientCore, ConnectionData connectionData, string product)
		{
			installClientVm_ = new InstallClientVm(installClientCore, connectionData, product);
			DataContext = installClientVm_;
			InitializeComponent();
			
			Title = "ZalleTec v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
		}

		private void OnWindowClosing_(object sender, System.ComponentModel.CancelEventArgs e)
		{
			installClientVm_.ConnectionViewModel.Save();
		}
	}
}
