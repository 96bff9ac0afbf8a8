using norveRio;
using Syravan;
using Xunit;
using GalleZo._Patch;

namespace GalleZo.Tests;

/// <summary>
/// The frames of Wmsc.cs, checked against the layout comment at its top: what the program sends
/// is read back field by field, what it receives is written here and decoded by the program.
/// </summary>
public class WmscTests
{
    /// <summary>
    /// Takes the next queued frame, checks its id and sender, and returns the body positioned after
    /// the header.
    /// </summary>
    static wMemoryStream sent(WmscPacketId expectedId, string storeId, string machineId)
    {
        // TryRead fails when nothing is queued, so each send has to be matched by exactly one
        // read, in order.
        Assert.True(Wmsc.outbox.Reader.TryRead(out var frame));
        var opened = Wmsc.open(frame!);
        Assert.NotNull(opened);
        var (id, wmscId, body) = opened.Value;
        Assert.Equal((expectedId, storeId, machineId), (id, wmscId.storeId, wmscId.machineId));
        return body;
    }

    /// <summary>
    /// A module frame puts the module and its inner id at the front of the body.
    /// </summary>
    static wMemoryStream sentModule(WmscModule module, byte innerId, string storeId, string machineId)
    {
        var body = sent(WmscPacketId.Module, storeId, machineId);
        Assert.Equal((module, innerId), Wmsc.openModule(body));
        return body;
    }

    /// <summary>
    /// A reply frame from (storeId, machineId) with the body written by the test, opened by the program.
    /// </summary>
    static wMemoryStream reply(WmscPacketId id, Action<wMemoryStream> write, string storeId = "S1", string machineId = "M1")
    {
        // The header is the sign, the version and the id, followed by the store id and machine id
        // as strings.
        var packet = new wPacket2(Wmsc.sign, Wmsc.version, (byte)id);
        packet.writeString(storeId);
        packet.writeString(machineId);
        write(packet);
        // The frame is opened by the program's own parser, so the body starts where its readers
        // expect.
        var opened = Wmsc.open(packet.getSpan().ToArray());
        Assert.NotNull(opened);
        return opened.Value.body;
    }

    /// <summary>
    /// These helpers throw on short input, so a missing field fails the test at the read that
    /// needed it.
    /// </summary>
    static string str(wMemoryStream ms) => ms.readString(out string value) ? value : throw new Xunit.Sdk.XunitException("short string");
    static bool flag(wMemoryStream ms) => ms.read(out bool value) ? value : throw new Xunit.Sdk.XunitException("short bool");
    static ushort u16(wMemoryStream ms) => ms.read(out ushort value) ? value : throw new Xunit.Sdk.XunitException("short ushort");
    static uint u32(wMemoryStream ms) => ms.read(out uint value) ? value : throw new Xunit.Sdk.XunitException("short uint");
    static long i64(wMemoryStream ms) => ms.read(out long value) ? value : throw new Xunit.Sdk.XunitException("short long");

    /// <summary>
    /// A string list is a variable-size count followed by that many strings.
    /// </summary>
    static List<string> readStrings(wMemoryStream ms)
    {
        Assert.True(ms.readVSize(out uint count));
        return Enumerable.Range(0, (int)count).Select(_ => str(ms)).ToList();
    }

    [Fact]
    public void hub_and_machine_requests_carry_their_target_and_fields()
    {
        // A status request goes to the hub itself, with empty store and machine ids. The flag goes
        // before the store list.
        Wmsc.sendStatusRequest(["S1", "S2"], true);
        var status = sent(WmscPacketId.StatusRequest, "", "");
        Assert.True(flag(status));
        Assert.Equal(["S1", "S2"], readStrings(status));

        Wmsc.sendDirFileListRequest(new WmscId("S1", "V1"), "RemoteFileSelectWindow", @"C:\Games\", "*.vhd");
        var dir = sent(WmscPacketId.DirFileListRequest, "S1", "V1");
        Assert.Equal(("RemoteFileSelectWindow", @"C:\Games\", "*.vhd"), (str(dir), str(dir), str(dir)));

        // The strings go out in the set's order, so the case-insensitive sort puts a.exe first.
        Wmsc.sendFileIconListRequest(new WmscId("S1", "C1"), new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { @"C:\b.exe", @"C:\a.exe" });
        Assert.Equal([@"C:\a.exe", @"C:\b.exe"], readStrings(sent(WmscPacketId.FileIconListRequest, "S1", "C1")));
        // Nothing is left over, so each call above queued exactly one frame.
        Assert.Equal(0, Wmsc.outbox.Reader.Count);
    }

    [Fact]
    public void machine_commands_carry_their_target_and_fields()
    {
        Wmsc.sendLogDeleteRequest(new WmscId("S1", "C1"), ["a.log", "b.dmp"]);
        Assert.Equal(["a.log", "b.dmp"], readStrings(sent(WmscPacketId.LogDeleteRequest, "S1", "C1")));

        Wmsc.sendCommandRunRequest(new WmscId("S1", "V1"), "shutdown /r /t 0");
        Assert.Equal("shutdown /r /t 0", str(sent(WmscPacketId.CommandRunRequest, "S1", "V1")));

        Wmsc.sendDiskCleanRequest(new WmscId("S1", "V1"), 2);
        // The disk index goes out as an int.
        Assert.True(sent(WmscPacketId.DiskCleanRequest, "S1", "V1").read(out int index));
        Assert.Equal(2, index);

        Wmsc.sendDriveFormatRequest(new WmscId("S1", "V1"), 'E');
        // The drive letter goes out as its 16-bit char code.
        Assert.Equal('E', (char)u16(sent(WmscPacketId.DriveFormatRequest, "S1", "V1")));
        Assert.Equal(0, Wmsc.outbox.Reader.Count);
    }

    [Fact]
    public void agent_requests_go_to_the_machine_and_wake_on_lan_to_the_store_with_the_macs()
    {
        var client = new WmscId("S1", "C1");
        Wmsc.sendUpdateRequest(client);
        Wmsc.sendRestartRequest(client);
        Wmsc.sendMonitorControlRequest(client);
        Wmsc.sendLockScreenRequest(client);
        Wmsc.sendResetMaxTemperatures(client);
        foreach (var id in new[] { WmscPacketId.UpdateRequest, WmscPacketId.RestartRequest, WmscPacketId.MonitorControlRequest, WmscPacketId.LockScreenRequest, WmscPacketId.ResetMaxTemperatures })
            Assert.Equal(0, sent(id, "S1", "C1").available());

        // Wake on LAN goes to the store with an empty machine id. macBytes turns the 12 hex digits
        // into 6 bytes.
        Wmsc.sendWakeOnLanRequest("S1", [new ClientRecovery { mac = "001122AABBCC" }.macBytes, new byte[] { 1, 2, 3, 4, 5, 6 }]);
        var wakeOnLan = sent(WmscPacketId.WakeOnLanRequest, "S1", "");
        Assert.True(wakeOnLan.readVSize(out uint count));
        Assert.True(wakeOnLan.readBytes(out byte[] mac1));
        Assert.True(wakeOnLan.readBytes(out byte[] mac2));
        Assert.Equal((2u, "001122AABBCC", "010203040506"), (count, Convert.ToHexString(mac1), Convert.ToHexString(mac2)));
        Assert.Equal(0, Wmsc.outbox.Reader.Count);
    }

    [Fact]
    public void module_requests_carry_module_inner_id_and_fields()
    {
        // The body holds the client ids, then the type as a single byte.
        Wmsc.sendRecoveryServerRebootRequest("S1", ["C1", "C2"], 3);
        var reboot = sentModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.RebootRequest, "S1", "");
        Assert.Equal(["C1", "C2"], readStrings(reboot));
        Assert.True(reboot.read(out byte type));
        Assert.Equal(3, type);

        Wmsc.sendRecoveryServerPowerOffRequest("S1", ["C1"], 1);
        var powerOff = sentModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.PowerOffRequest, "S1", "");
        Assert.Equal(["C1"], readStrings(powerOff));
        Assert.True(powerOff.read(out byte powerOffType));
        Assert.Equal(1, powerOffType);

        var utcNow = new DateTime(2026, 12, 13, 1, 2, 3, DateTimeKind.Utc);
        // The fields are the parent disk key as a long, the child's file name, then the given time
        // as ticks.
        Wmsc.sendRecoveryServerVhdCreateChild("S1", 0x1234, "base-C.vhdx", utcNow);
        var child = sentModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.VhdCreateChild, "S1", "");
        Assert.Equal((0x1234L, "base-C.vhdx", utcNow.Ticks), (i64(child), str(child), i64(child)));

        // The ids go out as ushorts. Each path pair goes out as destination, source, then whether
        // the source is a directory.
        Wmsc.sendPatchAppDataRefresh1(new WmscId("S1", "P1"), [7, 9], [Tuple.Create(new DestinationKey(@"D:\Game"), new Source(@"\\nas\Game", true))]);
        var refresh = sentModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.AppDataRefresh1, "S1", "P1");
        Assert.True(refresh.readVSize(out uint idCount));
        Assert.Equal((2u, (ushort)7, (ushort)9), (idCount, u16(refresh), u16(refresh)));
        Assert.True(refresh.readVSize(out uint pathCount));
        Assert.Equal((1u, @"D:\Game", @"\\nas\Game", true), (pathCount, str(refresh), str(refresh), flag(refresh)));

        // The drive letter is sent as given, lower case included.
        Wmsc.sendPatchDriveCleanupScanRequest(new WmscId("S1", "P1"), 42, 'e');
        var scan = sentModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupScanRequest, "S1", "P1");
        Assert.Equal((42u, 'e'), (u32(scan), (char)u16(scan)));
    }

    [Fact]
    public void patch_delete_migration_and_cleanup_delete_requests_carry_their_fields()
    {
        Wmsc.sendPatchAppDataDelete(new WmscId("S1", "P1"), [3, 5]);
        var delete = sentModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.AppDataDelete, "S1", "P1");
        Assert.True(delete.readVSize(out uint idCount));
        Assert.Equal((2u, (ushort)3, (ushort)5), (idCount, u16(delete), u16(delete)));

        Wmsc.sendPatchForePatchMigrationRequest(new WmscId("S1", "P1"));
        Assert.Equal(0, sentModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.ForePatchMigrationRequest, "S1", "P1").available());

        // The fields are the uint, then the ulong, then the node ids as a counted list of uints.
        Wmsc.sendPatchDriveCleanupDeleteRequest(new WmscId("S1", "P1"), 42, 9, [1, 7]);
        var cleanup = sentModule(WmscModule.PatchServer, (byte)WmscPatchServerPacketId.DriveCleanupDeleteRequest, "S1", "P1");
        Assert.Equal(42u, u32(cleanup));
        Assert.True(cleanup.read(out ulong scanId));
        Assert.True(cleanup.readVSize(out uint nodeCount));
        Assert.Equal((9UL, 2u, 1u, 7u), (scanId, nodeCount, u32(cleanup), u32(cleanup)));
        Assert.Equal(0, Wmsc.outbox.Reader.Count);
    }

    [Fact]
    public void disk_merge_reset_and_compact_go_to_the_store_with_their_disk_keys()
    {
        // The keys go out in argument order.
        Wmsc.sendRecoveryServerVhdMerge("S1", 0x22, 0x11);
        var merge = sentModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.VhdMerge, "S1", "");
        Assert.Equal((0x22L, 0x11L), (i64(merge), i64(merge)));

        var utcNow = new DateTime(2026, 12, 13, 1, 2, 3, DateTimeKind.Utc);
        Wmsc.sendRecoveryServerVhdReset("S1", 0x22, utcNow);
        var reset = sentModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.VhdReset, "S1", "");
        Assert.Equal((0x22L, utcNow.Ticks), (i64(reset), i64(reset)));

        Wmsc.sendRecoveryServerVhdCompact("S1", [0x11, 0x33]);
        var compact = sentModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.VhdCompact, "S1", "");
        Assert.True(compact.readVSize(out uint count));
        Assert.Equal((2u, 0x11L, 0x33L), (count, i64(compact), i64(compact)));
        Assert.Equal(0, Wmsc.outbox.Reader.Count);
    }

    [Fact]
    public void machine_lists_decode_into_what_their_windows_read()
    {
        // Each drive is its letter as a ushort, then the label, total size and free size.
        var drives = Wmsc.readDriveList(reply(WmscPacketId.DriveListResponse, ms =>
        {
            ms.writeString("DiskLogicalWindow");
            ms.writeVSize(1);
            ms.write((ushort)'d');
            ms.writeString("Games");
            ms.write(2000L);
            ms.write(500L);
        }));
        Assert.Equal("DiskLogicalWindow", drives!.Value.windowName);
        var drive = Assert.Single(drives.Value.drives);
        // The letter 'd' was sent in lower case and reads back as 'D'.
        Assert.Equal(('D', "Games", 2000L, 500L), (drive.drive, drive.label, drive.totalSize, drive.freeSize));

        var created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var dir = Wmsc.readDirFileList(reply(WmscPacketId.DirFileListResponse, ms =>
        {
            ms.writeString("RemoteFileSelectWindow");
            ms.writeString(@"C:\");
            ms.writeString("*.*");
            // true means a list follows. With false nothing follows and dirFiles is null.
            ms.write(true);
            ms.writeVSize(1);
            ms.writeString("Games");
            ms.write((uint)(FileAttributes.Directory | FileAttributes.Hidden));
            ms.write(0L);
            ms.write(created.Ticks);
            // A last write time of DateTime.MinValue shows as an empty string.
            ms.write(DateTime.MinValue.Ticks);
        }));
        var dirFile = Assert.Single(dir!.Value.dirFiles!);
        // The Hidden attribute gives the icon an opacity of 0.5.
        Assert.Equal((@"C:\", "*.*", "Games", true, 0.5, created), (dir.Value.directory, dir.Value.pattern, dirFile.name, dirFile.isDirectory, dirFile.iconOpacity, dirFile.creationTimeUtc));
        Assert.Equal("", dirFile.lastWriteTimeStr);
        var notListed = Wmsc.readDirFileList(reply(WmscPacketId.DirFileListResponse, ms =>
        {
            ms.writeString("RemoteFileSelectWindow");
            ms.writeString(@"Z:\");
            ms.writeString("*.*");
            ms.write(false);
        }));
        Assert.Null(notListed!.Value.dirFiles);

        var logs = Wmsc.readLogList(reply(WmscPacketId.LogListResponse, ms =>
        {
            ms.writeVSize(2);
            ms.writeString("b.log");
            ms.write(10L);
            ms.writeString("a.dmp");
            ms.write(2048L);
        }));
        // The order is as received. 10 shows as "10 B" and 2048 shows as "2 KB".
        Assert.Equal(["b.log (10 B)", "a.dmp (2 KB)"], logs!.Select(i => i.ToString()));

        var processes = Wmsc.readProcessList(reply(WmscPacketId.ProcessListResponse, ms =>
        {
            ms.writeVSize(1);
            ms.write(4321u);
            ms.writeString("game.exe");
            ms.write(1u);
            ms.writeString("user");
            // The load travels as the bit pattern of a double inside a long.
            ms.write(BitConverter.DoubleToInt64Bits(12.5));
            ms.write(1UL << 30);
            ms.writeString("Game");
            ms.writeString(@"C:\Games\game.exe");
        }));
        var process = Assert.Single(processes!);
        Assert.Equal((4321u, "game.exe", 1u, "user", 12.5, 1UL << 30, "Game", @"C:\Games\game.exe"),
            (process.pid, process.processName, process.sid, process.userName, process.load, process.workingSet, process.title, process.fileName));
    }

    [Fact]
    public void disk_log_icon_and_collected_client_replies_decode_into_what_their_windows_read()
    {
        var disks = Wmsc.readDiskList(reply(WmscPacketId.DiskListResponse, ms =>
        {
            ms.writeString("DiskPhysicalWindow");
            ms.writeVSize(1);
            ms.write(1);
            ms.writeString("NVMe SSD");
            ms.write(1L << 30);
        }));
        var disk = Assert.Single(disks!.Value.disks);
        Assert.Equal(("DiskPhysicalWindow", 1, "NVMe SSD", 1L << 30), (disks.Value.windowName, disk.index, disk.name, disk.size));

        Assert.Equal(("a.log", "line 1\r\nline 2"), Wmsc.readLogContent(reply(WmscPacketId.LogContentResponse, ms =>
        {
            ms.writeString("a.log");
            ms.writeString("line 1\r\nline 2");
        })));

        var icons = Wmsc.readFileIconList(reply(WmscPacketId.FileIconListResponse, ms =>
        {
            ms.writeVSize(2);
            ms.writeString(@"C:\Game.exe");
            ms.writeBytes(new byte[] { 1, 2, 3 });
            ms.writeString(@"C:\none.exe");
            // An empty icon reads back as null.
            ms.writeBytes(Array.Empty<byte>());
        }));
        // The path lookup ignores case.
        Assert.Equal(new byte[] { 1, 2, 3 }, icons![@"c:\game.EXE"]);
        Assert.Null(icons[@"C:\none.exe"]);

        // A module reply is read from the body alone; the id passed to reply only frames it.
        var clients = Wmsc.readCollectClients(reply(WmscPacketId.Module, ms =>
        {
            ms.writeVSize(1);
            ms.writeString("001122AABBCC");
            // The address and the gateway travel as longs.
            ms.write(0x0A00000AL);
            ms.write(0x0A000001L);
            ms.writeString("PC-10");
        }));
        var client = Assert.Single(clients!);
        Assert.Equal(("001122AABBCC", 0x0A00000AL, 0x0A000001L, "PC-10"), (client.recovery!.mac, client.recovery.addressIp, client.recovery.gatewayIp, client.comment));
    }

    [Fact]
    public void nic_driver_request_goes_to_the_store_and_its_reply_decodes_into_drivers()
    {
        Wmsc.sendRecoveryServerNicDriversRequest("S1");
        Assert.Equal(0, sentModule(WmscModule.RecoveryServer, (byte)WmscRecoveryServerPacketId.NicDriversRequest, "S1", "").available());
        Assert.Equal(0, Wmsc.outbox.Reader.Count);

        // Exactly two numbers are always written, so a count of 3 leaves the third read short.
        void driver(wMemoryStream ms, int numberCount)
        {
            ms.writeString("rt640x64");
            ms.writeString("Realtek");
            ms.writeString("Microsoft");
            ms.write(2024);
            ms.write(3);
            ms.write(7);
            ms.writeVSize(numberCount);
            ms.write(10);
            ms.write(68);
        }
        var drivers = Wmsc.readNicDrivers(reply(WmscPacketId.Module, ms =>
        {
            ms.writeVSize(1);
            driver(ms, 2);
        }));
        var nicDriver = Assert.Single(drivers!);
        Assert.Equal(("rt640x64", "Realtek", "Microsoft", 2024, 3, 7), (nicDriver.directoryName, nicDriver.manufacturer, nicDriver.provider, nicDriver.driverVerYear, nicDriver.driverVerMonth, nicDriver.driverVerDay));
        Assert.Equal([10, 68], nicDriver.driverVerNumbers);
        // A version list cut short reads as nothing.
        Assert.Null(Wmsc.readNicDrivers(reply(WmscPacketId.Module, ms =>
        {
            ms.writeVSize(1);
            driver(ms, 3);
        })));
    }

    [Fact]
    public void patch_replies_decode_into_app_datas_and_drive_cleanup_progress()
    {
        var appDatas = Wmsc.readAppDatas(reply(WmscPacketId.Module, ms =>
        {
            ms.writeVSize(1);
            ms.write((ushort)7);
            ms.write(true);
            // The state travels as a single byte.
            ms.write((byte)AppData.State.Downloading);
            ms.write(1000L);
            ms.write(100L);
            ms.writeString("downloading");
            ms.write(2500);
            ms.writeVSize(1);
            ms.writeString(@"D:\Game");
            ms.writeString(@"\\nas\Game");
        }));
        var appData = Assert.Single(appDatas!);
        Assert.Equal(((ushort)7, true, AppData.State.Downloading, 1000L, 100L, "downloading", 2500), (appData.id, appData.isModified, appData.state, appData.patchSize, appData.recvSpeed, appData.currentMessage, appData.currentGraph));
        // Destination keys compare without case.
        Assert.Equal(@"\\nas\Game", appData.destinationToSourcePathMap[new DestinationKey(@"d:\game")]);

        var progress = Wmsc.readDriveCleanupScanProgress(reply(WmscPacketId.Module, ms =>
        {
            ms.write(42u);
            ms.write(9UL);
            ms.write(3UL);
            ms.write(4UL);
            ms.write(5UL);
            ms.writeString(@"E:\Games");
        }));
        Assert.Equal((42u, 9UL, 3UL, 4UL, 5UL, @"E:\Games"), progress);

        var response = Wmsc.readDriveCleanupScanResponse(reply(WmscPacketId.Module, ms =>
        {
            ms.write(42u);
            ms.write(9UL);
            ms.write(0u);
            ms.write(false);
            ms.write(true);
            ms.writeVSize(1);
            ms.write(1u);
            ms.write(0u);
            ms.writeString("Games");
            ms.write(100UL);
            ms.write(2UL);
            ms.write(1UL);
            ms.write((uint)FileAttributes.Directory);
            ms.write((byte)DriveCleanupProtection.Game);
            ms.writeVSize(1);
            ms.write((ushort)7);
        }));
        Assert.True(response!.Value.isLast);
        var node = Assert.Single(response.Value.nodes);
        Assert.Equal((1u, 0u, "Games", 100UL, DriveCleanupProtection.Game, 7), (node.id, node.parentId, node.name, node.size, node.protection, (int)node.appDataIds.Single()));
    }

    [Fact]
    public void status_fills_the_shared_live_objects_and_a_machine_not_heard_from_goes_offline()
    {
        // The body holds stores, then each store's servers and clients with their live fields.
        // Sender ids are empty because this reply comes from the hub.
        var body = reply(WmscPacketId.StatusResponse, ms =>
        {
            ms.writeVSize(1);
            ms.writeString("ST");
            ms.writeVSize(1);
            ms.writeString("SV");
            ms.write(true);
            ms.write(true);
            ms.write((ushort)7);
            ms.write(5000);
            ms.writeString("50%");
            ms.writeVSize(0);
            ms.writeString("patching");
            ms.write(false);
            ms.write(false);
            ms.writeVSize(1);
            ms.writeString("CL");
            ms.write(true);
            ms.writeString("Windows 11");
            ms.writeString("B650");
            ms.writeVSize(1);
            ms.writeString(@"PCI\VEN_10DE&DEV_2684");
            ms.writeString("RTX 4090");
            ms.writeVSize(0);
            ms.write(3389);
            ms.write(0);
            ms.writeString("");
            ms.writeString("123456789");
            ms.writeString("pw");
            ms.write(1024u);
            ms.write(3L << 30);
            ms.writeString("서버1");
            ms.write(true);
            ms.write(true);
        }, "", "");
        // 1000 is the receive time that the offline check below measures from.
        Assert.True(Wmsc.applyStatus(body, 1000));

        // A new Server with the same ids finds the live state the reply filled, even though "st"
        // differs in case from the reply's "ST".
        var server = new Server { _id = "SV", store = new Store { _id = "st" } };
        Assert.True(server.live.isOnline);
        Assert.Equal(("patching", (ushort)7, 5000), (server.live.patch!.message, server.live.patch.appData.id, server.live.patch.appData.currentGraph));
        var client = new Client { _id = "CL", store = new Store { _id = "ST" } };
        Assert.Equal((true, "B650", 3389, "123456789", 1024u, true), (client.live0!.isOnline, client.live!.baseboard, client.live0.rdpPort, client.live0.rustdeskId, client.live.recovery.writebackRamSize, client.liveStreamCloud!.isRunningSunshine));
        Assert.Equal((3L << 30, "서버1"), (client.live.recovery.diskBytes, client.live.recovery.currentServerName));

        // 4000 ms after the last status the server is still online; at 6000 ms it has gone
        // offline.
        server.live.changedAll(5000);
        Assert.True(server.live.isOnline);
        server.live.changedAll(7000);
        Assert.False(server.live.isOnline);
    }

    [Fact]
    public async Task a_store_change_reaches_an_open_channel_as_StoreIsChanged_from_that_store()
    {
        await using var server = await StandIn.start();
        await server.register("boss", "password1", "010-1234-5678");
        string auth = StandIn.auth("boss", "password1");
        await server.call("/Manager/StoreRegister", auth, wJson.serialize(new { licenseCount = 0, licenseTypeIndex = 0, managerId = "boss", storeName = "강남점" }), true);
        Assert.True(wJson.deserialize(out List<Store> stores, StandIn.encDec.decryptDecompress((await server.call("/Manager/StoreGetList", auth)).responseContentBytes)));
        string storeId = Assert.Single(stores)._id;

        // The channel as Wmsc.connect opens it, then a change sent by the store window.
        using var socket = new System.Net.WebSockets.ClientWebSocket();
        // These are the headers the hub needs in order to treat the socket as a manager's channel.
        socket.Options.SetRequestHeader("__auth", auth);
        socket.Options.SetRequestHeader("role", "_MANAGER");
        await socket.ConnectAsync(new Uri($"wss://{server.domainSet.lastDomain}/Wmsc"), CancellationToken.None);
        var buffer = new byte[1024];
        using var timeout = new CancellationTokenSource(5000);
        // A status reply first: the hub holds the channel by then.
        Wmsc.sendStatusRequest([storeId], false);
        Assert.True(Wmsc.outbox.Reader.TryRead(out var frame));
        await socket.SendAsync(frame, System.Net.WebSockets.WebSocketMessageType.Binary, true, timeout.Token);
        // Waiting for the reply makes sure the channel is held before the store changes.
        await socket.ReceiveAsync(buffer, timeout.Token);
        // Saving a client through the web server is what makes the hub push the change.
        await Client.httpRequest(storeId, [new Client { number = 1 }], true, server.domainSet, StandIn.successStatus, auth);

        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        var (id, sender, _) = Wmsc.open(buffer[..result.Count])!.Value;
        // The empty machine id marks the store itself as the sender.
        Assert.Equal((WmscPacketId.StoreIsChanged, storeId, ""), (id, sender.storeId, sender.machineId));
    }

    [Fact]
    public void short_foreign_or_overlong_frames_are_rejected_without_a_throw()
    {
        Wmsc.sendLogContentRequest(new WmscId("S1", "C1"), "a.log");
        Assert.True(Wmsc.outbox.Reader.TryRead(out var frame));
        Assert.NotNull(Wmsc.open(frame!));
        // A frame one byte short, or cut after five bytes, is refused.
        Assert.Null(Wmsc.open(frame![..^1]));
        Assert.Null(Wmsc.open(frame[..5]));
        var foreign = frame.ToArray();
        // The first byte belongs to the sign.
        foreign[0] = 0;
        Assert.Null(Wmsc.open(foreign));
        var otherVersion = frame.ToArray();
        // The third byte holds the version, and any other value is refused.
        otherVersion[2] = 9;
        Assert.Null(Wmsc.open(otherVersion));

        // A count larger than the bytes left, and a body cut short, read as nothing.
        Assert.Null(Wmsc.readLogList(reply(WmscPacketId.LogListResponse, ms => ms.writeVSize(1000))));
        Assert.Null(Wmsc.readProcessList(reply(WmscPacketId.ProcessListResponse, ms =>
        {
            ms.writeVSize(1);
            // The process stops after its pid.
            ms.write(1u);
        })));
        var cut = reply(WmscPacketId.StatusResponse, ms =>
        {
            ms.writeVSize(1);
            ms.writeString("CUT");
            ms.writeVSize(1);
            ms.writeString("SV");
            ms.write(true);
        }, "", "");
        // A status cut short returns false, and its server is not marked online.
        Assert.False(Wmsc.applyStatus(cut, 0));
        Assert.False(new Server { _id = "SV", store = new Store { _id = "CUT" } }.live.isOnline);
    }
}
