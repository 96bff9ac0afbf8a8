/*
 * Shows the disks and volumes of one wmscId and polls them once a second. requestList sends disk
 * and drive list requests tagged with windowName, and setDisks and setDrives take the replies and
 * queue them onto the UI thread. The context menus wipe selected disks or format selected volumes
 * after a Yes/No warning. Closing stops the timer and removes windowName from WindowMap.
 */
using Syravan;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalleZo._Store {
    public partial class DiskVolumeListWindow : Window {

        /// <summary>
        /// Set by the creator of the window. Together with a selection and an Admin manager type,
        /// it enables the clean and format menu items.
        /// </summary>
        public bool canClear;

        DispatcherTimer? dispatcherTimer;

        public Syravan.Server? server;

        public string? _storeId;

        public required string windowName;

        public required WmscId wmscId;


        public DiskVolumeListWindow() {

            InitializeComponent();

        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {

            // Called once directly so the lists fill at load instead of after the first one-second
            // tick. Its EventHandler-shaped signature also lets it serve as the Tick handler.
            requestList(null, null);

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(1000);
            dispatcherTimer.Tick += requestList;
            dispatcherTimer.Start();

        }

        private void Window_Closed(object sender, EventArgs e) {
            dispatcherTimer?.Stop();
            WindowMap.remove(windowName);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            switch (e.Key) {

                case Key.Escape:  // ESC
                    e.Handled = true;
                    Close();
                    return;

            }
        }


        private void requestList(object? sender, EventArgs? e) {
            Wmsc.sendDiskListRequest(wmscId, windowName);
            Wmsc.sendDriveListRequest(wmscId, windowName);
        }

        private void diskListViewContextMenu_Opened(object sender, RoutedEventArgs e) {

            var menu = (MenuItem)(sender as ContextMenu)!.Items[0];
            // Only item 0 of the menu is toggled, and the cast fails if that item is not a
            // MenuItem.
            menu.IsEnabled = canClear && diskListView.SelectedItem != null && App.managerType == Syravan.ManagerType.Admin;

        }

        private void volumeListViewContextMenu_Opened(object sender, RoutedEventArgs e) {

            var menu = (MenuItem)(sender as ContextMenu)!.Items[0];
            menu.IsEnabled = canClear && volumeListView.SelectedItem != null && App.managerType == Syravan.ManagerType.Admin;

        }

        private void diskListViewContextMenuInit_Click(object sender, RoutedEventArgs e) {

            var disks = App.getSelectedItems<DiskLive>(diskListView);
            if (disks.Count == 0) return;

            // The dialog defaults to No, and the requests go out only on an explicit Yes. The
            // message lists each disk through its ToString.
            if (norveRio.wMessageBox.show(this, $"다음 디스크를 초기화합니다. 디스크의 모든 데이터가 지워집니다.\r\n\r\n{string.Join("\r\n", disks)}\r\n\r\n계속하시겠습니까?", "디스크 초기화 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            foreach (var disk in disks) Wmsc.sendDiskCleanRequest(wmscId, disk.index);

        }

        private void volumeListViewContextMenuInit_Click(object sender, RoutedEventArgs e) {

            var drives = App.getSelectedItems<Syravan.DriveLive>(volumeListView);
            if (drives.Count == 0) return;

            if (norveRio.wMessageBox.show(this, $"다음 볼륨을 포맷합니다. 볼륨의 모든 데이터가 지워집니다.\r\n\r\n{string.Join("\r\n", drives)}\r\n\r\n계속하시겠습니까?", "볼륨 초기화 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            foreach (var drive in drives) Wmsc.sendDriveFormatRequest(wmscId, drive.drive);

        }


        public void setDisks(DiskLive[] diskLives) {

            // BeginInvoke lets callers on any thread hand over the array. The old selection index
            // is restored only when the item count is unchanged. For example, 5 items with index 2
            // selected followed by 5 new items keeps index 2, but a reply with 6 items does not
            // restore it.
            Dispatcher.BeginInvoke(() => {

                int itemsCount = diskListView.Items.Count;
                int itemIndex = diskListView.SelectedIndex;

                diskListView.ItemsSource = diskLives;

                if (diskListView.Items.Count == itemsCount) diskListView.SelectedIndex = itemIndex;

            });

        }

        public void setDrives(Syravan.DriveLive[] driveLives) {

            Dispatcher.BeginInvoke(() => {

                int itemsCount = volumeListView.Items.Count;
                int itemIndex = volumeListView.SelectedIndex;

                volumeListView.ItemsSource = driveLives;

                if (volumeListView.Items.Count == itemsCount) volumeListView.SelectedIndex = itemIndex;

            });

        }

    }

}
