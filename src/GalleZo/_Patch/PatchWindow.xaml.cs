/*
 * Shows a list of games and their patch status for one or more servers, and sends patch commands
 * for the selected games to every server in the window. On load it fills the list with copies of
 * the application's game data, refreshes it once in the background, and registers itself with each
 * server's live state. A 500 ms timer re-checks whether any server is online and, for a
 * single-server window, asks that server for its patch status; setAppDatas writes the server's
 * answer into the listed items. A window with exactly one server shows per-game status and
 * supports copy/paste of source paths and drive cleanup; with several servers, per-game status is
 * replaced by a shared message and the action buttons depend only on selection and connectivity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syravan;
using norveRio;

namespace GalleZo._Patch
{
    public partial class PatchWindow : Window
    {
        /// <summary>
        /// Created in Window_Loaded and stopped and disposed in Window_Closed; Elapsed runs on a
        /// thread-pool thread, so UI work inside it goes through the Dispatcher.
        /// </summary>
        private System.Timers.Timer? timer;

        /// <summary>
        /// Working list bound to gameListView; refresh and setAppDatas write per-window status into
        /// these items.
        /// </summary>
        public List<AppData> appDatas = [];
        /// <summary>
        /// Set by whoever opens the window; whether it holds exactly one server decides most of the
        /// behaviour below.
        /// </summary>
        public List<Server> servers = [];

        /// <summary>
        /// Key under which the window is stored in WindowMap; Window_Closed removes that entry.
        /// </summary>
        public required string windowName;

        /// <summary>
        /// Counter used by searchTextBox_TextChanged so that only the last keystroke in a burst
        /// triggers a refresh.
        /// </summary>
        private int searchTextBoxIndex;

        /// <summary>
        /// Static, so paths copied in one PatchWindow can be pasted into another window, such as
        /// one for a different server.
        /// </summary>
        private static List<AppDataPathCopy> copiedAppDataPaths = [];

        public PatchWindow()
        {
            InitializeComponent();

            _ = new wListViewColumnResizer(this.gameListView);
            // Ascending default, followed by sort keys with their own directions: priority and
            // name ascending; state, revision, revision time, patch size, total size and receive
            // speed descending.
            _ = new wListViewColumnSorter(this.gameListView, ListSortDirection.Ascending, new wListViewColumnSorter.Sort("priority", ListSortDirection.Ascending), new wListViewColumnSorter.Sort("name", ListSortDirection.Ascending), new wListViewColumnSorter.Sort("stateInt", ListSortDirection.Descending), new wListViewColumnSorter.Sort("revision", ListSortDirection.Descending), new wListViewColumnSorter.Sort("revisionTimeUtc", ListSortDirection.Descending), new wListViewColumnSorter.Sort("patchSize", ListSortDirection.Descending), new wListViewColumnSorter.Sort("totalSize", ListSortDirection.Descending), new wListViewColumnSorter.Sort("recvSpeed", ListSortDirection.Descending));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Appends up to three server names joined with ", " plus a count of the rest; for five
            // servers A to E the suffix is " (A, B, C, +2)".
            Title += $" ({wCommon.arrayConcatenate(servers.Take(3), ", ", i => i.name)}{(servers.Count > 3 ? $", +{servers.Count - 3}" : "")})";

            // Takes the result of clone() for each map entry, so the status this window writes
            // lands on those objects and not on the values held in App.appDataMap.
            appDatas = [.. App.appDataMap.Values.Select(i => i.clone())];
            appDatas.Sort();

            refresh();

            // Fetches the game list in the background; a NotModified reply keeps the current list,
            // otherwise the list is rebuilt from the updated map on the UI thread via App.run.
            _ = Task.Run(async () =>
            {
                if (await AppData.getAppDatas() == HttpStatusCode.NotModified)
                {
                    return;
                }

                App.run(() =>
                {
                    appDatas = [.. App.appDataMap.Values.Select(i => i.clone())];
                    appDatas.Sort();
                    refresh();
                });
            });

            // Each server's patchWindows list is shared, so it is changed only under a lock on the
            // list itself; Window_Closed removes the window the same way.
            foreach (var server in servers)
            {
                lock (server.live.patchWindows)
                {
                    server.live.patchWindows.Add(this);
                }
            }

            // The list is usable only while at least one of the window's servers is online.
            gameListView.IsEnabled = servers.Any(i => i.live.isOnline);
            setButtons();

            // Asks for status right away so the first data does not wait for the first timer tick.
            sendSyravanPatchServerAppDatasRequest();

            timer = new(500);
            timer.Elapsed += (_1, _2) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    gameListView.IsEnabled = servers.Any(i => i.live.isOnline);
                    setButtons();
                });
                // Sent directly from the timer thread, not through the Dispatcher; it returns at
                // once unless the window has exactly one server.
                sendSyravanPatchServerAppDatasRequest();
            };
            timer.Start();
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Stops the timer before unregistering, so no further status requests are sent for a
            // closed window.
            timer?.Stop();
            timer?.Dispose();

            foreach (var server in servers)
            {
                lock (server.live.patchWindows)
                {
                    _ = server.live.patchWindows.Remove(this);
                }
            }

            WindowMap.remove(this.windowName);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window; marking it handled keeps the key from reaching child
            // controls.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        private void sendSyravanPatchServerAppDatasRequest()
        {
            // Status is requested only for a single-server window, because several servers would
            // each report different states for the same game.
            if (servers.Count != 1)
            {
                return;
            }

            Wmsc.sendPatchAppDatasRequest(this.servers[0].wmscId);
        }

        public void refresh()
        {
            // Local copy of the list reference; the keyword filter below may replace it with a
            // filtered list without touching the field.
            var appDatas = this.appDatas;

            // With zero or several servers there is no single state to show, so each item is set
            // to State.None and shows the localized "multiple value" text.
            if (servers.Count != 1)
            {
                foreach (var i in appDatas)
                {
                    i.state = AppData.State.None;
                    i.currentMessage = L.i["TextBlock_MultipleValue"];
                }
            }

            // Lower-cased, split on single spaces, with empty pieces dropped; "  Foo  bar" gives
            // ["foo", "bar"].
            var keywords = searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToList();

            if (keywords.Count > 0)
            {
                // An item stays only if every keyword matches at least one of its destination
                // paths, source paths, idStr, name or priorityStr; for "foo 12" the name must
                // contain "foo" and some field must contain "12".
                appDatas = appDatas.Where(i => keywords.All(k => i.destinationToConfigMap.Keys.Any(j => j.path.Contains(k, StringComparison.OrdinalIgnoreCase)) || i.destinationToSourcePathMap.Values.Any(j => j.Contains(k, StringComparison.OrdinalIgnoreCase)) || i.idStr.Contains(k) || i.name.Contains(k, StringComparison.OrdinalIgnoreCase) || (i.priorityStr?.Contains(k) ?? false))).ToList();
            }

            this.gameListView.ItemsSource = appDatas;
            // Forces the view to re-read the items, since without keywords ItemsSource receives
            // the same list instance it already had.
            this.gameListView.Items.Refresh();

            setButtons();
        }

        public void setAppDatas(string _serverId, List<AppData> appDatas)
        {
            // Ignores status for a server other than this window's only server, and ignores all
            // status in a multi-server window.
            if (this.servers.Count != 1 || this.servers[0]._id != _serverId)
            {
                return;
            }

            foreach (var i in this.appDatas)
            {
                // An item that has no match in the server's list goes back to idle defaults: no
                // state, zero sizes and speed, empty message, and no source paths.
                var j = appDatas.Find(j => j.id == i.id);

                if (j == null)
                {
                    i.state = AppData.State.None;
                    i.isModified = false;
                    i.patchSize = 0;
                    i.recvSpeed = 0;
                    i.currentMessage = "";
                    i.currentGraph = 0;
                    i.destinationToSourcePathMap.Clear();
                }
                else
                {
                    i.state = j.state;
                    i.isModified = j.isModified;
                    i.patchSize = j.patchSize;
                    i.recvSpeed = j.recvSpeed;
                    i.currentMessage = j.currentMessage;
                    i.currentGraph = j.currentGraph;
                    // Built as a new map from the incoming one, so the two items do not share the
                    // same dictionary.
                    i.destinationToSourcePathMap = new(j.destinationToSourcePathMap);
                }

                // Change notifications are raised explicitly for every displayed value, including
                // derived ones such as currentGraphStr and patchSizeStr; the list is not filtered
                // or sorted again here.
                i.changed(nameof(AppData.currentGraph));
                i.changed(nameof(AppData.currentGraphStr));
                i.changed(nameof(AppData.currentInstalledPath));
                i.changed(nameof(AppData.currentMessage));
                i.changed(nameof(AppData.hasCurrentWork));
                i.changed(nameof(AppData.patchSizeStr));
                i.changed(nameof(AppData.recvSpeedStr));
                i.changed(nameof(AppData.stateIcon16));
            }

            this.setButtons();
        }

        private async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Debounce: typing "ab" quickly gives indexes 1 and 2; after 300 ms the first call
            // sees 1 ≠ 2 and does nothing, and only the second refreshes.
            var index = ++this.searchTextBoxIndex;

            await Task.Delay(300);

            if (index == this.searchTextBoxIndex)
            {
                refresh();
            }
        }

        private void gameListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            setButtons();
        }

        private void setButtons()
        {
            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);
            // Every action needs a selection and at least one online server.
            var canOperate = selectedItems.Count > 0 && servers.Any(i => i.live.isOnline);

            // With several servers the items carry no per-server state, so any selection enables
            // the action; with one server at least one selected item must allow it.
            refresh1Button.IsEnabled = canOperate && (servers.Count > 1 || selectedItems.Any(i => i.canScan));
            refresh2Button.IsEnabled = canOperate && (servers.Count > 1 || selectedItems.Any(i => i.canScan));
            downloadButton.IsEnabled = canOperate && (servers.Count > 1 || selectedItems.Any(i => i.canDownload));

            stopButton.IsEnabled = canOperate && (servers.Count > 1 || selectedItems.Any(i => i.canStop));
            startNowButton.IsEnabled = canOperate && (servers.Count > 1 || selectedItems.Any(i => i.isPending));
            undoButton.IsEnabled = canOperate && (servers.Count > 1 || selectedItems.Any(i => i.canUndo));
            deleteButton.IsEnabled = canOperate && (servers.Count > 1 || selectedItems.Any(i => i.canDelete));

            // Drive cleanup depends on neither the selection nor the game states, only on a single
            // online server.
            driveCleanupButton.IsEnabled = this.servers.Count == 1 && servers[0].live.isOnline;
        }

        private void copyPatchPathsButton_Click(object sender, RoutedEventArgs e)
        {
            if (servers.Count != 1)
            {
                wMessageBox.show(this, L.i["MessageBoxMessage_CopyPatchPathsSingleServer"], L.i["MessageBoxTitle_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedAppDatas = App.getSelectedItems<AppData>(this.gameListView);

            if (selectedAppDatas.Count == 0)
            {
                wMessageBox.show(this, L.i["MessageBoxMessage_CopyPatchPathsSelectGames"], L.i["MessageBoxTitle_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var copiedAppDataPaths = new List<AppDataPathCopy>();

            foreach (var appData in selectedAppDatas)
            {
                // Kept per game, ordered by destination key; only destinations whose config allows
                // a source path and that have a non-blank path are included.
                var destinationToSourcePathMap = new SortedDictionary<DestinationKey, string>();

                foreach (var (destination, destinationConfig) in appData.destinationToConfigMap)
                {
                    if (destinationConfig.canSetSourcePath && appData.destinationToSourcePathMap.TryGetValue(destination, out var sourcePath) && !string.IsNullOrWhiteSpace(sourcePath))
                    {
                        destinationToSourcePathMap[destination] = sourcePath;
                    }
                }

                if (destinationToSourcePathMap.Count > 0)
                {
                    copiedAppDataPaths.Add(new(appData.id, destinationToSourcePathMap));
                }
            }

            // When nothing is found, the earlier copy is kept rather than being replaced with an
            // empty one.
            if (copiedAppDataPaths.Count == 0)
            {
                wMessageBox.show(this, L.i["MessageBoxMessage_CopyPatchPathsNotFound"], L.i["MessageBoxTitle_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            PatchWindow.copiedAppDataPaths = copiedAppDataPaths;

            // Reports the number of games and the total number of paths; two games with 3 and 1
            // paths give 2 and 4.
            wMessageBox.show(this, string.Format(L.i["MessageBoxMessage_CopyPatchPathsCompleted"], copiedAppDataPaths.Count, copiedAppDataPaths.Sum(i => i.destinationToSourcePathMap.Count)), L.i["MessageBoxTitle_Ok"], MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Snapshot of one game's copied source paths, keyed by its id so it can be matched against
        /// another window's list.
        /// </summary>
        private sealed record AppDataPathCopy(
            ushort appDataId,
            SortedDictionary<DestinationKey, string> destinationToSourcePathMap
        );

        private void pastePatchPathsButton_Click(object sender, RoutedEventArgs e)
        {
            if (servers.Count != 1)
            {
                wMessageBox.show(this, L.i["MessageBoxMessage_PastePatchPathsSingleServer"], L.i["MessageBoxTitle_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (copiedAppDataPaths.Count == 0)
            {
                wMessageBox.show(this, L.i["MessageBoxMessage_PastePatchPathsEmpty"], L.i["MessageBoxTitle_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var items = new List<PathPasteItem>();

            foreach (var copiedAppDataPath in copiedAppDataPaths)
            {
                // Copied games missing from this window's list are skipped silently.
                var appData = appDatas.Find(i => i.id == copiedAppDataPath.appDataId);

                if (appData == null)
                {
                    continue;
                }

                foreach (var (destination, sourcePath) in copiedAppDataPath.destinationToSourcePathMap)
                {
                    // A path is offered only where this window's game has the same destination and
                    // that destination allows a source path.
                    if (appData.destinationToConfigMap.TryGetValue(destination, out var destinationConfig) && destinationConfig.canSetSourcePath)
                    {
                        // The path shown as current is the game's own source path when one is set,
                        // otherwise the config's default source path.
                        var currentPath = appData.destinationToSourcePathMap.TryGetValue(destination, out var i) ? i : destinationConfig.source.path;

                        // The directory flag comes from this window's destination config, not from
                        // the copy.
                        items.Add(new(appData, destination, destinationConfig.source.isDirectory, sourcePath, currentPath));
                    }
                }
            }

            if (items.Count == 0)
            {
                wMessageBox.show(this, L.i["MessageBoxMessage_PastePatchPathsNotFound"], L.i["MessageBoxTitle_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var window = new PathPasteWindow
            {
                Owner = this,
                items = items
            };

            if (window.ShowDialog() != true)
            {
                return;
            }

            // Sends one download command per game, each with only the destinations offered for
            // that game and the path returned by getAppliedPath for the dialog's overwrite choice.
            foreach (var g in items.GroupBy(i => i.appData.id))
            {
                var destinationAndSources = g.Select(i => Tuple.Create(i.destination, new Source(i.getAppliedPath(window.overwriteExistingPaths), i.isDirectory))).ToList();

                Wmsc.sendPatchAppDataDownload(this.servers[0].wmscId, [g.Key], destinationAndSources);
            }
        }

        private void driveCleanupButton_Click(object sender, RoutedEventArgs e)
        {
            if (servers.Count != 1)
            {
                return;
            }

            var server = servers[0];

            // One cleanup window per server, named after the server's wmscId; a true result from
            // WindowMap.show ends here without creating a second one.
            var windowName = $"DriveCleanupWindow {server.wmscId}";

            if (WindowMap.show(windowName))
            {
                return;
            }

            // ToDictionary throws if the list contains two games with the same id.
            var window = new DriveCleanupWindow
            {
                Owner = this,
                appDataMap = this.appDatas.ToDictionary(i => i.id),
                server = server,
                windowName = windowName
            };

            WindowMap.set(windowName, window, true);
        }

        private void forePatchMigrationButton_Click(object sender, RoutedEventArgs e)
        {
            // Sent to every server in the window, regardless of the selection.
            foreach (var server in servers)
            {
                Wmsc.sendPatchForePatchMigrationRequest(server.wmscId);
            }
        }

        private void gameListViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var contextMenu = (ContextMenu)sender;

            // Menu items are taken by position, so their order here must match the menu's order;
            // position 5 is skipped and not cast, and any other non-MenuItem at a taken position
            // throws an InvalidCastException.
            var i = 0;
            var refresh1MenuItem = (MenuItem)contextMenu.Items[i++];
            var refresh2MenuItem = (MenuItem)contextMenu.Items[i++];
            var downloadMenuItem = (MenuItem)contextMenu.Items[i++];
            var stopMenuItem = (MenuItem)contextMenu.Items[i++];
            var deleteMenuItem = (MenuItem)contextMenu.Items[i++];
            i++;
            var startNowMenuItem = (MenuItem)contextMenu.Items[i++];
            var undoMenuItem = (MenuItem)contextMenu.Items[i++];

            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);

            // Same rules as setButtons, except that the menu does not check whether a server is
            // online.
            refresh1MenuItem.IsEnabled = servers.Count > 1 || selectedItems.Any(i => i.canScan);
            refresh2MenuItem.IsEnabled = servers.Count > 1 || selectedItems.Any(i => i.canScan);
            downloadMenuItem.IsEnabled = servers.Count > 1 || selectedItems.Any(i => i.canDownload);
            stopMenuItem.IsEnabled = servers.Count > 1 || selectedItems.Any(i => i.canStop);
            deleteMenuItem.IsEnabled = servers.Count > 1 || selectedItems.Any(i => i.canDelete);
            startNowMenuItem.IsEnabled = servers.Count > 1 || selectedItems.Any(i => i.isPending);
            undoMenuItem.IsEnabled = servers.Count > 1 || selectedItems.Any(i => i.canUndo);
        }

        private void gameListViewContextMenuRefresh1_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);

            if (selectedItems.Count == 0)
            {
                return;
            }

            // Sorting gives every server the ids in the same order.
            selectedItems.Sort();

            var window = new ConfirmWindow
            {
                appData = selectedItems.Count == 1 ? selectedItems[0] : null,
                servers = servers,
                title = L.i["Window_GameRefresh1"]
            };

            if (window.ShowDialog() != true)
            {
                return;
            }

            foreach (var server in servers)
            {
                // The same ids and the destinations and sources chosen in the dialog go to every
                // server.
                Wmsc.sendPatchAppDataRefresh1(server.wmscId, selectedItems.Select(i => i.id).ToList(), window.destinationToSources);
            }
        }

        private void gameListViewContextMenuRefresh2_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);

            if (selectedItems.Count == 0)
            {
                return;
            }

            selectedItems.Sort();

            var window = new ConfirmWindow
            {
                appData = selectedItems.Count == 1 ? selectedItems[0] : null,
                servers = servers,
                title = L.i["Window_GameRefresh2"]
            };

            if (window.ShowDialog() != true)
            {
                return;
            }

            foreach (var server in servers)
            {
                Wmsc.sendPatchAppDataRefresh2(server.wmscId, selectedItems.Select(i => i.id).ToList(), window.destinationToSources);
            }
        }

        private bool isAppDataInstalledOnAllServers(ushort appDataId)
        {
            // With one server the window's own status is used; an id not found in the list counts
            // as not installed.
            if (servers.Count == 1)
            {
                return appDatas.Find(i => i.id == appDataId)?.hasAppData ?? false;
            }
            else
            {
                foreach (var server in servers)
                {
                    // A server with no live patch data counts as missing the game; a game counts
                    // as present if it is the server's current patch game or is in its appDataIds.
                    if (server.live?.patch is not { } patch || (patch.appData.id != appDataId && !patch.appDataIds.Contains(appDataId)))
                    {
                        return false;
                    }
                }

                // Also reached with an empty server list, where no check runs and the result is
                // true.
                return true;
            }
        }

        /// <summary>
        /// Asks before downloading games that need a game not installed on every server. A needed
        /// game that is in the same download counts as present.
        /// </summary>
        private bool confirmDownloadDependencies(List<AppData> selectedItems)
        {
            var lines = new List<string>();

            foreach (var appData in selectedItems)
            {
                // Example: if game A depends on 7 and 9, 9 is also selected and 7 ("Base") is
                // missing, the line is "- A: Base"; an id not in the list shows as "@7".
                var missingNames = appData.dependencyAppDataIdSet
                    .Where(i => !selectedItems.Any(j => j.id == i) && !isAppDataInstalledOnAllServers(i))
                    .Select(i => appDatas.Find(j => j.id == i)?.name ?? $"@{i}")
                    .ToList();

                if (missingNames.Count > 0)
                {
                    lines.Add($"- {appData.name}: {string.Join(", ", missingNames)}");
                }
            }

            if (lines.Count == 0)
            {
                return true;
            }

            // No is the default button, so pressing Enter cancels the download.
            return wMessageBox.show(this, string.Format(L.i["MessageBoxMessage_GameDownloadDependencies"], string.Join("\r\n", lines)), L.i["MessageBoxTitle_Warning"], MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private void gameListViewContextMenuDownload_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);

            if (selectedItems.Count == 0)
            {
                return;
            }

            selectedItems.Sort();

            // Missing dependencies are confirmed before the ConfirmWindow opens, so cancelling
            // here sends nothing.
            if (!confirmDownloadDependencies(selectedItems))
            {
                return;
            }

            var window = new ConfirmWindow
            {
                appData = selectedItems.Count == 1 ? selectedItems[0] : null,
                servers = servers,
                title = L.i["Window_GameDownload"]
            };

            if (window.ShowDialog() != true)
            {
                return;
            }

            foreach (var server in servers)
            {
                // Every server receives the same ids and the destinations and sources chosen in
                // the dialog.
                Wmsc.sendPatchAppDataDownload(server.wmscId, selectedItems.Select(i => i.id).ToList(), window.destinationToSources);
            }
        }

        private void gameListViewContextMenuStop_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);

            if (selectedItems.Count == 0)
            {
                return;
            }

            selectedItems.Sort();

            // Stop, like delete, start-now and undo below, is sent to every server without a
            // confirmation dialog.
            foreach (var server in servers)
            {
                Wmsc.sendPatchAppDataStop(server.wmscId, selectedItems.Select(i => i.id).ToList());
            }
        }

        private void gameListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);

            if (selectedItems.Count == 0)
            {
                return;
            }

            selectedItems.Sort();

            foreach (var server in servers)
            {
                // Sends the sorted ids of the selected games to each server.
                Wmsc.sendPatchAppDataDelete(server.wmscId, selectedItems.Select(i => i.id).ToList());
            }
        }

        private void gameListViewContextMenuStartNow_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);

            if (selectedItems.Count == 0)
            {
                return;
            }

            selectedItems.Sort();

            foreach (var server in servers)
            {
                // Sends the sorted ids of the selected games to each server.
                Wmsc.sendPatchAppDataStartNow(server.wmscId, selectedItems.Select(i => i.id).ToList());
            }
        }

        private void gameListViewContextMenuUndo_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = App.getSelectedItems<AppData>(this.gameListView);

            if (selectedItems.Count == 0)
            {
                return;
            }

            selectedItems.Sort();

            foreach (var server in servers)
            {
                // Sends the sorted ids of the selected games to each server.
                Wmsc.sendPatchAppDataUndo(server.wmscId, selectedItems.Select(i => i.id).ToList());
            }
        }

        private void gameListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }
    }
}
