/*
 * Confirms that the person at the keyboard knows the logged-in manager's password. check looks up
 * the manager by App.id, shows this window modally and reads isCorrect once it closes. The OK
 * button sets that flag by comparing the encrypted typed text with App.pwEnc. A window closed any
 * other way leaves isCorrect null, which check returns as false with no message.
 */
using Syravan;
using System.Windows;

namespace GalleZo._Manager
{
    /// <summary>
    /// ManagerPasswordWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ManagerPasswordWindow : Window
    {
        public Manager? manager;
        public bool? isCorrect = null;
        
        public static bool check(Window owner)
        {
            //매니저 정보 확인
            Manager? manager = Manager.getById(App.id);
            if (manager == null)
            {
                norveRio.wMessageBox.show(owner, "현재 로그인한 계정의 정보를 가져올 수 없습니다.", "계정 정보 확인 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            //비밀번호 확인
            ManagerPasswordWindow window = new ManagerPasswordWindow();
            window.manager = manager;
            window.ShowDialog();
            if (window.isCorrect == true) return true;
            if (window.isCorrect == null) return false;
            
            norveRio.wMessageBox.show(owner, "현재 로그인한 계정의 비밀번호와 일치하지 않습니다.", manager.name + " 비밀번호 확인 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        public ManagerPasswordWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = manager?.name + " " + Title;

            pwPasswordBox.Focus();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Comparing encrypted strings works only if encryptStr gives the same output for the
            // same input every time.
            isCorrect = App.encDec.encryptStr(pwPasswordBox.Password) == App.pwEnc;
            Close();
        }
    }
}
