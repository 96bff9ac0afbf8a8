/*
 * Dialog listing a server's physical disks for selection. On load it registers itself in WindowMap
 * under "DiskPhysicalWindow" and sends a disk list request tagged with that key. The list appears
 * when setDisks is called, and the entry is removed on close.
 */
using System.Windows;
using System.Windows.Controls;
using Syravan;
using norveRio;


namespace GalleZo._Store {

	public partial class DiskPhysicalWindow : Window {
		public List<DiskLive> diskLives;  // out
		public Server server;


		public DiskPhysicalWindow() {
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e) {
			WindowMap.set("DiskPhysicalWindow", this);
			Wmsc.sendDiskListRequest(server.wmscId, "DiskPhysicalWindow");
		}

		private void Window_Closed(object sender, EventArgs e) {
			WindowMap.remove("DiskPhysicalWindow");
		}


		private void okButton_Click(object sender, RoutedEventArgs e) {
			if (listView.SelectedItem == null) {
				wMessageBox.show(this, "디스크를 선택하세요", "디스크 선택", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// All selected rows are returned, and the earlier check only ensures there is at least
			// one.
			diskLives = App.getSelectedItems<DiskLive>(listView);

			DialogResult = true;
		}


		public void setDisks(DiskLive[] diskLives) {
			// The assignment is posted through BeginInvoke, so callers on other threads do not
			// touch the ListView directly.
			Dispatcher.BeginInvoke(() => listView.ItemsSource = diskLives);
		}
	}

}
