/*
 * Browses the log files of one wmscId. Loading and F5 request the file list, and setLogListBox
 * shows the sorted list and reselects the remembered file. Selecting a file requests its content,
 * which setLogTextBox displays. Selected files can be deleted, and a single .dmp file can be
 * opened as an HTTP download from address.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;

namespace GalleZo._Store {
    public partial class LogWindow : Window {

        /// <summary>
        /// The address as a uint, turned into host text by wCommon.ipUIntToString. Zero disables
        /// the dump download item.
        /// </summary>
        public uint address;

        public string? name;

        public string? selectedLogFileName;

        public WmscId wmscId;


        public LogWindow() {

            InitializeComponent();

        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Trim drops the leading space when name is null or empty.
            Title = $"{name} {Title}".Trim();
            Wmsc.sendLogListRequest(wmscId);
        }

        private void Window_Closed(object sender, EventArgs e) {
            WindowMap.remove($"LogWindow {wmscId}");
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            switch (e.Key) {

                case Key.Escape:  // ESC
                    e.Handled = true;
                    Close();
                    return;

                case Key.F5: // F5
                    // The name is remembered before the list is reloaded so setLogListBox can
                    // reselect it, which in turn requests its content again.
                    selectedLogFileName = (logListBox.SelectedItem as LogFileInfo)?.name;
                    logTextBox.Text = "";
                    Wmsc.sendLogListRequest(wmscId);
                    return;

            }

        }

        private void logListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {

            logTextBox.Text = "";

            if (logListBox.SelectedItem is not LogFileInfo logFileInfo) return;
            if (logFileInfo.name == null) return;

            selectedLogFileName = logFileInfo.name;

            Wmsc.sendLogContentRequest(wmscId, logFileInfo.name);

        }

        private void logListBoxContextMenu_Opened(object sender, RoutedEventArgs e) {

            int i = 0;
            var menu = (sender as ContextMenu)!;
            var downloadMenuItem = (MenuItem)menu.Items[i++];
            var deleteMenuItem = (MenuItem)menu.Items[i++];

            var list = App.getSelectedItems<LogFileInfo>(logListBox);

            downloadMenuItem.IsEnabled = list.Count == 1 && (list[0].name?.EndsWith(".dmp") ?? false) && address != 0;
            deleteMenuItem.IsEnabled = list.Count > 0;

        }

        private void logListBoxContextMenuDownload_Click(object sender, RoutedEventArgs e) {

            var list = App.getSelectedItems<LogFileInfo>(logListBox);
            if (list.Count != 1) return;

            try {
                // UseShellExecute hands the URL to the system's default handler. The returned
                // Process is disposed at once, and any start failure is ignored.
                using var _ = Process.Start(new ProcessStartInfo {
                    FileName = $"http://{wCommon.ipUIntToString(address)}:1011/GetDump?fileName={HttpUtility.UrlEncode(list[0].name)}",
                    UseShellExecute = true,
                });
            } catch {
            }

        }

        private void logListBoxContextMenuDelete_Click(object sender, RoutedEventArgs e) {

            var list = App.getSelectedItems<LogFileInfo>(logListBox);
            if (list.Count == 0) return;

            logTextBox.Text = "";
            // The list is requested right after the delete so the removed files drop out once the
            // reply arrives.
            Wmsc.sendLogDeleteRequest(wmscId, list.Select(i => i.name).ToList());
            Wmsc.sendLogListRequest(wmscId);

        }


        public void setLogListBox(LogFileInfo[] logFileInfos) {

            logFileInfos = logFileInfos.Order().ToArray();

            Dispatcher.BeginInvoke(() => {

                logListBox.ItemsSource = logFileInfos;

                // Setting SelectedItem raises logListBox_SelectionChanged, which clears the text
                // and requests that file's content.
                if (selectedLogFileName != null) {

                    var item = logFileInfos.FirstOrDefault(i => i.name == selectedLogFileName);
                    if (item != null) logListBox.SelectedItem = item;

                }

            });

        }

        public void setLogTextBox(string logFileName, string content) {

            Dispatcher.BeginInvoke(() => {

                // Content for a file that is no longer selected is dropped, so a late reply cannot
                // overwrite another file's text.
                if ((logListBox.SelectedItem as LogFileInfo)?.name != logFileName) return;

                logTextBox.Text = content;
                logTextBox.CaretIndex = content.Length;

                logTextBox.Focus();
                logTextBox.ScrollToEnd();

            });

        }

    }

}
