/*
 * Describes a log file by name and size; entries sort by name with null as empty and display the
 * name followed by the formatted size.
 */
using System;

using norveRio;

namespace GalleZo;

public class LogFileInfo : IComparable
{
	public string name { get; set; }
	public long size { get; set; }


	public int CompareTo(object obj)
	{
		LogFileInfo other = obj as LogFileInfo;

		if (other == null)
		{
			return 1;
		}
		if (this == other)
		{
			return 0;
		}
		return (name ?? "").CompareTo(other.name ?? "");
	}

	public override string ToString()
	{
		return name + " (" + wCommon.byteSizeToString(size) + ")";
	}
}
