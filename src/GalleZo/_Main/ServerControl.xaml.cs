using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalleZo._Patch;
using GalleZo._Store;

namespace GalleZo._Main {
    /// <summary>
    /// The server tab: every server of the manager's stores, the twin of StoreControl.
    /// </summary>
    public partial class ServerControl : UserControl {
        public norveRio.wListViewColumnSorter listViewColumnSorter;
        /// <summary>
        /// Bumped on every keystroke. Only the handler holding the latest value updates the list.
        /// </summary>
        private int searchTextBoxIndex = 0;

        public ServerControl() {
            InitializeComponent();
            // The sort runs by store, then name, then group. Online comes last and descending, so
            // online servers sort before offline ones.
            this.listViewColumnSorter = new norveRio.wListViewColumnSorter(listView, ListSortDirection.Ascending, new norveRio.wListViewColumnSorter.Sort[] {
                new norveRio.wListViewColumnSorter.Sort("storeName", ListSortDirection.Ascending),
                new norveRio.wListViewColumnSorter.Sort("name", ListSortDirection.Ascending),
                new norveRio.wListViewColumnSorter.Sort("groupId", ListSortDirection.Ascending),
                new norveRio.wListViewColumnSorter.Sort("live.isOnline", ListSortDirection.Descending)
            });
        }

        /// <summary>
        /// Silent when called with both arguments null, like StoreControl's.
        /// </summary>
        public async void refreshButton_Click(object sender, RoutedEventArgs e) {
            this.IsEnabled = false;
            norveRio.wHttpClientContext context = new norveRio.wHttpClientContext {
                requestTimeout = 10000
            };
            context.addRequestHeader("__auth", App.auth);
            await norveRio.wHttpClient.request("https", App.domainSet, "/Manager/ServerGetList", App.httpSuccessStatus, context);
            this.IsEnabled = true;

            try {
                // A response that fails to decrypt or parse ends in the catch and reaches the
                // failure message, even with status OK.
                if (context.responseStatusCode is HttpStatusCode.OK && norveRio.wJson.deserialize<List<Syravan.Server>>(out var list, App.encDec.decryptDecompress(context.responseContentBytes))) {
                    var map = new Dictionary<string, Syravan.Server>();
                    foreach (var server in list) {
                        // A store not in the store list yet gets a stand-in with its id, so the
                        // server already has a WmscId; Server.refresh links the listed one later.
                        server.store = Syravan.Store.getById(server._storeId?.ToUpperInvariant()) ?? new Syravan.Store { _id = server._storeId?.ToUpperInvariant() };
                        // Servers with the same wmscId collapse into one entry, and the last one
                        // wins.
                        map[server.wmscId.ToString()] = server;
                    }

                    Syravan.Server.setMap(map);
                    // Tag keeps the full list and ItemsSource only the filtered one, so every
                    // search starts again from Tag.
                    listView.Tag = map.Values.ToList();
                    // Hidden keeps the text's layout space while it is not shown.
                    this.messageTextBlock.Visibility = map.Count is 0 ? Visibility.Visible : Visibility.Hidden;
                    this.updateListView();
                    return;
                }
            }
            catch { }

            // Callers that pass both arguments as null refresh silently.
            if (sender != null || e != null) {
                norveRio.wMessageBox.show(this, $"서버 목록을 가져오는 데 실패하였습니다. ({context.responseStatusCode})", "서버 목록 가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            // Only the last change within 300 ms updates the list.
            var index = ++searchTextBoxIndex;
            await Task.Delay(300);
            if (index == searchTextBoxIndex) {
                this.updateListView();
            }
        }

        public void updateListView() {
            var list = listView.Tag as List<Syravan.Server>;
            if (list != null) {
                // Every keyword must match at least one field.
                var keywords = searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToList();
                if (keywords.Count > 0) {
                    list = list.Where(i => keywords.All(k => i.storeName?.ToLowerInvariant().Contains(k) == true || i.name?.ToLowerInvariant().Contains(k) == true || i.groupId.ToString().Contains(k) || i.bindIpSetStr.Contains(k))).ToList();
                }
            }
            // A null Tag clears the list and the count shows "0 / 0".
            listView.ItemsSource = list;
            updateOnlineCount();
        }

        /// <summary>
        /// Online / total of the listed servers; the ControllerThread calls it every second.
        /// </summary>
        public void updateOnlineCount() {
            var list = listView.ItemsSource as List<Syravan.Server>;
            // The counts cover the filtered list, not every server.
            onlineCountTextBlock.Text = $"{list?.Count(i => i.live.isOnline) ?? 0} / {list?.Count ?? 0}";
        }

        private void listViewContextMenu_Opened(object sender, RoutedEventArgs e) {
            int i = 0;
            ContextMenu listViewContextMenu = (ContextMenu)sender;
            // Items are taken by position, separators included, in the XAML order.
            MenuItem listViewContextMenuRegister = (MenuItem)listViewContextMenu.Items[i++];
            MenuItem listViewContextMenuEdit = (MenuItem)listViewContextMenu.Items[i++];
            // Skips the separator.
            i++;
            MenuItem listViewContextMenuPatch = (MenuItem)listViewContextMenu.Items[i++];
            MenuItem listViewContextMenuProcessList = (MenuItem)listViewContextMenu.Items[i++];
            MenuItem listViewContextMenuDiskVolume = (MenuItem)listViewContextMenu.Items[i++];
            MenuItem listViewContextMenuLog = (MenuItem)listViewContextMenu.Items[i++];
            MenuItem listViewContextMenuCommand = (MenuItem)listViewContextMenu.Items[i++];

            var servers = App.getSelectedItems<Syravan.Server>(listView);
            bool isOneOnline = servers.Count == 1 && servers[0].live.isOnline;

            // A new server goes into the selected server's store, or with no server selected into the store selected in the store tab.
            listViewContextMenuRegister.IsEnabled = servers.Count == 1 || (servers.Count == 0 && MainWindow.mainWindow.storeControl.listView.SelectedItems.Count == 1);
            listViewContextMenuRegister.Visibility = App.managerTypeVisibility;
            listViewContextMenuEdit.IsEnabled = servers.Count == 1;
            listViewContextMenuEdit.Visibility = App.managerTypeVisibility;
            listViewContextMenuPatch.IsEnabled = servers.Count > 0;
            listViewContextMenuProcessList.IsEnabled = isOneOnline;
            listViewContextMenuDiskVolume.IsEnabled = isOneOnline;
            listViewContextMenuLog.IsEnabled = isOneOnline;
            // CommandWindow takes one store.
            listViewContextMenuCommand.IsEnabled = servers.Any(j => j.live.isOnline) && servers.Select(j => j.store?._id).Distinct().Count() == 1;
        }

        private void listViewContextMenuRegister_Click(object sender, RoutedEventArgs e) {
            // The selected server's store comes first. With no server selected, the store selected
            // in the store tab is used.
            var store = listView.SelectedItem is Syravan.Server server ? server.store : MainWindow.mainWindow.storeControl.listView.SelectedItem as Syravan.Store;
            if (store == null) {
                return;
            }
            var window = new ServerWindow {
                Owner = Window.GetWindow(this),
                _storeId = store._id,
                type = ServerWindow.Type.Add
            };
            if (window.ShowDialog() == true) {
                // Passing sender and e makes a failed refresh show its message.
                refreshButton_Click(sender, e);
            }
        }

        private void listViewContextMenuEdit_Click(object sender, RoutedEventArgs e) {
            if (listView.SelectedItems.Count != 1 || listView.SelectedItem is not Syravan.Server server) {
                return;
            }
            var window = new ServerWindow {
                Owner = Window.GetWindow(this),
                server = server,
                _storeId = server.store?._id,
                type = ServerWindow.Type.Edit
            };
            if (window.ShowDialog() == true) {
                refreshButton_Click(sender, e);
            }
        }

        private void listViewContextMenuPatch_Click(object sender, RoutedEventArgs e) {
            var servers = App.getSelectedItems<Syravan.Server>(listView);
            if (servers.Count == 0) {
                return;
            }
            // The key lists wmscIds in the order getSelectedItems returns them. When
            // WindowMap.show finds no window under it, a new one is registered.
            var windowName = "PatchWindow " + string.Join(" ", servers.Select(i => i.wmscId));
            if (!WindowMap.show(windowName)) {
                WindowMap.set(windowName, new PatchWindow { servers = servers, windowName = windowName });
            }
        }

        private void listViewContextMenuProcessList_Click(object sender, RoutedEventArgs e) {
            if (listView.SelectedItem is not Syravan.Server server) {
                return;
            }
            var windowName = $"ProcessListWindow {server.wmscId}";
            if (!WindowMap.show(windowName)) {
                // Only Admin may terminate processes.
                WindowMap.set(windowName, new ProcessListWindow { name = server.name, wmscId = server.wmscId, canTerminate = App.managerType == Syravan.ManagerType.Admin });
            }
        }

        private void listViewContextMenuDiskVolume_Click(object sender, RoutedEventArgs e) {
            if (listView.SelectedItem is not Syravan.Server server) {
                return;
            }
            var windowName = $"DiskVolumeListWindow {server.wmscId}";
            if (!WindowMap.show(windowName)) {
                WindowMap.set(windowName, new DiskVolumeListWindow { server = server, _storeId = server.store?._id, wmscId = server.wmscId, windowName = windowName, canClear = App.managerType == Syravan.ManagerType.Admin });
            }
        }

        private void listViewContextMenuLog_Click(object sender, RoutedEventArgs e) {
            if (listView.SelectedItem is not Syravan.Server server) {
                return;
            }
            var windowName = $"LogWindow {server.wmscId}";
            if (!WindowMap.show(windowName)) {
                WindowMap.set(windowName, new LogWindow { name = server.name, wmscId = server.wmscId, address = (uint)server.externalIp });
            }
        }

        private void listViewContextMenuCommand_Click(object sender, RoutedEventArgs e) {
            // Only online servers go to the command window. The store comes from the first one,
            // which the menu limits to a single store.
            var servers = App.getSelectedItems<Syravan.Server>(listView).Where(i => i.live.isOnline).ToList();
            if (servers.Count == 0 || servers[0].store is not { } store) {
                return;
            }
            new CommandWindow { Owner = Window.GetWindow(this), servers = servers, store = store }.ShowDialog();
        }

        private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Only Admin opens the editor by double click.
            if (App.managerType != Syravan.ManagerType.Admin) {
                return;
            }

            this.listViewContextMenuEdit_Click(sender, e);
        }
    }
}
