using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalleZo._Client;
using GalleZo._Main;
using norveRio;
using Syravan;

namespace GalleZo._Store
{
    /// <summary>
    /// The store's client list for image recovery, the twin of ClientStreamCloudControl. Its menu
    /// handlers serve both lists: the stream-cloud list forwards its menu clicks here, and each
    /// handler acts on the selection of the list the click came from.
    /// </summary>
    public partial class ClientRecoveryControl : UserControl
    {
        public ClientControl clientControl;
        public wListViewColumnResizer listViewColumnResizer;

        /// <summary>
        /// Widths from the XAML, captured once so a hidden column can be restored to its design
        /// width.
        /// </summary>
        private List<double> columnWidths = new();

        /// <summary>
        /// Run by RDP Service On: allows remote desktop connections and starts the service.
        /// </summary>
        private const string rdpServiceOnCommand = "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\" /v fDenyTSConnections /t REG_DWORD /d 0 /f & net start TermService";

        public ClientRecoveryControl()
        {
            InitializeComponent();

            var columns = ((GridView)listView.View).Columns;
            foreach (GridViewColumn i in columns)
            {
                // This must run before updateColumns, or a column hidden at startup would be
                // recorded as width 0 and could never be restored.
                columnWidths.Add(i.Width);
            }

            new wListViewColumnSorter(listView, ListSortDirection.Ascending, new wListViewColumnSorter.Sort[]{
                new wListViewColumnSorter.Sort("number", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("groupName", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("nameOrNumber", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("live0.isOnline", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("iconInt", ListSortDirection.Descending)
            });

            // The last column fills the rest of the list only while it is shown.
            var lastColumn = columns[columns.Count - 1];
            listViewColumnResizer = new wListViewColumnResizer(listView, double.NaN, i => i == lastColumn && i.Width > 0);

            // This needs listViewColumnResizer, so it must come after the resizer is built.
            updateColumns();

            listView.Focus();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is not Store store)
            {
                return;
            }

            // Tag keeps the full, unfiltered list, and every filter pass starts again from it.
            listView.Tag = store.clients;

            updateListView();
        }

        /// <summary>
        /// Hides or shows the 14 columns from the settings, in ColumnWindow's order; a set flag
        /// gives width 0.
        /// </summary>
        public void updateColumns()
        {
            var flags = new[]
            {
                App.setting.client_column_isOnline,
                App.setting.client_column_number,
                App.setting.client_column_groupName,
                App.setting.client_column_nameOrNumber,
                App.setting.client_column_ip_mac,
                App.setting.client_column_pxe_ssd,
                App.setting.client_column_diskBytes,
                App.setting.client_column_drives,
                App.setting.client_column_firstFileDiskName_writebackSize,
                App.setting.client_column_primaryServerNames_currentServerNames,
                App.setting.client_column_os_version_elapsed,
                App.setting.client_column_baseboard_cpu_memory,
                App.setting.client_column_gpu_monitor,
                App.setting.client_column_nic,
            };
            var columns = ((GridView)listView.View).Columns;
            for (int i = 0; i < flags.Length; i++)
            {
                // Flag i drives column i, so this array must list the settings in the same order
                // as the first 14 XAML columns. A set flag hides its column with width 0; a clear
                // flag restores the width captured in the constructor.
                columns[i].Width = flags[i] ? 0 : columnWidths[i];
            }

            // Called directly after the widths change, so the last column takes up the space that
            // is now free.
            listViewColumnResizer.resize(null, null);
        }

        /// <summary>
        /// The filters of ClientControl, with the first-disk and current-server filters that only
        /// this list uses. The status reply names no current server, so the current-server filter
        /// keeps the clients that have the chosen server among their primary servers.
        /// </summary>
        public void updateListView()
        {
            // Tag is null until a Store becomes the DataContext, and then the list is cleared.
            var list = listView.Tag as List<Client>;
            if (list == null)
            {
                listView.ItemsSource = null;
                return;
            }

            // clientControl is read without a null check, so it must be assigned before the first
            // filter pass. With text "a  b" the keywords are ["a","b"]. Every keyword must match
            // at least one field.
            var keywords = clientControl.searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToList();
            // The first entry and no selection (index -1) both mean this filter is off.
            var groupName = clientControl.groupNameFilterComboBox.SelectedIndex <= 0 ? null : clientControl.groupNameFilterComboBox.SelectedItem as string;
            var firstDiskFileName = clientControl.firstDiskFileNameFilterComboBox.SelectedIndex <= 0 ? null : clientControl.firstDiskFileNameFilterComboBox.SelectedItem as string;
            var currentServerName = clientControl.currentServerNameFilterComboBox.SelectedIndex <= 0 ? null : clientControl.currentServerNameFilterComboBox.SelectedItem as string;
            var baseboard = clientControl.baseboardFilterComboBox.SelectedIndex <= 0 ? null : clientControl.baseboardFilterComboBox.SelectedItem as string;
            // Only the first space-separated word of the entry is matched, as a substring of a
            // device id. With the entry "X Y", the id must contain "X".
            var gpuId = clientControl.gpuFilterComboBox.SelectedIndex <= 0 ? null : (clientControl.gpuFilterComboBox.SelectedItem as string)?.Split(' ').FirstOrDefault();
            var nicId = clientControl.nicFilterComboBox.SelectedIndex <= 0 ? null : (clientControl.nicFilterComboBox.SelectedItem as string)?.Split(' ').FirstOrDefault();

            // With no filter set, ItemsSource gets the store's list itself and not a copy.
            if (keywords.Count > 0 || groupName != null || firstDiskFileName != null || currentServerName != null || !string.IsNullOrEmpty(baseboard) || !string.IsNullOrEmpty(gpuId) || !string.IsNullOrEmpty(nicId))
            {
                // Besides the stream-cloud list's fields, the address and the MAC are searched.
                list = list.Where(i =>
                    (keywords.Count == 0 || keywords.All(k => i.number.ToString().Contains(k) || (i.groupNameLower?.Contains(k) ?? false) || i.nameOrNumberLower.Contains(k) ||
                        (i.live0?.versionStr?.Contains(k) ?? false) || (i.recovery?.addressIpStr.Contains(k) ?? false) || (i.recovery?.macStrLower.Contains(k) ?? false))) &&
                    (groupName == null || i.groupName == groupName) &&
                    (firstDiskFileName == null || i.firstDiskFileName == firstDiskFileName) &&
                    (currentServerName == null || i.live0?.recovery.currentServerName == currentServerName) &&
                    (string.IsNullOrEmpty(baseboard) || i.live0?.baseboard == baseboard) &&
                    (string.IsNullOrEmpty(gpuId) || (i.live0?.gpus?.Any(j => j.instanceId?.Contains(gpuId) ?? false) ?? false)) &&
                    (string.IsNullOrEmpty(nicId) || (i.live0?.nics?.Any(j => j.hardwareId?.Contains(nicId) ?? false) ?? false))).ToList();
            }

            listView.ItemsSource = list;
        }

        private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes count as user activity.
            MainWindow.mainWindow.updateLastActionTime();
        }

        private void listViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            int i = 0;
            var contextMenu = (ContextMenu)sender;
            // Items are fetched by position, in the XAML order.
            var listViewContextMenuAdd = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuEdit = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuDelete = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuClone = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuEnableDisable = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuUpdateSep = (Separator)contextMenu.Items[i++];
            var listViewContextMenuOn = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuOff = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuReboot = (MenuItem)contextMenu.Items[i++];
            // This skips a separator. The casts throw if the XAML order and these indexes drift
            // apart.
            i++;
            var listViewContextMenuUpdate = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuRestart = (MenuItem)contextMenu.Items[i++];
            i++;
            var listViewContextMenuDiskVolume = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuProcessList = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuMonitorOff = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuLockScreen = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuResetMaxTemperatures = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuRemoteDebug = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuRdpService = (MenuItem)contextMenu.Items[i++];
            i++;
            var listViewContextMenuCommand = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuPing = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuLog = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuRdpRemote1 = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuRdpRemote2 = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuVncRemote1 = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuVncRemote2 = (MenuItem)contextMenu.Items[i++];

            var selectedItems = App.getSelectedItems<Client>(listView);
            bool isAnyOnline = selectedItems.Any(j => j.live0?.isOnline == true);
            // This is true only for a selection of exactly one client that is online. It gates the
            // items that open a window for a single client.
            bool isOneOnline = selectedItems.Count == 1 && selectedItems[0].live0?.isOnline == true;

            listViewContextMenuAdd.Visibility = App.managerTypeVisibility;
            listViewContextMenuEdit.IsEnabled = selectedItems.Count > 0;
            listViewContextMenuEdit.Visibility = App.managerTypeVisibility;
            listViewContextMenuDelete.IsEnabled = selectedItems.Count > 0;
            listViewContextMenuDelete.Visibility = App.managerTypeVisibility;
            listViewContextMenuClone.IsEnabled = selectedItems.Count > 0;
            listViewContextMenuClone.Visibility = App.managerTypeVisibility;
            listViewContextMenuEnableDisable.IsEnabled = selectedItems.Count > 0;
            listViewContextMenuEnableDisable.Visibility = App.managerTypeVisibility;
            listViewContextMenuUpdateSep.Visibility = App.managerTypeVisibility;

            // The recovery servers power the agent's PCs off and reboot them; Power On is for the
            // ones that are not online.
            listViewContextMenuOn.IsEnabled = selectedItems.Any(j => j.live0?.isOnline != true);
            listViewContextMenuOff.IsEnabled = isAnyOnline;
            listViewContextMenuReboot.IsEnabled = isAnyOnline;

            listViewContextMenuUpdate.IsEnabled = isAnyOnline;
            listViewContextMenuRestart.IsEnabled = isAnyOnline;
            // The handlers check for one client again, because they are also reached from the
            // stream-cloud list's menu.
            listViewContextMenuDiskVolume.IsEnabled = isOneOnline;
            listViewContextMenuProcessList.IsEnabled = isOneOnline;
            listViewContextMenuMonitorOff.IsEnabled = isAnyOnline;
            listViewContextMenuLockScreen.IsEnabled = isAnyOnline;
            // This needs no online client, and the handler sends to every selected client.
            listViewContextMenuResetMaxTemperatures.IsEnabled = selectedItems.Count > 0;
            listViewContextMenuRemoteDebug.IsEnabled = isOneOnline;
            listViewContextMenuRemoteDebug.Visibility = App.managerTypeVisibility;
            listViewContextMenuRdpService.IsEnabled = isOneOnline;
            listViewContextMenuRdpService.Visibility = App.managerTypeVisibility;

            listViewContextMenuCommand.IsEnabled = isAnyOnline;
            // Ping goes from this PC to the set address, so offline clients can be pinged as well.
            listViewContextMenuPing.IsEnabled = selectedItems.Count > 0;
            listViewContextMenuLog.IsEnabled = isOneOnline;
            // With live0 null the lifted comparison gives false, so a client with no status can't
            // be chosen.
            listViewContextMenuRdpRemote1.IsEnabled = selectedItems.Count == 1 && selectedItems[0].live0?.rdpPort > 0;
            listViewContextMenuRdpRemote2.IsEnabled = selectedItems.Count == 1 && selectedItems[0].live0?.rdpPort > 0;
            // One client that qualifies enables the item; the handler skips the other clients.
            listViewContextMenuVncRemote1.IsEnabled = selectedItems.Any(j => j.live0?.vncPort > 0 && !string.IsNullOrEmpty(j.live0?.vncPassword));
            listViewContextMenuVncRemote2.IsEnabled = selectedItems.Any(j => j.live0?.vncPort > 0 && !string.IsNullOrEmpty(j.live0?.vncPassword));

            MainWindow.mainWindow.updateLastActionTime();
        }

        /// <summary>
        /// The selection of the list the click came from: a menu item of either list's context
        /// menu, a row of either list (double-click), else this list.
        /// </summary>
        private List<Client> selectedClients(object sender)
        {
            // A click in the stream-cloud list's context menu resolves to that list through
            // PlacementTarget. Any other sender, including a ListView itself, gives null.
            var list = sender switch
            {
                MenuItem { Parent: ContextMenu { PlacementTarget: ListView i } } => i,
                ListViewItem i => ItemsControl.ItemsControlFromItemContainer(i) as ListView,
                _ => null,
            };
            // With null, the selection of this control's own list is used.
            return App.getSelectedItems<Client>(list ?? listView);
        }

        private void openClientWindow(List<Client>? clients, ClientWindow.Type type)
        {
            if (DataContext is not Store store)
            {
                return;
            }

            new ClientWindow { Owner = Window.GetWindow(this), clients = clients, store = store, type = type }.ShowDialog();
        }

        /// <summary>
        /// In a recovery store the servers first look for PCs on their network; the picked ones
        /// are registered together, and with none picked one new client is.
        /// </summary>
        public void listViewContextMenuAdd_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Store store)
            {
                return;
            }

            List<Client>? clients = null;
            if (store.featureTypeSet?.Contains(FeatureType.Recovery) == true)
            {
                var collectClientsWindow = new CollectClientsWindow { Owner = Window.GetWindow(this), store = store };
                // The key holds the store id, so each store gets its own collect window.
                WindowMap.set($"CollectClientsWindow {store._id}", collectClientsWindow, true, true);
                // Any result but OK drops the whole add. OK with nothing picked falls through to
                // an empty Add.
                if (collectClientsWindow.DialogResult != true)
                {
                    return;
                }
                if (collectClientsWindow.newClients.Count > 0)
                {
                    clients = collectClientsWindow.newClients;
                }
            }

            // clients stays null when the store is not a recovery store or when nothing was
            // picked.
            openClientWindow(clients, ClientWindow.Type.Add);
        }

        public void listViewContextMenuEdit_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count > 0)
            {
                openClientWindow(clients, ClientWindow.Type.Edit);
            }
        }

        public async void listViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count == 0 || DataContext is not Store store)
            {
                return;
            }
            if (wMessageBox.show(this, $"선택한 클라이언트 {clients.Count}개를 삭제하시겠습니까?", "클라이언트 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // A disabled store window refuses to close until the request is done.
            var window = Window.GetWindow(this);
            window.IsEnabled = false;
            var context = await Client.httpDeleteRequest(store._id, clients.Select(i => i._id).ToList(), App.domainSet, App.httpSuccessStatus, App.auth);
            window.IsEnabled = true;
            // Any status other than 200 counts as a failure and is shown with its code.
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"클라이언트 삭제를 실패하였습니다. ({context.responseStatusCode})", "클라이언트 삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void listViewContextMenuClone_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count > 0)
            {
                openClientWindow(clients, ClientWindow.Type.Clone);
            }
        }

        /// <summary>
        /// Flips each selected client's disabled flag and sends the clients as an edit; a failed
        /// request flips them back.
        /// </summary>
        public async void listViewContextMenuEnableDisable_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count == 0 || DataContext is not Store store)
            {
                return;
            }

            foreach (var client in clients)
            {
                // Each client is flipped on its own, so in a mixed selection the enabled clients
                // become disabled and the disabled ones become enabled. The flip is made in place,
                // so the rows show the new state before the reply arrives.
                client.isDisabled = !client.isDisabled;
            }
            var window = Window.GetWindow(this);
            window.IsEnabled = false;
            var context = await ClientWindow.httpRequest(store._id, clients, ClientWindow.Type.Edit);
            window.IsEnabled = true;
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                // Each client was flipped exactly once, so flipping again restores the state it
                // had before the click.
                foreach (var client in clients)
                {
                    client.isDisabled = !client.isDisabled;
                }
                wMessageBox.show(this, $"사용 / 사용 안 함 요청을 실패하였습니다. ({context.responseStatusCode})", "사용 / 사용 안 함 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void listViewContextMenuDiskVolume_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count != 1 || DataContext is not Store store)
            {
                return;
            }
            var client = clients[0];
            // The window is keyed by wmscId, so a second click shows the window already open
            // instead of opening another.
            var windowName = $"DiskVolumeListWindow {client.wmscId}";
            if (!WindowMap.show(windowName))
            {
                // Only Admin managers may clear.
                WindowMap.set(windowName, new DiskVolumeListWindow { _storeId = store._id, wmscId = client.wmscId, windowName = windowName, canClear = App.managerType == ManagerType.Admin });
            }
        }

        public void listViewContextMenuProcessList_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count != 1)
            {
                return;
            }
            var client = clients[0];
            var windowName = $"ProcessListWindow {client.wmscId}";
            if (!WindowMap.show(windowName))
            {
                // Only Admin managers may terminate processes.
                WindowMap.set(windowName, new ProcessListWindow { name = client.nameOrNumber, wmscId = client.wmscId, canTerminate = App.managerType == ManagerType.Admin });
            }
        }

        public void listViewContextMenuMonitorOff_Click(object sender, RoutedEventArgs e)
        {
            // Offline clients in a mixed selection are skipped.
            foreach (var client in selectedClients(sender).Where(i => i.live0?.isOnline == true))
            {
                Wmsc.sendMonitorControlRequest(client.wmscId);
            }
        }

        public void listViewContextMenuLockScreen_Click(object sender, RoutedEventArgs e)
        {
            foreach (var client in selectedClients(sender).Where(i => i.live0?.isOnline == true))
            {
                Wmsc.sendLockScreenRequest(client.wmscId);
            }
        }

        public void listViewContextMenuResetMaxTemperatures_Click(object sender, RoutedEventArgs e)
        {
            foreach (var client in selectedClients(sender))
            {
                Wmsc.sendResetMaxTemperatures(client.wmscId);
            }
        }

        public void listViewContextMenuRemoteDebug_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count != 1)
            {
                return;
            }
            new KernelDebugWindow { Owner = Window.GetWindow(this), client = clients[0] }.ShowDialog();
        }

        public void listViewContextMenuRdpServiceOn_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count == 1)
            {
                // A fixed command is sent to the single selected client only.
                Wmsc.sendCommandRunRequest(clients[0].wmscId, rdpServiceOnCommand);
            }
        }

        /// <summary>
        /// Wakes the selected clients that are not online through the store's servers.
        /// </summary>
        public void listViewContextMenuOn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Store store)
            {
                return;
            }
            // Only clients that are not online are kept, and clients with no recovery data or an
            // empty MAC are dropped. The request goes through the store id, because offline
            // clients have no agent connection.
            var macs = selectedClients(sender).Where(i => i.live0?.isOnline != true).Select(i => i.recovery?.macBytes).OfType<byte[]>().Where(i => i.Length > 0).ToList();
            if (macs.Count > 0)
            {
                // Nothing is sent when no MAC remains.
                Wmsc.sendWakeOnLanRequest(store._id, macs);
            }
        }

        public void listViewContextMenuOff_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count > 0 && DataContext is Store store)
            {
                // Unlike Command, the power-off window receives every selected client, whether
                // online or not.
                new ClientRecoveryPowerOffWindow { Owner = Window.GetWindow(this), clients = clients, store = store }.ShowDialog();
            }
        }

        public void listViewContextMenuReboot_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count > 0 && DataContext is Store store)
            {
                new ClientRecoveryRebootWindow { Owner = Window.GetWindow(this), clients = clients, store = store }.ShowDialog();
            }
        }

        public void listViewContextMenuUpdate_Click(object sender, RoutedEventArgs e)
        {
            foreach (var client in selectedClients(sender).Where(i => i.live0?.isOnline == true))
            {
                Wmsc.sendUpdateRequest(client.wmscId);
            }
        }

        public void listViewContextMenuRestart_Click(object sender, RoutedEventArgs e)
        {
            foreach (var client in selectedClients(sender).Where(i => i.live0?.isOnline == true))
            {
                Wmsc.sendRestartRequest(client.wmscId);
            }
        }

        public void listViewContextMenuCommand_Click(object sender, RoutedEventArgs e)
        {
            // Only online clients reach the command window, and with none online it doesn't open.
            var clients = selectedClients(sender).Where(i => i.live0?.isOnline == true).ToList();
            if (clients.Count > 0 && DataContext is Store store)
            {
                new CommandWindow { Owner = Window.GetWindow(this), clients = clients, store = store }.ShowDialog();
            }
        }

        /// <summary>
        /// Pings every selected client once from this PC at its set address and lists the
        /// answers.
        /// </summary>
        public async void listViewContextMenuPing_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count == 0)
            {
                return;
            }

            // The pings run at the same time with a 1000 ms timeout each. WhenAll keeps the
            // results in selection order, and each error is caught on its own, so one failure
            // doesn't lose the other lines.
            var lines = await Task.WhenAll(clients.Select(async i =>
            {
                string name = $"{i.nameOrNumber} ({i.recovery?.addressIpStr ?? "-"})";
                // This is also false when recovery is null. An address of 0 counts as no address.
                if (!(i.recovery?.addressIp > 0))
                {
                    return $"{name}: IP 주소 없음";
                }
                try
                {
                    using var ping = new Ping();
                    var reply = await ping.SendPingAsync(wCommon.ipUIntToString((uint)i.recovery.addressIp), 1000);
                    return reply.Status == IPStatus.Success ? $"{name}: {reply.RoundtripTime} ms" : $"{name}: 응답 없음 ({reply.Status})";
                }
                catch (Exception ex)
                {
                    return $"{name}: {ex.Message}";
                }
            }));
            wMessageBox.show(this, string.Join("\r\n", lines), "핑", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void listViewContextMenuLog_Click(object sender, RoutedEventArgs e)
        {
            var clients = selectedClients(sender);
            if (clients.Count != 1)
            {
                return;
            }
            var client = clients[0];
            var windowName = $"LogWindow {client.wmscId}";
            if (!WindowMap.show(windowName))
            {
                // A client without recovery data is passed address 0.
                WindowMap.set(windowName, new LogWindow { name = client.nameOrNumber, wmscId = client.wmscId, address = (uint)(client.recovery?.addressIp ?? 0) });
            }
        }

        public void listViewContextMenuRdpRemote1_Click(object sender, RoutedEventArgs e)
        {
            remoteRdp(sender, false);
        }

        public void listViewContextMenuRdpRemote2_Click(object sender, RoutedEventArgs e)
        {
            remoteRdp(sender, true);
        }

        public void listViewContextMenuVncRemote1_Click(object sender, RoutedEventArgs e)
        {
            remoteVnc(sender, false);
        }

        public void listViewContextMenuVncRemote2_Click(object sender, RoutedEventArgs e)
        {
            remoteVnc(sender, true);
        }

        /// <summary>
        /// Remote Desktop (mstsc) to the client's address at the RDP port it reports; 2 opens it
        /// full screen.
        /// </summary>
        private void remoteRdp(object sender, bool isFullScreen)
        {
            var clients = selectedClients(sender);
            // This is checked again because the handler is also reached from the other list.
            if (clients.Count != 1 || !(clients[0].live0?.rdpPort > 0))
            {
                return;
            }
            var client = clients[0];
            var arguments = new List<string> { $"/v:{client.recovery?.addressIpStr}:{client.live0.rdpPort}" };
            if (isFullScreen)
            {
                arguments.Add("/f");
            }
            startViewer(client, "mstsc.exe", arguments);
        }

        /// <summary>
        /// The TightVNC viewer (TightVNC\tvnviewer.exe next to the program) to each selected client
        /// that reports a VNC port and password; 2 opens it full screen.
        /// </summary>
        private void remoteVnc(object sender, bool isFullScreen)
        {
            // Each qualifying client gets its own viewer process.
            foreach (var client in selectedClients(sender).Where(i => i.live0?.vncPort > 0 && !string.IsNullOrEmpty(i.live0?.vncPassword)))
            {
                var arguments = new List<string> { $"-host={client.recovery?.addressIpStr}", $"-port={client.live0.vncPort}", $"-password={client.live0.vncPassword}" };
                if (isFullScreen)
                {
                    arguments.Add("-fullscreen=yes");
                }
                startViewer(client, Path.Combine(wCommon.baseDirectory, "TightVNC", "tvnviewer.exe"), arguments);
            }
        }

        /// <summary>
        /// A client without an address or a failed start is shown in a message box.
        /// </summary>
        private void startViewer(Client client, string fileName, List<string> arguments)
        {
            string caption = $"{client.store?.name} - {client.nameOrNumber}";
            // This is checked here so that no viewer starts with an empty host.
            if (!(client.recovery?.addressIp > 0))
            {
                wMessageBox.show(this, "이 클라이언트의 IP 주소가 없습니다.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // With UseShellExecute off and ArgumentList, each argument reaches the viewer as a
                // single argument and is quoted where needed.
                var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false };
                foreach (var argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }
                // Disposing releases only the Process handle; the viewer keeps running.
                using var process = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                wMessageBox.show(this, $"원격 접속 프로그램을 실행하지 못 했습니다.\r\n\r\n{ex.Message}", caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Double-clicking a row opens Edit only for Admin managers.
        /// </summary>
        private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (App.managerType != ManagerType.Admin)
            {
                return;
            }

            // The sender is passed through, so the selection comes from the list that was
            // double-clicked.
            listViewContextMenuEdit_Click(sender, e);
        }
    }
}
