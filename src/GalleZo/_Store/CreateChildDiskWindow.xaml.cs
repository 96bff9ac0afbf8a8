/*
 * Dialog that proposes a file name for a child of parentDisk, lets the user edit it, and on OK
 * returns diskFileName with the parent's extension. The proposal avoids clashing with file-type
 * disks already in the store's recovery list.
 */
using System.IO;
using System.Windows;
using Syravan;
using norveRio;


namespace GalleZo._Store {

	public partial class CreateChildDiskWindow : Window {
		public string diskFileName;
		public required Disk parentDisk;
		public required Store store;


		public CreateChildDiskWindow() {
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e) {
			try {
				var childNumber = 1;
				// For a parent "base.vhd", the candidates are "base-C", then "base-C2", "base-C3",
				// and so on. The loop stops at the first one that no file disk's extensionless
				// name equals. If recovery or disks is null, Find is not reached and "base-C" is
				// taken.
				while (true) {
					var suffix = "-C" + (childNumber == 1 ? "" : childNumber.ToString());
					diskFileName = Path.GetFileNameWithoutExtension(parentDisk.filePath) + suffix;
					if (store.recovery?.disks?.Find(j => j.type == DiskType.File && Path.GetFileNameWithoutExtension(j.filePath ?? "").Equals(diskFileName)) == null) break;
					else childNumber++;
				}
			} catch {
				// On any exception there is no suggestion, and the text box is shown empty.
				diskFileName = null;
			}

			diskFileNameTextBox.Text = diskFileName;
			diskFileNameTextBox.SelectAll();
			diskFileNameTextBox.Focus();
		}

		private void okButton_Click(object sender, RoutedEventArgs e) {
			diskFileName = diskFileNameTextBox.Text.Trim();
			// Blank input is ignored silently and the dialog stays open.
			if (diskFileName.Length == 0) return;

			if (diskFileName.Any(i => i is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*')) {
				wMessageBox.show(this, "파일 이름으로 사용할 수 없는 기호가 포함되어 있습니다.", "파일 이름 확인", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Only the base name is edited, so "base-C2" becomes "base-C2.vhd" here.
			diskFileName += Path.GetExtension(parentDisk.filePath);

			DialogResult = true;
		}
	}

}
