using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media.Imaging;
using GalleZo._Client;
using GalleZo._Patch;
using GalleZo._Store;
using norveRio;
using Syravan;

namespace GalleZo;

/*
 * Wmsc: the program's channel to the stores' servers and clients, through the hub.
 *
 * Transport: one WebSocket to wss://{App.domainSet.lastDomain}/Wmsc, opened with the headers
 * __auth (App.auth) and role ("_MANAGER"), reconnected in the background (next domain, 1 s to 10 s
 * apart). Every binary message is one wPacket2 frame: sign "WM" (0x57 0x4D), version 1, id (a
 * WmscPacketId), uint32 LE total length.
 *
 * Encoding: integers little-endian; bool 1 byte; char a ushort (UTF-16 unit); double the long of
 * its IEEE bits; DateTime a long of UTC ticks; string and bytes a vsize then the UTF-8 bytes;
 * list<T> a vsize count then the items.
 *
 * Every body starts with a WmscId, string storeId (store _id) and string machineId (server or client _id):
 * the target of a request, the sender of a reply. ("", "") is the hub; (storeId, "") is the
 * store's recovery servers, which the hub reaches.
 *
 * Module frames (id Module): WmscId, byte module (WmscModule), byte inner id (the module's own
 * packet id enum), then the inner body.
 *
 * Bodies after the WmscId:
 *   StatusRequest         bool withClients, list<string storeId>
 *   StatusResponse        list<store>: string storeId,
 *                           list<server>: string serverId, bool isOnline,
 *                             bool hasPatch [ushort appDataId, int currentGraph, string currentMessage,
 *                               list<ushort appDataId>, string message],
 *                             bool hasRecovery [list<long usedSize>],
 *                             bool hasNat [list<mapping>: bool running, string privateAlias,
 *                               string publicAlias, uint publicIpv4, uint activeTcp, uint activeUdp,
 *                               ulong privateRxBps, ulong privateTxBps, ulong publicRxBps, ulong publicTxBps],
 *                           list<client> (empty unless withClients): string clientId, bool isOnline,
 *                             string versionStr, string baseboard, list<gpu>: string instanceId, string name,
 *                             list<nic>: string hardwareId, string name, int rdpPort, int vncPort,
 *                             string vncPassword, string rustdeskId, string rustdeskPassword,
 *                             uint writebackRamSize, long diskBytes, string currentServerName,
 *                             bool streamCloudIsOnline, bool isRunningSunshine
 *   DriveListRequest      string windowName
 *   DriveListResponse     string windowName, list<drive>: char drive, string label, long totalSize, long freeSize
 *   DriveFormatRequest    char drive
 *   DiskListRequest       string windowName
 *   DiskListResponse      string windowName, list<disk>: int index, string name, long size
 *   DiskCleanRequest      int index
 *   DirFileListRequest    string windowName, string directory, string pattern
 *   DirFileListResponse   string windowName, string directory, string pattern, bool isListed,
 *                           [if isListed] list<dirFile>: string name, uint fileAttributes, long size,
 *                           DateTime creationTimeUtc, DateTime lastWriteTimeUtc
 *   LogListRequest        -
 *   LogListResponse       list<logFile>: string name, long size
 *   LogContentRequest     string fileName
 *   LogContentResponse    string fileName, string content
 *   LogDeleteRequest      list<string fileName>
 *   CommandRunRequest     string command
 *   ProcessListRequest    -
 *   ProcessListResponse   list<process>: uint pid, string processName, uint sid, string userName,
 *                           double load, ulong workingSet, string title, string fileName
 *   TerminateProcessRequest list<uint pid>
 *   FileIconListRequest   list<string fileName>
 *   FileIconListResponse  list<icon>: string fileName, bytes icon (empty when there is none)
 *   UpdateRequest         -
 *   RestartRequest        -
 *   MonitorControlRequest -   (turns the monitors off)
 *   LockScreenRequest     -
 *   ResetMaxTemperatures  -
 *   WakeOnLanRequest      to (storeId, ""): list<bytes mac> (6 bytes each, the PCs to wake)
 *   StoreIsChanged        from (storeId, ""): -   (the store changed on the web server)
 *   Module RecoveryServer, to (storeId, ""):
 *     RebootRequest       list<string clientId>, byte type
 *     PowerOffRequest     list<string clientId>, byte type
 *     CollectClientsRequest -
 *     CollectClientsResponse list<client>: string mac, long addressIp, long gatewayIp, string comment
 *     NicDriversRequest   -
 *     NicDriversResponse  list<nicDriver>: string directoryName, string manufacturer, string provider,
 *                           int driverVerYear, int driverVerMonth, int driverVerDay, list<int> driverVerNumbers
 *     VhdCreateChild      long parentDiskKey, string fileName, DateTime utcNow
 *     VhdMerge            long diskKey, long parentDiskKey
 *     VhdReset            long diskKey, DateTime utcNow
 *     VhdCompact          list<long diskKey>
 *   Module PatchServer:
 *     AppDatasRequest     -
 *     AppDatasResponse    list<appData>: ushort id, bool isModified, byte state, long patchSize,
 *                           long recvSpeed, string currentMessage, int currentGraph,
 *                           list<string destination, string sourcePath>
 *     AppDataRefresh1, AppDataRefresh2, AppDataDownload
 *                         list<ushort appDataId>, list<string destination, string source, bool isDirectory>
 *     AppDataStop, AppDataStartNow, AppDataUndo, AppDataDelete   list<ushort appDataId>
 *     ForePatchMigrationRequest   -
 *     DriveCleanupScanRequest     uint requestId, char drive
 *     DriveCleanupScanProgress    uint requestId, ulong scanId, ulong directoryCount, ulong fileCount,
 *                                   ulong totalSize, string currentPath
 *     DriveCleanupScanResponse    uint requestId, ulong scanId, uint errorCode, bool canceled, bool isLast,
 *                                   list<node>: uint id, uint parentId, string name, ulong size,
 *                                   ulong fileCount, ulong directoryCount, uint attributes,
 *                                   byte protection, list<ushort appDataId>
 *     DriveCleanupDeleteRequest   uint requestId, ulong scanId, list<uint nodeId>
 *     DriveCleanupDeleteProgress  uint requestId, ulong scanId, uint index, uint count, string currentPath
 *     DriveCleanupDeleteResponse  uint requestId, ulong scanId, uint errorCode, bool canceled,
 *                                   uint succeededCount, uint failedCount,
 *                                   list<failure>: uint nodeId, uint errorCode, string path
 *     DriveCleanupStopRequest     uint requestId
 */

/// <summary>
/// The module byte of a Module frame: which id space its inner id belongs to.
/// </summary>
public enum WmscModule : byte
{
    RecoveryServer,
    RecoveryClient,
    PatchServer,
    PatchClient,
    StreamCloudServer,
    StreamCloudClient,
}

public static class Wmsc
{
    public static readonly byte[] sign = { 0x57, 0x4D };
    public const byte version = 1;
    public const uint maxPacketSize = 64 << 20;

    /// <summary>
    /// Frames waiting for the connection; while it is down the oldest are dropped past 256.
    /// </summary>
    internal static readonly Channel<byte[]> outbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
    static int isInitialized;

    /// <summary>
    /// Starts the background connection once, after login.
    /// </summary>
    public static void initialize(string role)
    {
        if (Interlocked.Exchange(ref isInitialized, 1) == 1)
            return;
        var domainSet = App.domainSet;
        Task.Run(() => connect(domainSet, role));
    }

    static async Task connect(wDomainSet domainSet, string role)
    {
        int delay = 1000;
        while (true)
        {
            foreach (var domain in domainSet.ordered().ToList())
            {
                using var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("__auth", App.auth);
                socket.Options.SetRequestHeader("role", role);
                try
                {
                    using var timeout = new CancellationTokenSource(10000);
                    await socket.ConnectAsync(new Uri($"wss://{domain}/Wmsc"), timeout.Token);
                }
                catch (Exception)
                {
                    continue;
                }
                delay = 1000;
                await session(socket);
            }
            await Task.Delay(delay);
            delay = Math.Min(delay * 2, 10000);
        }
    }

    /// <summary>
    /// Sends the outbox and receives until the connection drops.
    /// </summary>
    static async Task session(ClientWebSocket socket)
    {
        using var stop = new CancellationTokenSource();
        var sending = Task.Run(async () =>
        {
            await foreach (var frame in outbox.Reader.ReadAllAsync(stop.Token))
                await socket.SendAsync(frame, WebSocketMessageType.Binary, true, stop.Token);
        });
        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open && !sending.IsCompleted)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close || message.Length + result.Count > maxPacketSize)
                    break;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    receive(message.ToArray());
                    message.SetLength(0);
                }
            }
        }
        catch (Exception)
        {
        }
        stop.Cancel();
        try
        {
            await sending;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Decodes one frame off the UI thread and hands it on: live data into the live caches, window
    /// replies to their window on the UI thread. Bad frames are dropped.
    /// </summary>
    internal static void receive(byte[] bytes)
    {
        try
        {
            if (open(bytes) is not var (id, sender, body))
                return;
            switch (id)
            {
                case WmscPacketId.StatusResponse:
                    applyStatus(body, wCommon.getTimerMsLong());
                    break;
                case WmscPacketId.StoreIsChanged:
                    toWindow<StoreWindow>($"StoreWindow {sender.storeId}", w => w.refresh());
                    break;
                case WmscPacketId.DriveListResponse:
                    if (readDriveList(body) is var (driveWindowName, drives))
                        post(() =>
                        {
                            switch (WindowMap.get(driveWindowName))
                            {
                                case DiskVolumeListWindow window: window.setDrives(drives); break;
                                case DiskLogicalWindow window: window.setDrives(drives); break;
                                case RemoteFileSelectWindow window: window.setDrives(drives); break;
                                case DriveCleanupWindow window: window.setDrives(sender, drives); break;
                            }
                        });
                    break;
                case WmscPacketId.DiskListResponse:
                    if (readDiskList(body) is var (diskWindowName, disks))
                        post(() =>
                        {
                            switch (WindowMap.get(diskWindowName))
                            {
                                case DiskVolumeListWindow window: window.setDisks(disks); break;
                                case DiskPhysicalWindow window: window.setDisks(disks); break;
                            }
                        });
                    break;
                case WmscPacketId.DirFileListResponse:
                    if (readDirFileList(body) is var (dirWindowName, directory, pattern, dirFiles))
                        toWindow<RemoteFileSelectWindow>(dirWindowName, w => w.setDirFiles(directory, pattern, dirFiles));
                    break;
                case WmscPacketId.LogListResponse:
                    if (readLogList(body) is { } logFileInfos)
                        toWindow<LogWindow>($"LogWindow {sender}", w => w.setLogListBox(logFileInfos));
                    break;
                case WmscPacketId.LogContentResponse:
                    if (readLogContent(body) is var (logFileName, content))
                        toWindow<LogWindow>($"LogWindow {sender}", w => w.setLogTextBox(logFileName, content));
                    break;
                case WmscPacketId.ProcessListResponse:
                    if (readProcessList(body) is { } processLives)
                        toWindow<ProcessListWindow>($"ProcessListWindow {sender}", w => w.setProcessListView(processLives));
                    break;
                case WmscPacketId.FileIconListResponse:
                    if (readFileIconList(body) is { } icons)
                        toWindow<ProcessListWindow>($"ProcessListWindow {sender}", w =>
                        {
                            SortedDictionary<string, Tuple<byte[]?, BitmapImage?>> iconMap = new(StringComparer.OrdinalIgnoreCase);
                            foreach (var (fileName, icon) in icons)
                                iconMap[fileName] = Tuple.Create(icon, IconSet.load(icon));
                            w.setIcons(iconMap);
                        });
                    break;
                case WmscPacketId.Module:
                    switch (openModule(body))
                    {
                        case (WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.CollectClientsResponse):
                            if (readCollectClients(body) is { } clients)
                                toWindow<CollectClientsWindow>($"CollectClientsWindow {sender.storeId}", w => w.addClients(clients));
                            break;
                        case (WmscModule.PatchServer, (byte)WmscPatchServerPacketId.AppDatasResponse):
                            if (readAppDatas(body) is { } appDatas)
                            {
                                var patchWindows = ServerLive.get(sender).patchWindows;
                                List<PatchWindow> windows;
                                lock (patchWindows)
                                    windows = patchWindows.ToList();
                                post(() =>
                                {
                                    foreach (var window in windows)
                                        window.setAppDatas(sender.machineId, appDatas);
                                });
                            }
                            break;
                        case (WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupScanProgress):
                            if (readDriveCleanupScanProgress(body) is { } scanProgress)
                                toWindow<DriveCleanupWindow>($"DriveCleanupWindow {sender}", w => w.setScanProgress(scanProgress.requestId, scanProgress.scanId, scanProgress.directoryCount, scanProgress.fileCount, scanProgress.totalSize, scanProgress.currentPath));
                            break;
                        case (WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupScanResponse):
                            if (readDriveCleanupScanResponse(body) is { } scanResponse)
                                toWindow<DriveCleanupWindow>($"DriveCleanupWindow {sender}", w => w.setScanResponse(scanResponse.requestId, scanResponse.scanId, scanResponse.errorCode, scanResponse.canceled, scanResponse.isLast, scanResponse.nodes));
                            break;
                        case (WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupDeleteProgress):
                            if (readDriveCleanupDeleteProgress(body) is { } deleteProgress)
                                toWindow<DriveCleanupWindow>($"DriveCleanupWindow {sender}", w => w.setDeleteProgress(deleteProgress.requestId, deleteProgress.scanId, deleteProgress.index, deleteProgress.count, deleteProgress.currentPath));
                            break;
                        case (WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupDeleteResponse):
                            if (readDriveCleanupDeleteResponse(body) is { } deleteResponse)
                                toWindow<DriveCleanupWindow>($"DriveCleanupWindow {sender}", w => w.setDeleteResponse(deleteResponse.requestId, deleteResponse.scanId, deleteResponse.errorCode, deleteResponse.canceled, deleteResponse.succeededCount, deleteResponse.failedCount, deleteResponse.failures));
                            break;
                        case (WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.NicDriversResponse):
                            if (readNicDrivers(body) is { } nicDrivers)
                                toWindow<ClientWindow>($"ClientWindow {sender.storeId}", w => w.recoveryControl.setNicDrivers(nicDrivers));
                            break;
                    }
                    break;
            }
        }
        catch (Exception e)
        {
            System.Diagnostics.Debug.WriteLine(e);
        }
    }

    /// <summary>
    /// Runs a consumer on the UI thread.
    /// </summary>
    static void post(Action action)
    {
        Application.Current?.Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Hands a reply on the UI thread to the window registered under the name, when it is a T.
    /// T is not constrained to Window: that constraint would load WPF with Wmsc, which the tests
    /// cannot.
    /// </summary>
    static void toWindow<T>(string windowName, Action<T> action) where T : class
    {
        post(() =>
        {
            if (WindowMap.get(windowName) is T window)
                action(window);
        });
    }

    #region Frames

    /// <summary>
    /// One frame's id, its WmscId and its body positioned after the WmscId; null for a short,
    /// oversized or foreign frame.
    /// </summary>
    internal static (WmscPacketId id, WmscId wmscId, wMemoryStream body)? open(byte[] bytes)
    {
        if (!wPacket2.createFromBytes(out var packet, sign, bytes, 0, bytes.Length, maxPacketSize) || packet == null || packet.version != version)
            return null;
        if (!packet.readString(out string storeId) || !packet.readString(out string machineId))
            return null;
        return ((WmscPacketId)packet.id, new WmscId(storeId, machineId), packet);
    }

    /// <summary>
    /// The module and inner id at the start of a Module frame's body.
    /// </summary>
    internal static (WmscModule module, byte innerId)? openModule(wMemoryStream body)
    {
        return body.read(out byte module) && body.read(out byte innerId) ? ((WmscModule)module, innerId) : null;
    }

    /// <summary>
    /// Never throws; the frame waits in the outbox for the connection.
    /// </summary>
    static void send(WmscPacketId id, WmscId target, Action<wMemoryStream> write)
    {
        try
        {
            var packet = new wPacket2(sign, version, (byte)id);
            packet.writeString(target.storeId ?? "");
            packet.writeString(target.machineId ?? "");
            write(packet);
            outbox.Writer.TryWrite(packet.getSpan().ToArray());
        }
        catch (Exception e)
        {
            System.Diagnostics.Debug.WriteLine(e);
        }
    }

    static void sendModule(WmscModule module, byte innerId, WmscId target, Action<wMemoryStream> write)
    {
        send(WmscPacketId.Module, target, ms =>
        {
            ms.write((byte)module);
            ms.write(innerId);
            write(ms);
        });
    }

    static void writeList<T>(wMemoryStream ms, IEnumerable<T> items, Action<T> write)
    {
        var list = items.ToList();
        ms.writeVSize(list.Count);
        foreach (var i in list)
            write(i);
    }

    static void writeAppDataIds(wMemoryStream ms, IEnumerable<ushort> appDataIds) => writeList(ms, appDataIds, ms.write);

    /// <summary>
    /// Null when the count is larger than the bytes left or an item does not read.
    /// </summary>
    static T[]? readArray<T>(wMemoryStream ms, Func<wMemoryStream, T?> read)
    {
        if (!ms.readVSize(out uint count) || count > ms.available())
            return null;
        var items = new T[count];
        for (int i = 0; i < count; i++)
        {
            if (read(ms) is not { } item)
                return null;
            items[i] = item;
        }
        return items;
    }

    static ushort[]? readAppDataIds(wMemoryStream ms) => readArray<ushort?>(ms, i => i.read(out ushort id) ? id : null)?.Select(i => i!.Value).ToArray();

    #endregion

    #region Requests

    public static void sendStatusRequest(List<string> storeIds, bool withClients)
    {
        send(WmscPacketId.StatusRequest, new WmscId("", ""), ms =>
        {
            ms.write(withClients);
            writeList(ms, storeIds, ms.writeString);
        });
    }

    public static void sendDriveListRequest(WmscId wmscId, string windowName)
    {
        send(WmscPacketId.DriveListRequest, wmscId, ms => ms.writeString(windowName));
    }

    public static void sendDriveFormatRequest(WmscId wmscId, char drive)
    {
        send(WmscPacketId.DriveFormatRequest, wmscId, ms => ms.write((ushort)drive));
    }

    public static void sendDiskListRequest(WmscId wmscId, string windowName)
    {
        send(WmscPacketId.DiskListRequest, wmscId, ms => ms.writeString(windowName));
    }

    public static void sendDiskCleanRequest(WmscId wmscId, int index)
    {
        send(WmscPacketId.DiskCleanRequest, wmscId, ms => ms.write(index));
    }

    public static void sendDirFileListRequest(WmscId wmscId, string windowName, string directory, string pattern)
    {
        send(WmscPacketId.DirFileListRequest, wmscId, ms =>
        {
            ms.writeString(windowName);
            ms.writeString(directory);
            ms.writeString(pattern);
        });
    }

    public static void sendLogListRequest(WmscId wmscId)
    {
        send(WmscPacketId.LogListRequest, wmscId, ms => { });
    }

    public static void sendLogContentRequest(WmscId wmscId, string logFileName)
    {
        send(WmscPacketId.LogContentRequest, wmscId, ms => ms.writeString(logFileName));
    }

    public static void sendLogDeleteRequest(WmscId wmscId, List<string> logFileNames)
    {
        send(WmscPacketId.LogDeleteRequest, wmscId, ms => writeList(ms, logFileNames, ms.writeString));
    }

    public static void sendCommandRunRequest(WmscId wmscId, string command)
    {
        send(WmscPacketId.CommandRunRequest, wmscId, ms => ms.writeString(command));
    }

    public static void sendProcessListRequest(WmscId wmscId)
    {
        send(WmscPacketId.ProcessListRequest, wmscId, ms => { });
    }

    public static void sendTerminateProcessRequest(WmscId wmscId, List<uint> pids)
    {
        send(WmscPacketId.TerminateProcessRequest, wmscId, ms => writeList(ms, pids, ms.write));
    }

    public static void sendFileIconListRequest(WmscId wmscId, IEnumerable<string> fileNames)
    {
        send(WmscPacketId.FileIconListRequest, wmscId, ms => writeList(ms, fileNames, ms.writeString));
    }

    public static void sendUpdateRequest(WmscId wmscId)
    {
        send(WmscPacketId.UpdateRequest, wmscId, ms => { });
    }

    public static void sendRestartRequest(WmscId wmscId)
    {
        send(WmscPacketId.RestartRequest, wmscId, ms => { });
    }

    public static void sendMonitorControlRequest(WmscId wmscId)
    {
        send(WmscPacketId.MonitorControlRequest, wmscId, ms => { });
    }

    public static void sendLockScreenRequest(WmscId wmscId)
    {
        send(WmscPacketId.LockScreenRequest, wmscId, ms => { });
    }

    public static void sendResetMaxTemperatures(WmscId wmscId)
    {
        send(WmscPacketId.ResetMaxTemperatures, wmscId, ms => { });
    }

    /// <summary>
    /// The store's servers, which are on, send the magic packets on their network.
    /// </summary>
    public static void sendWakeOnLanRequest(string storeId, List<byte[]> macs)
    {
        send(WmscPacketId.WakeOnLanRequest, new WmscId(storeId, ""), ms => writeList(ms, macs, i => ms.writeBytes(i)));
    }

    /// <summary>
    /// type: 0 normal, 1 SSD, 2 forced, 3 temporary.
    /// </summary>
    public static void sendRecoveryServerRebootRequest(string storeId, List<string> clientIds, byte type)
    {
        sendModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.RebootRequest, new WmscId(storeId, ""), ms =>
        {
            writeList(ms, clientIds, ms.writeString);
            ms.write(type);
        });
    }

    /// <summary>
    /// type: 0 normal, 1 forced.
    /// </summary>
    public static void sendRecoveryServerPowerOffRequest(string storeId, List<string> clientIds, byte type)
    {
        sendModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.PowerOffRequest, new WmscId(storeId, ""), ms =>
        {
            writeList(ms, clientIds, ms.writeString);
            ms.write(type);
        });
    }

    public static void sendRecoveryServerCollectClientsRequest(string storeId)
    {
        sendModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.CollectClientsRequest, new WmscId(storeId, ""), ms => { });
    }

    public static void sendRecoveryServerNicDriversRequest(string storeId)
    {
        sendModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.NicDriversRequest, new WmscId(storeId, ""), ms => { });
    }

    public static void sendRecoveryServerVhdCreateChild(string storeId, long parentDiskKey, string fileName, DateTime utcNow)
    {
        sendModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.VhdCreateChild, new WmscId(storeId, ""), ms =>
        {
            ms.write(parentDiskKey);
            ms.writeString(fileName);
            ms.write(utcNow.ToUniversalTime().Ticks);
        });
    }

    /// <summary>
    /// Merges the child disk into its parent; the child file is gone afterwards.
    /// </summary>
    public static void sendRecoveryServerVhdMerge(string storeId, long diskKey, long parentDiskKey)
    {
        sendModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.VhdMerge, new WmscId(storeId, ""), ms =>
        {
            ms.write(diskKey);
            ms.write(parentDiskKey);
        });
    }

    /// <summary>
    /// Recreates the disk file, stamped with utcNow like a new child.
    /// </summary>
    public static void sendRecoveryServerVhdReset(string storeId, long diskKey, DateTime utcNow)
    {
        sendModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.VhdReset, new WmscId(storeId, ""), ms =>
        {
            ms.write(diskKey);
            ms.write(utcNow.ToUniversalTime().Ticks);
        });
    }

    public static void sendRecoveryServerVhdCompact(string storeId, List<long> diskKeys)
    {
        sendModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.VhdCompact, new WmscId(storeId, ""), ms => writeList(ms, diskKeys, ms.write));
    }

    public static void sendPatchAppDatasRequest(WmscId wmscId)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.AppDatasRequest, wmscId, ms => { });
    }

    public static void sendPatchAppDataRefresh1(WmscId wmscId, List<ushort> appDataIds, List<Tuple<DestinationKey, Source>> destinationToSources)
    {
        sendPatchAppDataWork(WmscPatchServerPacketId.AppDataRefresh1, wmscId, appDataIds, destinationToSources);
    }

    public static void sendPatchAppDataRefresh2(WmscId wmscId, List<ushort> appDataIds, List<Tuple<DestinationKey, Source>> destinationToSources)
    {
        sendPatchAppDataWork(WmscPatchServerPacketId.AppDataRefresh2, wmscId, appDataIds, destinationToSources);
    }

    public static void sendPatchAppDataDownload(WmscId wmscId, List<ushort> appDataIds, List<Tuple<DestinationKey, Source>> destinationToSources)
    {
        sendPatchAppDataWork(WmscPatchServerPacketId.AppDataDownload, wmscId, appDataIds, destinationToSources);
    }

    static void sendPatchAppDataWork(WmscPatchServerPacketId id, WmscId wmscId, List<ushort> appDataIds, List<Tuple<DestinationKey, Source>> destinationToSources)
    {
        sendModule(WmscModule.PatchServer, (byte)id, wmscId, ms =>
        {
            writeAppDataIds(ms, appDataIds);
            writeList(ms, destinationToSources, i =>
            {
                ms.writeString(i.Item1.path);
                ms.writeString(i.Item2.path);
                ms.write(i.Item2.isDirectory);
            });
        });
    }

    public static void sendPatchAppDataStop(WmscId wmscId, List<ushort> appDataIds)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.AppDataStop, wmscId, ms => writeAppDataIds(ms, appDataIds));
    }

    public static void sendPatchAppDataStartNow(WmscId wmscId, List<ushort> appDataIds)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.AppDataStartNow, wmscId, ms => writeAppDataIds(ms, appDataIds));
    }

    public static void sendPatchAppDataUndo(WmscId wmscId, List<ushort> appDataIds)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.AppDataUndo, wmscId, ms => writeAppDataIds(ms, appDataIds));
    }

    public static void sendPatchAppDataDelete(WmscId wmscId, List<ushort> appDataIds)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.AppDataDelete, wmscId, ms => writeAppDataIds(ms, appDataIds));
    }

    public static void sendPatchForePatchMigrationRequest(WmscId wmscId)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.ForePatchMigrationRequest, wmscId, ms => { });
    }

    public static void sendPatchDriveCleanupScanRequest(WmscId wmscId, uint requestId, char drive)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupScanRequest, wmscId, ms =>
        {
            ms.write(requestId);
            ms.write((ushort)drive);
        });
    }

    public static void sendPatchDriveCleanupDeleteRequest(WmscId wmscId, uint requestId, ulong scanId, List<uint> nodeIds)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupDeleteRequest, wmscId, ms =>
        {
            ms.write(requestId);
            ms.write(scanId);
            writeList(ms, nodeIds, ms.write);
        });
    }

    public static void sendPatchDriveCleanupStopRequest(WmscId wmscId, uint requestId)
    {
        sendModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupStopRequest, wmscId, ms => ms.write(requestId));
    }

    #endregion

    #region Replies

    /// <summary>
    /// Fills the live caches from a status reply and stamps each machine it names with the timer;
    /// nothing is applied unless the whole body reads.
    /// </summary>
    internal static bool applyStatus(wMemoryStream ms, long timer)
    {
        List<Action> apply = new();
        if (!ms.readVSize(out uint storeCount))
            return false;
        for (uint i = 0; i < storeCount; i++)
        {
            if (!ms.readString(out string storeId) || !ms.readVSize(out uint serverCount))
                return false;
            for (uint j = 0; j < serverCount; j++)
            {
                if (!ms.readString(out string serverId) || !ms.read(out bool isOnline) || !readServerParts(ms, out var patch, out var recovery, out var nat))
                    return false;
                var wmscId = new WmscId(storeId, serverId);
                apply.Add(() =>
                {
                    var live = ServerLive.get(wmscId);
                    live.patch = patch;
                    live.recovery = recovery;
                    live.nat = nat;
                    live.isOnline = isOnline;
                    live.timer = timer;
                });
            }
            if (!ms.readVSize(out uint clientCount))
                return false;
            for (uint j = 0; j < clientCount; j++)
            {
                if (!ms.readString(out string clientId) || !ms.read(out bool isOnline) || !ms.readString(out string versionStr) || !ms.readString(out string baseboard))
                    return false;
                var gpus = readArray(ms, k => k.readString(out string instanceId) && k.readString(out string name) ? new ClientLiveGpu { instanceId = instanceId, name = name } : null);
                var nics = readArray(ms, k => k.readString(out string hardwareId) && k.readString(out string name) ? new ClientLiveNic { hardwareId = hardwareId, name = name } : null);
                if (gpus == null || nics == null ||
                    !ms.read(out int rdpPort) || !ms.read(out int vncPort) || !ms.readString(out string vncPassword) ||
                    !ms.readString(out string rustdeskId) || !ms.readString(out string rustdeskPassword) ||
                    !ms.read(out uint writebackRamSize) || !ms.read(out long diskBytes) || !ms.readString(out string currentServerName) ||
                    !ms.read(out bool streamCloudIsOnline) || !ms.read(out bool isRunningSunshine))
                    return false;
                var wmscId = new WmscId(storeId, clientId);
                apply.Add(() =>
                {
                    var live = ClientLive.get(wmscId);
                    live.isOnline = isOnline;
                    live.versionStr = versionStr;
                    live.baseboard = baseboard;
                    live.gpus = gpus;
                    live.nics = nics;
                    live.rdpPort = rdpPort;
                    live.vncPort = vncPort;
                    live.vncPassword = vncPassword;
                    live.rustdeskId = rustdeskId;
                    live.rustdeskPassword = rustdeskPassword;
                    live.recovery.writebackRamSize = writebackRamSize;
                    live.recovery.diskBytes = diskBytes;
                    live.recovery.currentServerName = currentServerName;
                    live.streamCloud.isOnline = streamCloudIsOnline;
                    live.streamCloud.isRunningSunshine = isRunningSunshine;
                    live.timer = timer;
                });
            }
        }
        foreach (var i in apply)
            i();
        return true;
    }

    static bool readServerParts(wMemoryStream ms, out ServerLivePatch? patch, out ServerRecovery? recovery, out ServerLiveNat? nat)
    {
        patch = null;
        recovery = null;
        nat = null;
        if (!ms.read(out bool hasPatch))
            return false;
        if (hasPatch)
        {
            if (!ms.read(out ushort appDataId) || !ms.read(out int currentGraph) || !ms.readString(out string currentMessage) ||
                readAppDataIds(ms) is not { } appDataIds || !ms.readString(out string message))
                return false;
            patch = new ServerLivePatch { appDataIds = appDataIds, message = message };
            patch.appData.id = appDataId;
            patch.appData.currentGraph = currentGraph;
            patch.appData.currentMessage = currentMessage;
        }
        if (!ms.read(out bool hasRecovery))
            return false;
        if (hasRecovery)
        {
            if (readArray(ms, i => i.read(out long usedSize) ? new VolumeCache { usedSize = usedSize } : null) is not { } volumeCaches)
                return false;
            recovery = new ServerRecovery { volumeCaches = volumeCaches.ToList() };
        }
        if (!ms.read(out bool hasNat))
            return false;
        if (hasNat)
        {
            var mappings = readArray(ms, i =>
                i.read(out bool running) && i.readString(out string privateAlias) && i.readString(out string publicAlias) &&
                i.read(out uint publicIpv4) && i.read(out uint activeTcp) && i.read(out uint activeUdp) &&
                i.read(out ulong privateRxBps) && i.read(out ulong privateTxBps) && i.read(out ulong publicRxBps) && i.read(out ulong publicTxBps)
                    ? new ServerLiveNat.Mapping
                    {
                        running = running, privateAlias = privateAlias, publicAlias = publicAlias, publicIpv4 = publicIpv4,
                        activeTcp = activeTcp, activeUdp = activeUdp, privateRxBps = privateRxBps, privateTxBps = privateTxBps,
                        publicRxBps = publicRxBps, publicTxBps = publicTxBps,
                    }
                    : null);
            if (mappings == null)
                return false;
            nat = new ServerLiveNat { mappings = mappings };
        }
        return true;
    }

    internal static (string windowName, DriveLive[] drives)? readDriveList(wMemoryStream ms)
    {
        if (!ms.readString(out string windowName))
            return null;
        var drives = readArray(ms, i => i.read(out ushort drive) && i.readString(out string label) && i.read(out long totalSize) && i.read(out long freeSize)
            ? new DriveLive { drive = char.ToUpperInvariant((char)drive), label = label, totalSize = totalSize, freeSize = freeSize }
            : null);
        return drives != null ? (windowName, drives) : null;
    }

    internal static (string windowName, DiskLive[] disks)? readDiskList(wMemoryStream ms)
    {
        if (!ms.readString(out string windowName))
            return null;
        var disks = readArray(ms, i => i.read(out int index) && i.readString(out string name) && i.read(out long size) ? new DiskLive { index = index, name = name, size = size } : null);
        return disks != null ? (windowName, disks) : null;
    }

    /// <summary>
    /// dirFiles is null when the machine could not list the directory.
    /// </summary>
    internal static (string windowName, string directory, string pattern, DirFile[]? dirFiles)? readDirFileList(wMemoryStream ms)
    {
        if (!ms.readString(out string windowName) || !ms.readString(out string directory) || !ms.readString(out string pattern) || !ms.read(out bool isListed))
            return null;
        if (!isListed)
            return (windowName, directory, pattern, null);
        var dirFiles = readArray(ms, i =>
            i.readString(out string name) && i.read(out uint fileAttributes) && i.read(out long size) && i.read(out long creationTimeUtc) && i.read(out long lastWriteTimeUtc) &&
            creationTimeUtc is >= 0 and <= 3155378975999999999 && lastWriteTimeUtc is >= 0 and <= 3155378975999999999
                ? new DirFile
                {
                    name = name,
                    fileAttributes = (FileAttributes)fileAttributes,
                    size = size,
                    creationTimeUtc = new DateTime(creationTimeUtc, DateTimeKind.Utc),
                    lastWriteTimeUtc = new DateTime(lastWriteTimeUtc, DateTimeKind.Utc),
                }
                : null);
        return dirFiles != null ? (windowName, directory, pattern, dirFiles) : null;
    }

    internal static LogFileInfo[]? readLogList(wMemoryStream ms)
    {
        return readArray(ms, i => i.readString(out string name) && i.read(out long size) ? new LogFileInfo { name = name, size = size } : null);
    }

    internal static (string fileName, string content)? readLogContent(wMemoryStream ms)
    {
        return ms.readString(out string fileName) && ms.readString(out string content) ? (fileName, content) : null;
    }

    internal static ProcessLive[]? readProcessList(wMemoryStream ms)
    {
        return readArray(ms, i =>
            i.read(out uint pid) && i.readString(out string processName) && i.read(out uint sid) && i.readString(out string userName) &&
            i.read(out long load) && i.read(out ulong workingSet) && i.readString(out string title) && i.readString(out string fileName)
                ? new ProcessLive
                {
                    pid = pid, processName = processName, sid = sid, userName = userName, load = BitConverter.Int64BitsToDouble(load),
                    workingSet = workingSet, title = title, fileName = fileName,
                }
                : null);
    }

    /// <summary>
    /// The icon bytes by file name (any case); null bytes where the machine has no icon.
    /// </summary>
    internal static SortedDictionary<string, byte[]?>? readFileIconList(wMemoryStream ms)
    {
        var icons = readArray(ms, i => i.readString(out string fileName) && i.readBytes(out byte[] icon) ? Tuple.Create(fileName, icon) : null);
        if (icons == null)
            return null;
        SortedDictionary<string, byte[]?> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (fileName, icon) in icons)
            map[fileName] = icon.Length > 0 ? icon : null;
        return map;
    }

    /// <summary>
    /// The PCs a recovery server found on its network, as new clients that hold only these fields.
    /// </summary>
    internal static Client[]? readCollectClients(wMemoryStream ms)
    {
        return readArray(ms, i => i.readString(out string mac) && i.read(out long addressIp) && i.read(out long gatewayIp) && i.readString(out string comment)
            ? new Client { comment = comment, recovery = new ClientRecovery { mac = mac, addressIp = addressIp, gatewayIp = gatewayIp } }
            : null);
    }

    internal static List<NicDriver>? readNicDrivers(wMemoryStream ms)
    {
        return readArray(ms, i =>
            i.readString(out string directoryName) && i.readString(out string manufacturer) && i.readString(out string provider) &&
            i.read(out int driverVerYear) && i.read(out int driverVerMonth) && i.read(out int driverVerDay) &&
            readArray<int?>(i, j => j.read(out int number) ? number : null) is { } driverVerNumbers
                ? new NicDriver
                {
                    directoryName = directoryName, manufacturer = manufacturer, provider = provider, driverVerYear = driverVerYear,
                    driverVerMonth = driverVerMonth, driverVerDay = driverVerDay, driverVerNumbers = driverVerNumbers.Select(k => k!.Value).ToList(),
                }
                : null)?.ToList();
    }

    internal static List<AppData>? readAppDatas(wMemoryStream ms)
    {
        return readArray(ms, i =>
        {
            var appData = new AppData();
            if (!i.read(out appData.id) || !i.read(out appData.isModified) || !i.read(out byte state) || !i.read(out long patchSize) ||
                !i.read(out long recvSpeed) || !i.readString(out string currentMessage) || !i.read(out int currentGraph) ||
                readArray(i, j => j.readString(out string destination) && j.readString(out string sourcePath) ? Tuple.Create(destination, sourcePath) : null) is not { } paths)
                return null;
            appData.state = (AppData.State)state;
            appData.patchSize = patchSize;
            appData.recvSpeed = recvSpeed;
            appData.currentMessage = currentMessage;
            appData.currentGraph = currentGraph;
            foreach (var (destination, sourcePath) in paths)
                appData.destinationToSourcePathMap[new DestinationKey(destination)] = sourcePath;
            return appData;
        })?.ToList();
    }

    internal static (uint requestId, ulong scanId, ulong directoryCount, ulong fileCount, ulong totalSize, string currentPath)? readDriveCleanupScanProgress(wMemoryStream ms)
    {
        return ms.read(out uint requestId) && ms.read(out ulong scanId) && ms.read(out ulong directoryCount) && ms.read(out ulong fileCount) && ms.read(out ulong totalSize) && ms.readString(out string currentPath)
            ? (requestId, scanId, directoryCount, fileCount, totalSize, currentPath)
            : null;
    }

    internal static (uint requestId, ulong scanId, uint errorCode, bool canceled, bool isLast, DriveCleanupNodeData[] nodes)? readDriveCleanupScanResponse(wMemoryStream ms)
    {
        if (!ms.read(out uint requestId) || !ms.read(out ulong scanId) || !ms.read(out uint errorCode) || !ms.read(out bool canceled) || !ms.read(out bool isLast))
            return null;
        var nodes = readArray(ms, i =>
            i.read(out uint id) && i.read(out uint parentId) && i.readString(out string name) && i.read(out ulong size) && i.read(out ulong fileCount) &&
            i.read(out ulong directoryCount) && i.read(out uint attributes) && i.read(out byte protection) && readAppDataIds(i) is { } appDataIds
                ? new DriveCleanupNodeData(id, parentId, name, size, fileCount, directoryCount, attributes, (DriveCleanupProtection)protection, appDataIds)
                : null);
        return nodes != null ? (requestId, scanId, errorCode, canceled, isLast, nodes) : null;
    }

    internal static (uint requestId, ulong scanId, uint index, uint count, string currentPath)? readDriveCleanupDeleteProgress(wMemoryStream ms)
    {
        return ms.read(out uint requestId) && ms.read(out ulong scanId) && ms.read(out uint index) && ms.read(out uint count) && ms.readString(out string currentPath)
            ? (requestId, scanId, index, count, currentPath)
            : null;
    }

    internal static (uint requestId, ulong scanId, uint errorCode, bool canceled, uint succeededCount, uint failedCount, DriveCleanupDeleteFailure[] failures)? readDriveCleanupDeleteResponse(wMemoryStream ms)
    {
        if (!ms.read(out uint requestId) || !ms.read(out ulong scanId) || !ms.read(out uint errorCode) || !ms.read(out bool canceled) || !ms.read(out uint succeededCount) || !ms.read(out uint failedCount))
            return null;
        var failures = readArray(ms, i => i.read(out uint nodeId) && i.read(out uint failureErrorCode) && i.readString(out string path) ? new DriveCleanupDeleteFailure(nodeId, failureErrorCode, path) : null);
        return failures != null ? (requestId, scanId, errorCode, canceled, succeededCount, failedCount, failures) : null;
    }

    #endregion
}
