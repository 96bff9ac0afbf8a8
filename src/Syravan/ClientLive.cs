using System.Collections.Concurrent;
using System.ComponentModel;
using GalleZo;
using norveRio;

namespace Syravan;

/// <summary>
/// What a client machine reports. There is one object per machine, kept in a cache keyed by
/// WmscId and shared by every Client object of that machine; the channel creates and fills it.
/// </summary>
public class ClientLive : INotifyPropertyChanged
{
    /// <summary>
    /// Keys are "storeId_clientId", compared ignoring case like the store ids.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ClientLive> map = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first call for a machine creates its entry.
    /// </summary>
    public static ClientLive get(WmscId id)
    {
        return map.GetOrAdd(id.ToString(), _ => new ClientLive());
    }

    /// <summary>
    /// null while the machine has not reported.
    /// </summary>
    public static ClientLive? find(WmscId id)
    {
        return map.TryGetValue(id.ToString(), out var live) ? live : null;
    }

    public static void removeByStoreId(string storeId)
    {
        foreach (var key in map.Keys)
        {
            if (key.StartsWith(storeId + "_", StringComparison.OrdinalIgnoreCase))
                map.TryRemove(key, out _);
        }
    }

    public bool isOnline { get; set; }
    /// <summary>
    /// wCommon.getTimerMsLong() of the last status that named this machine.
    /// </summary>
    public long timer;
    /// <summary>
    /// The "OS / version / elapsed" text as the channel builds it.
    /// </summary>
    public string? versionStr { get; set; }
    public string? baseboard { get; set; }
    public ClientLiveGpu[]? gpus { get; set; }
    public ClientLiveNic[]? nics { get; set; }
    /// <summary>
    /// 0 when the service is not available.
    /// </summary>
    public int rdpPort { get; set; }
    public int vncPort { get; set; }
    public string? vncPassword { get; set; }
    public string? rustdeskId { get; set; }
    public string? rustdeskPassword { get; set; }
    public ClientLiveRecovery recovery { get; set; } = new();
    public ClientLiveStreamCloud streamCloud { get; set; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public void changed(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// A machine no status has named for 5 s counts as offline (only the low 32 bits of the timers
    /// are compared, as for ServerLive).
    /// </summary>
    public void changedAll(long timer)
    {
        if (isOnline && unchecked((int)timer - (int)this.timer) > 5000)
            isOnline = false;
        changed(null);
    }
}

public class ClientLiveGpu
{
    /// <summary>
    /// PnP instance id, e.g. "PCI\VEN_10DE&amp;DEV_...".
    /// </summary>
    public string? instanceId { get; set; }
    public string? name { get; set; }
}

public class ClientLiveNic
{
    public string? hardwareId { get; set; }
    public string? name { get; set; }
}

public class ClientLiveRecovery
{
    /// <summary>
    /// RAM writeback in use now; 0 when none.
    /// </summary>
    public uint writebackRamSize { get; set; }
    /// <summary>
    /// In bytes, as the client reports its disks.
    /// </summary>
    public long diskBytes { get; set; }
    public string diskBytesStr => wCommon.byteSizeToString(diskBytes);
    /// <summary>
    /// Name of the server the client is booted from now; empty when none.
    /// </summary>
    public string? currentServerName { get; set; }
}

/// <summary>
/// What the stream-cloud side reports about a client; it can be online while the agent is not.
/// </summary>
public class ClientLiveStreamCloud
{
    public bool isOnline { get; set; }
    public bool isRunningSunshine { get; set; }
}
