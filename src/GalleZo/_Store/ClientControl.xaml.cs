/*
 * Hosts two list views of a store's clients, a recovery view and a stream-cloud view, and drives
 * both from shared filter combo boxes and a search box, using the Store set as DataContext.
 * refreshControls rebuilds each filter's choices from the current clients and servers, with "(전체
 * 보기)" always first, and updates the online/total count. Each filter change, an F5 press or a
 * pause in typing calls updateListView, which forwards to both child controls; updateColumns does
 * the same after the column dialog. The feature type combo box decides which child view and which
 * hardware filter panels are visible.
 */
using Syravan;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using norveRio;

namespace GalleZo._Store
{
    public partial class ClientControl : UserControl
    {
        public ClientControl()
        {
            InitializeComponent();
            // Gives both child controls a back reference to this control; this must follow
            // InitializeComponent, which creates them.
            this.clientRecoveryControl.clientControl = this;
            this.clientStreamCloudControl.clientControl = this;
        }

        /// <summary>
        /// Counts search box edits, so a pending delayed refresh can tell whether newer typing has
        /// happened since it started.
        /// </summary>
        int searchTextBoxIndex = 0;

        void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var store = DataContext as Store;
            if (store == null)
                return;
            // The no-clients message shows when the store has zero clients or a null client list,
            // since a null Count makes the comparison false.
            clientMessageTextBlock.Visibility = store?.clients?.Count > 0 ? Visibility.Hidden : Visibility.Visible;
        }

        void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
                updateListView();
        }

        async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Debounce: typing "a" then "ab" within 300 ms gives index 1 then 2; when the first
            // delay ends the counter is 2, so only the second call refreshes the lists.
            var index = ++searchTextBoxIndex;
            await Task.Delay(300);
            if (index == searchTextBoxIndex)
                updateListView();
        }

        void featureTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before this field is set;
            // returning here keeps the switch from dereferencing null.
            if (this.clientRecoveryControl == null)
                return;
            // Index 0 shows the recovery view with its hardware filter panels, and index 1 hides
            // those panels and shows the stream-cloud view; any other index leaves visibility
            // unchanged.
            switch (featureTypeComboBox.SelectedIndex)
            {
                case 0:
                    firstDiskFileNameStackPanel.Visibility = Visibility.Visible;
                    currentServerNameStackPanel.Visibility = Visibility.Visible;
                    baseboardStackPanel.Visibility = Visibility.Visible;
                    gpuStackPanel.Visibility = Visibility.Visible;
                    nicStackPanel.Visibility = Visibility.Visible;
                    this.clientRecoveryControl.Visibility = Visibility.Visible;
                    this.clientStreamCloudControl.Visibility = Visibility.Collapsed;
                    break;
                case 1:
                    firstDiskFileNameStackPanel.Visibility = Visibility.Collapsed;
                    currentServerNameStackPanel.Visibility = Visibility.Collapsed;
                    baseboardStackPanel.Visibility = Visibility.Collapsed;
                    gpuStackPanel.Visibility = Visibility.Collapsed;
                    nicStackPanel.Visibility = Visibility.Collapsed;
                    this.clientRecoveryControl.Visibility = Visibility.Collapsed;
                    this.clientStreamCloudControl.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Each filter change refreshes both child lists, not only the visible one.
        /// </summary>
        void groupNameFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateListView();
        }

        void firstDiskFileNameFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateListView();
        }

        void currentServerNameFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateListView();
        }

        void baseboardFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateListView();
        }

        void gpuFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateListView();
        }

        void nicFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateListView();
        }

        /// <summary>
        /// Sets the hardware filters (baseboard, GPU, NIC) back to "(전체 보기)".
        /// </summary>
        void showAllSpecButton_Click(object sender, RoutedEventArgs e)
        {
            var store = DataContext as Store;
            if (store == null)
                return;
            // Each assignment raises that combo box's SelectionChanged when the index changes, so
            // resetting the three filters can refresh the lists up to three times; the group, disk
            // and server filters keep their selection.
            baseboardFilterComboBox.SelectedIndex = 0;
            gpuFilterComboBox.SelectedIndex = 0;
            nicFilterComboBox.SelectedIndex = 0;
        }

        void columnButton_Click(object sender, RoutedEventArgs e)
        {
            var win = new ColumnWindow();
            win.Owner = Window.GetWindow(this);
            // Columns are rebuilt only when the dialog returns true; cancelling leaves them as
            // they were.
            if (win.ShowDialog() != true)
                return;
            updateColumns();
        }

        public void updateColumns()
        {
            clientRecoveryControl.updateColumns();
            clientStreamCloudControl.updateColumns();
        }

        public void updateListView()
        {
            // As with columns, the hidden view is refreshed too, so it is current when the feature
            // type switches to it.
            clientRecoveryControl.updateListView();
            clientStreamCloudControl.updateListView();
        }

        public void refreshControls()
        {
            var store = DataContext as Store;
            var servers = store?.servers;
            var clients = store?.clients;
            // Without a store, or with either list null, the combo boxes and the count keep their
            // previous state.
            if (servers == null || clients == null)
                return;
            { // 그룹 이름 필터 콤보 박스 새로고침
                // The sorted set drops duplicate and empty group names and orders the rest, so the
                // choice list stays stable between calls.
                var set = new SortedSet<string>();
                foreach (var client in clients)
                    if (!string.IsNullOrEmpty(client.groupName))
                        set.Add(client.groupName);
                // Capacity is one more than the distinct names because "(전체 보기)" always takes
                // index 0, the entry showAllSpecButton_Click resets to.
                var items = new List<string>(1 + set.Count);
                items.Add("(전체 보기)");
                items.AddRange(set);
                var current = this.groupNameFilterComboBox.ItemsSource as List<string>;
                // The list is swapped only when its contents differ, so repeated refreshes with
                // unchanged data leave the binding and the current selection alone.
                if (current == null || !current.SequenceEqual(items))
                    this.groupNameFilterComboBox.ItemsSource = items;
                // A new ItemsSource can leave nothing selected; falling back to index 0 also
                // raises SelectionChanged and refreshes the lists.
                if (this.groupNameFilterComboBox.SelectedIndex == -1)
                    this.groupNameFilterComboBox.SelectedIndex = 0;
            }
            { // 첫 번째 디스크 파일 이름 필터 콤보 박스 새로고침
                var set = new SortedSet<string>();
                foreach (var client in clients)
                {
                    var s = client.firstDiskFileName;
                    if (!string.IsNullOrEmpty(s))
                        set.Add(s);
                }
                var items = new List<string>(1 + set.Count);
                items.Add("(전체 보기)");
                items.AddRange(set);
                var current = this.firstDiskFileNameFilterComboBox.ItemsSource as List<string>;
                if (current == null || !current.SequenceEqual(items))
                    this.firstDiskFileNameFilterComboBox.ItemsSource = items;
                if (this.firstDiskFileNameFilterComboBox.SelectedIndex == -1)
                    this.firstDiskFileNameFilterComboBox.SelectedIndex = 0;
            }
            { // 현재 서버 이름 필터 콤보 박스 새로고침
                var set = new SortedSet<string>();
                // Server names come from the store's servers rather than from clients, and only
                // null names are skipped, so an empty name still becomes a choice.
                foreach (var server in servers)
                    if (server.name != null)
                        set.Add(server.name);
                var items = new List<string>(1 + set.Count);
                items.Add("(전체 보기)");
                items.AddRange(set);
                var current = this.currentServerNameFilterComboBox.ItemsSource as List<string>;
                if (current == null || !current.SequenceEqual(items))
                    this.currentServerNameFilterComboBox.ItemsSource = items;
                if (this.currentServerNameFilterComboBox.SelectedIndex == -1)
                    this.currentServerNameFilterComboBox.SelectedIndex = 0;
            }
            { // 메인보드 필터 콤보 박스 새로고침
                var set = new SortedSet<string>();
                foreach (var client in clients)
                {
                    var s = client.live?.baseboard;
                    if (!string.IsNullOrEmpty(s))
                        set.Add(s);
                }
                var items = new List<string>(1 + set.Count);
                items.Add("(전체 보기)");
                items.AddRange(set);
                var current = this.baseboardFilterComboBox.ItemsSource as List<string>;
                if (current == null || !current.SequenceEqual(items))
                    this.baseboardFilterComboBox.ItemsSource = items;
                if (this.baseboardFilterComboBox.SelectedIndex == -1)
                    this.baseboardFilterComboBox.SelectedIndex = 0;
            }
            { // GPU 필터 콤보 박스 새로고침
                // Keyed by GPU identity with the device name as value; the dictionary sorts the
                // keys, and TryAdd keeps the name first seen for each key.
                var dict = new SortedDictionary<string, string>();
                foreach (var client in clients)
                {
                    var gpus = client.live?.gpus;
                    if (gpus == null || gpus.Length == 0)
                        continue;
                    foreach (var gpu in gpus)
                    {
                        if (gpu.instanceId?.Length > 0)
                        {
                            // When App.subString returns text between "VEN_" and a backslash, GPUs
                            // sharing that text collapse into one key made of "VEN_" plus it;
                            // otherwise the whole instanceId is the key.
                            var subString = App.subString(gpu.instanceId, "VEN_", "\\");
                            if (!string.IsNullOrEmpty(subString))
                                dict.TryAdd($"VEN_{subString}", gpu.name);
                            else
                                dict.TryAdd(gpu.instanceId, gpu.name);
                        }
                    }
                }
                var items = new List<string>(1 + dict.Count);
                items.Add("(전체 보기)");
                // Each choice reads "key (name)", e.g. key "VEN_X" with name "G" shows as "VEN_X
                // (G)".
                items.AddRange(dict.Select(kv => $"{kv.Key} ({kv.Value})"));
                var current = this.gpuFilterComboBox.ItemsSource as List<string>;
                if (current == null || !current.SequenceEqual(items))
                    this.gpuFilterComboBox.ItemsSource = items;
                if (this.gpuFilterComboBox.SelectedIndex == -1)
                    this.gpuFilterComboBox.SelectedIndex = 0;
            }
            { // NIC 필터 콤보 박스 새로고침
                var dict = new SortedDictionary<string, string>();
                foreach (var client in clients)
                {
                    var nics = client.live?.nics;
                    if (nics == null || nics.Length == 0)
                        continue;
                    foreach (var nic in nics)
                    {
                        // NICs are keyed by the full hardwareId without shortening, and a NIC with
                        // a null or empty id is left out.
                        if (nic.hardwareId?.Length > 0)
                            dict.TryAdd($"{nic.hardwareId}", nic.name);
                    }
                }
                var items = new List<string>(1 + dict.Count);
                items.Add("(전체 보기)");
                items.AddRange(dict.Select(kv => $"{kv.Key} ({kv.Value})"));
                var current = this.nicFilterComboBox.ItemsSource as List<string>;
                if (current == null || !current.SequenceEqual(items))
                    this.nicFilterComboBox.ItemsSource = items;
                if (this.nicFilterComboBox.SelectedIndex == -1)
                    this.nicFilterComboBox.SelectedIndex = 0;
            }
            // The count comes from whichever view the feature type shows; if its ItemsSource is
            // not a List<Client>, the count text is left untouched.
            IList<Client> list = (featureTypeComboBox.SelectedIndex == 1 ? this.clientStreamCloudControl.listView : this.clientRecoveryControl.listView).ItemsSource as List<Client>;
            if (list != null)
            {
                // Clients with no live data count as offline; with 3 of 5 online the text becomes
                // "3 / 5".
                int count = list != null ? list.Count(i => i.live?.isOnline ?? false) : 0;
                clientCountTextBlock.Text = $"{count} / {list?.Count ?? 0}";
            }
        }
    }
}
