using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalleZo._Client;

public partial class ClientRecoveryControl2 : UserControl
{
    /// <summary>
    /// Working copy of the rate limits shown in the list view, cloned from the first client; null
    /// until the data context is set.
    /// </summary>
    public List<Syravan.ProcessNetworkRateLimit>? processNetworkRateLimits = null;
    /// <summary>
    /// Result of okButton_Click: false, true, or null when the combo box still shows the
    /// multiple-values entry.
    /// </summary>
    public bool? useMonitorOutputOrder;

    public ClientRecoveryControl2() => InitializeComponent();

    /// <summary>
    /// Fills the panels from every selected client and shows a multiple-values entry where the
    /// clients disagree.
    /// </summary>
    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var clients = (DataContext as ClientWindow)!.clients;
        if (clients == null) return;

        // Missing settings are created on the clients themselves so every later access can skip
        // null checks.
        foreach (var client in clients)
        {
            client.recovery ??= new Syravan.ClientRecovery();
            client.recovery.monitor1Setting ??= new Syravan.MonitorSetting();
            client.recovery.monitor2Setting ??= new Syravan.MonitorSetting();
            client.recovery.gpuSetting ??= new Syravan.GpuSetting();
            client.recovery.processNetworkRateLimits ??= [];
        }

        monitorControl1.DataContext = clients.Select(i => i.recovery.monitor1Setting).ToList();
        monitorControl2.DataContext = clients.Select(i => i.recovery.monitor2Setting).ToList();

        // A null setting compares equal to null, so a set of clients that all have no value counts
        // as the same value.
        if (clients.All(i => i.recovery.useMonitorOutputOrder == clients[0].recovery.useMonitorOutputOrder))
        {
            // Only an explicit false selects index 0; null is shown as index 1 along with true.
            useMonitorOutputOrderComboBox.SelectedIndex = clients[0].recovery.useMonitorOutputOrder != false ? 1 : 0;
        }
        else
        {
            // The extra item lands after the existing ones, so its index is neither 0 nor 1 and
            // okButton_Click reads it as null.
            var comboBoxItem = new ComboBoxItem { Content = L.i["TextBlock_MultipleValue"] };
            useMonitorOutputOrderComboBox.Items.Add(comboBoxItem);
            useMonitorOutputOrderComboBox.SelectedItem = comboBoxItem;
        }

        gpuControl.DataContext = clients.Select(i => i.recovery.gpuSetting).ToList();

        // Clones keep edits in the list view off the first client's objects until the values are
        // read back.
        processNetworkRateLimits = clients[0].recovery.processNetworkRateLimits.Select(i => i.clone()).ToList();
        // Sorting here lets each client's sorted list be compared item by item with this one.
        processNetworkRateLimits.Sort();
        processNetworkRateLimitListView.ItemsSource = processNetworkRateLimits;

        var isProcessNetworkRateLimitsSame = clients.All(client =>
        {
            var processNetworkRateLimits = client.recovery.processNetworkRateLimits; // 불러온 값
            // Count check first, because Zip stops at the shorter sequence and would miss extra
            // items.
            if (processNetworkRateLimits.Count != this.processNetworkRateLimits.Count) return false;

            var orderedProcessNetworkRateLimits = processNetworkRateLimits.OrderBy(i => i); // 정렬된 값

            // 모든 값을 비교해 달라진 값이 없으면 true
            return orderedProcessNetworkRateLimits.Zip(this.processNetworkRateLimits, (left, right) => left.CompareTo(right) == 0).All(i => i);
        });

        // When clients differ, the list is hidden behind a panel; clicking its edit text shows the
        // first client's list for editing.
        if (!isProcessNetworkRateLimitsSame)
        {
            processNetworkRateLimitListView.Visibility = Visibility.Collapsed;
            processNetworkRateLimitStackPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Keeps at most one of the two monitors marked primary: choosing index 1 on one resets the
    /// other to 0.
    /// </summary>
    public void isPrimaryComboBox_SelectionChanged(ClientRecoveryMonitorControl monitorControl)
    {
        if (monitorControl == monitorControl1 && monitorControl1.isPrimaryComboBox.SelectedIndex == 1)
        {
            monitorControl2.isPrimaryComboBox.SelectedIndex = 0;
        }

        if (monitorControl == monitorControl2 && monitorControl2.isPrimaryComboBox.SelectedIndex == 1)
        {
            monitorControl1.isPrimaryComboBox.SelectedIndex = 0;
        }
    }

    private void UseMonitorOutputOrderTextBlock_MouseUp(object sender, MouseButtonEventArgs e) => norveRio.wMessageBox.show
    (
        this,
        L.i["MessageBoxMessage_UseMonitorOutputOrder"],
        (sender as TextBlock)?.Text,
        image: MessageBoxImage.Information
    );

    private void soundOutputVolumeTextBlock_MouseUp(object sender, MouseButtonEventArgs e) => norveRio.wMessageBox.show
    (
        this,
        L.i["MessageBoxMessage_SpeakerVolume"],
        (sender as TextBlock)?.Text,
        image: MessageBoxImage.Information
    );

    private void soundInputVolumeTextBlock_MouseUp(object sender, MouseButtonEventArgs e) => norveRio.wMessageBox.show
    (
        this,
        L.i["MessageBoxMessage_MicVolume"],
        (sender as TextBlock)?.Text,
        image: MessageBoxImage.Information
    );

    /// <summary>
    /// Menu items are taken by position, so the XAML order must stay Add, Edit, Delete.
    /// </summary>
    private void processNetworkRateLimitListViewContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var i = 0;

        var contextMenu = sender as ContextMenu;
        var contextMenuAdd = contextMenu!.Items[i++] as MenuItem;
        var contextMenuEdit = contextMenu.Items[i++] as MenuItem;
        var contextMenuDelete = contextMenu.Items[i++] as MenuItem;

        var processNetworkRateLimits = App.getSelectedItems<Syravan.ProcessNetworkRateLimit>(processNetworkRateLimitListView);
        contextMenuEdit!.IsEnabled = processNetworkRateLimits.Count > 0;
        contextMenuDelete!.IsEnabled = processNetworkRateLimits.Count > 0;
    }

    private void processNetworkRateLimitListViewContextMenuAdd_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProcessNetworkRateLimitWindow
        {
            Owner = Window.GetWindow(this)
        };

        if (window.ShowDialog() != true) return;

        processNetworkRateLimits = processNetworkRateLimitListView.ItemsSource as List<Syravan.ProcessNetworkRateLimit>;
        // New entries whose name already exists in the list are dropped rather than replacing the
        // existing one.
        processNetworkRateLimits!.AddRange(window.processNetworkRateLimits.Where(i => !processNetworkRateLimits.Exists(j => j.name == i.name)).ToList());
        processNetworkRateLimits.Sort();

        processNetworkRateLimitListView.Items.Refresh();
    }

    private void processNetworkRateLimitListViewContextMenuEdit_Click(object sender, RoutedEventArgs e)
    {
        var processNetworkRateLimitToChanges = App.getSelectedItems<Syravan.ProcessNetworkRateLimit>(processNetworkRateLimitListView);
        if (processNetworkRateLimitToChanges.Count == 0) return;

        var window = new ProcessNetworkRateLimitWindow
        {
            Owner = Window.GetWindow(this),
            processNetworkRateLimits = processNetworkRateLimitToChanges
        };

        // The dialog edits the selected objects in place, so only the re-sort and refresh remain
        // here.
        if (window.ShowDialog() != true) return;

        processNetworkRateLimits = processNetworkRateLimitListView.ItemsSource as List<Syravan.ProcessNetworkRateLimit>;
        processNetworkRateLimits!.Sort();

        processNetworkRateLimitListView.Items.Refresh();
    }

    private void processNetworkRateLimitListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
    {
        var processNetworkRateLimits = App.getSelectedItems<Syravan.ProcessNetworkRateLimit>(processNetworkRateLimitListView);
        if (processNetworkRateLimits.Count == 0) return;

        // Removal works on object identity against the list view's own source list.
        this.processNetworkRateLimits = processNetworkRateLimitListView.ItemsSource as List<Syravan.ProcessNetworkRateLimit>;

        foreach (var processNetworkRateLimit in processNetworkRateLimits)
        {
            this.processNetworkRateLimits!.Remove(processNetworkRateLimit);
        }

        processNetworkRateLimitListView.Items.Refresh();
    }

    private void processNetworkRateLimitListView_MouseDoubleClick(object sender, MouseButtonEventArgs e) => processNetworkRateLimitListViewContextMenuEdit_Click(sender, e);

    private void processNetworkRateLimitEditTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
    {
        processNetworkRateLimitStackPanel.Visibility = Visibility.Collapsed;
        processNetworkRateLimitListView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Stores the chosen values in fields and child controls without writing them to the clients;
    /// always returns true.
    /// </summary>
    public bool okButton_Click(ClientWindow.Type? type)
    {
        var clients = (DataContext as ClientWindow)?.clients;

        monitorControl1.okButton_Click(type);
        monitorControl2.okButton_Click(type);

        // Index 0 and 1 are the fixed false/true items; the added multiple-values item maps to
        // null, meaning leave unchanged.
        useMonitorOutputOrder = useMonitorOutputOrderComboBox.SelectedIndex switch
        {
            0 => false,
            1 => true,
            _ => null
        };

        gpuControl.okButton_Click(type);

        return true;
    }
}
