using norveRio;
using Xunit;

namespace GalleZo.Tests;

public class EncDecTests
{
    [Fact]
    public void strings_round_trip_deterministically_as_header_safe_text()
    {
        var encDec = new wEncDec();
        string cipher = encDec.encryptStr("관리자 pw&=");
        Assert.Equal(cipher, new wEncDec().encryptStr("관리자 pw&="));
        Assert.Matches("^[0-9A-F]+$", cipher);
        Assert.Equal("관리자 pw&=", encDec.decryptStr(cipher));
        Assert.Null(encDec.decryptStr("not hex"));
        Assert.Null(encDec.decryptStr(cipher[..^2]));
    }

    [Fact]
    public void bodies_round_trip_and_damage_gives_null()
    {
        var encDec = new wEncDec();
        byte[] body = System.Text.Encoding.UTF8.GetBytes(new string('x', 1000));
        byte[] sent = encDec.compressEncrypt(body);
        Assert.True(sent.Length < body.Length);
        Assert.Equal(body, encDec.decryptDecompress(sent));
        Assert.Null(encDec.decryptDecompress(null));
        Assert.Null(encDec.decryptDecompress(sent[..^16]));
        Assert.Null(encDec.decryptDecompress(new byte[16]));
    }
}
