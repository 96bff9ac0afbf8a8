using System.Linq;
using System.Windows;

namespace norveRio {
	public static class wMessageBox {
		/// <summary>
		/// A message box over the window that holds owner, or over no window when that one is not
		/// shown (the main window may be hidden in the tray). The last three parameters are accepted
		/// for the callers that pass them and change nothing.
		/// </summary>
		public static MessageBoxResult show(DependencyObject owner, string message, string caption,
			MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
			MessageBoxResult defaultResult = MessageBoxResult.None, bool unused7 = false, object? unused8 = null, object? unused9 = null) {
			Window? window = owner as Window ?? Window.GetWindow(owner);
			if (window == null || !window.IsVisible) {
				window = Application.Current?.Windows.OfType<Window>().FirstOrDefault(i => i.IsActive && i.IsVisible);
			}
			return window != null
				? MessageBox.Show(window, message, caption ?? "", button, icon, defaultResult)
				: MessageBox.Show(message, caption ?? "", button, icon, defaultResult);
		}

		public static MessageBoxResult show(DependencyObject owner, string message, string caption, MessageBoxImage image) {
			return show(owner, message, caption, MessageBoxButton.OK, image);
		}
	}
}
