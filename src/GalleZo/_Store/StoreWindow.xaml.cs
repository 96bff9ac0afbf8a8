/*
 * Shows one store's details, loaded from the server by _storeId, and keeps its live status
 * current. On load it starts a 250 ms timer that sends Wmsc a status request for the store and
 * re-runs refreshControls. It then calls refresh, which fetches, decrypts and binds the store.
 * refresh also checks the clients for duplicate numbers, MAC or IP addresses, number 0 and
 * inconsistent network settings, reporting each kind of problem in its own message box. Closing
 * stops the timer and removes the window's WindowMap entry and the store's ClientLive data.
 */
using Syravan;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Input;

namespace GalleZo._Store
{
    /// <summary>
    /// StoreWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class StoreWindow : Window
    {
        public StoreWindow()
        {
            InitializeComponent();
        }

        private System.Windows.Threading.DispatcherTimer? dispatcherTimer = null;
        /// <summary>
        /// Set in Window_Closed; Window_Loaded starts the timer only while this is false and no
        /// timer exists yet.
        /// </summary>
        private bool isClosed = false;

        public Store? store;
        /// <summary>
        /// required forces every creator to set the store id in the object initializer; refresh,
        /// the timer and the close clean-up all use it.
        /// </summary>
        public required string _storeId;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The settings, recovery and patch tabs take the visibility that App holds for the
            // manager's type.
            settingTab.Visibility = App.managerTypeVisibility;
            settingRecoveryTab.Visibility = App.managerTypeVisibility;
            settingPatchTab.Visibility = App.managerTypeVisibility;

            //타이머 시작
            if (dispatcherTimer == null && isClosed == false)
            {
                dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                dispatcherTimer.Interval = TimeSpan.FromMilliseconds(250);
                // Each tick sends a status request for this store alone and then re-evaluates the
                // change state of the store, its clients and its servers.
                dispatcherTimer.Tick += (s, b) => { Wmsc.sendStatusRequest(new List<string> { _storeId }, true); refreshControls(); };
                dispatcherTimer.Start();
            }

            refresh();

            //마지막 동작 시간 갱신
            _Main.MainWindow.mainWindow.updateLastActionTime();
        }


        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (IsEnabled == false)
            {
                norveRio.wMessageBox.show(this, "현재 수정 요청중입니다.", "수정 요청중", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            isClosed = true;

            dispatcherTimer?.Stop();

            WindowMap.remove("StoreWindow " + _storeId);
            ClientLive.removeByStoreId(_storeId);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    // The Ctrl state is kept in App, and refreshControls runs right away so
                    // controls are re-evaluated without waiting for the next timer tick.
                    App.isControlKeyPressed = true;

                    refreshControls();
                    break;
            }
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    App.isControlKeyPressed = false;

                    refreshControls();
                    break;
            }
        }

        private void tabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            //마지막 동작 시간 갱신
            _Main.MainWindow.mainWindow.updateLastActionTime();
        }

        private void refreshControls()
        {
            // One timestamp is shared by every changedAll call in this pass, so the store, clients
            // and servers are all judged against the same moment.
            long milliseconds = norveRio.wCommon.getTimerMsLong();

            store?.changedAll(milliseconds);

            // The ?. chain yields null when store or its list is missing, and null > 0 is false,
            // so the loop is skipped.
            if (store?.clients?.Count > 0)
            {
                foreach (Client client in store.clients) client.changedAll(milliseconds);
            }

            if (store?.servers?.Count > 0)
            {
                foreach (Server server in store.servers) server.changedAll(milliseconds);
            }

            clientControl.refreshControls();
        }

        private bool isRefreshing = false;
        public async void refresh()
        {
            // Guards against overlapping refreshes. The flag is cleared after a successful load,
            // before the checks and their message boxes run.
            if (isRefreshing == true) return;
            isRefreshing = true;

            // Clearing DataContext and the title unbinds the old store and shows the loading state
            // while the request runs.
            DataContext = null;
            updateTitle();

            tabControl.IsEnabled = false;

            //매장 정보
            norveRio.wHttpClientContext context = new norveRio.wHttpClientContext();
            context.requestContent = "_storeId=" + _storeId;
            context.requestTimeout = 10000;

            context.addRequestHeader("__auth", App.auth);

            await norveRio.wHttpClient.request("https", App.domainSet, "/Manager/StoreGet", App.httpSuccessStatus, context);
            // A non-OK status, or a body that fails to decrypt or deserialize, shows an error and
            // closes the window.
            if (context.responseStatusCode != HttpStatusCode.OK ||
                norveRio.wJson.deserialize(out store, App.encDec.decryptDecompress(context.responseContentBytes)) == false)
            {
                norveRio.wMessageBox.show(this, $"매장 정보를 가져오지 못 했습니다. ({context.responseStatusCode})", "매장 정보 가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                tabControl.IsEnabled = true;
                Close();
                return;
            }
            store.validate();
            DataContext = store;
            updateTitle();

            tabControl.IsEnabled = true;

            isRefreshing = false;

            //검사
            SortedSet<long> storeRecoveryAddressIps = new SortedSet<long>();
            SortedSet<string> storeRecoveryMacs = new SortedSet<string>();
            SortedSet<int> storeClientNumbers = new SortedSet<int>();
            SortedSet<long> storeRecoveryAddressIpsDuplicate = new SortedSet<long>();
            SortedSet<string> storeRecoveryMacsDuplicate = new SortedSet<string>();
            SortedSet<int> storeClientNumbersDuplicate = new SortedSet<int>();
            bool isClientNumberZero = false;
            SortedSet<int> clientNumbersInvalidNetwork = new SortedSet<int>();

            foreach (Client client in store.clients)
            {
                // Number 0 counts as unset: it is flagged separately and never reported as a
                // duplicate.
                if (client.number != 0 && storeClientNumbers.Add(client.number) == false)
                    storeClientNumbersDuplicate.Add(client.number);

                if (client.number == 0)
                    isClientNumberZero = true;

                if (client.recovery != null)
                {
                    if (client.recovery.mac != null && client.recovery.mac.Length > 0 &&
                        storeRecoveryMacs.Add(client.recovery.macStr) == false)
                        storeRecoveryMacsDuplicate.Add(client.recovery.macStr);

                    // An address of 0 is treated as unset, so such clients skip both the IP
                    // duplicate check and the network check.
                    if (client.recovery.addressIp != 0)
                    {
                        if (storeRecoveryAddressIps.Add(client.recovery.addressIp) == false)
                            storeRecoveryAddressIpsDuplicate.Add(client.recovery.addressIp);

                        //네트워크 검사
                        if (norveRio.wCommon.isCorrectNetmask((uint)client.recovery.netmaskIp) == false ||
                            (client.recovery.gatewayIp != 0 &&
                            (client.recovery.addressIp & client.recovery.netmaskIp) != (client.recovery.gatewayIp & client.recovery.netmaskIp)))
                        {
                            clientNumbersInvalidNetwork.Add(client.number);
                        }
                    }
                }
            }

            if (storeClientNumbersDuplicate.Count > 0)
                norveRio.wMessageBox.show(this, "중복된 클라이언트 번호가 있습니다. 겹치지 않도록 반드시 변경해 주시기 바랍니다.\r\n\r\n" +
                    "클라이언트 번호 : " + norveRio.wCommon.arrayConcatenate(storeClientNumbersDuplicate, ", "), "클라이언트 번호 중복", MessageBoxButton.OK, MessageBoxImage.Error);

            if (storeRecoveryMacsDuplicate.Count > 0)
                norveRio.wMessageBox.show(this, "중복된 클라이언트 MAC 주소가 있습니다. 겹치지 않도록 반드시 변경해 주시기 바랍니다.\r\n\r\n" +
                    "클라이언트 MAC 주소 : " + norveRio.wCommon.arrayConcatenate(storeRecoveryMacsDuplicate, ", "), "클라이언트 MAC 주소 중복", MessageBoxButton.OK, MessageBoxImage.Error);

            if (storeRecoveryAddressIpsDuplicate.Count > 0)
                norveRio.wMessageBox.show(this, "중복된 클라이언트 IP 주소가 있습니다. 겹치지 않도록 반드시 변경해 주시기 바랍니다.\r\n\r\n" +
                    "클라이언트 IP 주소 : " + norveRio.wCommon.arrayConcatenate(storeRecoveryAddressIpsDuplicate, ", ", i => norveRio.wCommon.ipUIntToString((uint)i)), "클라이언트 IP 주소 중복", MessageBoxButton.OK, MessageBoxImage.Error);

            if (isClientNumberZero == true)
                norveRio.wMessageBox.show(this, "번호 설정이 0번인 클라이언트가 있습니다. 번호를 반드시 지정해 주시기 바랍니다.", "클라이언트 번호 설정 오류", MessageBoxButton.OK, MessageBoxImage.Error);

            if (clientNumbersInvalidNetwork.Count > 0)
                norveRio.wMessageBox.show(this, "잘못된 클라이언트 네트워크 설정이 있습니다. 네트워크 설정을 확인하시기 바랍니다.\r\n\r\n" +
                    "클라이언트 번호 : " + norveRio.wCommon.arrayConcatenate(clientNumbersInvalidNetwork, ", "), "클라이언트 네트워크 설정 오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }


        private void updateTitle()
        {
            Title = store == null ? "매장 정보를 가져오는 중..." : store?.name;
        }
    }
}
