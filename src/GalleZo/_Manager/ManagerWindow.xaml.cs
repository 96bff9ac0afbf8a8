/*
 * Registers a new manager, or edits an existing one, either for the signed-in user or for another
 * manager, depending on the injected `type`. The fields `_bossId`, `manager`, `term` and `type`
 * must be set before the window loads. `Window_Loaded` uses them to set up and lock the form.
 * `registerButton_Click` checks the input, posts it to "Manager/Register" and handles the parsed
 * result. While that request runs, the window is disabled, and `Window_Closing` refuses to close
 * it.
 */
using Syravan;

using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using norveRio;

namespace GalleZo._Manager {
    /// <summary>
    /// ManagerWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ManagerWindow : Window {
        /// <summary>
        /// Each value is cast to int and sent as the "type" field, so the order carries meaning:
        /// RegisterMe is 0, RegisterAnother 1, EditMe 2, EditAnother 3.
        /// </summary>
        public enum Type { RegisterMe, RegisterAnother, EditMe, EditAnother }

        public string _bossId; // 초기화시 주입
        public Manager? manager; // 초기화시 주입
        public bool term; // 초기화시 주입
        public Type? type; // 초기화시 주입

        /// <summary>
        /// Gives the verb used in the title, the register button and the messages; a null `type`
        /// yields an empty string.
        /// </summary>
        string typeToString {
            get => type switch {
                Type.RegisterMe => "등록", Type.RegisterAnother => "등록",
                Type.EditMe => "수정", Type.EditAnother => "수정",
                _ => ""
            };
        }

        public ManagerWindow() {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Trim removes the stray spaces left when `manager` is null or `typeToString` is
            // empty.
            Title = $"{manager?.name} {Title} {typeToString}".Trim();

            var boss = Manager.getById(_bossId);
            if (boss != null) {
                bossManagerTextBlock.Text = boss.nameIdStr;
            }

            idTextBox.Focus(); // 커서를 아이디칸에 넣기

            // The terms button is shown only when users register themselves.
            termButton.Visibility = type == Type.RegisterMe ? Visibility.Visible : Visibility.Collapsed;
            registerButton.Content = typeToString;

            if (manager == null) {
                // When registering, the manager-type choice is enabled only if `_bossId` resolves
                // to an existing manager.
                managerTypeComboBox.IsEnabled = boss != null;
                return; // 수정 조건이 아니므로 나가기
            } else {
                idTextBox.Text = manager._id;
                // When editing, the id is fixed: it is greyed out and read-only, but the caret
                // stays visible so the text can still be selected.
                idTextBox.Background = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc));
                idTextBox.IsReadOnly = true;
                idTextBox.IsReadOnlyCaretVisible = true;

                nameTextBox.Text = manager.name;
                telTextBox.Text = manager.tel;
                // Signed-in users cannot change their own manager type. `SelectedIndex` relies on
                // the combo items following the order of `manager.type`.
                managerTypeComboBox.IsEnabled = manager._id != App.id;
                managerTypeComboBox.SelectedIndex = (int)manager.type;
            }
        }
        private void Window_Closing(object sender, CancelEventArgs e) {
            // `IsEnabled` is false only while the register request is awaited.
            if (IsEnabled == false) {
                wMessageBox.show(this, "현재 " + typeToString + " 요청중입니다.", typeToString + " 요청중", icon: MessageBoxImage.Information);
                e.Cancel = true;
            }
        }

        private void termButton_Click(object sender, RoutedEventArgs e) {
            // The flag is set before the launch, so it stays true even if opening the browser
            // fails.
            term = true;

            try {
                // The returned process handle is disposed at once, and any launch failure is
                // swallowed so the window keeps working.
                Process.Start(new ProcessStartInfo {
                    FileName = "https://" + App.domainSet.lastDomain + "/Home/Term",
                    UseShellExecute = true,
                    Verb = "open"
                })?.Dispose();
            } catch { }
        }

        private async void registerButton_Click(object sender, RoutedEventArgs e) {
            var stringDic = new Dictionary<string, string>() {
                { "type", ((int)type).ToString() },
                { "id", idTextBox.Text.noBlankTrim() },
            };
            if (type == Type.RegisterAnother) {
                stringDic.Add("_bossId", _bossId);
            }
            if (type == Type.RegisterAnother || type == Type.EditAnother) {
                // `Math.Max` turns the "nothing selected" index of -1 into 0.
                stringDic.Add("managerType", Math.Max(managerTypeComboBox.SelectedIndex, 0).ToString());
            }

            // Only digits, '-' and '+' are kept, and the result is written back so the validation
            // below sees the cleaned text; for example, "(02) 555-1234" becomes "02555-1234".
            telTextBox.Text = telTextBox.Text.Where(i =>
                i is >= '0' and <= '9' or '-' or '+').concat();

            if (type == Type.RegisterMe || type == Type.RegisterAnother) {
                #region 잘못 입력한 정보가 있는지 검사
                // Single `|` never short-circuits, so every field is validated and marked, not
                // just the first one that fails.
                if (wControlForm.isError(
                        wControlText.Run(idTextBox, "아이디", 4, 20, EnumInputString.AlphaAndNumber, false) |
                        wControlText.Run(pwPasswordBox1, "비밀번호", 8, 64, EnumInputString.Password, false) |
                        wControlText.Run(pwPasswordBox2, "비밀번호", 8, 64, EnumInputString.Password, false, () => pwPasswordBox1.Password == pwPasswordBox2.Password, "비밀번호가 일치하지 않습니다.") |
                        wControlText.Run(nameTextBox, "이름", 2, 20, EnumInputString.Hangul, false) |
                        wControlText.Run(telTextBox, "전화번호", 10, 12, EnumInputString.Phone, false)
                    ) != null)
                    return;
                #endregion

                stringDic.Add("pw", pwPasswordBox1.Password.noBlankTrim());
                stringDic.Add("name", nameTextBox.Text.noBlankTrim());
                stringDic.Add("tel", telTextBox.Text.noBlankTrim());
            } else {
                #region 잘못 입력한 정보가 있는지 검사
                // When editing, the id is not checked and the password is optional. The first box
                // is required only when it has text. The confirmation is required once either box
                // has text.
                if (wControlForm.isError(
                        pwTextBlock1.wTagName("비밀번호").wRequired(pwPasswordBox1.Password.Length > 0, () => pwPasswordBox1.Password.notParseStringPw(8, 64)) |
                        pwTextBlock2.wTagName("비밀번호확인").wRequired(pwPasswordBox1.Password.Length > 0 || pwPasswordBox2.Password.Length > 0) |
                        wControlText.Run(pwPasswordBox2, "비밀번호확인", 8, 64, EnumInputString.Password, true, () => pwPasswordBox1.Password == pwPasswordBox2.Password, "비밀번호가 일치하지 않습니다.") |
                        wControlText.Run(nameTextBox, "이름", 2, 20, EnumInputString.Hangul, false) |
                        wControlText.Run(telTextBox, "전화번호", 10, 12, EnumInputString.Phone, false)
                    ) != null)
                    return;
                #endregion

                stringDic.Add("pw", pwPasswordBox1.Password.noBlankTrim());
                stringDic.Add("name", nameTextBox.Text.noBlankTrim());
                stringDic.Add("tel", telTextBox.Text.noBlankTrim());
            }

            // Disabling the window blocks input and makes `Window_Closing` cancel any close until
            // the response arrives.
            IsEnabled = false;

            var hc = new wHttpClientContext("Manager/Register", BuilderObject.format(stringDic));
            await hc.run(App.admin);

            // The window is re-enabled before the status check, so it stays usable after an HTTP
            // failure.
            IsEnabled = true;
            if (hc.result.status != NetworkCredentialStatus.Success) { // Http 자체 에러일 경우 에러 표시 후 종료
                hc.showAndLogErrorMessage(this);
                return;
            }

            switch (BuilderObject.parse(hc.resultString)) {
            case RegisterResult.Success: {
                wMessageBox.show(this, typeToString + "이 정상적으로 완료되었습니다.", typeToString + " 알림", icon: MessageBoxImage.Information); // 성공 메시지 출력

                if (type == Type.RegisterMe || type == Type.RegisterAnother) { // 수정이 아닐 경우 초기화. 의도는 같은 형식으로 1명의 데이터를 더 등록할 수 있게 함
                    idTextBox.Clear();
                    pwPasswordBox1.Clear();
                    pwPasswordBox2.Clear();
                    nameTextBox.Clear();
                    telTextBox.Clear();
                }
                // A new password of one's own replaces the login's, as LoginWindow builds them.
                if (type == Type.EditMe && stringDic["pw"].Length > 0) {
                    // `pwEnc` must be updated first, because `auth` below embeds it.
                    App.pwEnc = App.encDec.encryptStr(stringDic["pw"]);
                    App.auth = App.encDec.encryptStr("_id=" + App.idEnc + "&pw=" + App.pwEnc);
                    // The saved setting is overwritten only for non-admins who already had a
                    // password stored.
                    if (!App.isAdmin && App.setting.pw?.Length > 0) {
                        App.setting.pw = App.pwEnc;
                        App.setting.save();
                    }
                }

                break;
            }
            case RegisterResult.AlreadyId: {
                idTextBox.SelectAll();
                // A duplicate id keeps the form as entered and marks only the id field.
                wControlForm.markErrorTag(idTextBox, "이미 사용중인 아이디입니다.");
                break;
            }
            case RegisterResult.AlreadyTel: {
                telTextBox.SelectAll();
                wControlForm.markErrorTag(telTextBox, "이미 사용중인 전화번호입니다.");
                break;
            }
            // An explicit error and any unrecognised result share the same error display.
            case RegisterResult.Error:
            default: {
                hc.showAndLogErrorMessage(this);
                break;
            }
            }
        }
    }
}
