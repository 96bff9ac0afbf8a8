using System;
using System.Windows.Media;

namespace norveRio {
	public static class wColor {
		/// <summary>
		/// A light colour for a seed, always the same for the same seed: the hue comes from the seed,
		/// saturation and value stay pastel so dark text on it stays readable.
		/// </summary>
		public static SolidColorBrush generate(int seed) {
			double hue = (uint)seed % 360 / 60.0;
			double saturation = 0.25 + (uint)seed / 360 % 4 * 0.05;
			double value = 0.95;
			double chroma = value * saturation;
			double x = chroma * (1 - Math.Abs(hue % 2 - 1));
			(double r, double g, double b) = (int)hue switch {
				0 => (chroma, x, 0.0),
				1 => (x, chroma, 0.0),
				2 => (0.0, chroma, x),
				3 => (0.0, x, chroma),
				4 => (x, 0.0, chroma),
				_ => (chroma, 0.0, x),
			};
			double m = value - chroma;
			var brush = new SolidColorBrush(Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255)));
			brush.Freeze();
			return brush;
		}
	}
}
