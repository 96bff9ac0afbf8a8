/*
 * Shows a store's stream-cloud settings and lets the user change whether outside connections are
 * allowed and manage the store's WireGuard tunnel configs. Each edit is sent as a JSON POST with
 * the app's auth header to a /Manager endpoint, and the control stays disabled until the response
 * arrives. Add and edit collect their values through WireGuardConfigWindow, while delete sends
 * only the ids of the selected rows. Connect writes the single selected config as a WireGuard
 * config file, starts the bundled wireguard.exe to install it as a tunnel service, and deletes the
 * file shortly afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using norveRio;

namespace GalleZo._Store
{
    /// <summary>
    /// SettingStreamCloudControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SettingStreamCloudControl : UserControl
    {
        public SettingStreamCloudControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the UI from the new DataContext whenever it is a Syravan.Store; any other value,
        /// including null, leaves the current controls unchanged.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is not Syravan.Store store)
            {
                return;
            }

            {
                // The combo box uses index 0 for off and 1 for on, and a missing streamCloud
                // counts as off, so it selects index 0.
                if (store.streamCloud?.allowConnections ?? false)
                {
                    allowConnectionsComboBox.SelectedIndex = 1;
                }
                else
                {
                    allowConnectionsComboBox.SelectedIndex = 0;
                }
            }

            {
                // Binds the list view to the store's collection; a null streamCloud gives a null
                // ItemsSource, which empties the list.
                wireGuardConfigListView.ItemsSource = store.streamCloud?.wireGuardConfigs;
            }
        }

        private void allowConnectionsTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "외부 접속을 허용합니다.\r\n\r\n외부 접속을 허용하면 썬샤인이 실행되고, 문라이트의 접속을 받을 수 있게 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Sends the combo box choice as {_id, allowConnections: {value}} to
        /// StoreStreamCloudUpdate. Success only ends the method, and nothing in the UI is reloaded
        /// here.
        /// </summary>
        private async void editButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Syravan.Store store)
            {
                return;
            }

            {
                // Any index other than 0 counts as true, so a third item would also mean on.
                bool value = allowConnectionsComboBox.SelectedIndex != 0;
                string requestContent = wJson.serialize(new
                {
                    _id = store._id,
                    allowConnections = new
                    {
                        value = value
                    }
                });

                // Disabling the whole control stops a second click from sending overlapping
                // requests while the await is pending.
                IsEnabled = false;

                wHttpClientContext httpClientContext = new wHttpClientContext()
                {
                    requestContent = requestContent,
                    requestContentType = "application/json",
                    requestTimeout = 10 * 1000,
                };
                httpClientContext.addRequestHeader("__auth", App.auth);
                await wHttpClient.request("https", App.domainSet, "/Manager/StoreStreamCloudUpdate", App.httpSuccessStatus, httpClientContext);

                IsEnabled = true;

                // Only 200 OK counts as success. Any other status, such as 401, is shown to the
                // user in parentheses.
                if (httpClientContext.responseStatusCode != HttpStatusCode.OK)
                {
                    wMessageBox.show(this, $"수정을 실패하였습니다. ({httpClientContext.responseStatusCode})", "수정 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }

        /// <summary>
        /// Sets which menu items are enabled from the current selection each time the menu opens.
        /// Items are looked up by position, so the XAML order must stay add, edit, delete, one
        /// non-MenuItem entry, then connect, or the casts throw.
        /// </summary>
        private void wireGuardConfigListViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            int idx = 0;
            ContextMenu contextMenu = (ContextMenu)sender;
            MenuItem addMenuItem = (MenuItem)contextMenu.Items[idx++];
            MenuItem editMenuItem = (MenuItem)contextMenu.Items[idx++];
            MenuItem deleteMenuItem = (MenuItem)contextMenu.Items[idx++];
            // Position 3 is skipped without a cast because it is not a MenuItem.
            idx++;
            MenuItem connectMenuItem = (MenuItem)contextMenu.Items[idx++];

            List<Syravan.WireGuardConfig> wireGuardConfigs = App.getSelectedItems<Syravan.WireGuardConfig>(wireGuardConfigListView);

            // Add and delete follow App.managerTypeVisibility, while edit and connect stay visible
            // and depend only on the selection.
            addMenuItem.Visibility = App.managerTypeVisibility;

            editMenuItem.IsEnabled = wireGuardConfigs.Count > 0;
            deleteMenuItem.IsEnabled = wireGuardConfigs.Count > 0;
            deleteMenuItem.Visibility = App.managerTypeVisibility;

            // Connect needs exactly one row, so with two rows selected, edit and delete are
            // enabled but connect is not.
            connectMenuItem.IsEnabled = wireGuardConfigs.Count == 1;
        }

        private async void wireGuardConfigListViewContextMenuAdd_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Syravan.Store store)
            {
                return;
            }

            {
                // No wireGuardConfigs is passed, so the dialog opens empty and fills in a one-item
                // list on OK.
                WireGuardConfigWindow window = new WireGuardConfigWindow()
                {
                    Owner = Window.GetWindow(this),
                };
                if (window.ShowDialog() != true)
                {
                    return;
                }

                IsEnabled = false;

                // Add sends no _id for each config. Fields are copied as they come from the
                // dialog, and persistentKeepalive is already parsed and defaulted to 25.
                string requestContent = wJson.serialize(new
                {
                    _id = store._id,
                    wireGuardConfigs = window.wireGuardConfigs?.Select(i => new
                    {
                        name = i.name,
                        address = i.address,
                        privateKey = i.privateKey,
                        allowedIps = i.allowedIps,
                        endpoint = i.endpoint,
                        persistentKeepalive = i.persistentKeepalive,
                        publicKey = i.publicKey,
                    }),
                });
                wHttpClientContext httpClientContext = new wHttpClientContext()
                {
                    requestContent = requestContent,
                    requestContentType = "application/json",
                    requestTimeout = 10 * 1000,
                };
                httpClientContext.addRequestHeader("__auth", App.auth);
                await wHttpClient.request("https", App.domainSet, "/Manager/WireGuardConfigAdd", App.httpSuccessStatus, httpClientContext);

                IsEnabled = true;

                if (httpClientContext.responseStatusCode != HttpStatusCode.OK)
                {
                    wMessageBox.show(this, $"WireGuard 접속 설정 추가를 실패하였습니다. ({httpClientContext.responseStatusCode})", "추가 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }

        private async void wireGuardConfigListViewContextMenuEdit_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Syravan.Store store)
            {
                return;
            }

            {
                // Passes the selected rows so the dialog can show shared values and update them.
                // The edit menu item is only enabled when at least one row is selected.
                WireGuardConfigWindow window = new WireGuardConfigWindow()
                {
                    Owner = Window.GetWindow(this),
                    wireGuardConfigs = App.getSelectedItems<Syravan.WireGuardConfig>(wireGuardConfigListView),
                };
                if (window.ShowDialog() != true)
                {
                    return;
                }

                IsEnabled = false;

                // Unlike add, each entry carries its _id so the server can match it. Fields left
                // at the dialog's multiple-value marker keep their existing values in these
                // objects.
                string requestContent = wJson.serialize(new
                {
                    _id = store._id,
                    wireGuardConfigs = window.wireGuardConfigs?.Select(i => new
                    {
                        _id = i._id,
                        name = i.name,
                        address = i.address,
                        privateKey = i.privateKey,
                        allowedIps = i.allowedIps,
                        endpoint = i.endpoint,
                        persistentKeepalive = i.persistentKeepalive,
                        publicKey = i.publicKey,
                    }),
                });
                wHttpClientContext httpClientContext = new wHttpClientContext()
                {
                    requestContent = requestContent,
                    requestContentType = "application/json",
                    requestTimeout = 10 * 1000,
                };
                httpClientContext.addRequestHeader("__auth", App.auth);
                await wHttpClient.request("https", App.domainSet, "/Manager/WireGuardConfigUpdate", App.httpSuccessStatus, httpClientContext);

                IsEnabled = true;

                if (httpClientContext.responseStatusCode != HttpStatusCode.OK)
                {
                    wMessageBox.show(this, $"WireGuard 접속 설정 수정을 실패하였습니다. ({httpClientContext.responseStatusCode})", "수정 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }

        private async void wireGuardConfigListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Syravan.Store store)
            {
                return;
            }

            {
                List<Syravan.WireGuardConfig> wireGuardConfigs = App.getSelectedItems<Syravan.WireGuardConfig>(wireGuardConfigListView);


                // n0 formats the count with group separators, for example 1,234. Any answer other
                // than Yes cancels the delete before anything is sent.
                MessageBoxResult result = wMessageBox.show(this, $"WireGuard 접속 설정 {wireGuardConfigs.Count:n0}개를 삭제합니다.\r\n\r\n계속하시겠습니까?", "WireGuard 접속 설정 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                IsEnabled = false;

                // Delete needs only the store id and each selected config's _id.
                string requestContent = wJson.serialize(new
                {
                    _id = store._id,
                    wireGuardConfigs = wireGuardConfigs.Select(i => new
                    {
                        _id = i._id
                    }),
                });
                wHttpClientContext httpClientContext = new wHttpClientContext()
                {
                    requestContent = requestContent,
                    requestContentType = "application/json",
                    requestTimeout = 10 * 1000,
                };
                httpClientContext.addRequestHeader("__auth", App.auth);
                await wHttpClient.request("https", App.domainSet, "/Manager/WireGuardConfigDelete", App.httpSuccessStatus, httpClientContext);

                IsEnabled = true;

                if (httpClientContext.responseStatusCode != HttpStatusCode.OK)
                {
                    wMessageBox.show(this, $"WireGuard 접속 설정 삭제를 실패하였습니다. ({httpClientContext.responseStatusCode})", "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }

        /// <summary>
        /// Turns the single selected config into a WireGuard config file and installs it as a
        /// tunnel through the bundled wireguard.exe.
        /// </summary>
        private async void wireGuardConfigListViewContextMenuConnect_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Syravan.Store store)
            {
                return;
            }

            {
                List<Syravan.WireGuardConfig> wireGuardConfigs = App.getSelectedItems<Syravan.WireGuardConfig>(wireGuardConfigListView);
                // This repeats the menu's one-selection rule, because the handler reads index 0
                // below.
                if (wireGuardConfigs.Count != 1)
                {
                    return;
                }

                // When the disconnect call returns a positive number, there is a half-second pause
                // before the new tunnel is installed.
                if (await App.disconnectWireGuard() > 0)
                {
                    await Task.Delay(500);
                }

                {
                    // Builds the standard WireGuard INI layout, with the local key and address
                    // under [Interface] and the remote side under [Peer]. A null
                    // persistentKeepalive is written as an empty value.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine($"[Interface]");
                    sb.AppendLine($"PrivateKey = {wireGuardConfigs[0].privateKey}");
                    sb.AppendLine($"Address = {wireGuardConfigs[0].address}");
                    sb.AppendLine();
                    sb.AppendLine($"[Peer]");
                    sb.AppendLine($"PublicKey = {wireGuardConfigs[0].publicKey}");
                    sb.AppendLine($"AllowedIPs = {wireGuardConfigs[0].allowedIps}");
                    sb.AppendLine($"Endpoint = {wireGuardConfigs[0].endpoint}");
                    sb.AppendLine($"PersistentKeepalive = {wireGuardConfigs[0].persistentKeepalive}");

                    try
                    {
                        // The file is written under baseDirectory/WireGuard next to wireguard.exe
                        // and overwrites any earlier wg.conf.
                        string configFileName = Path.Combine(wCommon.baseDirectory, "WireGuard", "wg.conf");

                        await File.WriteAllTextAsync(configFileName, sb.ToString());

                        using (Process process = new Process())
                        {
                            // The path is wrapped in quotes so a base directory containing spaces
                            // stays a single argument.
                            process.StartInfo = new ProcessStartInfo()
                            {
                                Arguments = "/installtunnelservice \"" + configFileName + "\"",
                                FileName = Path.Combine(wCommon.baseDirectory, "WireGuard", "wireguard.exe"),
                            };
                            process.Start();

                            // The process is not awaited, so this one-second delay is the only
                            // time it has to read wg.conf before the file is deleted.
                            await Task.Delay(1000);
                            File.Delete(configFileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from writing, starting or deleting all end up here and are shown
                        // with the exception message. The HTTP handlers have no such catch.
                        wMessageBox.show(this, $"WireGuard 접속을 실패하였습니다. ({ex.Message})", "접속 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
