using System.Net.WebSockets;
using norveRio;

namespace ManagerServer;

/// <summary>
/// A plain stand-in for the hub at /Wmsc. The real hub passes the program's requests to the
/// stores' servers and clients and their replies back; it commands other machines and is not
/// rebuilt. This one accepts the program's WebSocket (checking __auth), answers a status request
/// from the stand-in's own stores (their servers and clients, none of them online) and drops every
/// other frame, since it has no machine to pass it to. Frames are as in the program's Wmsc.cs.
/// </summary>
public static class Hub
{
    static readonly byte[] sign = { 0x57, 0x4D };
    const byte version = 1;
    const byte statusRequest = 22, statusResponse = 23;

    public static async Task run(HttpContext http, Data data)
    {
        string? auth = http.Request.Headers["__auth"];
        if (!http.WebSockets.IsWebSocketRequest || data.status(auth, []) == null)
        {
            http.Response.StatusCode = data.status(auth, []) == null ? 401 : 400;
            return;
        }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, http.RequestAborted);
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
                    await socket.SendAsync(reply(stores, withClients), WebSocketMessageType.Binary, true, http.RequestAborted);
            }
        }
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
                packet.write(false); // streamCloud isOnline
                packet.write(false); // isRunningSunshine
            }
        }
        return packet.getSpan();
    }
}
