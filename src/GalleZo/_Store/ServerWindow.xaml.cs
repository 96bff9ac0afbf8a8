/*
 * Lets a user enter a new store server's settings or edit an existing one, then sends them as JSON
 * over HTTPS and closes with a positive dialog result if the server answers 200 OK. The caller
 * sets server, _storeId and type before showing the window. Window_Loaded either creates a server
 * with a random id or copies the given server's fields into the controls. okButton_Click checks
 * and normalizes each field, writes the normalized text back, locks the window while the request
 * runs and picks the endpoint from type; Window_Closing refuses to close while that lock holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;
using System.Windows;
using norveRio;

namespace GalleZo
{
    namespace _Store
    {
        public partial class ServerWindow : Window
        {
            /// <summary>
            /// Server being added or edited; when it is still null at load, a new one with only a
            /// random id is created.
            /// </summary>
            public Syravan.Server
            server = null;
            /// <summary>
            /// Store id copied unchanged into the request body; no control on this window shows it.
            /// </summary>
            public string
            _storeId = null;
            /// <summary>
            /// Chooses the title suffix, the message wording and which endpoint okButton_Click
            /// calls; when null, the label is empty and no request is sent.
            /// </summary>
            public Type?
            type = null;

            private string
            typeToString
            {
                get
                {
                    // Add and Edit map to their Korean labels; any other value, including null,
                    // gives an empty string, so the title and messages lose the label.
                    return type switch
                    {
                        Type.Add => "등록",
                        Type.Edit => "수정",
                        _ => "",
                    };
                }
            }

            public ServerWindow()
            : base()
            {
                InitializeComponent();
            }

            private void
            Window_Loaded(object sender, RoutedEventArgs e)
            {
                // The base title from the XAML gets a space and the mode label appended.
                Title += " " + typeToString;

                if (server == null)
                {
                    // Twelve random bytes from App.random become the new server's id through
                    // wCommon.bytesToHexString; every other field keeps its default until OK
                    // builds the request.
                    var bytes = new byte[12];
                    App.random.NextBytes(bytes);
                    server = new()
                    {
                        _id = wCommon.bytesToHexString(bytes),
                    };
                    idTextBox.Text = server._id;
                }
                else
                {
                    idTextBox.Text = server._id;
                    groupIdTextBox.Text = server.groupId.ToString();
                    nameTextBox.Text = server.name;
                    // Stored bind addresses are numbers, turned back into dotted text and joined
                    // with single spaces, the same format okButton_Click parses.
                    bindIpSetTextBox.Text = wCommon.arrayConcatenate(server.bindIpSet, " ", (i) =>
                    {
                        return wCommon.ipUIntToString((uint)i);
                    });
                    weightTextBox.Text = server.weight.ToString();
                    // Any isDisabled other than false, including null, selects index 1, so an
                    // unknown state is shown as disabled.
                    disableComboBox.SelectedIndex = server.isDisabled != false ? 1 : 0;
                    // A null featureTypeSet leaves all three boxes unchecked.
                    featureTypeRecoveryCheckBox.IsChecked = server.featureTypeSet?.Contains(Syravan.FeatureType.Recovery) ?? false;
                    featureTypePatchCheckBox.IsChecked = server.featureTypeSet?.Contains(Syravan.FeatureType.Patch) ?? false;
                    featureTypeVpnCheckBox.IsChecked = server.featureTypeSet?.Contains(Syravan.FeatureType.Vpn) ?? false;
                }

                return;
            }

            private void
            Window_Closing(object sender, CancelEventArgs e)
            {
                // okButton_Click turns IsEnabled off for the length of the request, so closing
                // then is cancelled and the window stays until the response is handled.
                if (IsEnabled == false)
                {
                    wMessageBox.show
                    (
                        this,
                        "현재 " + typeToString + " 요청중입니다.",
                        typeToString + " 요청중"
                    );

                    e.Cancel = true;
                }

                return;
            }

            /// <summary>
            /// Each of these MouseUp handlers shows fixed help text for one field, using the
            /// clicked TextBlock's own text as the caption.
            /// </summary>
            private void
            idTextBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                wMessageBox.show
                (
                    this,
                    "서버를 구분짓는 고유한 아이디입니다." +
                    "\r\n\r\n" +
                    "직접 입력하지 않아도 자동으로 생성됩니다.",
                    (sender as System.Windows.Controls.TextBlock)?.Text
                );

                return;
            }

            private void
            groupIdTextBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                wMessageBox.show
                (
                    this,
                    "서버들을 그룹으로 묶는 고유한 번호입니다." +
                    "\r\n\r\n" +
                    "서버 기능에 따라 같은 그룹끼리 동일하게 동작하게 됩니다.",
                    (sender as System.Windows.Controls.TextBlock)?.Text
                );

                return;
            }

            private void
            bindIpSetTextBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                wMessageBox.show
                (
                    this,
                    "매장 서버에서 사용할 아이피 주소입니다." +
                    "\r\n\r\n" +
                    "서버에 아이피 주소가 여러 개일 경우 특정 아이피에서만 서버를 열기 위해서 사용됩니다." +
                    "\r\n\r\n" +
                    "사용할 아이피가 여러 개일 경우 스페이스 공백으로 구분하여 여러 아이피를 입력합니다." +
                    "\r\n" +
                    "(0.0.0.0으로 두면 서버가 가진 모든 아이피에 대해서 서버를 열게 됩니다.)",
                    (sender as System.Windows.Controls.TextBlock)?.Text
                );

                return;
            }

            private void
            weightTextBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                wMessageBox.show
                (
                    this,
                    "서버의 가중치입니다." +
                    "\r\n\r\n" +
                    "서버의 가중치 비율대로 클라이언트들이 연결됩니다." +
                    "\r\n\r\n" +
                    "예를 들어 서버 세 대의 가중치가 각각 1, 2, 3일 경우 클라이언트가 연결되는 비율이 1:2:3이 됩니다.",
                    (sender as System.Windows.Controls.TextBlock)?.Text
                );

                return;
            }

            private void
            disableTextBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                wMessageBox.show
                (
                    this,
                    "서버를 사용할지 여부입니다." +
                    "\r\n\r\n" +
                    "사용 안 함을 선택해 놓으면 서버가 클라이언트에게 어떠한 응답도 하지 않게 됩니다.",
                    (sender as System.Windows.Controls.TextBlock)?.Text
                );

                return;
            }

            private async void
            okButton_Click(object sender, RoutedEventArgs e)
            {
                // A blank group id counts as 0, and only 0 to 999 is accepted; for example " 007 "
                // parses to 7 and the box is rewritten as "7".
                var groupIdText = groupIdTextBox.Text.Trim();
                if (groupIdText.Length == 0)
                {
                    groupIdText = "0";
                }
                if (int.TryParse(groupIdText, out var groupId) == false || groupId < 0 || groupId >= 1000)
                {
                    wMessageBox.show(this, "그룹 아이디는 0 이상 1000 미만이어야 합니다.", "그룹 아이디 확인");
                    groupIdTextBox.Focus();
                    groupIdTextBox.SelectAll();
                    return;
                }
                else
                {
                    groupIdTextBox.Text = groupId.ToString();
                }
                var nameText = nameTextBox.Text.Trim();
                if (string.IsNullOrEmpty(nameText))
                {
                    wMessageBox.show(this, "서버 이름을 입력하세요.", "서버 이름 입력");
                    nameTextBox.Focus();
                    nameTextBox.SelectAll();
                    return;
                }
                var bindIpSetText = bindIpSetTextBox.Text.Trim();
                if (string.IsNullOrEmpty(bindIpSetText))
                {
                    bindIpSetText = "0.0.0.0";
                }
                var bindIpSet = bindIpSetText.Split(new char[] { ' ' }).Select<string, IPAddress>(
                (i) =>
                {
                    if (IPAddress.TryParse(i.Trim(), out var address) == false)
                        return null;
                    else
                        return address;
                }).Where((i) =>
                {
                    return i != null;
                }).ToList();
                // Writes back only the addresses that survived, so the box shows what will
                // actually be sent.
                bindIpSetTextBox.Text = bindIpSetText = wCommon.arrayConcatenate(bindIpSet, " ");
                var weightText = weightTextBox.Text.Trim();
                // A blank weight counts as 1, and only 0 to 100 inclusive is accepted.
                if (weightText.Length == 0)
                {
                    weightText = "1";
                }
                if (int.TryParse(weightText, out var weight) == false || weight < 0 || weight > 100)
                {
                    wMessageBox.show(this, "가중치는 0 이상 100 이하이어야 합니다.", "가중치 확인");
                    weightTextBox.Focus();
                    weightTextBox.SelectAll();
                    return;
                }
                else
                {
                    weightTextBox.Text = weight.ToString();
                }
                // Index 0 means false, 1 means true, and any other index, such as -1 with nothing
                // selected, sends null.
                bool? isDisabled =
                    disableComboBox.SelectedIndex == 0 ? false :
                    disableComboBox.SelectedIndex == 1 ? true :
                    null;
                var featureTypeSet = new SortedSet<Syravan.FeatureType>();
                // Comparing with != false means an indeterminate (null) check box also adds its
                // feature.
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
                // The anonymous object's property names become the JSON keys; bind addresses go
                // out as unsigned integers through ipAddressToIpUInt, the same numeric form
                // Window_Loaded reads back, and _id is the one set at load.
                var output = wJson.serialize(new
                {
                    bindIpSet = bindIpSet.Select((i) => wCommon.ipAddressToIpUInt(i)),
                    featureTypeSet,
                    groupId,
                    _id = server._id,
                    isDisabled,
                    name = nameText,
                    _storeId,
                    weight,
                });

                // form 입력을 모두 잠금 처리
                IsEnabled = false;

                // The context carries the request body and afterwards holds the response status
                // that is checked below.
                var context = new wHttpClientContext()
                {
                    requestContent = output,
                    requestContentType = "application/json",
                    requestTimeout = 10000,
                };
                // App.auth goes in the "__auth" header of every request sent from here.
                context.addRequestHeader("__auth", App.auth);
                // Add posts to ServerAdd and Edit to ServerUpdate; with any other type nothing is
                // sent and the status check below decides the outcome.
                switch (type)
                {
                    case Type.Add:
                    {
                        await wHttpClient.request("https", App.domainSet, "/Manager/ServerAdd", App.httpSuccessStatus, context);
                    }
                    break;
                    case Type.Edit:
                    {
                        await wHttpClient.request("https", App.domainSet, "/Manager/ServerUpdate", App.httpSuccessStatus, context);
                    }
                    break;
                }

                // form 입력 모두 허용 처리
                IsEnabled = true;

                // Any status other than 200 OK, including other 2xx codes, is reported with its
                // code, and the window stays open with the entered values so the user can try
                // again.
                if (context.responseStatusCode != System.Net.HttpStatusCode.OK)
                {
                    wMessageBox.show
                    (
                        this,
                        $"{typeToString}을 실패하였습니다. ({context.responseStatusCode})",
                        typeToString + " 실패",
                        image: MessageBoxImage.Error
                    );

                    return;
                }
                // Setting DialogResult closes the window; Window_Closing lets it through because
                // IsEnabled was already turned back on.
                DialogResult = true;

                return;
            }

            /// <summary>
            /// Mode of the window, stored in the type field.
            /// </summary>
            public enum Type
            {
                Add,
                Edit,
            }
        }
    }
}
