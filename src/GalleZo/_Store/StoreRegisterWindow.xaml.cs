/*
 * Collects a store owner, store name, licence type and client count, checks them, and posts them
 * as JSON to the server's store-register endpoint. On load the owner list is filled with undeleted
 * managers sorted by name, and the logged-in one is preselected. While the request runs the window
 * is disabled, and Window_Closing uses that disabled state to refuse closing. On success the main
 * window's store list is refreshed and this window closes.
 */
using Syravan;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace GalleZo._Store
{
    /// <summary>
    /// StoreRegisterWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class StoreRegisterWindow : Window
    {
        public StoreRegisterWindow()
        {
            InitializeComponent();
        }

        private bool isLicenseTypeComboBoxSelectionChanging = false;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //매니저 선택
            foreach (Manager manager in from i in Manager.getMap().Values where i.isDeleted == false orderby i.name select i)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = manager.nameIdStr;
                item.Tag = manager;
                managerComboBox.Items.Add(item);

                if (manager._id == App.id) managerComboBox.SelectedItem = item;
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // In the shown code IsEnabled is false only between the two assignments around the
            // HTTP request in registerButton_Click, so this blocks closing mid-request.
            if (IsEnabled == false)
            {
                norveRio.wMessageBox.show(this, "현재 등록 요청중입니다.", "등록 요청중", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Only the long licence uses a client count. The XAML selects it while it is still
        /// loading, before the count row exists, so changes before Loaded are left out.
        /// </summary>
        private void licenseTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isLicenseTypeComboBoxSelectionChanging || IsLoaded == false) return;

            // The count row is shown for the long licence and collapsed for every other index,
            // including -1 when nothing is selected.
            Visibility visibility = licenseTypeComboBox.SelectedIndex == (int)LicenseType.Long ? Visibility.Visible : Visibility.Collapsed;
            licenseCountTextBlock.Visibility = visibility;
            licenseCountTextBox.Visibility = visibility;
        }

        private void licenseTypeTextBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            norveRio.wMessageBox.show(this, "월 라이센스 - 클라이언트 수에 상관없이 월 단위로 과금되는 라이센스입니다.\r\n\r\n" +
                "장기 라이센스 - 정해진 클라이언트 수로 최초 과금된 후 2년 단위로 업데이트 비용이 과금되는 라이센스입니다.\r\n\r\n" +
                "임시 라이센스 - 업체에서 테스트를 위해 사용하는 임시 라이센스입니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void licenseCountTextBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            norveRio.wMessageBox.show(this, "사용할 수 있는 클라이언트 라이센스 수입니다.\r\n\r\n" +
                "클라이언트 라이센스 수보다 더 많은 클라이언트들을 등록할 경우 부족한 수만큼은 클라이언트가 동작하지 않습니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Warning);
        }


        private async void registerButton_Click(object sender, RoutedEventArgs e)
        {
            //매장 소유자 확인
            if ((managerComboBox.SelectedItem as ComboBoxItem)?.Tag is not Manager manager)
            {
                norveRio.wMessageBox.show(this, "매장 소유자를 선택하세요.", "매장 소유자 선택", MessageBoxButton.OK, MessageBoxImage.Warning);
                managerComboBox.Focus();
                managerComboBox.IsDropDownOpen = true;
                return;
            }

            //매장 이름 확인
            string? name = nameTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                norveRio.wMessageBox.show(this, "매장 이름을 입력하세요.", "매장 이름 입력", MessageBoxButton.OK, MessageBoxImage.Warning);
                nameTextBox.Focus();
                nameTextBox.SelectAll();
                return;
            }

            //라이센스 종류 확인
            LicenseType licenseType = (LicenseType)licenseTypeComboBox.SelectedIndex;
            // SelectedIndex is -1 with no selection, so only indexes 0 to 3 pass as licence types.
            if ((int)licenseType < 0 || (int)licenseType >= 4)
            {
                norveRio.wMessageBox.show(this, "사용할 라이센스 종류를 선택하세요.", "라이센스 종류 선택", MessageBoxButton.OK, MessageBoxImage.Warning);
                licenseTypeComboBox.Focus();
                licenseTypeComboBox.IsDropDownOpen = true;
                return;
            }

            //최대 클라이언트 수 확인
            string? countStr = licenseCountTextBox.Text?.Trim();
            // A count is required only for the long licence; for other types an empty box is
            // allowed.
            if (licenseType == LicenseType.Long && string.IsNullOrEmpty(countStr))
            {
                norveRio.wMessageBox.show(this, "사용할 라이센스 수를 입력하세요.", "라이센스 수 입력", MessageBoxButton.OK, MessageBoxImage.Warning);
                licenseCountTextBox.Focus();
                licenseCountTextBox.SelectAll();
                return;
            }
            // Empty or non-numeric text becomes 0, so a monthly licence with a blank box sends 0.
            // The resulting value must then lie in 0 to 999.
            if (int.TryParse(countStr, out int count) == false) count = 0;
            if (count < 0 || count >= 1000)
            {
                norveRio.wMessageBox.show(this, "사용 가능한 클라이언트 수는 0 이상 1000 미만이어야 합니다.", "사용 가능한 클라이언트 수 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
                licenseCountTextBox.Focus();
                licenseCountTextBox.SelectAll();
                return;
            }
            // Writes the parsed number back, so input such as " 012 " is shown as 12.
            licenseCountTextBox.Text = count.ToString();

            //생성
            string requestJson = norveRio.wJson.serialize(new { licenseCount = count, licenseTypeIndex = (int)licenseType, managerId = manager._id, storeName = name }, false);

            IsEnabled = false;

            //store add
            norveRio.wHttpClientContext context = new norveRio.wHttpClientContext();
            context.requestContent = requestJson;
            context.requestContentType = "application/json";
            // 10000 ms, that is a 10 second timeout.
            context.requestTimeout = 10000;

            context.addRequestHeader("__auth", App.auth);

            await norveRio.wHttpClient.request("https", App.domainSet, "/Manager/StoreRegister", App.httpSuccessStatus, context);

            // Re-enabled before the status check so the window is usable again after a failure.
            IsEnabled = true;

            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                norveRio.wMessageBox.show(this, $"등록을 실패하였습니다. ({context.responseStatusCode})", "등록 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Called with null sender and args to reload the main window's store list so the new
            // store appears.
            _Main.MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);

            Close();
        }
    }
}
