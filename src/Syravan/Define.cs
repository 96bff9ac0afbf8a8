/*
 * Shared kind enumerations; most end with Max, one past the last real value, so it works as a
 * count or bound. DiskType and SsdVhdTransferType fit in a byte.
 */
namespace Syravan;

public enum DiskType : byte
{
    None,
    Physical,
    Logical,
    File,
    Personal,
}

public enum FeatureType
{
    Recovery,
    Patch,
    Vpn,
    Ott,
    Max,
}

public enum LicenseType
{
    Monthly,
    Long,
    Temp,
    Stopped,
    Max,
}

public enum ManagerType
{
    Admin,
    Monitor,
    Max,
}

public enum PxeType
{
    Normal,
    Fixed,
    SecureBootVm,
    SyravanDiskPxe,
    Max,
}

public enum SsdVhdTransferType : byte
{
    None = 0,
    Bios,
    Uefi,
    Max,
}
