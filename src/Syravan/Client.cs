using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json.Serialization;
using System.Windows;
using GalleZo;
using norveRio;

namespace Syravan;

/// <summary>
/// A client PC of a store. Only the stored settings go to JSON: the client is sent back to the
/// server whole, so the store link is a field and everything read from links or live data is
/// [JsonIgnore].
/// </summary>
public class Client : INotifyPropertyChanged, IComparable<Client>
{
    public string _id { get; set; }
    /// <summary>
    /// Seat number; 0 means none is assigned yet.
    /// </summary>
    public int number { get; set; }
    public string? name { get; set; }
    public string? groupName { get; set; }
    public string? comment { get; set; }
    /// <summary>
    /// "사용 안 함": the servers give this client no answer.
    /// </summary>
    public bool isDisabled { get; set; }
    public ClientRecovery? recovery { get; set; }
    public ClientPatch? patch { get; set; }
    public ClientStreamCloud? streamCloud { get; set; }

    /// <summary>
    /// Set by Store.validate; wmscId and the live parts need it.
    /// </summary>
    public Store? store;
    private WmscId? _wmscId;

    /// <summary>
    /// Kept until the store id or the client id changes.
    /// </summary>
    [JsonIgnore]
    public WmscId wmscId => _wmscId is { } i && i.storeId == store?._id && i.machineId == _id ? i : (_wmscId = new WmscId(this));

    /// <summary>
    /// null until the agent has reported, or while the client has no store.
    /// </summary>
    [JsonIgnore]
    public ClientLive? live0 => store != null ? ClientLive.find(wmscId) : null;
    // live and live0 both read the agent's live data.
    [JsonIgnore]
    public ClientLive? live => live0;
    [JsonIgnore]
    public ClientLiveStreamCloud? liveStreamCloud => live0?.streamCloud;

    #region 속성

    [JsonIgnore]
    public string? groupNameLower => groupName?.ToLowerInvariant();
    /// <summary>
    /// The name, or the seat number when the name is empty.
    /// </summary>
    [JsonIgnore]
    public string nameOrNumber => string.IsNullOrEmpty(name) ? number.ToString() : name;
    [JsonIgnore]
    public string nameOrNumberLower => nameOrNumber.ToLowerInvariant();

    /// <summary>
    /// File name of the first file disk in the client's disk settings; null when there is none.
    /// </summary>
    [JsonIgnore]
    public string? firstDiskFileName => Path.GetFileName(recovery?.diskSettings?.Find(i => i.disk?.type == DiskType.File)?.disk.filePath);

    /// <summary>
    /// RAM writeback size set for that first file disk; empty when there is none or it is 0.
    /// </summary>
    [JsonIgnore]
    public string firstDiskWritebackSizeStr => recovery?.diskSettings?.Find(i => i.disk?.type == DiskType.File) is { ramWritebackSize: > 0 } diskSetting ? wCommon.byteSizeToString((long)diskSetting.ramWritebackSize) : "";

    /// <summary>
    /// Names of the store's servers that are among the client's primary servers.
    /// </summary>
    [JsonIgnore]
    public List<string> primaryServerNames => store?.servers?.Where(i => recovery?._primaryServerIds?.Contains(i._id) == true).Select(i => i.name ?? "").ToList() ?? new();

    /// <summary>
    /// Sort key of the state, highest first: 2 when the agent is online, 1 when only the
    /// stream-cloud side is, 0 otherwise.
    /// </summary>
    [JsonIgnore]
    public int iconInt => live0?.isOnline == true ? 2 : liveStreamCloud?.isOnline == true ? 1 : 0;

    #endregion

    /// <summary>
    /// Starts Moonlight (Moonlight\Moonlight.exe next to the program) on this PC's desktop, served
    /// by its Sunshine at the client's address; a missing address or a failed start is shown in a
    /// message box.
    /// </summary>
    public void remoteMoonlight()
    {
        try
        {
            if (!(recovery?.addressIp > 0))
                throw new InvalidOperationException(L.i["MessageBoxMessage_MoonlightNoAddress"]);

            using var process = Process.Start(new ProcessStartInfo(Path.Combine(wCommon.baseDirectory, "Moonlight", "Moonlight.exe"))
            {
                ArgumentList = { "stream", wCommon.ipUIntToString((uint)recovery.addressIp), "Desktop" },
                UseShellExecute = false,
            });
        }
        catch (Exception e)
        {
            MessageBox.Show(string.Format(L.i["MessageBoxMessage_MoonlightFailed"], e.Message), $"{store?.name} - {nameOrNumber}", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Orders by seat number, then by address and MAC, which tell collected clients (all numbered
    /// 0) apart.
    /// </summary>
    public int CompareTo(Client? other)
    {
        if (other == null)
            return 1;

        var result = number.CompareTo(other.number);
        if (result != 0)
            return result;

        result = (recovery?.addressIp ?? 0).CompareTo(other.recovery?.addressIp ?? 0);
        if (result != 0)
            return result;

        return string.CompareOrdinal(recovery?.mac, other.recovery?.mac);
    }

    /// <summary>
    /// The request of ClientWindow.httpRequest: the clients whole, with the store id, to
    /// /Manager/ClientAdd (a client without an _id gets a new one there) or to
    /// /Manager/ClientUpdate (each client replaces the one with its _id).
    /// </summary>
    public static Task<wHttpClientContext> httpRequest(string storeId, List<Client> clients, bool isAdd, wDomainSet domainSet, IReadOnlySet<HttpStatusCode> successStatus, string auth)
    {
        var context = new wHttpClientContext
        {
            requestContent = wJson.serialize(new { _storeId = storeId, clients }),
            requestContentType = "application/json",
            requestTimeout = 10000,
        };
        context.addRequestHeader("__auth", auth);
        return wHttpClient.request("https", domainSet, isAdd ? "/Manager/ClientAdd" : "/Manager/ClientUpdate", successStatus, context);
    }

    /// <summary>
    /// The delete request of the client list, in the form of httpRequest: the store id and the ids
    /// of the clients to remove, to /Manager/ClientDelete.
    /// </summary>
    public static Task<wHttpClientContext> httpDeleteRequest(string storeId, List<string> clientIds, wDomainSet domainSet, IReadOnlySet<HttpStatusCode> successStatus, string auth)
    {
        var context = new wHttpClientContext
        {
            requestContent = wJson.serialize(new { _storeId = storeId, clientIds }),
            requestContentType = "application/json",
            requestTimeout = 10000,
        };
        context.addRequestHeader("__auth", auth);
        return wHttpClient.request("https", domainSet, "/Manager/ClientDelete", successStatus, context);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void changed(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void changedAll(long timer)
    {
        changed(null);
        live0?.changedAll(timer);
    }
}

/// <summary>
/// Stream-cloud settings of a client; null is shown like true.
/// </summary>
public class ClientStreamCloud
{
    public bool? runSunshine { get; set; }
    public bool? runMoonlight { get; set; }
}
