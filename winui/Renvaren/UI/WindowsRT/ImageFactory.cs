/*
 * Locates PNG images by dotted resource name and turns them into XAML image sources, web-view URLs
 * or resized stream references, optionally recolored. A name such as "icons.close" becomes a
 * relative file path, which MakeFullImagePath looks for first under the platform's custom image
 * folder and then under ResourceRoot in the installed package, trying the @2x file before the
 * unsuffixed one. The loaders copy the file into an in-memory stream and use PngChunkReader to
 * read the IHDR size and to check for an "aLFa" chunk, which they require before recoloring.
 * Recoloring decodes to BGRA8 pixels, overwrites each pixel's color bytes and re-encodes as PNG or
 * BMP. GetImage results, misses included, stay cached per name, color and width until ClearCache.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// PNG image loader and colorizer
/// </summary>
namespace Renvaren.UI.WindowsRT
{
	using System;
	using System.IO;
	using System.Threading.Tasks;
	using System.Reflection;
	using System.Runtime.InteropServices.WindowsRuntime;
	using Microsoft.UI.Xaml.Media;
	using Microsoft.UI.Xaml.Media.Imaging;
	using Windows.Storage;
	using Windows.Storage.Streams;
    using Microsoft.Web.WebView2.Core;
    using Windows.Security.Cryptography;
    using Windows.Graphics.Imaging;
    using Windows.Foundation;

    /// <summary>
    /// Instances hold a lazily created result cache, so reuse one factory to benefit from it; the
    /// scale list and all PNG and BMP helpers are static.
    /// </summary>
    public class ImageFactory
	{
        /// <summary>
        /// Replaces the dots of a dotted resource name, turning it into a relative folder path
        /// inside the custom or resource root.
        /// </summary>
        const char DirectorySeparatorChar = '\\';

        /// <summary>
        /// Keyed by name plus optional color and width suffixes; it is created on first GetImage
        /// and also stores null for names whose file was not found, so misses are not searched
        /// again.
        /// </summary>
        Dictionary<string, ImageSource> _cache;
        /// <summary>
        /// Probe order for scale suffixes, filled on first use by GetScales.
        /// </summary>
        static int[] Scales;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="resourceAssembly"></param>
        /// <param name="rootPath"></param>
        public ImageFactory(Assembly resourceAssembly, string rootPath)
		{
			// ResourceRoot is combined with the package install folder in MakeFullImagePath and
			// with the web view's content root in GetImageAsDataUrl, so it is a relative path.
			ResourceRoot = rootPath;
			ResourceAssembly = resourceAssembly;
		}

		/// <summary>
		/// Root asssembly with application resources
		/// </summary>
		public Assembly ResourceAssembly { get; private set; }

		/// <summary>
		/// Root resource folder path
		/// </summary>
		public string ResourceRoot { get; private set; }

		/// <summary>
		/// 
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="imageName"></param>
		/// <returns></returns>
		public static string MakeImagePath(string directory, string imageName)
		{
			// Builds "directory.imageName.png"; for example ("icons", "close") gives
			// "icons.close.png", and ("", "close.png") gives "close.png" with no leading dot and
			// no second extension.
			System.Text.StringBuilder fileName = new System.Text.StringBuilder();
			if (!string.IsNullOrEmpty(directory))
			{
				fileName.Append(directory);
				fileName.Append('.');
			}

			fileName.Append(imageName);

			// The ordinal check is case-sensitive, so "close.PNG" becomes "close.PNG.png".
			if (!imageName.EndsWith(".png", StringComparison.Ordinal))
			{
				fileName.Append(".png");
			}

			return fileName.ToString();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="imageName"></param>
		/// <param name="colorize"></param>
		/// <param name="maxWidth"></param>
		/// <returns></returns>
		public ImageSource GetImage(string directory, string imageName, int colorize = 0, int maxWidth = 0)
		{
			// Shares the single-name overload's cache, so both overloads return the same object
			// for the same resolved name and options.
			string name = MakeImagePath(directory, imageName);
			return this.GetImage(name, colorize, maxWidth);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="imageName"></param>
		/// <returns></returns>
		public bool ImageExists(string directory, string imageName)
		{
			string name = MakeImagePath(directory, imageName);
			return this.ImageExists(name);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool ImageExists(string name)
		{ 
			bool isCustom;
			int scale;
			// Runs the same custom-then-package search as the loaders, so a true result means a
			// load with the same name finds a file.
			string fileName = this.MakeFullImagePath(name, out isCustom, out scale);
			return fileName != null;
		}

        static string MakeRelativeName(string name, int scale = 1)
        {
            // Scale 1, or any value other than 2 or 3, adds no suffix, so the plain file name
            // serves as the 1x asset.
            string sfx = scale switch {
                2 => "@2x",
                3 => "@3x",
                  _ => "",
            };

            // GetFileNameWithoutExtension drops only the last extension, so "icons.close.png"
            // gives "icons.close", which becomes "icons\close"; the ".png" is appended back below
            // together with the suffix.
            string resName = System.IO.Path.GetFileNameWithoutExtension(name).Replace('.', DirectorySeparatorChar);
            string resExt = System.IO.Path.GetExtension(name);
            int l = resName.Length;
            
            // Ignore scale due to the possible dup actid "-(@NNx)?" suffixes (eg. listExpand@2x-XXhdpi)
            if (l > "@2x".Length && resName[l - 3] == '@' && resName[l - 1] == 'x' && resName[l - 2] > '0' && resName[l - 2] <= '9')
                resName = resName[..(l - 3)];
            
                return resName + sfx + resExt;
        }
        
		private string MakeFullImagePath(string name, out bool isCustom, out int scale)
		{
			// Both out values are assigned before any return; on a miss the method returns null
			// with isCustom false and scale left at 1, the last probed value.
			string fullName = null;

            // first check for resource in custom folder
            isCustom = true;
            scale = 1;
			string customRoot = Renvaren.UI.Platform.Instance.CustomImagePath;
			if (!string.IsNullOrEmpty(customRoot))
			{
				// Because the scales run 2 then 1, an @2x file wins over the 1x file in the same
				// folder, and any custom file, even at 1x, wins over a package file.
				foreach (int s in GetScales())
				{
                    scale = s;
                    string relativeName = MakeRelativeName(name, scale);
					fullName = System.IO.Path.Combine(customRoot, relativeName);
					if (System.IO.File.Exists(fullName))
					    return fullName;
				}
            }

            // next check for resource in app ApplicationFolder
            isCustom = false;
            foreach (int s in GetScales())
			{
                scale = s;
                string relativeName = MakeRelativeName(name, scale);
				// The package path is absolute, ResourceRoot is inside it, and the relative name
				// carries the folder and scale suffix.
				fullName = System.IO.Path.Combine(Windows.ApplicationModel.Package.Current.InstalledLocation.Path, System.IO.Path.Combine(this.ResourceRoot, relativeName));
				if (System.IO.File.Exists(fullName))
					return fullName;
			}
            return null;
        }

        static int[] GetScales()
        {
            // A single shared array is returned; callers only iterate it.
            if (Scales == null)
                Scales = [2, 1];
            return Scales;
        }

        internal async Task<string> GetImageAsDataUrl(string name, int colorize, INativeWebView webView)
        {
            bool isCustom;
            int scale;
            // The resolved scale is reused below to rebuild the same relative name for the
            // web-view URI.
            string fileName = this.MakeFullImagePath(name, out isCustom, out scale);
            if (fileName != null)
            {
                if (colorize != 0)
                {
                    // The stream is disposed when this block ends, on both the colorized return
                    // and the fall-through, so each path opens the file again itself.
                    using (IRandomAccessStream stream = LoadImageData(fileName, out uint w, out uint h, out bool canBeColorized))
                    {
                        // Without the colorization chunk, or when IHDR reported a zero dimension,
                        // the image is sent uncolored by the code that follows.
                        if (canBeColorized && w > 0 && h > 0)
                        {
                            // ColorizeImage rewrites the stream in place as a PNG and rewinds it,
                            // so reading from position 0 gets the complete recolored file.
                            await ColorizeImage(stream, colorize);
                            using (IInputStream i = stream.GetInputStreamAt(0))
                            using (DataReader r = new(i))
                            {
                                byte[] buffer = new byte[stream.Size];
                                await r.LoadAsync((uint)stream.Size);
                                r.ReadBytes(buffer);
                                // The data URL has an empty media type, and the bytes are the
                                // re-encoded PNG, not the original file.
                                return "data:;base64," + Convert.ToBase64String(buffer);
                            }
                        }
                    }
                }
                // Files from the custom folder are inlined as base64 bytes, while package files
                // are referenced through the web view's content URI below.
                if (isCustom)
                {
                    using (FileStream x = File.OpenRead(fileName))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        x.CopyTo(ms);
                        return "data:;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
                return webView.MakeContentUri(Path.Combine(this.ResourceRoot, ImageFactory.MakeRelativeName(name, scale)));
            }
            return null;
        }

        /// <summary>
		/// Returns image
		/// </summary>
		/// <param name="name">Image name</param>
		/// <param name="colorize">Colorization color</param>
		/// <param name="maxWidth">Optional maximum image width</param>
		/// <returns></returns>
		public ImageSource GetImage(string name, int colorize = 0, int maxWidth = 0)
        {
            // A null name returns null without touching the cache, since a null key cannot be
            // stored.
            if (name == null)
                return null;

            if (_cache == null)
                _cache = [];

            string cacheKey = name;
            if (colorize != 0)
            {
                // Only the low 24 color bits count, so colors that differ only in the top byte
                // share one cache entry and one result.
                colorize &= 0xFFFFFF;
                // The color goes in as decimal with no separator; for example "icons.close" with
                // 0xFF0000 and maxWidth 20 gives the key "icons.close16711680w20".
                cacheKey += colorize.ToString();
            }

            if (maxWidth > 0)
                cacheKey = cacheKey + "w" + maxWidth.ToString();


            ImageSource imageSource;
            if (!_cache.TryGetValue(cacheKey, out imageSource))
            {
                bool isCustom;
                int scale;
                string fileName = this.MakeFullImagePath(name, out isCustom, out scale);

                if (fileName != null)
                {
                    // On a miss imageSource stays null, and that null is cached as well.
                    imageSource = this.LoadImageFromFile(fileName, colorize, scale, maxWidth);
                }

                // The lookup and Add are not locked, so two calls with one key on different
                // threads could both load and the second Add would throw on the duplicate key.
                _cache.Add(cacheKey, imageSource);
            }
            return imageSource;
        }

        /// <summary>
        /// The returned stream is rewound to position 0 and owned by the caller; only the file
        /// stream is closed here.
        /// </summary>
        private static IRandomAccessStream LoadImageData(string path, out uint w, out uint h, out bool canBeColorized)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                // Copy from the file stream to a memory stream
                // because PngChunkReader requires seekable stream.
                var iras = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                Stream stream = iras.AsStream();
                fs.CopyTo(stream);
                stream.Position = 0;

                // HasChunk scans from the start of the copy and fills w and h from IHDR; both stay
                // 0 when the signature is missing or no IHDR was read.
                canBeColorized = 
                    PngChunkReader.HasChunk(stream, PngChunkReader.ColorizationChunk, out w, out h);

                iras.Seek(0);
                return iras;
            }
        }

        /// <summary>
        /// Carries a PNG stream reference together with its pixel size after scaling to the screen.
        /// </summary>
        public class ImageBitmapRec
        {
            public Windows.Storage.Streams.IRandomAccessStreamReference StreamRef { get; set; }
            public uint Width { get; set; }
            public uint Height { get; set; }
        }

        public async Task<ImageBitmapRec> GetImageStreamReference(string name)
        {
            bool isCustom;
            int scale;
            string fileName = this.MakeFullImagePath(name, out isCustom, out scale);
            ImageBitmapRec result = null;
            // When no file is found the method returns null instead of throwing.
            if (!String.IsNullOrEmpty(fileName))
            {
                uint w, h;
                bool isColorized;
                Windows.Storage.Streams.IRandomAccessStream stream = LoadImageData(fileName, out w, out h, out isColorized);
                
                Windows.Graphics.Imaging.BitmapDecoder decoder =
                    await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                // Falls back to the decoder's size when the chunk scan gave no IHDR dimensions.
                if (w == 0 || h == 0)
                {
                    w = decoder.PixelWidth;
                    h = decoder.PixelHeight;
                }

                var transform = new Windows.Graphics.Imaging.BitmapTransform();
                float screenScale = Renvaren.UI.Platform.ScreenScale;
                // Rescales by screenScale divided by the asset's scale, rounding down; for example
                // a 200-pixel-wide @2x file on a 1.5 screen becomes 150 pixels, and a 1x file on a
                // 2.0 screen doubles.
                if (scale != screenScale)
                {
                    w = (uint)Math.Floor(w * screenScale / scale);
                    h = (uint)Math.Floor(h * screenScale / scale);
                    transform.ScaledWidth = w;
                    transform.ScaledHeight = h;
                    transform.InterpolationMode = BitmapInterpolationMode.Linear;
                }
                Windows.Graphics.Imaging.PixelDataProvider provider = await decoder.GetPixelDataAsync(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform,
                    Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                    Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);

                // The pixels are premultiplied BGRA8 at the possibly scaled size w by h, which are
                // the dimensions handed to the encoder.
                byte[] pixelData = provider.DetachPixelData();
                var processedImage = new InMemoryRandomAccessStream();
                // Re-encoding as PNG at 96 DPI gives the reference a file already at the target
                // pixel size.
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, processedImage);
                encoder.SetPixelData(decoder.BitmapPixelFormat,
                    decoder.BitmapAlphaMode,
                    w,
                    h,
                    96,
                    96,
                    pixelData);
                await encoder.FlushAsync();
                result = new ImageBitmapRec() {
                    StreamRef = Windows.Storage.Streams.RandomAccessStreamReference.CreateFromStream(processedImage),
                    Width = w,
                    Height = h
                };
            }
            return result;
        }

        private BitmapSource LoadImageFromFile(string path, int colorize, int scale, int maxWidth = 0)
        {
            uint w, h;
            bool canBeColorized;
            IRandomAccessStream stream = LoadImageData(path, out w, out h, out canBeColorized);
            BitmapImage bitmap = new BitmapImage();
            // Without IHDR dimensions the stream is set unscaled and uncolored.
            if (w > 0 && h > 0)
            {
                bitmap.DecodePixelType = DecodePixelType.Physical;
                // Decodes at the logical size; for example a 64-pixel @2x file gives 32, which
                // maxWidth can lower further but never raise.
                int width = (int)w / scale;
                if (maxWidth > 0 && width > maxWidth)
                    width = maxWidth;
                bitmap.DecodePixelWidth = width;
                if (colorize != 0 && canBeColorized)
                {
                    // The bitmap is returned at once and gets its pixels later when the
                    // asynchronous recoloring finishes; that method owns the stream from here on.
                    ColorizeBitmapAsync(bitmap, stream, w, h, colorize, path);
                    return bitmap;
                }
            }
            // The returned task is not awaited, so the bitmap may still be empty when GetImage
            // returns.
            bitmap.SetSourceAsync(stream);
            return bitmap;
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it; any exception is caught here and only
        /// logged, leaving the bitmap with no source.
        /// </summary>
        private async void ColorizeBitmapAsync(BitmapSource bmp, IRandomAccessStream stream, uint w, uint h, int colorize, string path)
        {
            try
            {
                var decoder = await BitmapDecoder.CreateAsync(stream);

                // The pixel data is decoded at the file's full size, which matches the IHDR w and
                // h used for the BMP header.
                var dip = await decoder.GetPixelDataAsync(
                   BitmapPixelFormat.Bgra8,
                   BitmapAlphaMode.Ignore,
                   new BitmapTransform(),
                   ExifOrientationMode.RespectExifOrientation,
                   ColorManagementMode.DoNotColorManage
                );

                var bytes = dip.DetachPixelData();

                if (colorize != 0)
                {
                    ColorizePixels(bytes, colorize);
                }

                using (MemoryStream dipStream = new MemoryStream())
                {
                    // The recolored pixels are wrapped in an uncompressed 32-bit BMP in memory and
                    // not encoded again as PNG.
                    ImageFactory.WriteBmp(dipStream, w, h, bytes, path);
                    dipStream.Position = 0;
                    await bmp.SetSourceAsync(dipStream.AsRandomAccessStream());
                }
            }
            catch (Exception ex)
            {
                Platform.ExceptionLogger?.Invoke("ColorizeBitmapAsync [" + Path.GetFileName(path) + "] exception: " + ex.Message);
            }
        }

        public static void WriteBmp(Stream o, uint w, uint h, byte[] pixels, string path)
        {
            // Writes a 14-byte file header, a 108-byte info header and then the raw pixels, so
            // pixel data starts at byte 122; a 2×2 image with 16 pixel bytes gives a file size of
            // 138.
            int len = pixels.Length;
            int hdrLen = 108; // The length in bytes of the entire header (Should be 108 bytes)

            Write1(o, 0x42);
            Write1(o, 0x4D); // 'BM'
            Write4(o, len + 14 + hdrLen); // Size of entire file including header
            Write2(o, 0); // For applications that create BMP
            Write2(o, 0); // For applications that create BMP
            Write4(o, 14 + hdrLen); // Size of BitmapFileHeader + Size of BitmapInfoHeader

            Write4(o, hdrLen); // Size of BitmapInfoHeader
            Write4(o, (int)w); // Width of bitmap in pixels
            // A negative height marks the rows as stored top to bottom, the same order the decoder
            // returned them in.
            Write4(o, (int)(-h)); // Top-down orientation
            Write2(o, 0x01); // Number of color planes
            Write2(o, 32); // Bitmap bits per pixel
            Write4(o, 0x03); // BI_BITFIELDS => No compression, we also need ot specify BGRAn bits for decoder
            Write4(o, len); //Image data size
            Write4(o, 96); // Preferred resolution in pixels per meter, Horizontal resolution
            Write4(o, 96); // Preferred resolution in pixels per meter, Vertical res
            Write4(o, 0); // Actual number of colors in the color table, or 0 if all.
            Write4(o, 0); // Zero //Number of important color indices

            // The four bit masks tell the reader which byte of each little-endian 32-bit pixel is
            // red, green, blue and alpha, matching the BGRA byte order.
            Write4(o, 0x00FF0000); //RRRR RRRR GGGG GGGG BBBB BBBB AAAA AAAA - Red bits 
            Write4(o, 0x0000FF00); //
            Write4(o, 0x000000FF); //
            Write4(o, unchecked((int)0xFF000000)); //
            // LE => ASCII(' niW')
            Write4(o, 0x57696E20); //'Win ' - Default Device Color Space
            // Thirty-six zero bytes fill the three XYZ endpoints of the header's color space
            // fields.
            for(int i = 0; i < 36; ++i)
                Write1(o, 0x00); //CIEXYZTRIPLE endpoints 0.

            Write4(o, 0); // gamma for red
            Write4(o, 0); // gamma for green
            Write4(o, 0); // gamma for blue
            // Pixel rows are written as given with no row padding; 32-bit rows always fall on
            // 4-byte boundaries anyway.
            o.Write(pixels, 0, len);
        }

        internal static void ColorizePixels(byte[] pixels, int colorize)
        {
            // In BGRA8 order, index 0 is blue and gets the low byte, and index 2 is red and gets
            // bits 16 to 23, so the value reads as 0xRRGGBB; for example 0xFF8000 sets red 255,
            // green 128 and blue 0.
            byte b = (byte)(colorize >> 16);
            byte g = (byte)(colorize >> 8);
            byte r = (byte)(colorize);
            // Every pixel gets the same color while its alpha byte at index 3 is left unchanged,
            // so only the shape of the image remains.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte a = pixels[i + 3];
                pixels[i + 0] = r;
                pixels[i + 1] = g;
                pixels[i + 2] = b;
            }
        }

        static void Write1(Stream s, byte b)
        {
            s.WriteByte(b);
        }
        /// <summary>
        /// Multi-byte BMP fields are little-endian, low byte first; the PNG helpers below write
        /// big-endian.
        /// </summary>
        static void Write2(Stream s, short b)
        {
            s.WriteByte((byte)b);
            s.WriteByte((byte)(b >> 8));
        }
        static void Write4(Stream s, int b)
        {
            s.WriteByte((byte)b);
            s.WriteByte((byte)(b >> 8));
            s.WriteByte((byte)(b >> 16));
            s.WriteByte((byte)(b >> 24));
        }

        public void ClearCache()
        {
            // Dropped entries, cached misses included, are looked up and loaded again on the next
            // GetImage.
            if (_cache != null)
                _cache.Clear();
        }

        /// <summary>
        /// Reads and writes PNG chunks, each stored as a big-endian length, a 4-byte type, the data
        /// and a CRC over the type and data.
        /// </summary>
        internal static class PngChunkReader
        {
            class Crc
            {
                uint[] crc_table;

                // Make the table for a fast CRC.
                private void MakeTable()
                {
		            // Builds the table for the reflected CRC-32 polynomial that PNG uses, one
		            // entry for each byte value.
		            crc_table = new uint[256];
		            for (int n = 0; n < 256; n++)
                    {
			            uint c = (uint)n;
			            for (int k = 0; k < 8; k++)
                        {
    				        if ((c & 1)==0)
					            c >>= 1;
				            else
                            {
					            c = 0xedb88320 ^ (c >> 1);//unsigned
                            }
                        }
			            crc_table[n] = c;
		            }
                }

                /* Update a running CRC with the bytes buf[0..len-1]--the CRC
                  should be initialized to all 1's, and the transmitted value
                  is the 1's complement of the final running CRC (see the
                  crc() routine below)). */

                public uint Update(uint crc, byte[] buf, int offset, int len)
                {
                    uint c = crc;

                    // From here len is the end index, so bytes offset through offset+len-1 are
                    // processed.
                    len += offset;
                    if (crc_table == null) 
                        MakeTable();
                    for (int n = offset; n < len; n++) 
                    {
                        c = crc_table[(c ^ buf[n] & 0xFF) & 0xff] ^ (c >> 8);
                    }
                    return c;
                }

                public uint Calculate(byte[] buf, int offset, int len)
                {
                    // Starts from all ones and inverts the result, as PNG's CRC requires; Update
                    // alone can continue a CRC across several buffers.
                    return Update(0xffffffff, buf, offset, len) ^ 0xffffffff;
                }
            }

            internal const string ColorizationChunk = "aLFa";

            internal static bool HasColorizationChunk(Stream s)
            {
                uint w, h;
                return HasChunk(s, ColorizationChunk, out w, out h);
            }

            public static bool HasChunk(Stream reader, string findChunkName, out uint width, out uint height)
            {
                // Always rewinds first, so the reader must be seekable at least for setting
                // Position.
                reader.Position = 0;
                width = 0;
                height = 0;
                uint headerChunk = MakeID("IHDR");
                uint findChunk = MakeID(findChunkName);
                byte[] signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

                byte[] buffer = new byte[8];
                // Returns false with zero sizes when the 8-byte PNG signature does not match.
                if (reader.Read(buffer, 0, 8) != 8 || !signature.SequenceEqual(buffer))
                    return false; // incorrect signature

                uint lastChunk = MakeID("IEND");
                byte[] seekBuff = (!reader.CanSeek) ? new byte[32768] : null; // only for input streams

                while(true)
                {
                    // A read past the end of the stream gives 0 bytes, so a truncated file ends up
                    // with size 0 and a zero type and is caught by the end-of-stream checks.
                    uint size = ReadLong(reader);
                    uint chunk = ReadLong(reader);

                    if (chunk == headerChunk)
                    {
                        width = ReadLong(reader);
                        height = ReadLong(reader);
                        // Width and height have already used 8 of IHDR's data bytes, so only the
                        // rest is skipped below.
                        size -= 8; // length + ChunkType
                    }

                    // Returns as soon as the type is seen, before the chunk data, so width and
                    // height are set only if IHDR came first, which a valid PNG guarantees.
                    if (chunk == findChunk)
                        return true;

                    if (chunk == lastChunk)
                        break;

                    if (reader.CanSeek)
                    {
                        reader.Seek(size, SeekOrigin.Current);
                        // Skips the 4-byte CRC, which is not checked.
                        reader.Seek(4, SeekOrigin.Current); // skip CRC
                        if (reader.Position >= reader.Length)
                            break;
                    }
                    else if (!Seek(reader, size + 4, seekBuff))
                        break;
                }
                return false;
            }

            static uint ReadLong(Stream stream)
            {
                // Reads four bytes as a big-endian unsigned value.
                uint r = 0;
                for (int i = 0; i < 4; i++)
                {
                    int b = stream.ReadByte();
                    if (b == -1)
                        b = 0;

                    r <<= 8;
                    r |= (byte)b;
                }
                return r;
            }

            static uint MakeID(string input)
            {
                uint chunksysid = 0x00000000;
                // Packs up to four characters big-endian, the first character in the top byte, so
                // the value compares equal to a type read by ReadLong; shorter names fill only the
                // low bytes.
                int len = Math.Min(4, input.Length);
                for (int i = 0; i < len; i++)
                {
                    chunksysid <<= 8;
                    chunksysid |= (byte)input[i];
                }
                return chunksysid;
            }

            static bool Seek(Stream stream, long length, byte[] buffer)
            {
                // Reads in blocks of at most the buffer size and returns false when nothing could
                // be read.
                int blockLen = Math.Min((int)length, buffer.Length);
                int loaded = 0;
                while (length > 0)
                {
                    loaded += stream.Read(buffer, 0, blockLen);
                    length -= loaded;
                    if (loaded <= 0 || length <= 0)
                        break;
                }
                return loaded > 0;
            }

            static void WriteLong(Stream stream, uint r)
            {
                for (int i = 24, j = 0; j < 4; i -= 8, j++)
                {
                    stream.WriteByte((byte)(r >> i));
                }
            }

            static void WriteChunk(Stream writer, Crc crcCalc, uint chunkId, byte[] data)
            {
                // The chunk is first built in memory so the CRC can be taken over its type and
                // data, from offset 4 to the end, before it is appended and the whole chunk copied
                // to the writer.
                var ms = new MemoryStream();
                WriteLong(ms, (uint)data.Length);
                WriteLong(ms, chunkId);
                ms.Write(data, 0, data.Length);
                byte[] buff = ms.ToArray();
                uint chunkCRC = crcCalc.Calculate(buff, 4, buff.Length - 4);
                WriteLong(ms, chunkCRC);
                ms.Position = 0;
                ms.CopyTo(writer);
            }

            static void CopyData(Stream reader, Stream writer, byte[] buffer, int length)
            {
                while (length > 0)
                {
                    // Throws when the reader ends before the given length, so a truncated chunk
                    // stops the copy instead of writing a short chunk.
                    int blockLen = length;
                    if (blockLen > buffer.Length)
                        blockLen = buffer.Length;
                    int loaded = reader.Read(buffer, 0, blockLen);
                    if (loaded == 0)
                        throw new InvalidOperationException("Unexpected end of file2");
                    writer.Write(buffer, 0, loaded);
                    length -= loaded;
                }
            }

            /// <summary>
            /// Writes a copy of the PNG to output with one chunk of the given type and data placed
            /// right after IHDR; the reader must be seekable because skipped chunks are passed over
            /// with Seek.
            /// </summary>
            public static void AddChunk(Stream reader, Stream output, string chunkName, byte[] data)
            {
                uint chunkId = MakeID(chunkName);
                uint lastChunk = MakeID("IEND");
                uint headerChunk = MakeID("IHDR");

                // The 1 MiB buffer limits how much of a large chunk is held in memory at once.
                byte[] buffer = new byte[1024 * 1024];
                bool chunkWritten = false;
                bool skipChangedChunks = true;
                bool recomputeCrc = false;

                byte[] signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

                byte[] temp = new byte[8];
                if (reader.Read(temp, 0, temp.Length) != 8 || !signature.SequenceEqual(temp))
                    throw new InvalidOperationException("Invalid PNG Signature");

                Crc crcCalc = new Crc();

                // The loop runs until the read position reaches this length.
                var file_length = reader.Length;

                output.Write(signature, 0, signature.Length);


                while (reader.Position < file_length)
                {
                    uint chunk_size = ReadLong(reader);

                    //Mark chunk data position
                    long dataStartPos = reader.Position;

                    uint chunk_id = ReadLong(reader);

                    // Would write the new chunk before IEND when it was already written after
                    // IHDR; chunkWritten is false throughout this method, so this line does not
                    // run.
                    if (chunk_id == lastChunk && chunkWritten)
                        WriteChunk(output, crcCalc, chunkId, data);

                    //Do not copy old cRGs chunks
                    if (chunk_id == chunkId || (skipChangedChunks && ((chunk_id & 0x20000000) != 0)))
                    {
                        reader.Seek(chunk_size, SeekOrigin.Current);
                        reader.Seek(4, SeekOrigin.Current);
                    }
                    else
                    {
                        //cRGs chunk will be inserted after IHDR chunk
                        WriteLong(output, chunk_size);
                        WriteLong(output, chunk_id);
                        CopyData(reader, output, buffer, (int)chunk_size);
                        // Keeps the original CRC, which is still correct because the chunk's bytes
                        // are copied unchanged.
                        uint crc = ReadLong(reader);
                        if (recomputeCrc)
                        {
                            //Calculate new CRC
                            long curPos = reader.Position;
                            reader.Position = dataStartPos;
                            byte[] chunkData = new byte[curPos - dataStartPos];
                            reader.Read(chunkData, 0, chunkData.Length);
                            // Starting at the type field and dropping the trailing 4 CRC bytes
                            // leaves the type and data, the range the CRC covers.
                            uint newCrc = crcCalc.Calculate(chunkData, 0, chunkData.Length - 4);
                            crc = newCrc;
                        }
                        WriteLong(output, crc);
                    }

                    // Inserts the new chunk right after IHDR.
                    if (chunk_id == headerChunk && !chunkWritten)
                        WriteChunk(output, crcCalc, chunkId, data);
                }
            }

        }

        /// <summary>
        /// Rewrites the given stream in place: it decodes the image, recolors every pixel,
        /// truncates the stream and encodes a new PNG into it.
        /// </summary>
        internal static async Task ColorizeImage(IRandomAccessStream imageData, int colorize)
        {
            // PNG decoder
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(imageData);

            // Get pixels.
            PixelDataProvider pixelProvider = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Ignore,
                new BitmapTransform(),
                ExifOrientationMode.RespectExifOrientation, 
                ColorManagementMode.DoNotColorManage);

            byte[] pixels = pixelProvider.DetachPixelData();
            ColorizePixels(pixels, colorize);

            // Encode back
            imageData.Size = 0; // recreate output
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, imageData);
            // Oriented width and height match the pixel buffer because the decode respects EXIF
            // orientation.
            encoder.SetPixelData(
                decoder.BitmapPixelFormat,
                decoder.BitmapAlphaMode,
                decoder.OrientedPixelWidth,
                decoder.OrientedPixelHeight,
                96, 96,
                pixels);
            await encoder.FlushAsync();
            // Rewinds so the caller can read the new PNG from the start.
            imageData.Seek(0);
        }
    }
}
