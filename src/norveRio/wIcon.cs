using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using WshLib = IWshRuntimeLibrary;

namespace norveRio {
	/// <summary>
	/// Static helpers for shortcut files and shell icons. Failures are swallowed and reported as
	/// false or null rather than thrown.
	/// </summary>
	public class wIcon {
		public enum Size { // 16, 32, 48, 256
			None,
			Small, // The traditional 16x16.
			Large, // The traditional 32x32.
			ExtraLarge, // PIDL_LARGEICONSIZE - 48x48
			Jumbo
		}

		/// <summary>
		/// Writes a .lnk through the Windows Script Host shell object. Returns false on any COM or
		/// IO failure, so the caller cannot tell which step failed.
		/// </summary>
		public static bool createShortcut(string linkPath, string targetPath, string arguments = null, string iconPath = null) {
			try {
				WshLib.WshShell shell = (WshLib.WshShell) Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
				WshLib.IWshShortcut shortcut = (WshLib.IWshShortcut) shell.CreateShortcut(linkPath);
				shortcut.Arguments = arguments;
				shortcut.Description = null;
				// With no explicit icon the shortcut shows the target's own icon.
				shortcut.IconLocation = iconPath ?? targetPath;
				shortcut.TargetPath = targetPath;
				// A window style of 1 opens the target in a normal window.
				shortcut.WindowStyle = 1;
				// The working directory is the target's folder, so a target that uses relative
				// paths finds its own files.
				shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
				shortcut.Save();
			} catch {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes an Internet shortcut as INI text in UTF-16. Returns false if the file cannot be
		/// written. A null icon path leaves IconFile empty.
		/// </summary>
		public static bool createUrl(string linkPath, string url, string iconPath = null, int iconIndex = 0) {
			try {
				File.WriteAllText(linkPath,
					"[DEFAULT]\r\n" +
					$"BASEURL={url}\r\n" +
					"[{000214A0-0000-0000-C000-000000000046}]\r\n" +
					"Prop3=19,2\r\n" +
					"[InternetShortcut]\r\n" +
					"IDList=\r\n" +
					$"URL={url}\r\n" +
					$"IconFile={iconPath}\r\n" +
					$"IconIndex={iconIndex}\r\n", System.Text.Encoding.Unicode);
			} catch {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Never throws. Returns null when the file is missing, has no icon, or extraction fails.
		/// The result is frozen, so it can be used on any thread.
		/// </summary>
		public static BitmapSource extract(string fileName, Size size = Size.Large) {
			// Returns an icon for the given file. If the file is associated with an icon, that icon is returned.
			// Otherwise, the icon for the generic file type is returned. Supports most common formats: ico, png, jpg, gif, tif, bmp.
			BitmapSource source = null;
			try {
				// For a .lnk the icon comes from the shortcut's icon location or target, not from
				// the link file itself.
				string name = (Path.GetExtension(fileName).ToLowerInvariant()?.Equals(".lnk", StringComparison.InvariantCultureIgnoreCase) ?? false) ? getIconFileName(fileName) : fileName;
				if (File.Exists(name)) {
					using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(name)) {
						if (icon != null) {
							source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, getBitmapSizeOptions(size));
							// Freezing makes the bitmap immutable and shareable across threads.
							source.Freeze();
						}
					}
				}
			} catch {
			}
			return source;
		}

		private static BitmapSizeOptions getBitmapSizeOptions(Size size)
			=> size switch {
				Size.Large => BitmapSizeOptions.FromWidthAndHeight(32, 32), // size of a Desktop icon.
				Size.ExtraLarge => BitmapSizeOptions.FromWidthAndHeight(48, 48), // size of a Desktop icon with the Medium Icons view.
				Size.Jumbo => BitmapSizeOptions.FromWidthAndHeight(256, 256),
				_ => BitmapSizeOptions.FromWidthAndHeight(16, 16) // size of a Details view icon.
			};

		/// <summary>
		/// Cache of generic type icons keyed by size plus extension, e.g. "Small.txt". It is
		/// concurrent because icons may be requested from several threads.
		/// </summary>
		private static ConcurrentDictionary<string, BitmapSource> map = new ConcurrentDictionary<string, BitmapSource>();

		/// <summary>
		/// Returns the shell's generic icon for a file type, without touching the file. Only Small
		/// and Large produce an icon; other sizes give null and are never cached. Failures are not
		/// cached either, so they are retried on the next call.
		/// </summary>
		public static BitmapSource getDefault(string fileName, FileAttributes fileAttributes, Size size = Size.Small) {
			// Directories share the ".directory" key, and names without an extension fall back to
			// ".unknown". Both keys are passed to the shell as the file name.
			string ext = fileAttributes.HasFlag(FileAttributes.Directory) ? ".directory" : (fileName == null ? string.Empty : Path.GetExtension(fileName).ToLowerInvariant());
			if (ext.Length <= 0) {
				ext = ".unknown";
			}
			string key = $"{size}{ext}";
			if (map.TryGetValue(key, out BitmapSource bitmap)) {
				return bitmap;
			}
			nint iconHandle = IntPtr.Zero;
			try {
				iconHandle = getIconHandle(ext, fileAttributes, size);
				if (iconHandle != IntPtr.Zero) {
					// The bitmap copies the icon pixels, so the native handle can be released
					// right after.
					bitmap = Imaging.CreateBitmapSourceFromHIcon(iconHandle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
					bitmap.Freeze();
					// TryAdd lets a racing thread's entry win. The duplicate bitmap is still
					// returned but not stored.
					map.TryAdd(key, bitmap);
				}
			} catch (Exception) {
			} finally {
				// Each handle from SHGetFileInfo must be destroyed, or GDI handles leak. The
				// finally block also covers a failed conversion.
				if (iconHandle != IntPtr.Zero) {
					DestroyIcon(iconHandle);
				}
			}
			return bitmap;
		}

		/// <summary>
		/// Resolves the file that holds a shortcut's icon. Falls back to the link path itself when
		/// nothing better is found or reading fails.
		/// </summary>
		private static string getIconFileName(string linkPath) {
			try {
				WshLib.WshShell shell = (WshLib.WshShell) Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
				WshLib.IWshShortcut shortcut = (WshLib.IWshShortcut) shell.CreateShortcut(linkPath);
				string iconLocation = shortcut.IconLocation;
				if (!string.IsNullOrWhiteSpace(iconLocation)) {
					// An icon location has the form "path,index", e.g. "app.exe,2". The index
					// after the last comma is dropped.
					int i = iconLocation.LastIndexOf(',');
					if (i != -1) {
						iconLocation = iconLocation.Substring(0, i);
					}
					if (!string.IsNullOrWhiteSpace(iconLocation)) {
						return iconLocation;
					}
					// This target fallback is only reached when the location had text but was
					// empty before its comma.
					string s = shortcut.TargetPath;
					if ((s.Length > 0) && (File.Exists(s) || Directory.Exists(s))) {
						return s;
					}
				}
			} catch {
			}
			return linkPath;
		}

		/// <summary>
		/// Returns a native icon handle that the caller must destroy, or zero. Only Small and Large
		/// are requested from the shell.
		/// </summary>
		private static nint getIconHandle(string fileName, FileAttributes fileAttributes, Size size) {
			// USEFILEATTRIBUTES makes the shell go by the extension and attributes alone, so the
			// path need not exist.
			uint flags = SHGFI_ICON | SHGFI_SYSICONINDEX | SHGFI_USEFILEATTRIBUTES;
			switch (size) {
				case Size.Small: {
					flags |= SHGFI_SMALLICON;
					break;
				}
				case Size.Large: {
					flags |= SHGFI_LARGEICON;
					break;
				}
				default: {
					return IntPtr.Zero;
				}
			}
			SHFILEINFO shfileinfo = default;
			SHGetFileInfo(fileName, (uint) fileAttributes, ref shfileinfo, (uint) Marshal.SizeOf(shfileinfo), flags);
			if (shfileinfo.hIcon == IntPtr.Zero) {
				return IntPtr.Zero;
			}
			else {
				return shfileinfo.hIcon;
			}

		}

		[DllImport("user32.dll", EntryPoint = "DestroyIcon")]
		private static extern bool DestroyIcon(nint hIcon);

		[DllImport("shell32.dll", EntryPoint = "SHGetFileInfo")]
		private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

		// The function doesn't access the file specified by pszPath; it acts as if it exists with the attributes passed in dwFileAttributes.
		// The file specified by pszPath does not have to exist. This flag cannot be combined with the SHGFI_ATTRIBUTES, SHGFI_EXETYPE, or SHGFI_PIDL flags.
		private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;

		// Retrieves the index of a system image list icon.
		private const uint SHGFI_SYSICONINDEX = 0x000004000;

		// Retrieves the handle of the icon that represents the file and the index of the icon within the system image list.
		// The handle is copied to the hIcon member of the structure specified by psfi, and the index is copied to the iIcon member.
		private const uint SHGFI_ICON = 0x000000100;

		// The file attribute that identifies a directory.
		private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

		// Modifies SHGFI_ICON, causing the function to retrieve the file's large icon (32x32).
		private const uint SHGFI_LARGEICON = 0x000000000; // SHGFI_ICON

		// Modifies SHGFI_ICON, causing the function to retrieve the file's small icon.
		private const uint SHGFI_SMALLICON = 0x000000001; // SHGFI_ICON

		/// <summary>
		/// Field order and the fixed string sizes must match the native structure, since it is
		/// marshalled by layout.
		/// </summary>
		private struct SHFILEINFO {
			internal nint hIcon;

			/// <summary>
			/// The index of the icon image within the system image list.
			/// </summary>
			internal nint iIcon;

			/// <summary>
			/// Specifies the attributes of the file object.
			/// </summary>
			internal uint dwAttributes;

			/// <summary>
			/// The name of the file as it appears in the Windows Shell, or the path and file name of the file that contains the icon representing the file specified by pszPath, as returned by the IExtractIcon::GetIconLocation method of the handler. The returned display name uses the long file name, if there is one, rather than the 8.3 form of the file name.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			internal string szDisplayName;

			/// <summary>
			/// A string that describes the type of file.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			internal string szTypeName;
		};
	}
}
