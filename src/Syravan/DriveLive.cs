using norveRio;

namespace Syravan;

/// <summary>
/// A volume (drive letter) of a server or client, as the channel reports it.
/// </summary>
public class DriveLive
{
    /// <summary>
    /// Upper-case letter.
    /// </summary>
    public char drive { get; set; }
    public string? label { get; set; }
    /// <summary>
    /// In bytes.
    /// </summary>
    public long totalSize { get; set; }
    public long freeSize { get; set; }

    public string sizeStr => $"{wCommon.byteSizeToString(totalSize)} 중 {wCommon.byteSizeToString(freeSize)} 사용 가능";
}
