/*
 * Fetches the manager account list from the server, merges it into cached Manager objects and
 * shows it in a list view whose matching rows are highlighted by a search box. refreshButton_Click
 * is the central reload: the context-menu actions call it after their dialog closes or after a
 * successful server request, and it also refreshes the Store and Server data and the lists of the
 * other two controls. Typing in the search box is debounced through a shared counter before
 * updateListView marks items again. Each server request disables the control until it completes.
 */
using Syravan;
using GalleZo._Manager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;

namespace GalleZo._Main
{
    public partial class ManagerControl : UserControl
    {
        /// <summary>
        /// Raised on every keystroke, so only the handler holding the latest value runs the search.
        /// </summary>
        private int searchTextBoxIndex = 0;

        public ManagerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Callers may pass null for both arguments to reload silently, because the failure message
        /// below is shown only when sender or e is non-null.
        /// </summary>
        public async void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            var context = new wHttpClientContext() { requestTimeout = 10000 };
            context.addRequestHeader("__auth", App.auth);
            await wHttpClient.request("https", App.domainSet, "/Manager/ManagerGetList", App.httpSuccessStatus, context);
            // The control is enabled again before the response is parsed, so it is usable again
            // even when parsing fails.
            IsEnabled = true;
            try
            {
                // The body goes through App.encDec before JSON deserialization; any exception
                // lands in the empty catch and falls through to the failure message.
                if (context.responseStatusCode == HttpStatusCode.OK && wJson.deserialize(out List<Manager> managers, App.encDec.decryptDecompress(context.responseContentBytes)))
                {
                    var managerMap = new Dictionary<string, Manager>();
                    foreach (var manager in managers)
                    {
                        // A cached instance with the same lowercased id is reused and updated in
                        // place, so objects already held elsewhere see the new values. If the list
                        // repeats an id, the later entry overwrites the earlier one in managerMap.
                        var cachedManager = Manager.getById(manager._id.ToLowerInvariant()) ?? new Manager();
                        cachedManager._id = manager._id.ToLowerInvariant();
                        cachedManager._bossId = manager._bossId?.ToLowerInvariant();
                        // An empty or null boss name is replaced by placeholder text for display.
                        cachedManager.bossName = string.IsNullOrEmpty(manager.bossName) ? "(없음)" : manager.bossName;
                        cachedManager.deletedDate = manager.deletedDate;
                        cachedManager.lastLoginDate = manager.lastLoginDate;
                        cachedManager.name = manager.name;
                        cachedManager.pw = manager.pw;
                        cachedManager.registerDate = manager.registerDate;
                        cachedManager.tel = manager.tel;
                        cachedManager.type = manager.type;
                        managerMap[cachedManager._id] = cachedManager;
                    }
                    // The map is replaced and refreshed before the list is rebuilt and before the
                    // current user's type is looked up.
                    Manager.setMap(managerMap);
                    Manager.refresh();
                    // updateListView acts only if this result is a List<Manager>; otherwise it
                    // returns without highlighting.
                    listView.ItemsSource = wParentChildrenStatic.calc(managerMap.Values, true);
                    // Stays null when the logged-in id is not in the fetched list.
                    App.managerType = Manager.getById(App.id)?.type;
                    updateListView();
                    Store.refresh();
                    Server.refresh();
                    MainWindow.mainWindow.storeControl.updateListView();
                    MainWindow.mainWindow.serverControl.updateListView();
                    MainWindow.mainWindow.storeControl.listViewColumnSorter.refresh();
                    MainWindow.mainWindow.serverControl.listViewColumnSorter.refresh();
                    return;
                }
            }
            catch { }
            if (sender != null || e != null) wMessageBox.show(this, $"계정 목록을 가져오는 데 실패하였습니다. ({context.responseStatusCode})", "계정 목록 가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // For example, typing "ab" quickly gives the handlers 1 and 2; after 300 ms the first
            // sees the counter at 2 and skips, so only one update runs.
            var index = ++searchTextBoxIndex;
            await Task.Delay(300);
            if (index == searchTextBoxIndex) updateListView();
        }

        public void updateListView()
        {
            if (listView.ItemsSource is not List<Manager> managers) return;
            // For example, "  kim 010 " becomes ["kim", "010"]. Only the id and the name are
            // compared in lowercase, while the phone number and the text fields are matched as
            // they are. An empty search clears every highlight.
            var searchKeywords = searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToList();
            var isFirstMatch = true;
            foreach (var manager in managers)
            {
                manager.isHighlighted = searchKeywords.Count > 0 && searchKeywords.All(k => manager._id?.Contains(k) == true || manager.nameLower?.Contains(k) == true || manager.tel?.Contains(k) == true || manager.typeStr?.Contains(k) == true || manager.registerDateStr?.Contains(k) == true || manager.deletedDateStr?.Contains(k) == true || manager.lastLoginDateStr?.Contains(k) == true);
                manager.changed(nameof(Manager.isHighlighted));
                // Only the first highlighted row is scrolled into view.
                if (manager.isHighlighted && isFirstMatch)
                {
                    isFirstMatch = false;
                    listView.ScrollIntoView(manager);
                }
            }
        }

        /// <summary>
        /// Items are taken by position, so the menu's order must stay register-another, edit,
        /// delete, delete-completely. Deleting a single account needs it to be someone else's and
        /// not already deleted. Complete deletion also accepts deleted accounts but is shown only
        /// to admins.
        /// </summary>
        private void listViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var i = 0;
            var menu = (ContextMenu)sender;
            var menuRegisterAnother = (MenuItem)menu.Items[i++];
            var menuChange = (MenuItem)menu.Items[i++];
            var menuDelete = (MenuItem)menu.Items[i++];
            var menuDeleteCompletely = (MenuItem)menu.Items[i++];
            var selectedManagers = new List<Manager>();
            foreach (Manager manager in listView.SelectedItems) selectedManagers.Add(manager);
            menuRegisterAnother.IsEnabled = selectedManagers.Count == 1;
            menuRegisterAnother.Visibility = App.managerTypeVisibility;
            menuChange.IsEnabled = selectedManagers.Count == 1;
            menuDelete.IsEnabled = selectedManagers.Count == 1 && selectedManagers[0]._id != App.id && !selectedManagers[0].isDeleted;
            menuDelete.Visibility = App.managerTypeVisibility;
            menuDeleteCompletely.IsEnabled = selectedManagers.Count == 1 && selectedManagers[0]._id != App.id;
            menuDeleteCompletely.Visibility = App.isAdmin ? Visibility.Visible : Visibility.Collapsed;
        }

        private void listViewContextMenuRegister_Click(object sender, RoutedEventArgs e) // 다른 사람 등록
        {
            if (listView.SelectedItem is not Manager manager) return;
            // The new account gets the selected manager as its boss; the list is reloaded after
            // the dialog closes, whatever its result.
            new ManagerWindow() { Owner = Window.GetWindow(this), _bossId = manager._id, type = ManagerWindow.Type.RegisterAnother }.ShowDialog();
            refreshButton_Click(sender, e);
        }

        private void listViewContextMenuEdit_Click(object sender, RoutedEventArgs e) // 수정
        {
            if (listView.SelectedItems.Count == 0) return;
            if (listView.SelectedItems.Count > 1)
            {
                wMessageBox.show(this, "수정은 한 번에 하나씩만 할 수 있습니다.", "수정 개수 제한", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (listView.SelectedItem is not Manager manager) return;
            var window = new ManagerWindow() { Owner = Window.GetWindow(this), _bossId = manager._bossId };
            // EditMe is chosen when the selected account is the logged-in one.
            window.type = manager._id == App.id ? ManagerWindow.Type.EditMe : ManagerWindow.Type.EditAnother;
            window.manager = manager;
            window.ShowDialog();
            refreshButton_Click(sender, e);
        }

        private async void listViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            var context = new wHttpClientContext();
            context.addRequestHeader("__auth", App.auth);
            // The cast relies on the context menu enabling this item only when exactly one account
            // is selected.
            context.addRequestHeader("_id", ((Manager)listView.SelectedItem)._id);
            await wHttpClient.request("https", App.domainSet, "/Manager/ManagerDelete", App.httpSuccessStatus, context);
            IsEnabled = true;
            if (context.responseStatusCode == HttpStatusCode.OK)
            {
                // The reload gets the same sender, so a failed reload also shows its message.
                refreshButton_Click(sender, e);
            }
            else
            {
                wMessageBox.show(this, $"계정 삭제에 실패하였습니다. ({context.responseStatusCode})", "계정 삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void listViewContextMenuDeleteCompletely_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            var context = new wHttpClientContext();
            context.addRequestHeader("__auth", App.auth);
            context.addRequestHeader("_id", ((Manager)listView.SelectedItem)._id);
            await wHttpClient.request("https", App.domainSet, "/Manager/ManagerDeleteCompletely", App.httpSuccessStatus, context);
            IsEnabled = true;
            if (context.responseStatusCode == HttpStatusCode.OK)
            {
                refreshButton_Click(sender, e);
            }
            else
            {
                wMessageBox.show(this, $"계정 완전 삭제에 실패하였습니다. ({context.responseStatusCode})", "계정 완전 삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking takes the edit path, including its check against editing several
            // accounts at once.
            listViewContextMenuEdit_Click(sender, e);
        }
    }
}
