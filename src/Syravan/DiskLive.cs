using norveRio;

namespace Syravan;

/// <summary>
/// A physical disk of a server or client, as the channel reports it.
/// </summary>
public class DiskLive
{
    /// <summary>
    /// The physical drive number, the one Disk.physicalDrive stores.
    /// </summary>
    public int index { get; set; }
    public string? name { get; set; }
    /// <summary>
    /// In bytes.
    /// </summary>
    public long size { get; set; }

    public string sizeStr => wCommon.byteSizeToString(size);
}
