namespace Syravan;

public static class SyravanLib
{
    /// <summary>
    /// Shown in the process-name tooltip of ProcessNetworkRateLimitWindow.
    /// </summary>
    public static string executableFileExtensions { get; } = "*.exe; *.com";
}
