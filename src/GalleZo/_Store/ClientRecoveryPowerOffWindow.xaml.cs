/*
 * Dialog that sends a power-off request for the given clients of a store. Both buttons call
 * powerOff with a different type code, and that code is passed through unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using Syravan;
using norveRio;


namespace GalleZo._Store {
	public partial class ClientRecoveryPowerOffWindow : Window {
		public required List<Client> clients;
		public required Store store;

		public ClientRecoveryPowerOffWindow() {
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e) {
			powerOffButton.Focus();
		}

		private void powerOffButton_Click(object sender, RoutedEventArgs e) {
			powerOff(0);
		}

		private void forcePowerOffButton_Click(object sender, RoutedEventArgs e) {
			powerOff(1);
		}

		private void powerOff(byte type) {
			// The request is never sent while none of the store's servers reports online. The
			// dialog then stays open, so the user can retry or cancel.
			if (!store.servers.Any(i => i.live.isOnline)) {
				wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			Wmsc.sendRecoveryServerPowerOffRequest(store._id, clients.Select(i => i._id).ToList(), type);
			DialogResult = true;
		}
	}

}
