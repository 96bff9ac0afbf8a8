using System;
using System.Collections.Generic;
using System.Linq;

namespace norveRio {
	public enum RegisterResult { Success, AlreadyId, AlreadyTel, Error }

	/// <summary>
	/// The form of /Manager/Register and its plain-text answer.
	/// </summary>
	public static class BuilderObject {
		/// <summary>
		/// key=value pairs joined by '&amp;', the values URL-escaped.
		/// </summary>
		public static string format(Dictionary<string, string> values) {
			return string.Join("&", values.Select(i => i.Key + "=" + Uri.EscapeDataString(i.Value)));
		}

		/// <summary>
		/// Any answer but the names of the other results, null included, is Error.
		/// </summary>
		public static RegisterResult parse(string? text) {
			return text switch {
				"Success" => RegisterResult.Success,
				"AlreadyId" => RegisterResult.AlreadyId,
				"AlreadyTel" => RegisterResult.AlreadyTel,
				_ => RegisterResult.Error
			};
		}
	}
}
