using System.Collections.Concurrent;
using System.Net.WebSockets;
using norveRio;

namespace ManagerServer;

/// <summary>
/// A plain stand-in for the hub at /Wmsc. The real hub passes the program's requests to the
/// stores' servers and clients and their replies back; it commands other machines and is not
/// rebuilt. This one accepts the program's WebSocket (checking __auth), answers a status request
/// from the stand-in's own stores (their servers and clients, none of them online), tells every open
/// channel when a store changed, and drops every other frame, since it has no machine to pass it
/// to. Frames are as in the program's Wmsc.cs.
/// </summary>
public sealed class Hub
{
    static readonly byte[] sign = { 0x57, 0x4D };
    const byte version = 1;
    const byte statusRequest = 22, statusResponse = 23, storeIsChanged = 24;

    readonly Data data;

    /// <summary>
    /// The open channels, each with the lock that keeps its sends one at a time.
    /// </summary>
    readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> channels = new();

    public Hub(Data data)
    {
        this.data = data;
        data.storeChanged += storeId => _ = sendStoreIsChanged(storeId);
    }

    public async Task run(HttpContext http)
    {
        string? auth = http.Request.Headers["__auth"];
        if (!http.WebSockets.IsWebSocketRequest || data.status(auth, []) == null)
        {
            http.Response.StatusCode = data.status(auth, []) == null ? 401 : 400;
            return;
        }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        channels[socket] = new SemaphoreSlim(1);
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(buffer, http.RequestAborted);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
                break; // the program's channel dropped: the session ends quietly
            }
            if (result.MessageType == WebSocketMessageType.Close || message.Length > 1 << 20)
                break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            var bytes = message.ToArray();
            message.SetLength(0);
            if (wPacket2.createFromBytes(out var packet, sign, bytes, 0, bytes.Length, 1 << 20) && packet?.id == statusRequest &&
                packet.readString(out _) && packet.readString(out _) && packet.read(out bool withClients) && packet.readVSize(out uint count))
            {
                List<string> storeIds = new();
                for (uint i = 0; i < count && packet.readString(out string storeId); i++)
                    storeIds.Add(storeId);
                if (data.status(auth, storeIds) is { } stores)
                    await send(socket, reply(stores, withClients));
            }
        }
        channels.TryRemove(socket, out _);
    }

    async Task send(WebSocket socket, ArraySegment<byte> frame)
    {
        if (!channels.TryGetValue(socket, out var gate))
            return;
        await gate.WaitAsync();
        try
        {
            await socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
            // the channel dropped; its receive loop ends the session
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// StoreIsChanged from (storeId, "") to every open channel.
    /// </summary>
    async Task sendStoreIsChanged(string storeId)
    {
        var packet = new wPacket2(sign, version, storeIsChanged);
        packet.writeString(storeId);
        packet.writeString("");
        foreach (var socket in channels.Keys)
            await send(socket, packet.getSpan());
    }

    static ArraySegment<byte> reply(List<(string storeId, string[] serverIds, string[] clientIds)> stores, bool withClients)
    {
        var packet = new wPacket2(sign, version, statusResponse);
        packet.writeString("");
        packet.writeString("");
        packet.writeVSize(stores.Count);
        foreach (var (storeId, serverIds, clientIds) in stores)
        {
            packet.writeString(storeId);
            packet.writeVSize(serverIds.Length);
            foreach (var serverId in serverIds)
            {
                packet.writeString(serverId);
                packet.write(false); // isOnline
                packet.write(false); // hasPatch
                packet.write(false); // hasRecovery
                packet.write(false); // hasNat
            }
            packet.writeVSize(withClients ? clientIds.Length : 0);
            foreach (var clientId in withClients ? clientIds : [])
            {
                packet.writeString(clientId);
                packet.write(false); // isOnline
                packet.writeString(""); // versionStr
                packet.writeString(""); // baseboard
                packet.writeVSize(0); // gpus
                packet.writeVSize(0); // nics
                packet.write(0); // rdpPort
                packet.write(0); // vncPort
                packet.writeString(""); // vncPassword
                packet.writeString(""); // rustdeskId
                packet.writeString(""); // rustdeskPassword
                packet.write(0u); // writebackRamSize
                packet.write(0L); // diskBytes
                packet.writeString(""); // currentServerName
                packet.write(false); // streamCloud isOnline
                packet.write(false); // isRunningSunshine
            }
        }
        return packet.getSpan();
    }
}
