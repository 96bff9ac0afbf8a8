using norveRio;
using Syravan;
using Xunit;

namespace GalleZo.Tests;

/// <summary>
/// Rules of the model classes: has() against defaults, the sort orders, what validate() links, and
/// reading the web server's store JSON.
/// </summary>
public class ModelTests
{
    // has(): true once anything differs from the defaults.

    [Fact]
    public void client_recovery_has_counts_set_values_but_not_empty_parts()
    {
        // Parts left at their defaults and a dnsIp of [0] do not count as set, so has() stays
        // false.
        Assert.False(new ClientRecovery { debugger = new(), gpuSetting = new(), monitor1Setting = new(), dnsIp = [0] }.has());
        Assert.True(new ClientRecovery { pxeType = PxeType.Fixed }.has());
        // Setting this to false counts as a change, so its default is not false.
        Assert.True(new ClientRecovery { useMonitorOutputOrder = false }.has());
        // One value set inside a nested part is enough to make the whole recovery count as set.
        Assert.True(new ClientRecovery { debugger = new() { netPort = 50000 } }.has());
    }

    [Fact]
    public void debugger_gpu_and_monitor_settings_have_values_once_one_is_set()
    {
        Assert.False(new Syravan.Debugger().has());
        Assert.True(new Syravan.Debugger { type = Syravan.Debugger.Type.Serial }.has());
        Assert.False(new GpuSetting().has());
        Assert.True(new GpuSetting { verticalSync = 1 }.has());
        Assert.False(new MonitorSetting().has());
        // A width of 0 still counts as set, so width's unset value is something other than 0.
        Assert.True(new MonitorSetting { width = 0 }.has());
        Assert.True(new MonitorSetting { isPrimary = true }.has());
    }

    [Fact]
    public void nic_driver_text_names_the_maker_or_else_the_provider_then_date_version_and_folder()
    {
        // The manufacturer wins over the provider. The date is zero-padded (3 and 7 give 03 and
        // 07), and the version numbers are joined by '.'.
        Assert.Equal("[Realtek] 2024-03-07 10.68 rt640x64", new NicDriver { directoryName = "rt640x64", manufacturer = "Realtek", provider = "Microsoft", driverVerYear = 2024, driverVerMonth = 3, driverVerDay = 7, driverVerNumbers = [10, 68] }.ToString());
        // An empty manufacturer falls back to the provider. An empty version list drops the
        // version and its space.
        Assert.Equal("[Intel] 2023-11-02 e1d", new NicDriver { directoryName = "e1d", manufacturer = "", provider = "Intel", driverVerYear = 2023, driverVerMonth = 11, driverVerDay = 2, driverVerNumbers = [] }.ToString());
    }

    // Sort orders.

    [Fact]
    public void disk_settings_sort_a_missing_disk_first_then_by_disk()
    {
        var a = new DiskSetting { diskKey = 1, disk = new Disk { key = 1, serverGroupId = 1 } };
        var b = new DiskSetting { diskKey = 2, disk = new Disk { key = 2, serverGroupId = 0 } };
        var missing = new DiskSetting { diskKey = 3 };
        var list = new List<DiskSetting> { a, b, missing };
        // The setting with no disk linked comes first. b goes ahead of a because its disk has
        // server group 0 and a's has group 1.
        list.Sort();
        Assert.Equal(new[] { missing, b, a }, list);
    }

    [Fact]
    public void dir_files_sort_dot_dotdot_directories_then_files()
    {
        DirFile dir(string name) => new() { name = name, fileAttributes = FileAttributes.Directory };
        var list = new List<DirFile> { new() { name = "a.txt" }, dir("b"), dir(".."), new() { name = "0.txt" }, dir(".") };
        list.Sort();
        // "." and ".." come first, then directories, then files by name, so "0.txt" goes before
        // "a.txt".
        Assert.Equal(new[] { ".", "..", "b", "0.txt", "a.txt" }, list.Select(i => i.name));
    }

    [Fact]
    public void app_datas_sort_by_priority_then_name()
    {
        var list = new List<AppData> { new() { priority = 2, name = "a" }, new() { priority = 1, name = "b" }, new() { priority = 1, name = "a" } };
        list.Sort();
        // A lower priority sorts first, and the name breaks ties.
        Assert.Equal(new[] { (1, "a"), (1, "b"), (2, "a") }, list.Select(i => ((int)i.priority, i.name)));
    }

    [Fact]
    public void rate_limits_sort_by_name_then_upload_then_download()
    {
        var list = new List<ProcessNetworkRateLimit> { new() { name = "b" }, new() { name = "a", upload = 2 }, new() { name = "a", upload = 1, download = 9 }, new() { name = "a", upload = 1 }, new() };
        list.Sort();
        // A null name sorts before "a". Equal names then order by upload, then by download, both
        // ascending.
        Assert.Equal(new[] { (null, 0UL, 0UL), ("a", 1UL, 0UL), ("a", 1UL, 9UL), ("a", 2UL, 0UL), ("b", 0UL, 0UL) }, list.Select(i => (i.name, i.upload, i.download)));
    }

    [Fact]
    public void disks_sort_by_group_type_name_then_key()
    {
        var list = new List<Disk>
        {
            new() { key = 1, serverGroupId = 1, type = DiskType.Physical },
            new() { key = 2, type = DiskType.File, filePath = "b.vhdx" },
            new() { key = 3, type = DiskType.File, filePath = "A.vhdx" },
            new() { key = 4, type = DiskType.Logical, logicalDrive = 'E' },
            new() { key = 5, type = DiskType.File, filePath = "a.vhdx" },
        };
        list.Sort();
        // Group 0 comes before group 1, and the Logical disk 4 comes before the File disks. File
        // paths compare without case, so "A.vhdx" and "a.vhdx" tie and key 3 goes ahead of 5.
        // "b.vhdx" follows them, and the group 1 disk comes last.
        Assert.Equal(new long[] { 4, 3, 5, 2, 1 }, list.Select(i => i.key));
    }

    // Links.

    [Fact]
    public void store_validate_links_servers_clients_disk_settings_and_the_disk_tree()
    {
        var parent = new Disk { key = 10, type = DiskType.File };
        var child = new Disk { key = 11, parentKey = 10, type = DiskType.File };
        var setting = new DiskSetting { diskKey = 11 };
        var server = new Server { _id = "S" };
        var client = new Client { _id = "C", recovery = new() { diskSettings = [setting, new DiskSetting { diskKey = 99 }] } };
        var store = new Store { _id = "ST", servers = [server], clients = [client, new Client()], recovery = new() { disks = [child, parent] } };

        // validate() sets the back references to the store, the disk links and the disk order, all
        // on the same objects.
        store.validate();

        Assert.Same(store, server.store);
        Assert.All(store.clients, i => Assert.Same(store, i.store));
        // A wmscId prints as the store id, '_', then the machine id.
        Assert.Equal(("ST_S", "ST_C"), (server.wmscId.ToString(), client.wmscId.ToString()));
        Assert.Same(child, setting.disk);
        Assert.Same(store, setting.store);
        // A setting whose key matches no disk keeps a null disk rather than failing validate().
        Assert.Null(client.recovery!.diskSettings![1].disk);
        // The disks were listed child first, and validate() puts the parent ahead of its child.
        Assert.Equal(new[] { parent, child }, store.recovery!.disks);
        Assert.Same(parent, child.parent);
        Assert.Equal(new[] { child }, parent.children);

        // A store with no servers or clients gets empty lists, not null, so callers can loop over
        // them as they are.
        var listed = new Store();
        listed.validate();
        Assert.Empty(listed.servers);
        Assert.Empty(listed.clients);
    }

    [Fact]
    public void managers_hang_under_their_boss_with_siblings_by_name()
    {
        var boss = new Manager { _id = "boss", name = "대표" };
        var b = new Manager { _id = "b", _bossId = "boss", name = "나" };
        var a = new Manager { _id = "a", _bossId = "boss", name = "가" };
        var c = new Manager { _id = "c", _bossId = "a", name = "다" };
        var orphan = new Manager { _id = "x", _bossId = "gone", name = "라" };

        // Managers are ordered depth first with siblings by name, so 가 (a) goes before 나 (b). A
        // manager whose boss is not in the list becomes a root.
        var list = wParentChildrenStatic.calc(new[] { c, b, orphan, a, boss }, true);

        // c follows directly after its boss a, ahead of a's sibling b.
        Assert.Equal(new[] { boss, a, c, b, orphan }, list);
        Assert.Equal(new[] { 0, 1, 2, 1, 0 }, list.Select(i => i.depth));
        Assert.Same(boss, a.parent);
        Assert.Same(a, c.parent);
        Assert.Equal(new[] { c }, a.children);
        Assert.Null(orphan.parent);
    }

    // JSON of /Manager/StoreGet.

    [Fact]
    public void a_full_store_from_the_web_server_reads_into_a_store()
    {
        const string json = """
            {
              "_id": "ST1", "name": "강남점", "_managerId": "boss", "registerDate": "2024-05-01T09:00:00Z", "deletedDate": null,
              "licenseType": 1, "licenseCount": 30, "featureTypeSet": [0, 1], "memo": "메모",
              "servers": [ { "_id": "S1", "_storeId": "ST1", "name": "서버1", "groupId": 2, "bindIpSet": [16820416], "weight": 50, "isDisabled": false, "featureTypeSet": [0] } ],
              "clients": [ { "_id": "C1", "number": 7, "groupName": "A",
                             "recovery": { "mac": "001122AABBCC", "addressIp": 16820416, "pxeType": 1, "diskSettings": [ { "diskKey": 305419896, "ramWritebackSize": 1073741824 } ] },
                             "patch": { "syncDriveSet": ["D", "E"] }, "streamCloud": { "runSunshine": false } } ],
              "recovery": { "writebackResetSize": 21474836480, "autoRestartTime": 450, "disks": [ { "key": 305419896, "serverGroupId": 2, "type": 3, "filePath": "D:\\win11.vhdx" } ] },
              "patch": { "downloadDrive": "D", "downloadSpeedLimit": 100 },
              "streamCloud": { "allowConnections": true, "wireGuardConfigs": [ { "_id": "W1", "name": "wg", "persistentKeepalive": 25 } ] }
            }
            """;

        // validate() runs after reading, because the server and disk links only exist once it has
        // run.
        Assert.True(wJson.deserialize(out Store store, json));
        store.validate();

        // licenseType 1 reads as LicenseType.Long. The register date was sent in UTC and is
        // compared in UTC.
        Assert.Equal(("강남점", LicenseType.Long, 30, new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc)), (store.name, store.licenseType, store.licenseCount, store.registerDate.ToUniversalTime()));
        // A null deletedDate means the store is not deleted.
        Assert.False(store.isDeleted);
        Assert.Equal(new[] { FeatureType.Recovery, FeatureType.Patch }, store.featureTypeSet);
        var server = Assert.Single(store.servers);
        // 16820416 is 0x0100A8C0. Printing it low byte first gives 192.168.0.1.
        Assert.Equal(("서버1", 2, (bool?)false, "192.168.0.1"), (server.name, server.groupId, server.isDisabled, wCommon.ipUIntToString((uint)server.bindIpSet!.Single())));
        var client = Assert.Single(store.clients);
        // With no name, nameOrNumber falls back to the number. The 12 hex digits of the MAC come
        // out as dash-separated pairs, and pxeType 1 is Fixed.
        Assert.Equal((7, "7", "00-11-22-AA-BB-CC", PxeType.Fixed), (client.number, client.nameOrNumber, client.recovery!.macStr, client.recovery.pxeType));
        // Path.GetFileName splits at '\' on Windows only, where the program runs.
        Assert.EndsWith("win11.vhdx", client.firstDiskFileName);
        // The one-letter strings in syncDriveSet read as chars.
        Assert.Equal(new[] { 'D', 'E' }, client.patch!.syncDriveSet);
        Assert.False(client.streamCloud!.runSunshine);
        // 21474836480 is 20 << 30. Disk type 3 reads as File.
        Assert.Equal((20UL << 30, (int?)450, DiskType.File), (store.recovery!.writebackResetSize, store.recovery.autoRestartTime, store.recovery.disks![0].type));
        Assert.Equal(('D', 100), (store.patch!.downloadDrive, store.patch.downloadSpeedLimit));
        Assert.Equal(25, store.streamCloud!.wireGuardConfigs![0].persistentKeepalive);
    }
}
