/*
 * Defines four byte-backed enums of packet identifiers, split into client and server sets for two
 * protocol families, with no behaviour of their own. Each member's value is its position counted
 * from zero, so Nop is 0 in every set and the declaration order is the numbering itself.
 */
using K4os.Compression.LZ4;
using K4os.Compression.LZ4.Streams;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;
using WPath = System.Windows.Shapes.Path;
using WinMessageBox = System.Windows.MessageBox;

namespace GalleZo {
    /// <summary>
    /// Values run from Nop = 0 to PowerOffRequest = 4; inserting or reordering a member renumbers
    /// every one after it, so new ids go at the end.
    /// </summary>
    public enum WmscPatchClientPacketId : byte {
        Nop,
        SyncStart,
        SyncStop,
        ClientList,
        PowerOffRequest,
    }
    public enum WmscStreamCloudClientPacketId : byte {
        Nop,
        CertRequest,
        CertResponse,
    }
    /// <summary>
    /// The largest set: DriveCleanupStopRequest is 23, and the byte type allows values up to 255.
    /// </summary>
    public enum WmscPatchServerPacketId : byte {
        Nop,
        AppDatasRequest,
        AppDatasResponse,
        AppDataDelete,
        AppDataRefresh1,
        AppDataRefresh2,
        AppDataDownload,
        AppDataStop,
        AppDataStartNow,
        AppDataUndo,
        LocalServersRequest,
        LocalServersResponse,
        ForePatchMigrationRequest,
        SyncStatus,
        SyncStartRequest,
        SyncStopRequest,
        SyncHeartbeat,
        DriveCleanupScanRequest,
        DriveCleanupScanProgress,
        DriveCleanupScanResponse,
        DriveCleanupDeleteRequest,
        DriveCleanupDeleteProgress,
        DriveCleanupDeleteResponse,
        DriveCleanupStopRequest,
    }
    public enum WmscStreamCloudServerPacketId : byte {
        Nop,
    }
}
