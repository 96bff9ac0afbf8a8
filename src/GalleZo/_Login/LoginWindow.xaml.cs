/*
 * Shows a login form that prefills any stored credentials, posts encrypted credentials to
 * /Manager/Login and, on success, records the session in App's static fields before closing.
 * App.id is the link between the two handlers: the login handler sets it only on success, and
 * Window_Closed reads it to decide whether to save the credentials and open the main window or to
 * shut the application down.
 */
using System;
using System.Windows;
using norveRio;

namespace GalleZo._Login {
    /// <summary>
    /// LoginWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginWindow : Window {
        public LoginWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            var idEnc = App.setting.id;
            var pwEnc = App.setting.pw;

            // The null-conditional makes a null value compare false, so both stored values must be
            // non-empty before anything is prefilled.
            if (idEnc?.Length > 0 && pwEnc?.Length > 0) {
                idTextBox.Text = App.encDec.decryptStr(idEnc);
                pwPasswordBox.Password = App.encDec.decryptStr(pwEnc);
                saveIdPwCheckBox.IsChecked = true;
            }

            // Selecting the text lets typing replace a prefilled id.
            idTextBox.Focus();
            idTextBox.SelectAll();
        }

        private void Window_Closed(object sender, EventArgs e) {
            // 아이디, 비밀번호 저장여부 처리
            if (saveIdPwCheckBox.IsChecked == false) {
                App.setting.id = "";
                App.setting.pw = "";
                App.setting.save();
            } else {
                // Credentials are stored only after a successful non-admin login; otherwise the
                // stored values are left unchanged.
                if (App.id != null && !App.isAdmin) {
                    App.setting.id = App.idEnc;
                    App.setting.pw = App.pwEnc;
                    App.setting.save();
                }
            }

            // 로그인창에서 바로 끌 경우 애플리케이션 종료
            if (App.id == null) {
                // App.id stays null unless loginButton_Click succeeded, so closing without logging
                // in ends the application.
                Application.Current.Shutdown();
            } else {
                // WMSC 초기화
                Wmsc.initialize("_MANAGER");
                Application.Current.MainWindow = new _Main.MainWindow();
                Application.Current.MainWindow.Show();
            }
        }

        // 회원가입 버튼 클릭 : 매니저 계정 정보 등록창 띄움
        private void registerButton_Click(object sender, RoutedEventArgs e) {
            new _Manager.ManagerWindow {
                Owner = this,
                type = _Manager.ManagerWindow.Type.RegisterMe
            }.ShowDialog();
        }

        // 로그인 버튼 클릭 : 로그인 과정 후 메인창 띄움
        private async void loginButton_Click(object sender, RoutedEventArgs e) {
            // Only the id is trimmed and lower-cased; the password is used exactly as typed.
            var id = idTextBox.Text.Trim().ToLowerInvariant();
            var pw = pwPasswordBox.Password;

            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pw)) {
                return;
            }

            // The controls are re-enabled only on failure, because success closes the window.
            groupBox.IsEnabled = false;
            saveIdPwCheckBox.IsEnabled = false;
            registerButton.IsEnabled = false;
            loginButton.IsEnabled = false;

            string idEnc = App.encDec.encryptStr(id);
            string pwEnc = App.encDec.encryptStr(pw);
            // The header wraps the already encrypted id and password and encrypts the whole string
            // again; the same value is kept in App.auth.
            string auth = App.encDec.encryptStr("_id=" + idEnc + "&pw=" + pwEnc);

            var context = new wHttpClientContext {
                requestTimeout = 10000
            };
            context.addRequestHeader("__auth", auth);

            await wHttpClient.request(
                "https", App.domainSet, "/Manager/Login",
                App.httpSuccessStatus, context
            );

            if (context.responseStatusCode != System.Net.HttpStatusCode.OK) {
                wMessageBox.show(
                    this, $"로그인에 실패하였습니다. ({context.responseStatusCode})", "로그인 실패",
                    icon: MessageBoxImage.Error
                );

                groupBox.IsEnabled = true;
                saveIdPwCheckBox.IsEnabled = true;
                registerButton.IsEnabled = true;
                loginButton.IsEnabled = true;

                return;
            }

            // These must be set before Close, because Window_Closed reads them.
            App.auth = auth;
            App.id = id;
            App.idEnc = idEnc;
            App.pwEnc = pwEnc;
            Close();
        }
    }
}
