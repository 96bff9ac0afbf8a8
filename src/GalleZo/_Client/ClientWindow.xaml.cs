using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syravan;
using norveRio;

namespace GalleZo._Client
{
    /// <summary>
    /// The client editor: the clients' own fields here, the rest in one tab per feature of the
    /// store. Several clients are edited together; a field they disagree on shows "multiple values"
    /// and, left so, keeps each client's own value.
    /// </summary>
    public partial class ClientWindow : Window
    {
        /// <summary>
        /// Set with store before the window loads. A null list means one new client; for Clone the
        /// window edits copies without _id, so the server gives them new ones.
        /// </summary>
        public List<Client> clients;
        /// <summary>
        /// Must be set before the window loads: windowName, the tab visibility and the request all
        /// read store.
        /// </summary>
        public Store store;
        public Type type = Type.Edit;

        private string typeToString => type switch
        {
            Type.Add => "등록",
            Type.Clone => "복제",
            _ => "수정",
        };

        /// <summary>
        /// The key under which Window_Loaded registers this window and Window_Closed removes it.
        /// There is one such key per store.
        /// </summary>
        private string windowName => $"ClientWindow {store._id}";

        public ClientWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Add and Clone send the clients as new ones, Edit replaces the stored ones.
        /// </summary>
        public static Task<wHttpClientContext> httpRequest(string storeId, List<Client> clients, Type type)
        {
            return Client.httpRequest(storeId, clients, type != Type.Edit, App.domainSet, App.httpSuccessStatus, App.auth);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title += " " + typeToString;
            // Later code reads clients[0], so the list needs at least one client.
            clients ??= [new Client()];
            // The JSON round trip gives copies that share no objects with the caller's list. _id
            // is cleared on the copies only.
            if (type == Type.Clone && wJson.deserialize(out List<Client> copies, wJson.serialize(clients)))
            {
                foreach (var copy in copies)
                    copy._id = null;
                clients = copies;
            }
            // Every control reads clients and store when it gets the window as DataContext.
            DataContext = this;

            numberTextBox.Text = toText(i => i.number, i => i.ToString());
            nameTextBox.Text = toText(i => i.name, i => i);
            groupNameTextBox.Text = toText(i => i.groupName, i => i);
            // i is the shared raw MAC. The shown text comes from clients[0].macStr and is only
            // read when that MAC is non-empty, so recovery is not null there.
            macTextBox.Text = toText(i => i.recovery?.mac, i => string.IsNullOrEmpty(i) ? "" : clients[0].recovery!.macStr);
            // A client without recovery counts as 0, the same as no address, so it agrees with a
            // client that has none.
            addressIpTextBox.Text = toText(i => i.recovery?.addressIp ?? 0, i => i == 0 ? "" : wCommon.ipUIntToString((uint)i));
            commentTextBox.Text = toText(i => i.comment, i => i);
            select(disableComboBox, i => i.isDisabled);
            // A client without recovery counts as not permanent.
            select(permanentComboBox, i => i.recovery?.isPermanent == true);

            // A null featureTypeSet hides all three tabs.
            recoveryTabItem.Visibility = store.featureTypeSet?.Contains(FeatureType.Recovery) == true ? Visibility.Visible : Visibility.Collapsed;
            patchTabItem.Visibility = store.featureTypeSet?.Contains(FeatureType.Patch) == true ? Visibility.Visible : Visibility.Collapsed;
            streamCloudTabItem.Visibility = store.featureTypeSet?.Contains(FeatureType.Ott) == true ? Visibility.Visible : Visibility.Collapsed;
            // With no visible tab, nothing is selected.
            tabControl.SelectedItem = tabControl.Items.OfType<TabItem>().FirstOrDefault(i => i.Visibility == Visibility.Visible);

            // The stored driver is shown until the recovery servers answer with their drivers.
            recoveryControl.setNicDrivers([]);
            // From here until Window_Closed the window can be found in WindowMap under windowName.
            WindowMap.set(windowName, this, false);
            Wmsc.sendRecoveryServerNicDriversRequest(store._id);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // IsEnabled is false only while okButton_Click waits on the request.
            if (IsEnabled == false)
            {
                wMessageBox.show(this, "현재 " + typeToString + " 요청중입니다.", typeToString + " 요청중");
                e.Cancel = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            WindowMap.remove(windowName);
        }

        /// <summary>
        /// The clients' shared value as text, or the multiple-values text when they differ.
        /// </summary>
        private string? toText<T>(Func<Client, T> value, Func<T, string?> text)
        {
            // EqualityComparer<T>.Default treats null and "" as different. For example, names "A"
            // and "A" give "A", and names "A" and "B" give the multiple-values text. A real value
            // equal to that text is read back in okButton_Click as unchanged.
            return clients.All(i => EqualityComparer<T>.Default.Equals(value(i), value(clients[0]))) ? text(value(clients[0])) : L.i["TextBlock_MultipleValue"];
        }

        /// <summary>
        /// Index 0 for false and 1 for true, or an appended multiple-values item (index 2) when
        /// the clients differ.
        /// </summary>
        private void select(ComboBox comboBox, Func<Client, bool> value)
        {
            if (clients.All(i => value(i) == value(clients[0])))
            {
                // The combo box must list false first and true second.
                comboBox.SelectedIndex = value(clients[0]) ? 1 : 0;
                return;
            }
            var comboBoxItem = new ComboBoxItem { Content = L.i["TextBlock_MultipleValue"] };
            // The appended item lands at index 2 only if the combo box held exactly the two items
            // before. okButton_Click reads any index other than 0 or 1 as unchanged.
            comboBox.Items.Add(comboBoxItem);
            comboBox.SelectedItem = comboBoxItem;
        }

        void disableTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, L.i["MessageBoxMessage_ClientDisable"], (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Checks the fields and every shown tab, applies what is not left on "multiple values" to
        /// every client and sends the clients. A bad value stops it with the focus on that field.
        /// </summary>
        private async void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Moves focus off the box being edited before its text is read.
            okButton.Focus();
            string multipleValue = L.i["TextBlock_MultipleValue"];

            int? number = null;
            if (numberTextBox.Text != multipleValue)
            {
                // An empty box is 0, the unassigned number.
                string text = numberTextBox.Text.Trim();
                // A value above int.MaxValue fails TryParse and is rejected like a negative one.
                // For example, " 007 " becomes 7 and the box is rewritten as "7".
                if (!int.TryParse(text.Length == 0 ? "0" : text, out var value) || value < 0)
                {
                    wMessageBox.show(this, "번호는 0 이상의 숫자이어야 합니다.", "번호 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                    numberTextBox.Focus();
                    numberTextBox.SelectAll();
                    return;
                }
                number = value;
                numberTextBox.Text = value.ToString();
            }
            string? name = nameTextBox.Text == multipleValue ? null : nameTextBox.Text.Trim();
            string? groupName = groupNameTextBox.Text == multipleValue ? null : groupNameTextBox.Text.Trim();
            string? mac = null;
            if (macTextBox.Text != multipleValue)
            {
                // Separators are dropped: "00-11-22-aa-bb-cc" is stored as "001122AABBCC". An empty
                // box clears the MAC.
                mac = macTextBox.Text.Trim().Replace("-", "").Replace(":", "").ToUpperInvariant();
                // Twelve hex digits make six bytes, and hexStringToBytes returning null rejects
                // non-hex text. Mixed separators such as "00:11-22-aa:bb-cc" pass, because both
                // kinds were removed.
                if (mac.Length != 0 && (mac.Length != 12 || wCommon.hexStringToBytes(mac) == null))
                {
                    wMessageBox.show(this, "MAC 주소 입력이 잘못되었습니다.", "MAC 주소 입력 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                    macTextBox.Focus();
                    macTextBox.SelectAll();
                    return;
                }
            }
            uint? addressIp = null;
            if (addressIpTextBox.Text != multipleValue)
            {
                // An empty box means no static address and is stored as 0.
                string text = addressIpTextBox.Text.Trim();
                // Only IPv4 is accepted, because the address is stored as a uint.
                if (!IPAddress.TryParse(text.Length == 0 ? "0.0.0.0" : text, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                {
                    wMessageBox.show(this, "IP 주소 입력이 잘못되었습니다.", "IP 주소 입력 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                    addressIpTextBox.Focus();
                    addressIpTextBox.SelectAll();
                    return;
                }
                addressIp = wCommon.ipAddressToIpUInt(address);
                addressIpTextBox.Text = addressIp == 0 ? "" : address.ToString();
            }
            string? comment = commentTextBox.Text == multipleValue ? null : commentTextBox.Text.Trim();
            bool? isDisabled = disableComboBox.SelectedIndex switch { 0 => false, 1 => true, _ => null };
            bool? isPermanent = permanentComboBox.SelectedIndex switch { 0 => false, 1 => true, _ => null };

            bool hasRecovery = recoveryTabItem.Visibility == Visibility.Visible;
            bool hasPatch = patchTabItem.Visibility == Visibility.Visible;
            bool hasStreamCloud = streamCloudTabItem.Visibility == Visibility.Visible;
            // Tabs are checked in this order, and the first failing one is selected. Nothing is
            // applied until every check passes, so a failed check leaves the clients untouched.
            if (hasRecovery && !recoveryControl.okButton_Click(type))
            {
                tabControl.SelectedItem = recoveryTabItem;
                return;
            }
            if (hasPatch && !patchControl.okButton_Click(type))
            {
                tabControl.SelectedItem = patchTabItem;
                return;
            }
            if (hasStreamCloud && !streamCloudControl.okButton_Click(type))
            {
                tabControl.SelectedItem = streamCloudTabItem;
                return;
            }

            foreach (var client in clients)
            {
                // Recovery is created even when its tab is hidden, because the MAC, IP and
                // permanent fields are stored in it.
                client.recovery ??= new();
                if (number != null)
                    client.number = number.Value;
                if (name != null)
                    client.name = name;
                if (groupName != null)
                    client.groupName = groupName;
                if (mac != null)
                    client.recovery.mac = mac;
                if (addressIp != null)
                    client.recovery.addressIp = addressIp.Value;
                if (comment != null)
                    client.comment = comment;
                if (isDisabled != null)
                    client.isDisabled = isDisabled.Value;
                if (isPermanent != null)
                    client.recovery.isPermanent = isPermanent.Value;
                if (hasRecovery)
                    applyRecovery(client.recovery);
                if (hasPatch)
                {
                    client.patch ??= new();
                    client.patch.syncDriveSet ??= new();
                    // Added drives are applied before removed ones, so a drive in both sets ends
                    // up removed.
                    client.patch.syncDriveSet.UnionWith(patchControl.syncDriveAddedSet);
                    client.patch.syncDriveSet.ExceptWith(patchControl.syncDriveRemovedSet);
                }
                if (hasStreamCloud)
                {
                    client.streamCloud ??= new();
                    // Null means the tab left this value as it was.
                    if (streamCloudControl.runSunshine != null)
                        client.streamCloud.runSunshine = streamCloudControl.runSunshine;
                    if (streamCloudControl.runMoonlight != null)
                        client.streamCloud.runMoonlight = streamCloudControl.runMoonlight;
                }
            }

            // Disabling the window blocks input and closing (see Window_Closing) until the request
            // finishes.
            IsEnabled = false;
            var context = await httpRequest(store._id, clients, type);
            // The continuation runs on the UI thread, so the window can be re-enabled here
            // directly.
            IsEnabled = true;
            // Only 200 counts as success.
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"{typeToString} 요청을 실패하였습니다. ({context.responseStatusCode})", typeToString + " 실패", image: MessageBoxImage.Error);
                return;
            }
            // Setting DialogResult closes the window, and it needs the window to have been shown
            // with ShowDialog.
            DialogResult = true;
        }

        /// <summary>
        /// The recovery tab's results; a list still hidden behind its multiple-values panel was not
        /// edited, so each client keeps its own.
        /// </summary>
        private void applyRecovery(ClientRecovery recovery)
        {
            var control = recoveryControl;
            if (control.netmaskIpUInt != null)
                recovery.netmaskIp = control.netmaskIpUInt.Value;
            if (control.gatewayIpUInt != null)
                recovery.gatewayIp = control.gatewayIpUInt.Value;
            // Changing either DNS entry writes both. For example, if only DNS 2 changed, the
            // result is the client's own dnsIp1 followed by the new DNS 2.
            if (control.dnsIp1UInt != null || control.dnsIp2UInt != null)
                recovery.dnsIp = [control.dnsIp1UInt ?? recovery.dnsIp1, control.dnsIp2UInt ?? recovery.dnsIp2];
            if (control.pxeType != null)
                recovery.pxeType = control.pxeType.Value;
            // Boot order index 0 is "Do not change".
            if (control.bootOrder != null)
                recovery.dontChangeBootOrder = control.bootOrder == 0;
            if (control.bootOption != null)
                recovery.bootOption = control.bootOption.Value;
            if (control.secureBoot != null)
                recovery.secureBoot = control.secureBoot.Value;
            if (control.nicDriver != null)
                recovery.nicDriver = control.nicDriver;
            if (control.ssdVhdTransferType != null)
                recovery.ssdVhdTransferType = control.ssdVhdTransferType.Value;
            if (control.personalIsEnabled != null)
                recovery.personalIsEnabled = control.personalIsEnabled.Value;
            if (control.personalDiskSize != null)
                recovery.personalDiskSize = control.personalDiskSize.Value;
            if (control.autoWol != null)
                recovery.autoWol = control.autoWol.Value;
            if (control.powerSavingMode != null)
                recovery.powerSavingMode = control.powerSavingMode.Value;
            if (control.driverIntelPep != null)
                recovery.driverIntelPep = control.driverIntelPep.Value;
            // A visible list means it was edited. Each client gets its own collection built from
            // the control's.
            if (control.primaryServerListView.Visibility == Visibility.Visible)
                recovery._primaryServerIds = new(control._primaryServerIds);
            if (control.diskListView.Visibility == Visibility.Visible)
                recovery.diskSettings = control.diskSettings.Select(i => new DiskSetting { diskKey = i.diskKey, ramWritebackSize = i.ramWritebackSize, disk = i.disk, store = store }).ToList();
            if (control.autoRunCommand != null)
                recovery.autoRunCommand = control.autoRunCommand;
            if (control.vanguardDriverPath != null)
                recovery.vanguardDriverPath = control.vanguardDriverPath;
            // Both monitor settings are created even when untouched, because applyMonitor keeps
            // the client's own values.
            applyMonitor(recovery.monitor1Setting ??= new(), control.monitorControl1);
            applyMonitor(recovery.monitor2Setting ??= new(), control.monitorControl2);
            if (control.useMonitorOutputOrder != null)
                recovery.useMonitorOutputOrder = control.useMonitorOutputOrder;
            var gpuSetting = recovery.gpuSetting ??= new();
            // A null result from the GPU control keeps the client's own value.
            gpuSetting.gSync = control.gpuControl.gSync ?? gpuSetting.gSync;
            gpuSetting.physxProcessor = control.gpuControl.physxProcessor ?? gpuSetting.physxProcessor;
            gpuSetting.preferredPState = control.gpuControl.preferredPState ?? gpuSetting.preferredPState;
            gpuSetting.qualityEnhancements = control.gpuControl.qualityEnhancements ?? gpuSetting.qualityEnhancements;
            gpuSetting.scalingMode = control.gpuControl.scalingMode ?? gpuSetting.scalingMode;
            gpuSetting.scalingTarget = control.gpuControl.scalingTarget ?? gpuSetting.scalingTarget;
            gpuSetting.verticalSync = control.gpuControl.verticalSync ?? gpuSetting.verticalSync;
            if (control.processNetworkRateLimitListView.Visibility == Visibility.Visible)
                recovery.processNetworkRateLimits = control.processNetworkRateLimits!.Select(i => i.clone()).ToList();
        }

        /// <summary>
        /// A monitor result without a value keeps the client's own.
        /// </summary>
        private static void applyMonitor(MonitorSetting setting, ClientRecoveryMonitorControl control)
        {
            setting.width = control.width.get(setting.width);
            setting.height = control.height.get(setting.height);
            setting.frequency = control.frequency.get(setting.frequency);
            setting.scale = control.scale.get(setting.scale);
            setting.isPrimary = control.isPrimary.get(setting.isPrimary);
            setting.positionX = control.positionX.get(setting.positionX);
            setting.positionY = control.positionY.get(setting.positionY);
            setting.rotation = control.rotation.get(setting.rotation);
        }

        public enum Type
        {
            Add,
            Edit,
            Clone,
        }
    }
}
