/*
 * Lets the user browse a remote server's drives and folders and pick either one folder or one or
 * more files, depending on mode. Loading registers the window in WindowMap and sends a drive list
 * request; replies arrive later through setDrives and setDirFiles, which switch to the UI thread
 * with Dispatcher.BeginInvoke. Choosing a drive, Backspace, the up and refresh buttons and
 * double-clicks all write a normalized path into directoryTextBox and send a listing request.
 * listView.Tag holds the directory whose listing is shown and is null while none is.
 * okButton_Click puts the chosen paths in fileNames and sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Syravan;

using norveRio;

namespace GalleZo._Store
{
    /// <summary>
    /// RemoteFileSelectWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class RemoteFileSelectWindow : System.Windows.Window
    {
        /// <summary>
        /// Chooses what the dialog returns; with None the window closes as soon as it loads.
        /// </summary>
        public enum Mode
        {
            None,
            DirectorySelect,
            FileSelect
        }

        public RemoteFileSelectWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initial folder. It is used only for the first drive selection and then cleared, so later
        /// drive changes start at the drive root.
        /// </summary>
        public string defaultDirectory;

        /// <summary>
        /// Result to read after the dialog returns true: the current folder in DirectorySelect
        /// mode, or the sorted full paths of the selected files in FileSelect mode.
        /// </summary>
        public List<string> fileNames;

        /// <summary>
        /// Optional step run on each listing after the isEnabled flags are set; the list shows
        /// whatever array it returns.
        /// </summary>
        public Func<DirFile[], DirFile[]> filter;

        public Mode mode;

        /// <summary>
        /// Passed unchanged with every listing request.
        /// </summary>
        public string pattern;

        /// <summary>
        /// Must be set before Loaded. Its online state is checked before every request, and its
        /// wmscId addresses them.
        /// </summary>
        public Server server;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            switch (mode)
            {
                case Mode.DirectorySelect:
                {
                    Title = "폴더 " + Title;
                    // Folder mode confirms one folder, so the list allows a single selection; file
                    // mode keeps the XAML selection mode.
                    listView.SelectionMode = SelectionMode.Single;
                }
                break;

                case Mode.FileSelect:
                {
                    Title = "파일 " + Title;
                }
                break;

                default:
                {
                    Close();
                    return;
                }
            }

            _ = new wListViewColumnResizer(
                listView,
                double.NaN,
                i => i == nameGridViewColumn);

            // Registered under the same name that is sent with each request below. Window_Closed
            // removes it, including when the window closes early because the server is offline.
            WindowMap.set("RemoteFileSelectWindow", this);

            if (server.live.isOnline == false)
            {
                wMessageBox.show(this, "현재 서버에 연결되어 있지 않아 드라이브 목록을 가져올 수 없습니다.", "실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            Wmsc.sendDriveListRequest(server.wmscId, nameof(RemoteFileSelectWindow));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            WindowMap.remove("RemoteFileSelectWindow");
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // In the directory box, Backspace edits the typed path.
            if (e.Key == Key.Back && !directoryTextBox.IsKeyboardFocusWithin)
            {
                // Works only from a loaded listing, so Backspace does nothing while a request is
                // pending.
                if (listView.Tag is not string oldDirectory)
                {
                    return;
                }

                // Builds the parent by appending .. and normalizing: C:\Users\ becomes C:\Users\..
                // and then C:\. At a root, C:\.. normalizes back to C:\, which equals Tag, so no
                // request is sent.
                var newDirectory = oldDirectory;
                if (newDirectory.EndsWith("\\") == false)
                {
                    newDirectory += "\\";
                }
                newDirectory += "..";

                try
                {
                    newDirectory = Path.GetFullPath(newDirectory);
                }
                catch
                {
                    return;
                }

                if (newDirectory.EndsWith("\\") == false)
                {
                    newDirectory += "\\";
                }

                if (newDirectory != listView.Tag as string)
                {
                    directoryTextBox.Text = newDirectory;

                    refreshButton_Click(sender, e);
                }
            }
        }

        private void driveComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each item's Tag stores the drive letter as a char. A null selection, as when
            // setDrives clears the items, is ignored.
            var driveName = (driveComboBox.SelectedItem as ComboBoxItem)?.Tag as char?;
            if (driveName is null)
            {
                return;
            }

            // Example: choosing drive D with no default folder gives D:\. A default folder is used
            // once and then cleared.
            directoryTextBox.Text
                = defaultDirectory is null
                ? $"{driveName}:\\"
                : defaultDirectory;
            defaultDirectory = null;

            refreshButton_Click(sender, e);
        }

        private void upButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the list and Tag first keeps OK and Backspace inactive until the reply for
            // the new folder arrives.
            listView.ItemsSource = null;
            listView.Tag = null;

            #region 이동할 위치

            // Starts from the typed text rather than from Tag. Whitespace-only text makes
            // GetFullPath throw, and the method returns with the list left empty.
            var targetDirectory = directoryTextBox.Text.Trim();
            if (targetDirectory is null)
            {
                return;
            }

            try
            {
                // D:\Work\Sub\ becomes D:\Work\. At a root the path stays the same, and the root
                // is listed again.
                targetDirectory = Path.GetFullPath(
                    Path.Combine(
                        targetDirectory,
                        ".."));
            }
            catch
            {
                return;
            }
            // The trailing backslash keeps the text in the same form that setDirFiles compares
            // against the reply.
            if (targetDirectory.EndsWith("\\") == false)
            {
                targetDirectory += "\\";
            }

            directoryTextBox.Text = targetDirectory;

            #endregion

            // An offline server closes the dialog instead of leaving an empty list.
            if (server.live.isOnline == false)
            {
                wMessageBox.show(this, "현재 서버에 연결되어 있지 않아 폴더 내용을 가져올 수 없습니다.", "실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            Wmsc.sendDirFileListRequest(
                server.wmscId,
                nameof(RemoteFileSelectWindow),
                targetDirectory,
                pattern);
        }

        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            listView.ItemsSource = null;
            listView.Tag = null;

            #region 이동할 위치

            var targetDirectory = directoryTextBox.Text.Trim();
            if (targetDirectory is null)
            {
                return;
            }

            try
            {
                // Normalizes what the user typed; for example, D:\Work\..\Other becomes D:\Other\
                // once the backslash is added.
                targetDirectory = Path.GetFullPath(targetDirectory);
            }
            catch
            {
                return;
            }
            if (targetDirectory.EndsWith("\\") == false)
            {
                targetDirectory += "\\";
            }

            // setDirFiles later compares this exact normalized string with the directory in the
            // reply, so replies for folders the user has already left are dropped.
            directoryTextBox.Text = targetDirectory;

            #endregion

            if (server.live.isOnline == false)
            {
                wMessageBox.show(this, "현재 서버에 연결되어 있지 않아 폴더 내용을 가져올 수 없습니다.", "실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            Wmsc.sendDirFileListRequest(
                server.wmscId,
                nameof(RemoteFileSelectWindow),
                targetDirectory,
                pattern);
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            if (listView.Tag is not string directory)
            {
                return;
            }

            var dirFiles = new List<DirFile>();
            // Any selected item of the wrong kind for the mode cancels OK silently; only matching
            // items are collected.
            foreach (DirFile i in listView.SelectedItems)
            {
                switch (mode)
                {
                    case Mode.DirectorySelect:
                    {
                        if (i.isFile)
                        {
                            return;
                        }
                    }
                    break;

                    case Mode.FileSelect:
                    {
                        if (i.isDirectory)
                        {
                            return;
                        }
                    }
                    break;
                }

                dirFiles.Add(i);
            }


            switch (mode)
            {
                case Mode.DirectorySelect:
                {
                    // In folder mode, a selected folder is entered through the double-click
                    // handler instead of being confirmed. With nothing selected, the current
                    // folder is returned.
                    if (dirFiles.Count > 0)
                    {
                        listView_MouseDoubleClick(null, null);
                        return;
                    }

                    fileNames = new() { directory };
                }
                break;

                case Mode.FileSelect:
                {
                    if (dirFiles.Count == 0)
                    {
                        wMessageBox.show(this, "선택된 파일이 없습니다.", "파일 선택",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Each name is joined with the listed folder: D:\Logs\ and a.txt give
                    // D:\Logs\a.txt.
                    fileNames = dirFiles
                        .Select(i => Path.Combine(directory, i.name))
                        .ToList();
                    fileNames.Sort();
                }
                break;
            }

            DialogResult = true;
        }


        public void setDrives(DriveLive[] drives)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Clearing the items also clears the selection, which the drive selection handler
                // ignores.
                driveComboBox.Items.Clear();

                foreach (var drive in drives)
                {
                    // A drive with a null or empty label shows a placeholder name, followed by its
                    // letter as in (C:).
                    var driveComboBoxItem = new ComboBoxItem()
                    {
                        Content = $"{(drive.label is not null && drive.label.Length > 0 ? drive.label : "이름 없음")} ({drive.drive}:)",
                        Tag = drive.drive
                    };
                    driveComboBox.Items.Add(driveComboBoxItem);

                    if (defaultDirectory is not null && defaultDirectory.Length > 0)
                    {
                        // The default folder is upper-cased for the comparison, so d:\work matches
                        // a drive reported as D. Selecting the item raises
                        // driveComboBox_SelectionChanged at once, which uses and clears
                        // defaultDirectory and sends the listing request.
                        if (defaultDirectory.ToUpperInvariant().StartsWith($"{drive.drive}:"))
                        {
                            driveComboBox.SelectedItem = driveComboBoxItem;
                        }
                    }
                }

                // A default folder on a drive that is not listed is dropped, so the fallback below
                // opens the first drive at its root.
                if (defaultDirectory is not null &&
                    driveComboBox.SelectedItem is null)
                {
                    defaultDirectory = null;
                }

                // With no match the first drive is selected, which also triggers the listing
                // request; an empty drive list leaves nothing selected.
                if (driveComboBox.Items.Count > 0 &&
                    driveComboBox.SelectedItem is null)
                {
                    driveComboBox.SelectedIndex = 0;
                }
            });
        }

        private void listView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs? e)
        {
            if (listView.SelectedItem is not DirFile dirFile)
            {
                return;
            }

            if (dirFile.isDirectory)
            {
                try
                {
                    // Path.Combine throws when Tag is null, for example while a request is
                    // pending. The empty catch turns that, and invalid names, into no action.
                    // refreshButton_Click adds the trailing backslash that is missing here.
                    var newDirectory = Path.Combine((string)listView.Tag, dirFile.name);
                    newDirectory = Path.GetFullPath(newDirectory);

                    directoryTextBox.Text = newDirectory;

                    refreshButton_Click(sender, e);
                }
                catch
                {
                }
            }
            else if (dirFile.isFile &&
                    mode == Mode.FileSelect)
            {
                // In FileSelect mode a double-clicked file confirms at once; in folder mode,
                // double-clicking a file does nothing.
                okButton_Click(sender, e);
            }
        }

        public void setDirFiles(string directory, string pattern, DirFile[]? dirFiles)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Compares with the text that refreshButton_Click or upButton_Click normalized, so
                // a late reply for an earlier folder is discarded.
                if (directoryTextBox.Text.Trim() != directory)
                {
                    return;
                }

                // A null array means the folder could not be read; the list stays empty and Tag
                // stays null.
                if (dirFiles is null)
                {
                    wMessageBox.show(this, "해당 폴더 내용을 가져올 수 없습니다.", "실패",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // In folder mode only directories are enabled. In file mode every entry is
                // enabled, since folders must still be openable.
                for (var i = 0; i < dirFiles.Length; i++)
                {
                    switch (mode)
                    {
                        case Mode.DirectorySelect:
                        {
                            dirFiles[i].isEnabled = dirFiles[i].isDirectory;
                        }
                        break;

                        case Mode.FileSelect:
                        {
                            dirFiles[i].isEnabled = true;
                        }
                        break;
                    }
                }

                if (filter is not null)
                {
                    dirFiles = filter(dirFiles);
                }

                listView.ItemsSource = dirFiles;
                // Tag is set last. From here on, OK, Backspace and double-click treat this folder
                // as the current one.
                listView.Tag = directory;
            });
        }
    }
}
