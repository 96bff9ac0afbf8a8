/*
 * Defines one-byte message identifiers for three separate message sets: general management
 * packets, packets a recovery client acts on, and packets a recovery server acts on. Every value
 * is implicit and counts up from Nop = 0. Inserting, removing or reordering a member therefore
 * renumbers every member after it, and any other side reading these bytes must use the same order.
 */
using NetFwTypeLib;
using System.Collections.Concurrent;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Web;
using System.Windows;

namespace GalleZo;

/// <summary>
/// Values run from Nop = 0 to ResetMaxTemperatures = 35, and a byte holds up to 255.
/// </summary>
public enum WmscPacketId : byte
{
    Nop,
    CommandRunRequest,
    DirFileListRequest,
    DirFileListResponse,
    DiskCleanRequest,
    DiskListRequest,
    DiskListResponse,
    DriveFormatRequest,
    DriveListRequest,
    DriveListResponse,
    LockScreenRequest,
    LogContentRequest,
    LogContentResponse,
    LogDeleteRequest,
    LogListRequest,
    LogListResponse,
    LoginWindowRequest,
    Module,
    MonitorControlRequest,
    RestartRequest,
    ScreenshotRequest,
    ScreenshotResponse,
    StatusRequest,
    StatusResponse,
    StoreIsChanged,
    StoreRequest,
    StoreResponse,
    UpdateRequest,
    WakeOnLanRequest,
    /// <summary>
    /// The members above are in alphabetical order and these follow them, so adding new ids at the
    /// end leaves every earlier value unchanged.
    /// </summary>
    ProcessListRequest,
    ProcessListResponse,
    TerminateProcessRequest,
    FileIconListRequest,
    FileIconListResponse,
    ClientDbSet,
    ResetMaxTemperatures,
}

public enum WmscRecoveryClientPacketId : byte
{
    Nop,
    PowerOffRequest,
    RebootRequest,
    VhdTransferRequest,
}

/// <summary>
/// Numbers are separate per enum: PowerOffRequest is 1 in the client set but 5 here, and
/// ClientDbSet is 16 here but 34 in WmscPacketId.
/// </summary>
public enum WmscRecoveryServerPacketId : byte
{
    Nop,
    ClientHardwareConfig,
    CollectClientsRequest,
    CollectClientsResponse,
    DiskFileInfo,
    PowerOffRequest,
    RebootRequest,
    ServerLiveInfo,
    VhdCompact,
    VhdCreateChild,
    VhdDelete,
    VhdMerge,
    VhdReset,
    WritebackApply,
    WritebackFileInfo,
    WritebackReset,
    ClientDbSet,
    NicDriversRequest,
    NicDriversResponse,
}
