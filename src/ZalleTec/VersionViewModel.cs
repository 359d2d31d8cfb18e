/*
 * View model behind the version selection view, exposing the core's installation sets and the
 * products derived from them. Install and download commands are enabled only once an installation
 * set is selected. Both raise StartDownload, with true for install and false for download. When
 * the core reports updated sets, the lists are re-announced, and a lone product is selected
 * automatically.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MsiGen.Core;
using Worms.UI.WPF.Commands;
using Worms.UI.WPF.ViewModels;
using ICommand = System.Windows.Input.ICommand;
using MessageBox = System.Windows.MessageBox;

namespace ZalleTec
{
	public class VersionViewModel : ViewModelBase
	{
		public delegate void StartDownloadHandler(bool install);
		public event StartDownloadHandler StartDownload;
		
		private string selectedProduct_;
		private DelegateCommand doInstallCommand_;
		private DelegateCommand doDownloadCommand_;

		private readonly InstallClientCore installClientCore_;

		public VersionViewModel(InstallClientCore installClientCore)
		{
			installClientCore_ = installClientCore;
			installClientCore_.InstallationSetsUpdated += InstallationSetCollectionChanged_;
		}
		public string SelectedProduct
		{
			get => selectedProduct_;
			set
			{
				selectedProduct_ = value;
				// InstalledVersionText depends on the selected product, so it is announced
				// together with it.
				RaisePropertyChanged("InstalledVersionText", "SelectedProduct");
			}
		}
		
		public Guid SelectedInstallationSet { get; set; }
		public Collection<InstallationSet> InstallationSets => installClientCore_.InstallationSets;
		public IEnumerable<KeyValuePair<string, string>> Products =>
			InstallationSets.Select(x => new KeyValuePair<string, string>(x.Product, x.ProductWithDesc)).Distinct();

		public Version InstalledVersion
		{
			get
			{
				return installClientCore_.GetInstalledVersion(SelectedProduct);
			}
		}

		public string InstalledVersionText
		{
			get
			{
				// A zero version from the core means the product is not installed.
				if (!InstalledVersion.Equals(new Version(0, 0, 0, 0)))
					return InstalledVersion.ToString();
				return "Not yet installed.";
			}
		}

		public ICommand InstallCommand 
		{ 
			get { return doInstallCommand_ ?? (doInstallCommand_ = new DelegateCommand(DoInstall_, CanInstallOrDownload_)); }
		}
		public ICommand DownloadCommand 
		{ 
			get { return doDownloadCommand_ ?? (doDownloadCommand_ = new DelegateCommand(DoDownload_, CanInstallOrDownload_)); }
		}
		
		private void DoInstall_()
		{
			var selectedSet = installClientCore_.GetInstallationSet(SelectedInstallationSet);
			// Installing a set older than the installed version needs confirmation; Cancel aborts.
			if (selectedSet.Version < InstalledVersion)
			{
				var result = MessageBox.Show("The selected installation set is older than the currently installed version.\nProceed?", 
					"Are you sure?", 
					MessageBoxButton.OKCancel);

				if (result == MessageBoxResult.Cancel)
					return;
			}

			StartDownload(true);
		}
		private void DoDownload_()
		{
			StartDownload(false);
		}
		private bool CanInstallOrDownload_()
		{
			return SelectedInstallationSet != Guid.Empty;
		}
		
		private void InstallationSetCollectionChanged_(bool b)
		{
			RaisePropertyChanged("InstallationSets", "Products");
			// With exactly one product, it is selected so the version list fills without user
			// action.
			if (Products.Count() == 1)
			{
				SelectedProduct = Products.First().Key;
			}
		}
	}
}
