/*
 * Dialog that gathers WireGuard config fields for adding one config or editing several at once.
 * With no list set it starts blank and, on OK, builds a one-item list. With a list set it shows
 * each field's shared value, or the "(다중 값)" marker where the configs differ. On OK the marker
 * becomes null, meaning keep the existing value, and only non-null fields are written into each
 * config. The caller reads wireGuardConfigs back after ShowDialog returns true.
 */
using Syravan;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using norveRio;

namespace GalleZo._Store
{
    /// <summary>
    /// WireGuardConfigWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WireGuardConfigWindow : Window
    {
        /// <summary>
        /// Null selects add mode. When the caller sets it before showing the dialog, it selects
        /// edit mode, and its items are changed in place on OK.
        /// </summary>
        public List<WireGuardConfig> wireGuardConfigs = null;

        public WireGuardConfigWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// For each field, the first config's value is shown when every config matches it.
        /// Otherwise the marker text is shown. For example, two configs with endpoints a:1 and b:2
        /// show the marker for Endpoint.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 기존 값 출력
            if (this.wireGuardConfigs != null)
            {
                // All returns true for an empty list without running the predicate, and the [0]
                // read would then throw, so this expects at least one config.
                nameTextBox.Text = this.wireGuardConfigs.All(i => i.name == this.wireGuardConfigs[0].name)
                    ? this.wireGuardConfigs[0].name
                    : "(다중 값)";

                privateKeyTextBox.Text = this.wireGuardConfigs.All(i => i.privateKey == this.wireGuardConfigs[0].privateKey)
                    ? this.wireGuardConfigs[0].privateKey
                    : "(다중 값)";

                addressTextBox.Text = this.wireGuardConfigs.All(i => i.address == this.wireGuardConfigs[0].address)
                    ? this.wireGuardConfigs[0].address
                    : "(다중 값)";

                publicKeyTextBox.Text = this.wireGuardConfigs.All(i => i.publicKey == this.wireGuardConfigs[0].publicKey)
                    ? this.wireGuardConfigs[0].publicKey
                    : "(다중 값)";

                allowedIpsTextBox.Text = this.wireGuardConfigs.All(i => i.allowedIps == this.wireGuardConfigs[0].allowedIps)
                    ? this.wireGuardConfigs[0].allowedIps
                    : "(다중 값)";

                endpointTextBox.Text = this.wireGuardConfigs.All(i => i.endpoint == this.wireGuardConfigs[0].endpoint)
                    ? this.wireGuardConfigs[0].endpoint
                    : "(다중 값)";

                // The comparison works on the nullable int, so configs whose keepalive is null all
                // match, and ToString then shows an empty box.
                persistentKeepaliveTextBox.Text = this.wireGuardConfigs.All(i => i.persistentKeepalive == this.wireGuardConfigs[0].persistentKeepalive)
                    ? this.wireGuardConfigs[0].persistentKeepalive.ToString()
                    : "(다중 값)";
            }
        }

        /// <summary>
        /// Checks the fields in screen order and stops at the first one that fails, focusing and
        /// selecting that box. DialogResult is set only once every field passes.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            string name = nameTextBox.Text.Trim();
            {
                // The marker is turned into null, which tells the update loop below to keep each
                // config's current name.
                if (name == "(다중 값)")
                {
                    name = null;
                }
                else if (string.IsNullOrEmpty(name))
                {
                    wMessageBox.show(this, "이름을 입력하세요.", "이름 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                    nameTextBox.Focus();
                    nameTextBox.SelectAll();
                    return;
                }
            }

            string privateKey = privateKeyTextBox.Text.Trim();
            {
                if (privateKey == "(다중 값)")
                {
                    privateKey = null;
                }
                else if (string.IsNullOrEmpty(privateKey))
                {
                    wMessageBox.show(this, "PrivateKey를 입력하세요.", "PrivateKey 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                    privateKeyTextBox.Focus();
                    privateKeyTextBox.SelectAll();
                    return;
                }
            }

            string address = addressTextBox.Text.Trim();
            {
                if (address == "(다중 값)")
                {
                    address = null;
                }
                else if (string.IsNullOrEmpty(address))
                {
                    wMessageBox.show(this, "Address를 입력하세요.", "Address 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                    addressTextBox.Focus();
                    addressTextBox.SelectAll();
                    return;
                }
            }

            string publicKey = publicKeyTextBox.Text.Trim();
            {
                if (publicKey == "(다중 값)")
                {
                    publicKey = null;
                }
                else if (string.IsNullOrEmpty(publicKey))
                {
                    wMessageBox.show(this, "PublicKey를 입력하세요.", "PublicKey 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                    publicKeyTextBox.Focus();
                    publicKeyTextBox.SelectAll();
                    return;
                }
            }

            string allowedIps = allowedIpsTextBox.Text.Trim();
            {
                if (allowedIps == "(다중 값)")
                {
                    allowedIps = null;
                }
                else if (string.IsNullOrEmpty(allowedIps))
                {
                    wMessageBox.show(this, "AllowedIPs를 입력하세요.", "AllowedIPs 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                    allowedIpsTextBox.Focus();
                    allowedIpsTextBox.SelectAll();
                    return;
                }
            }

            string endpoint = endpointTextBox.Text.Trim();
            {
                if (endpoint == "(다중 값)")
                {
                    endpoint = null;
                }
                else if (string.IsNullOrEmpty(endpoint))
                {
                    wMessageBox.show(this, "Endpoint를 입력하세요.", "Endpoint 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                    endpointTextBox.Focus();
                    endpointTextBox.SelectAll();
                    return;
                }
            }

            int? persistentKeepalive = null;
            {
                // This compares the untrimmed text, unlike the string fields, which are compared
                // after Trim.
                if (persistentKeepaliveTextBox.Text == "(다중 값)")
                {
                    persistentKeepalive = null;
                }
                else
                {
                    string sPersistentKeepalive = persistentKeepaliveTextBox.Text.Trim();
                    // A blank box defaults to 25 rather than being rejected.
                    if (string.IsNullOrEmpty(sPersistentKeepalive))
                    {
                        sPersistentKeepalive = "25";
                    }

                    int iPersistentKeepalive;
                    // Non-numbers and values below 1 are rejected. For example "0" and "abc" fail,
                    // while " 30 " passes as 30.
                    if (int.TryParse(sPersistentKeepalive, out iPersistentKeepalive) == false || iPersistentKeepalive < 1)
                    {
                        wMessageBox.show(this, "PersistentKeepalive는 1 이상이어야 합니다.", "PersistentKeepalive 제한 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                        persistentKeepaliveTextBox.Focus();
                        persistentKeepaliveTextBox.SelectAll();
                        return;
                    }

                    persistentKeepalive = iPersistentKeepalive;
                    // Writes the parsed number back into the box, so " 30 " is shown as "30".
                    persistentKeepaliveTextBox.Text = persistentKeepalive.ToString();
                }
            }

            // In add mode every field has already passed validation, so the new config gets real
            // values from the boxes.
            if (this.wireGuardConfigs == null)
            {
                this.wireGuardConfigs = new List<WireGuardConfig>()
                {
                    new WireGuardConfig()
                    {
                        name = name,
                        address = address,
                        privateKey = privateKey,
                        allowedIps = allowedIps,
                        endpoint = endpoint,
                        persistentKeepalive = persistentKeepalive,
                        publicKey = publicKey,
                    }
                };
            }
            else
            {
                // Edit mode changes only fields the user did not leave at the marker. For example,
                // with mixed names and a new endpoint, every config gets the endpoint and keeps
                // its own name.
                foreach (var item in this.wireGuardConfigs)
                {
                    if (name != null)
                    {
                        item.name = name;
                    }
                    if (address != null)
                    {
                        item.address = address;
                    }
                    if (privateKey != null)
                    {
                        item.privateKey = privateKey;
                    }
                    if (allowedIps != null)
                    {
                        item.allowedIps = allowedIps;
                    }
                    if (endpoint != null)
                    {
                        item.endpoint = endpoint;
                    }
                    if (persistentKeepalive != null)
                    {
                        item.persistentKeepalive = persistentKeepalive;
                    }
                    if (publicKey != null)
                    {
                        item.publicKey = publicKey;
                    }
                }
            }

            // Setting DialogResult closes the window and makes ShowDialog return true, which is
            // the caller's signal to send wireGuardConfigs.
            DialogResult = true;
        }
    }
}
