/*
 * Lets the user pick sync drives for one or more clients through checkboxes, where the first
 * character of each checkbox's Tag names the drive. When the data context changes, every client
 * gets a patch and a drive set if missing, and each box shows checked, unchecked or indeterminate.
 * Clicking OK turns the boxes into added and removed drive sets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GalleZo._Client
{
public partial class ClientPatchControl : UserControl
{
	private IEnumerable<CheckBox> syncDriveCheckBoxes => syncDriveGrid.Children.OfType<CheckBox>();
	public SortedSet<char> syncDriveAddedSet = new SortedSet<char>();
	public SortedSet<char> syncDriveRemovedSet = new SortedSet<char>();

	public ClientPatchControl()
	{
		InitializeComponent();
	}

	private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		var clients = (DataContext as ClientWindow).clients;
		if (clients == null) return;

		foreach (var client in clients)
		{
			if (client.patch == null)
				client.patch = new Syravan.ClientPatch();
			if (client.patch.syncDriveSet == null)
				client.patch.syncDriveSet = new SortedSet<char>();
		}

		foreach (var i in syncDriveCheckBoxes)
		{
			char drive = ((string)i.Tag)[0];
			bool isSynced = clients[0].patch.syncDriveSet.Contains(drive);
			// A box is indeterminate when clients disagree: with three clients where only the
			// first syncs D, isSynced is true, another client differs, and the box becomes null.
			bool mixed = clients.Count > 1 && clients.Any(i => !(i.patch.syncDriveSet.Contains(drive) == isSynced));
			i.IsChecked = mixed ? null : isSynced;
		}
	}

	public bool okButton_Click(ClientWindow.Type? type)
	{
		// Cleared first so drives from an earlier click do not carry over; indeterminate boxes go
		// into neither set.
		syncDriveAddedSet.Clear();
		syncDriveRemovedSet.Clear();
		foreach (var i in syncDriveCheckBoxes)
		{
			char drive = ((string)i.Tag)[0];
			if (i.IsChecked == true)
				syncDriveAddedSet.Add(drive);
			else if (i.IsChecked == false)
				syncDriveRemovedSet.Add(drive);
		}

		return true;
	}
}
}
