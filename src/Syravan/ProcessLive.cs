using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace Syravan;

/// <summary>
/// A process of a client, as the channel reports it. The process list keeps one row per pid and
/// copies newer values into it.
/// </summary>
public class ProcessLive : INotifyPropertyChanged
{
    public uint pid { get; set; }
    public string? processName { get; set; }
    /// <summary>
    /// Session id.
    /// </summary>
    public uint sid { get; set; }
    public string? userName { get; set; }
    /// <summary>
    /// CPU load, shown as reported.
    /// </summary>
    public double load { get; set; }
    /// <summary>
    /// In bytes, shown as reported.
    /// </summary>
    public ulong workingSet { get; set; }
    /// <summary>
    /// Main window title.
    /// </summary>
    public string? title { get; set; }
    /// <summary>
    /// Full path of the executable; its icon is asked for by this path.
    /// </summary>
    public string? fileName { get; set; }

    public byte[]? iconBytes { get; set; }
    public BitmapImage? icon { get; set; }
    /// <summary>
    /// Set once an icon reply has come, even an empty one, so the icon is not asked for again.
    /// </summary>
    public bool isIconSet { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void changed(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
