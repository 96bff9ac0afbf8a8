/*
 * Models downloadable application entries and the file locations they install to, and loads the
 * list of them from the update server. getAppDatas requests the list with the last known hash and
 * runs the response through App.lz4Decompress. It parses every record into fresh AppData objects
 * and replaces App.appDataMap and the stored hash together, but only after the whole payload has
 * parsed. Each AppData keeps per-destination settings and chosen source paths in sorted maps whose
 * DestinationKey keys ignore case. Its state value drives the can* flags, the state icon and the
 * sort number, and changed raises PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using GalleZo;
using norveRio;

namespace Syravan
{
    /// <summary>
    /// A source location that may be a file or a directory. Record equality compares path with
    /// case, unlike DestinationKey.
    /// </summary>
    public sealed record Source(string path, bool isDirectory) : IComparable<Source>
    {
        /// <summary>
        /// Computed on every read rather than cached. A directory passes FileAttributes.Directory
        /// and a file passes 0.
        /// </summary>
        public BitmapSource icon16 { get { return wIcon.getDefault(path, isDirectory ? FileAttributes.Directory : 0, wIcon.Size.Small); } }
        public bool isFile { get { return !isDirectory; } }

        public int CompareTo(Source? other)
        {
            if (other == null) return 1;

            // Orders by ordinal, case-sensitive path first.
            var result = string.Compare(path, other.path, StringComparison.Ordinal);
            if (result != 0) return result;

            // false sorts before true, so for the same path a file entry comes before a directory
            // entry.
            return isDirectory.CompareTo(other.isDirectory);
        }

        public override string ToString()
        {
            return path;
        }
    }

    /// <summary>
    /// Orders entries that cannot set a source path (false) before those that can, then orders by
    /// source.
    /// </summary>
    public sealed record DestinationConfig(bool canSetSourcePath, Source source) : IComparable<DestinationConfig>
    {
        public int CompareTo(DestinationConfig? other)
        {
            if (other == null) return 1;

            var result = canSetSourcePath.CompareTo(other.canSetSourcePath);
            if (result != 0) return result;

            return source.CompareTo(other.source);
        }
    }

    /// <summary>
    /// Path key that ignores case in ordering, equality and hashing alike. Sorted maps use
    /// CompareTo, and hashed collections use Equals and GetHashCode. Example: "C:\Game" and
    /// "c:\game" land on the same entry in either kind of collection.
    /// </summary>
    public sealed record DestinationKey(string path) : IComparable<DestinationKey>
    {
        public int CompareTo(DestinationKey? other)
        {
            if (other == null) return 1;

            return string.Compare(path, other.path, StringComparison.OrdinalIgnoreCase);
        }

        public bool Equals(DestinationKey? other)
        {
            // This replaces the record's generated equality. It must stay consistent with
            // GetHashCode below and with CompareTo above.
            return ReferenceEquals(this, other) || (other is not null && string.Equals(path, other.path, StringComparison.OrdinalIgnoreCase));
        }

        public override int GetHashCode()
        {
            // Hashing with the case-insensitive comparer gives keys that Equals treats as equal
            // the same hash.
            return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(path));
        }

        public override string ToString()
        {
            return path;
        }
    }

    public class AppData : IComparable<AppData>, INotifyPropertyChanged
    {
        /// <summary>
        /// None means no app data. The three *Pending values are queued work, the three -ing values
        /// are running work, and Idle and Error are settled states.
        /// </summary>
        public enum State : byte
        {
            None = 0,
            ScanningPending,
            DownloadPending,
            DeletePending,
            Scanning,
            Downloading,
            Deleting,
            Idle,
            Error,
        }

        public ushort id;
        /// <summary>
        /// Read by canUndo, stateIcon16 and stateInt to tell a modified Idle app from an up-to-date
        /// one.
        /// </summary>
        public bool isModified;
        public string name { get; set; } = "";

        public SortedSet<ushort> dependencyAppDataIdSet = new SortedSet<ushort>();
        /// <summary>
        /// SortedDictionary uses DestinationKey.CompareTo, so paths that differ only in case share
        /// one entry.
        /// </summary>
        public SortedDictionary<DestinationKey, DestinationConfig> destinationToConfigMap = new SortedDictionary<DestinationKey, DestinationConfig>();
        public SortedDictionary<DestinationKey, string> destinationToSourcePathMap = new SortedDictionary<DestinationKey, string>();

        public byte[] icon16Bytes = Array.Empty<byte>();
        public byte[] icon32Bytes = Array.Empty<byte>();
        private BitmapImage? _icon16, _icon32;

        /// <summary>
        /// Hundredths of a percent, from 0 to 10000 when set through setMessageAndGraph.
        /// </summary>
        public int currentGraph { get; set; }
        public string currentMessage { get; set; } = "";
        public bool isDisabled { get; set; }
        public long patchSize { get; set; }
        public ushort priority { get; set; }
        public long recvSpeed { get; set; }
        public uint revision { get; set; }
        public long revisionTimeUtc { get; set; }
        public State state { get; set; }
        public int totalBlockCount { get; set; }
        public int totalDirCount { get; set; }
        public int totalFileCount { get; set; }
        public long totalSize { get; set; }

        public AppData clone()
        {
            App.checkMainThread();

            // The id set and both maps are copied into new collections, so editing them on the
            // clone leaves the original alone. Icon byte arrays and cached BitmapImages are shared
            // references. PropertyChanged subscribers are not carried over.
            return new AppData
            {
                currentGraph = currentGraph,
                currentMessage = currentMessage,
                dependencyAppDataIdSet = new SortedSet<ushort>(dependencyAppDataIdSet),
                destinationToConfigMap = new SortedDictionary<DestinationKey, DestinationConfig>(destinationToConfigMap),
                destinationToSourcePathMap = new SortedDictionary<DestinationKey, string>(destinationToSourcePathMap),
                _icon16 = _icon16,
                icon16Bytes = icon16Bytes,
                _icon32 = _icon32,
                icon32Bytes = icon32Bytes,
                id = id,
                isDisabled = isDisabled,
                isModified = isModified,
                name = name,
                patchSize = patchSize,
                priority = priority,
                recvSpeed = recvSpeed,
                revision = revision,
                revisionTimeUtc = revisionTimeUtc,
                state = state,
                totalBlockCount = totalBlockCount,
                totalDirCount = totalDirCount,
                totalFileCount = totalFileCount,
                totalSize = totalSize,
            };
        }

        public static async Task<HttpStatusCode> getAppDatas()
        {
            // Skips the call while one is already running. 0 is not an HTTP status, and the same
            // value is returned for a malformed payload.
            if (isGettingAppDatas)
                return 0;

            isGettingAppDatas = true;
            try
            {
                // The hash from the last successful parse goes in the query. It starts at 0.
                var r = await wHttpClient.request($"https://updates.example/SyravanPatch/GetAppDatas?hash={appDatasHash}");
                if (r.responseStatusCode != HttpStatusCode.OK)
                    return r.responseStatusCode;

                var contentBytes = r.responseContentBytes;
                if (contentBytes == null)
                    return r.responseStatusCode;

                // A missing or unparsable Hash header leaves newHash at 0.
                uint.TryParse(r.tryGetFirstResponseHeader(@"Hash"), out uint newHash);

                Dictionary<ushort, AppData> newAppDataMap = new Dictionary<ushort, AppData>();
                using (var ms = new wMemoryStream(App.lz4Decompress(contentBytes), 0, -1))
                {
                    // The version byte comes first. Only version 2 and above carry the dependency
                    // section read after the app records.
                    if (!ms.read(out byte version))
                        return 0;

                    if (!ms.read(out ushort count))
                        return 0;

                    for (int i = 0; i < count; i++)
                    {
                        AppData appData = new AppData();
                        // Every read fails at end of data. Any short read returns 0 before
                        // App.appDataMap and appDatasHash are touched, so a truncated payload
                        // changes nothing.
                        if (!ms.read(out appData.id))
                            return 0;

                        if (!ms.readString(out string appDataName))
                            return 0;
                        appData.name = appDataName;

                        if (!ms.readBytes(out appData.icon16Bytes))
                            return 0;

                        if (!ms.read(out bool isDisabled))
                            return 0;
                        appData.isDisabled = isDisabled;

                        if (!ms.read(out ushort priority))
                            return 0;
                        appData.priority = priority;

                        if (!ms.read(out uint revision))
                            return 0;
                        appData.revision = revision;

                        if (!ms.read(out long revisionTimeUtc))
                            return 0;
                        appData.revisionTimeUtc = revisionTimeUtc;

                        // The count is a single byte, so one app lists at most 255 destinations.
                        if (!ms.read(out byte destinationCount))
                            return 0;
                        for (int j = 0; j < destinationCount; j++)
                        {
                            if (!ms.readString(out string path))
                                return 0;
                            if (!ms.read(out bool canSetSourcePath))
                                return 0;
                            if (!ms.read(out bool isSourceDirectory))
                                return 0;

                            // The source path starts empty and only the directory flag is kept. A
                            // later path equal to an earlier one apart from case overwrites it.
                            appData.destinationToConfigMap[new DestinationKey(path)] = new DestinationConfig(canSetSourcePath, new Source("", isSourceDirectory));
                        }

                        if (!ms.read(out int totalDirCount))
                            return 0;
                        appData.totalDirCount = totalDirCount;

                        if (!ms.read(out int totalFileCount))
                            return 0;
                        appData.totalFileCount = totalFileCount;

                        if (!ms.read(out int totalBlockCount))
                            return 0;
                        appData.totalBlockCount = totalBlockCount;

                        if (!ms.read(out long totalSize))
                            return 0;
                        appData.totalSize = totalSize;

                        // A repeated id replaces the earlier record.
                        newAppDataMap[appData.id] = appData;
                    }

                    if (version >= 2)
                    {
                        if (!ms.read(out ushort dependencyCount))
                            return 0;

                        for (int i = 0; i < dependencyCount; i++)
                        {
                            if (!ms.read(out ushort appDataId))
                                return 0;

                            if (!ms.read(out ushort toDependencyCount))
                                return 0;

                            // Dependencies of an id absent from the new map are still read, which
                            // keeps the stream position right, but they are dropped.
                            newAppDataMap.TryGetValue(appDataId, out AppData appData);
                            for (int j = 0; j < toDependencyCount; j++)
                            {
                                if (!ms.read(out ushort toDependencyId))
                                    return 0;

                                if (appData != null)
                                    appData.dependencyAppDataIdSet.Add(toDependencyId);
                            }
                        }
                    }

                    // The only place the shared map and hash change, after every record has
                    // parsed.
                    App.appDataMap = newAppDataMap;
                    appDatasHash = newHash;
                }

                return r.responseStatusCode;
            }
            finally
            {
                // Runs on every return and on exceptions, so a failed call never blocks later
                // ones.
                isGettingAppDatas = false;
            }
        }

        private static uint appDatasHash;
        private static bool isGettingAppDatas;

        /// <summary>
        /// Matches "X:\SyravanPatch" or a path below it, accepting either slash and ignoring case.
        /// It rejects "X:\SyravanPatchFoo".
        /// </summary>
        private static bool isSyravanPatchPath(string path)
        {
            // 3 covers the drive letter, colon and slash, so the prefix is 15 characters.
            int prefixLen = 3 + @"SyravanPatch".Length;
            if (path.Length < prefixLen)
                return false;

            if (!char.IsLetter(path[0]) || path[1] != ':' || (path[2] != '\\' && path[2] != '/'))
                return false;

            if (!path.AsSpan(3, @"SyravanPatch".Length).Equals("SyravanPatch", StringComparison.OrdinalIgnoreCase))
                return false;

            // Example: "C:\SyravanPatch\bin" has '\' at index 15 and matches. "D:/syravanpatch"
            // ends at length 15 and also matches.
            return path.Length == prefixLen || path[prefixLen] == '\\' || path[prefixLen] == '/';
        }

        public void setMessageAndGraph(string message, int graph)
        {
            // Out-of-range input is pinned. For example -5 becomes 0 and 12000 becomes 10000, so
            // currentGraphStr never exceeds "100%".
            graph = Math.Clamp(graph, 0, 10000);
            this.currentMessage = message;
            this.currentGraph = graph;
            // Both values are set before either notification fires, so a listener reading both
            // sees a matching pair.
            changed(@"currentMessage");
            changed(@"currentGraph");
        }

        private static string speedToString(long speed)
        {
            // Speeds under 1024 show as an empty string. Example: 2048 becomes the
            // byteSizeToString text followed by "/s".
            if (speed >= 1024)
                return norveRio.wCommon.byteSizeToString(speed) + @"/s";

            return @"";
        }

        public int CompareTo(AppData? other)
        {
            if (other == null)
                return 1;

            // Lower priority numbers sort first.
            var result = priority.CompareTo(other.priority);
            if (result != 0)
                return result;

            result = string.Compare(name, other.name, StringComparison.Ordinal);
            if (result != 0)
                return result;

            // id is not compared, so two entries with equal priority and name compare as equal.
            return 0;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public void changed(string? propertyName = null)
        {
            // A null name signals that every property may have changed, which bindings treat as a
            // full refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // @derived //

        public bool canDelete { get { return state == State.Idle || state == State.Error; } }
        /// <summary>
        /// Download is offered only from a settled non-error state or with no data at all.
        /// </summary>
        public bool canDownload { get { return state == State.None || state == State.Idle; } }
        public bool canScan { get { return state == State.None || state == State.Idle || state == State.Error; } }
        /// <summary>
        /// True for any queued or running work.
        /// </summary>
        public bool canStop { get { return isPending || isWorking; } }
        /// <summary>
        /// Undo needs an Idle app with local modifications, or any Error.
        /// </summary>
        public bool canUndo { get { return (state == State.Idle && isModified) || state == State.Error; } }

        /// <summary>
        /// Picks the installed path with the highest score. A path outside SyravanPatch scores 3
        /// and one inside it scores 0, plus 2 for a directory source or 1 for a file source.
        /// Example: a file outside scores 4, which beats a directory inside, which scores 2. On a
        /// tie the first path in key order wins, and empty paths are skipped.
        /// </summary>
        public string currentInstalledPath
        {
            get
            {
                string path = @"";
                int pathScore = -1;
                foreach (var (destination, sourcePath) in destinationToSourcePathMap)
                {
                    if (string.IsNullOrWhiteSpace(sourcePath))
                        continue;

                    var score = isSyravanPatchPath(sourcePath) ? 0 : 3;
                    // A destination with no config gets no bonus. An outside path without config
                    // still scores 3, which beats a directory inside at 2.
                    if (destinationToConfigMap.TryGetValue(destination, out var dest))
                        score += dest.source.isDirectory ? 2 : 1;

                    if (score > pathScore)
                    {
                        path = sourcePath;
                        pathScore = score;
                    }
                }

                return path;
            }
        }

        /// <summary>
        /// Integer division truncates, so 4567 shows "45%".
        /// </summary>
        public string currentGraphStr { get { return $@"{currentGraph / 100}%"; } }
        public bool hasAppData { get { return state != State.None; } }
        public bool hasCurrentWork { get { return state != State.None && state != State.Idle; } }
        /// <summary>
        /// Decoded on first read and cached. Clones made afterwards share the cached image.
        /// </summary>
        public BitmapImage icon16 { get { return _icon16 ?? (_icon16 = IconSet.load(icon16Bytes)); } }
        public BitmapImage icon32 { get { return _icon32 ?? (_icon32 = IconSet.load(icon32Bytes)); } }
        public string idStr { get { return id.ToString(); } }
        public bool isPending { get { return state == State.ScanningPending || state == State.DownloadPending || state == State.DeletePending; } }
        public bool isWorking { get { return state == State.Scanning || state == State.Downloading || state == State.Deleting; } }
        public string patchSizeStr { get { return wCommon.byteSizeToString(patchSize); } }
        public string priorityStr { get { return priority.ToString(); } }
        public string recvSpeedStr { get { return speedToString(recvSpeed); } }
        /// <summary>
        /// revisionTimeUtc is read as DateTime ticks in UTC and converted to local time before
        /// formatting.
        /// </summary>
        public string revisionTimeStr { get { return wCommon.dateTimeToString(new DateTime(revisionTimeUtc, DateTimeKind.Utc).ToLocalTime(), false); } }

        public BitmapImage? stateIcon16
        {
            get
            {
                switch (state)
                {
                    // None and Deleting share one icon.
                    case State.None: return IconSet.deleted_2_16;
                    case State.ScanningPending: return IconSet.refresh_1_16;
                    case State.DownloadPending: return IconSet.download_1_16;
                    case State.DeletePending: return IconSet.deleted_1_16;
                    case State.Scanning: return IconSet.refresh_2_16;
                    case State.Downloading: return IconSet.download_2_16;
                    case State.Deleting: return IconSet.deleted_2_16;
                    // Idle splits on isModified into a modified icon and an up-to-date icon.
                    case State.Idle: return isModified ? IconSet.modified_16 : IconSet.uptodate_16;
                    case State.Error: return IconSet.error_16;
                }

                return null;
            }
        }

        /// <summary>
        /// Numeric rank for ordering by state: unmodified Idle 0, modified Idle 50, pending work
        /// 100 to 300, running work 400 to 600, Error 700. None and any other value give -1.
        /// </summary>
        public int stateInt
        {
            get
            {
                switch (state)
                {
                    case State.ScanningPending: return 100;
                    case State.DownloadPending: return 200;
                    case State.DeletePending: return 300;
                    case State.Scanning: return 400;
                    case State.Downloading: return 500;
                    case State.Deleting: return 600;
                    case State.Idle: return isModified ? 50 : 0;
                    case State.Error: return 700;
                    default: return -1;
                }
            }
        }

        public override string ToString()
        {
            // Example: name "Tool", id 7 and priority 3 give "[Tool] @7 #3".
            return $@"[{name}] @{id} #{priority}";
        }

        /// <summary>
        /// N0 groups digits by the current culture. With en-US, 1234567 shows as "1,234,567".
        /// </summary>
        public string totalBlockCountStr { get { return $@"{totalBlockCount:N0}"; } }
        public string totalDirCountStr { get { return $@"{totalDirCount:N0}"; } }
        public string totalFileCountStr { get { return $@"{totalFileCount:N0}"; } }
        public string totalSizeStr { get { return wCommon.byteSizeToString(totalSize); } }
    }
}
