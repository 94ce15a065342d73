/*
 * Turns the ribbon's resource bitmaps into the images that ribbon buttons show.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CulvertBuilder
{
	public partial class RibbonManager
	{
		private static partial class GdiNativeMethods
		{
			/// <summary>
			/// The GDI bitmap made for the conversion is deleted once the image holds its pixels.
			/// </summary>
			internal static ImageSource LoadImageFromResources(System.Drawing.Bitmap bitmap)
			{
				IntPtr hBitmap = bitmap.GetHbitmap();
				try
				{
					return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				}
				finally
				{
					DeleteObject(hBitmap);
				}
			}
		}
	}
}
