/*
 * Holds per-item settings and status records (disks, GPU options, monitor layout, network drivers,
 * virtual disk files, writeback usage) whose getters turn raw fields into display text, colours
 * and icons. Each class stands alone and keeps no shared state; the `has` helpers report whether
 * any option is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Syravan {
  public class DiskSetting : IComparable {
    public long diskKey { get; set; }

    public Disk disk;
    public Store store;
    public ulong ramWritebackSize { get; set; }

    #region getter
    [System.Text.Json.Serialization.JsonIgnore]
    public object diskIcon => disk?.icon;
    public string diskName => disk?.name ?? $"? ({diskKey:X8})";
    public string diskTypeStr => disk?.typeStr;
    #endregion

    public override string ToString() => diskName ?? $"{diskKey:X8}";

    /// <summary>
    /// A non-DiskSetting argument sorts this item after it. The same Disk reference, including two
    /// null disks, counts as equal. Otherwise settings with no disk come first, and the rest follow
    /// the Disk comparison.
    /// </summary>
    public int CompareTo(object obj) {
      if (!(obj is DiskSetting other))
        return 1;

      if (this == other)
        return 0;
      if (this.disk == other.disk)
        return 0;

      if (this.disk == null)
        return -1;
      if (other.disk == null)
        return 1;
      return this.disk.CompareTo(other.disk);
    }
  }


  public class GpuSetting {
    public int gSync { get; set; }
    public int physxProcessor { get; set; }
    public int preferredPState { get; set; }
    public int qualityEnhancements { get; set; }
    public int scalingMode { get; set; }
    public int scalingTarget { get; set; }
    public int verticalSync { get; set; }

    #region helper
    /// <summary>
    /// OR-ing the fields is nonzero exactly when some field is nonzero, so any value other than
    /// zero, negatives included, counts as set.
    /// </summary>
    public bool has() => (gSync | physxProcessor | preferredPState | qualityEnhancements |
                          scalingMode | scalingTarget | verticalSync) != 0;
    #endregion
  }


  public class MonitorSetting {
    public int? width { get; set; }
    public int? height { get; set; }
    public int? frequency { get; set; }
    public int? scale { get; set; }
    public bool isPrimary { get; set; }

    public int? positionX { get; set; }
    public int? positionY { get; set; }
    public int? rotation { get; set; }

    #region helper
    /// <summary>
    /// A monitor counts as configured once any nullable field holds a value or it is marked
    /// primary.
    /// </summary>
    public bool has() => width != null || height != null || frequency != null || scale != null || isPrimary ||
                         positionX != null || positionY != null || rotation != null;
    #endregion
  }


  public class NicDriver {
    public string directoryName { get; set; }
    public string manufacturer { get; set; }
    public string provider { get; set; }
    public int driverVerYear { get; set; }
    public int driverVerMonth { get; set; }
    public int driverVerDay { get; set; }
    public List<int> driverVerNumbers { get; set; }

    public override string ToString() {
      var sb = new StringBuilder();
      // An empty manufacturer falls back to provider. For example: "[Acme] 2021-03-07 10.1.2 dir".
      sb.Append($"[{(string.IsNullOrEmpty(manufacturer) ? provider : manufacturer)}]");
      sb.Append($" {driverVerYear:D4}-{driverVerMonth:D2}-{driverVerDay:D2}");
      // The version part is added only when the list exists and has entries.
      if (driverVerNumbers is { Count: > 0 })
        sb.Append($" {norveRio.wCommon.arrayConcatenate(driverVerNumbers, ".")}");
      sb.Append($" {directoryName}");
      return sb.ToString();
    }
  }


  public class VhdFile {
    public long diskKey { get; set; }
    public long fileSize { get; set; }
    public long lastWriteTime { get; set; }

    #region getter
    public string fileSizeStr => norveRio.wCommon.byteSizeToString(fileSize);
    public string lastWriteTimeStr => norveRio.wCommon.dateTimeToString(DateTime.FromFileTime(lastWriteTime));
    #endregion
  }


  public class WritebackPerf {
    public ushort freeSize { get; set; }
    public ushort totalSize { get; set; }

    #region getter
    /// <summary>
    /// Usage of 0.95 or more turns the cell red. For example, 97 of 100 gives 0.97.
    /// </summary>
    public Color backgroundColor => ratio < 0.95 ? Colors.RoyalBlue : Colors.Red;
    public Brush foreground => Brushes.White;
    public HorizontalAlignment horizontalAlignment => HorizontalAlignment.Center;
    public string sizeStr => $"{usedSize:N0} GB / {totalSize:N0} GB";

    public ushort usedSize => (ushort)(totalSize - freeSize);
    /// <summary>
    /// A zero total gives 0 rather than dividing by zero.
    /// </summary>
    public double ratio => totalSize > 0 ? usedSize / (double)totalSize : 0;
    public string toString => $"{usedSize} / {totalSize}";
    #endregion


    public override string ToString() => $"{usedSize} / {totalSize} {ratio * 100:N0}%";
  }
}
