using System.Net;
using norveRio;
using Syravan;
using Xunit;

namespace GalleZo.Tests;

public class ClientRequestTests
{
    [Fact]
    public async Task client_add_gets_a_new_id_edit_replaces_the_client_with_that_id_and_delete_removes_it()
    {
        await using var server = await StandIn.start();
        await server.register("boss", "password1", "010-1234-5678");
        string auth = StandIn.auth("boss", "password1");
        // This registers exactly one store under "boss", so Assert.Single on the store list finds
        // it.
        await server.call("/Manager/StoreRegister", auth, wJson.serialize(new { licenseCount = 5, licenseTypeIndex = (int)LicenseType.Long, managerId = "boss", storeName = "강남점" }), true);
        Assert.True(wJson.deserialize(out List<Store> stores, StandIn.encDec.decryptDecompress((await server.call("/Manager/StoreGetList", auth)).responseContentBytes)));
        string storeId = Assert.Single(stores)._id;
        async Task<Client> stored()
        {
            var get = await server.call("/Manager/StoreGet", auth, $"_storeId={storeId}");
            Assert.True(wJson.deserialize(out Store store, StandIn.encDec.decryptDecompress(get.responseContentBytes)));
            return Assert.Single(store.clients!);
        }

        // The new client has no _id. The test expects the server to assign one.
        var newClient = new Client { number = 3, name = "PC-3", recovery = new ClientRecovery { mac = "001122AABBCC", addressIp = 0x0A000003 } };
        // The same call adds (true) or, at the edit below, replaces (false).
        Assert.Equal(HttpStatusCode.OK, (await Client.httpRequest(storeId, [newClient], true, server.domainSet, StandIn.successStatus, auth)).responseStatusCode);
        var added = await stored();
        Assert.False(string.IsNullOrEmpty(added._id));
        Assert.Equal((3, "PC-3", "001122AABBCC", 0x0A000003L), (added.number, added.name, added.recovery!.mac, added.recovery.addressIp));

        added.name = "PC-4";
        // This changes a field besides the name. The check below shows that the edit replaces the
        // stored client, and that the mac the client already carries stays.
        added.isDisabled = true;
        Assert.Equal(HttpStatusCode.OK, (await Client.httpRequest(storeId, [added], false, server.domainSet, StandIn.successStatus, auth)).responseStatusCode);
        var edited = await stored();
        Assert.Equal((added._id, "PC-4", true, "001122AABBCC"), (edited._id, edited.name, edited.isDisabled, edited.recovery!.mac));

        Assert.Equal(HttpStatusCode.OK, (await Client.httpDeleteRequest(storeId, [added._id], server.domainSet, StandIn.successStatus, auth)).responseStatusCode);
        var get = await server.call("/Manager/StoreGet", auth, $"_storeId={storeId}");
        Assert.True(wJson.deserialize(out Store store, StandIn.encDec.decryptDecompress(get.responseContentBytes)));
        // The clients list may come back absent rather than empty, so null counts as no clients.
        Assert.Empty(store.clients ?? []);
    }
}
