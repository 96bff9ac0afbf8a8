/*
 * Byte-backed categories, with None as zero, the default for unset values.
 */
namespace Syravan {
    public enum DriveCleanupProtection : byte {
        None,
        Game,
        ContainsProtected,
        Patch,
        System,
        ReparsePoint,
        Inaccessible,
    }
}
