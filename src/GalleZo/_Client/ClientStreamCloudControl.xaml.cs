/*
 * Lets the user set, for the clients of a ClientWindow, whether Sunshine and Moonlight run. When
 * the data context arrives, it fills in missing settings and shows each option's shared value, or
 * an added mixed-value item when clients differ. okButton_Click reads the combo boxes back into
 * the nullable fields, where null means the mixed item stayed selected.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalleZo._Client;

public partial class ClientStreamCloudControl : UserControl
{
    public string? mac = null;
    public bool? runMoonlight = null;
    public bool? runSunshine = null;

    public ClientStreamCloudControl() => InitializeComponent();

    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var clients = (DataContext as ClientWindow)!.clients;
        if (clients == null) return;

        foreach (var client in clients)
        {
            // Gives each client a default settings object so the comparisons below never
            // dereference null; this changes the clients in the shared list.
            client.streamCloud ??= new Syravan.ClientStreamCloud();
        }

        if (clients.All(i => i.streamCloud.runSunshine == clients[0].streamCloud.runSunshine))
        {
            // Only false maps to index 0; true and null both select index 1.
            runSunshineComboBox.SelectedIndex = clients[0].streamCloud.runSunshine != false ? 1 : 0;
        }
        else
        {
            var comboBoxItem = new ComboBoxItem { Content = L.i["TextBlock_MultipleValue"] };
            // Appended after the existing items, so its index is past 1 and okButton_Click turns
            // it into null.
            runSunshineComboBox.Items.Add(comboBoxItem);
            runSunshineComboBox.SelectedItem = comboBoxItem;
        }

        if (clients.All(i => i.streamCloud.runMoonlight == clients[0].streamCloud.runMoonlight))
        {
            runMoonlightComboBox.SelectedIndex = clients[0].streamCloud.runMoonlight != false ? 1 : 0;
        }
        else
        {
            var comboBoxItem = new ComboBoxItem { Content = L.i["TextBlock_MultipleValue"] };
            runMoonlightComboBox.Items.Add(comboBoxItem);
            runMoonlightComboBox.SelectedItem = comboBoxItem;
        }
    }

    private void runSunshineTextBlock_MouseUp(object sender, MouseButtonEventArgs e) => norveRio.wMessageBox.show
    (
        this,
        L.i["MessageBoxMessage_Sunshine"],
        (sender as TextBlock)?.Text,
        image: MessageBoxImage.Information
    );

    private void runMoonlightTextBlock_MouseUp(object sender, MouseButtonEventArgs e) => norveRio.wMessageBox.show
    (
        this,
        L.i["MessageBoxMessage_Moonlight"],
        (sender as TextBlock)?.Text,
        image: MessageBoxImage.Information
    );

    public bool okButton_Click(ClientWindow.Type? type)
    {
        // Any other index, such as the mixed item or -1 for no selection, gives null.
        runSunshine = runSunshineComboBox.SelectedIndex switch
        {
            0 => false,
            1 => true,
            _ => null,
        };

        runMoonlight = runMoonlightComboBox.SelectedIndex switch
        {
            0 => false,
            1 => true,
            _ => null,
        };

        // Always reports success, since nothing here can fail.
        return true;
    }
}
