using System.Net;
using norveRio;
using Xunit;

namespace GalleZo.Tests;

public class RegisterTests
{
    [Fact]
    public async Task register_form_reaches_the_stand_in_and_its_answers_parse()
    {
        await using var server = await StandIn.start();
        // '&' and '=' in a value survive the escaped form: the password logs in afterwards.
        Assert.Equal((NetworkCredentialStatus.Success, RegisterResult.Success), await server.register("boss", "pass&w=rd1", "010-1234-5678"));
        Assert.Equal(HttpStatusCode.OK, (await server.call("/Manager/Login", StandIn.auth("boss", "pass&w=rd1"))).responseStatusCode);
        Assert.Equal((NetworkCredentialStatus.Success, RegisterResult.AlreadyId), await server.register("boss", "password2", "010-0000-0000"));
        Assert.Equal((NetworkCredentialStatus.Success, RegisterResult.AlreadyTel), await server.register("other", "password2", "010-1234-5678"));
    }

    [Fact]
    public async Task register_another_sends_the_admin_auth_and_a_refused_one_fails()
    {
        await using var server = await StandIn.start();
        await server.register("boss", "password1", "010-1234-5678");
        Assert.Equal((NetworkCredentialStatus.Success, RegisterResult.Success), await server.register("staff", "password2", "010-2222-3333", StandIn.auth("boss", "password1")));
        // 401 with no body: the request failed and the empty answer parses as Error.
        Assert.Equal((NetworkCredentialStatus.Failure, RegisterResult.Error), await server.register("staff2", "password2", "010-4444-5555", StandIn.auth("boss", "wrong")));
    }

    [Theory]
    [InlineData("boss01", 4, 20, EnumInputString.AlphaAndNumber, true)]
    [InlineData("bos", 4, 20, EnumInputString.AlphaAndNumber, false)]
    [InlineData("보스01", 4, 20, EnumInputString.AlphaAndNumber, false)]
    [InlineData("p@ss-W0rd!", 8, 64, EnumInputString.Password, true)]
    [InlineData("pass word", 8, 64, EnumInputString.Password, false)]
    [InlineData("홍길동", 2, 20, EnumInputString.Hangul, true)]
    [InlineData("홍길동a", 2, 20, EnumInputString.Hangul, false)]
    [InlineData("+821012345", 10, 12, EnumInputString.Phone, true)]
    [InlineData("010.1234.56", 10, 12, EnumInputString.Phone, false)]
    public void input_rules_check_length_and_the_characters_of_each_kind(string text, int minLength, int maxLength, EnumInputString kind, bool valid)
    {
        Assert.Equal(valid, wControlText.rule(text, minLength, maxLength, kind) == null);
    }
}
