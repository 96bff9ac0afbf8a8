/*
 * Holds one log record and derives display values from it: a brush coloured from the tag, a local
 * time string, a formatted IP, a combined manager label and lowercased copies of text fields.
 */
using norveRio;

namespace Syravan;

public class Log
{
    public System.DateTime date { get; set; }
    public string? _id { get; set; }
    public long ip { get; set; }
    public string? _managerId { get; set; }
    public string? managerName { get; set; }
    public string message { get; set; }
    public string? tag { get; set; }

    #region 속성

    /// <summary>
    /// A non-null tag, even an empty one, is UTF-8 encoded, hashed with getHashCodeSdbm and passed
    /// to wColor.generate, so equal tags give equal hashes; a null tag gives a transparent brush.
    /// </summary>
    public System.Windows.Media.SolidColorBrush background => this.tag != null ? wColor.generate((int)wCommon.getHashCodeSdbm(System.Text.Encoding.UTF8.GetBytes(this.tag))) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);

    public string dateStr
    {
        get
        {
            // ToLocalTime treats an Unspecified Kind as UTC and leaves a Local value unchanged.
            var _date = date.ToLocalTime();
            // For example, 9:05:07.042 becomes "09시 05분 07.042초".
            return $"{_date.Hour:D2}시 {_date.Minute:D2}분 {_date.Second:D2}.{_date.Millisecond:D3}초";
        }
    }

    public string ipStr => wCommon.ipUIntToString((uint)ip);
    public string? _managerIdLower => this._managerId?.ToLowerInvariant();

    /// <summary>
    /// Null parts concatenate as empty text, so both null gives " ()".
    /// </summary>
    public string? managerNameIdStr => this.managerName + " (" + this._managerId + ")";
    public string? managerNameLower => this.managerName?.ToLowerInvariant();
    /// <summary>
    /// Invariant-culture lowercasing; a null message stays null.
    /// </summary>
    public string? messageLower => this.message?.ToLowerInvariant();
    public string? tagLower => this.tag?.ToLowerInvariant();

    #endregion
}
