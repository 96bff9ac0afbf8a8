using System.IO;
using norveRio;

namespace GalleZo;

public class Setting
{
    public void load()
    {
        // Loads into a new instance and replaces App.setting only on success; on a missing or
        // unreadable file App.setting is left unchanged.
        if (wJson.deserializeFile<Setting>(out var file, Path.Combine(wCommon.baseDirectory, "GalleZo.json"), null))
            App.setting = file;
    }

    public void save()
    {
        // Writes App.setting rather than this instance, so saving from any Setting object persists
        // the shared settings.
        wJson.serializeFile(App.setting, true, Path.Combine(wCommon.baseDirectory, "GalleZo.json"));
    }

    /// <summary>
    /// Serialized as given into GalleZo.json next to the executable.
    /// </summary>
    public string id { get; set; }
    public string pw { get; set; }

    /// <summary>
    /// The web server's domains ("host" or "host:port"), tried in order; the updater gets them
    /// too, with the pipe name it connects to when the program must quit and the key it asks for
    /// hashes with.
    /// </summary>
    public string[] domains { get; set; }
    public string updatePipeName { get; set; }
    public string updateKey { get; set; }

    /// <summary>
    /// Each flag records whether that client-list column is chosen for display.
    /// </summary>
    public bool client_column_isOnline { get; set; }
    public bool client_column_number { get; set; }
    public bool client_column_groupName { get; set; }
    public bool client_column_nameOrNumber { get; set; }
    public bool client_column_ip_mac { get; set; }
    public bool client_column_pxe_ssd { get; set; }
    public bool client_column_diskBytes { get; set; }
    public bool client_column_drives { get; set; }
    public bool client_column_firstFileDiskName_writebackSize { get; set; }
    public bool client_column_primaryServerNames_currentServerNames { get; set; }
    public bool client_column_os_version_elapsed { get; set; }
    public bool client_column_baseboard_cpu_memory { get; set; }
    public bool client_column_gpu_monitor { get; set; }
    public bool client_column_nic { get; set; }
}
