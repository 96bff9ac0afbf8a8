/*
 * Lets the user scan a drive on a remote server into a directory tree, check nodes and delete
 * them, sending requests through Wmsc and taking the server's replies through the public set*
 * methods. Each set* method runs its work on the window's dispatcher and drops replies whose
 * requestId, or latched scanId, no longer match. The operation field is a small state machine that
 * setButtons mirrors into the controls. A scan must reach Ready before deleting, and a fully
 * successful delete clears the tree and rescans the selected drive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using wCommon = norveRio.wCommon;
using wMessageBox = norveRio.wMessageBox;

namespace GalleZo._Patch;

public partial class DriveCleanupWindow : Window
{
    /// <summary>
    /// Static and raised with Interlocked, so every window in the process draws distinct request
    /// ids from one counter.
    /// </summary>
    private static int nextRequestId;
    private Operation operation = Operation.Idle;
    /// <summary>
    /// Id of the current scan, reused by its delete and stop requests. Zero is never handed out, so
    /// it only appears before the first scan.
    /// </summary>
    private uint requestId;
    private char? scanDrive;
    /// <summary>
    /// Zero means the server's scan id is not known yet; the first scan reply for the current
    /// requestId latches it.
    /// </summary>
    private ulong scanId;
    public IReadOnlyDictionary<ushort, Syravan.AppData> appDataMap = new Dictionary<ushort, Syravan.AppData>();
    public required Syravan.Server server;
    public required string windowName;
    /// <summary>
    /// Maps node ids to nodes so later batches can find their parents and the delete button can
    /// gather checked ids.
    /// </summary>
    private readonly Dictionary<uint, DriveCleanupNode> nodeMap = new();

    public ObservableCollection<DriveCleanupNode> rootNodes { get; } = new();

    public DriveCleanupWindow()
    {
        this.InitializeComponent();
        this.DataContext = this;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        this.Title += " (" + this.server.name + ")";
        Wmsc.sendDriveListRequest(this.server.wmscId, this.windowName);
        this.statusTextBlock.Text = L.i["TextBlock_DriveCleanupReady"];
        this.setButtons();
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // Any state but Idle, including a finished Ready scan, sends a stop for the current
        // requestId before the window is unregistered.
        if (this.operation != Operation.Idle)
            Wmsc.sendPatchDriveCleanupStopRequest(this.server.wmscId, this.requestId);
        WindowMap.remove(this.windowName);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space toggles the check only on a deletable node while the tree has focus. Handling the
        // key keeps the tree from also acting on it.
        if (e.Key == Key.Space && this.directoryTreeView.IsKeyboardFocusWithin &&
            this.directoryTreeView.SelectedItem is DriveCleanupNode node && node.canDelete)
        {
            node.isSelected = !node.isSelected;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            this.Close();
        }
    }

    public void setDrives(WmscId wmscId, Syravan.DriveLive[] drives)
    {
        // Drive lists for any other machine are ignored.
        if (wmscId.storeId != this.server.wmscId.storeId || wmscId.machineId != this.server.wmscId.machineId)
            return;

        this.Dispatcher.BeginInvoke(() =>
        {
            var selectedDrive = this.getSelectedDrive()?.drive;
            // Only letters D to Z, in either case, are offered, sorted by letter.
            var selectableDrives = drives
                .Where(i => char.ToUpperInvariant(i.drive) is >= 'D' and <= 'Z')
                .OrderBy(i => i.drive)
                .ToArray();
            this.driveComboBox.Items.Clear();
            foreach (var drive in selectableDrives)
            {
                var comboBoxItem = new ComboBoxItem()
                {
                    Content = $"{(drive.label?.Length > 0 ? drive.label : L.i["ComboBoxItem_Noname"])} ({drive.drive}:) {drive.sizeStr}",
                    Tag = drive
                };

                this.driveComboBox.Items.Add(comboBoxItem);
                // Keeps the previously selected letter selected after the list is rebuilt. With no
                // earlier selection the '\x0' fallback matches nothing.
                if (drive.drive == (selectedDrive ?? '\x0'))
                    this.driveComboBox.SelectedItem = comboBoxItem;
            }

            // If the old drive is gone, the first drive is selected instead.
            if (this.driveComboBox.Items.Count > 0 && this.driveComboBox.SelectedItem == null)
                this.driveComboBox.SelectedIndex = 0;

            this.setButtons();
        });
    }

    public void setScanProgress(uint requestId, ulong scanId, ulong directoryCount, ulong fileCount, ulong totalSize,
        string currentPath)
    {
        this.Dispatcher.BeginInvoke(() =>
        {
            // Progress is still shown after Stop is pressed, until the final reply arrives.
            if (this.requestId != requestId || !(this.operation is Operation.Scanning or Operation.Stopping))
                return;

            if (this.scanId == 0)
                this.scanId = scanId;

            if (this.scanId != scanId)
                return;

            this.statusTextBlock.Text = string.Format(
                L.i["TextBlock_DriveCleanupScanning"],
                directoryCount,
                fileCount,
                wCommon.byteSizeToString((long)Math.Min(totalSize, long.MaxValue)),
                currentPath);
        });
    }

    public void setScanResponse(uint requestId, ulong scanId, uint errorCode, bool canceled, bool isLast,
        IReadOnlyCollection<DriveCleanupNodeData> nodes)
    {
        this.Dispatcher.BeginInvoke(() =>
        {
            if (this.requestId != requestId || !(this.operation is Operation.Scanning or Operation.Stopping))
                return;

            if (this.scanId == 0)
                this.scanId = scanId;

            if (this.scanId != scanId)
                return;

            // On error the partial tree is discarded. A canceled scan only updates the status
            // text, while any other error also shows a warning box.
            if (errorCode != 0)
            {
                this.operation = Operation.Idle;
                this.scanDrive = null;
                this.rootNodes.Clear();
                this.nodeMap.Clear();
                this.statusTextBlock.Text = canceled
                    ? L.i["TextBlock_DriveCleanupCanceled"]
                    : string.Format(L.i["TextBlock_DriveCleanupFailed"], getErrorString(errorCode));
                if (!canceled)
                    wMessageBox.show(this, this.statusTextBlock.Text, L.i["MessageBoxTitle_Warning"],
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, false, null, null);
                this.setButtons();
                return;
            }

            // '?' is only a fallback for a missing scan drive and is passed to each node.
            var driveChar = this.scanDrive ?? '?';

            foreach (var item in nodes)
            {
                DriveCleanupNode? parent = null;
                // A node whose parent id is not already in nodeMap is skipped, so parents must
                // arrive before their children, in the same or an earlier batch.
                if (item.parentId != 0 && !this.nodeMap.TryGetValue(item.parentId, out parent))
                    continue;

                var node = new DriveCleanupNode(item, parent, driveChar, this.appDataMap);
                this.nodeMap[node.id] = node;

                if (parent == null)
                    this.rootNodes.Add(node);
                else
                    parent.children.Add(node);
            }

            // Batches before the last only grow the tree; state and totals change only on the
            // final one.
            if (!isLast)
                return;

            this.operation = Operation.Ready;
            // Sums only the root nodes, while the count shown is every node in nodeMap.
            var totalSize = this.rootNodes.Aggregate(0ul, (value, node) => value + node.size);
            var totalFileCount = this.rootNodes.Aggregate(0ul, (value, node) => value + node.fileCount);

            this.statusTextBlock.Text = string.Format(
                L.i["TextBlock_DriveCleanupCompleted"],
                this.nodeMap.Count,
                totalFileCount,
                wCommon.byteSizeToString((long)Math.Min(totalSize, long.MaxValue)));
            this.setButtons();
        });
    }

    public void setDeleteProgress(uint requestId, ulong scanId, uint index, uint count, string currentPath)
    {
        this.Dispatcher.BeginInvoke(() =>
        {
            if (this.requestId != requestId || this.scanId != scanId ||
                this.operation is not (Operation.Deleting or Operation.Stopping))
                return;

            this.statusTextBlock.Text = string.Format(
                L.i["TextBlock_DriveCleanupDeleting"],
                Math.Min(index + 1, count),
                count,
                currentPath);
        });
    }

    public void setDeleteResponse(uint requestId, ulong scanId, uint errorCode, bool canceled, uint succeededCount,
        uint failedCount, IReadOnlyCollection<DriveCleanupDeleteFailure> failures)
    {
        this.Dispatcher.BeginInvoke(() =>
        {
            if (this.requestId != requestId || this.scanId != scanId ||
                this.operation is not (Operation.Deleting or Operation.Stopping))
                return;

            // Every delete reply, whatever its outcome, ends the scan and clears the tree, since
            // its node ids belong to the scan just used.
            this.operation = Operation.Idle;
            this.scanDrive = null;
            this.rootNodes.Clear();
            this.nodeMap.Clear();

            if (errorCode != 0)
            {
                this.statusTextBlock.Text = string.Format(L.i["TextBlock_DriveCleanupFailed"],
                    getErrorString(errorCode));
                wMessageBox.show(this, this.statusTextBlock.Text, L.i["MessageBoxTitle_Warning"],
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, false, null, null);
            }
            else if (canceled)
            {
                this.statusTextBlock.Text = L.i["TextBlock_DriveCleanupCanceledRescan"];
            }
            else
            {
                this.statusTextBlock.Text = string.Format(L.i["TextBlock_DriveCleanupDeleteCompleted"],
                    succeededCount, failedCount);
                if (failedCount > 0)
                {
                    var failureText = failures.Select(i => $"- {i.path}: {getErrorString(i.errorCode)}");
                    wMessageBox.show(this, this.statusTextBlock.Text + "\r\n\r\n" + string.Join("\r\n", failureText),
                        L.i["MessageBoxTitle_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning,
                        MessageBoxResult.None, false, null, null);
                }
            }

            this.setButtons();

            // Only a delete that had no error and was not canceled rescans on its own. Otherwise
            // the user must press Scan again.
            if (errorCode == 0 && !canceled && this.getSelectedDrive() is { } drive)
                this.startScan(drive);
        });
    }

    private void scanButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.getSelectedDrive() is not { } drive)
            return;

        this.startScan(drive);
    }

    private void startScan(Syravan.DriveLive drive)
    {
        // The int counter wraps to negative values, which the uint cast keeps distinct. The second
        // increment skips the single case that yields zero.
        this.requestId = (uint)Interlocked.Increment(ref nextRequestId);
        if (this.requestId == 0)
            this.requestId = (uint)Interlocked.Increment(ref nextRequestId);
        this.scanDrive = char.ToUpperInvariant(drive.drive);
        this.scanId = 0;
        this.operation = Operation.Scanning;
        // Old nodes are cleared before the request goes out, so the first batch builds a fresh
        // tree.
        this.rootNodes.Clear();
        this.nodeMap.Clear();
        this.statusTextBlock.Text = L.i["TextBlock_DriveCleanupStarting"];
        this.setButtons();

        Wmsc.sendPatchDriveCleanupScanRequest(this.server.wmscId, this.requestId, drive.drive);
    }

    private void stopButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.operation is not (Operation.Scanning or Operation.Deleting))
            return;

        Wmsc.sendPatchDriveCleanupStopRequest(this.server.wmscId, this.requestId);
        this.operation = Operation.Stopping;
        this.statusTextBlock.Text = L.i["TextBlock_DriveCleanupStopping"];
        this.setButtons();
    }

    private void deleteButton_Click(object sender, RoutedEventArgs e)
    {
        // The server finds the checked nodes by their ids in the scan that listed them.
        var nodeIds = this.nodeMap.Values.Where(i => i.isSelected && i.parent?.isSelected != true).Select(i => i.id).ToList();
        // A node whose direct parent is also checked is left out, since deleting the parent covers
        // it.
        if (nodeIds.Count == 0)
            return;

        this.operation = Operation.Deleting;
        this.setButtons();

        // Sends both requestId and scanId. Delete replies are accepted only when both still match.
        Wmsc.sendPatchDriveCleanupDeleteRequest(this.server.wmscId, this.requestId, this.scanId, nodeIds);
    }

    private void closeButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void driveComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rebuilding the combo box in setDrives clears the selection, which returns here because
        // no drive is selected. Reselecting the scanned letter also returns, so a finished scan
        // survives a drive list refresh.
        if (this.operation != Operation.Ready || this.getSelectedDrive() is not { } drive ||
            this.scanDrive == char.ToUpperInvariant(drive.drive))
            return;

        // Choosing another drive after a finished scan stops the old request on the server and
        // throws the tree away.
        Wmsc.sendPatchDriveCleanupStopRequest(this.server.wmscId, this.requestId);
        this.operation = Operation.Idle;
        this.scanDrive = null;
        this.scanId = 0;
        this.rootNodes.Clear();
        this.nodeMap.Clear();
        this.statusTextBlock.Text = L.i["TextBlock_DriveCleanupReady"];
        this.setButtons();
    }

    private Syravan.DriveLive? getSelectedDrive()
    {
        return (this.driveComboBox.SelectedItem as ComboBoxItem)?.Tag as Syravan.DriveLive;
    }

    /// <summary>
    /// Drive choice and Scan are allowed only while no scan or delete is in flight. Stop is
    /// disabled in Stopping so it cannot be sent twice. Delete needs a finished tree.
    /// </summary>
    private void setButtons()
    {
        this.driveComboBox.IsEnabled = this.operation is Operation.Idle or Operation.Ready;
        this.scanButton.IsEnabled = this.driveComboBox.SelectedItem != null &&
                                    this.operation is Operation.Idle or Operation.Ready;
        this.stopButton.IsEnabled = this.operation is Operation.Scanning or Operation.Deleting;
        this.deleteButton.IsEnabled = this.operation == Operation.Ready;
    }

    private static string getErrorString(uint errorCode)
    {
        // Formats the code as a Win32 error message followed by the number, for example "Access is
        // denied. #5".
        return $"{new Win32Exception((int)errorCode).Message} #{errorCode}";
    }

    /// <summary>
    /// Stopping is set once a stop request is sent; progress and final replies are still accepted
    /// in that state.
    /// </summary>
    private enum Operation
    {
        Idle,
        Scanning,
        Ready,
        Deleting,
        Stopping
    }
}
