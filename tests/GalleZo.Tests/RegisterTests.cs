using System.Net;
using norveRio;
using Syravan;
using Xunit;

namespace GalleZo.Tests;

/// <summary>
/// Manager registration and edits through the web server, and the client-side input rules.
/// </summary>
public class RegisterTests
{
    [Fact]
    public async Task register_form_reaches_the_stand_in_and_its_answers_parse()
    {
        await using var server = await StandIn.start();
        // '&' and '=' in a value survive the escaped form: the password logs in afterwards.
        Assert.Equal((NetworkCredentialStatus.Success, RegisterResult.Success), await server.register("boss", "pass&w=rd1", "010-1234-5678"));
        // Logging in with the password containing '&' and '=' works, which shows it was registered
        // unchanged.
        Assert.Equal(HttpStatusCode.OK, (await server.call("/Manager/Login", StandIn.auth("boss", "pass&w=rd1"))).responseStatusCode);
        // A taken id or a taken phone number is refused in the answer body, while the request
        // itself still succeeds.
        Assert.Equal((NetworkCredentialStatus.Success, RegisterResult.AlreadyId), await server.register("boss", "password2", "010-0000-0000"));
        Assert.Equal((NetworkCredentialStatus.Success, RegisterResult.AlreadyTel), await server.register("other", "password2", "010-1234-5678"));
    }

    [Fact]
    public async Task register_and_edit_another_store_the_boss_and_type_and_refuse_outsiders_and_monitors()
    {
        await using var server = await StandIn.start();
        await server.register("boss", "password1", "010-1234-5678");
        await server.register("rival", "password1", "010-9999-9999");
        string boss = StandIn.auth("boss", "password1"), staff = StandIn.auth("staff01", "password2");
        var success = (NetworkCredentialStatus.Success, RegisterResult.Success);
        var refused = (NetworkCredentialStatus.Failure, RegisterResult.Error); // no body
        Assert.Equal(success, await server.register("staff01", "password2", "010-2222-3333", boss));
        // The boss given here is staff01, not the caller, so watcher hangs under staff01.
        Assert.Equal(success, await server.register("watcher", "password3", "010-4444-5555", boss, "staff01", ManagerType.Monitor));
        // Type 3 edits an existing manager. The empty password keeps the old one, which is why
        // staff01 still logs in with password2 below.
        Assert.Equal(success, await server.register("staff01", "", "010-2222-3333", boss, managerType: ManagerType.Monitor, type: 3));
        var managers = await server.call("/Manager/ManagerGetList", boss);
        Assert.True(wJson.deserialize(out List<Manager> list, StandIn.encDec.decryptDecompress(managers.responseContentBytes)));
        // staff01 is now a Monitor, and watcher's boss is staff01.
        Assert.Equal([("boss", null, ManagerType.Admin), ("staff01", "boss", ManagerType.Monitor), ("watcher", "staff01", ManagerType.Monitor)], list.OrderBy(i => i._id).Select(i => (i._id, i._bossId, i.type)));

        // A wrong password (401); a boss outside the caller's managers; a monitoring caller
        // registering or editing another, though it may still edit itself.
        Assert.Equal(refused, await server.register("staff02", "password4", "010-6666-7777", StandIn.auth("boss", "wrong")));
        Assert.Equal(refused, await server.register("staff02", "password4", "010-6666-7777", StandIn.auth("rival", "password1")));
        Assert.Equal(refused, await server.register("staff02", "password4", "010-6666-7777", staff, "staff01"));
        Assert.Equal(refused, await server.register("watcher", "", "010-4444-5555", staff, type: 3));
        // A monitoring manager may still edit itself.
        Assert.Equal(success, await server.register("staff01", "password5", "010-2222-3333", staff, type: 2));
    }

    [Theory]
    [InlineData("boss01", 4, 20, EnumInputString.AlphaAndNumber, true)]
    [InlineData("bos", 4, 20, EnumInputString.AlphaAndNumber, false)]
    [InlineData("보스01", 4, 20, EnumInputString.AlphaAndNumber, false)]
    [InlineData("p@ss-W0rd!", 8, 64, EnumInputString.Password, true)]
    [InlineData("pass word", 8, 64, EnumInputString.Password, false)]
    [InlineData("홍길동", 2, 20, EnumInputString.Hangul, true)]
    [InlineData("홍길동a", 2, 20, EnumInputString.Hangul, false)]
    [InlineData("010-1234-5678", 10, 12, EnumInputString.Phone, true)]
    [InlineData("010.1234.56", 10, 12, EnumInputString.Phone, false)]
    public void input_rules_check_length_and_the_characters_of_each_kind(string text, int minLength, int maxLength, EnumInputString kind, bool valid)
    {
        // null means the text passes. "bos" fails on length, and "010.1234.56" is within length
        // but fails on its dots.
        Assert.Equal(valid, wControlText.rule(text, minLength, maxLength, kind) == null);
    }
}
