/*
 * Wraps System.Text.Json with try-style deserialization and serialization that returns null on
 * failure. The static converters list is shared and is copied into every options object used, so a
 * converter registered once affects all later calls. Deserialization accepts trailing commas and
 * skips comments. The string and file overloads turn their input into bytes and end in the byte
 * overload. Serialization leaves out default-valued members and lets all Unicode ranges pass
 * unescaped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace norveRio {
	public class wJson {
		/// <summary>
		/// Mutable and shared by every call; converters must be added before the calls that need
		/// them.
		/// </summary>
		public static List<JsonConverter> converters = new List<JsonConverter>();

		public static readonly JavaScriptEncoder javaScriptEncoder = JavaScriptEncoder.Create(new TextEncoderSettings(UnicodeRanges.All));

		#region Deserialize

		/// <summary>
		/// For a 10-byte array, index 4 with count -1 reads 6 bytes, while index 4 with count 7
		/// returns false. An empty array always fails, because index 0 is not below its length.
		/// </summary>
		public static bool deserialize<T>([MaybeNullWhen(false)] out T t, byte[] bytes, int index = 0, int count = -1) where T : class {
			t = null;
			// Workarounds for Microsoft's lack of overload with an index and count. This allows us to read from a larger buffer.
			if (bytes == null) {
				return false;
			}
			if (index < 0 || index >= bytes.Length) {
				return false;
			}
			else if (count < 0) {
				count = bytes.Length - index;
			}
			else if (index + count > bytes.Length) {
				return false;
			}
			try {
				JsonSerializerOptions options = new JsonSerializerOptions {
					AllowTrailingCommas = true,
					ReadCommentHandling = JsonCommentHandling.Skip,
				};
				foreach (JsonConverter converter in converters) {
					options.Converters.Add(converter);
				}
				t = JsonSerializer.Deserialize<T>(new ReadOnlySpan<byte>(bytes, index, count), options);
				// JSON text of just null deserializes to null, which is reported as failure.
				if (t == null) {
					return false;
				}
				return true;
			} catch 	{
				return false;
			}
		}

		public static bool deserialize<T>([MaybeNullWhen(false)] out T t, string? str, Encoding? encoding = null) where T : class {
			t = null;
			if (str == null) {
				return false;
			}
			return deserialize(out t, (encoding ?? Encoding.UTF8).GetBytes(str), 0, -1);
		}

		/// <summary>
		/// The file is decoded with the given encoding, then re-encoded as UTF-8 by the string
		/// overload, because encoding is not passed on.
		/// </summary>
		public static bool deserializeFile<T>([MaybeNullWhen(false)] out T t, string? fileName, Encoding? encoding = null) where T : class {
			t = null;
			if (fileName == null) {
				return false;
			}
			try {
				return deserialize(out t, File.ReadAllText(fileName, encoding ?? Encoding.Default));
			} catch {
				return false;
			}
		}

		#endregion
		#region Serialize

		/// <summary>
		/// WhenWritingDefault leaves out null references and default value-type members such as 0
		/// and false.
		/// </summary>
		public static string? serialize(object? data, bool indent = false) {
			JsonSerializerOptions options = new JsonSerializerOptions {
				DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
				Encoder = javaScriptEncoder,
				WriteIndented = indent
			};
			return serialize(data, options);
		}

		/// <summary>
		/// The converters the caller's options object lacks are added to it; options already used
		/// once are locked, so a copy of them takes the converters instead.
		/// </summary>
		public static string? serialize(object? data, JsonSerializerOptions options) {
			if (data == null) {
				return null;
			}
			try {
				if (options.IsReadOnly) {
					options = new JsonSerializerOptions(options);
				}
				foreach (JsonConverter converter in converters) {
					if (!options.Converters.Contains(converter)) {
						options.Converters.Add(converter);
					}
				}
				return JsonSerializer.Serialize(data, options);
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Null data or a failed serialization returns false before the file is touched.
		/// Encoding.UTF8 writes a byte-order mark.
		/// </summary>
		public static bool serializeFile(object? data, bool indent, string fileName) {
			if (data == null) {
				return false;
			}
			try {
				string? dataString = serialize(data, indent);
				if (dataString == null) {
					return false;
				}
				File.WriteAllText(fileName, dataString, Encoding.UTF8);
				return true;
			} catch {
				return false;
			}
		}

		#endregion
	}
}
