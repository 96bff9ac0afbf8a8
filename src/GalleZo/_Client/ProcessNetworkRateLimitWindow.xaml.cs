/*
 * Dialog that edits one new or several existing per-process network limits. On load it fills the
 * fields from processNetworkRateLimits, showing the shared value or a placeholder when the entries
 * differ. On OK it validates each field, converts whole units of 1024*1024 bytes to bytes, and
 * either builds a one-item list or writes the changed fields into the existing entries before
 * setting DialogResult. A field still holding the placeholder is left as it is on every entry.
 */
using Syravan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace GalleZo._Client {
    /// <summary>
    /// ProcessNetworkRateLimitWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ProcessNetworkRateLimitWindow : Window {
        /// <summary>
        /// Null when adding and set before showing to edit. After OK it holds the result, either a
        /// new one-item list or the same entries changed in place.
        /// </summary>
        public List<ProcessNetworkRateLimit>? processNetworkRateLimits;
        public Type? type;

        /// <summary>
        /// Label appended to the title and used in the closing message; it is empty when type is
        /// null.
        /// </summary>
        private string typeToString => type == Type.Add ? L.i["Button_Register"] : type == Type.Edit ? L.i["Button_Edit"] : "";

        public enum Type {
            Add, Edit
        }

        public ProcessNetworkRateLimitWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Title += " " + typeToString;
            // With no entries, as when adding, the text boxes keep their initial content.
            if (processNetworkRateLimits == null)
                return;
            nameTextBox.Text = processNetworkRateLimits.All(i => i.name == processNetworkRateLimits[0].name) ?
                processNetworkRateLimits[0].name : L.i["TextBlock_MultipleValue"];
            // One name cannot apply to several processes, so renaming is blocked when more than
            // one entry is being edited.
            if (processNetworkRateLimits.Count > 1) {
                nameTextBox.Background = new SolidColorBrush(Colors.LightGray);
                nameTextBox.IsReadOnly = true;
            }
            // Bytes are shown as whole units of 1024*1024: 5242880 shows "5", and 1572864 (1.5) is
            // rounded by "N0" to "2".
            uploadTextBox.Text = processNetworkRateLimits.All(i => i.upload == processNetworkRateLimits[0].upload) ?
                (processNetworkRateLimits[0].upload / 1024.0 / 1024.0).ToString("N0") : L.i["TextBlock_MultipleValue"];
            downloadTextBox.Text = processNetworkRateLimits.All(i => i.download == processNetworkRateLimits[0].download) ?
                (processNetworkRateLimits[0].download / 1024.0 / 1024.0).ToString("N0") : L.i["TextBlock_MultipleValue"];
        }

        /// <summary>
        /// Refuses to close while IsEnabled is false and shows the requesting message instead.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (!IsEnabled) {
                norveRio.wMessageBox.show(this, string.Format(L.i["MessageBoxMessage_Requesting"], typeToString), string.Format(L.i["MessageBoxTitle_Requesting"], typeToString),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
            }
        }

        private async void okButton_Click(object sender, RoutedEventArgs e) {
            string? name;
            name = nameTextBox.Text.Trim();
            // A placeholder left in the box means each entry keeps its own name, which is marked
            // here by null.
            if (name == L.i["TextBlock_MultipleValue"])
                name = null;
            else if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                norveRio.wMessageBox.show(this, L.i["MessageBoxMessage_ProcessNameError"], L.i["MessageBoxTitle_ProcessNameError"],
                    MessageBoxButton.OK, MessageBoxImage.Information);
                nameTextBox.Focus();
                nameTextBox.SelectAll();
                return;
            }
            string? upload;
            upload = uploadTextBox.Text.Trim();
            if (upload == L.i["TextBlock_MultipleValue"])
                upload = null;
            else {
                // An empty box is treated as 0 rather than rejected.
                if (upload.Length == 0)
                    upload = "0";
                if (!double.TryParse(upload, out double dUpload) || dUpload < 0.0) {
                    norveRio.wMessageBox.show(this, L.i["MessageBoxMessage_UploadError"], L.i["MessageBoxTitle_UploadError"],
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    uploadTextBox.Focus();
                    uploadTextBox.SelectAll();
                    return;
                }
                // The parsed value is rounded to a whole number and written back, so "2.4" is
                // saved as 2 * 1024 * 1024 = 2097152 bytes.
                uploadTextBox.Text = upload = dUpload.ToString("N0");
            }
            string? download;
            download = downloadTextBox.Text.Trim();
            if (download == L.i["TextBlock_MultipleValue"])
                download = null;
            else {
                if (download.Length == 0)
                    download = "0";
                if (!double.TryParse(download, out double dDownload) || dDownload < 0.0) {
                    norveRio.wMessageBox.show(this, L.i["MessageBoxMessage_DownloadError"], L.i["MessageBoxTitle_DownloadError"],
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    downloadTextBox.Focus();
                    downloadTextBox.SelectAll();
                    return;
                }
                downloadTextBox.Text = download = dDownload.ToString("N0");
            }
            // Adding: a new one-item list is built. A field left as the placeholder gives a null
            // name, or a limit of 0 because TryParse fails on null.
            if (processNetworkRateLimits == null)
                processNetworkRateLimits = [
                    new ProcessNetworkRateLimit() {
                        name = name?.ToLowerInvariant(),
                        upload = double.TryParse(upload, out double dUpload) ? (ulong)(dUpload * 1024.0 * 1024.0) : 0UL,
                        download = double.TryParse(download, out double dDownload) ? (ulong)(dDownload * 1024.0 * 1024.0) : 0UL
                    }
                ];
            else {
                // Editing: only fields not left at the placeholder overwrite each entry, and names
                // are stored in lowercase.
                foreach (ProcessNetworkRateLimit i in processNetworkRateLimits) {
                    if (name != null)
                        i.name = name?.ToLowerInvariant();
                    if (upload != null)
                        i.upload = double.TryParse(upload, out double dUpload) ? (ulong)(dUpload * 1024.0 * 1024.0) : 0UL;
                    if (download != null)
                        i.download = double.TryParse(download, out double dDownload) ? (ulong)(dDownload * 1024.0 * 1024.0) : 0UL;
                }
            }
            // Setting DialogResult closes the modal dialog with a true result.
            DialogResult = true;
        }
    }
}
