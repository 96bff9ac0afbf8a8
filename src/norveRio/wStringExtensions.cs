using System.Collections.Generic;
using System.Linq;

namespace norveRio {
	public static class wStringExtensions {
		/// <summary>
		/// The text without any white space, inside or around it.
		/// </summary>
		public static string noBlankTrim(this string text) {
			return text.Where(i => !char.IsWhiteSpace(i)).concat();
		}

		public static string concat(this IEnumerable<char> chars) {
			return string.Concat(chars);
		}

		/// <summary>
		/// What to type when pw is not a password of minLength..maxLength characters; null when it is.
		/// </summary>
		public static string? notParseStringPw(this string pw, int minLength, int maxLength) {
			return wControlText.rule(pw, minLength, maxLength, EnumInputString.Password);
		}
	}
}
