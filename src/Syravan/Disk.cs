using System.IO;
using System.Text.Json.Serialization;
using GalleZo;
using norveRio;

namespace Syravan;

/// <summary>
/// A disk that a store's servers serve to its clients: a physical drive, a logical drive or a VHD
/// file. A child VHD names its parent through parentKey; wParentChildrenStatic.calc links them.
/// </summary>
public class Disk : IComparable<Disk>, wParentChildren
{
    /// <summary>
    /// Unique in the store, non-zero and 32 bits wide (Store.getNewDiskKey).
    /// </summary>
    public long key { get; set; }
    /// <summary>
    /// 0 when the disk has no parent.
    /// </summary>
    public long parentKey { get; set; }
    public int serverGroupId { get; set; }
    public DiskType type { get; set; }
    public string? filePath { get; set; }
    public int physicalDrive { get; set; }
    public char logicalDrive { get; set; }
    public string? memo { get; set; }

    public wParentChildren? parent;
    public List<wParentChildren> children = new();
    public int depth;

    /// <summary>
    /// Edit state of the client dialog, which works on copies of the store's disks.
    /// </summary>
    [JsonIgnore]
    public bool isSelected { get; set; }
    [JsonIgnore]
    public double ramWritebackSizeGB { get; set; }

    #region 속성

    public string name => type switch
    {
        DiskType.Physical => $"PhysicalDrive{physicalDrive}",
        DiskType.Logical => $"{logicalDrive}:",
        _ => Path.GetFileName(filePath) ?? "",
    };

    /// <summary>
    /// Labels of the disk add window.
    /// </summary>
    public string typeStr => type switch
    {
        DiskType.Physical => "물리 디스크",
        DiskType.Logical => "논리 드라이브",
        DiskType.File => "파일",
        DiskType.Personal => "개별 디스크",
        _ => "",
    };

    /// <summary>
    /// Drives get the drive icon, VHD files the virtual disk icon. Typed object, like every icon of
    /// a JSON model, because System.Text.Json resolves the type of each public property, even an
    /// ignored one, and WPF types do not load where WPF is absent (the tests).
    /// </summary>
    [JsonIgnore]
    public object icon => type is DiskType.File or DiskType.Personal ? IconSet.dmdskres_455 : IconSet.dmdskres_362;

    #endregion

    /// <summary>
    /// The stored fields only, without the tree links, so the copies can be linked again.
    /// </summary>
    public Disk copy()
    {
        return new Disk
        {
            filePath = filePath,
            key = key,
            logicalDrive = logicalDrive,
            memo = memo,
            parentKey = parentKey,
            physicalDrive = physicalDrive,
            serverGroupId = serverGroupId,
            type = type,
        };
    }

    /// <summary>
    /// Orders by server group, then type, then name (ignoring case), then key.
    /// </summary>
    public int CompareTo(Disk? other)
    {
        if (other == null)
            return 1;

        var result = serverGroupId.CompareTo(other.serverGroupId);
        if (result != 0)
            return result;

        result = type.CompareTo(other.type);
        if (result != 0)
            return result;

        result = string.Compare(name, other.name, StringComparison.OrdinalIgnoreCase);
        if (result != 0)
            return result;

        return key.CompareTo(other.key);
    }

    #region wParentChildren

    public void addChild(wParentChildren child) => children.Add(child);
    public void clearChildren() => children.Clear();
    public List<wParentChildren> getChildren() => children;
    public wParentChildren getParent() => parent;
    public bool isParent(wParentChildren candidate) => candidate is Disk disk && parentKey != 0 && disk.key == parentKey;
    public void setDepth(int depth) => this.depth = depth;
    public void setParent(wParentChildren? parent) => this.parent = parent;

    #endregion
}
