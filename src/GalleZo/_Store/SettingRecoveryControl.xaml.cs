/*
 * Shows and edits one store's recovery settings and manages its disk list in a WPF user control
 * whose DataContext is the Store. When the DataContext changes, the recovery values are copied
 * into text boxes and combo boxes, with units converted: bytes become gigabytes and minutes since
 * midnight become HH:MM. The edit button reads those controls back, validates them, converts them
 * to the stored units and posts them as JSON to /Manager/StoreRecoveryUpdate. The disk list's
 * context menu handlers act on the selected disks. Some only post to the web API, some only send a
 * command through Wmsc, and merge posts first and sends the command only if the post succeeds.
 * Each post disables the whole control while it is awaited and re-enables it afterwards, then
 * reports only a non-OK status.
 */
using Microsoft.Win32;
using Syravan;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

using norveRio;

namespace GalleZo._Store
{
    // SettingRecoveryControl.xaml에 대한 상호 작용 논리
    public partial class SettingRecoveryControl : UserControl
    {
        public SettingRecoveryControl()
        {
            this.InitializeComponent();

            // Created after InitializeComponent so that diskListView already exists. The instance
            // is not kept in a field.
            new wListViewColumnResizer(this.diskListView);
        }

        /// <summary>
        /// This handler and the other label MouseUp handlers below each show a fixed help text in
        /// an information box. The clicked TextBlock's own text is the title, and a sender that is
        /// not a TextBlock gives a null title.
        /// </summary>
        private void writebackPathTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "라이트백 파일들이 저장될 경로입니다.\r\n\r\nSSD 디스크 경로를 입력해주는 것이 좋습니다.\r\n\r\n경로를 지정하지 않을 경우 서버 프로그램이 실행중인 폴더 아래에 생성됩니다.\r\n\r\nEx) X:\\_writeback\\", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void writebackResetSizeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "라이트백 경로로 지정된 디스크의 남은 공간이 이 크기보다 작을 경우 용량이 큰 라이트백 파일들을 삭제합니다.\r\n\r\n예를 들어 20GB를 설정하였을 경우, 라이트백 디스크의 남은 공간이 20GB보다 작아지게 되면, 디스크의 남은 공간이 20GB 이상이 될 때까지 용량이 큰 라이트백 파일들을 삭제하게 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void writebackResetTimerTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The help text says 0 turns automatic deletion off. editButton_Click accepts 0 for
            // this timer and only rejects negative values.
            wMessageBox.show(this, "클라이언트가 오프라인이 된 후 일정 시간이 지나면 자동으로 라이트백 파일들을 삭제합니다. (0은 자동으로 삭제하지 않습니다.)\r\n\r\n클라이언트 설정에 '부팅 후 절전 모드'가 켜져 있으면 해당 클라이언트의 라이트백은 자동으로 삭제되지 않습니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void personalPathTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "클라이언트에게 개별 디스크 공간을 사용할 수 있도록 설정하였을 때 생성될 디스크 이미지의 경로입니다.\r\n\r\n경로를 지정하지 않을 경우 서버 프로그램이 실행중인 폴더 아래에 생성됩니다.\r\n\r\nEx) X:\\_personal\\", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void dhcpTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "DHCP 기능을 켜거나 끕니다.\r\n\r\nDHCP는 클라이언트 자리에 아이피 주소를 할당해주는 프로토콜입니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void dhcpDiscoverResponseCountTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The help text says 0 selects the default. editButton_Click sends 0 as is and accepts
            // values from 0 to 50.
            wMessageBox.show(this, "PXE로부터 DHCP 요청받았을 때 응답 패킷을 보낼 횟수입니다.\r\n\r\n횟수가 일정 수를 넘어가면 아래와 같은 PXE DHCP 메시지가 빠르게 넘어가게 됩니다. (0은 기본값으로 설정됩니다.)\r\n\r\nPXE가 멈추는 버그가 있는 일부 메인보드에서 응답 횟수를 1로 설정합니다.\r\n\r\n\r\n\r\nIntel UNDI, PXE-2.1 (build 083)\r\nCopyright (C) 1997-2000  Intel Corporation\r\n\r\nThis product is covered by one or more of the following parents:\r\nUS6,570,884, US6,115,776 and US6,327,625\r\n\r\nRealtek PCIe GBE Family Controller Series v2.66 (05/26/17)\r\n\r\nCLIENT MAC ADDR: XX XX XX XX XX XX  GUID: XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX\r\nDHCP.../", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void pxeInputTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "클라이언트의 MAC 주소가 등록되어 있지 않을 경우에 클라이언트의 번호를 입력하는 PXE 기능을 켜거나 끕니다.\r\n\r\n클라이언트들을 처음 등록하거나 클라이언트의 MAC 주소가 변경되어 다시 등록하고자 할 때 유용합니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void useDiskSingleThreadTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "서버가 디스크를 읽고 쓸 때 멀티스레드를 사용할지 여부입니다.\r\n\r\n윈도우 서버 2008 R2의 경우 멀티스레드를 사용할 경우 디스크 활성화가 더 높아져서 성능이 하락하게 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void videoRegTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "새로운 그래픽 카드가 인식되었을 때 그래픽 카드 드라이버가 재설치되는 것을(부팅 후 모니터 해상도가 크게 나오는 현상을) 막아줍니다.\r\n\r\n해당 현상이 나오는 클라이언트를 켰다가 끈 후에 라이트백을 적용하면 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void permanentWritebackPathTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "영구 디스크의 라이트백 경로를 지정합니다. 라이트백을 이미지에 저장시킬 때 라이트백 디스크의 활성화가 높아지는 것을 방지하기 위해서 사용됩니다.\r\n\r\n이미지와 같은 경로에 생성 - 라이트백 파일을 이미지 파일과 같은 경로에 생성합니다.\r\n\r\n라이트백 경로에 생성 - 라이트백 파일을 평범하게 라이트백 경로에 생성합니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void maxSsdVhdTransferTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "서버가 자동으로 클라이언트의 SSD에 VHD 파일을 전송할 때 동시에 부팅시킬 클라이언트의 수입니다. 0은 무제한입니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void mtuTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The help text's rule (0 for the default, otherwise 576 to 1500) is the same range
            // editButton_Click enforces before sending.
            wMessageBox.show(this, "서버와 클라이언트가 통신할 때 패킷의 최대 크기를 설정합니다.\r\n\r\n(0은 기본값을 사용하도록 하고, 576 이상 1500 이하로 설정할 수 있습니다.)", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void linkSpeedAutoRebootTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "클라이언트의 네트워크 속도가 설정한 기준보다 낮을 때 클라이언트를 자동으로 재부팅시킵니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void serverAutoRestartTimeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // An empty box here is turned into a null autoRestartTime in editButton_Click, which
            // is how "no restart" is stored.
            wMessageBox.show(this, "서버를 특정 시각에 재실행시킵니다. 칸을 비워둘 경우 재실행시키지 않습니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void customBootLogoTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "클라이언트가 부팅될 때 뜨는 윈도우 로고를 다른 이미지로 변경합니다.\r\n\r\n변경할 이미지는 서버의 #RecoveryServer 폴더 안에 Logo.jpg 파일로 존재해야 합니다.\r\n(Logo.jpg 파일을 변경했을 경우 서버를 재실행해야 적용됩니다.)", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Fields are validated in screen order. At the first invalid value the handler shows a
        /// message, focuses and selects that box, and returns without sending anything. Boxes that
        /// parsed before that point have already been rewritten with their normalized text. Text
        /// that fails to parse is not an error: it falls back to a default. Only out-of-range
        /// numbers and a malformed time stop the save.
        /// </summary>
        private async void editButton_Click(object sender, RoutedEventArgs e)
        {
            Store store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            string writebackPath = this.writebackPathTextBox.Text.Trim();
            // A trailing backslash is appended so the server gets a directory path, e.g. "X:\_wb"
            // becomes "X:\_wb\". A blank box becomes null rather than "" so that no path is sent.
            if (writebackPath.Length > 0 && writebackPath.EndsWith(@"\") == false)
            {
                writebackPath += @"\";
            }
            if (writebackPath.Length == 0)
            {
                writebackPath = null;
            }

            double writebackResetSize;
            // An empty or unparsable entry falls back to 20 (gigabytes). Parsing uses the current
            // culture's number format. Zero is allowed and only negative values are rejected.
            if (double.TryParse(this.writebackResetSizeTextBox.Text.Trim(), out writebackResetSize) == false)
            {
                writebackResetSize = 20;
            }
            if (writebackResetSize < 0)
            {
                wMessageBox.show(this, "라이트백 초기화 크기는 0 이상이어야 합니다.", "라이트백 초기화 크기 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                this.writebackResetSizeTextBox.Focus();
                this.writebackResetSizeTextBox.SelectAll();
                return;
            }
            // Writes the parsed value back, so the box shows exactly what will be sent. For
            // example, an empty box now reads "20".
            this.writebackResetSizeTextBox.Text = writebackResetSize.ToString();

            int writebackResetTimer;
            // An empty or unparsable entry falls back to 600. Zero is accepted, and the help text
            // describes 0 as disabling automatic deletion.
            if (int.TryParse(this.writebackResetTimerTextBox.Text.Trim(), out writebackResetTimer) == false)
            {
                writebackResetTimer = 600;
            }
            if (writebackResetTimer < 0)
            {
                wMessageBox.show(this, "라이트백 초기화 타이머는 0 이상이어야 합니다.", "라이트백 초기화 타이머 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                this.writebackResetTimerTextBox.Focus();
                this.writebackResetTimerTextBox.SelectAll();
                return;
            }
            this.writebackResetTimerTextBox.Text = writebackResetTimer.ToString();

            string personalPath = this.personalPathTextBox.Text.Trim();
            if (personalPath.Length > 0 && personalPath.EndsWith(@"\") == false)
            {
                personalPath += @"\";
            }
            if (personalPath.Length == 0)
            {
                personalPath = null;
            }

            // The combo index mappings are not uniform. For DHCP and PXE input, index 0 means
            // disabled. For single-thread disk access, index 0 means true. For video registry and
            // custom boot logo, index 0 means false. UserControl_DataContextChanged uses the same
            // mappings in reverse, so changing one side requires changing the other.
            bool isDhcpDisabled = this.dhcpComboBox.SelectedIndex == 0;

            int dhcpDiscoverResponseCount;
            if (int.TryParse(this.dhcpDiscoverResponseCountTextBox.Text.Trim(), out dhcpDiscoverResponseCount) == false)
            {
                dhcpDiscoverResponseCount = 0;
            }
            if (dhcpDiscoverResponseCount < 0 || dhcpDiscoverResponseCount > 50)
            {
                wMessageBox.show(this, "DHCP Discover 응답 횟수는 0 이상 50 이하이어야 합니다.", "DHCP Discover 응답 횟수 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                this.dhcpDiscoverResponseCountTextBox.Focus();
                this.dhcpDiscoverResponseCountTextBox.SelectAll();
                return;
            }
            this.dhcpDiscoverResponseCountTextBox.Text = dhcpDiscoverResponseCount.ToString();

            bool isPxeInputDisabled = this.pxeInputComboBox.SelectedIndex == 0;
            bool useDiskSingleThread = this.useDiskSingleThreadComboBox.SelectedIndex == 0;
            bool useVideoReg = this.videoRegComboBox.SelectedIndex != 0;
            // Sent as the raw selected index, so the order of the combo box's items is the stored
            // value.
            int permanentWritebackPath = this.permanentWritebackPathComboBox.SelectedIndex;

            int maxSsdVhdTransfer;
            // An empty entry becomes 0, which the help text calls unlimited. Only negative values
            // are rejected.
            if (int.TryParse(this.maxSsdVhdTransferTextBox.Text.Trim(), out maxSsdVhdTransfer) == false)
            {
                maxSsdVhdTransfer = 0;
            }
            if (maxSsdVhdTransfer < 0)
            {
                wMessageBox.show(this, "SSD에 VHD 전송시 동시 부팅 수는 0 이상이어야 합니다.", "SSD에 VHD 전송시 동시 부팅 수 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                this.maxSsdVhdTransferTextBox.Focus();
                this.maxSsdVhdTransferTextBox.SelectAll();
                return;
            }
            this.maxSsdVhdTransferTextBox.Text = maxSsdVhdTransfer.ToString();

            int mtu;
            // An empty or unparsable entry becomes 0, which skips the range check entirely. Any
            // other value must fall within 576–1500, so 1400 passes and 500 is rejected.
            if (int.TryParse(this.mtuTextBox.Text.Trim(), out mtu) == false)
            {
                mtu = 0;
            }
            if (mtu != 0)
            {
                if (mtu < 576 || mtu > 1500)
                {
                    wMessageBox.show(this, "MTU는 576 이상 1500 이하이어야 합니다.", "MTU 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.mtuTextBox.Focus();
                    this.mtuTextBox.SelectAll();
                    return;
                }
            }
            this.mtuTextBox.Text = mtu.ToString();

            // Like permanentWritebackPath, this is stored as the combo's selected index.
            int linkSpeedAutoReboot = this.linkSpeedAutoRebootComboBox.SelectedIndex;

            int autoRestartTimeHour = 0;
            int autoRestartTimeMinute = 0;

            string autoRestartTimeText = this.serverAutoRestartTimeTextBox.Text.Trim();

            if (autoRestartTimeText.Length > 0)
            {
                // The text must be exactly five characters with ':' at position 2, and the
                // two-digit parts must lie within 0–23 and 0–59. For example, "9:30" fails on
                // length, "24:00" fails on the hour, and "09:30" passes. The out parameters are
                // only meaningful when this whole condition is false.
                if (autoRestartTimeText.Length != 5
                    || autoRestartTimeText[2] != ':'
                    || int.TryParse(autoRestartTimeText.Substring(0, 2), out autoRestartTimeHour) == false
                    || autoRestartTimeHour < 0
                    || autoRestartTimeHour > 23
                    || int.TryParse(autoRestartTimeText.Substring(3, 2), out autoRestartTimeMinute) == false
                    || autoRestartTimeMinute < 0
                    || autoRestartTimeMinute > 59)
                {
                    wMessageBox.show(this, "서버 자동 재실행 시각은 00:00 형태여야 합니다.", "서버 자동 재실행 시각 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.serverAutoRestartTimeTextBox.Focus();
                    this.serverAutoRestartTimeTextBox.SelectAll();
                    return;
                }
            }

            // Converted to minutes since midnight, e.g. "09:30" becomes 9*60+30 = 570 and "23:59"
            // becomes 1439. A blank box gives null, which means no scheduled restart.
            int? autoRestartTime = autoRestartTimeText.Length > 0 ? autoRestartTimeHour * 60 + autoRestartTimeMinute : null;

            bool customBootLogo = this.customBootLogoComboBox.SelectedIndex != 0;

            // The anonymous object's property names become the JSON keys, so renaming any of these
            // locals changes the request the server receives.
            string content = wJson.serialize(new
            {
                _storeId = store._id,
                recovery = new
                {
                    autoRestartTime,
                    customBootLogo,
                    dhcpDiscoverResponseCount,
                    isDhcpDisabled,
                    isPxeInputDisabled,
                    linkSpeedAutoReboot,
                    maxSsdVhdTransfer,
                    mtu,
                    permanentWritebackPath,
                    personalPath,
                    useDiskSingleThread,
                    useVideoReg,
                    writebackPath,
                    writebackResetSize = (ulong)(writebackResetSize * 1024 * 1024 * 1024),
                    writebackResetTimer,
                }
            });

            // Disabling the control stops a second click or further edits while the request is
            // pending. It is re-enabled whatever the outcome.
            this.IsEnabled = false;

            wHttpClientContext context = new wHttpClientContext
            {
                requestContent = content,
                requestContentType = "application/json",
                requestTimeout = 10 * 1000,
            };
            context.addRequestHeader("__auth", App.auth);
            // The request uses a 10 second timeout and carries the manager's auth header. On
            // success nothing is shown and the local Store object is not updated here.
            await norveRio.wHttpClient.request("https", App.domainSet, "/Manager/StoreRecoveryUpdate", App.httpSuccessStatus, context);

            this.IsEnabled = true;

            // A failed request leaves the normalized text in the boxes, so the user can retry
            // without retyping.
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"수정을 실패하였습니다. ({context.responseStatusCode})", "수정 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void diskListViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu contextMenu = (ContextMenu)sender;

            // For non-admin managers the menu is closed as soon as it opens, so none of the disk
            // actions can be reached.
            if (App.managerType != ManagerType.Admin)
            {
                contextMenu.IsOpen = false;
            }
            else
            {
                // Items are taken by position. Positions 2 and 7 are skipped and never cast to
                // MenuItem, so inserting or reordering menu entries breaks these casts.
                int i = 0;
                MenuItem add = (MenuItem)contextMenu.Items[i++];
                MenuItem delete = (MenuItem)contextMenu.Items[i++];
                ++i;
                MenuItem createChildDisk = (MenuItem)contextMenu.Items[i++];
                MenuItem mergeChildDisk = (MenuItem)contextMenu.Items[i++];
                MenuItem recreateDisk = (MenuItem)contextMenu.Items[i++];
                MenuItem compactDisk = (MenuItem)contextMenu.Items[i++];
                ++i;
                MenuItem memo = (MenuItem)contextMenu.Items[i++];

                List<Disk> disks = App.getSelectedItems<Disk>(this.diskListView);

                // Add is never disabled. Merge additionally requires a parent disk that has
                // exactly one child. Compact needs at least one selected file disk that has no
                // children, which is the same filter the compact handler applies.
                delete.IsEnabled = disks.Count > 0;
                createChildDisk.IsEnabled = disks.Count == 1 && disks[0].type == DiskType.File;
                mergeChildDisk.IsEnabled = disks.Count == 1 && disks[0].type == DiskType.File && disks[0].parentKey != 0 && disks[0].parent?.getChildren()?.Count == 1;
                recreateDisk.IsEnabled = disks.Count == 1 && disks[0].type == DiskType.File;
                compactDisk.IsEnabled = disks.Count(i => i.type == DiskType.File && i.children.Count == 0) > 0;
                memo.IsEnabled = disks.Count == 1;
            }
        }

        /// <summary>
        /// The flow is: choose a disk type, then choose a server, then pick drives or files on that
        /// server. Each pick becomes a new Disk with a fresh key, and all of them are posted
        /// together to /Manager/DiskAdd. Cancelling any dialog ends the flow without a request.
        /// </summary>
        private async void diskListViewContextMenuAdd_Click(object sender, RoutedEventArgs e)
        {
            Store? store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            DiskAddWindow window = new DiskAddWindow { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            if (window.DialogResult != true)
            {
                return;
            }

            ServerSelectWindow serverSelectWindow = new ServerSelectWindow
            {
                Owner = Window.GetWindow(this),
                servers = store.servers,
            };
            // The server dialog is skipped only when the store has exactly one server and that
            // server is online. In every other case the user must choose one.
            if (store.servers?.Count == 1 && store.servers[0].live.isOnline == true)
            {
                serverSelectWindow.server = store.servers[0];
            }
            else if (serverSelectWindow.ShowDialog() != true)
            {
                return;
            }
            Server selectedServer = serverSelectWindow.server;

            List<Disk> disks = null;

            switch (window.diskType)
            {
                case DiskType.Physical:
                    {
                        DiskPhysicalWindow w = new DiskPhysicalWindow
                        {
                            Owner = Window.GetWindow(this),
                            server = selectedServer,
                        };
                        if (w.ShowDialog() != true)
                        {
                            return;
                        }

                        // Physical drives already registered with the same drive index in the same
                        // server group are dropped silently. If every chosen drive is already
                        // registered, an empty list is still posted.
                        w.diskLives = w.diskLives.Where(i => store.recovery?.disks?.Find(j => j.type == DiskType.Physical && j.physicalDrive == i.index && j.serverGroupId == selectedServer.groupId) == null).ToList();

                        // Each new disk gets its key from store.getNewDiskKey. The collision check
                        // after the switch rejects the whole batch if any of these keys matches an
                        // existing disk.
                        disks = w.diskLives.Select(i => new Disk { key = store.getNewDiskKey(App.random), physicalDrive = i.index, type = DiskType.Physical }).ToList();
                    }
                    break;

                case DiskType.Logical:
                    {
                        DiskLogicalWindow w = new DiskLogicalWindow
                        {
                            Owner = Window.GetWindow(this),
                            server = selectedServer,
                        };
                        if (w.ShowDialog() != true)
                        {
                            return;
                        }

                        // Same duplicate filter as for physical drives, but matched on the logical
                        // drive value within the selected server's group.
                        w.drives = w.drives.Where(i => store.recovery?.disks?.Find(j => j.type == DiskType.Logical && j.logicalDrive == i.drive && j.serverGroupId == selectedServer.groupId) == null).ToList();

                        disks = w.drives.Select(i => new Disk { key = store.getNewDiskKey(App.random), logicalDrive = i.drive, type = DiskType.Logical }).ToList();
                    }
                    break;

                case DiskType.File:
                    {
                        // The filter keeps directories, so the user can browse, along with names
                        // ending in ".vhd" in any letter case. File disks get no duplicate-path
                        // check, so the same file can be added twice.
                        RemoteFileSelectWindow w = new RemoteFileSelectWindow
                        {
                            filter = (dirFiles) => dirFiles.Where(i => i.isDirectory == true || i.name?.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase) == true).ToArray(),
                            mode = RemoteFileSelectWindow.Mode.FileSelect,
                            Owner = Window.GetWindow(this),
                            pattern = "*.vhd",
                            server = serverSelectWindow.server,
                        };
                        if (w.ShowDialog() != true)
                        {
                            return;
                        }

                        // One Disk is created per selected file name.
                        disks = w.fileNames.Select(i => new Disk { filePath = i, key = store.getNewDiskKey(App.random), type = DiskType.File }).ToList();
                    }
                    break;
            }

            // disks stays null only when window.diskType matches none of the three cases.
            if (disks == null)
            {
                return;
            }

            // If any new key already exists in the store's disk list, the handler returns silently
            // and nothing is sent.
            if (store.recovery?.disks?.Find(i => disks.Find(j => j.key == i.key) != null) != null)
            {
                return;
            }

            this.IsEnabled = false;

            string url = "/Manager/DiskAdd";
            // Every disk is tagged with the chosen server's group id. parentKey is not part of
            // this payload.
            string content = wJson.serialize(new { _storeId = store._id, recovery = new { disks = disks.Select(i => new { filePath = i.filePath, key = i.key, logicalDrive = i.logicalDrive, memo = i.memo, physicalDrive = i.physicalDrive, serverGroupId = selectedServer.groupId, type = i.type }) } });

            wHttpClientContext context = new wHttpClientContext
            {
                requestContent = content,
                requestContentType = "application/json",
                requestTimeout = 10 * 1000,
            };
            context.addRequestHeader("__auth", App.auth);
            await norveRio.wHttpClient.request("https", App.domainSet, url, App.httpSuccessStatus, context);

            this.IsEnabled = true;

            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"디스크 추가를 실패하였습니다. ({context.responseStatusCode})", "추가 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Detaches the selected disks by posting their keys to /Manager/DiskDelete. The local disk
        /// list is not changed here.
        /// </summary>
        private async void diskListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            Store? store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            List<Disk> disks = App.getSelectedItems<Disk>(this.diskListView);
            if (disks.Count < 1)
            {
                return;
            }

            // The default button is No, so pressing Enter cancels.
            if (wMessageBox.show(this, $"선택된 {disks.Count}개의 디스크를 연결 해제하시겠습니까?", "연결 해제 확인", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // Finds clients whose disk settings reference any selected key, for use in a second
            // confirmation. When store.clients is null the result is null and the second prompt is
            // skipped.
            List<Client>? clients = store.clients?.Where(i => i.recovery?.diskSettings?.Find(j => disks.Find(k => k.key == j.diskKey) != null) != null).ToList();
            if (clients?.Count > 0)
            {
                if (wMessageBox.show(this, $"연결 해제하려는 디스크의 설정이 적용된 {clients.Count}개의 클라이언트가 존재합니다. 계속 진행하시겠습니까?", "연결 해제 확인", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            this.IsEnabled = false;

            string url = "/Manager/DiskDelete";
            string content = wJson.serialize(new { _storeId = store._id, diskKeys = disks.Select(i => i.key) });

            wHttpClientContext context = new wHttpClientContext
            {
                requestContent = content,
                requestContentType = "application/json",
                requestTimeout = 10 * 1000,
            };
            context.addRequestHeader("__auth", App.auth);
            await wHttpClient.request("https", App.domainSet, url, App.httpSuccessStatus, context);

            this.IsEnabled = true;

            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"연결 해제를 실패하였습니다. ({context.responseStatusCode})", "연결 해제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void diskListViewContextMenuCreateChildDisk_Click(object sender, RoutedEventArgs e)
        {
            Store? store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            // Non-file disks are filtered out first, so a selection of one file disk plus a
            // physical disk still counts as exactly one.
            List<Disk> disks = App.getSelectedItems<Disk>(this.diskListView).Where(i => i.type == DiskType.File).ToList();
            if (disks.Count != 1)
            {
                return;
            }
            if (disks[0].type != DiskType.File)
            {
                return;
            }

            CreateChildDiskWindow window = new CreateChildDiskWindow
            {
                Owner = Window.GetWindow(this),
                parentDisk = disks[0],
                store = store,
            };
            if (window.ShowDialog() != true)
            {
                return;
            }

            // The create command is carried out by a server of the parent disk's group, so at
            // least one server in that group must be online.
            if (store.servers?.Any(i => i.groupId == disks[0].serverGroupId && i.live.isOnline == true) != true)
            {
                wMessageBox.show(this, $"현재 {disks[0].serverGroupId}번 그룹의 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The create command goes out before the child is registered. The registration request
            // below does not depend on the command's outcome, and nothing here undoes the command
            // if registration fails.
            Wmsc.sendRecoveryServerVhdCreateChild(store._id, disks[0].key, window.diskFileName, DateTime.UtcNow);

            this.IsEnabled = false;

            string url = "/Manager/DiskAdd";
            string content = wJson.serialize(new
            {
                _storeId = store._id,
                recovery = new
                {
                    disks = new object[]
                    {
                        new
                        {
                            // The child file is placed next to its parent, e.g. parent
                            // "D:\vhd\base.vhd" with name "child.vhd" gives "D:\vhd\child.vhd".
                            // The child inherits the parent's server group, and parentKey links it
                            // to the parent.
                            filePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(disks[0].filePath), window.diskFileName),
                            key = store.getNewDiskKey(App.random),
                            parentKey = disks[0].key,
                            serverGroupId = disks[0].serverGroupId,
                            type = DiskType.File,
                        }
                    },
                },
            });

            wHttpClientContext context = new wHttpClientContext
            {
                requestContent = content,
                requestContentType = "application/json",
                requestTimeout = 10 * 1000,
            };
            context.addRequestHeader("__auth", App.auth);
            await norveRio.wHttpClient.request("https", App.domainSet, url, App.httpSuccessStatus, context);

            this.IsEnabled = true;

            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"자식 디스크 생성을 실패하였습니다. ({context.responseStatusCode})", "자식 디스크 생성 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void diskListViewContextMenuMergeChildDisk_Click(object sender, RoutedEventArgs e)
        {
            Store? store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            List<Disk> disks = App.getSelectedItems<Disk>(this.diskListView);
            // This handler checks only count, type and a nonzero parentKey. It does not check the
            // single-child rule that the menu applies.
            if (disks.Count != 1 || disks[0].type != DiskType.File || disks[0].parentKey == 0)
            {
                return;
            }

            if (store.servers?.Any(i => i.groupId == disks[0].serverGroupId && i.live.isOnline == true) != true)
            {
                wMessageBox.show(this, $"현재 {disks[0].serverGroupId}번 그룹의 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (wMessageBox.show(this, $"{disks[0].name} 디스크를 부모 디스크에 병합하시겠습니까?\r\n\r\n병합된 자식 디스크는 연결 해제됩니다.", "자식 디스크 병합 확인", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // After the merge the child file no longer exists, so the child first leaves the
            // store's disk list the way the detach handler removes disks, and the file is merged
            // only when the web server has accepted that.
            this.IsEnabled = false;

            string url = "/Manager/DiskDelete";
            string content = wJson.serialize(new { _storeId = store._id, diskKeys = new[] { disks[0].key } });

            wHttpClientContext context = new wHttpClientContext
            {
                requestContent = content,
                requestContentType = "application/json",
                requestTimeout = 10 * 1000,
            };
            context.addRequestHeader("__auth", App.auth);
            await wHttpClient.request("https", App.domainSet, url, App.httpSuccessStatus, context);

            this.IsEnabled = true;

            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"자식 디스크 병합을 실패하였습니다. ({context.responseStatusCode})", "자식 디스크 병합 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Sends the child's key together with its parent's key. This line is reached only
            // after the detach request returned OK.
            Wmsc.sendRecoveryServerVhdMerge(store._id, disks[0].key, disks[0].parentKey);
        }

        /// <summary>
        /// Recreation has no web API call: it is a single Wmsc command carrying the disk key and
        /// the current UTC time. The disk keeps its key and entry in the list.
        /// </summary>
        private void diskListViewContextMenuRecreateDisk_Click(object sender, RoutedEventArgs e)
        {
            Store? store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            List<Disk> disks = App.getSelectedItems<Disk>(this.diskListView);
            if (disks.Count != 1 || disks[0].type != DiskType.File)
            {
                return;
            }

            if (store.servers?.Any(i => i.groupId == disks[0].serverGroupId && i.live.isOnline == true) != true)
            {
                wMessageBox.show(this, $"현재 {disks[0].serverGroupId}번 그룹의 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (wMessageBox.show(this, $"{disks[0].name} 디스크를 재생성하시겠습니까?\r\n\r\n디스크에 저장된 내용은 모두 삭제됩니다.", "디스크 재생성 확인", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            Wmsc.sendRecoveryServerVhdReset(store._id, disks[0].key, DateTime.UtcNow);
        }

        private void diskListViewContextMenuCompactDisk_Click(object sender, RoutedEventArgs e)
        {
            Store? store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            // Only file disks without children are compacted, as the menu's enable rule counts them.
            List<Disk> disks = App.getSelectedItems<Disk>(this.diskListView).Where(i => i.type == DiskType.File && i.children.Count == 0).ToList();
            if (disks.Count < 1)
            {
                return;
            }

            // A single disk whose group has no online server blocks the whole batch. For example,
            // with disks in groups 1 and 2 and only group 1 online, the message names group 2 and
            // nothing is sent.
            Disk? offlineDisk = disks.Find(j => store.servers?.Any(i => i.groupId == j.serverGroupId && i.live.isOnline == true) != true);
            if (offlineDisk != null)
            {
                wMessageBox.show(this, $"현재 {offlineDisk.serverGroupId}번 그룹의 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (wMessageBox.show(this, $"선택된 {disks.Count}개의 디스크를 압축하시겠습니까?", "디스크 압축 확인", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // All keys go in one command rather than one command per disk.
            Wmsc.sendRecoveryServerVhdCompact(store._id, disks.Select(i => i.key).ToList());
        }

        private async void diskListViewContextMenuMemo_Click(object sender, RoutedEventArgs e)
        {
            Store? store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            List<Disk> disks = App.getSelectedItems<Disk>(this.diskListView);
            if (disks.Count != 1)
            {
                return;
            }

            MemoWindow window = new MemoWindow
            {
                memo = disks[0].memo,
                Owner = Window.GetWindow(this),
            };
            if (window.ShowDialog() != true)
            {
                return;
            }

            // An empty memo is stored as null. The local disk object takes the memo once the
            // server has stored it.
            string? memo = window.memo?.Length > 0 ? window.memo : null;

            this.IsEnabled = false;

            string url = "/Manager/DiskMemoUpdate";
            // This request is form-encoded rather than JSON, so the memo text is escaped.
            string content = $"_storeId={store._id}&diskKey={disks[0].key}&diskMemo={HttpUtility.UrlEncode(memo)}";

            wHttpClientContext context = new wHttpClientContext
            {
                requestContent = content,
                requestTimeout = 10 * 1000,
            };
            context.addRequestHeader("__auth", App.auth);
            // No content type is set for this request, unlike the JSON posts above.
            await norveRio.wHttpClient.request("https", App.domainSet, url, App.httpSuccessStatus, context);

            this.IsEnabled = true;

            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"수정을 실패하였습니다. ({context.responseStatusCode})", "수정 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // The local memo is changed only after an OK response, so a failed save leaves the
                // list showing the old memo.
                disks[0].memo = memo;
            }
        }

        private void diskListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Fires whenever the DataContext changes. A context that is not a Store leaves every
        /// control as it was, keeping the previous store's values visible.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Store? store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            this.writebackPathTextBox.Text = store.recovery?.writebackPath;
            // Stored bytes are shown as gigabytes, e.g. 21474836480 becomes "20". With no recovery
            // object the nullable result prints as an empty string, which editButton_Click would
            // then save as 20.
            this.writebackResetSizeTextBox.Text = (store.recovery?.writebackResetSize / 1024.0 / 1024.0 / 1024.0).ToString();
            this.writebackResetTimerTextBox.Text = store.recovery?.writebackResetTimer.ToString();
            this.personalPathTextBox.Text = store.recovery?.personalPath;
            this.dhcpComboBox.SelectedIndex = store.recovery?.isDhcpDisabled == true ? 0 : 1;
            // A stored 0 shows as an empty box. editButton_Click parses an empty box back to 0, so
            // the value survives a round trip.
            this.dhcpDiscoverResponseCountTextBox.Text = store.recovery?.dhcpDiscoverResponseCount > 0 ? store.recovery?.dhcpDiscoverResponseCount.ToString() : null;
            this.pxeInputComboBox.SelectedIndex = store.recovery?.isPxeInputDisabled == true ? 0 : 1;
            this.useDiskSingleThreadComboBox.SelectedIndex = store.recovery?.useDiskSingleThread == true ? 0 : 1;
            this.videoRegComboBox.SelectedIndex = store.recovery?.useVideoReg == true ? 1 : 0;
            // A missing recovery object falls back to index 0 for the index-valued combos.
            this.permanentWritebackPathComboBox.SelectedIndex = store.recovery?.permanentWritebackPath ?? 0;
            this.maxSsdVhdTransferTextBox.Text = store.recovery?.maxSsdVhdTransfer.ToString();
            // As with the DHCP response count, a stored 0 is shown as blank, and editButton_Click
            // turns blank back into 0.
            this.mtuTextBox.Text = store.recovery?.mtu > 0 ? store.recovery?.mtu.ToString() : null;
            this.linkSpeedAutoRebootComboBox.SelectedIndex = store.recovery?.linkSpeedAutoReboot ?? 0;
            // Minutes since midnight are shown as zero-padded HH:MM, e.g. 570 becomes "09:30". A
            // null value leaves the box empty, which editButton_Click saves as null again.
            this.serverAutoRestartTimeTextBox.Text = store.recovery?.autoRestartTime != null ? $"{store.recovery?.autoRestartTime / 60:D2}:{store.recovery?.autoRestartTime % 60:D2}" : null;
            this.customBootLogoComboBox.SelectedIndex = store.recovery?.customBootLogo == true ? 1 : 0;

            // Only admins see the disk list. For other managers the disk grid is collapsed, which
            // matches the context menu closing itself for them.
            if (App.managerType == ManagerType.Admin)
            {
                this.diskListView.ItemsSource = store?.recovery?.disks;
                // The "no disks" message shows when the list is missing or empty. Hidden rather
                // than Collapsed keeps its layout space.
                this.diskMessageTextBlock.Visibility = store != null && store.recovery?.disks?.Count > 0 ? Visibility.Hidden : Visibility.Visible;
            }
            else
            {
                this.diskGrid.Visibility = Visibility.Collapsed;
            }
        }
    }
}
