/*
 * A dialog that confirms a game patch and, when app data is given, lets the user choose a source
 * path for each patch destination before accepting. The caller sets title, appData and servers
 * before showing it. On load, the list rows are built as copies of appData's destination configs.
 * The modify action swaps one row's source path for a path picked on a remote server. OK copies
 * the rows into destinationToSources only if the list is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GalleZo._Patch {
    /// <summary>
    /// ConfirmWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ConfirmWindow : Window {
        public Syravan.AppData appData = null;
        /// <summary>
        /// Read by the caller after OK; it keeps its earlier value (empty by default) unless the
        /// list was enabled when OK was pressed.
        /// </summary>
        public List<Tuple<Syravan.DestinationKey, Syravan.Source>> destinationToSources = new List<Tuple<Syravan.DestinationKey, Syravan.Source>>();
        /// <summary>
        /// Servers offered when a remote source path is picked for a row.
        /// </summary>
        public List<Syravan.Server> servers = new List<Syravan.Server>();
        /// <summary>
        /// Being required forces every object initializer that creates this window to set it;
        /// Window_Loaded copies it into Title.
        /// </summary>
        public required string title;

        public ConfirmWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Title = title;
            textBlock.Text = (appData == null) ? L.i["MessageBoxMessage_GamePatchConfirm1"] : L.i["MessageBoxMessage_GamePatchConfirm2"];

            if (appData == null) {
                dstCheckBox.IsEnabled = false;
                rootPathListView.IsEnabled = false;
            } else {
                dstCheckBox.IsChecked = false;
                rootPathListView.IsEnabled = false;
                // Each row pairs a destination key with a copy of its config, whose source path is
                // the override from destinationToSourcePathMap when the key has one and the
                // config's own path otherwise. The with expressions build new records, so later
                // edits to rows leave appData's configs unchanged.
                rootPathListView.ItemsSource = appData.destinationToConfigMap.Select(kv => {
                    string path;
                    path = appData.destinationToSourcePathMap.TryGetValue(kv.Key, out var p) ? p : kv.Value.source.path;

                    return Tuple.Create(kv.Key, kv.Value with {
                        source = kv.Value.source with {
                            path = path,
                        },
                    });
                }).ToList();
            }
        }

        private void dstCheckBox_Checked(object sender, RoutedEventArgs e) {
            // Enables the list unless the box is explicitly unchecked, so a null (indeterminate)
            // state also enables it.
            rootPathListView.IsEnabled = dstCheckBox.IsChecked != false;
        }

        private void rootPathListViewContextMenu_Opened(object sender, RoutedEventArgs e) {
            int i = 0;
            // Assumes the menu's first item is the modify entry; it is enabled only with exactly
            // one selected row, matching the check in the click handler.
            MenuItem rootPathListViewContextMenuModify = ((ContextMenu)sender).Items[i++] as MenuItem;
            List<Tuple<Syravan.DestinationKey, Syravan.DestinationConfig>> items = App.getSelectedItems<Tuple<Syravan.DestinationKey, Syravan.DestinationConfig>>(rootPathListView);

            rootPathListViewContextMenuModify.IsEnabled = (items.Count == 1);
        }

        private void rootPathListViewContextMenuModify_Click(object sender, RoutedEventArgs e) {
            Tuple<Syravan.DestinationKey, Syravan.DestinationConfig> item = rootPathListView.SelectedItem as Tuple<Syravan.DestinationKey, Syravan.DestinationConfig>;
            // Only one destination at a time, and only one whose config lets its source be set.
            if (item == null || rootPathListView.SelectedItems.Count != 1 || !item.Item2.canSetSourcePath) return;
            _Store.ServerSelectWindow serverSelectWindow = new _Store.ServerSelectWindow {
                Owner = this,
                servers = servers
            };
            // With exactly one server that is online, the selection dialog is skipped.
            if (servers.Count == 1 && servers[0].live.isOnline) serverSelectWindow.server = servers[0];
            else if (serverSelectWindow.ShowDialog() != true) return;
            _Store.RemoteFileSelectWindow remoteFileSelectWindow = new _Store.RemoteFileSelectWindow {
                mode = item.Item2.source.isDirectory ? _Store.RemoteFileSelectWindow.Mode.DirectorySelect : _Store.RemoteFileSelectWindow.Mode.FileSelect,
                Owner = this,
                pattern = "*.*",
                server = serverSelectWindow.server
            };
            if (remoteFileSelectWindow.ShowDialog() != true) return;
            // Rows are tuples, so the row is replaced in the list that OK copies out.
            List<Tuple<Syravan.DestinationKey, Syravan.DestinationConfig>> items = (List<Tuple<Syravan.DestinationKey, Syravan.DestinationConfig>>)rootPathListView.ItemsSource;
            items[items.IndexOf(item)] = Tuple.Create(item.Item1, item.Item2 with {
                source = item.Item2.source with {
                    path = remoteFileSelectWindow.fileNames[0],
                },
            });
            // The list is a plain List, which raises no change notices, so the view must be
            // refreshed to show the new path.
            rootPathListView.Items.Refresh();
        }

        private void okButton_Click(object sender, RoutedEventArgs e) {
            // An enabled list means the checkbox is ticked; otherwise destinationToSources keeps
            // its earlier value.
            if (rootPathListView.IsEnabled) {
                List<Tuple<Syravan.DestinationKey, Syravan.DestinationConfig>> items = (List<Tuple<Syravan.DestinationKey, Syravan.DestinationConfig>>)rootPathListView.ItemsSource;

                destinationToSources = items.Select(i => {
                    return Tuple.Create(i.Item1, i.Item2.source);
                }).ToList();
            }
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
