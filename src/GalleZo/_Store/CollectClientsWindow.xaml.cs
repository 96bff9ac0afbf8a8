/*
 * Lets the user pick clients found by a recovery-server collect request for the store held in
 * store, which must be assigned before the window loads. Loading or refreshing clears the list and
 * sends the request. Results arrive through addClients, possibly in several batches, which appends
 * unseen clients, notes why some should not be added and preselects the rest. OK returns the
 * selected clients, sorted, in newClients with DialogResult true.
 */
using Syravan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace GalleZo._Store
{
    public partial class CollectClientsWindow : Window
    {
        public List<Client> newClients;

        public Store store;

        public CollectClientsWindow()
        {
            InitializeComponent();
            new wListViewColumnResizer(this.clientListView, double.NaN);
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            refreshButton_Click(null, null);
        }

        void Window_Closed(object sender, EventArgs e)
        {
            WindowMap.remove($"{nameof(CollectClientsWindow)} {store._id}");
        }

        void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            // A fresh collection discards earlier results; later batches from addClients are
            // appended to whichever collection is current.
            this.clientListView.ItemsSource = new ObservableCollection<Client>();
            Wmsc.sendRecoveryServerCollectClientsRequest(store._id);
        }

        void okButton_Click(object sender, RoutedEventArgs e)
        {
            newClients = App.getSelectedItems<Client>(this.clientListView);
            newClients.Sort();
            DialogResult = true;
        }

        public void addClients(Client[] newClients)
        {
            // Runs on the window's dispatcher, so the list can be changed from a caller on another
            // thread.
            this.Dispatcher.BeginInvoke(() =>
            {
                var viewList = this.clientListView.ItemsSource as ObservableCollection<Client>;
                if (viewList == null)
                    return;
                var selects = new List<Client>();
                foreach (var newClient in newClients)
                {
                    // A client already listed with the same MAC or the same IP is skipped, so
                    // repeated replies do not duplicate rows.
                    var oldClient = viewList.FirstOrDefault(i => i.recovery.mac == newClient.recovery.mac || i.recovery.addressIp == newClient.recovery.addressIp);
                    if (oldClient != null)
                        continue;
                    bool exist_store = store.clients?.Find(i => i.recovery?.mac == newClient.recovery.mac && i.recovery?.addressIp == newClient.recovery.addressIp) != null;
                    Server server = store.servers?.Find(i => i.externalIp == newClient.recovery.addressIp);
                    bool ip_server = newClient.recovery.addressIp != 0 && server != null;
                    bool ip_gateway = newClient.recovery.addressIp != 0 && newClient.recovery.addressIp == newClient.recovery.gatewayIp;
                    // Only one note is appended, checked in this order: already in the store (MAC
                    // and IP both match), the IP of a store server, then the gateway IP; only
                    // clients with none of these are preselected.
                    if (exist_store)
                        newClient.comment += "(이미 추가되어 있음)";
                    else if (ip_server)
                        newClient.comment += $"({server.name} 서버)";
                    else if (ip_gateway)
                        newClient.comment += "(게이트웨이)";
                    viewList.Add(newClient);
                    if (exist_store == false
                        && ip_server == false
                        && ip_gateway == false)
                        selects.Add(newClient);
                }
                this.clientListView.Focus();
                foreach (var client in selects)
                    this.clientListView.SelectedItems.Add(client);
            });
        }
    }
}
