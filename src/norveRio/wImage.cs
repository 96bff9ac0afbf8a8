/*
 * Loads images into frozen WPF bitmaps, converts their pixel format, and rescales encoded images
 * with System.Drawing while honouring the EXIF orientation tag. The load overloads funnel
 * downward: a file name is read into bytes, the bytes are wrapped in a MemoryStream, and the
 * stream overload does the decoding. Each overload returns null on null input or on any failure.
 * The resizeImage overloads funnel the same way into the stream-to-stream version, which reads the
 * orientation, fits the picture into the box, draws it centred and then applies the rotation
 * before encoding.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace norveRio {
	public class wImage {
		/// <summary>
		/// Id of the EXIF Orientation tag, looked up in the bitmap's property id list.
		/// </summary>
		private const int orientationId = 274;

		/// <summary>
		/// Byte-sized so that the first byte of the Orientation property value can be cast straight
		/// to it.
		/// </summary>
		private enum ExifOrientations : byte {
			Unknown = 0,
			TopLeft = 1,
			TopRight = 2,
			BottomRight = 3,
			BottomLeft = 4,
			LeftTop = 5,
			RightTop = 6,
			RightBottom = 7,
			LeftBottom = 8,
		}

		/// <summary>
		/// The result is frozen, so it cannot be changed afterwards and can be shared across
		/// threads. Any exception during the conversion gives null.
		/// </summary>
		public static FormatConvertedBitmap convertFormat(BitmapImage source, System.Windows.Media.PixelFormat pixelFormat) {
			if (source == null) {
				return null;
			}
			try {
				FormatConvertedBitmap formatConvertedBitmap = new FormatConvertedBitmap();
				formatConvertedBitmap.BeginInit();
				formatConvertedBitmap.DestinationFormat = pixelFormat;
				formatConvertedBitmap.Source = source;
				formatConvertedBitmap.EndInit();
				formatConvertedBitmap.Freeze();
				return formatConvertedBitmap;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Returns no transform when the tag is absent. Only the first byte of the property value
		/// is read, and values outside 1 to 8 fall to the default case.
		/// </summary>
		private static RotateFlipType getRotation(Image image) {
			if (Array.IndexOf(image.PropertyIdList, orientationId) == -1) {
				return RotateFlipType.RotateNoneFlipNone;
			}
			// For example, a value of 6 (RightTop) maps to Rotate90FlipNone, so the stored pixels
			// are turned 90° clockwise to show upright.
			switch ((ExifOrientations?) image.GetPropertyItem(orientationId)?.Value?[0]) {
				case ExifOrientations.TopLeft: return RotateFlipType.RotateNoneFlipNone;
				case ExifOrientations.TopRight: return RotateFlipType.RotateNoneFlipX;
				case ExifOrientations.BottomRight: return RotateFlipType.Rotate180FlipNone;
				case ExifOrientations.BottomLeft: return RotateFlipType.Rotate180FlipX;
				case ExifOrientations.LeftTop: return RotateFlipType.Rotate90FlipX;
				case ExifOrientations.RightTop: return RotateFlipType.Rotate90FlipNone;
				case ExifOrientations.RightBottom: return RotateFlipType.Rotate270FlipX;
				case ExifOrientations.LeftBottom: return RotateFlipType.Rotate270FlipNone;
				default: return RotateFlipType.RotateNoneFlipNone;
			};
		}

		/// <summary>
		/// Because of the OnLoad cache, the image is decoded completely at EndInit. Frozen for
		/// cross-thread use; any load or decode error gives null.
		/// </summary>
		public static BitmapImage load(Uri uri) {
			if (uri == null) {
				return null;
			}
			try {
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad; // Otherwise it locks the file if it's a temp file deleted by the 'using' exiting.
				image.UriSource = uri;
				image.EndInit();
				image.Freeze();
				return image;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// OnLoad makes EndInit read the whole stream, so the caller may dispose the stream as soon
		/// as this returns.
		/// </summary>
		public static BitmapImage load(Stream stream) {
			if (stream == null) {
				return null;
			}
			try {
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad; // Otherwise it locks the file if it's a temp file deleted by the 'using' exiting.
				image.StreamSource = stream;
				image.EndInit();
				image.Freeze();
				return image;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// The MemoryStream is disposed right after load(stream) returns, which works only because
		/// that overload finishes reading at EndInit.
		/// </summary>
		public static BitmapImage load(byte[] bytes) {
			if (bytes == null) {
				return null;
			}
			try {
				using (MemoryStream stream = new MemoryStream(bytes)) {
					return load(stream);
				}
			} catch {
				return null;
			}
		}

		/// <summary>
		/// The whole file is read into memory first, so the bitmap never holds the file open. A
		/// missing or unreadable file gives null.
		/// </summary>
		public static BitmapImage load(string fileName) {
			if (fileName == null) {
				return null;
			}
			try {
				return load(File.ReadAllBytes(fileName));
			} catch {
				return null;
			}
		}

		/// <summary>
		/// outputBytes stays null when the resize fails.
		/// </summary>
		public static bool resizeImage(byte[] inputBytes, out byte[] outputBytes, ImageFormat imageFormat, int maxWidth, int maxHeight, bool scaleUp = false, bool expand = false) {
			outputBytes = null;
			using (MemoryStream output = new MemoryStream()) {
				if (!resizeImage(inputBytes, output, imageFormat, maxWidth, maxHeight, scaleUp, expand)) {
					return false;
				}
				outputBytes = output.ToArray();
				return true;
			}
		}

		public static bool resizeImage(Stream inputSteam, out byte[] outputBytes, ImageFormat imageFormat, int maxWidth, int maxHeight, bool scaleUp = false, bool expand = false) {
			outputBytes = null;
			using (MemoryStream output = new MemoryStream()) {
				if (!resizeImage(inputSteam, output, imageFormat, maxWidth, maxHeight, scaleUp, expand)) {
					return false;
				}
				outputBytes = output.ToArray();
				return true;
			}
		}

		/// <summary>
		/// A null input array returns false before any stream is created.
		/// </summary>
		public static bool resizeImage(byte[] inputBytes, Stream outputStream, ImageFormat imageFormat, int maxWidth, int maxHeight, bool scaleUp = false, bool expand = false) {
			if (inputBytes == null) {
				return false;
			}
			using (MemoryStream memoryStream = new MemoryStream(inputBytes)) {
				return resizeImage(memoryStream, outputStream, imageFormat, maxWidth, maxHeight, scaleUp, expand);
			}
		}

		/// <summary>
		/// Worked example: a 1000x500 image into an 800x800 box exceeds only the width, so ratio =
		/// 0.8 and the result is 800x400. With expand, the canvas is 800x800 and the image is drawn
		/// 200 pixels down.
		/// </summary>
		public static bool resizeImage(Stream inputSteam, Stream outputStream, ImageFormat imageFormat, int maxWidth, int maxHeight, bool scaleUp = false, bool expand = false) {
			try {
				using (Bitmap bitmap = new Bitmap(inputSteam)) {
					RotateFlipType rotation = getRotation(bitmap);
					// A 90° or 270° turn (the odd RotateFlipType values) swaps the saved width and
					// height, so the image is fitted into the box turned the same way.
					if (((int) rotation & 1) == 1) {
						(maxWidth, maxHeight) = (maxHeight, maxWidth);
					}
					double ratio = 1;
					// When both sides exceed the box, the smaller ratio is taken so that both fit.
					// For example, 4000x2000 into 800x600 gives 0.2 and 0.3, which picks 0.2 and
					// yields 800x400.
					if (bitmap.Width > maxWidth) {
						if (bitmap.Height > maxHeight) {
							double widthRatio = (double) maxWidth / bitmap.Width;
							double heightRatio = (double) maxHeight / bitmap.Height;
							ratio = widthRatio < heightRatio ? widthRatio : heightRatio;
						}
						else {
							ratio = (double) maxWidth / bitmap.Width;
						}
					}
					else if (bitmap.Height > maxHeight) {
						ratio = (double) maxHeight / bitmap.Height;
					}
					else if (scaleUp) {
						// Reached only when the image already fits on both sides. For example,
						// 100x50 into 400x400 gives 4 and 8, so ratio = 4 and the result is
						// 400x200.
						double widthRatio = (double) maxWidth / bitmap.Width;
						double heightRatio = (double) maxHeight / bitmap.Height;
						ratio = widthRatio < heightRatio ? widthRatio : heightRatio;
					}
					// The casts truncate: 333 * 0.5 = 166.5 becomes 166. A size that truncates to
					// 0 makes the Bitmap constructor throw, which ends in false.
					int width = (int) (bitmap.Width * ratio);
					int height = (int) (bitmap.Height * ratio);
					// With expand, each side is padded up to the box and the offsets below centre
					// the image. Without expand, the canvas equals the scaled size and both
					// offsets are 0.
					int newWidth = !expand ? width : width < maxWidth ? maxWidth : width;
					int newHeight = !expand ? height : height < maxHeight ? maxHeight : height;
					using (Bitmap newBmp = new Bitmap(newWidth, newHeight)) {
						using (Graphics g = Graphics.FromImage(newBmp)) {
							// SourceCopy writes the source pixels as they are instead of blending
							// them with the blank canvas.
							g.CompositingMode = CompositingMode.SourceCopy;
							g.CompositingQuality = CompositingQuality.HighQuality;
							g.InterpolationMode = InterpolationMode.HighQualityBicubic;
							g.DrawImage(bitmap, (newWidth - width) / 2, (newHeight - height) / 2, width, height);
							// The rotation is applied after scaling, into the box swapped above.
							newBmp.RotateFlip(rotation);
							// newBmp is a fresh bitmap with no EXIF properties, so the encoded
							// output carries no orientation tag and is already upright.
							newBmp.Save(outputStream, imageFormat);
							return true;
						}
					}
				}
			} catch (Exception) {
				return false;
			}
		}
	}
}
