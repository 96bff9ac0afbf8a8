/*
 * Hosts the main tabs and a tray icon, refreshing the server, store and manager tabs on load and
 * every 10 minutes. Closing the window only hides it unless isClosePosted is set by the tray exit
 * item, the idle check, or window message 25095. A real close disposes the icon, stops
 * ControllerThread and the timer, and shuts the application down.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace GalleZo._Main {
	public partial class MainWindow: Window {
		/// <summary>
		/// Set in the constructor so other code can reach the current window.
		/// </summary>
		public static MainWindow mainWindow;

		private System.Windows.Threading.DispatcherTimer dispatcherTimer;

		/// <summary>
		/// Distinguishes a real exit from the user closing the window, which only hides it.
		/// </summary>
		private bool isClosePosted;
		/// <summary>
		/// Timer milliseconds at the last tab change, used for the idle check.
		/// </summary>
		private int lastActionTime;

		norveRio.wNotifyIcon notifyIcon;

		public MainWindow() {
			mainWindow = this;
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			Title = App.id + " - " + Title;

			updateLastActionTime();
			refreshTabs();

			dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
			dispatcherTimer.Interval = TimeSpan.FromMinutes(10);
			dispatcherTimer.Tick += new EventHandler((_1, _2) => {
				// 3600000 ms is one hour; since the check runs every 10 minutes, an idle window
				// closes 60 to 70 minutes after the last action.
				if (norveRio.wCommon.getTimerMs() - lastActionTime >= 3600000) {
					isClosePosted = true;
					Close();
				}
				refreshTabs();
			});
			dispatcherTimer.Start();

			// The hook lets other processes send the custom close and show messages.
			System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle).AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));

			notifyIcon = new norveRio.wNotifyIcon(this, norveRio.wCommon.resourceAbsolutePath + "icon.ico", "GalleZo", new[] {
				new norveRio.wNotifyIcon.Menu {
					iconResourceAbsolutePath = norveRio.wCommon.resourceAbsolutePath + "icon.ico",
					title = "GalleZo"
				},
				new norveRio.wNotifyIcon.Menu {
					isSeparator = true
				},
				new norveRio.wNotifyIcon.Menu {
					title = "종료(&Q)",
					eventHandler = new EventHandler((_1, _2) => {
						isClosePosted = true;
						Close();
					})
				}
			});

			ControllerThread.start();
		}

		private void Window_Closing(object sender, CancelEventArgs e) {
			// Cancelling keeps the process and tray icon alive.
			if (!isClosePosted) {
				Hide();
				e.Cancel = true;
				return;
			}

			notifyIcon?.Dispose();
		}

		private void Window_Closed(object sender, EventArgs e) {
			// Reached only when Closing was not cancelled.
			ControllerThread.stop();

			dispatcherTimer?.Stop();

			Application.Current.Shutdown();
		}

		private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool isHandled) {
			switch (unchecked((uint)msg)) {
				case 25095:
					isClosePosted = true;
					Close();

					isHandled = true;
					break;
				case 25096:
					Show();
					Activate();
					break;
			}
			return IntPtr.Zero;
		}

		private void refreshTabs() {
			serverControl.refreshButton_Click(null, null);
			storeControl.refreshButton_Click(null, null);
			managerControl.refreshButton_Click(null, null);
		}

		private void tabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
			updateLastActionTime();
			if (tabControl.SelectedItem == logControlTabItem) {
				// The true flag means the date list loads only the first time the tab is shown.
				logControl.refreshDate(true);
			} else if (tabControl.SelectedItem == updateHistoryTabItem) {
				// The page is loaded once; later visits keep the current page.
				if (updateHistoryWebView2.Source != null) {
					return;
				}
				updateHistoryWebView2.Source = new Uri("https://" + App.domainSet.lastDomain + "/Home/History");
			}
		}

		public void updateLastActionTime() => lastActionTime = norveRio.wCommon.getTimerMs();
	}
}
