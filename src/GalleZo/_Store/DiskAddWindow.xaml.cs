/*
 * Dialog for choosing one of three disk kinds. diskType is set only just before DialogResult
 * becomes true, so callers should read it only when ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using Syravan;
using norveRio;


namespace GalleZo._Store {

	public partial class DiskAddWindow : Window {
		public DiskType diskType;  // out


		public DiskAddWindow() {
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e) {
			// Cancel gets focus, so pressing Enter right away does not pick a type.
			cancelButton.Focus();
		}

		private void physicalButton_Click(object sender, RoutedEventArgs e) {
			diskType = DiskType.Physical;
			DialogResult = true;
		}

		private void logicalButton_Click(object sender, RoutedEventArgs e) {
			diskType = DiskType.Logical;
			DialogResult = true;
		}

		private void fileButton_Click(object sender, RoutedEventArgs e) {
			diskType = DiskType.File;
			DialogResult = true;
		}
	}

}
