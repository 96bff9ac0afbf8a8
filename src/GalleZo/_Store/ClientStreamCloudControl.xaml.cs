/*
 * A WPF list of clients for a store. Columns can be hidden, and rows are filtered by the search
 * box and filter combo boxes owned by the parent clientControl. Setting DataContext to a Store
 * puts its client list in listView.Tag and rebuilds the shown items; clientControl must already be
 * assigned at that point, because the filtering reads its controls. The context menu enables or
 * disables entries based on the selected clients' live status. Most menu clicks are forwarded
 * unchanged to clientControl.clientRecoveryControl, so those actions run there.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Syravan;
using GalleZo._Main;
using System.ComponentModel;
using static System.Net.Mime.MediaTypeNames;
using static norveRio.wListViewColumnSorter;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Markup;

namespace GalleZo._Store
{
    public partial class ClientStreamCloudControl : UserControl
    {
        /// <summary>
        /// The parent control that supplies the search text and filter combo boxes and receives
        /// most forwarded menu actions; it is public and is never set here, so the owner must
        /// assign it before any DataContext change.
        /// </summary>
        public ClientControl clientControl;
        public norveRio.wListViewColumnResizer listViewColumnResizer;

		/// <summary>
		/// Column widths as defined in XAML, captured before any column is collapsed; updateColumns
		/// restores a visible column from here, so index i must match GridView column i.
		/// </summary>
		private List<double> columnWidths = new();

		public ClientStreamCloudControl()
		{
			InitializeComponent();

			// This runs right after InitializeComponent, so the XAML widths are recorded before
			// updateColumns can set any of them to zero.
			foreach (GridViewColumn i in ((GridView)listView.View).Columns)
			{
				columnWidths.Add(i.Width);
			}

			// The sorter is constructed for its effect on listView and is not stored. The sort
			// keys are property paths on Client; the online flag and icon keys use descending
			// order.
			new norveRio.wListViewColumnSorter(listView, ListSortDirection.Ascending, new norveRio.wListViewColumnSorter.Sort[]{
				new norveRio.wListViewColumnSorter.Sort("number", ListSortDirection.Ascending),
				new norveRio.wListViewColumnSorter.Sort("groupName", ListSortDirection.Ascending),
				new norveRio.wListViewColumnSorter.Sort("nameOrNumber", ListSortDirection.Ascending),
				new norveRio.wListViewColumnSorter.Sort("live0.isOnline", ListSortDirection.Descending),
				new norveRio.wListViewColumnSorter.Sort("iconInt", ListSortDirection.Descending)
			});

			// The predicate singles out the last GridView column, and only while its width is
			// above zero, so a collapsed last column is never picked.
			listViewColumnResizer = new norveRio.wListViewColumnResizer(listView, double.NaN, i => i == ((GridView)listView.View).Columns.Last() && i.Width > 0);

			// Applies the saved column visibility before the control is first shown.
			updateColumns();

			listView.Focus();
		}

		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Any DataContext that is not a Store is ignored, which leaves the previous Tag and
			// items in place.
			if (DataContext is not Store store)
			{
				return;
			}

			// Tag serves as the unfiltered source list that updateListView reads each time it
			// refilters.
			listView.Tag = store.clients;

			updateListView();
		}

		/// <summary>
		/// Each App.setting flag collapses its column to width 0 when true, and otherwise restores
		/// the captured XAML width. The assignment order must match the column order in XAML: the
		/// first flag drives column 0, and so on through column 7.
		/// </summary>
		public void updateColumns()
		{
			var columns = ((GridView)listView.View).Columns;

			int i = 0;
			columns[i].Width = App.setting.client_column_isOnline ? 0 : columnWidths[i]; i++;
			columns[i].Width = App.setting.client_column_number ? 0 : columnWidths[i]; i++;
			columns[i].Width = App.setting.client_column_groupName ? 0 : columnWidths[i]; i++;
			columns[i].Width = App.setting.client_column_nameOrNumber ? 0 : columnWidths[i]; i++;
			columns[i].Width = App.setting.client_column_os_version_elapsed ? 0 : columnWidths[i]; i++;
			columns[i].Width = App.setting.client_column_baseboard_cpu_memory ? 0 : columnWidths[i]; i++;
			columns[i].Width = App.setting.client_column_gpu_monitor ? 0 : columnWidths[i]; i++;
			columns[i].Width = App.setting.client_column_nic ? 0 : columnWidths[i]; i++;

			// Widths have just changed, so the resizer is run again; it receives null for both of
			// its arguments.
			listViewColumnResizer.resize(null, null);
		}

		public void updateListView()
		{
			// With no Store list in Tag, the view is cleared instead of being filtered.
			var list = listView.Tag as List<Client>;
			if (list == null)
			{
				listView.ItemsSource = null;
				return;
			}

			// Search text is lowercased and split on single spaces, and empty pieces from repeated
			// spaces are dropped. For example, "lab  12" becomes ["lab", "12"].
			var keywords = clientControl.searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToList();
			// A SelectedIndex of 0 or -1 (nothing selected) means no filter for each combo box.
			var groupName = clientControl.groupNameFilterComboBox.SelectedIndex <= 0 ? null : clientControl.groupNameFilterComboBox.SelectedItem as string;
			var baseboard = clientControl.baseboardFilterComboBox.SelectedIndex <= 0 ? null : clientControl.baseboardFilterComboBox.SelectedItem as string;
			// Only the first space-separated token of the selected GPU text is used, and it is
			// matched as a substring of each GPU's instanceId. For example, an item "X Y" filters
			// on "X". The NIC filter below does the same against hardwareId.
			var gpuId = clientControl.gpuFilterComboBox.SelectedIndex <= 0 ? null : (clientControl.gpuFilterComboBox.SelectedItem as string)?.Split(' ').FirstOrDefault();
			var nicId = clientControl.nicFilterComboBox.SelectedIndex <= 0 ? null : (clientControl.nicFilterComboBox.SelectedItem as string)?.Split(' ').FirstOrDefault();

			// When no filter is active, the original list object is assigned unchanged; otherwise
			// a new filtered list is built.
			if (keywords.Count > 0 || !string.IsNullOrEmpty(groupName) || !string.IsNullOrEmpty(baseboard) || !string.IsNullOrEmpty(gpuId) || !string.IsNullOrEmpty(nicId))
			{
				list = list.Where(i =>
				{
					// Every keyword must appear in at least one of these fields: the client number
					// as text, the lowercased group name, the lowercased name-or-number, or the
					// version string. Null fields count as no match, so "lab 12" keeps a client
					// numbered 120 in group "lab-a".
					if (keywords.Count == 0 || keywords.All(k => i.number.ToString().Contains(k) || ((i.groupNameLower?.Contains(k)) ?? false) || ((i.nameOrNumberLower?.Contains(k)) ?? false) || ((i.live0?.versionStr?.ToString().Contains(k)) ?? false)))
					{
						if (string.IsNullOrEmpty(groupName) || i.groupName == groupName)
						{
							// A client with no live0 data fails an active baseboard filter,
							// because the null-conditional comparison gives null, which is not
							// equal to the baseboard string.
							if (string.IsNullOrEmpty(baseboard) || i.live0?.baseboard == baseboard)
							{
								// An empty branch here rejects the client by falling through to
								// return false. The GPU and NIC checks each pass when their filter
								// is off or when some device id contains the token.
								if (!string.IsNullOrEmpty(gpuId) && !(i.live0?.gpus?.Any(i => i.instanceId?.Contains(gpuId) ?? false) ?? false))
								{
									//no op
								}
								else if (!string.IsNullOrEmpty(nicId) && !(i.live0?.nics?.Any(i => i.hardwareId?.Contains(nicId) ?? false) ?? false))
								{
									//no op
								}
								else
								{
									// Reached only when the keyword, group, baseboard, GPU and NIC
									// tests all pass.
									return true;
								}
							}
						}
					}

					return false;
				}).ToList();
			}

			listView.ItemsSource = list;
		}

        private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes count as user activity for the main window.
            MainWindow.mainWindow.updateLastActionTime();
        }

        private void listViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            int i = 0;
            // Menu entries are taken by position, not by name, so the XAML item order must match
            // this sequence exactly. Reordering the items throws on a cast or binds the wrong
            // item.
            var contextMenu = (ContextMenu)sender;
            var listViewContextMenuAdd = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuEdit = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuDelete = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuClone = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuEnableDisable = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuUpdateSep = (Separator)contextMenu.Items[i++];
            var listViewContextMenuOn = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuOff = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuReboot = (MenuItem)contextMenu.Items[i++];
            // These skipped positions (here and below) are never read or cast.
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
            var listViewContextMenuMoonlight = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuRdpRemote1 = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuRdpRemote2 = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuVncRemote1 = (MenuItem)contextMenu.Items[i++];
            var listViewContextMenuVncRemote2 = (MenuItem)contextMenu.Items[i++];

            // The selection is read fresh each time the menu opens, so the enabled states match
            // the current selection.
            var selectedItems = App.getSelectedItems<Client>(listView);

            // Add, edit, delete, clone, enable/disable and the first separator follow
            // App.managerTypeVisibility. The edit-style entries also need at least one selected
            // client.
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

            // "On" is enabled when at least one selected client is not reported online by live0; a
            // null live0 counts as not online. "Off" and "Reboot" instead check liveStreamCloud's
            // online flag.
            listViewContextMenuOn.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.live0?.isOnline != true);
            listViewContextMenuOff.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.liveStreamCloud?.isOnline == true);
            listViewContextMenuReboot.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.liveStreamCloud?.isOnline == true);

			listViewContextMenuUpdate.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.live0?.isOnline == true);
			listViewContextMenuRestart.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.live0?.isOnline == true);
			// Disk volume, process list, remote debug, RDP service and log act on exactly one
			// client, which must be online per live0.
			listViewContextMenuDiskVolume.IsEnabled = selectedItems.Count == 1 && (selectedItems[0].live0?.isOnline == true);
			listViewContextMenuProcessList.IsEnabled = selectedItems.Count == 1 && (selectedItems[0].live0?.isOnline == true);
			listViewContextMenuMonitorOff.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.live0?.isOnline == true);

			listViewContextMenuLockScreen.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.live0?.isOnline == true);

			// Resetting max temperatures and ping need only a non-empty selection, regardless of
			// online state.
			listViewContextMenuResetMaxTemperatures.IsEnabled = selectedItems.Count > 0;

			listViewContextMenuRemoteDebug.IsEnabled = selectedItems.Count == 1 && (selectedItems[0].live0?.isOnline == true);
            listViewContextMenuRemoteDebug.Visibility = App.managerTypeVisibility;
            listViewContextMenuRdpService.IsEnabled = selectedItems.Count == 1 && (selectedItems[0].live0?.isOnline == true);
            listViewContextMenuRdpService.Visibility = App.managerTypeVisibility;

            listViewContextMenuCommand.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.live0?.isOnline == true);

            listViewContextMenuPing.IsEnabled = selectedItems.Count > 0;
            listViewContextMenuLog.IsEnabled = selectedItems.Count == 1 && (selectedItems[0].live0?.isOnline == true);
            // Moonlight is enabled only when the single selected client's liveStreamCloud reports
            // isRunningSunshine.
            listViewContextMenuMoonlight.IsEnabled = selectedItems.Count == 1 && (selectedItems[0].liveStreamCloud?.isRunningSunshine == true);

            // The lifted comparison is false when live0 is null, so a client with no live data
            // cannot start RDP.
            listViewContextMenuRdpRemote1.IsEnabled = selectedItems.Count == 1 && selectedItems[0].live0?.rdpPort > 0;
            listViewContextMenuRdpRemote2.IsEnabled = selectedItems.Count == 1 && selectedItems[0].live0?.rdpPort > 0;

            // VNC needs at least one selected client with a positive port and a non-empty
            // password.
            listViewContextMenuVncRemote1.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.live0?.vncPort > 0 && !string.IsNullOrEmpty(i.live0?.vncPassword));
            listViewContextMenuVncRemote2.IsEnabled = selectedItems.Count > 0 && selectedItems.Any(i => i.live0?.vncPort > 0 && !string.IsNullOrEmpty(i.live0?.vncPassword));

            MainWindow.mainWindow.updateLastActionTime();
        }

        /// <summary>
        /// This handler and the similar ones below do nothing themselves; they pass sender and
        /// event args to the recovery control, which reads the selection and performs the action.
        /// </summary>
        public void listViewContextMenuAdd_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuAdd_Click(sender, e);
        }

        public void listViewContextMenuEdit_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuEdit_Click(sender, e);
        }

        public void listViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuDelete_Click(sender, e);
        }

        public void listViewContextMenuClone_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuClone_Click(sender, e);
        }

        public void listViewContextMenuEnableDisable_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuEnableDisable_Click(sender, e);
        }

        public void listViewContextMenuDiskVolume_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuDiskVolume_Click(sender, e);
        }

        public void listViewContextMenuProcessList_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuProcessList_Click(sender, e);
        }

        public void listViewContextMenuMonitorOff_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuMonitorOff_Click(sender, e);
        }

        public void listViewContextMenuLockScreen_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuLockScreen_Click(sender, e);
        }

        public void listViewContextMenuResetMaxTemperatures_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuResetMaxTemperatures_Click(sender, e);
        }

        public void listViewContextMenuRemoteDebug_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuRemoteDebug_Click(sender, e);
        }

        public void listViewContextMenuRdpServiceOn_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuRdpServiceOn_Click(sender, e);
        }

        public void listViewContextMenuOn_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuOn_Click(sender, e);
        }

        public void listViewContextMenuOff_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuOff_Click(sender, e);
        }

        public void listViewContextMenuReboot_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuReboot_Click(sender, e);
        }

        public void listViewContextMenuUpdate_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuUpdate_Click(sender, e);
        }

        public void listViewContextMenuRestart_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuRestart_Click(sender, e);
        }


        public void listViewContextMenuCommand_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuCommand_Click(sender, e);
        }

        public void listViewContextMenuPing_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuPing_Click(sender, e);
        }

        public void listViewContextMenuLog_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuLog_Click(sender, e);
        }

        /// <summary>
        /// This is the only menu action handled here. It uses listView.SelectedItem, which matches
        /// the single selection the menu requires before this entry is enabled.
        /// </summary>
        private void listViewContextMenuMoonlight_Click(object sender, RoutedEventArgs e)
        {
            (listView.SelectedItem as Client)?.remoteMoonlight();
        }

        public void listViewContextMenuRdpRemote1_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuRdpRemote1_Click(sender, e);
        }

        public void listViewContextMenuRdpRemote2_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuRdpRemote2_Click(sender, e);
        }

        public void listViewContextMenuVncRemote1_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuVncRemote1_Click(sender, e);
        }

        public void listViewContextMenuVncRemote2_Click(object sender, RoutedEventArgs e)
        {
            clientControl.clientRecoveryControl.listViewContextMenuVncRemote2_Click(sender, e);
        }

        private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click editing is limited to Admin manager type; other types get no action.
            if (App.managerType != ManagerType.Admin)
            {
                return;
            }

            // The mouse event is passed as the RoutedEventArgs, so editing runs through the same
            // path as the context menu.
            listViewContextMenuEdit_Click(sender, e);
        }
    }
}
