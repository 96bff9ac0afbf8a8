/*
 * Dialog that sends a reboot request for the given clients, with one type code per button. A 200
 * ms timer re-evaluates whether the temporary-reboot button may be used, so the button follows
 * live client state while the dialog is open. reboot refuses when no server is online and
 * otherwise closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Syravan;
using norveRio;


namespace GalleZo._Store {
	public partial class ClientRecoveryRebootWindow : Window {
		public required List<Client> clients;
		public DispatcherTimer dispatcherTimer;
		public required Store store;

		public ClientRecoveryRebootWindow() {
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e) {
			rebootButton.Focus();
			buttonEnableDisable();

			// The timer is created only on load, so Window_Closed uses ?. in case the window
			// closes before that.
			dispatcherTimer = new DispatcherTimer();
			dispatcherTimer.Interval = TimeSpan.FromMilliseconds(200);
			dispatcherTimer.Tick += (_1, _2) => buttonEnableDisable();
			dispatcherTimer.Start();
		}

		private void Window_Closed(object sender, EventArgs e) {
			dispatcherTimer?.Stop();
		}


		private void rebootButton_Click(object sender, RoutedEventArgs e) {
			reboot(0);
		}

		private void rebootTemporaryButton_Click(object sender, RoutedEventArgs e) {
			reboot(3);
		}

		private void ssdRebootButton_Click(object sender, RoutedEventArgs e) {
			reboot(1);
		}

		private void forceRebootButton_Click(object sender, RoutedEventArgs e) {
			reboot(2);
		}

		private void reboot(byte type) {
			if (!store.servers.Any(i => i.live.isOnline)) {
				wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			Wmsc.sendRecoveryServerRebootRequest(store._id, clients.Select(i => i._id).ToList(), type);
			DialogResult = true;
		}


		private void buttonEnableDisable() {
			// Because && binds tighter than ||, any client disables the button if
			// hasRamWritebackSetting is false, or if it is not marked permanent and its live
			// writeback RAM size is not 0. A null live makes that comparison true. An empty client
			// list leaves the button enabled.
			rebootTemporaryButton.IsEnabled = !clients.Any(i => i.recovery?.hasRamWritebackSetting == false || i.recovery?.isPermanent != true && i.live?.recovery.writebackRamSize != 0u);
		}
	}

}
