using GalleZo._Patch;
using Syravan;
using Xunit;

namespace GalleZo.Tests;

/// <summary>
/// The rules of the patch window's games (AppData) and of the drive cleanup tree (DriveCleanupNode).
/// </summary>
public class PatchTests
{
    /// <summary>
    /// Every destination gets a config (directory or file). The source path is only mapped when one
    /// is given.
    /// </summary>
    static AppData appData(params (string destination, bool isDirectory, string? sourcePath)[] paths)
    {
        var appData = new AppData();
        foreach (var (destination, isDirectory, sourcePath) in paths)
        {
            if (sourcePath != null)
                appData.destinationToSourcePathMap[new DestinationKey(destination)] = sourcePath;
            appData.destinationToConfigMap[new DestinationKey(destination)] = new DestinationConfig(true, new Source("", isDirectory));
        }
        return appData;
    }

    [Fact]
    public void app_data_state_decides_which_actions_are_offered()
    {
        string flags(AppData.State state, bool isModified = false)
        {
            var i = new AppData { state = state, isModified = isModified };
            // Letters D, L, S and U stand for delete, download, stop and undo, and '-' means the
            // action is not offered.
            return $"{(i.canDelete ? "D" : "-")}{(i.canDownload ? "L" : "-")}{(i.canStop ? "S" : "-")}{(i.canUndo ? "U" : "-")}";
        }

        Assert.Equal("-L--", flags(AppData.State.None));
        // While a download is pending or a scan is running, stop is the only action offered.
        Assert.Equal("--S-", flags(AppData.State.DownloadPending));
        Assert.Equal("--S-", flags(AppData.State.Scanning));
        Assert.Equal("DL--", flags(AppData.State.Idle));
        // Undo is offered only for a modified Idle or for an Error.
        Assert.Equal("DL-U", flags(AppData.State.Idle, true));
        Assert.Equal("D--U", flags(AppData.State.Error));
    }

    [Fact]
    public void app_data_state_sorts_by_state_int_with_modified_idle_above_idle()
    {
        // These are the stateInts of the states in declaration order.
        Assert.Equal(new[] { -1, 100, 200, 300, 400, 500, 600, 0, 700 }, Enum.GetValues<AppData.State>().Select(i => new AppData { state = i }.stateInt));
        // A modified Idle takes 50 instead of Idle's own value.
        Assert.Equal(50, new AppData { state = AppData.State.Idle, isModified = true }.stateInt);
        // A value outside the enum gets -1.
        Assert.Equal(-1, new AppData { state = (AppData.State)99 }.stateInt);
    }

    [Fact]
    public void installed_path_prefers_paths_outside_syravan_patch_then_directories()
    {
        // A source under SyravanPatch loses to one outside it, even when the outside one is a file
        // and the other a directory.
        Assert.Equal(@"E:\Games\b.exe", appData((@"C:\A", true, @"D:\SyravanPatch\A"), (@"C:\B", false, @"E:\Games\b.exe")).currentInstalledPath);
        // When both sources are outside, the directory wins over the earlier file.
        Assert.Equal(@"E:\B", appData((@"C:\A", false, @"E:\a.exe"), (@"C:\B", true, @"E:\B")).currentInstalledPath);
        // "SyravanPatchFoo" is outside, so the tie goes to the first key; blank paths are skipped.
        Assert.Equal(@"D:\SyravanPatchFoo\a.exe", appData((@"C:\A", false, @"D:\SyravanPatchFoo\a.exe"), (@"c:\b", false, @"E:\b.exe"), (@"C:\C", true, " ")).currentInstalledPath);
        // A destination without a config scores by place alone; '/' and case still mark SyravanPatch.
        var unconfigured = appData((@"C:\A", true, "d:/syravanpatch"));
        // This destination has a source path but no config.
        unconfigured.destinationToSourcePathMap[new DestinationKey(@"C:\Z")] = @"E:\Z";
        Assert.Equal(@"E:\Z", unconfigured.currentInstalledPath);
        // With no source path at all, the result is an empty string, not null.
        Assert.Equal("", appData((@"C:\A", true, null)).currentInstalledPath);
    }

    /// <summary>
    /// The node's id is the name's length and its parent id comes from the parent, or 0 for a root.
    /// It counts 3 files and 1 directory. Only app data id 7 is known.
    /// </summary>
    static DriveCleanupNode node(DriveCleanupNode? parent, string name, ulong size = 2048, DriveCleanupProtection protection = DriveCleanupProtection.None, params ushort[] appDataIds)
    {
        var appDataMap = new Dictionary<ushort, AppData> { [7] = new AppData { id = 7, name = "Game A" } };
        return new DriveCleanupNode(new DriveCleanupNodeData((uint)name.Length, parent?.id ?? 0, name, size, 3, 1, 0, protection, appDataIds), parent!, 'D', appDataMap);
    }

    [Fact]
    public void cleanup_node_paths_build_on_their_parent()
    {
        var root = node(null, "Games");
        Assert.Equal(@"D:\Games", root.fullPath);
        // The child's path is Path.Combine of the parent's full path and the child's name.
        Assert.Equal(Path.Combine(@"D:\Games", "Cache"), node(root, "Cache").fullPath);
    }

    [Fact]
    public void cleanup_node_sizes_are_hidden_for_games_and_protected_places_only()
    {
        var free = node(null, "Temp");
        // 2048 bytes shows as "2 KB", and the counts show as plain numbers.
        Assert.Equal(("2 KB", "Temp (2 KB)", "3", "1"), (free.sizeStr, free.nameAndSize, free.fileCountStr, free.directoryCountStr));
        // A node that only contains protected places still shows its size.
        Assert.Equal("2 KB", node(null, "Mixed", protection: DriveCleanupProtection.ContainsProtected).sizeStr);
        foreach (var protection in new[] { DriveCleanupProtection.Game, DriveCleanupProtection.Patch, DriveCleanupProtection.Inaccessible })
        {
            var hidden = node(null, "Games", protection: protection);
            Assert.Equal(("-", "Games", "-", "-"), (hidden.sizeStr, hidden.nameAndSize, hidden.fileCountStr, hidden.directoryCountStr));
        }
        Assert.Equal("8 EB", node(null, "Huge", ulong.MaxValue).sizeStr);
    }

    [Fact]
    public void only_unprotected_cleanup_nodes_can_be_selected_and_selection_follows_the_parent()
    {
        var root = node(null, "Temp");
        var child = node(root, "Cache");
        var protectedChild = node(root, "Game", protection: DriveCleanupProtection.Game, appDataIds: [7, 12]);
        root.children.Add(child);
        root.children.Add(protectedChild);

        // Selecting a parent selects its unprotected children and skips the protected one.
        root.isSelected = true;
        Assert.Equal((true, true, false), (root.isSelected, child.isSelected, protectedChild.isSelected));
        Assert.False(protectedChild.canDelete);

        var protectedRoot = node(null, "Windows", protection: DriveCleanupProtection.System);
        var inner = node(protectedRoot, "Temp");
        protectedRoot.children.Add(inner);
        // The child is selected first, yet under a protected root neither node stays selected.
        inner.isSelected = true;
        protectedRoot.isSelected = true;
        Assert.Equal((false, false), (protectedRoot.isSelected, inner.isSelected));

        // Known app data ids show their names. An unknown id shows as '@' and its number.
        Assert.Equal($"{L.i["DriveCleanupStatus_Game"]}: Game A, @12", protectedChild.status);
        // ContainsProtected lists the names without the game status label.
        Assert.Equal("Game A", node(null, "Mixed", protection: DriveCleanupProtection.ContainsProtected, appDataIds: [7]).status);
        Assert.Equal("", child.status);
    }
}
