/*
 * Dialog listing a server's drives for selection. On load it registers itself in WindowMap under
 * "DiskLogicalWindow" and sends a drive list request tagged with that same key. The list is filled
 * when setDrives is called, and the key is removed on close.
 */
using System.Windows;
using System.Windows.Controls;
using Syravan;
using norveRio;


namespace GalleZo._Store {

	public partial class DiskLogicalWindow : Window {
		public List<DriveLive> drives;  // out
		public Server server;


		public DiskLogicalWindow() {
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e) {
			WindowMap.set("DiskLogicalWindow", this);
			Wmsc.sendDriveListRequest(server.wmscId, "DiskLogicalWindow");
		}

		private void Window_Closed(object sender, EventArgs e) {
			WindowMap.remove("DiskLogicalWindow");
		}


		private void okButton_Click(object sender, RoutedEventArgs e) {
			if (listView.SelectedItem == null) {
				wMessageBox.show(this, "드라이브를 선택하세요", "드라이브 선택", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// All selected rows are returned, not only the first one checked above.
			drives = App.getSelectedItems<DriveLive>(listView);

			DialogResult = true;
		}


		public void setDrives(DriveLive[] drives) {
			// The assignment is posted to the window's dispatcher, so setDrives can be called from
			// a non-UI thread.
			Dispatcher.BeginInvoke(() => listView.ItemsSource = drives);
		}
	}

}
