/*
 * A dialog that confirms pasting copied paths into app destinations, where each item holds the
 * copied path and any path already there. When it loads, the window shows how many distinct apps,
 * items and conflicts there are, and enables the overwrite option only if there is a conflict.
 * After OK sets DialogResult, a caller can pass overwriteExistingPaths to getAppliedPath to choose
 * each item's final path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace GalleZo._Patch
{
public sealed class PathPasteItem
{
	public Syravan.AppData appData { get; }
	public Syravan.DestinationKey destination { get; }
	public bool isDirectory { get; }
	public string copiedPath { get; }
	public string existingPath { get; }
	/// <summary>
	/// A conflict needs a non-blank existing path that differs ignoring case, so "C:\A" against
	/// "c:\a" is no conflict.
	/// </summary>
	public bool hasConflict => !string.IsNullOrWhiteSpace(existingPath) && !string.Equals(copiedPath, existingPath, System.StringComparison.OrdinalIgnoreCase);

	public PathPasteItem(Syravan.AppData appData, Syravan.DestinationKey destination, bool isDirectory, string copiedPath, string existingPath)
	{
		this.appData = appData;
		this.destination = destination;
		this.isDirectory = isDirectory;
		this.copiedPath = copiedPath;
		this.existingPath = existingPath;
	}

	/// <summary>
	/// For copied "D:\new" and existing "D:\old", this returns "D:\old" unless overwriting; without
	/// a conflict, the copied path always wins.
	/// </summary>
	public string getAppliedPath(bool overwriteExistingPaths)
	{
		if (!hasConflict || overwriteExistingPaths)
			return copiedPath;
		else
			return existingPath;
	}
}

public partial class PathPasteWindow : Window
{
	public bool overwriteExistingPaths => overwriteExistingPathsCheckBox.IsChecked.GetValueOrDefault();
	public List<PathPasteItem> items = new List<PathPasteItem>();

	public PathPasteWindow()
	{
		InitializeComponent();
	}

	private void Window_Loaded(object sender, RoutedEventArgs e)
	{
		var conflicts = items.Count(i => i.hasConflict);
		// The format arguments are, in order, the distinct app id count, the item count and the
		// conflict count.
		messageTextBlock.Text = string.Format(L.i["MessageBoxMessage_PastePatchPathsConfirm"], items.Select(i => i.appData.id).Distinct().Count(), items.Count, conflicts);
		overwriteExistingPathsCheckBox.IsEnabled = conflicts > 0;
		// Reset on every load, so existing paths are kept unless the user opts in.
		overwriteExistingPathsCheckBox.IsChecked = false;
		pathListView.ItemsSource = items;
	}

	private void okButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = true;
	}
}
}
