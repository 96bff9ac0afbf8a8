/*
 * Holds one client's recovery settings (network addresses, boot, disk, display, debugger and
 * driver options) and exposes read-only properties that turn the stored numbers and MAC into
 * display text, with "-" when a value is zero or missing. ClientRecovery.has() reports whether any
 * field differs from its default and hands the nested debugger, GPU and monitor objects to their
 * own has() methods. The two MAC-derived properties cache their first result in private fields.
 */
using System.Linq;

namespace Syravan;

public class ClientRecovery
{
    #region 속성

    public string mac { get; set; }

    /// <summary>
    /// IP values are stored as long; each Str property treats 0 or less as unset and casts to uint
    /// before calling ipUIntToString.
    /// </summary>
    public long addressIp { get; set; }
    public long netmaskIp { get; set; }
    public long gatewayIp { get; set; }
    public System.Collections.Generic.List<long>? dnsIp { get; set; }

    public string autoRunCommand { get; set; }
    public bool autoWol { get; set; }

    public int bootOption { get; set; }

    public Debugger? debugger { get; set; }

    public System.Collections.Generic.List<DiskSetting>? diskSettings { get; set; }

    public bool dontChangeBootOrder { get; set; }

    public bool driverIntelPep { get; set; }

    public GpuSetting? gpuSetting { get; set; }

    public bool isPermanent { get; set; }

    public MonitorSetting? monitor1Setting { get; set; }
    public MonitorSetting? monitor2Setting { get; set; }

    public string nicDriver { get; set; }

    public System.UInt64 personalDiskSize { get; set; }
    public bool personalIsEnabled { get; set; }
    public bool powerSavingMode { get; set; }

    public System.Collections.Generic.List<ProcessNetworkRateLimit>? processNetworkRateLimits { get; set; }

    public System.Collections.Generic.SortedSet<string>? _primaryServerIds { get; set; }

    public PxeType pxeType { get; set; }
    public bool secureBoot { get; set; }
    public SsdVhdTransferType ssdVhdTransferType { get; set; }

    public bool? useMonitorOutputOrder { get; set; }
    public string? vanguardDriverPath { get; set; }

    public string addressIpStr => this.addressIp > 0 ? norveRio.wCommon.ipUIntToString((uint)this.addressIp) : "-";

    /// <summary>
    /// A null or empty list gives 0, which dnsIp1Str shows as "-"; only the first two entries are
    /// exposed this way.
    /// </summary>
    public long dnsIp1 => this.dnsIp?.Count > 0 ? this.dnsIp[0] : 0;

    public string dnsIp1Str => this.dnsIp1 > 0 ? norveRio.wCommon.ipUIntToString((uint)this.dnsIp1) : "-";

    public long dnsIp2 => this.dnsIp?.Count > 1 ? this.dnsIp[1] : 0;
    public string dnsIp2Str => this.dnsIp2 > 0 ? norveRio.wCommon.ipUIntToString((uint)this.dnsIp2) : "-";

    public string gatewayIpStr => this.gatewayIp > 0 ? norveRio.wCommon.ipUIntToString((uint)this.gatewayIp) : "-";

    /// <summary>
    /// False for a null list or when every entry has ramWritebackSize 0.
    /// </summary>
    public bool hasRamWritebackSetting => this.diskSettings?.Any(i => i.ramWritebackSize != 0) == true;

    ///<summary>macBytes 캐시</summary>
    private byte[]? macBytesCache;
    /// <summary>
    /// Parsed from mac by hexStringToBytes on first read and reused afterward, so setting mac later
    /// does not change it.
    /// </summary>
    public byte[] macBytes => this.macBytesCache ?? (this.macBytesCache = norveRio.wCommon.hexStringToBytes(this.mac));

    ///<summary>macStr 캐시</summary>
    private string? macStrCache;
    /// <summary>
    /// A null or empty mac gives "-", and a mac whose length isn't 12 is returned as is. A
    /// 12-character mac is split into six hyphenated pairs, e.g. "001A2B3C4D5E" becomes
    /// "00-1A-2B-3C-4D-5E". The result is cached like macBytes.
    /// </summary>
    public string macStr =>
        this.macStrCache ?? (this.macStrCache = string.IsNullOrEmpty(this.mac) ? "-" :
         this.mac.Length != 12 ? this.mac :
          $"{this.mac.Substring(0, 2)}-{this.mac.Substring(2, 2)}-{this.mac.Substring(4, 2)}-{this.mac.Substring(6, 2)}-{this.mac.Substring(8, 2)}-{this.mac.Substring(10, 2)}");

    /// <summary>
    /// Lowercases the formatted form, so "-" stays "-".
    /// </summary>
    public string macStrLower => this.macStr.ToLowerInvariant();
    public string netmaskIpStr => this.netmaskIp > 0 ? norveRio.wCommon.ipUIntToString((uint)this.netmaskIp) : "-";

    /// <summary>
    /// Left out of JSON; yields the IconSet entry only when isPermanent is true, otherwise null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public object? permanentIcon => this.isPermanent ? GalleZo.IconSet.mstscax_13546 : null;

    #endregion

    /// <summary>
    /// 하나일 경우 기본값이 아닌 무엇인가 설정이 되있다는 뜻.
    /// 설정이 하나도 없는 경우 0
    /// </summary>
    public bool has()
    {
        // Returns true at the first non-default field, so the order of checks doesn't affect the
        // result.
        if (this.mac?.Length > 0) return true;

        // A dnsIp list holding only zeros counts as unset.
        if (this.addressIp != 0 || this.netmaskIp != 0 || this.gatewayIp != 0 || this.dnsIp?.Any(i => i != 0) == true) return true;

        if (this.autoRunCommand?.Length > 0 || this.autoWol) return true;

        if (this.bootOption != 0) return true;

        // Nested objects count only when present and their own has() returns true.
        if (this.debugger?.has() == true) return true;

        // Any entry counts, even if its values are all defaults.
        if (this.diskSettings?.Count > 0) return true;

        if (this.dontChangeBootOrder) return true;

        if (this.driverIntelPep) return true;

        if (this.gpuSetting?.has() == true) return true;

        if (this.isPermanent) return true;

        if (this.monitor1Setting?.has() == true || this.monitor2Setting?.has() == true) return true;

        if (this.nicDriver?.Length > 0) return true;

        if (this.personalDiskSize > 0 || this.personalIsEnabled || this.powerSavingMode) return true;

        if (this.processNetworkRateLimits?.Count > 0) return true;

        if (this._primaryServerIds?.Count > 0) return true;

        // Normal (0) is the default PXE type and None the default transfer type; any other value
        // counts as set.
        if (this.pxeType != PxeType.Normal) return true;

        if (this.secureBoot) return true;

        if (this.ssdVhdTransferType != SsdVhdTransferType.None) return true;

        // Unset (null) is the default monitor output order, whichever way it is shown.
        if (this.useMonitorOutputOrder != null || this.vanguardDriverPath?.Length > 0) return true;

        // Reached only when every check above found a default.
        return false;
    }
}

public class Debugger
{
    public Type type { get; set; }
    public long netHostIp { get; set; }
    public ushort netPort { get; set; }
    public string? netKey { get; set; }
    public string? netBusParams { get; set; }
    public int serialComPort { get; set; }
    public string? usbTargetName { get; set; }
    public string? usbBusParams { get; set; }

    /// <summary>
    /// 하나일 경우 기본값이 아닌 무엇인가 설정이 되있다는 뜻.
    /// 설정이 하나도 없는 경우 0
    /// </summary>
    public bool has()
    {
        // Any type other than None counts as set, even with empty connection fields.
        if (this.type != Type.None) return true;

        // With type None, leftover net, serial or USB values still count as set.
        if (this.netHostIp != 0 || this.netPort != 0 || this.netKey?.Length > 0 ||
            this.netBusParams?.Length > 0 || this.serialComPort != 0 || this.usbTargetName?.Length > 0 ||
            this.usbBusParams?.Length > 0)
        {
            return true;
        }

        return false;
    }

    public enum Type
    {
        None,
        Net,
        Serial,
        Usb
    }
}
