using System;
using System.Collections.Generic;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace norveRio {
	/// <summary>
	/// Tray icon with a menu. Double-clicking it, or choosing an item without a handler, brings the
	/// owner window back from hiding.
	/// </summary>
	public sealed class wNotifyIcon : IDisposable {
		public class Menu {
			public string? iconResourceAbsolutePath { get; set; }
			public string? title { get; set; }
			public bool isSeparator { get; set; }
			public EventHandler? eventHandler { get; set; }
		}

		readonly Window owner;
		readonly WinForms.NotifyIcon notifyIcon;

		public wNotifyIcon(Window owner, string iconResourceAbsolutePath, string toolTip, IEnumerable<Menu> menus) {
			this.owner = owner;
			var contextMenuStrip = new WinForms.ContextMenuStrip();
			foreach (var menu in menus) {
				if (menu.isSeparator) {
					contextMenuStrip.Items.Add(new WinForms.ToolStripSeparator());
					continue;
				}
				var item = new WinForms.ToolStripMenuItem(menu.title);
				if (menu.iconResourceAbsolutePath != null) {
					// ToBitmap makes a separate bitmap, so the icon can be disposed as soon as the
					// image is set.
					using var icon = loadIcon(menu.iconResourceAbsolutePath);
					item.Image = icon.ToBitmap();
				}
				// An item without a handler restores the owner window, like a double-click on the
				// tray icon.
				item.Click += menu.eventHandler ?? ((_1, _2) => restore());
				contextMenuStrip.Items.Add(item);
			}
			notifyIcon = new WinForms.NotifyIcon {
				ContextMenuStrip = contextMenuStrip,
				Icon = loadIcon(iconResourceAbsolutePath),
				Text = toolTip,
				Visible = true,
			};
			notifyIcon.DoubleClick += (_1, _2) => restore();
		}

		public void Dispose() {
			// The tray entry is hidden before its menu and icon are disposed.
			notifyIcon.Visible = false;
			notifyIcon.ContextMenuStrip?.Dispose();
			// The icon loaded for the tray is disposed here, together with its menu.
			notifyIcon.Icon?.Dispose();
			notifyIcon.Dispose();
		}

		void restore() {
			// The window is shown before its state is set, so a hidden window that was also
			// minimized comes back at its normal size. Activate then brings it to the front.
			owner.Show();
			owner.WindowState = WindowState.Normal;
			owner.Activate();
		}

		static System.Drawing.Icon loadIcon(string resourceAbsolutePath) {
			// The Icon reads the stream's data when it is built, so the stream can close on
			// return.
			using var stream = Application.GetResourceStream(new Uri(resourceAbsolutePath, UriKind.Absolute)).Stream;
			return new System.Drawing.Icon(stream);
		}
	}
}
