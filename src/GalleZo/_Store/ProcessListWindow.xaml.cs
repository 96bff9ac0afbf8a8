using Microsoft.Win32;
using Syravan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using norveRio;

namespace GalleZo._Store
{
    public partial class ProcessListWindow : Window
    {
        public bool canTerminate = false;

        private System.Windows.Threading.DispatcherTimer dispatcherTimer;

        public string name; //maybe store, maybe a subscriber

        public WmscId wmscId; //maybe syravanStoreClient, maybe a subscriber

        public ProcessListWindow()
        {
            InitializeComponent();

            processListView.ItemsSource = new ObservableCollection<ProcessLive>();
            new wListViewColumnResizer(processListView);
            new wListViewColumnSorter(processListView, ListSortDirection.Ascending, new wListViewColumnSorter.Sort[]
            {
                new wListViewColumnSorter.Sort("processName"),
                new wListViewColumnSorter.Sort("sid"),
                new wListViewColumnSorter.Sort("pid"),
                new wListViewColumnSorter.Sort("userName"),
                new wListViewColumnSorter.Sort("load", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("workingSet", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("title"),
                new wListViewColumnSorter.Sort("fileName"),
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Trim keeps the title tidy when name is null or empty.
            Title = (name + " " + Title).Trim();

            //request fresh list everytime page is shown
            requestProcessList(null, null);

            //start dispatcher
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(1000);
            // The same handler serves the first manual call and each one-second tick; it only
            // sends a request, the reply comes back through setProcessListView.
            dispatcherTimer.Tick += requestProcessList;
            dispatcherTimer.Start();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            //stop dispatcher
            dispatcherTimer?.Stop();
            // Timer is nulled so a close after a failed or partial load does not stop it twice.
            dispatcherTimer = null;

            // The key must match the one used when this window was registered, otherwise the map
            // keeps a closed window for this wmscId.
            WindowMap.remove($"ProcessListWindow {wmscId}");
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Marked handled so Enter is not also delivered to the list or a focused control
                // after the window closes.
                e.Handled = true;
                Close();
            }
        }

        private void requestProcessList(object sender, EventArgs e)
        {
            Wmsc.sendProcessListRequest(wmscId);
        }

        private void processListViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ((MenuItem)((ContextMenu)sender).Items[0]).IsEnabled = processListView.SelectedItem != null && canTerminate;
        }

        private void processListViewContextMenuTerminate_Click(object sender, RoutedEventArgs e)
        {
            List<ProcessLive> selectedItems = App.getSelectedItems<ProcessLive>(processListView);
            if (selectedItems.Count == 0)
            {
                return;
            }
            Wmsc.sendTerminateProcessRequest(wmscId, selectedItems.Select(i => i.pid).ToList());
        }

        public void setIcons(SortedDictionary<string, Tuple<byte[]?, BitmapImage?>> iconMap)
        {
            // Results arrive from outside the UI thread; the collection and rows may only be
            // touched on the dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                ObservableCollection<ProcessLive> processLives = (ObservableCollection<ProcessLive>)processListView.ItemsSource;

                foreach ((string fileName, (byte[]? iconBytes, BitmapImage? icon)) in iconMap)
                {
                    foreach (ProcessLive processLive in processLives)
                    {
                        // One file name can belong to several processes, so every matching row
                        // gets the icon.
                        if (processLive.fileName?.Equals(fileName, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            // Identical non-null icon bytes are skipped to avoid re-raising change
                            // notifications every refresh; a null icon is still applied and still
                            // marks the row as set, which stops further requests for it.
                            if (iconBytes != null && processLive.iconBytes?.SequenceEqual(iconBytes) == true)
                            {
                                continue;
                            }
                            processLive.iconBytes = iconBytes;
                            processLive.icon = icon;
                            processLive.isIconSet = true;
                            processLive.changed("icon");
                        }
                    }
                }
            });
        }
        
        public void setProcessListView(ProcessLive[] processLives)
        {
            // Same as setIcons: marshal onto the UI thread before touching the bound collection.
            Dispatcher.BeginInvoke(() =>
            {
                // Case-insensitive set so the same file with different casing is requested once
                // per refresh.
                SortedSet<string> fileNamesToFetch = new(StringComparer.OrdinalIgnoreCase);
                ObservableCollection<ProcessLive> processListView_observableCollection = (ObservableCollection<ProcessLive>)processListView.ItemsSource;

                //insert or update
                foreach (ProcessLive newProcessLive in processLives)
                {
                    // Rows are matched by pid, so an existing row object is updated in place and
                    // keeps its selection, sort position and icon; only unseen pids become new
                    // rows.
                    ProcessLive? matchingExistingProcessLive = processListView_observableCollection.FirstOrDefault(i => i.pid == newProcessLive.pid);
                    if (matchingExistingProcessLive == null)
                    {
                        processListView_observableCollection.Add(newProcessLive);
                        if (!string.IsNullOrEmpty(newProcessLive.fileName))
                        {
                            fileNamesToFetch.Add(newProcessLive.fileName);
                        }
                    }
                    else
                    {
                        matchingExistingProcessLive.fileName = newProcessLive.fileName;
                        matchingExistingProcessLive.load = newProcessLive.load;
                        matchingExistingProcessLive.processName = newProcessLive.processName;
                        matchingExistingProcessLive.sid = newProcessLive.sid;
                        matchingExistingProcessLive.title = newProcessLive.title;
                        matchingExistingProcessLive.userName = newProcessLive.userName;
                        matchingExistingProcessLive.workingSet = newProcessLive.workingSet;
                        matchingExistingProcessLive.changed();
                        // A row whose icon never arrived keeps being requested on every refresh
                        // until setIcons marks it, not just when the row is first added.
                        if (!string.IsNullOrEmpty(matchingExistingProcessLive.fileName) && !matchingExistingProcessLive.isIconSet)
                        {
                            fileNamesToFetch.Add(matchingExistingProcessLive.fileName);
                        }
                    }
                }

                //delete
                HashSet<uint> pidSet = processLives.Select(i=>i.pid).ToHashSet();
                // Iterate over a copy because rows are removed from the collection inside the
                // loop.
                foreach (ProcessLive existingProcessLive in processListView_observableCollection.ToArray())
                {
                    if (!pidSet.Contains(existingProcessLive.pid))
                    {
                        processListView_observableCollection.Remove(existingProcessLive);
                    }
                }

                //get icons
                if (fileNamesToFetch.Count > 0)
                {
                    Wmsc.sendFileIconListRequest(wmscId, fileNamesToFetch);
                }
            });
        }
    }
}
