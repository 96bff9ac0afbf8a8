using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Windows Script Host shell (WScript.Shell), reached through IDispatch, so only the dispatch
    /// ids matter and not the member order.
    /// </summary>
    [Guid("41904400-BE18-11D3-A28B-00104BD35090"), ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        /// <summary>
        /// Only the DispId must match the shell's dispatch id. The returned IDispatch is used as
        /// IWshShortcut.
        /// </summary>
        [DispId(1002)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(1000)]
        string Arguments { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr), In] set; }

        [DispId(1001)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr), In] set; }

        [DispId(1003)]
        string IconLocation { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr), In] set; }

        [DispId(1004)]
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr), In] set; }

        [DispId(1006)]
        int WindowStyle { get; [param: In] set; }

        [DispId(1007)]
        string WorkingDirectory { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr), In] set; }

        /// <summary>
        /// The properties set above are written to the shortcut file only by this call.
        /// </summary>
        [DispId(2001)]
        void Save();
    }
}
