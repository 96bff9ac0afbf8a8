using System;
using System.Linq;
using System.Windows.Controls;

namespace norveRio {
	public enum EnumInputString { AlphaAndNumber, Password, Hangul, Phone }

	public static class wControlText {
		/// <summary>
		/// Checks a TextBox's Text or a PasswordBox's Password: minLength..maxLength characters of
		/// the kind (a blank one passes when allowBlank), then extraCheck. The control is marked with
		/// the error, or its mark cleared when there is none.
		/// </summary>
		public static wControlError? Run(Control control, string tagName, int minLength, int maxLength, EnumInputString kind, bool allowBlank, Func<bool>? extraCheck = null, string? extraMessage = null) {
			string text = control is PasswordBox passwordBox ? passwordBox.Password : ((TextBox)control).Text;
			string? hint = allowBlank && text.Length == 0 ? null : rule(text, minLength, maxLength, kind);
			string? message = hint != null ? errorMessage(tagName, hint)
				: extraCheck != null && !extraCheck() ? extraMessage ?? $"{tagName} 입력이 잘못되었습니다."
				: null;
			return wControlForm.mark(control, message);
		}

		/// <summary>
		/// Null when text is minLength..maxLength characters of the kind (digits for Phone), else
		/// what to type. Password is printable ASCII without spaces.
		/// </summary>
		internal static string? rule(string text, int minLength, int maxLength, EnumInputString kind) {
			var (isKind, kindName) = kind switch {
				EnumInputString.AlphaAndNumber => ((Func<char, bool>)char.IsAsciiLetterOrDigit, "영문, 숫자"),
				EnumInputString.Password => (i => i is > ' ' and <= '~', "공백 없는 영문, 숫자, 기호"),
				EnumInputString.Hangul => (i => i is >= '가' and <= '힣', "한글"),
				_ => (i => i is >= '0' and <= '9' or '-' or '+', "숫자, -, +") // Phone
			};
			int length = kind == EnumInputString.Phone ? text.Count(char.IsAsciiDigit) : text.Length;
			return length >= minLength && length <= maxLength && text.All(isKind) ? null : $"{kindName} {minLength}~{maxLength}자로 입력하세요.";
		}

		internal static string errorMessage(string tagName, string hint) {
			return $"{tagName} 입력이 잘못되었습니다. {hint}";
		}
	}
}
