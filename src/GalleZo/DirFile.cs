/*
 * Holds one directory listing entry and derives the display strings, icon and opacity from its
 * attributes, size and UTC times. Hidden entries get half opacity, and times equal to
 * DateTime.MinValue show as empty text. CompareTo puts directories before files and "." and ".."
 * first among directories, then orders by name with null names treated as empty.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

using norveRio;

namespace GalleZo;

public class DirFile : IComparable
{
	public DateTime creationTimeUtc { get; set; }
	public FileAttributes fileAttributes { get; set; }
	public bool isEnabled { get; set; }
	public DateTime lastWriteTimeUtc { get; set; }
	public string name { get; set; }
	public long size { get; set; }


	public string creationTimeStr
	{
		get
		{
			return creationTimeUtc != DateTime.MinValue ? wCommon.dateTimeToString(creationTimeUtc.ToLocalTime(), false) : "";
		}
	}

	public BitmapSource icon
	{
		get
		{
			return wIcon.getDefault(name, fileAttributes, wIcon.Size.Small);
		}
	}

	public double iconOpacity 
	{
		get
		{
			return fileAttributes.HasFlag(FileAttributes.Hidden) ? 0.5 : 1;
		}
	}

	public bool isDirectory
	{
		get
		{
			return fileAttributes.HasFlag(FileAttributes.Directory);
		}
	}

	public bool isFile
	{
		get
		{
			return !fileAttributes.HasFlag(FileAttributes.Directory);
		}
	}

	public string lastWriteTimeStr
	{
		get
		{
			return lastWriteTimeUtc != DateTime.MinValue ? wCommon.dateTimeToString(lastWriteTimeUtc.ToLocalTime(), false) : "";
		}
	}

	public string sizeStr
	{
		get
		{
			if (!isFile)
			{
				return "";
			}
			// Sizes round up to whole kilobytes, so 1500 bytes gives 1500/1024 ≈ 1.46, which
			// becomes "2 KB", and 0 bytes gives "0 KB".
			return Math.Ceiling(size / 1024.0).ToString("N0") + " KB";
		}
	}

	public override string ToString()
	{
		return name + (isDirectory ? "" : $" ({size:N0})");
	}

	public int CompareTo(object obj)
	{
		DirFile other = obj as DirFile;

		if (other == null)
		{
			return 1;
		}
		// This is a reference check, so two distinct entries with equal fields fall through to the
		// name comparison.
		if (this == other)
		{
			return 0;
		}

		// Directories first.
		if (isDirectory && other.isFile)
		{
			return -1;
		}
		if (isFile && other.isDirectory)
		{
			return 1;
		}

		// Dirs
		if (isDirectory)
		{
			// Two "." or two ".." entries compare equal, "." sorts before every other directory,
			// and ".." sorts before all the rest.
			if ((name == "." && other.name == ".") ||
				(name == ".." && other.name == ".."))
			{
				return 0;
			}
			if (name == ".")
			{
				return -1;
			}
			else if (other.name == ".")
			{
				return 1;
			}
			if (name == "..")
			{
				return -1;
			}
			else if (other.name == "..")
			{
				return 1;
			}
		}
		return (name ?? "").CompareTo(other.name ?? "");
	}
}
