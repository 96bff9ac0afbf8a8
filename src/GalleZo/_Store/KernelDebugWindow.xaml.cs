/*
 * Edits the kernel debugger settings held in client.recovery.debugger for one client. On load it
 * copies any saved settings into the type selector and text boxes, and
 * typeComboBox_SelectionChanged enables only the boxes that belong to the chosen connection type.
 * On OK the boxes for that type are checked and normalized, a new debugger object replaces the old
 * one, and the client is sent back through ClientWindow.httpRequest as an edit. The window stays
 * disabled while that request is pending, and Window_Closing refuses to close during that time.
 * client must be assigned before the window is shown.
 */
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using Syravan;
using GalleZo._Client;

using norveRio;

namespace GalleZo._Store
{
    /// <summary>
    /// KernelDebugWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class KernelDebugWindow : System.Windows.Window
    {
        /// <summary>
        /// Client whose recovery settings are shown and replaced; Window_Loaded and okButton_Click
        /// dereference it without a null check, so it must be set before Loaded.
        /// </summary>
        public Client client;

        /// <summary>
        /// Set on Loaded; until then typeComboBox_SelectionChanged ignores selection events,
        /// including any raised while InitializeComponent builds the controls.
        /// </summary>
        public bool isLoaded;

        public KernelDebugWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            isLoaded = true;

            // Applies the enablement for the initial selection by hand, because events raised
            // before isLoaded was set were ignored. If the SelectedIndex assignment below changes
            // the index, WPF raises SelectionChanged again and the boxes follow the stored type.
            typeComboBox_SelectionChanged(null, null);
            typeComboBox.Focus();

            // The pattern yields null when either recovery or its debugger is null, so a client
            // without saved settings keeps the XAML defaults.
            if (client.recovery?.debugger is var debugger &&
                debugger is not null)
            {
                // The combo box item order must match the numeric values of Debugger.Type, because
                // index and enum are cast into each other here and in okButton_Click.
                typeComboBox.SelectedIndex = (int)debugger.type;

                // Zero is shown as an empty box. Port and COM port below behave the same way, so a
                // port left empty and saved as 0 reloads as empty.
                if (debugger.netHostIp > 0)
                {
                    netHostIpTextBox.Text = wCommon.ipUIntToString((uint)debugger.netHostIp);
                }

                if (debugger.netPort > 0)
                {
                    netPortTextBox.Text = debugger.netPort.ToString();
                }

                netKeyTextBox.Text = debugger.netKey;
                netBusParamTextBox.Text = debugger.netBusParams;

                if (debugger.serialComPort > 0)
                {
                    serialComPortTextBox.Text = debugger.serialComPort.ToString();
                }

                usbTargetNameTextBox.Text = debugger.usbTargetName;
                usbBusParamTextBox.Text = debugger.usbBusParams;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // IsEnabled is false only while okButton_Click awaits the edit request, so closing is
            // cancelled until the response has been handled.
            if (!IsEnabled)
            {
                wMessageBox.show(this, "현재 수정 요청중입니다.", "수정 요청중",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
                return;
            }
        }

        private void typeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded)
            {
                return;
            }

            // Each branch enables exactly the boxes that its type reads in okButton_Click and
            // disables the rest. An index that matches no case, such as -1 for no selection,
            // leaves the current states unchanged.
            switch (typeComboBox.SelectedIndex)
            {
                case (int)Debugger.Type.None:
                {
                    netHostIpTextBox.IsEnabled = false;
                    netPortTextBox.IsEnabled = false;
                    netKeyTextBox.IsEnabled = false;
                    netBusParamTextBox.IsEnabled = false;
                    serialComPortTextBox.IsEnabled = false;
                    usbTargetNameTextBox.IsEnabled = false;
                    usbBusParamTextBox.IsEnabled = false;
                }
                break;

                case (int)Debugger.Type.Net:
                {
                    netHostIpTextBox.IsEnabled = true;
                    netPortTextBox.IsEnabled = true;
                    netKeyTextBox.IsEnabled = true;
                    netBusParamTextBox.IsEnabled = true;
                    serialComPortTextBox.IsEnabled = false;
                    usbTargetNameTextBox.IsEnabled = false;
                    usbBusParamTextBox.IsEnabled = false;
                }
                break;

                case (int)Debugger.Type.Serial:
                {
                    netHostIpTextBox.IsEnabled = false;
                    netPortTextBox.IsEnabled = false;
                    netKeyTextBox.IsEnabled = false;
                    netBusParamTextBox.IsEnabled = false;
                    serialComPortTextBox.IsEnabled = true;
                    usbTargetNameTextBox.IsEnabled = false;
                    usbBusParamTextBox.IsEnabled = false;
                }
                break;

                case (int)Debugger.Type.Usb:
                {
                    netHostIpTextBox.IsEnabled = false;
                    netPortTextBox.IsEnabled = false;
                    netKeyTextBox.IsEnabled = false;
                    netBusParamTextBox.IsEnabled = false;
                    serialComPortTextBox.IsEnabled = false;
                    usbTargetNameTextBox.IsEnabled = true;
                    usbBusParamTextBox.IsEnabled = true;
                }
                break;
            }
        }

        private async void okButton_Click(object sender, RoutedEventArgs e)
        {
            okButton.Focus();
            // Any value other than Net, Serial or Usb, including None and -1, falls to default and
            // clears the debugger.
            var type = (Debugger.Type)typeComboBox.SelectedIndex;
            switch (type)
            {
                default:
                {
                    client.recovery.debugger = null;
                }
                break;

                case Debugger.Type.Net:
                {
                    #region 네트워크 호스트 아이피

                    var netHostIpString = netHostIpTextBox.Text.Trim();
                    if (string.IsNullOrEmpty(netHostIpString))
                    {
                        netHostIpString = "0.0.0.0";
                    }

                    // TryParse also accepts IPv6 text, so the address family check is what limits
                    // input to IPv4; for example, ::1 parses but is rejected.
                    var ipAddressCorrect = IPAddress.TryParse(netHostIpString, out var netHostIpAddress);
                    if (!ipAddressCorrect ||
                        netHostIpAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        wMessageBox.show(this, "아이피 입력이 잘못되었습니다.", "아이피 입력 확인",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        netHostIpTextBox.Focus();
                        netHostIpTextBox.SelectAll();
                        return;
                    }
                    // Writes back the canonical form, so shorthand that IPAddress.TryParse accepts
                    // becomes explicit: 10.1 is shown as 10.0.0.1.
                    netHostIpTextBox.Text = netHostIpString = netHostIpAddress.ToString();

                    var netHostIp = wCommon.ipAddressToIpUInt(netHostIpAddress);

                    #endregion

                    #region 네트워크 포트

                    var netPortString = netPortTextBox.Text.Trim();
                    if (string.IsNullOrEmpty(netPortString))
                    {
                        // Empty means port 0, which Window_Loaded later shows as an empty box.
                        netPortString = "0";
                    }

                    // The ushort type bounds the port to 0–65535, so 70000 and -1 fail. Writing
                    // the value back strips leading zeros, turning 0080 into 80.
                    var portCorrect = ushort.TryParse(netPortString, out var netPort);
                    if (!portCorrect)
                    {
                        wMessageBox.show(this, "포트 입력이 잘못되었습니다.", "포트 입력 확인",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        netPortTextBox.Focus();
                        netPortTextBox.SelectAll();
                        return;
                    }
                    netPortTextBox.Text = netPortString = netPort.ToString();

                    #endregion

                    #region 네트워크 키

                    var netKey = netKeyTextBox.Text.Trim();
                    // An empty key is allowed and saved as null. A non-empty key must have exactly
                    // four dot-separated parts: a.b.c.d passes and a.b.c fails. The contents of
                    // the parts are not checked.
                    if (netKey.Length > 0 &&
                        netKey.Split('.').Length != 4)
                    {
                        wMessageBox.show(this, "키 입력이 잘못되었습니다.", "키 입력 확인",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        netKeyTextBox.Focus();
                        netKeyTextBox.SelectAll();
                        return;
                    }
                    netKeyTextBox.Text = netKey;

                    #endregion

                    #region 네트워크 버스 파라미터

                    var netBusParam = netBusParamTextBox.Text.Trim();
                    // Same rule as the key but with three dot-separated parts, e.g. 1.2.3.
                    if (netBusParam.Length > 0 &&
                        netBusParam.Split('.').Length != 3)
                    {
                        wMessageBox.show(this, "버스 파라미터 입력이 잘못되었습니다.", "버스 파라미터 입력 확인",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        netBusParamTextBox.Focus();
                        netBusParamTextBox.SelectAll();
                        return;
                    }
                    netBusParamTextBox.Text = netBusParam;

                    #endregion

                    // Empty key and bus parameters become null in the stored object, and the
                    // fields of the other types are left unset.
                    client.recovery.debugger = new()
                    {
                        type = Debugger.Type.Net,
                        netHostIp = netHostIp,
                        netPort = netPort,
                        netKey = netKey.Length == 0 ? null : netKey,
                        netBusParams = netBusParam.Length == 0 ? null : netBusParam
                    };
                }
                break;

                case Debugger.Type.Serial:
                {
                    #region 콤 포트

                    // An empty box becomes 0, which then fails the range check, so a COM port is
                    // required.
                    var serialComPortString = serialComPortTextBox.Text?.Trim();
                    if (string.IsNullOrEmpty(serialComPortString))
                    {
                        serialComPortString = "0";
                    }

                    // Only 1 through 9 are accepted: 3 passes, while 0 and 10 fail.
                    var serialComPortCorrect = int.TryParse(serialComPortString, out var serialComPort);
                    if (!serialComPortCorrect ||
                        serialComPort <= 0 ||
                        serialComPort >= 10)
                    {
                        wMessageBox.show(this, "콤 포트 입력이 잘못되었습니다.", "콤 포트 입력 확인",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        serialComPortTextBox.Focus();
                        serialComPortTextBox.SelectAll();
                        return;
                    }
                    serialComPortTextBox.Text = serialComPortString = serialComPort.ToString();

                    #endregion

                    client.recovery.debugger = new()
                    {
                        type = Debugger.Type.Serial,
                        serialComPort = serialComPort
                    };
                }
                break;

                case Debugger.Type.Usb:
                {
                    #region USB 타겟 이름

                    var usbTargetName = usbTargetNameTextBox.Text.Trim();
                    // An empty name is allowed. Any name containing debug in any letter case, such
                    // as MyDebugTarget, is rejected.
                    if (usbTargetName.Length > 0 &&
                        usbTargetName.ToLowerInvariant().Contains("debug"))
                    {
                        wMessageBox.show(this, "타겟 이름 입력이 잘못되었습니다.", "타겟 이름 입력 확인",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        usbTargetNameTextBox.Focus();
                        usbTargetNameTextBox.SelectAll();
                        return;
                    }
                    usbTargetNameTextBox.Text = usbTargetName;

                    #endregion

                    #region USB 버스 파라미터

                    // Requires three dot-separated parts when not empty, as for the network bus
                    // parameters.
                    var usbBusParam = usbBusParamTextBox.Text.Trim();
                    if (usbBusParam.Length > 0 &&
                        usbBusParam.Split('.').Length != 3)
                    {
                        wMessageBox.show(this, "버스 파라미터 입력이 잘못되었습니다.", "버스 파라미터 입력 확인",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        usbBusParamTextBox.Focus();
                        usbBusParamTextBox.SelectAll();
                        return;
                    }
                    usbBusParamTextBox.Text = usbBusParam;

                    #endregion

                    // Unlike the Net branch, empty USB values are stored as empty strings rather
                    // than null.
                    client.recovery.debugger = new()
                    {
                        type = Debugger.Type.Usb,
                        usbTargetName = usbTargetName,
                        usbBusParams = usbBusParam
                    };
                }
                break;
            }

            // Disabling the window blocks input during the await and makes Window_Closing cancel
            // close attempts. The window is re-enabled before the result is checked, so the error
            // message and a retry still work.
            IsEnabled = false;
            // Sends the edited client, in a one-element list, as an edit for the store identified
            // by client.store._id.
            var response = await ClientWindow.httpRequest(
                client.store._id, new() { client }, ClientWindow.Type.Edit);
            IsEnabled = true;
            if (response.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"수정을 실패하였습니다. ({response.responseStatusCode})", "수정 실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Setting DialogResult closes the dialog and returns true to the ShowDialog caller. On
            // failure the window stays open for another try.
            DialogResult = true;
        }
    }
}
