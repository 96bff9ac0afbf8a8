using System.Net;
using norveRio;
using Xunit;

namespace GalleZo.Tests;

public class CommonTests
{
    [Fact]
    public void ipv4_is_held_first_octet_in_low_byte_and_round_trips()
    {
        Assert.Equal(0x04030201u, wCommon.ipAddressToIpUInt(IPAddress.Parse("1.2.3.4")));
        Assert.Equal("192.168.0.10", wCommon.ipUIntToString(wCommon.ipAddressToIpUInt(IPAddress.Parse("192.168.0.10"))));
    }

    [Theory]
    [InlineData("255.255.255.0", true)]
    [InlineData("255.255.128.0", true)]
    [InlineData("255.255.255.255", true)]
    [InlineData("255.0.255.0", false)]
    [InlineData("0.255.255.255", false)]
    [InlineData("0.0.0.0", false)]
    public void netmask_needs_contiguous_ones_from_the_top(string mask, bool expected)
    {
        Assert.Equal(expected, wCommon.isCorrectNetmask(wCommon.ipAddressToIpUInt(IPAddress.Parse(mask))));
    }

    [Fact]
    public void sizes_use_1024_based_units()
    {
        Assert.Equal("512 B", wCommon.byteSizeToString(512));
        Assert.Equal($"{1.5:0.##} KB", wCommon.byteSizeToString(1536));
        Assert.Equal("1 GB", wCommon.byteSizeToString(1L << 30));
    }

    [Fact]
    public void hex_round_trips_and_rejects_bad_text()
    {
        var bytes = wCommon.hexStringToBytes("001122AABBCC");
        Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0xAA, 0xBB, 0xCC }, bytes);
        Assert.Equal("001122AABBCC", wCommon.bytesToHexString(bytes!));
        Assert.Null(wCommon.hexStringToBytes("ABC"));
        Assert.Null(wCommon.hexStringToBytes("zz"));
        Assert.Null(wCommon.hexStringToBytes(null));
    }

    [Fact]
    public void sdbm_hash_and_virtual_macs()
    {
        // h = c + (h << 6) + (h << 16) - h, starting from 0: "a" gives 97, "ab" 97 * 65599 + 98.
        Assert.Equal(97u, wCommon.getHashCodeSdbm("a"u8.ToArray()));
        Assert.Equal(97u * 65599u + 98u, wCommon.getHashCodeSdbm("ab"u8.ToArray()));
        Assert.True(wCommon.isVirtualMac(new byte[] { 0x00, 0x50, 0x56, 1, 2, 3 }));
        Assert.False(wCommon.isVirtualMac(new byte[] { 0x00, 0x50, 0x57, 1, 2, 3 }));
    }

    [Fact]
    public void concatenation_of_null_is_empty_and_timeouts_are_per_key()
    {
        Assert.Equal("", wCommon.arrayConcatenate<int>(null, ","));
        Assert.Equal("1-2", wCommon.arrayConcatenate(new[] { 1, 2 }, "-"));
        Assert.True(wCommon.isTimedout("CommonTests.a", 60000));
        Assert.False(wCommon.isTimedout("CommonTests.a", 60000));
        Assert.True(wCommon.isTimedout("CommonTests.b", 60000));
    }
}
