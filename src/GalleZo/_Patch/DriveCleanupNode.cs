/*
 * Models one folder of a drive cleanup tree. Two records carry the raw node data and a failed
 * delete, and DriveCleanupNode turns the data into bindable display values. Each node builds its
 * full path from its parent's, so a parent must exist before its children. Nodes look up app names
 * and icons through the shared appDataMap by the ids they carry. Selection spreads down through
 * children, and only unprotected nodes can be selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace GalleZo._Patch {
    /// <summary>
    /// appDataIds are keys into the appDataMap that DriveCleanupNode receives.
    /// </summary>
    public sealed record DriveCleanupNodeData(uint id, uint parentId, string name, ulong size, ulong fileCount, ulong directoryCount, uint attributes, Syravan.DriveCleanupProtection protection, ushort[] appDataIds) {
        public uint id { get; init; } = id;
        public uint parentId { get; init; } = parentId;
        public string name { get; init; } = name;
        public ulong size { get; init; } = size;
        public ulong fileCount { get; init; } = fileCount;
        public ulong directoryCount { get; init; } = directoryCount;
        public uint attributes { get; init; } = attributes;
        public Syravan.DriveCleanupProtection protection { get; init; } = protection;
        public ushort[] appDataIds { get; init; } = appDataIds;
    }

    /// <summary>
    /// Pairs a node id and its path with the numeric error code of a failed delete.
    /// </summary>
    public sealed record DriveCleanupDeleteFailure(uint nodeId, uint errorCode, string path) {
        public uint nodeId { get; init; } = nodeId;
        public uint errorCode { get; init; } = errorCode;
        public string path { get; init; } = path;
    }

    public sealed class DriveCleanupNode(DriveCleanupNodeData data, DriveCleanupNode parent, char drive, IReadOnlyDictionary<ushort, Syravan.AppData> appDataMap) : INotifyPropertyChanged {
        private bool _isSelected;
        public ObservableCollection<DriveCleanupNode> children { get; } = new ObservableCollection<DriveCleanupNode>();
        public ushort[] appDataIds { get; } = data.appDataIds;
        public uint attributes { get; } = data.attributes;
        /// <summary>
        /// Only nodes with no protection can be deleted or selected.
        /// </summary>
        public bool canDelete => (protection == Syravan.DriveCleanupProtection.None);
        public ulong directoryCount { get; } = data.directoryCount;
        /// <summary>
        /// Counts show as "-" for Game and for any protection whose enum value lies from Patch to
        /// Inaccessible inclusive, so this test depends on the enum's declared order. Other values
        /// show the count with group separators, e.g. 12345 as 12,345 in an English culture.
        /// </summary>
        public string directoryCountStr => (protection is Syravan.DriveCleanupProtection.Game or >= Syravan.DriveCleanupProtection.Patch and <= Syravan.DriveCleanupProtection.Inaccessible) ? "-" : $"{directoryCount:N0}";
        public ulong fileCount { get; } = data.fileCount;
        public string fileCountStr => (protection is Syravan.DriveCleanupProtection.Game or >= Syravan.DriveCleanupProtection.Patch and <= Syravan.DriveCleanupProtection.Inaccessible) ? "-" : $"{fileCount:N0}";
        /// <summary>
        /// A root node prefixes the drive letter, e.g. drive D and name Games give D:\Games. A
        /// child appends its name to the parent's path, e.g. D:\Games\Save.
        /// </summary>
        public string fullPath { get; } = parent == null ? $"{drive}:\\{data.name}" : Path.Combine(parent.fullPath, data.name);
        public uint id { get; } = data.id;
        /// <summary>
        /// Uses the 16-pixel icon of the first listed app that is in the map and has one; with no
        /// ids or no such app, the plain directory icon is shown.
        /// </summary>
        public ImageSource icon => appDataIds.Select(i => {
            if (!appDataMap.TryGetValue(i, out Syravan.AppData appData)) {
                return null;
            }

            return appData.icon16;
        }).FirstOrDefault(i => i != null) ?? IconSet.directory_16;
        public bool isSelected {
            get => _isSelected;
            set {
                // A protected node is forced to false, and that forced value is still pushed to
                // every child, so trying to select a protected folder clears its whole subtree.
                bool newValue = canDelete && value;
                if (_isSelected != newValue) {
                    _isSelected = newValue;
                    // The event fires only on a real change, but the loop below visits all
                    // descendants on every set.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isSelected"));
                }

                foreach (var i in children) {
                    i.isSelected = newValue;
                }
            }
        }
        public string name { get; } = data.name;
        /// <summary>
        /// When the size is hidden only the name is shown; otherwise the formatted size follows in
        /// parentheses.
        /// </summary>
        public string nameAndSize => (sizeStr == "-") ? name : $"{name} ({sizeStr})";
        public DriveCleanupNode parent { get; } = parent;
        public uint parentId { get; } = data.parentId;
        public string status {
            get {
                // Maps each protection to a localization key; None or any other value gives an
                // empty key and no status.
                string status = protection switch {
                    Syravan.DriveCleanupProtection.Game => "DriveCleanupStatus_Game",
                    Syravan.DriveCleanupProtection.ContainsProtected => "DriveCleanupStatus_ContainsProtected",
                    Syravan.DriveCleanupProtection.Patch => "DriveCleanupStatus_Patch",
                    Syravan.DriveCleanupProtection.System => "DriveCleanupStatus_System",
                    Syravan.DriveCleanupProtection.ReparsePoint => "DriveCleanupStatus_ReparsePoint",
                    Syravan.DriveCleanupProtection.Inaccessible => "DriveCleanupStatus_Inaccessible",
                    _ => "",
                };
                if (status == "") {
                    return "";
                }

                var appNames = appDataIds.Select(i => {
                    // Apps missing from the map appear by id, e.g. id 7 as @7.
                    return appDataMap.TryGetValue(i, out Syravan.AppData appData) ? appData.name : $"@{i}";
                }).ToList();

                // These two states show only the app names, without the localized label, so the
                // status is empty when no ids are listed.
                if (protection is Syravan.DriveCleanupProtection.ContainsProtected or Syravan.DriveCleanupProtection.Patch) {
                    return string.Join(", ", appNames);
                }

                // Other states show the label, followed by the app names when there are any.
                if (appNames.Count > 0) {
                    return $"{L.i[status]}: {string.Join(", ", appNames)}";
                }

                return L.i[status];
            }
        }
        public Syravan.DriveCleanupProtection protection { get; } = data.protection;
        public event PropertyChangedEventHandler PropertyChanged;
        public ulong size { get; } = data.size;
        /// <summary>
        /// size is clamped to long.MaxValue before the cast, since a larger ulong would turn
        /// negative as a long.
        /// </summary>
        public string sizeStr => (protection is Syravan.DriveCleanupProtection.Game or >= Syravan.DriveCleanupProtection.Patch and <= Syravan.DriveCleanupProtection.Inaccessible) ? "-" : norveRio.wCommon.byteSizeToString((long)Math.Min(size, long.MaxValue));
    }
}
