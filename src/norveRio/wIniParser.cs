using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace norveRio {
	// This parser allows multiple values per key.
	public class wIniParser {
		/// <summary>
		/// One section's raw lines, in order, plus its values per key. Keys are case-insensitive
		/// and each may hold several values.
		/// </summary>
		public class Section {
			public string getFirst(string key) {
				// Returns null when the key is absent; otherwise the first value in file order.
				return keyValues.TryGetValue(key, out List<string>? values) ? values[0] : null;
			}

			public Dictionary<string, List<string>> keyValues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

			public List<string> lines = new List<string>();
		}

		public static Dictionary<string, Section> parseFile(string filePath, bool isInf) {
			try {
				return parseText(File.ReadAllText(filePath), isInf);
			} catch {
			}
			return new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Never throws. Sections with the same name are merged, and lines before the first header
		/// are dropped.
		/// </summary>
		public static Dictionary<string, Section> parseText(string text, bool isInf) {
			Dictionary<string, Section> sections = new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase);
			try {
				// Lines that start with ';' are dropped before trimming, so an indented comment
				// line goes through removeTrailingComment instead.
				IEnumerable<string> allLines = text.Split('\n').Where(i => !i.StartsWith(";")).Select(i => wIni.removeTrailingComment(i).Trim()); // Remove those which only have comments and trim the others.
				List<string> lines;
				if (isInf) {
					// Handle line wrapping.
					// From the spec for INF files:
					//	 One or more white-space characters. Usually, a line ends with a hard return.
					//	 However, a single line can span multiple physical lines by placing a backslash character (\) at the end of all but the last physical line.
					//	 A backslash followed by a hard return indicates to the system to merge all of the lines into one logical line by removing the backslash and the hard return.
					//	 Note that a semicolon (;) does not indicate the end of a line. Text following a semicolon is a comment.
					if (allLines.Any(i => i.EndsWith("\\"))) {
						List<string> newLines = new List<string>();
						bool wrapped = false;
						foreach (string line in allLines) {
							bool isWrapped = line.EndsWith("\\");
							// A trailing backslash joins the next physical line onto this one.
							// Example: "a=1 \" then "2" gives "a=12".
							string newLine = isWrapped ? line.Substring(0, line.Length - 1).Trim() : line;
							if (wrapped) {
								newLines[^1] = $"{newLines[^1]}{newLine}";
							}
							else {
								newLines.Add(newLine);
							}
							wrapped = isWrapped;
						}
						lines = newLines;
					}
					else {
						lines = allLines.ToList();
					}
				}
				else {
					lines = allLines.ToList();
				}
				Section? section = null;
				foreach (string line in lines) {
					if (line.Length == 0) {
						continue;
					}
					if (line.StartsWith("[")) { // A section.
						section = null;
						// A header needs at least one character between the brackets. A malformed
						// header clears the section, so the lines after it are ignored.
						string? sectionName = (line.Length > 2 && line.EndsWith("]")) ? line.Substring(1, line.Length - 2) : null;
						if (sectionName != null && !sections.TryGetValue(sectionName, out section)) {
							sections[sectionName] = section = new Section();
						}
					}
					else if (section != null) {
						section.lines.Add(line);
						int index = line.IndexOf('=');
						if (index != -1) {
							string key = line.Substring(0, index).TrimEnd();
							string value = line.Substring(index + 1).TrimStart();
							// A single matching pair of surrounding quotes is stripped. A value of
							// exactly two characters, such as "", keeps its quotes.
							if (value.Length > 2) {
								if (value[0] == '"' && value[^1] == '"' || value[0] == '\'' && value[^1] == '\'') {
									value = value.Substring(1, value.Length - 2);
								}
							}
							if (!section.keyValues.TryGetValue(key, out List<string> values)) {
								section.keyValues[key] = values = new List<string>();
							}
							values.Add(value);
						}
					}
				}
			} catch {
			}
			return sections;
		}
	}
}
