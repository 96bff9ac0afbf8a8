/*
 * Lets the user choose client list columns through check boxes that show each App.setting column
 * flag inverted. Window_Loaded copies the negation of each flag into its box. okButton_Click
 * writes each box back negated, saves the settings and closes with a true dialog result. The same
 * fourteen flags appear in both methods, so adding a column means editing both lists in step.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalleZo._Store {
    public partial class ColumnWindow : Window {

        public ColumnWindow() {
            InitializeComponent();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e) {

            // A box is checked when its stored flag is false, so a false client_column_nic shows
            // client_column_nic checked.
            client_column_isOnline.IsChecked = !App.setting.client_column_isOnline;
            client_column_number.IsChecked = !App.setting.client_column_number;
            client_column_groupName.IsChecked = !App.setting.client_column_groupName;
            client_column_nameOrNumber.IsChecked = !App.setting.client_column_nameOrNumber;
            client_column_ip_mac.IsChecked = !App.setting.client_column_ip_mac;
            client_column_pxe_ssd.IsChecked = !App.setting.client_column_pxe_ssd;
            client_column_diskBytes.IsChecked = !App.setting.client_column_diskBytes;
            client_column_drives.IsChecked = !App.setting.client_column_drives;
            client_column_firstFileDiskName_writebackSize.IsChecked = !App.setting.client_column_firstFileDiskName_writebackSize;
            client_column_primaryServerNames_currentServerNames.IsChecked = !App.setting.client_column_primaryServerNames_currentServerNames;
            client_column_os_version_elapsed.IsChecked = !App.setting.client_column_os_version_elapsed;
            client_column_baseboard_cpu_memory.IsChecked = !App.setting.client_column_baseboard_cpu_memory;
            client_column_gpu_monitor.IsChecked = !App.setting.client_column_gpu_monitor;
            client_column_nic.IsChecked = !App.setting.client_column_nic;

        }

        private void okButton_Click(object sender, RoutedEventArgs e) {

            // IsChecked is bool?, so comparing with false maps checked to false and unchecked to
            // true. An indeterminate null also maps to false, the same as checked.
            App.setting.client_column_isOnline = client_column_isOnline.IsChecked == false;
            App.setting.client_column_number = client_column_number.IsChecked == false;
            App.setting.client_column_groupName = client_column_groupName.IsChecked == false;
            App.setting.client_column_nameOrNumber = client_column_nameOrNumber.IsChecked == false;
            App.setting.client_column_ip_mac = client_column_ip_mac.IsChecked == false;
            App.setting.client_column_pxe_ssd = client_column_pxe_ssd.IsChecked == false;

            App.setting.client_column_diskBytes = client_column_diskBytes.IsChecked == false;
            App.setting.client_column_drives = client_column_drives.IsChecked == false;
            App.setting.client_column_firstFileDiskName_writebackSize = client_column_firstFileDiskName_writebackSize.IsChecked == false;

            App.setting.client_column_primaryServerNames_currentServerNames = client_column_primaryServerNames_currentServerNames.IsChecked == false;

            App.setting.client_column_os_version_elapsed = client_column_os_version_elapsed.IsChecked == false;
            App.setting.client_column_baseboard_cpu_memory = client_column_baseboard_cpu_memory.IsChecked == false;
            App.setting.client_column_gpu_monitor = client_column_gpu_monitor.IsChecked == false;
            App.setting.client_column_nic = client_column_nic.IsChecked == false;

            // Settings are saved before DialogResult is set, and only this handler writes
            // App.setting. Closing the window any other way leaves every flag as it was.
            App.setting.save();
            DialogResult = true;

        }

    }

}
