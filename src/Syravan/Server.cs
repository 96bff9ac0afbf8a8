using System.ComponentModel;
using System.Text.Json.Serialization;
using GalleZo;

namespace Syravan;

/// <summary>
/// A server of a store. One machine can have several Server objects (the server list, each open
/// store window); they share one ServerLive.
/// </summary>
public class Server : INotifyPropertyChanged
{
    public string _id { get; set; }
    /// <summary>
    /// The owning store; refresh links the server list to the store list through it.
    /// </summary>
    public string? _storeId { get; set; }
    public string? name { get; set; }
    /// <summary>
    /// 0 to 999; a disk is served by the servers whose groupId is its serverGroupId.
    /// </summary>
    public int groupId { get; set; }
    /// <summary>
    /// IPv4 addresses held as uint in a long, like every address here; 0.0.0.0 means all.
    /// </summary>
    public SortedSet<long>? bindIpSet { get; set; }
    public int weight { get; set; }
    /// <summary>
    /// null counts as disabled, the same as true.
    /// </summary>
    public bool? isDisabled { get; set; }
    public SortedSet<FeatureType>? featureTypeSet { get; set; }
    /// <summary>
    /// The server's address as its clients see it.
    /// </summary>
    public long externalIp { get; set; }

    /// <summary>
    /// Set by Store.validate or refresh; wmscId and live need it.
    /// </summary>
    public Store? store;
    private WmscId? _wmscId;

    [JsonIgnore]
    public bool isSelected { get; set; }

    /// <summary>
    /// Kept until the store id or the server id changes.
    /// </summary>
    [JsonIgnore]
    public WmscId wmscId => _wmscId is { } i && i.storeId == store?._id && i.machineId == _id ? i : (_wmscId = new WmscId(this));

    [JsonIgnore]
    public ServerLive live => ServerLive.get(wmscId);

    #region 속성

    [JsonIgnore]
    public string? storeName => store?.name;
    [JsonIgnore]
    public string bindIpSetStr => norveRio.wCommon.arrayConcatenate(bindIpSet, ", ", i => norveRio.wCommon.ipUIntToString((uint)i));
    [JsonIgnore]
    public string featureTypeSetStr => norveRio.wCommon.arrayConcatenate(featureTypeSet, ", ");

    #endregion

    /// <summary>
    /// Lists without columns show a server by its name.
    /// </summary>
    public override string ToString() => name ?? "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public void changed(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// May run on the ControllerThread; a server with no store has no live part yet.
    /// </summary>
    public void changedAll(long timer)
    {
        changed(null);
        if (store != null)
            live.changedAll(timer);
    }

    #region 캐시

    /// <summary>
    /// The server list. setMap swaps the whole dictionary, because the ControllerThread reads it
    /// on another thread; it is never changed in place.
    /// </summary>
    private static volatile Dictionary<string, Server> map = new();

    public static Dictionary<string, Server> getMap() => map;

    public static void setMap(Dictionary<string, Server> map)
    {
        Server.map = map;
    }

    /// <summary>
    /// Relinks every listed server to its store in the store list after either list was
    /// replaced; a server whose store is not listed keeps the link it has.
    /// </summary>
    public static void refresh()
    {
        foreach (var server in map.Values)
        {
            server.store = Store.getById(server._storeId?.ToUpperInvariant()) ?? server.store;
            server.changed(null);
        }
    }

    #endregion
}
