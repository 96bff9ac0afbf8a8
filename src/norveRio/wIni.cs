/*
 * Reads and writes INI files through the Win32 private-profile functions, sizing every read buffer
 * from the file's length. Each reader gets a block of NUL-separated strings from the API and cuts
 * it with split. Values and section lines are then passed through removeTrailingComment. Keys are
 * gathered into dictionaries with a case-insensitive comparer. A missing, empty or oversized file,
 * or any exception, yields an empty result or the default value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace norveRio {
	public class wIni {
		/// <summary>
		/// Files of length 0 or larger than this are not read at all. The buffer gets as many chars
		/// as the file has bytes.
		/// </summary>
		private const int maxSize = 32 * 1024 * 1024; // Force a max in case the file is corrupt.

		[DllImport("kernel32", EntryPoint = "GetPrivateProfileSectionW", CharSet = CharSet.Unicode)]
		private static extern int GetPrivateProfileSectionW(string section, char[] retVal, int nSize, string filePath);

		[DllImport("kernel32", EntryPoint = "GetPrivateProfileStringW", CharSet = CharSet.Unicode)]
		private static extern int GetPrivateProfileStringW(string section, string key, string def, char[] retVal, int size, string filePath);

		[DllImport("kernel32", EntryPoint = "WritePrivateProfileStringW", CharSet = CharSet.Unicode)]
		private static extern bool WritePrivateProfileStringW(string section, string key, string val, string filePath);

		/// <summary>
		/// A null key asks the API for every key name in the section as a NUL-separated list. A
		/// missing section yields an empty array.
		/// </summary>
		public static string[] readKeys(string section, string iniPath) {
			try {
				long file = new FileInfo(iniPath).Length;
				if (file > 0 && file <= maxSize) {
					char[] buffer = new char[file];
					int bufferLength = GetPrivateProfileStringW(section, null, null, buffer, (int) file, iniPath);
					return split(buffer, bufferLength);
				}
			} catch {
			}
			return new string[0];
		}

		/// <summary>
		/// Makes one API call per key. Keys that differ only in case end up in a single entry, and
		/// the last value read wins.
		/// </summary>
		public static Dictionary<string, string> readKeyValues(string section, string defaultValue, string iniPath) {
			Dictionary<string, string> dictionary = new Dictionary<string, string>(stringComparer);
			foreach (string key in readKeys(section, iniPath)) {
				dictionary[key] = readValue(section, key, defaultValue, iniPath);
			}
			return dictionary;
		}

		/// <summary>
		/// Parses the raw section lines so that repeated keys keep every value. For example,
		/// "Path=a" and "path=b ;x" give "Path" → ["a", "b"], using the case seen first. Lines
		/// without '=' are skipped.
		/// </summary>
		public static Dictionary<string, List<string>> readKeysValues(string section, string iniPath) {
			Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>(stringComparer);
			try {
				long file = new FileInfo(iniPath).Length;
				if (file > 0 && file <= maxSize) {
					char[] buffer = new char[file];
					int bufferLength = GetPrivateProfileSectionW(section, buffer, (int) file, iniPath);
					foreach (string line in split(buffer, bufferLength)) {
						int i = line.IndexOf('=');
						if (i != -1) {
							string key = line.Substring(0, i).Trim();
							string value = removeTrailingComment(line.Substring(i + 1)).Trim();
							if (!dictionary.TryGetValue(key, out List<string> values)) {
								dictionary[key] = values = new List<string>();
							}
							values.Add(value);
						}
					}
				}
			} catch {
			}
			return dictionary;
		}

		/// <summary>
		/// Keeps every returned line, including lines without '=', with comments cut off and
		/// whitespace trimmed.
		/// </summary>
		public static string[] readSectionLines(string section, string iniPath) {
			List<string> lines = new List<string>();
			try {
				long file = new FileInfo(iniPath).Length;
				if (file > 0 && file <= maxSize) {
					char[] buffer = new char[file];
					int bufferLength = GetPrivateProfileSectionW(section, buffer, (int) file, iniPath);
					foreach (string line in split(buffer, bufferLength)) {
						lines.Add(removeTrailingComment(line).Trim());
					}
				}
			} catch {
			}
			return lines.ToArray();
		}

		/// <summary>
		/// A null section and null key make the API return the names of all sections.
		/// </summary>
		public static string[] readSections(string iniPath) {
			try {
				long file = new FileInfo(iniPath).Length;
				if (file > 0 && file <= maxSize) {
					char[] buffer = new char[file];
					int bufferLength = GetPrivateProfileStringW(null, null, null, buffer, (int) file, iniPath);
					return split(buffer, bufferLength);
				}
			} catch {
			}
			return new string[0];
		}

		/// <summary>
		/// Embedded NULs are trimmed before the comment is cut. The API's own default is run
		/// through the same stripping. An unreadable file returns defaultValue, or "" when that is
		/// null.
		/// </summary>
		public static string readValue(string section, string key, string defaultValue, string iniPath) {
			try {
				long file = new FileInfo(iniPath).Length;
				if (file > 0 && file <= maxSize) {
					char[] buffer = new char[file];
					int bufferLength = GetPrivateProfileStringW(section, key, defaultValue, buffer, (int) file, iniPath);
					return removeTrailingComment(new string(buffer, 0, bufferLength).Trim('\0')).Trim();
				}
			} catch {
			}
			return defaultValue ?? "";
		}

		/// <summary>
		/// Writing a null value deletes a key, so each key listed in the section is removed one
		/// call at a time.
		/// </summary>
		public static void removeSection(string section, string iniPath) {
			foreach (string key in readKeys(section, iniPath)) {
				writeValue(section, key, null, iniPath);
			}
		}

		/// <summary>
		/// A ';' cuts the string only outside quotes. For example, a "x;y" ;c becomes a "x;y"
		/// before the caller trims it. An unclosed quote keeps everything after it.
		/// </summary>
		public static string removeTrailingComment(string str) {
			// Note: Windows misses mismatched quotes. E.g., "Test';Comment" will be parsed as Test'; (not Test') and so this doesn't strip anything after ';'.
			// This is that problem: GetPrivateProfileStringW(sectionName, null, null, buffer, bufferLength, iniPath)
			char quote = '\0';
			for (int i = 0; i < str.Length; i++) {
				if (quote == '\0') {
					switch (str[i]) {
						case '"':
						case '\'':
							quote = str[i];
							break;
						case ';':
							return str.Substring(0, i);
					}
				}
				else if (str[i] == quote) {
					quote = '\0';
				}
			}
			return str;
		}

		/// <summary>
		/// Empty entries between consecutive NULs are dropped, and a final entry without a trailing
		/// NUL is still added. For example, "ab\0\0c" gives ["ab", "c"]. length starts at 1 because
		/// the character at start is counted when start is set.
		/// </summary>
		private static string[] split(char[] buffer, int bufferLength) {
			List<string> list = new List<string>();
			int start = -1;
			int length = 1;
			for (int i = 0; i < bufferLength; i++) {
				if (buffer[i] == 0) {
					if (start != -1) {
						list.Add(new string(buffer, start, length));
						start = -1;
						length = 1;
					}
				}
				else if (start == -1) {
					start = i;
				}
				else {
					length++;
				}
			}
			if (start != -1) {
				list.Add(new string(buffer, start, length));
			}
			return list.ToArray();
		}

		/// <summary>
		/// Returns the API's success flag. A null value deletes the key.
		/// </summary>
		public static bool writeValue(string section, string key, string value, string iniPath) {
			// This doesn't change the case of the key if modifying one that already exists.
			return WritePrivateProfileStringW(section, key, value, iniPath);
		}

		/// <summary>
		/// Equality ignores case, and the hash is taken from the lower-cased text, so "Key" and
		/// "KEY" land in the same bucket and compare equal.
		/// </summary>
		private class StringComparer : IEqualityComparer<string> {
			bool IEqualityComparer<string>.Equals(string x, string y) {
				return x.Equals(y, StringComparison.InvariantCultureIgnoreCase);
			}

			int IEqualityComparer<string>.GetHashCode(string obj) {
				return obj.ToLowerInvariant().GetHashCode();
			}
		}

		private static StringComparer stringComparer = new StringComparer();
	}
}
