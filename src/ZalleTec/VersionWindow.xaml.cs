/*
 * Code-behind for the version view, whose data context is a VersionViewModel. It filters the
 * version list to the selected product and opens the download button's context menu to its right.
 * When the product changes, it refreshes the version combo box and selects its first entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MsiGen.Core;

namespace ZalleTec
{
	///<summary>
	///Interaction logic for VersionWindow.xaml
	///</summary>
	public partial class VersionWindow : UserControl
	{
		public VersionWindow()
		{
			InitializeComponent();
		}

		public void InstallationSetsFilter(object sender, FilterEventArgs e)
		{
			// Only installation sets whose product matches the view model's selected product are
			// accepted.
			if (e.Item is InstallationSet set && set.Product == (DataContext as VersionViewModel).SelectedProduct)
			{
				e.Accepted = true;
				return;
			}
			e.Accepted = false;
		}
		
		private void OnShowDownloadContext_(object sender, RoutedEventArgs e)
		{
			if (sender is Button b && b.ContextMenu != null)
			{
				b.ContextMenu.PlacementTarget = b;
				b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
				ContextMenuService.SetPlacement(b, System.Windows.Controls.Primitives.PlacementMode.Right);
				b.ContextMenu.IsOpen = true;
			}
		}

		private void OnProductSelectionChanged_(object sender, SelectionChangedEventArgs e)
		{
			// Refreshing re-runs the filter for the new product before the first remaining entry
			// is selected.
			CollectionViewSource.GetDefaultView(versionComboBox.ItemsSource).Refresh();
			versionComboBox.SelectedIndex = 0;
		}
	}
}
