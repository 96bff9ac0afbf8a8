using System.ComponentModel;
using System.Text.Json.Serialization;
using norveRio;

namespace Syravan;

/// <summary>
/// A manager account. In the account list each manager is the child of its boss (_bossId), linked
/// by wParentChildrenStatic.calc.
/// </summary>
public class Manager : INotifyPropertyChanged, IComparable<Manager>, wParentChildren
{
    /// <summary>
    /// Login id, lower case.
    /// </summary>
    public string _id { get; set; }
    public string? _bossId { get; set; }
    public string? bossName { get; set; }
    public string? name { get; set; }
    public string? pw { get; set; }
    public string? tel { get; set; }
    public ManagerType type { get; set; }
    public DateTime registerDate { get; set; }
    public DateTime? lastLoginDate { get; set; }
    public DateTime? deletedDate { get; set; }

    /// <summary>
    /// A search hit in the account list.
    /// </summary>
    [JsonIgnore]
    public bool isHighlighted { get; set; }

    public wParentChildren? parent;
    public List<wParentChildren> children = new();
    public int depth;

    #region 속성

    public bool isDeleted => deletedDate != null;
    public string nameIdStr => $"{name} ({_id})";
    public string? nameLower => name?.ToLowerInvariant();

    /// <summary>
    /// Korean labels, because search keywords are lower-cased before they are matched.
    /// </summary>
    public string typeStr => type switch
    {
        ManagerType.Admin => "관리자",
        ManagerType.Monitor => "모니터링",
        _ => type.ToString(),
    };

    public string registerDateStr => wCommon.dateTimeToString(registerDate);
    public string lastLoginDateStr => lastLoginDate is { } date ? wCommon.dateTimeToString(date) : "";
    public string deletedDateStr => deletedDate is { } date ? wCommon.dateTimeToString(date) : "";

    #endregion

    /// <summary>
    /// Orders siblings by name, then by id.
    /// </summary>
    public int CompareTo(Manager? other)
    {
        if (other == null)
            return 1;

        var result = string.Compare(name, other.name, StringComparison.Ordinal);
        if (result != 0)
            return result;

        return string.Compare(_id, other._id, StringComparison.Ordinal);
    }

    #region wParentChildren

    public void addChild(wParentChildren child) => children.Add(child);
    public void clearChildren() => children.Clear();
    public List<wParentChildren> getChildren() => children;
    public wParentChildren getParent() => parent;
    public bool isParent(wParentChildren candidate) => candidate is Manager boss && boss != this && boss._id == _bossId;
    public void setDepth(int depth) => this.depth = depth;
    public void setParent(wParentChildren? parent) => this.parent = parent;

    #endregion

    public event PropertyChangedEventHandler? PropertyChanged;

    public void changed(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #region 캐시

    /// <summary>
    /// The account list, keyed by lower-case id; setMap swaps the whole dictionary.
    /// </summary>
    private static volatile Dictionary<string, Manager> map = new();

    public static Dictionary<string, Manager> getMap() => map;

    public static void setMap(Dictionary<string, Manager> map)
    {
        Manager.map = map;
    }

    public static Manager? getById(string? id)
    {
        return id != null && map.TryGetValue(id, out var manager) ? manager : null;
    }

    /// <summary>
    /// Called after the account or store list is replaced, so every row re-reads its values.
    /// </summary>
    public static void refresh()
    {
        foreach (var manager in map.Values)
            manager.changed(null);
    }

    #endregion
}
