using System.Net;
using System.Text.Json.Nodes;
using norveRio;
using Syravan;
using Xunit;

namespace GalleZo.Tests;

/// <summary>
/// Login, store, recovery, manager and log calls against the web server, with replies decrypted and
/// decompressed.
/// </summary>
public class WebTests
{
    [Fact]
    public async Task login_accepts_the_right_password_only()
    {
        await using var server = await StandIn.start();
        Assert.Equal((NetworkCredentialStatus.Success, RegisterResult.Success), await server.register("boss", "password1", "010-1234-5678"));

        // The id is matched after trimming and without case, so " Boss " logs in as boss.
        Assert.Equal(HttpStatusCode.OK, (await server.call("/Manager/Login", StandIn.auth(" Boss ", "password1"))).responseStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.call("/Manager/Login", StandIn.auth("boss", "password2"))).responseStatusCode);
        // A call with no credentials is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.call("/Manager/StoreGetList", null)).responseStatusCode);
    }

    [Fact]
    public async Task store_list_decrypts_into_stores_and_an_edit_comes_back_from_StoreGet()
    {
        await using var server = await StandIn.start();
        await server.register("boss", "password1", "010-1234-5678");
        string auth = StandIn.auth("boss", "password1");

        // StoreRegisterWindow's request, then StoreControl's list.
        var register = await server.call("/Manager/StoreRegister", auth, wJson.serialize(new { licenseCount = 5, licenseTypeIndex = (int)LicenseType.Long, managerId = "boss", storeName = "강남점" }), true);
        // Registering sends licenseTypeIndex, while StoreUpdate below sends licenseType.
        Assert.Equal(HttpStatusCode.OK, register.responseStatusCode);
        var list = await server.call("/Manager/StoreGetList", auth);
        Assert.True(wJson.deserialize(out List<Store> stores, StandIn.encDec.decryptDecompress(list.responseContentBytes)));
        var store = Assert.Single(stores);
        // A newly registered store has no servers and no clients.
        Assert.Equal(("강남점", "boss", LicenseType.Long, 0, 0), (store.name, store._managerId, store.licenseType, store.serverCount, store.clientCount));

        // SettingControl's edit, then StoreWindow's get.
        var update = await server.call("/Manager/StoreUpdate", auth, wJson.serialize(new { featureTypeSet = new SortedSet<FeatureType> { FeatureType.Recovery, FeatureType.Patch }, licenseCount = 0, licenseType = (int)LicenseType.Monthly, storeId = store._id, managerId = "boss", name = "역삼점" }), true);
        // A license count of 0 is accepted together with Monthly.
        Assert.Equal(HttpStatusCode.OK, update.responseStatusCode);
        // StoreGet takes the store id in the query string.
        var get = await server.call("/Manager/StoreGet", auth, $"_storeId={store._id}");
        Assert.True(wJson.deserialize(out Store edited, StandIn.encDec.decryptDecompress(get.responseContentBytes)));
        Assert.Equal(("역삼점", LicenseType.Monthly, 0), (edited.name, edited.licenseType, edited.licenseCount));
        Assert.Equal(new[] { FeatureType.Recovery, FeatureType.Patch }, edited.featureTypeSet);
    }

    [Fact]
    public async Task recovery_settings_and_disk_edits_come_back_from_StoreGet()
    {
        await using var server = await StandIn.start();
        await server.register("boss", "password1", "010-1234-5678");
        string auth = StandIn.auth("boss", "password1");
        await server.call("/Manager/StoreRegister", auth, wJson.serialize(new { licenseCount = 0, licenseTypeIndex = 0, managerId = "boss", storeName = "강남점" }), true);
        var list = await server.call("/Manager/StoreGetList", auth);
        Assert.True(wJson.deserialize(out List<Store> stores, StandIn.encDec.decryptDecompress(list.responseContentBytes)));
        string storeId = Assert.Single(stores)._id;
        // send fails the test on any status other than 200.
        async Task send(string path, object body) => Assert.Equal(HttpStatusCode.OK, (await server.call(path, auth, wJson.serialize(body), true)).responseStatusCode);
        async Task<Store> get()
        {
            var response = await server.call("/Manager/StoreGet", auth, $"_storeId={storeId}");
            Assert.True(wJson.deserialize(out Store store, StandIn.encDec.decryptDecompress(response.responseContentBytes)));
            // validate() links each child disk to its parent, which the checks below rely on.
            store.validate();
            return store;
        }

        // SettingRecoveryControl's edit, a VHD added, then a child disk of it.
        await send("/Manager/StoreRecoveryUpdate", new { _storeId = storeId, recovery = new { autoRestartTime = (int?)450, mtu = 1400, writebackPath = @"X:\_wb\", writebackResetSize = 20UL << 30 } });
        // The caller chooses the disk key. The child's parentKey refers to it.
        await send("/Manager/DiskAdd", new { _storeId = storeId, recovery = new { disks = new[] { new { filePath = @"D:\vhd\base.vhd", key = 0x11L, logicalDrive = '\0', memo = (string?)null, physicalDrive = 0, serverGroupId = 1, type = DiskType.File } } } });
        await send("/Manager/DiskAdd", new { _storeId = storeId, recovery = new { disks = new object[] { new { filePath = @"D:\vhd\base-C.vhd", key = 0x22L, parentKey = 0x11L, serverGroupId = 1, type = DiskType.File } } } });
        var store = await get();
        Assert.Equal(((int?)450, 1400, @"X:\_wb\", 20UL << 30), (store.recovery!.autoRestartTime, store.recovery.mtu, store.recovery.writebackPath, store.recovery.writebackResetSize));
        var child = store.recovery.disks!.Single(i => i.key == 0x22);
        // The child links to disk 0x11, and that parent has exactly this one child.
        Assert.Equal(((long?)0x11L, 1), ((child.parent as Disk)?.key, child.parent!.getChildren().Count));

        // Detach and merge send the keys that leave: the child goes, the parent and the settings stay.
        await send("/Manager/DiskDelete", new { _storeId = storeId, diskKeys = new[] { 0x22L } });
        // The child's key was the only one sent, so the parent remains.
        store = await get();
        // mtu keeps its value, so a disk delete leaves the recovery settings alone.
        Assert.Equal((0x11L, 1400), (Assert.Single(store.recovery!.disks!).key, store.recovery.mtu));
    }
    [Fact]
    public async Task manager_and_log_lists_decrypt_into_managers_and_logs()
    {
        await using var server = await StandIn.start();
        await server.register("boss", "password1", "010-1234-5678");
        string auth = StandIn.auth("boss", "password1");
        await server.register("staff2", "password2", "010-2222-2222", auth);
        await server.register("staff1", "password3", "010-3333-3333", auth);

        // ManagerControl's list, linked into the tree it shows.
        var managers = await server.call("/Manager/ManagerGetList", auth);
        // staff2 was registered before staff1.
        Assert.True(wJson.deserialize(out List<Manager> list, StandIn.encDec.decryptDecompress(managers.responseContentBytes)));
        var tree = wParentChildrenStatic.calc(list, true);
        // Siblings sort by name, so staff1 comes before staff2 despite the registration order.
        Assert.Equal(["boss", "staff1", "staff2"], tree.Select(i => i._id));
        Assert.Equal(2, tree[0].getChildren().Count);

        // LogControl's date list in this machine's time zone, then that day's logs.
        var dates = await server.call("/Manager/LogGetDateList", auth, $"timezone={(int)DateTimeOffset.Now.Offset.TotalMinutes}");
        // The offset is in minutes east of UTC. For example, UTC+9 sends 540.
        Assert.True(wJson.deserialize(out List<long> days, StandIn.encDec.decryptDecompress(dates.responseContentBytes)));
        // Each entry is the ticks of a day. All logs were written today, so there is exactly one.
        var day = new DateTime(Assert.Single(days), DateTimeKind.Utc);
        Assert.Equal(DateTime.Now.Date, day.Date);
        // The day is asked for as local midnight turned into UTC ticks.
        var logs = await server.call("/Manager/LogGetList", auth, $"utcDate={new DateTime(day.Year, day.Month, day.Day).ToUniversalTime().Ticks}");
        // Log's brush needs WPF, so the entries are read as JSON nodes by Log's member names.
        Assert.True(wJson.deserialize(out JsonArray entries, StandIn.encDec.decryptDecompress(logs.responseContentBytes)));
        Assert.Equal(3, entries.Count(i => (string?)i!["tag"] == "Manager" && (string?)i["_managerId"] == "boss"));
        Assert.Equal("127.0.0.1", wCommon.ipUIntToString((uint)(long)entries[0]!["ip"]!));
    }
}
