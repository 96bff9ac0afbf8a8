/*
 * Shows a searchable, sortable list of stores fetched from the server and lets the user register,
 * edit, delete or completely delete them. A refresh requests the store list, decrypts and
 * deserializes it, merges each entry into Syravan.Store objects keyed by upper-cased id, and keeps
 * the result in listView.Tag. It then has the manager and server controls update their lists.
 * updateListView filters that Tag list by the search keywords, and typing triggers it only after a
 * 300 ms pause. Deletions send one request per selected store and end by calling the refresh
 * handler with null arguments, which hides its failure message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalleZo._Store;
    
namespace GalleZo._Main {
    public partial class StoreControl:UserControl {
        public norveRio.wListViewColumnSorter listViewColumnSorter;
        /// <summary>
        /// Debounce counter: each keystroke increments it, and a delayed update runs only if no
        /// later keystroke has changed it since.
        /// </summary>
        private int searchTextBoxIndex = 0;



        public StoreControl() {
            InitializeComponent();
            // Each Sort pairs a property key with a direction: names and license type ascending,
            // dates and counts descending.
            this.listViewColumnSorter = new norveRio.wListViewColumnSorter(listView, ListSortDirection.Ascending, new norveRio.wListViewColumnSorter.Sort[] {
                new norveRio.wListViewColumnSorter.Sort("managerName", ListSortDirection.Ascending),
                new norveRio.wListViewColumnSorter.Sort("name", ListSortDirection.Ascending),
                new norveRio.wListViewColumnSorter.Sort("registerDate", ListSortDirection.Descending),
                new norveRio.wListViewColumnSorter.Sort("deletedDate", ListSortDirection.Descending),
                new norveRio.wListViewColumnSorter.Sort(nameof(Syravan.Store.serverCount), ListSortDirection.Descending),
                new norveRio.wListViewColumnSorter.Sort(nameof(Syravan.Store.clientCount), ListSortDirection.Descending),
                new norveRio.wListViewColumnSorter.Sort("licenseType", ListSortDirection.Ascending)
            });
            
        }



        /// <summary>
        /// Also called by deleteStores with null sender and args. The control is disabled only
        /// while the request is in flight, not while the response is parsed.
        /// </summary>
        public async void refreshButton_Click(object sender,RoutedEventArgs e) {
            this.IsEnabled=false;
            norveRio.wHttpClientContext context = new norveRio.wHttpClientContext {
                requestTimeout=10000
            };
            context.addRequestHeader("__auth",App.auth);
            await norveRio.wHttpClient.request("https",App.domainSet,"/Manager/StoreGetList",App.httpSuccessStatus,context);
            this.IsEnabled=true;

            try {
                // Decryption, deserialization and merging all sit inside the try, so an exception
                // anywhere here ends in the same failure path as a non-OK status.
                if(context.responseStatusCode is HttpStatusCode.OK && norveRio.wJson.deserialize<List<Syravan.Store>>(out var list,App.encDec.decryptDecompress(context.responseContentBytes))) {
                    var map = new Dictionary<string,Syravan.Store>();

                    foreach(var i in list) {
                        // An existing Store with the same upper-cased id is updated in place
                        // rather than replaced. Only ids not seen before get a new object.
                        var store = Syravan.Store.getById(i._id.ToUpperInvariant()) ?? new Syravan.Store();

                        store.clientCount=i.clientCount;
                        store.deletedDate=i.deletedDate;
                        store.featureTypeSet=i.featureTypeSet;
                        store._id=i._id.ToUpperInvariant();
                        store.licenseType=i.licenseType;
                        store._managerId=i._managerId;
                        store.name=i.name;
                        store.registerDate=i.registerDate;
                        store.serverCount=i.serverCount;
                        
                        map[store._id]=store;
                    }

                    Syravan.Store.setMap(map);
                    Syravan.Store.refresh();
                    listView.Tag=map.Values.ToList();
                    // The empty-list message counts stores before any search filtering, so it
                    // shows only when the server returned none.
                    this.messageTextBlock.Visibility=map.Count is 0 ? Visibility.Visible : Visibility.Hidden;
                    this.updateListView();
                    Syravan.Manager.refresh();
                    Syravan.Server.refresh();
                    MainWindow.mainWindow.managerControl.updateListView();
                    MainWindow.mainWindow.serverControl.updateListView();
                    MainWindow.mainWindow.serverControl.listViewColumnSorter.refresh();
                    return;
                }
            }
            catch { }

            // Both arguments are null only when deleteStores calls this method. That caller shows
            // its own error, so this one stays silent.
            if(sender!=null || e!=null) {
                norveRio.wMessageBox.show(this,$"매장 목록을 가져오는 데 실패하였습니다. ({context.responseStatusCode})","매장 목록 가져오기 실패",MessageBoxButton.OK,MessageBoxImage.Error);
            }
        }
        private async void searchTextBox_TextChanged(object sender,TextChangedEventArgs e) {
            // Typing "abc" quickly raises three events with indices 1, 2 and 3. After each 300 ms
            // wait, only the event holding index 3 still matches the counter, so one update runs.
            var index = ++searchTextBoxIndex;
            await Task.Delay(300);
            if(index==searchTextBoxIndex){
                this.updateListView();
            }
        }



        public void updateListView() {
            var list = listView.Tag as List<Syravan.Store>;
            if(list==null){
                listView.ItemsSource=null;
            }
            else {
                // Splitting on single spaces leaves empty pieces for doubled spaces, which are
                // dropped. A store is kept only if every keyword appears in at least one field.
                // For example, "gang 12" needs both "gang" and "12" to be found somewhere.
                var keywords = searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i=>i.Length>0).ToList();
                if(keywords.Count>0) {
                    list=list.Where(i=>keywords.All(k=>i.bossNamesLower?.Contains(k)==true || i._managerId?.Contains(k)==true || i.managerNameLower?.Contains(k)==true || i.nameLower?.Contains(k)==true || i.registerDateStr?.Contains(k)==true || i.deletedDateStr?.Contains(k)==true || i.licenseTypeStr?.Contains(k)==true)).ToList();
                }
                
                listView.ItemsSource=list;
            }
            // Shows non-deleted over total for the filtered list. When Tag holds no list, it shows
            // "0 / 0".
            storeCountTextBlock.Text=$"{list?.Count(i=>!i.isDeleted) ?? 0} / {list?.Count ?? 0}";
        }
        /// <summary>
        /// Menu items are taken by position, so the menu must list Register, Edit, Delete and
        /// DeleteCompletely in that order.
        /// </summary>
        private void listViewContextMenu_Opened(object sender,RoutedEventArgs e) {
            int i = 0;
            ContextMenu listViewContextMenu = (ContextMenu)sender;
            MenuItem listViewContextMenuRegister = (MenuItem)listViewContextMenu.Items[i++];
            MenuItem listViewContextMenuEdit = (MenuItem)listViewContextMenu.Items[i++];
            MenuItem listViewContextMenuDelete = (MenuItem)listViewContextMenu.Items[i++];
            MenuItem listViewContextMenuDeleteCompletely = (MenuItem)listViewContextMenu.Items[i++];

            var stores = new List<Syravan.Store>();
            foreach(var item in listView.SelectedItems) {
                stores.Add((Syravan.Store)item);
            }

            // Register and Delete are shown according to the manager type, and complete deletion
            // only to admins. Edit needs exactly one selected store, while the delete items need
            // at least one.
            listViewContextMenuRegister.Visibility=App.managerTypeVisibility;
            listViewContextMenuEdit.IsEnabled=stores.Count==1;
            listViewContextMenuDelete.IsEnabled=stores.Count>0;
            listViewContextMenuDelete.Visibility=App.managerTypeVisibility;
            listViewContextMenuDeleteCompletely.IsEnabled=stores.Count>0;
            listViewContextMenuDeleteCompletely.Visibility=App.isAdmin ? Visibility.Visible : Visibility.Collapsed;
        }
        private void listViewContextMenuRegister_Click(object sender,RoutedEventArgs e) {
            new StoreRegisterWindow().ShowDialog();
        }
        private void listViewContextMenuEdit_Click(object sender,RoutedEventArgs e) {
            if(listView.SelectedItems.Count==0) {
                return;
            }
            else if(listView.SelectedItems.Count>1) {
                norveRio.wMessageBox.show(this,"수정은 한 번에 하나씩만 할 수 있습니다.","수정 개수 제한",MessageBoxButton.OK,MessageBoxImage.Information);
                return;
            }

            // Covers a selection that is not a Store, which is possible when the double-click
            // handler routes here.
            if(listView.SelectedItem is not Syravan.Store store){
                return;
            }

            // The window key is built from the store id, so editing the same store again brings
            // its existing window forward; a new StoreWindow is created only when show reports
            // none.
            Dispatcher.BeginInvoke(()=>{
                var key = "StoreWindow "+store._id;
                if(!WindowMap.show(key)){
                    WindowMap.set(key,new StoreWindow {
                        _storeId = store._id
                    });
                }
            });
        }
        private async void listViewContextMenuDelete_Click(object sender,RoutedEventArgs e) {
            await deleteStores("/Manager/StoreDelete","매장 삭제");
        }
        private async void listViewContextMenuDeleteCompletely_Click(object sender,RoutedEventArgs e) {
            await deleteStores("/Manager/StoreDeleteCompletely","매장 완전 삭제");
        }
        /// <summary>
        /// One request per selected store, with the store id in the _id header as ManagerControl
        /// sends a manager's; it stops at the first failure and refreshes the list.
        /// </summary>
        private async Task deleteStores(string path,string title) {
            // The selection is read before the control is disabled, and that snapshot is what the
            // loop works through.
            var stores = App.getSelectedItems<Syravan.Store>(listView);
            this.IsEnabled=false;
            foreach(var store in stores) {
                var context = new norveRio.wHttpClientContext {
                    requestTimeout=10000
                };
                context.addRequestHeader("__auth",App.auth);
                context.addRequestHeader("_id",store._id);
                await norveRio.wHttpClient.request("https",App.domainSet,path,App.httpSuccessStatus,context);
                // Stores handled before the failing one stay deleted, and the remaining stores are
                // never sent.
                if(context.responseStatusCode!=HttpStatusCode.OK) {
                    this.IsEnabled=true;
                    norveRio.wMessageBox.show(this,$"{title}에 실패하였습니다. ({context.responseStatusCode})",title+" 실패",MessageBoxButton.OK,MessageBoxImage.Error);
                    // Reloads the list even after a failure, so it reflects the deletions that did
                    // succeed.
                    refreshButton_Click(null,null);
                    return;
                }
            }
            this.IsEnabled=true;
            refreshButton_Click(null,null);
        }
        /// <summary>
        /// A double-click goes through the same edit path, including its one-store-only check.
        /// </summary>
        private void listView_MouseDoubleClick(object sender,MouseButtonEventArgs e) {
            this.listViewContextMenuEdit_Click(sender,e);
        }
    }
}
