/*
 * Lets the user pick one server from a caller-supplied list. The caller must set servers before
 * the window loads. The choice comes back in server, with a true dialog result, and only an online
 * server is accepted.
 */
using Syravan;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace GalleZo._Store {
    /// <summary>
    /// ServerSelectWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ServerSelectWindow : Window {
        public Server server = default!;
        public List<Server> servers = default!;
        public ServerSelectWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            serverListView.ItemsSource = servers;
            // With exactly one server it is preselected, so OK works without clicking a row,
            // though focus still starts on cancel.
            if (servers.Count == 1) {
                serverListView.SelectedItem = servers[0];
            }
            cancelButton.Focus();
        }

        private void serverListView_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // A double click runs the same checks as OK.
            okButton_Click(sender, e);
        }

        private void okButton_Click(object sender, RoutedEventArgs e) {
            this.server = (serverListView.SelectedItem as Server)!;
            // With nothing selected, server is null and the dialog stays open.
            if( this.server == null ) { return; }
            if (!this.server.live.isOnline) {
                norveRio.wMessageBox.show(this, "해당 서버는 현재 오프라인 상태입니다.", "서버 온라인 확인", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, false, null, null);
                return;
            }
            // Setting DialogResult closes a modally shown window.
            this.DialogResult = true;
        }
    }
}
