using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace norveRio {
	/// <summary>
	/// The error of one field; no error is null. a | b checks both and keeps the first error.
	/// </summary>
	public sealed class wControlError {
		public readonly FrameworkElement element;
		public readonly string message;

		public wControlError(FrameworkElement element, string message) {
			this.element = element;
			this.message = message;
		}

		public static wControlError? operator |(wControlError? a, wControlError? b) {
			return a ?? b;
		}
	}

	/// <summary>
	/// A label and the name of its field.
	/// </summary>
	public sealed class wTagged {
		readonly TextBlock textBlock;
		readonly string tagName;

		public wTagged(TextBlock textBlock, string tagName) {
			this.textBlock = textBlock;
			this.tagName = tagName;
		}

		/// <summary>
		/// Only a required field is checked: check gives what to type, or null when it is right.
		/// </summary>
		public wControlError? wRequired(bool required, Func<string?>? check = null) {
			string? hint = required ? check?.Invoke() : null;
			return wControlForm.mark(textBlock, hint != null ? wControlText.errorMessage(tagName, hint) : null);
		}
	}

	public static class wControlForm {
		/// <summary>
		/// The first error's message, shown once and its field focused; null when there is none.
		/// </summary>
		public static string? isError(wControlError? error) {
			if (error != null) {
				wMessageBox.show(error.element, error.message, "입력 확인", icon: MessageBoxImage.Warning);
				error.element.Focus();
			}
			return error?.message;
		}

		/// <summary>
		/// A red border (red text for a label), the message as its ToolTip, and the focus.
		/// </summary>
		public static void markErrorTag(FrameworkElement element, string message) {
			if (element is Control control) {
				control.BorderBrush = Brushes.Red;
			} else if (element is TextBlock textBlock) {
				textBlock.Foreground = Brushes.Red;
			}
			element.ToolTip = message;
			element.Focus();
		}

		/// <summary>
		/// Marks the element with the message, or clears its mark when there is none.
		/// </summary>
		internal static wControlError? mark(FrameworkElement element, string? message) {
			if (message == null) {
				element.ClearValue(element is Control ? Control.BorderBrushProperty : TextBlock.ForegroundProperty);
				element.ClearValue(FrameworkElement.ToolTipProperty);
				return null;
			}
			markErrorTag(element, message);
			return new wControlError(element, message);
		}

		public static wTagged wTagName(this TextBlock textBlock, string tagName) {
			return new wTagged(textBlock, tagName);
		}
	}
}
