using System.ComponentModel;
using norveRio;

namespace Syravan;

/// <summary>
/// A store as the web server sends it: the list form (/Manager/StoreGetList) carries the scalar
/// fields and the counts, the full form (/Manager/StoreGet) also the servers, clients and settings.
/// </summary>
public class Store : INotifyPropertyChanged
{
    public string _id { get; set; }
    public string? _managerId { get; set; }
    public string? name { get; set; }
    public string? memo { get; set; }
    public DateTime registerDate { get; set; }
    public DateTime? deletedDate { get; set; }
    public LicenseType licenseType { get; set; }
    public int licenseCount { get; set; }
    public SortedSet<FeatureType>? featureTypeSet { get; set; }
    public int serverCount { get; set; }
    public int clientCount { get; set; }

    public List<Server> servers { get; set; }
    public List<Client> clients { get; set; }
    public StoreRecovery? recovery { get; set; }
    public StorePatch? patch { get; set; }
    public StoreStreamCloud? streamCloud { get; set; }

    #region 속성

    public bool isDeleted => deletedDate != null;
    public string? nameLower => name?.ToLowerInvariant();
    public string registerDateStr => wCommon.dateTimeToString(registerDate);
    public string deletedDateStr => deletedDate is { } date ? wCommon.dateTimeToString(date) : "";

    /// <summary>
    /// Korean labels, because search keywords are lower-cased before they are matched.
    /// </summary>
    public string licenseTypeStr => licenseType switch
    {
        LicenseType.Monthly => "월 라이센스",
        LicenseType.Long => "장기 라이센스",
        LicenseType.Temp => "임시 라이센스",
        LicenseType.Stopped => "중지",
        _ => licenseType.ToString(),
    };

    /// <summary>
    /// Read from the manager cache on every read, so Store.refresh only has to raise changed.
    /// </summary>
    public string? managerName => Manager.getById(_managerId?.ToLowerInvariant())?.name;
    public string? managerNameLower => managerName?.ToLowerInvariant();

    /// <summary>
    /// The owner's superiors, nearest first, lower-cased and joined with spaces, so searching for
    /// a superior account finds every store below it; a loop in the boss chain ends the walk.
    /// </summary>
    public string? bossNamesLower
    {
        get
        {
            var names = new List<string?>();
            var seen = new HashSet<Manager>();
            for (var i = Manager.getById(Manager.getById(_managerId?.ToLowerInvariant())?._bossId); i != null && seen.Add(i); i = Manager.getById(i._bossId))
                names.Add(i.name);
            return names.Count > 0 ? string.Join(" ", names).ToLowerInvariant() : null;
        }
    }

    #endregion

    /// <summary>
    /// Run right after a full store is deserialized: fills missing lists, links servers, clients
    /// and disk settings back to this store, and links the disk tree, whose order it replaces with
    /// tree order (roots first, siblings by Disk.CompareTo).
    /// </summary>
    public void validate()
    {
        servers ??= new();
        clients ??= new();

        foreach (var server in servers)
            server.store = this;

        if (recovery?.disks != null)
            recovery.disks = wParentChildrenStatic.calc(recovery.disks, true);

        foreach (var client in clients)
        {
            client.store = this;

            if (client.recovery?.diskSettings == null)
                continue;

            foreach (var diskSetting in client.recovery.diskSettings)
            {
                diskSetting.store = this;
                diskSetting.disk = recovery?.disks?.Find(i => i.key == diskSetting.diskKey);
            }
        }
    }

    /// <summary>
    /// A random non-zero 32-bit key that no disk of this store uses yet (0 means "no parent").
    /// Keys handed out by earlier calls are not remembered, so callers adding several disks check
    /// them against each other.
    /// </summary>
    public long getNewDiskKey(Random random)
    {
        while (true)
        {
            long key = random.NextInt64(1, 1L << 32);
            if (recovery?.disks?.Exists(i => i.key == key) != true)
                return key;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void changed(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Only this store: StoreWindow refreshes its clients and servers itself.
    /// </summary>
    public void changedAll(long timer)
    {
        changed(null);
    }

    #region 캐시

    /// <summary>
    /// The store list, keyed by upper-case id. setMap swaps the whole dictionary, because the
    /// ControllerThread reads it on another thread; it is never changed in place.
    /// </summary>
    private static volatile Dictionary<string, Store> map = new();

    public static Dictionary<string, Store> getMap() => map;

    public static void setMap(Dictionary<string, Store> map)
    {
        Store.map = map;
    }

    public static Store? getById(string? id)
    {
        return id != null && map.TryGetValue(id, out var store) ? store : null;
    }

    /// <summary>
    /// Called after the store or manager list is replaced, so every row re-reads its manager
    /// names.
    /// </summary>
    public static void refresh()
    {
        foreach (var store in map.Values)
            store.changed(null);
    }

    #endregion
}

/// <summary>
/// Store-wide image-recovery settings and the disks the store's servers serve.
/// </summary>
public class StoreRecovery
{
    /// <summary>
    /// null means the server program folder; otherwise it ends with '\'.
    /// </summary>
    public string? writebackPath { get; set; }
    /// <summary>
    /// In bytes; the settings screen shows and edits it in GB.
    /// </summary>
    public ulong writebackResetSize { get; set; }
    public int writebackResetTimer { get; set; }
    public string? personalPath { get; set; }
    public bool isDhcpDisabled { get; set; }
    public int dhcpDiscoverResponseCount { get; set; }
    public bool isPxeInputDisabled { get; set; }
    public bool useDiskSingleThread { get; set; }
    public bool useVideoReg { get; set; }
    public int permanentWritebackPath { get; set; }
    public int maxSsdVhdTransfer { get; set; }
    public int mtu { get; set; }
    public int linkSpeedAutoReboot { get; set; }
    /// <summary>
    /// Minutes after midnight (450 is 07:30); null means no automatic restart.
    /// </summary>
    public int? autoRestartTime { get; set; }
    public bool customBootLogo { get; set; }
    public List<Disk>? disks { get; set; }
}

public class StorePatch
{
    /// <summary>
    /// 'A' to 'Z'; '\0' when none is set.
    /// </summary>
    public char downloadDrive { get; set; }
    /// <summary>
    /// MB/s, and IO/s for fileIoSpeedLimit; 0 means no limit.
    /// </summary>
    public int downloadSpeedLimit { get; set; }
    public int fileRwSpeedLimit { get; set; }
    public int fileIoSpeedLimit { get; set; }
}

public class StoreStreamCloud
{
    public bool allowConnections { get; set; }
    public List<WireGuardConfig>? wireGuardConfigs { get; set; }
}

/// <summary>
/// One WireGuard tunnel: the [Interface] and [Peer] values of a wg.conf.
/// </summary>
public class WireGuardConfig
{
    public string? _id { get; set; }
    public string? name { get; set; }
    public string? address { get; set; }
    public string? privateKey { get; set; }
    public string? publicKey { get; set; }
    public string? allowedIps { get; set; }
    public string? endpoint { get; set; }
    public int? persistentKeepalive { get; set; }
}
