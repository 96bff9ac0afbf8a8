/*
 * Lets the user view and edit one store record taken from the DataContext: its owner, name,
 * license type and count, feature flags and memo. The constructor fills the owner list once, and
 * each DataContext change copies the store's values into the controls. Two buttons then check and
 * send the values as JSON over HTTPS: one for the store settings, one for the memo alone. The
 * controls stay disabled while a request is pending. After a successful settings update, the main
 * window's store list is refreshed.
 */
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalleZo._Store
{
    public partial class SettingControl : UserControl
    {
        /// <summary>
        /// Set while DataContext loading moves the license type selection, so the SelectionChanged
        /// handler skips its visibility update during that step.
        /// </summary>
        private bool isLicenseTypeComboBoxSelectionChanging;

        public SettingControl()
        {
            InitializeComponent();

            // Only managers not marked deleted are offered, sorted by name. Each item keeps the
            // manager object in Tag, so later code reads the selection back from Tag.
            foreach (Syravan.Manager manager in from i in Syravan.Manager.getMap().Values
                                        where !i.isDeleted
                                        orderby i.name
                                        select i)
            {
                managerComboBox.Items.Add(new ComboBoxItem() { Content = manager.nameIdStr, Tag = manager });
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var store = DataContext as Syravan.Store;

            if (store == null)
            {
                return;
            }

            // Cleared first so that a store whose owner is absent from the list, for example a
            // deleted manager, ends with no owner selected rather than the previous store's owner.
            managerComboBox.SelectedItem = null;

            foreach (ComboBoxItem i in managerComboBox.Items)
            {
                // Every item's Tag was set to a Manager in the constructor, so the cast is
                // expected to succeed.
                if (((i.Tag as Syravan.Manager)!._id == store._managerId))
                {
                    managerComboBox.SelectedItem = i;

                    break;
                }
            }

            nameTextBox.Text = store.name;

            isLicenseTypeComboBoxSelectionChanging = true;
            // Uses the enum's numeric value as the item index, so the order of the combo items
            // must match the LicenseType values.
            licenseTypeComboBox.SelectedIndex = (int)store.licenseType;
            isLicenseTypeComboBoxSelectionChanging = false;

            // Visibility is set here from the store, because the guarded handler returned early.
            if (store.licenseType == Syravan.LicenseType.Long)
            {
                licenseCountTextBlock.Visibility = Visibility.Visible;
                licenseCountTextBox.Visibility = Visibility.Visible;
            }
            else
            {
                licenseCountTextBlock.Visibility = Visibility.Collapsed;
                licenseCountTextBox.Visibility = Visibility.Collapsed;
            }

            // A count of zero or less shows an empty box instead of "0".
            licenseCountTextBox.Text = store.licenseCount > 0 ? store.licenseCount.ToString() : null;

            // A store with no feature set leaves every box unchecked.
            featureTypeRecoveryCheckBox.IsChecked = store.featureTypeSet?.Contains(Syravan.FeatureType.Recovery) ?? false;
            featureTypePatchCheckBox.IsChecked = store.featureTypeSet?.Contains(Syravan.FeatureType.Patch) ?? false;
            featureTypeVpnCheckBox.IsChecked = store.featureTypeSet?.Contains(Syravan.FeatureType.Vpn) ?? false;
            featureTypeOttCheckBox.IsChecked = store.featureTypeSet?.Contains(Syravan.FeatureType.Ott) ?? false;

            memoTextBox.Text = store?.memo;
            // Called directly so the memo counter label is refreshed even when the new text equals
            // the old and no TextChanged event fires.
            memoTextBox_TextChanged(null, null);
        }

        private void licenseTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isLicenseTypeComboBoxSelectionChanging)
            {
                return;
            }

            // The count field is shown only for the Long license type and hidden for all others.
            var visibility = licenseTypeComboBox.SelectedIndex == (int)Syravan.LicenseType.Long ? Visibility.Visible : Visibility.Collapsed;
            licenseCountTextBlock.Visibility = visibility;
            licenseCountTextBox.Visibility = visibility;
        }

        /// <summary>
        /// Clicking the label opens a help text in a message box, using the label's own text as the
        /// caption.
        /// </summary>
        private void licenseTypeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            norveRio.wMessageBox.show(this,
                                      "월 라이센스 - 클라이언트 수에 상관없이 월 단위로 과금되는 라이센스입니다.\r\n\r\n장기 라이센스 - 정해진 클라이언트 수로 최초 과금된 후 2년 단위로 업데이트 비용이 과금되는 라이센스입니다.\r\n\r\n임시 라이센스 - 업체에서 테스트를 위해 사용하는 임시 라이센스입니다.",
                                      (sender as TextBlock)?.Text);
        }

        private void licenseCountTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            norveRio.wMessageBox.show(this,
                                      "사용할 수 있는 클라이언트 라이센스 수입니다.\r\n\r\n클라이언트 라이센스 수보다 더 많은 클라이언트들을 등록할 경우 부족한 수만큼은 클라이언트가 동작하지 않습니다.",
                                      (sender as TextBlock)?.Text);
        }

        private async void editButton_Click(object sender, RoutedEventArgs e)
        {
            var store = DataContext as Syravan.Store;

            if (store == null)
            {
                return;
            }

            // The checks run in order and stop at the first failure, moving focus to the control
            // at fault.
            var manager = (managerComboBox.SelectedItem as ComboBoxItem)?.Tag as Syravan.Manager;

            if (manager == null)
            {
                norveRio.wMessageBox.show(this, "매장 소유자를 선택하세요.", "매장 소유자 선택");
                managerComboBox.Focus();
                managerComboBox.IsDropDownOpen = true;
                return;
            }

            var name = nameTextBox.Text?.Trim();

            if (string.IsNullOrEmpty(name))
            {
                norveRio.wMessageBox.show(this, "매장 이름을 입력하세요.", "매장 이름 입력");
                nameTextBox.Focus();
                nameTextBox.SelectAll();
                return;
            }

            // SelectedIndex is -1 when nothing is chosen, so the cast gives -1 and fails the range
            // check below. Indexes 0 to 3 are accepted.
            var licenseType = (Syravan.LicenseType)licenseTypeComboBox.SelectedIndex;

            if (((int)licenseType < 0) ||
                ((int)licenseType >= 4))
            {
                norveRio.wMessageBox.show(this, "사용할 라이센스 종류를 선택하세요.", "라이센스 종류 선택");
                licenseTypeComboBox.Focus();
                licenseTypeComboBox.IsDropDownOpen = true;
                return;
            }

            var licenseCountStr = licenseCountTextBox.Text?.Trim();

            if (((licenseType == Syravan.LicenseType.Long)) &&
                (string.IsNullOrEmpty(licenseCountStr)))
            {
                norveRio.wMessageBox.show(this, "사용할 라이센스 수를 입력하세요.", "라이센스 수 입력");
                licenseCountTextBox.Focus();
                licenseCountTextBox.SelectAll();
                return;
            }

            // Text that does not parse becomes 0. This includes the blank box of non-Long types
            // and, for Long, text such as "abc".
            if (!int.TryParse(licenseCountStr, out int licenseCount))
            {
                licenseCount = 0;
            }

            // Accepts 0 through 999. For example, "999" passes and "1000" is rejected.
            if ((licenseCount < 0) || 
                (licenseCount >= 1000))
            {
                norveRio.wMessageBox.show(this, "사용 가능한 클라이언트 수는 0 이상 1000 미만이어야 합니다.", "사용 가능한 클라이언트 수 확인");
                licenseCountTextBox.Focus();
                licenseCountTextBox.SelectAll();
                return;
            }

            // Writes the normalized number back into the box, so " 05 " is shown as "5".
            licenseCountTextBox.Text = licenseCount.ToString();

            // A sorted set sends the features in enum order, whatever order the boxes were checked
            // in.
            var featureTypeSet = new System.Collections.Generic.SortedSet<Syravan.FeatureType>();

            // "!= false" counts an indeterminate (null) checkbox as checked.
            if (featureTypeRecoveryCheckBox.IsChecked != false)
            {
                featureTypeSet.Add(Syravan.FeatureType.Recovery);
            }

            if (featureTypePatchCheckBox.IsChecked != false)
            {
                featureTypeSet.Add(Syravan.FeatureType.Patch);
            }

            if (featureTypeVpnCheckBox.IsChecked != false)
            {
                featureTypeSet.Add(Syravan.FeatureType.Vpn);
            }

            if (featureTypeOttCheckBox.IsChecked != false)
            {
                featureTypeSet.Add(Syravan.FeatureType.Ott);
            }
            
            // The license type is sent as its integer value, not its name.
            var content = norveRio.wJson.serialize(new
            {
                featureTypeSet = featureTypeSet,
                licenseCount = licenseCount,
                licenseType = (int)licenseType,
                storeId = store._id,
                managerId = manager._id,
                name = name
            });

            // Disabling the whole control blocks repeated clicks and edits while the request is
            // pending.
            this.IsEnabled = false;

            var context = new norveRio.wHttpClientContext()
            {
                requestContent = content,
                requestContentType = "application/json",
                requestTimeout = 10000
            };

            // The session token from App.auth is sent in a custom header with each request.
            context.addRequestHeader("__auth", App.auth);

            await norveRio.wHttpClient.request("https",
                                               App.domainSet,
                                               "/Manager/StoreUpdate",
                                               App.httpSuccessStatus,
                                               context);

            this.IsEnabled = true;

            // Only 200 OK counts as success. Any other status is shown in the error message.
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                norveRio.wMessageBox.show(this,
                                          $"수정을 실패하였습니다. ({context.responseStatusCode})",
                                          "수정 실패",
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Error);
                return;
            }

            // Reloads the store list in the main window so it reflects the saved values.
            _Main.MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);
        }

        private void memoTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The counter shows the trimmed length against MaxLength, so leading and trailing
            // spaces are not counted.
            memoTextBlock.Text = $"매장 메모 ({memoTextBox.Text.Trim().Length} / {memoTextBox.MaxLength})";
        }

        private async void memoButton_Click(object sender, RoutedEventArgs e)
        {
            var store = DataContext as Syravan.Store;

            if (store == null)
            {
                return;
            }

            var memo = memoTextBox.Text.Trim();

            // Truncates to MaxLength after trimming, as a guard in case the text is longer than
            // the limit.
            if (memo.Length > memoTextBox.MaxLength)
            {
                memo = memo.Substring(0, memoTextBox.MaxLength);
            }

            // An empty memo is sent as null. For example, all-space text trims to "" and becomes
            // null.
            if (memo.Length == 0)
            {
                memo = null;
            }

            // Only the store id and memo are sent, so the other settings are not changed by this
            // request.
            var content = norveRio.wJson.serialize(new
            {
                storeId = store._id,
                memo = memo
            });

            IsEnabled = false;

            var context = new norveRio.wHttpClientContext()
            {
                requestContent = content,
                requestContentType = "application/json",
                requestTimeout = 10000
            };

            context.addRequestHeader("__auth", App.auth);

            await norveRio.wHttpClient.request("https",
                                               App.domainSet,
                                               "/Manager/StoreMemoUpdate",
                                               App.httpSuccessStatus,
                                               context);
            IsEnabled = true;

            // Unlike the settings update, a successful memo save does not refresh the store list.
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                norveRio.wMessageBox.show(this,
                                          $"수정을 실패하였습니다. ({context.responseStatusCode})",
                                          "수정 실패",
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Error);
                return;
            }
        }
    }
}
