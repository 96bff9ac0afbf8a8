/*
 * Loads the application's bitmap icons once, as static fields, from files under
 * wCommon.resourceAbsolutePath, and also loads images from bytes. Each file-based image is frozen,
 * which makes it unchangeable and lets WPF share it across threads.
 */
using System;
using System.Windows.Media.Imaging;

using norveRio;

namespace GalleZo;

public class IconSet
{
	public static BitmapImage blueComputer = load("mstsc_13007_blue.png");
	public static BitmapImage deleted_1_16 = load("deleted_1_16.png");
	public static BitmapImage deleted_2_16 = load("deleted_2_16.png");
	public static BitmapImage directory_16 = load("directory_16.png");
	public static BitmapImage dmdskres_362 = load("dmdskres_362.ico");
	public static BitmapImage dmdskres_455 = load("dmdskres_455.ico");
	public static BitmapImage download_1_16 = load("download_1_16.png");
	public static BitmapImage download_2_16 = load("download_2_16.png");
	public static BitmapImage error_16 = load("error_16.png");
	public static BitmapImage grayComputer = load("mstsc_13007_gray.png");
	public static BitmapImage greenComputer = load("mstsc_13007_green.png");
	public static BitmapImage modified_16 = load("modified_16.png");
	public static BitmapImage mstscax_13546 = load("mstscax_13546.ico");
	public static BitmapImage redComputer = load("mstsc_13007_red.png");
	public static BitmapImage refresh_1_16 = load("refresh_1_16.png");
	public static BitmapImage refresh_2_16 = load("refresh_2_16.png");
	public static BitmapImage remote_mstsc = load("remote_mstsc.ico");
	public static BitmapImage remote_tightvnc = load("remote_tightvnc.ico");
	public static BitmapImage uptodate_16 = load("uptodate_16.png");
	public static BitmapImage yellowComputer = load("mstsc_13007_yellow.png");


	/// <summary>
	/// The name is appended to resourceAbsolutePath with no separator added. The decode size is set
	/// only when both width and height are positive, so load(name, 16, 0) still decodes at full
	/// size.
	/// </summary>
	public static BitmapImage load(string name, int width = 0, int height = 0)
	{
		BitmapImage bitmapImage = new BitmapImage(new Uri(wCommon.resourceAbsolutePath + name, UriKind.Absolute));

		if (width > 0 && height > 0)
		{
			bitmapImage.DecodePixelWidth = width;
			bitmapImage.DecodePixelHeight = height;
		}
		bitmapImage.Freeze();

		return bitmapImage;
	}

	/// <summary>
	/// Byte-array images are handed to wImage.load and are not frozen in this method.
	/// </summary>
	public static BitmapImage load(byte[] bytes)
	{
		return wImage.load(bytes);
	}
}
