/*
 * Turns raw image bytes into a WinUI bitmap the first time Image is read, and then drops the
 * bytes. The base class decodes the bytes directly at the given pixel size. The subclass first
 * writes them through ImageFactory.WriteBmp into a stream and then decodes that stream. Decoding
 * is asynchronous, so the bitmap returned may still be empty.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Renvaren.UI.WindowsRT
{
	public class PlatformImage
	{
		private byte[] m_imageData;
		private int m_width;
		private int m_height;
		private BitmapSource m_image;

		public PlatformImage(byte[] imageData, int width, int height)
		{
			m_imageData = imageData;
			m_width = width;
			m_height = height;
		}

		public BitmapSource Image
		{
			get
			{
				if (m_image == null && m_imageData != null)
				{
					m_image = LoadImageFromBytes(m_imageData, m_width, m_height);
					// Clearing the bytes means later reads return the cached bitmap and never
					// decode again.
					m_imageData = null;
				}
				return m_image;
			}
		}

		protected virtual BitmapSource LoadImageFromBytes(byte[] bytes, int width, int height)
		{
			BitmapImage bmp = new BitmapImage();
			bmp.CreateOptions = Microsoft.UI.Xaml.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
			bmp.DecodePixelWidth = width;
			bmp.DecodePixelHeight = height;
			// LoadImage is async void, so this returns before decoding finishes.
			LoadImage(bmp, bytes);
			return bmp;
		}

		private static async void LoadImage(BitmapImage bmp, byte[] bytes)
		{
			MemoryStream ms = new MemoryStream(bytes);
			try
			{
				await bmp.SetSourceAsync(ms.AsRandomAccessStream());
			}
			catch (Exception)
			{
				// Undecodable bytes leave the bitmap empty.
			}
		}
	}

	public class PlatformImageWritable : PlatformImage
	{
		public PlatformImageWritable(byte[] imageData, int width, int height) : base(imageData, width, height)
		{
		}

		protected override BitmapSource LoadImageFromBytes(byte[] bytes, int width, int height)
		{
			BitmapImage bmp = new BitmapImage();
			bmp.DecodePixelType = DecodePixelType.Physical;
			// For example, a width of 300 at ScreenScale 2 decodes at 150 physical pixels.
			bmp.DecodePixelWidth = (int)Math.Ceiling(width / Renvaren.UI.Platform.ScreenScale);
			MemoryStream ms = new MemoryStream();
			ImageFactory.WriteBmp(ms, (uint)width, (uint)height, bytes, "data");
			// Rewinding is needed so SetSourceAsync reads the stream from its start and not from
			// the end where writing stopped.
			ms.Position = 0;

			bmp.SetSourceAsync(ms.AsRandomAccessStream());
			return bmp;
		}
	}
}
