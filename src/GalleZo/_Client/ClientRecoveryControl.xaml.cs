/*
 * Edits the recovery settings of one or more clients at once, inside a ClientWindow. When the
 * DataContext is set, UserControl_DataContextChanged fills each control from the window's clients:
 * a value they all share is shown as is, while differing values show the localized multiple-value
 * text, get an extra marker combo item, or hide their list behind an edit panel. okButton_Click
 * validates the controls and writes them into the public nullable fields, leaving a field null
 * where the marker is still chosen; it returns false on the first bad entry. setNicDrivers reads
 * the same DataContext, so it needs the window set first, and the nested monitor and GPU controls
 * get per-client setting lists and are told when OK is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syravan;
using GalleZo._Store;
using norveRio;

using static norveRio.wCommon;

namespace GalleZo._Client
{
    public partial class ClientRecoveryControl : UserControl
    {
        /// <summary>
        /// Driver cache kept across setNicDrivers calls, so drivers from earlier calls stay listed;
        /// entries are deduplicated by their ToString text.
        /// </summary>
        List<NicDriver> nicDrivers = new List<NicDriver>();
        /// <summary>
        /// The public nullable fields below are the results of okButton_Click, filled from the
        /// controls; null means the control still held the multiple-value marker or an index
        /// outside the known range.
        /// </summary>
        public uint? netmaskIpUInt;
        public uint? gatewayIpUInt;
        public uint? dnsIp1UInt;
        public uint? dnsIp2UInt;
        /// <summary>
        /// Trimmed text cut to the text box's MaxLength, or null while the box still shows the
        /// multiple-value text.
        /// </summary>
        public string? autoRunCommand;
        public bool? autoWol;
        /// <summary>
        /// Holds the boot option combo index, 0 or 1, or null for any other index.
        /// </summary>
        public int? bootOption;
        /// <summary>
        /// Holds the boot order combo index, which is 0 when the clients have dontChangeBootOrder
        /// set, otherwise 1; null for the marker.
        /// </summary>
        public int? bootOrder;
        /// <summary>
        /// Only the disks ticked in the disk list, with their RAM writeback size in bytes clamped
        /// to 0 to 8 GiB.
        /// </summary>
        public List<DiskSetting> diskSettings;
        public bool? driverIntelPep;
        /// <summary>
        /// Empty string when the first combo item is chosen, otherwise the chosen driver's
        /// directoryName, or null for an item without a NicDriver tag.
        /// </summary>
        public string? nicDriver;
        /// <summary>
        /// Size in bytes: 0 when personal storage is off or on without a size, null when the box
        /// keeps the marker.
        /// </summary>
        public ulong? personalDiskSize;
        public bool? personalIsEnabled;
        public bool? powerSavingMode;
        /// <summary>
        /// Ids of the ticked primary servers, sorted and without duplicates.
        /// </summary>
        public SortedSet<string> _primaryServerIds;
        public PxeType? pxeType;
        public bool? secureBoot;
        public SsdVhdTransferType? ssdVhdTransferType;
        public string? vanguardDriverPath;
        /// <summary>
        /// Working list shown in the rate-limit list view, started from sorted clones of the first
        /// client's entries and changed in place by the context menu handlers; okButton_Click does
        /// not touch it.
        /// </summary>
        public List<Syravan.ProcessNetworkRateLimit>? processNetworkRateLimits = null;
        public bool? useMonitorOutputOrder;
        public ClientRecoveryControl()
        {
            InitializeComponent();
            // Each resizer picks one column through its predicate by comparing the header with a
            // localized string, so the column headers must use these same resource texts.
            new wListViewColumnResizer(primaryServerListView, double.NaN, i => (i.Header as string) == L.i["GridViewColumn_ServerName"]);
            new wListViewColumnResizer(diskListView, double.NaN, i => (i.Header as string) == L.i["GridViewColumn_DiskName"]);
        }
        void UserControl_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // The DataContext must be a ClientWindow; the cast throws for any other type.
            var window = (ClientWindow)DataContext;
            var clients = window.clients;
            // A server is listed only if its feature set contains Recovery; a null set counts as
            // not containing it, and the list is sorted by name.
            var primaryServers = window.store.servers.Where(i => i.featureTypeSet?.Contains(FeatureType.Recovery) ?? false).OrderBy(i => i.name).ToList();
            primaryServerListView.ItemsSource = primaryServers;
            // With no recovery data or no disks in the store the list is empty, and the disk list
            // view shows nothing.
            var disks = window.store.recovery?.disks?.Select(i => i.copy()).ToList() ?? new List<Disk>();
            disks = wParentChildrenStatic.calc(disks, true);
            diskListView.ItemsSource = disks;
            // Both lists are filled before this check, so they still show when there are no
            // clients; everything after it also reads clients[0], so at least one client is
            // needed.
            if (clients == null) return;
            // Missing recovery objects and sub-settings are created on the clients themselves, so
            // the comparisons below and the nested controls can use them without null checks.
            foreach (var client in clients) {
                client.recovery ??= new();
                client.recovery.diskSettings ??= new();
                client.recovery._primaryServerIds ??= new();
                client.recovery.monitor1Setting ??= new Syravan.MonitorSetting();
                client.recovery.monitor2Setting ??= new Syravan.MonitorSetting();
                client.recovery.gpuSetting ??= new Syravan.GpuSetting();
                client.recovery.processNetworkRateLimits ??= [];
            }
            netmaskIpTextBox.Text = clients.All(i => i.recovery.netmaskIp == clients[0].recovery.netmaskIp) ? clients[0].recovery.netmaskIp == 0 ? "" : ipUIntToString((uint)clients[0].recovery.netmaskIp) : L.i["TextBlock_MultipleValue"];
            gatewayIpTextBox.Text = clients.All(i => i.recovery.gatewayIp == clients[0].recovery.gatewayIp) ? clients[0].recovery.gatewayIp == 0 ? "" : ipUIntToString((uint)clients[0].recovery.gatewayIp) : L.i["TextBlock_MultipleValue"];
            dnsIp1TextBox.Text = clients.All(i => i.recovery.dnsIp1 == clients[0].recovery.dnsIp1) ? clients[0].recovery.dnsIp1 == 0 ? "" : ipUIntToString((uint)clients[0].recovery.dnsIp1) : L.i["TextBlock_MultipleValue"];
            dnsIp2TextBox.Text = clients.All(i => i.recovery.dnsIp2 == clients[0].recovery.dnsIp2) ? clients[0].recovery.dnsIp2 == 0 ? "" : ipUIntToString((uint)clients[0].recovery.dnsIp2) : L.i["TextBlock_MultipleValue"];
            // The enum value is used directly as the index, so the combo items must be in the
            // enum's order.
            if (clients.All(i => i.recovery.pxeType == clients[0].recovery.pxeType)) pxeTypeComboBox.SelectedIndex = (int)clients[0].recovery.pxeType;
            else {
                // The marker is appended after the real items, so its index is the box's item
                // count (2 for the two-item boxes, 3 for personalEnabledComboBox). okButton_Click
                // relies on those positions to read it back as null.
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                pxeTypeComboBox.Items.Add(childComboBoxItem);
                pxeTypeComboBox.SelectedItem = childComboBoxItem;
            }
            // A shared true dontChangeBootOrder selects item 0 and false selects item 1, the same
            // indices okButton_Click stores into bootOrder.
            if (clients.All(i => i.recovery.dontChangeBootOrder == clients[0].recovery.dontChangeBootOrder)) bootOrderComboBox.SelectedIndex = clients[0].recovery.dontChangeBootOrder ? 0 : 1;
            else {
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                bootOrderComboBox.Items.Add(childComboBoxItem);
                bootOrderComboBox.SelectedItem = childComboBoxItem;
            }
            // The stored bootOption is used directly as the combo index.
            if (clients.All(i => i.recovery.bootOption == clients[0].recovery.bootOption)) bootOptionComboBox.SelectedIndex = clients[0].recovery.bootOption;
            else {
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                bootOptionComboBox.Items.Add(childComboBoxItem);
                bootOptionComboBox.SelectedItem = childComboBoxItem;
            }
            // Shared false selects item 0; any other shared value selects item 1.
            if (clients.All(i => i.recovery.secureBoot == clients[0].recovery.secureBoot)) secureBootComboBox.SelectedIndex = clients[0].recovery.secureBoot == false ? 0 : 1;
            else {
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                secureBootComboBox.Items.Add(childComboBoxItem);
                secureBootComboBox.SelectedItem = childComboBoxItem;
            }
            // The transfer type's numeric value is the item index, so items must follow the enum's
            // order.
            if (clients.All(i => i.recovery.ssdVhdTransferType == clients[0].recovery.ssdVhdTransferType)) ssdVhdTransferTypeComboBox.SelectedIndex = (byte)clients[0].recovery.ssdVhdTransferType;
            else {
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                ssdVhdTransferTypeComboBox.Items.Add(childComboBoxItem);
                ssdVhdTransferTypeComboBox.SelectedItem = childComboBoxItem;
            }
            // Clients are compared on the combined index rather than on the flag and the size
            // apart, so all clients with the feature off match even if their stored sizes differ.
            int personalIndex = calcPersonalIndex(clients[0].recovery);
            if (clients.All(i => calcPersonalIndex(i.recovery) == personalIndex)) personalEnabledComboBox.SelectedIndex = personalIndex;
            else {
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                personalEnabledComboBox.Items.Add(childComboBoxItem);
                personalEnabledComboBox.SelectedItem = childComboBoxItem;
            }
            // Bytes are shown as GiB: 21474836480 bytes gives 21474836480 / 1024 / 1024 / 1024 =
            // 20; a shared 0 shows an empty box.
            personalDiskSizeTextBox.Text = clients.All(i => i.recovery.personalDiskSize == clients[0].recovery.personalDiskSize) ? clients[0].recovery.personalDiskSize == 0 ? "" : ((double)clients[0].recovery.personalDiskSize / 1024 / 1024 / 1024).ToString() : L.i["TextBlock_MultipleValue"];
            // The size can only be typed for item 2, enabled with a size; the marker and the other
            // items keep the box disabled.
            personalDiskSizeTextBox.IsEnabled = personalEnabledComboBox.SelectedIndex == 2;
            if (clients.All(i => i.recovery.autoWol == clients[0].recovery.autoWol)) autoWolComboBox.SelectedIndex = clients[0].recovery.autoWol == false ? 0 : 1;
            else {
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                autoWolComboBox.Items.Add(childComboBoxItem);
                autoWolComboBox.SelectedItem = childComboBoxItem;
            }
            if (clients.All(i => i.recovery.powerSavingMode == clients[0].recovery.powerSavingMode)) powerSavingModeComboBox.SelectedIndex = clients[0].recovery.powerSavingMode == false ? 0 : 1;
            else {
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                powerSavingModeComboBox.Items.Add(childComboBoxItem);
                powerSavingModeComboBox.SelectedItem = childComboBoxItem;
            }
            if (clients.All(i => i.recovery.driverIntelPep == clients[0].recovery.driverIntelPep)) driverIntelPepComboBox.SelectedIndex = clients[0].recovery.driverIntelPep == false ? 0 : 1;
            else {
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                driverIntelPepComboBox.Items.Add(childComboBoxItem);
                driverIntelPepComboBox.SelectedItem = childComboBoxItem;
            }
            // Ticks come from the first client only; when the clients differ, the list is hidden
            // below, but these ticks are still what okButton_Click reads.
            foreach (Server primaryServer in primaryServers) primaryServer.isSelected = clients[0].recovery._primaryServerIds?.Contains(primaryServer._id) ?? false;
            primaryServerListView.ItemsSource = primaryServers;
            // SetEquals ignores order, so clients with the same ids in another order count as
            // equal.
            if (!clients.All(i => i.recovery._primaryServerIds.SetEquals(clients[0].recovery._primaryServerIds))) {
                primaryServerListView.Visibility = Visibility.Collapsed;
                primaryServerStackPanel.Visibility = Visibility.Visible;
            }
            foreach (var disk in disks) {
                // A disk is ticked when the first client has a setting with its key; the RAM
                // writeback size is turned from bytes to GiB, or 0 when there is no setting.
                var diskSetting = clients[0].recovery.diskSettings?.Find(i => i.diskKey == disk.key);
                disk.isSelected = diskSetting != null;
                disk.ramWritebackSizeGB = diskSetting?.ramWritebackSize / 1024d / 1024d / 1024d ?? 0;
            }
            diskListView.ItemsSource = disks;
            // Two clients match when their setting lists have the same count and each key of one
            // is found in the first client's list with the same RAM writeback size; order does not
            // matter.
            if (!clients.All(i => {
                var list1 = i.recovery.diskSettings;
                var list2 = clients[0].recovery.diskSettings;
                if (list1.Count != list2.Count) return false;
                foreach (var diskSetting1 in list1) {
                    var diskSetting2 = list2.Find(j => j.diskKey == diskSetting1.diskKey);
                    if (diskSetting2 == null) return false;
                    if (diskSetting1.ramWritebackSize != diskSetting2.ramWritebackSize) return false;
                }
                return true;
            })) {
                diskListView.Visibility = Visibility.Collapsed;
                diskStackPanel.Visibility = Visibility.Visible;
            }
            // A shared command is shown as is, even when null; differing commands show the marker,
            // which okButton_Click reads as null.
            autoRunCommandTextBox.Text = clients.All(i => i.recovery.autoRunCommand == clients[0].recovery.autoRunCommand) ? clients[0].recovery.autoRunCommand : L.i["TextBlock_MultipleValue"];
            vanguardDriverPathTextBox.Text = clients.All(i => i.recovery.vanguardDriverPath == clients[0].recovery.vanguardDriverPath) ? clients[0].recovery.vanguardDriverPath : L.i["TextBlock_MultipleValue"];

            // Each monitor control gets one setting object per client, in client order, to show
            // and edit itself.
            monitorControl1.DataContext = clients.Select(i => i.recovery.monitor1Setting).ToList();
            monitorControl2.DataContext = clients.Select(i => i.recovery.monitor2Setting).ToList();

            if (clients.All(i => i.recovery.useMonitorOutputOrder == clients[0].recovery.useMonitorOutputOrder))
            {
                // Only a shared false selects item 0; any other shared value selects item 1.
                useMonitorOutputOrderComboBox.SelectedIndex = clients[0].recovery.useMonitorOutputOrder != false ? 1 : 0;
            }
            else
            {
                var comboBoxItem = new ComboBoxItem { Content = L.i["TextBlock_MultipleValue"] };
                useMonitorOutputOrderComboBox.Items.Add(comboBoxItem);
                useMonitorOutputOrderComboBox.SelectedItem = comboBoxItem;
            }

            gpuControl.DataContext = clients.Select(i => i.recovery.gpuSetting).ToList();

            // Clones are edited, not the first client's own entries; Sort uses the entries' own
            // ordering, the same CompareTo used in the comparison below.
            processNetworkRateLimits = clients[0].recovery.processNetworkRateLimits.Select(i => i.clone()).ToList();
            processNetworkRateLimits.Sort();
            processNetworkRateLimitListView.ItemsSource = processNetworkRateLimits;

            // A client matches when it has as many entries as the working list and, once sorted,
            // each entry compares equal by CompareTo to the working entry at the same position.
            var isProcessNetworkRateLimitsSame = clients.All(client =>
            {
                var processNetworkRateLimits = client.recovery.processNetworkRateLimits; // 불러온 값
                if (processNetworkRateLimits.Count != this.processNetworkRateLimits.Count) return false;

                var orderedProcessNetworkRateLimits = processNetworkRateLimits.OrderBy(i => i); // 정렬된 값

                // 모든 값을 비교해 달라진 값이 없으면 true
                return orderedProcessNetworkRateLimits.Zip(this.processNetworkRateLimits, (left, right) => left.CompareTo(right) == 0).All(i => i);
            });

            // When clients differ, the list is hidden behind a panel; its edit text block shows it
            // again.
            if (!isProcessNetworkRateLimitsSame)
            {
                processNetworkRateLimitListView.Visibility = Visibility.Collapsed;
                processNetworkRateLimitStackPanel.Visibility = Visibility.Visible;
            }
        }
        void pxeTypeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each help handler like this one shows a localized explanation, titled with the text
            // of the label that was clicked.
            wMessageBox.show(this, L.i["MessageBoxMessage_PxeType"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void bootOrderTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_BootOrder"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void bootOrderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers the event firing while XAML is still loading and the boot
            // option box is not yet created; boot option can only be chosen when the boot order
            // item is not 0.
            if (bootOptionComboBox != null) bootOptionComboBox.IsEnabled = bootOrderComboBox.SelectedIndex != 0;
        }
        void bootOptionTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_BootSelection"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void secureBootTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_SecureBoot"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void ssdVhdTransferTypeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_SsdVhdTransfer"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void personalEnabledComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same null guard as above; only item 2, enabled with a size, allows typing a size.
            if (personalDiskSizeTextBox != null) personalDiskSizeTextBox.IsEnabled = personalEnabledComboBox.SelectedIndex == 2;
        }
        void personalEnabledTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_PersonalEnabled"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void personalDiskSizeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_PersonalDiskSize"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void autoWolTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_AutoWol"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void powerSavingModeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_PowerSavingMode"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void driverIntelPepTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_DriverIntelPep"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void primaryServerTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_PrimaryServer"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// A double-click on a row ticks or unticks its server, like its check box.
        /// </summary>
        void primaryServerListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The handler is wired to the item container, so the sender's Content is the Server
            // row; other senders are ignored.
            if ((sender as ListViewItem)?.Content is not Server server) return;
            server.isSelected = !server.isSelected;
            server.changed(nameof(Server.isSelected));
        }
        void primaryServerEditTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Shows the list that was hidden because the clients' server sets differed;
            // okButton_Click reads this list whether it is shown or not.
            primaryServerStackPanel.Visibility = Visibility.Collapsed;
            primaryServerListView.Visibility = Visibility.Visible;
        }
        void diskEditTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Shows the disk list that was hidden because the clients' disk settings differed.
            diskStackPanel.Visibility = Visibility.Collapsed;
            diskListView.Visibility = Visibility.Visible;
        }
        void autoRunCommandFileSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // The file is chosen on a server, so the store's server list is needed; without a
            // ClientWindow the click does nothing.
            var window = (ClientWindow)DataContext;
            if (window == null) return;
            wMessageBox.show(this, L.i["MessageBoxMessage_ServerFileSelectWarning"], L.i["MessageBoxTitle_Ok"], MessageBoxButton.OK, MessageBoxImage.Information);
            var store = window.store;
            ServerSelectWindow serverSelectWindow;
            serverSelectWindow = new() {
                Owner = Window.GetWindow(this),
                servers = store.servers
            };
            // When there is exactly one server and it is online, the server picker is skipped;
            // otherwise cancelling the picker ends the click.
            if (store.servers?.Count == 1 && store.servers[0].live.isOnline) serverSelectWindow.server = store.servers[0];
            else {
                if (serverSelectWindow.ShowDialog() != true) return;
            }
            RemoteFileSelectWindow remoteFileSelectWindow;
            // Any file name may be chosen here, while the Vanguard picker below only offers
            // vgk.sys.
            remoteFileSelectWindow = new() {
                mode = RemoteFileSelectWindow.Mode.FileSelect,
                Owner = Window.GetWindow(this),
                pattern = "*.*",
                server = serverSelectWindow.server
            };
            if (remoteFileSelectWindow.ShowDialog() != true) return;
            string command = autoRunCommandTextBox.Text.Trim();
            // Chosen names are joined by new lines and added on a new line: text "a.exe" plus
            // chosen "b.exe", "c.exe" gives "a.exe", "b.exe", "c.exe" on three lines; an empty box
            // gets only the chosen names.
            autoRunCommandTextBox.Text = command + (command.Length == 0 || command.EndsWith(Environment.NewLine) ? "" : Environment.NewLine) + arrayConcatenate(remoteFileSelectWindow.fileNames, Environment.NewLine);
        }
        void autoRunCommandTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The counter shows the trimmed length against MaxLength, which is also the length
            // okButton_Click cuts the command to.
            autoRunCommandTextBlock.Text = string.Format(L.i["TextBlock_AutoRunCommand2"], autoRunCommandTextBox.Text.Trim().Length, autoRunCommandTextBox.MaxLength);
        }
        void vanguardDriverPathTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_VanguardDriverPath"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        void vanguardDriverPathFileSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Same server and file selection steps as the auto-run picker, but the chosen path
            // replaces the box text.
            var window = (ClientWindow)DataContext;
            if (window == null) return;
            wMessageBox.show(this, L.i["MessageBoxMessage_ServerFileSelectWarning"], L.i["MessageBoxTitle_Ok"], MessageBoxButton.OK, MessageBoxImage.Information);
            var store = window.store;
            ServerSelectWindow serverSelectWindow;
            serverSelectWindow = new() {
                Owner = Window.GetWindow(this),
                servers = store.servers
            };
            if (store.servers?.Count == 1 && store.servers[0].live.isOnline) serverSelectWindow.server = store.servers[0];
            else {
                if (serverSelectWindow.ShowDialog() != true) return;
            }
            RemoteFileSelectWindow remoteFileSelectWindow;
            remoteFileSelectWindow = new() {
                mode = RemoteFileSelectWindow.Mode.FileSelect,
                Owner = Window.GetWindow(this),
                pattern = "vgk.sys",
                server = serverSelectWindow.server
            };
            if (remoteFileSelectWindow.ShowDialog() != true) return;
            // Only the first chosen file is used; with no file names the box is cleared to null.
            vanguardDriverPathTextBox.Text = remoteFileSelectWindow.fileNames?.FirstOrDefault();
        }
        /// <summary>
        /// Fields are written as each control passes, so on a false return the fields for earlier
        /// controls already hold new values; nested controls are only told once all checks here
        /// pass.
        /// </summary>
        public bool okButton_Click(ClientWindow.Type? type)
        {
            IPAddress? netmaskIp;
            // The marker text means the clients differ, so the field becomes null and no parsing
            // is done.
            if (netmaskIpTextBox.Text == L.i["TextBlock_MultipleValue"]) netmaskIp = null;
            else {
                string? text = netmaskIpTextBox.Text?.Trim();
                if (string.IsNullOrEmpty(text)) text = "0.0.0.0";
                // Only IPv4 is accepted; on failure the box is focused and selected and nothing
                // further is read.
                if (!IPAddress.TryParse(text, out netmaskIp) || netmaskIp.AddressFamily != AddressFamily.InterNetwork) {
                    wMessageBox.show(this, L.i["MessageBoxMessage_SubnetMaskError"], L.i["MessageBoxTitle_SubnetMaskError"], MessageBoxButton.OK, MessageBoxImage.Information);
                    netmaskIpTextBox.Focus();
                    netmaskIpTextBox.SelectAll();
                    return false;
                }
                // The box is rewritten in canonical form, since IPAddress.TryParse accepts short
                // forms: "10.1" parses as and is shown as 10.0.0.1.
                netmaskIpTextBox.Text = text = netmaskIp.ToString();
            }
            netmaskIpUInt = netmaskIp != null ? ipAddressToIpUInt(netmaskIp) : null;
            IPAddress? gatewayIp;
            if (gatewayIpTextBox.Text == L.i["TextBlock_MultipleValue"]) gatewayIp = null;
            else {
                string? text = gatewayIpTextBox.Text?.Trim();
                if (string.IsNullOrEmpty(text)) text = "0.0.0.0";
                if (!IPAddress.TryParse(text, out gatewayIp) || gatewayIp.AddressFamily != AddressFamily.InterNetwork) {
                    wMessageBox.show(this, L.i["MessageBoxMessage_GatewayError"], L.i["MessageBoxTitle_GatewayError"], MessageBoxButton.OK, MessageBoxImage.Information);
                    gatewayIpTextBox.Focus();
                    gatewayIpTextBox.SelectAll();
                    return false;
                }
                gatewayIpTextBox.Text = text = gatewayIp.ToString();
            }
            gatewayIpUInt = gatewayIp != null ? ipAddressToIpUInt(gatewayIp) : null;
            IPAddress? dnsIp1;
            if (dnsIp1TextBox.Text == L.i["TextBlock_MultipleValue"]) dnsIp1 = null;
            else {
                string? text = dnsIp1TextBox.Text?.Trim();
                if (string.IsNullOrEmpty(text)) text = "0.0.0.0";
                if (!IPAddress.TryParse(text, out dnsIp1) || dnsIp1.AddressFamily != AddressFamily.InterNetwork) {
                    wMessageBox.show(this, L.i["MessageBoxMessage_Dns1Error"], L.i["MessageBoxTitle_Dns1Error"], MessageBoxButton.OK, MessageBoxImage.Information);
                    dnsIp1TextBox.Focus();
                    dnsIp1TextBox.SelectAll();
                    return false;
                }
                dnsIp1TextBox.Text = text = dnsIp1.ToString();
            }
            dnsIp1UInt = dnsIp1 != null ? ipAddressToIpUInt(dnsIp1) : null;
            IPAddress? dnsIp2;
            if (dnsIp2TextBox.Text == L.i["TextBlock_MultipleValue"]) dnsIp2 = null;
            else {
                string? text = dnsIp2TextBox.Text?.Trim();
                if (string.IsNullOrEmpty(text)) text = "0.0.0.0";
                if (!IPAddress.TryParse(text, out dnsIp2) || dnsIp2.AddressFamily != AddressFamily.InterNetwork) {
                    wMessageBox.show(this, L.i["MessageBoxMessage_Dns2Error"], L.i["MessageBoxTitle_Dns2Error"], MessageBoxButton.OK, MessageBoxImage.Information);
                    dnsIp2TextBox.Focus();
                    dnsIp2TextBox.SelectAll();
                    return false;
                }
                dnsIp2TextBox.Text = text = dnsIp2.ToString();
            }
            dnsIp2UInt = dnsIp2 != null ? ipAddressToIpUInt(dnsIp2) : null;
            // An index from 0 up to PxeType.Max minus 1 becomes that enum value; any other index,
            // such as no selection, becomes null.
            pxeType = pxeTypeComboBox.SelectedIndex is >= 0 and < (int)PxeType.Max ? (PxeType)pxeTypeComboBox.SelectedIndex : null;
            bootOrder = bootOrderComboBox.SelectedIndex is 0 or 1 ? bootOrderComboBox.SelectedIndex : null;
            bootOption = bootOptionComboBox.SelectedIndex is 0 or 1 ? bootOptionComboBox.SelectedIndex : null;
            secureBoot = secureBootComboBox.SelectedIndex == 0 ? false : secureBootComboBox.SelectedIndex == 1 ? true : null;
            // Item 0 gives an empty string; the other items give their tag's directoryName, and an
            // item without a NicDriver tag, like the marker, gives null.
            nicDriver = nicDriverComboBox.SelectedIndex == 0 ? "" : ((nicDriverComboBox.SelectedItem as ComboBoxItem)?.Tag as NicDriver)?.directoryName;
            ssdVhdTransferType = ssdVhdTransferTypeComboBox.SelectedIndex is >= 0 and < (int)SsdVhdTransferType.Max ? (SsdVhdTransferType)ssdVhdTransferTypeComboBox.SelectedIndex : null;
            // Items 0 to 2 map to off, on, on; the marker at index 3 gives null, and so does a
            // missing selection of -1? No: -1 is not above 2 and gives true.
            personalIsEnabled = personalEnabledComboBox.SelectedIndex > 2 ? null : personalEnabledComboBox.SelectedIndex != 0;
            // Index 0 and 1 store 0 bytes, matching calcPersonalIndex, which treats a 0 size as
            // item 1.
            if (personalEnabledComboBox.SelectedIndex == 0) personalDiskSize = 0;
            else if (personalEnabledComboBox.SelectedIndex == 1) personalDiskSize = 0;
            else if (personalEnabledComboBox.SelectedIndex == 2) {
                if (personalDiskSizeTextBox.Text == L.i["TextBlock_MultipleValue"]) {
                    personalDiskSize = null;
                }
                else {
                    double diskSize;
                    // The number is parsed in the current culture; zero, negative or non-numeric
                    // input is refused and the box gets focus.
                    if (!double.TryParse(personalDiskSizeTextBox.Text.Trim(), out diskSize) || diskSize <= 0) {
                        wMessageBox.show(this, L.i["MessageBoxMessage_PersonalDiskSizeError"], L.i["MessageBoxTitle_PersonalDiskSizeError"], MessageBoxButton.OK, MessageBoxImage.Information);
                        personalDiskSizeTextBox.Focus();
                        personalDiskSizeTextBox.SelectAll();
                        return false;
                    }
                    // GiB become bytes and the cast drops any fraction: 1.5 gives 1610612736
                    // bytes.
                    personalDiskSize = (ulong)(diskSize * 1024 * 1024 * 1024);
                }
            }
            else personalDiskSize = null;
            // These three follow the combo layout off, on, marker: 0 gives false, 1 gives true,
            // anything else null.
            autoWol = autoWolComboBox.SelectedIndex == 0 ? false : autoWolComboBox.SelectedIndex == 1 ? true : null;
            powerSavingMode = powerSavingModeComboBox.SelectedIndex == 0 ? false : powerSavingModeComboBox.SelectedIndex == 1 ? true : null;
            driverIntelPep = driverIntelPepComboBox.SelectedIndex == 0 ? false : driverIntelPepComboBox.SelectedIndex == 1 ? true : null;
            var primaryServerIds = new SortedSet<string>();
            // The list is always read, even while hidden behind its panel, so the first client's
            // ticks are used unless the user changes them.
            foreach (var primaryServerId in ((List<Server>)primaryServerListView.ItemsSource).Where(i => i.isSelected).Select(i => i._id)) primaryServerIds.Add(primaryServerId);
            _primaryServerIds = primaryServerIds;
            diskSettings = ((List<Disk>)diskListView.ItemsSource).Where(i => i.isSelected).Select(i => new DiskSetting {
                diskKey = i.key,
                ramWritebackSize = (ulong)(Math.Max(0, Math.Min(8, i.ramWritebackSizeGB)) * 1024 * 1024 * 1024),
                disk = i
            }).ToList();
            // Marker text gives null; otherwise the trimmed text is cut to MaxLength in case it is
            // longer.
            if (autoRunCommandTextBox.Text == L.i["TextBlock_MultipleValue"]) autoRunCommand = null;
            else {
                autoRunCommand = autoRunCommandTextBox.Text.Trim();
                if (autoRunCommand.Length > autoRunCommandTextBox.MaxLength) autoRunCommand = autoRunCommand.Substring(0, autoRunCommandTextBox.MaxLength);
            }
            // The trimmed and cut text is written back so the box shows what was stored.
            if (autoRunCommand != null) autoRunCommandTextBox.Text = autoRunCommand;
            if (vanguardDriverPathTextBox.Text == L.i["TextBlock_MultipleValue"]) vanguardDriverPath = null;
            else {
                vanguardDriverPath = vanguardDriverPathTextBox.Text.Trim();
                if (vanguardDriverPath.Length > vanguardDriverPathTextBox.MaxLength) vanguardDriverPath = vanguardDriverPath.Substring(0, vanguardDriverPathTextBox.MaxLength);
            }
            if (vanguardDriverPath != null) vanguardDriverPathTextBox.Text = vanguardDriverPath;
            // Only when some primary server is ticked, each chosen disk needs a ticked server
            // whose groupId matches the disk's serverGroupId; the first disk without one is named
            // in the message and OK is refused.
            if (_primaryServerIds.Count != 0) {
                var primaryServers = primaryServerListView.ItemsSource as List<Server>;
                foreach (DiskSetting diskSetting in diskSettings) {
                    if (primaryServers?.Find(i => i.isSelected && i.groupId == diskSetting.disk.serverGroupId) == null) {
                        wMessageBox.show(this, string.Format(L.i["MessageBoxMessage_ServerSelectionError"], diskSetting.disk.name, diskSetting.disk.serverGroupId), L.i["MessageBoxTitle_ServerSelectionError"], MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }
                }
            }

            // Both monitor controls and the GPU control read their own controls here, after all
            // checks in this method have passed.
            monitorControl1.okButton_Click(type);
            monitorControl2.okButton_Click(type);

            // The marker, or any index other than 0 and 1, gives null.
            useMonitorOutputOrder = useMonitorOutputOrderComboBox.SelectedIndex switch
            {
                0 => false,
                1 => true,
                _ => null
            };

            gpuControl.okButton_Click(type);

            return true;
        }
        public void setNicDrivers(List<NicDriver> nicDrivers)
        {
            while (nicDriverComboBox.Items.Count > 1) nicDriverComboBox.Items.RemoveAt(nicDriverComboBox.Items.Count - 1);
            // Drivers already cached under the same display text are skipped, so repeated calls do
            // not add duplicates.
            foreach (var nicDriver in nicDrivers) {
                if (!this.nicDrivers.Any(i => i.ToString() == nicDriver.ToString())) this.nicDrivers.Add(nicDriver);
            }
            // Sorting by display text decides the order of the combo items after the first, fixed
            // item.
            this.nicDrivers.Sort((x, y) => x.ToString().CompareTo(y.ToString()));
            foreach (var nicDriver in this.nicDrivers) {
                nicDriverComboBox.Items.Add(new ComboBoxItem {
                    Content = nicDriver.ToString(),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = nicDriver
                });
            }
            // This needs the DataContext to be a ClientWindow already, so it must be called after
            // the DataContext change.
            var window = (ClientWindow)DataContext;
            var clients = window.clients;
            if (clients == null) return;
            // Items after the first were removed above, so a marker left by an earlier call is
            // gone before a new one may be added.
            if (clients.All(i => i.recovery.nicDriver == clients[0].recovery.nicDriver)) {
                // A null or empty shared driver selects nothing here; it matches the first item,
                // which okButton_Click reads as an empty string.
                if (clients[0].recovery.nicDriver?.Length > 0) {
                    bool isFound = false;
                    foreach (ComboBoxItem comboBoxItem in nicDriverComboBox.Items) {
                        if (comboBoxItem.Tag is NicDriver nicDriver && nicDriver.directoryName == clients[0].recovery.nicDriver) {
                            nicDriverComboBox.SelectedItem = comboBoxItem;
                            isFound = true;
                            break;
                        }
                    }
                    // A shared driver not in the list gets its own item tagged with that directory
                    // name, so okButton_Click returns the same name unchanged.
                    if (!isFound) {
                        var childComboBoxItem = new ComboBoxItem {
                            Content = clients[0].recovery.nicDriver,
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Tag = new NicDriver {
                                directoryName = clients[0].recovery.nicDriver
                            }
                        };
                        nicDriverComboBox.Items.Add(childComboBoxItem);
                        nicDriverComboBox.SelectedItem = childComboBoxItem;
                    }
                }
            }
            else {
                // The marker has no NicDriver tag, so okButton_Click reads it as null.
                var childComboBoxItem = new ComboBoxItem {
                    Content = L.i["TextBlock_MultipleValue"]
                };
                nicDriverComboBox.Items.Add(childComboBoxItem);
                nicDriverComboBox.SelectedItem = childComboBoxItem;
            }
        }
        /// <summary>
        /// Maps a client's settings to the personal combo index: 0 when disabled, 1 when enabled
        /// with size 0, 2 when enabled with a size; e.g. enabled with 20 GiB gives 2.
        /// </summary>
        internal static int calcPersonalIndex(ClientRecovery recovery)
        {
            if (!recovery.personalIsEnabled) return 0;
            return recovery.personalDiskSize != 0 ? 2 : 1;
        }

        /// <summary>
        /// Keeps at most one monitor at index 1 of its isPrimaryComboBox: setting 1 on one control
        /// resets the other to 0; selecting 0 changes nothing.
        /// </summary>
        public void isPrimaryComboBox_SelectionChanged(ClientRecoveryMonitorControl monitorControl)
        {
            if (monitorControl == monitorControl1 && monitorControl1.isPrimaryComboBox.SelectedIndex == 1)
            {
                monitorControl2.isPrimaryComboBox.SelectedIndex = 0;
            }

            if (monitorControl == monitorControl2 && monitorControl2.isPrimaryComboBox.SelectedIndex == 1)
            {
                monitorControl1.isPrimaryComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// This help box and the two below use the default buttons of wMessageBox.show and pass
        /// only the image by name.
        /// </summary>
        private void useMonitorOutputOrderTextBlock_MouseUp(object sender, MouseButtonEventArgs e) => norveRio.wMessageBox.show
        (
            this,
            L.i["MessageBoxMessage_UseMonitorOutputOrder"],
            (sender as TextBlock)?.Text,
            image: MessageBoxImage.Information
        );

        private void soundOutputVolumeTextBlock_MouseUp(object sender, MouseButtonEventArgs e) => norveRio.wMessageBox.show
        (
            this,
            L.i["MessageBoxMessage_SpeakerVolume"],
            (sender as TextBlock)?.Text,
            image: MessageBoxImage.Information
        );

        private void soundInputVolumeTextBlock_MouseUp(object sender, MouseButtonEventArgs e) => norveRio.wMessageBox.show
        (
            this,
            L.i["MessageBoxMessage_MicVolume"],
            (sender as TextBlock)?.Text,
            image: MessageBoxImage.Information
        );

        private void processNetworkRateLimitListViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The menu items are taken by position, so the menu must keep add, edit and delete as
            // its first three items in that order.
            var i = 0;

            var contextMenu = sender as ContextMenu;
            var contextMenuAdd = contextMenu!.Items[i++] as MenuItem;
            var contextMenuEdit = contextMenu.Items[i++] as MenuItem;
            var contextMenuDelete = contextMenu.Items[i++] as MenuItem;

            var processNetworkRateLimits = App.getSelectedItems<Syravan.ProcessNetworkRateLimit>(processNetworkRateLimitListView);
            // Edit and delete are enabled only while at least one entry is selected; add is always
            // enabled.
            contextMenuEdit!.IsEnabled = processNetworkRateLimits.Count > 0;
            contextMenuDelete!.IsEnabled = processNetworkRateLimits.Count > 0;
        }

        private void processNetworkRateLimitListViewContextMenuAdd_Click(object sender, RoutedEventArgs e)
        {
            var window = new ProcessNetworkRateLimitWindow
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() != true) return;

            processNetworkRateLimits = processNetworkRateLimitListView.ItemsSource as List<Syravan.ProcessNetworkRateLimit>;
            // New entries whose name already exists are skipped; the filter is built before
            // AddRange, so two new entries sharing a name are both added.
            processNetworkRateLimits!.AddRange(window.processNetworkRateLimits.Where(i => !processNetworkRateLimits.Exists(j => j.name == i.name)).ToList());
            processNetworkRateLimits.Sort();

            // The list is a plain List, which sends no change notices, so the view is refreshed by
            // hand after each change.
            processNetworkRateLimitListView.Items.Refresh();
        }

        private void processNetworkRateLimitListViewContextMenuEdit_Click(object sender, RoutedEventArgs e)
        {
            var processNetworkRateLimitToChanges = App.getSelectedItems<Syravan.ProcessNetworkRateLimit>(processNetworkRateLimitListView);
            if (processNetworkRateLimitToChanges.Count == 0) return;

            // The window gets the selected entries themselves; nothing is copied back here, so any
            // change reaches the list only through those same objects.
            var window = new ProcessNetworkRateLimitWindow
            {
                Owner = Window.GetWindow(this),
                processNetworkRateLimits = processNetworkRateLimitToChanges
            };

            if (window.ShowDialog() != true) return;

            processNetworkRateLimits = processNetworkRateLimitListView.ItemsSource as List<Syravan.ProcessNetworkRateLimit>;
            // The list is re-sorted since an edit may change an entry's place in the ordering.
            processNetworkRateLimits!.Sort();

            processNetworkRateLimitListView.Items.Refresh();
        }

        private void processNetworkRateLimitListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            var processNetworkRateLimits = App.getSelectedItems<Syravan.ProcessNetworkRateLimit>(processNetworkRateLimitListView);
            if (processNetworkRateLimits.Count == 0) return;

            this.processNetworkRateLimits = processNetworkRateLimitListView.ItemsSource as List<Syravan.ProcessNetworkRateLimit>;

            // Each selected entry is removed from the working list with List.Remove, which matches
            // by the entry type's equality and removes the first match.
            foreach (var processNetworkRateLimit in processNetworkRateLimits)
            {
                this.processNetworkRateLimits!.Remove(processNetworkRateLimit);
            }

            processNetworkRateLimitListView.Items.Refresh();
        }

        /// <summary>
        /// A double-click edits the current selection, the same as the Edit menu item, and does
        /// nothing when nothing is selected.
        /// </summary>
        private void processNetworkRateLimitListView_MouseDoubleClick(object sender, MouseButtonEventArgs e) => processNetworkRateLimitListViewContextMenuEdit_Click(sender, e);

        private void processNetworkRateLimitEditTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Shows the rate-limit list that was hidden because the clients' entries differed.
            processNetworkRateLimitStackPanel.Visibility = Visibility.Collapsed;
            processNetworkRateLimitListView.Visibility = Visibility.Visible;
        }
    }
}
