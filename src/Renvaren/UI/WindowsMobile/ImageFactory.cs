/*
 * Loads bitmaps by name from a custom image folder or from resources embedded in an assembly,
 * picking the variant whose DPI best matches the screen and rescaling it when the match is not
 * exact. GetImage tries the custom file first, then the embedded resource, and both routes go
 * through GetImageStream, which tries DPI values in a fixed order. Results, including misses, are
 * cached per instance until ClearCache. When a colour is requested and the PNG carries the marker
 * chunk found by PngChunkReader, every pixel is recoloured to that colour while its alpha is kept.
 * PngChunkReader also walks PNG chunk streams and can insert a chunk with a recomputed CRC.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Renvaren.Controls.AdvancedList;
using Message = System.Windows.Forms.Message;

namespace Renvaren.UI.WindowsMobile
{
	public class ImageFactory : IImageProvider
	{
		/// <summary>
		/// Shared by all instances; GetTmpImagePath writes rendered images here and ClearCache
		/// deletes the whole folder.
		/// </summary>
		static string _TmpImageDir = Path.Combine(Path.GetTempPath(), "$MobileCRM");
		System.Reflection.Assembly m_resourceAssembly;
		string m_resourceRoot;
		/// <summary>
		/// Created on first GetImage; keys are the name, plus the colour in decimal when one is
		/// given.
		/// </summary>
		Dictionary<string, Bitmap> _cache;

		private const int DefaultDpi = BaseForm.StandardDPI;

		public ImageFactory(Assembly resourceAssembly, string rootPath)
		{
			string assemblyName = resourceAssembly.GetName().Name;
			// Manifest resource names start with the assembly name, so it is prefixed when
			// missing: assembly "App" with root "Images" gives "App.Images".
			if (!rootPath.StartsWith(assemblyName))
				rootPath = assemblyName + "." + rootPath;

			m_resourceRoot = rootPath;
			m_resourceAssembly = resourceAssembly;
		}

		Stream LoadResourceImage(string name, int dpi)
		{
			string resourceName = name;
			// Embedded resources exist only at 1x, 2x and 3x the standard DPI; any other DPI
			// returns null at once so GetImageStream moves on to the next candidate.
			if (dpi == DefaultDpi * 2 || dpi == DefaultDpi * 3)
			{
				string extension = Path.GetExtension(name);
				resourceName = Path.GetFileNameWithoutExtension(name);

				string suffix = dpi >= DefaultDpi * 3 ? "@3x" : "@2x";
				resourceName = resourceName + suffix + extension;
			}
			else if (dpi != DefaultDpi)
				return null;

			resourceName = m_resourceRoot + "." + resourceName;
			return m_resourceAssembly.GetManifestResourceStream(resourceName);
		}

		Stream LoadFileImage(string path, int dpi)
		{
			string filePath = path;

			bool hasSuffixedFile = false;
			// At the standard DPI the path is opened as given; otherwise an "@2x" or "@3x" sibling
			// is tried first, then "name_<dpi>.ext", so 2.5x the standard DPI can only match such
			// an underscore file.
			if (dpi != DefaultDpi)
			{
				var extension = Path.GetExtension(path);
				filePath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));

				string suffix = null;
				if (dpi == DefaultDpi * 2)
					suffix = "@2x";
				else
				if (dpi == DefaultDpi * 3)
					suffix = "@3x";

				if (suffix != null)
				{
					var otherDpiPath = filePath + suffix + extension;
					if (hasSuffixedFile = File.Exists(otherDpiPath))
						filePath = otherDpiPath;
				}

				if (!hasSuffixedFile)
					filePath = filePath + "_" + dpi + extension;
			}

			return hasSuffixedFile || File.Exists(filePath) ? File.OpenRead(filePath) : null;
		}

		//for windows desktop versions
		public static Bitmap LoadImageFromResource(Assembly asm, string folder, string name, int colorize = 0)
		{
			string path = folder + "." + name;
			var stream = asm.GetManifestResourceStream(path);
			if (stream != null)
			{
				Bitmap img = new Bitmap(stream);
				Bitmap loaded = img;

				// Recolouring happens only when the PNG carries the marker chunk, so plain images
				// keep their colours even when a colour is passed.
				if (colorize != 0 && PngChunkReader.HasColorizationChunk(stream))
				{
					using (img)
						loaded = ColorizeBitmap(img, colorize);
				}
				return loaded;
			}

			return null;
		}

		internal static Bitmap ColorizeBitmap(Bitmap source, int color)
		{
			Bitmap copy = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
			try
			{
				using (Graphics gfx = Graphics.FromImage(copy))
				using (ImageAttributes ia = new ImageAttributes())
				{
					Color rgb = Color.FromArgb(color);
					float r = rgb.R / 255f, g = rgb.G / 255f, b = rgb.B / 255f;

					// Zero rows drop the source RGB, the alpha row passes alpha through, and the
					// last row adds the target colour, so each pixel becomes the target colour
					// with its own alpha.
					float[][] matrixItems = {
					new float[] {0, 0, 0, 0, 0},
					new float[] {0, 0, 0, 0, 0},
					new float[] {0, 0, 0, 0, 0},
					new float[] {0, 0, 0, 1, 0},
					new float[] {r, g, b, 0, 1}};

					ia.SetColorMatrix(new ColorMatrix(matrixItems));

					Rectangle destEntireImage = new Rectangle(0, 0, copy.Width, copy.Height);
					gfx.DrawImage(source, destEntireImage, 0, 0, copy.Width, copy.Height, GraphicsUnit.Pixel, ia);
				}
			}
			catch
			{
				// The new bitmap is disposed on failure; on success the caller owns it and the
				// source is never disposed here.
				copy?.Dispose();
				throw;
			}
			return copy;
		}

		public Bitmap GetImage(string directory, string imageName, int colorize = 0)
		{
			var path = directory.MakeImagePath(imageName);
			return GetImage(path, colorize);
		}
		public Bitmap GetImage(string name, int colorize = 0)
		{
			if (_cache == null)
				_cache = new Dictionary<string, Bitmap>();
			string key = name;
			// Example: "star.png" with colour -16776961 is cached as "star.png-16776961", apart
			// from the uncoloured entry.
			if (colorize != 0)
				key += colorize;
			Bitmap loaded;
			if (!_cache.TryGetValue(key, out loaded))
			{
				var iPath = GetCustomFilePath(name);
				if (!string.IsNullOrEmpty(iPath))
					loaded = LoadImage(iPath, this.LoadFileImage, colorize);
				if (loaded == null)
					loaded = LoadImage(name, this.LoadResourceImage, colorize);
				// A null result is cached too, so a missing image is not looked up again until
				// ClearCache, and every caller with the same key gets the same Bitmap instance.
				_cache.Add(key, loaded);
			}
			return loaded;
		}
		public bool ImageExists(string directory, string imageName)
		{
			var path = directory.MakeImagePath(imageName);
			return ImageExists(path);
		}
		/// <summary>
		/// Uses the same lookup order and DPI search as GetImage but only opens and closes the
		/// stream, without decoding or caching.
		/// </summary>
		public bool ImageExists(string name)
		{
			bool exists = false;
			var iPath = GetCustomFilePath(name);
			if (!string.IsNullOrEmpty(iPath))
				exists = CheckImage(iPath, this.LoadFileImage);
			if (!exists)
				exists = CheckImage(name, this.LoadResourceImage);
			return exists;
		}

		static string GetCustomFilePath(string name)
		{
			string root = Platform.Instance.CustomImagePath;
			if (!string.IsNullOrEmpty(root))
			{
				var fileName = Path.GetFileNameWithoutExtension(name);
				if (fileName != null)
				{
					// Dots in the file name become folders: root "C:\img" and
					// "Home.Icons.star.png" give "C:\img\Home\Icons\star.png".
					string iName = Path.Combine(root, fileName.Replace('.', Path.DirectorySeparatorChar))
									   + Path.GetExtension(name);
					return iName;
				}
			}
			return null;
		}

		public string GetTmpImagePath(string name, int colorize = 0)
		{
			string iName = _TmpImageDir;
			if (!Directory.Exists(iName))
				Directory.CreateDirectory(iName);
			iName = Path.Combine(iName, name);
			if (colorize != 0)
			{
				string extension = Path.GetExtension(iName);
				var dir = Path.GetDirectoryName(iName);
				string fileName = Path.GetFileNameWithoutExtension(iName);
				// The colour goes into the file name as eight hex digits, so "star.png" with
				// 0xFF0000FF becomes "star_FF0000FF.png" and each colour gets its own file.
				iName = Path.Combine(dir, fileName + "_" + colorize.ToString("X8") + extension);
			}
			// An existing file is reused without being rendered again, even after the cache has
			// been cleared in memory.
			if (!File.Exists(iName))
			{
				Bitmap bmp = GetImage(name, colorize);
				if (bmp == null)
					return null;
				bmp.Save(iName);
			}
			return iName;
		}

		bool CheckImage(string name, Func<string, int, Stream> LoadFn)
		{
			int _;
			using (Stream s = GetImageStream(name, LoadFn, out _))
			{
				return s != null;
			}
		}

		Stream GetImageStream(string name, Func<string, int, Stream> LoadFn, out int loadedDpi)
		{
			Stream stream = null;
			// The exact screen DPI is tried first; loadedDpi is reported back so LoadImage knows
			// how much to rescale.
			int dpi = loadedDpi = BaseForm.ScreenDpi;

			stream = LoadFn(name, loadedDpi);
			if (stream == null)
			{
				int minScale = dpi / DefaultDpi;
				if (minScale < 1)
					minScale = 1;

				// With D the standard DPI and a screen at 1.5D, minScale is 1: the exact try
				// fails, then 2D and 3D are tried (larger images scale down better), then D.
				// Scales above 3 are never tried.
				for (int scale = minScale; scale < 4; scale++)
				{
					loadedDpi = scale * DefaultDpi;
					if (loadedDpi > dpi)
					{
						stream = LoadFn(name, loadedDpi);
						if (stream != null)
							return stream;
					}
				}

				for (int scale = minScale; scale >= 1; scale--)
				{
					loadedDpi = scale * DefaultDpi;
					// The exact DPI was already tried before the loops, so it is skipped here.
					if (dpi != loadedDpi)
					{
						stream = LoadFn(name, loadedDpi);
						if (stream != null)
							return stream;
					}
				}
			}

			return stream;
		}

		Bitmap LoadImage(string name, Func<string, int, Stream> LoadFn, int colorize)
		{
			int dpi = BaseForm.ScreenDpi;
			int loadedDpi = dpi;

			Stream stream = null;
			try
			{
				Bitmap bmpLoaded = null;
				stream = GetImageStream(name, LoadFn, out loadedDpi);
				if (stream != null)
				{ 
					using (Bitmap img = new Bitmap(stream))
					{
						// check the marker chunk
						if (colorize != 0 && PngChunkReader.HasColorizationChunk(stream))
						{
							bmpLoaded = ColorizeBitmap(img, colorize);
						}
						else
						{
							// GDI clips image on odd heights
							stream.Position = 0;
							// The pixels are decoded from an in-memory copy, so the bitmap no
							// longer needs the source stream, which is disposed in the finally
							// block.
							MemoryStream ms = new MemoryStream();
							stream.CopyTo(ms);
							ms.Position = 0;
							bmpLoaded = new Bitmap(ms);
						}
					}
					if (loadedDpi != dpi)
						bmpLoaded = ResizeBitmap(bmpLoaded, dpi, loadedDpi);

					// The resolution is stamped as the screen DPI even when the pixels came from
					// another DPI variant.
					bmpLoaded.SetResolution(dpi, dpi);
				}
				return bmpLoaded;
			}
			finally
			{
				if (stream != null)
					stream.Dispose();
			}
		}

		private static Bitmap ResizeBitmap(Bitmap bmp, int screenDpi, int loadedDpi)
		{
			// resize from extra high dpi to extra low
			RectangleF srcRect = new RectangleF(0, 0, bmp.Width, bmp.Height);
			// Example: a 300 px wide image loaded at 3D on a 2D screen becomes 300 * 2 / 3 = 200
			// px; fractional sizes are rounded up by the Ceiling below.
			RectangleF destRect = new RectangleF()
			{
				X = 0,
				Y = 0,
				Width = (srcRect.Width * screenDpi) / loadedDpi,
				Height = (srcRect.Height * screenDpi) / loadedDpi
			};

			Bitmap res = new Bitmap((int) Math.Ceiling(destRect.Width), (int) Math.Ceiling(destRect.Height));
			try
			{
				using (Graphics g = Graphics.FromImage(res))
				{
					g.InterpolationMode = InterpolationMode.Bilinear;
					g.DrawImage(bmp, destRect, srcRect, GraphicsUnit.Pixel);
				}
				var temp = bmp;
				// The input bitmap is owned and disposed here, both on success and in the catch
				// block below.
				temp.Dispose();
				return res;
			}
			catch
			{
				res?.Dispose();

				if (bmp != null)
				{ 
					bmp.Dispose();
				}

				throw;
			}
		}

		public void ClearCache()
		{
			if (_cache != null)
			{
				_cache.Clear();
			}
			//clear cached tmp images
			if (Directory.Exists(_TmpImageDir))
			{
				// Deletes every temporary image written by GetTmpImagePath, for all instances,
				// because the folder is static.
				Directory.Delete(_TmpImageDir, true);
			}
		}

		public string GetImageAsDataUrl(string name, int colorize)
		{
			var image = GetImage(name, colorize);

			if (image != null)
			{ 
				// The image is always encoded as PNG, whatever format it was loaded from.
				const string format = "data:image/png;base64,{0}";
				using (var memoryStream = new MemoryStream())
				{
					image.Save(memoryStream, ImageFormat.Png);
					return string.Format(format, Convert.ToBase64String(memoryStream.ToArray()));
				}
			}

			return null;
		}
	}

	internal static class PngChunkReader
	{
		internal const string ColorizationChunk = "aLFa";

		internal static bool HasColorizationChunk(Stream s)
		{
			return HasChunk(s, ColorizationChunk);
		}


		/// <summary>
		/// The fixed signature every PNG stream must start with; it is compared byte for byte
		/// before any chunk is read.
		/// </summary>
		static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

		/// <summary>
		/// Checks, if the given stream is a valid PNG
		/// and contains a chunk with the given tag.
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="findChunkName"></param>
		/// <returns></returns>
		public static bool HasChunk(Stream reader, string findChunkName)
		{
			// Rewinds first, so the stream must be seekable for this setter, and the caller's
			// position is lost.
			reader.Position = 0;

			var findChunkId = MakeID(findChunkName);

			byte[] header = new byte[8];
			if (reader.Read(header, 0, header.Length) != 8 || !header.SequenceEqual(PngSignature))
			{
				return false;
			}

			byte[] skipBuffer = reader.CanSeek ? null : new byte[0x8000];

			var IEND = MakeID("IEND");

			while (true)
			{
				// Each chunk is a 4-byte big-endian length, a 4-byte type, the data, then a 4-byte
				// CRC; the data and CRC are skipped to reach the next chunk.
				uint length = ReadLong(reader);
				uint type = ReadLong(reader); // type

				if (type == findChunkId)
					return true;

				// any chunk after IEND? ignore.
				if (type == IEND)
					break;

				if (reader.CanSeek)
				{
					reader.Seek(length, SeekOrigin.Current);
					reader.Seek(4, SeekOrigin.Current);

					if (reader.Position >= reader.Length)
						break;
				}
				else
				{
					if (!Seek(reader, length + 4, skipBuffer))
						break;
				}
			}

			return false;
		}

		static uint ReadLong(Stream stream)
		{
			uint ret = 0;
			for (int i = 0; i < 4; ++i)
			{
				int b = stream.ReadByte();
				// At end of stream the missing bytes count as zero rather than failing, so a
				// truncated stream yields length or type values of zero.
				if (b == -1)
					b = 0;

				ret <<= 8;
				ret |= (byte)b;
			}
			return ret;
		}


		/// <summary>
		/// Packs up to four characters big-endian in the same layout as an on-disk chunk type, so
		/// it can be compared with ReadLong results.
		/// </summary>
		static uint MakeID(string input)
		{
			uint ret = 0;

			int max = Math.Min(4, input.Length);
			for (int i = 0; i < max; ++i)
			{
				ret <<= 8;
				ret |= input[i];
			}
			return ret;
		}

		/// <summary>
		/// Skips bytes on a stream without seeking by reading them into the scratch buffer; returns
		/// false once a read yields nothing.
		/// </summary>
		static bool Seek(Stream stream, long length, byte[] buffer)
		{
			int read = (int)Math.Min(length, buffer.Length);
			int bytes = 0;
			while (length > 0)
			{
				bytes += stream.Read(buffer, 0, read);
				length -= bytes;
				if (bytes <= 0 || length <= 0)
					break;
			}

			return bytes > 0;
		}

		static void WriteLong(Stream stream, uint r)
		{
			int shifts = 24;
			for (int i = 0; i < 4; i++)
			{
				stream.WriteByte((byte)(r >> shifts));
				shifts -= 8;
			}
		}

		static void WriteChunk(Stream writer, Crc crcCalc, uint chunkId, byte[] data)
		{
			MemoryStream stream = new MemoryStream();
			WriteLong(stream, (uint)data.Length);
			WriteLong(stream, chunkId);
			stream.Write(data, 0, data.Length);

			var buff = stream.ToArray();
			// The CRC covers the type and data but not the 4-byte length, hence the offset of 4.
			uint crc = crcCalc.Calculate(buff, 4, buff.Length - 4);
			WriteLong(stream, crc);

			stream.Position = 0;
			stream.CopyTo(writer);
		}

		static void CopyData(Stream reader, Stream writer, byte[] buffer, int length)
		{
			while (length > 0)
			{
				int readLength = length;
				if (readLength > buffer.Length)
					readLength = buffer.Length;

				int read = reader.Read(buffer, 0, readLength);
				// A chunk shorter than its declared length is treated as corrupt input.
				if (read == 0)
					throw new InvalidOperationException("Unexpected end of file2");

				writer.Write(buffer, 0, read);
				length -= read;
			}
		}

		public static void AddChunk(Stream reader, Stream output, string chunkName, byte[] data)
		{
			var aLFa = MakeID(chunkName);
			var IEND = MakeID("IEND");
			var IHDR = MakeID("IHDR");

			byte[] buffer = new byte[0x100000];

			bool chunkAdded = false;
			bool currentChunkCritical = false;
			bool recalculateCRCs = false;

			#region Header and signature check

			byte[] header = new byte[8];
			if (reader.Read(header, 0, header.Length) != 8 || !header.SequenceEqual(PngSignature))
			{
				throw new InvalidOperationException("Invalid PNG Signature");
			}

			#endregion
			Crc crcCalc = new Crc();

			long streamLen = reader.Length;

			output.Write(header, 0, header.Length);

			while (reader.Position < streamLen)
			{
				uint length = ReadLong(reader);

				long start = reader.Position;

				uint type = ReadLong(reader); // type

				// write the value just before we're about to write out an IEND first
				// Adobe Photoshop screws up PNG files when there is a chunk after IEND block
				if (type == IEND && chunkAdded)
				{
					WriteChunk(output, crcCalc, aLFa, data);
				}

				// Existing chunks with the target name are dropped instead of copied, so the one
				// written after IHDR replaces them.
				if (type != aLFa && (!currentChunkCritical || (type & 0x20000000) == 0))
				{
					/* copy the chunk as it is */
					WriteLong(output, length);
					WriteLong(output, type);

					// copy data out to writer stream
					CopyData(reader, output, buffer, (int)length);

					var crc = ReadLong(reader);

					if (recalculateCRCs)
					{
						var end = reader.Position;

						reader.Position = start;
						byte[] crcRecalc = new byte[end - start];
						reader.Read(crcRecalc, 0, crcRecalc.Length);

						var iCrc = crcCalc.Calculate(crcRecalc, 0, crcRecalc.Length - 4);

						crc = iCrc;
					}

					WriteLong(output, crc);
				}
				else
				{
					//just skip the data
					reader.Seek(length, SeekOrigin.Current);
					reader.Seek(4, SeekOrigin.Current);
				}

				if (type == IHDR && !chunkAdded)
				{
					// The new chunk is written straight after IHDR.
					WriteChunk(output, crcCalc, aLFa, data);
				}
			}
		}

		class Crc
		{
			uint[] crc_table;

			/// <summary>
			/// Builds the standard table-driven CRC-32 lookup used for PNG chunks; it is created
			/// lazily on the first Update.
			/// </summary>
			void MakeTable()
			{
				crc_table = new uint[256];

				uint c;
				for (int n = 0; n < 256; n++)
				{
					c = (uint)n;
					for (int k = 0; k < 8; k++)
					{
						if ((c & 1) == 0)
							c = (uint)(c >> 1);
						else
							c = (uint)(0xedb88320 ^ (c >> 1));
					}
					crc_table[n] = c;
				}
			}

			public uint Update(uint crc, byte[] buf, int offset, int len)
			{
				uint c = crc;

				len += offset;

				if (crc_table == null)
					MakeTable();

				for (int n = offset; n < len; n++)
				{
					c = crc_table[(c ^ buf[n]) & 0xff] ^ (c >> 8);
				}

				return c;
			}

			public uint Calculate(byte[] buf, int offset, int len)
			{
				// Starts from all ones and inverts the result, as CRC-32 requires; Update alone
				// can continue a running value across buffers.
				return (Update(0xffffffff, buf, offset, len) ^ 0xffffffff);
			}
		}
	}
}
