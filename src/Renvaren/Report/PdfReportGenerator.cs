/*
 * Lays out a report body as PDF pages and writes the file to a stream. Generate resets per-run
 * state, opens a new page, and walks the body's content objects. Each grid has its row heights
 * resolved bottom-up and is then drawn row by row, with cells cut into slices at page ends.
 * AddNewPage redraws the current header grids and the footer on every page and shrinks
 * ActualPageRect to the space left between them. Texts that need the page count are recorded and
 * stamped once all pages exist. If a signature is pending, the saved bytes are hashed and a PKCS#7
 * structure is written into the reserved Contents area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using org.pdfclown.documents;
using org.pdfclown.documents.contents;
using org.pdfclown.documents.contents.colorSpaces;
using org.pdfclown.documents.contents.composition;
using org.pdfclown.documents.contents.fonts;
using org.pdfclown.documents.contents.xObjects;
using org.pdfclown.documents.interaction.annotations;
using org.pdfclown.documents.interaction.forms;
using org.pdfclown.documents.interaction.forms.styles;
using org.pdfclown.files;
using org.pdfclown.objects;
using org.pdfclown.tools;
using Color = org.pdfclown.documents.contents.colorSpaces.Color;
using File = org.pdfclown.files.File;
using Font = org.pdfclown.documents.contents.fonts.Font;

namespace Renvaren.Report
{
	/// <summary>
	/// Generates PDF documents from Reports.
	/// </summary>
	public class PdfReportGenerator : ReportGenerator
	{
		/// <summary>
		/// Generates a PDF document from a report and saves it.
		/// </summary>
		/// <param name="report">The report to use as data source.</param>
		/// <param name="path">The path where the PDF file is to be created.</param>
		[SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "Renvaren.Report.ReportGenerator.GenerateReport(Renvaren.Report.Report,System.IO.Stream)")]
		[SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.IO.File.Create(System.String)")]
		public static void GenerateReport(Report report, string path)
		{
			// The file stream is disposed when generation returns or throws, so the stream
			// overload must finish all its writing before returning.
			using (FileStream fs = System.IO.File.Create(path))
				GenerateReport(report, fs);
		}

		/// <summary>
		/// Generates a PDF document from a report and saves it to the provided stream.
		/// </summary>
		/// <param name="report">The report to use as data source.</param>
		/// <param name="stream">The stream where the PDF document is to be written.</param>
		public static void GenerateReport(Report report, Stream stream)
		{
			// Each call makes a fresh generator, so the page, composer and y-position state is
			// never shared between reports.
			var generator = new PdfReportGenerator();
			generator.Generate(report, stream);
		}

		/// <summary>
		/// Initializes a new instance of the PdfReportGenerator class.
		/// </summary>
		public PdfReportGenerator() : base(1)
		{
		}

		/// <summary>
		/// True while nothing has advanced _y past the top of the usable area. Headers move
		/// ActualPageRect.Top down to their end, so a page holding only headers still counts as
		/// empty. GenerateContentObject uses this to avoid a blank page when an object asks for a
		/// page break.
		/// </summary>
		bool IsPageEmpty { get { return _y == ActualPageRect.Top; } }

		/// <summary>
		/// ASN.1 universal tag numbers, used as the tags of raw elements in the signature
		/// structure.
		/// </summary>
		private const byte Asn1Integer = 2;
		private const byte Asn1OctetString = 4;

		/// <summary>
		/// Set only inside Generate and nulled at its end; CreateFont and ToXObject bind fonts and
		/// images to it, so they need a generation in progress.
		/// </summary>
		private Document _document;
		private Page _currentPage;
		private PrimitiveComposer _currentComposer;

		/// <summary>
		/// Current vertical drawing position on the page, increasing downwards. All layout methods
		/// read it and advance it.
		/// </summary>
		private float _y;
		/// <summary>
		/// Y where body content starts on the current page, after the headers. GenerateGrid
		/// compares _y with it so it does not break a page before anything has been drawn.
		/// </summary>
		private float _pageStartY;

		private SizeF _pageSize;
		/// <summary>
		/// Header grids redrawn at the top of each new page. The body header comes first;
		/// GenerateRepeater appends its own header for the time of its body.
		/// </summary>
		private List<Grid> _headers;
		private Grid _footer;
		/// <summary>
		/// Each entry is {TextBlock, page number, RectangleF bounds, Style}, in that order, because
		/// Generate casts the items back by index.
		/// </summary>
		private List<object[]> _pageCountTexts;
		private int _signatureCount;
		/// <summary>
		/// When non-null after saving, Generate signs the written stream and then clears this
		/// field.
		/// </summary>
		private PdfSignature _signature;
		/// <summary>
		/// Guards against recursion: drawing a header or footer grid can itself call AddNewPage,
		/// and this flag stops headers from being redrawn inside that call.
		/// </summary>
		private bool _addingHeaders;

		/// <summary>
		/// Creates a new page in pdf and adjusts y accordigny.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		private void AddNewPage()
		{
			// The previous page's composer is flushed first so its content stream is written
			// before a new composer replaces it.
			if (_currentComposer != null)
				_currentComposer.Flush();

			_currentPage = new Page(_document);
			_document.Pages.Add(_currentPage);

			// An empty body page size leaves the library's default page size.
			if (!_pageSize.IsEmpty)
				_currentPage.Size = _pageSize;

			// CurrentPage is one-based, because it is read after the new page has been added.
			if (DataProvider != null)
				DataProvider.CurrentPage = _document.Pages.Count;

			// setup new area
			ActualPageRect = new RectangleF(PageMargin.Left, PageMargin.Top, _currentPage.Size.Width - (PageMargin.Left + PageMargin.Right),
				_currentPage.Size.Height - (PageMargin.Top + PageMargin.Bottom));

			// recreate composer
			_currentComposer = new PrimitiveComposer(_currentPage);

			// set top of new page and get heights from sizing grid
			_y = ActualPageRect.Top;

			// Headers and footer are drawn while _addingHeaders is set, so a page break they cause
			// does not start another round of header drawing.
			if (!_addingHeaders && (_headers != null || _footer != null))
			{
				_addingHeaders = true;

				if (_headers != null)
				{
					// _pageStartY is set to the top before the headers are drawn, so a header grid
					// that fills a row does not count as body content.
					_pageStartY = _y;

					foreach (Grid headerGrid in _headers)
					{
						GenerateGrid(headerGrid, null);
					}

					// ActualPageRect is cut down to start below the headers. For example, a top of
					// 40 and height of 700 with headers ending at 100 give Y=100 and height 640.
					if (_y != ActualPageRect.Top)
					{
						RectangleF bounds = ActualPageRect;

						bounds.Y = _y;
						bounds.Height = bounds.Height - (bounds.Top - ActualPageRect.Top);

						ActualPageRect = bounds;
					}
				}

				if (_footer != null)
				{
					// The footer is measured first so it can be drawn flush with the bottom. With
					// Bottom=800 and a footer height of 50, it is drawn from 750 and the usable
					// height drops by 50.
					float gridHight = (float)GetGridHeight(_footer, null);
					float savedY = _y;
					_y = ActualPageRect.Bottom - gridHight;
					_pageStartY = _y;
					GenerateGrid(_footer, null);
					// _y is restored so body content continues below the headers and not below the
					// footer.
					_y = savedY;

					RectangleF bounds = ActualPageRect;
					bounds.Height -= gridHight;
					ActualPageRect = bounds;
				}

				_addingHeaders = false;
			}

			// Body content begins here, after any headers.
			_pageStartY = _y;
		}

		/// <summary>
		/// Indexed by the integer value of the style's alignment: 0 maps to Left or Top, 1 to Right
		/// or Bottom, 2 to Center or Middle. The alignment enum must keep that order.
		/// </summary>
		private static readonly XAlignmentEnum[] XAlignment = new[] { XAlignmentEnum.Left, XAlignmentEnum.Right, XAlignmentEnum.Center };
		private static readonly YAlignmentEnum[] YAlignment = new[] { YAlignmentEnum.Top, YAlignmentEnum.Bottom, YAlignmentEnum.Middle };

		private Font GetFont(string name, FontWeight weight)
		{
			// GetFontObject is resolved by the base class. The cast yields null if the stored
			// object is not a PDF font.
			return GetFontObject(name, weight) as Font;
		}

		/// <summary>
		/// Creates the default font obect from the given stream.
		/// </summary>
		/// <param name="stream">Stream to read the font data from.</param>
		/// <param name="fonts">Predefined font collection.</param>
		protected override object CreateFont(Stream stream, Dictionary<string, object> fonts)
		{
			// The font is embedded into the current _document, so this only works while Generate
			// has a document open.
			return Font.Get(this._document, new org.pdfclown.bytes.Stream(stream));
		}

		protected override Image GetImage(string name, string fetch, float? width = null, float? height = null)
		{
			// The base loader may leave the source stream open. It is disposed here, so later code
			// must use the image's other data, not its Stream.
			var image = base.GetImage(name, fetch, width, height);
			if (image != null && image.Stream != null)
			{
				image.Stream.Dispose();
				image.Stream = null;
			}
			return image;
		}

		protected override void ToXObject(Image img, org.pdfclown.documents.contents.entities.Image pdfImg)
		{
			// Converts the image into an XObject owned by the current document and caches it on
			// the image for ShowImage.
			img.XObject = pdfImg.ToXObject(_document);
		}

		/// <summary>
		/// Takes a 0xRRGGBB value; the top byte is ignored here. For example, 0x336699 gives r=51,
		/// g=102, b=153, that is 0.2, 0.4 and 0.6.
		/// </summary>
		private static DeviceRGBColor GetColor(int color)
		{
			int r = (color & 0xff0000) >> 16;
			int g = (color & 0x00ff00) >>  8;
			int b = (color & 0x0000ff);

			return new DeviceRGBColor(
				((double)r) / 255.0,
				((double)g) / 255.0,
				((double)b) / 255.0);
		}

		private static bool HasAlpha(int color)
		{
			// Any non-zero top byte counts as visible. For example, 0xFF000000 is drawn as black,
			// while 0x00FFFFFF is treated as no colour and skipped by its callers.
			return (((long)color) & 0xFF000000) != 0;
		}

		private static void DrawLine(float x1, float y1, float x2, float y2, float strokeWidth, Color color, PrimitiveComposer composer)
		{
			// The stroke settings live in a local graphics state, so they do not leak into later
			// drawing on the same composer.
			composer.BeginLocalState();
			composer.SetStrokeColor(color);
			composer.SetLineCap(LineCapEnum.Square);

			composer.SetLineWidth(strokeWidth);
			composer.StartPath(new PointF(x1, y1));
			composer.DrawLine(new PointF(x2, y2));
			composer.Stroke();

			composer.End();
		}

		/// <summary>
		/// Each side is stroked inset by half its width, so the line stays inside bounds, and
		/// bounds then shrinks past it. For example, X=10, Width=100 and a left border of 2 draw at
		/// x=11 and leave X=12, Width=98. The caller gets the inner rectangle through the ref
		/// parameter.
		/// </summary>
		private static void DrawBorder(Thickness border, ref RectangleF bounds, Color color, PrimitiveComposer composer)
		{
			float x1 = bounds.X;
			float y1 = bounds.Y;

			float x2 = bounds.Right;
			float y2 = bounds.Bottom;

			// Sides with zero or negative width are skipped and leave bounds unchanged on that
			// side.
			if (border.Left > 0)
			{
				float w = (float)border.Left;
				float delta = w / 2;
				DrawLine(x1 + delta, y1 + delta, x1 + delta, y2 - delta, w, color, composer);
				bounds.X += w;
				bounds.Width -= w;
			}
			if (border.Top > 0)
			{
				float w = (float)border.Top;
				float delta = w / 2;
				DrawLine(x1 + delta, y1 + delta, x2 - delta, y1 + delta, w, color, composer);
				bounds.Y += w;
				bounds.Height -= w;
			}
			if (border.Right > 0)
			{
				float w = (float)border.Right;
				float delta = w / 2;
				DrawLine(x2 -delta, y1 + delta, x2 - delta, y2 - delta, w, color, composer);
				bounds.Width -= w;
			}
			if (border.Bottom > 0)
			{
				float w = (float)border.Bottom;
				float delta = w / 2;
				DrawLine(x1 + delta, y2 - delta, x2 - delta, y2 - delta, w, color, composer);
				bounds.Height -= w;
			}
		}

		private static void FillRect(RectangleF rect, Color color, PrimitiveComposer composer)
		{
			composer.BeginLocalState();
			composer.SetFillColor(color);
			composer.DrawRectangle(rect);
			composer.Fill();
			composer.End();
		}

		protected override void Generate(Stream stream, Body body)
		{
			// All per-run state is reset here, so a generator instance can produce several reports
			// in a row.
			_signatureCount = 0;
			_pageCountTexts = new List<object[]>();
			_pageSize = body.PageSize;
			_y = 0;
			_footer = body.Footer;
			_headers = new List<Grid>();
			if (body.Header != null)
				_headers.Add(body.Header);

			// Create and Initialize the PDF File
			using (File file = new File())
			{
			    _document = file.Document;

				// The page count is unknown until layout ends. Texts containing the page count are
				// deferred by GenerateTextBlock, and the real count is set below.
				DataProvider.PageCount = 999;
				AddNewPage();

				// Lays out all visible content; AddNewPage adds pages as it is called.
				GenerateBody(body);

				// The last page's composer is never flushed by AddNewPage, so it is flushed here.
				if (_currentComposer != null)
					_currentComposer.Flush();

				// From here, page-count texts see the real total. CurrentPage is set per entry so
				// each stamp shows its own page's numbers.
				DataProvider.PageCount = _document.Pages.Count;
				foreach (object[] oa in _pageCountTexts)
				{
					PageStamper pageStamper = new PageStamper();
					TextBlock tb = (TextBlock)oa[0];
					int page = (int)oa[1];
					DataProvider.CurrentPage = page;
					string text = GetText(tb);
					if (!string.IsNullOrEmpty(text))
					{
						RectangleF rect = (RectangleF)oa[2];
						Style style = (Style)oa[3];

						// Pages is zero-based, while the recorded page number is one-based.
						pageStamper.Page = _document.Pages[page - 1];
						PrimitiveComposer composer = pageStamper.Foreground;
						// Stamped text uses normal vertical alignment within the bounds recorded
						// during layout.
						ShowText(text, rect, style, composer, false);
						pageStamper.Flush();
					}
				}

				// The signing step below needs the complete serialized file, because it patches
				// bytes in place in the same stream.
				file.Save(stream, SerializationModeEnum.Standard);

				if (_signature != null)
				{
					// The byte range covers everything before and after the Contents value. For
					// example, Contents at 1000..9000 in a 12000-byte file gives the ranges
					// (0,1000) and (9000,3000). The range object is rewritten before hashing so
					// the digest covers its final text.
					PdfSignatureByteRange byteRange = _signature.ByteRange;
					PdfSignatureContents contents = _signature.Contents;

					byteRange.HeaderLength = contents.StartPosition;
					byteRange.TrailerPosition = contents.EndPosition;
					byteRange.TrailerLength = stream.Length - contents.EndPosition;
					byteRange.Rewrite(stream);

					X509Certificate2 certificate = null;
					using (Stream certStream = _signature.GetType().Assembly.GetManifestResourceStream("PDFClownLib.Cert.Certificates.p12"))
					{
						long size = certStream.Length;
						byte[] certData = new byte[size];
						certStream.Read(certData, 0, (int)size);
					}

					// The current position is saved so it can be restored before Contents is
					// rewritten.
					long pos = stream.Position;
					stream.Position = 0;
					byte[] digest;

					// The reader starts at offset 0 in the first range and skips the Contents
					// value, so the hash covers every byte of the file except the signature slot.
					using (RangeInputStream ris = new RangeInputStream(stream, new[]{
						0, byteRange.HeaderLength,
						byteRange.TrailerPosition, byteRange.TrailerLength
					}))
					using (SHA256 sha256 = SHA256.Create())
						digest = sha256.ComputeHash(ris);

					string Oid_contentTypeData = "1.2.840.113549.1.9.3";
					string Oid_pkcs7Data = "1.2.840.113549.1.7.1";
					string Oid_signingTime = "1.2.840.113549.1.9.4";
					string Oid_pkcs7SignedData = "1.2.840.113549.1.7.2";

					// The authenticated attributes are a content-type attribute and an attribute
					// carrying the document digest, under the OIDs in the locals above. Their
					// encoded bytes, not the file itself, are what the RSA key signs.
					Asn1Set authenticatedAttributes = new Asn1Set();
					var a = new Asn1Sequence();
					a.Items.Add(new Asn1ObjectIdentifier(Oid_contentTypeData));
					Asn1Set temp = new Asn1Set();
					temp.Items.Add(new Asn1ObjectIdentifier(Oid_pkcs7Data));
					a.Items.Add(temp);
					authenticatedAttributes.Items.Add(a);
					a = new Asn1Sequence();
					a.Items.Add(new Asn1ObjectIdentifier(Oid_signingTime));
					temp = new Asn1Set();
					temp.Items.Add(new Asn1Element(Asn1OctetString, digest));
					a.Items.Add(temp);
					authenticatedAttributes.Items.Add(a);

					byte[] attributesDigest = authenticatedAttributes.GetBytes();

					// The SHA-256 OID is used both as the hash for SignData and as the digest
					// algorithm in the signed data.
					string Oid_sha256 = CryptoConfig.MapNameToOID("SHA256");
					byte[] signature;

					// The private key is moved into an RSACryptoServiceProvider through its XML
					// form, including the private parameters, so SignData can hash and sign the
					// attribute bytes.
					using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
						{
							string key = certificate.PrivateKey.ToXmlString(true);
							rsa.FromXmlString(key);
							signature = rsa.SignData(attributesDigest, Oid_sha256);
						}


					// DigestAlgorithmIdentifiers set: a single algorithm sequence with NULL
					// parameters.
					Asn1Set algs = new Asn1Set();
					a = new Asn1Sequence();
					a.Items.Add(new Asn1ObjectIdentifier(Oid_sha256));
					a.Items.Add(new Asn1Null());
					algs.Items.Add(a);

					Asn1Sequence certs = new Asn1Sequence();
					certs.Items.Add(new Asn1ObjectIdentifier(Oid_pkcs7Data));
					Asn1Set set = new Asn1Set();
					set.Items.Add(new Asn1Element(certificate.RawData));
					// SignerInfo begins with version 1, followed by the issuer and serial number
					// of the signing certificate.
					Asn1Sequence signerInfo = new Asn1Sequence();
					signerInfo.Items.Add(new Asn1Element(Asn1Integer, new byte[]{1}));

					a = new Asn1Sequence();
					a.Items.Add(new Asn1Element(certificate.IssuerName.RawData));
					byte [] serialNumber = certificate.GetSerialNumber();
					// X509Certificate2.GetSerialNumber returns the bytes least-significant first;
					// they are reversed to the big-endian order an ASN.1 INTEGER uses.
					Array.Reverse(serialNumber);
					a.Items.Add(new Asn1Element(Asn1Integer, serialNumber));
					signerInfo.Items.Add(a);

					a = new Asn1Sequence();
					a.Items.Add(new Asn1ObjectIdentifier(Oid_sha256));
					a.Items.Add(new Asn1Null());
					signerInfo.Items.Add(a);

					// The same two attributes as above are rebuilt and stored implicitly tagged
					// [0] as the signed attributes of the SignerInfo.
					set = new Asn1Set();
					a = new Asn1Sequence();
					a.Items.Add(new Asn1ObjectIdentifier(Oid_contentTypeData));
					temp = new Asn1Set();
					temp.Items.Add(new Asn1ObjectIdentifier(Oid_pkcs7Data));
					a.Items.Add(temp);
					set.Items.Add(a);
					a = new Asn1Sequence();
					a.Items.Add(new Asn1ObjectIdentifier(Oid_signingTime));
					temp = new Asn1Set();
					temp.Items.Add(new Asn1Element(Asn1OctetString, digest));
					a.Items.Add(temp);
					set.Items.Add(a);
					signerInfo.Items.Add(new Asn1Tagged(false, 0, set));

					// The signature algorithm is taken from the certificate's own signature
					// algorithm OID.
					a = new Asn1Sequence();
					a.Items.Add(new Asn1ObjectIdentifier(certificate.SignatureAlgorithm.Value));
					a.Items.Add(new Asn1Null());
					signerInfo.Items.Add(a);

					signerInfo.Items.Add(new Asn1Element(Asn1OctetString, signature));

					// SignedData body: version, digest algorithms, content info, certificates
					// implicitly tagged [0], then the set of signer infos.
					Asn1Sequence dataContent = new Asn1Sequence();
					dataContent.Items.Add(new Asn1Element(Asn1Integer, new byte[]{1}));
					dataContent.Items.Add(algs);
					dataContent.Items.Add(certs);
					dataContent.Items.Add(new Asn1Tagged(false, 0, new Asn1Set {Items={new Asn1Element(certificate.RawData)}}));
					set = new Asn1Set();
					set.Items.Add(signerInfo);
					dataContent.Items.Add(set);

					// Create the ContentInfo SEQUENCE to hold your type of data (having an explicit ID)
					Asn1Element dataContentInfo = new Asn1Sequence
					{
						Items =
						{
							new Asn1ObjectIdentifier(Oid_pkcs7SignedData),
							new Asn1Tagged(true, 0, dataContent)
						}
					};

					// FINALLY, contruct the data content octet array
					byte[] dataContentArray = dataContentInfo.GetBytes();
					// The position saved before hashing is restored, because the range reader
					// moved the stream.
					stream.Position = pos;

					// The buffer has the exact reserved size of Contents, and the rest stays
					// zero-filled. If the encoding is longer than the slot, Array.Copy throws an
					// ArgumentException.
					byte[] data = new byte[contents.Size];
					Array.Copy(dataContentArray, 0, data, 0, dataContentArray.Length);

					contents.SetData(data);
					contents.Rewrite(stream);

					// Cleared so a later Generate on the same instance does not sign again.
					_signature = null;
				}

				// References to the disposed document are dropped so nothing outlives the using
				// block.
				_footer = null;
				_headers = null;
				_document = null;
				_currentPage = null;
				_currentComposer = null;
				_pageCountTexts = null;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		protected override void GenerateBody(Body body)
		{
			// Each visible item is laid out in order with the body's style as its parent style.
			// Page breaks happen inside the called methods.
			foreach (IContentObject c in GetVisibleContent(body))
				GenerateContentObject(c, FindStyle(body.StyleName));
		}

		/// <summary>
		/// Generates a PDF segment for a content object, starting a new page first
		/// if the object requests a page break.</summary>
		/// <param name="obj">Object with attached style</param>
		/// <param name="parentStyle">Style of the object's parent</param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		protected override void GenerateContentObject(IContentObject obj, Style parentStyle)
		{
			// An explicit page break is ignored on a page with no body content yet, so two breaks
			// in a row never leave an empty page.
			if (obj.PageBreak && !IsPageEmpty)
				AddNewPage();
			base.GenerateContentObject(obj, parentStyle);
		}

		/// <summary>
		/// Per-cell drawing state kept across the page slices of one grid row. Size.Height tracks
		/// the height still to draw, Position caches where a multi-row cell started, and
		/// FirstCharacterNotShown is -1 until a text block has been cut.
		/// </summary>
		sealed class ObjectBlockContext
		{
			public SizeF Size;
			public PointF? Position;
			public bool Drawn;
			public float LastDrawnHeight;
			public int FirstCharacterNotShown = -1;
		}

		/// <summary>
		/// Read-only stream exposing only the given ranges (start, length pairs) of the source stream.
		/// </summary>
		sealed class RangeInputStream : Stream
		{
			private Stream _source;
			private long[] _ranges;
			private long _length;
			private int _currentRange;

			public RangeInputStream(Stream source, long[] ranges)
			{
				_source = source;
				_ranges = ranges;

				// If the source is between two ranges, it is moved forward to the next range's
				// start. If it is past all ranges, reading starts at the end and returns nothing.
				long position = _source.Position;
				long previousEnd = 0;
				for (int i = 0; i < _ranges.Length / 2; i++)
				{
					long start = _ranges[i * 2];
					long length = _ranges[i * 2 + 1];
					_length += length;

					if (previousEnd < position && position < start)
					{
						position = start;
						_source.Position = position;
					}

					if (position >= start && position < start + length)
						_currentRange = i;

					previousEnd = start + length;
				}

				if (position > previousEnd)
				{
					_source.Position = previousEnd;
					_currentRange = _ranges.Length / 2;
				}
			}

			protected override void Dispose(bool disposing)
			{
				// Only the reference is dropped, so the source stream stays open for the caller.
				_source = null;
				base.Dispose(disposing);
			}

			public override bool CanRead { get { return true; } }

			public override bool CanSeek { get { return _source != null && _source.CanSeek; } }

			public override bool CanWrite { get { return false; } }

			public override long Length { get { return _length; } }

			/// <summary>
			/// Position and Seek throw, so consumers can only read forward, as a hash computation
			/// does.
			/// </summary>
			public override long Position
			{
				get { throw new NotSupportedException(); }
				set { throw new NotSupportedException(); }
			}

			public override void Flush()
			{
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				// Returns 0 at end once the last range is used up or the stream is disposed.
				int rangeCount = _ranges.Length / 2;
				if (_source == null || _currentRange >= rangeCount)
					return 0;

				long position = _source.Position;
				long rangeEnd = _ranges[_currentRange * 2] + _ranges[_currentRange * 2 + 1];
				// A single source read never crosses the end of the current range; when it reaches
				// that end, the next range's start is sought before reading on.
				int toRead = (int)Math.Min(count, rangeEnd - position);
				int total = 0;

				while (count > 0)
				{
					int read = _source.Read(buffer, offset, toRead);
					total += read;
					// A short source read ends the call, and the caller simply reads again. The
					// next call works out the remaining length from the source position.
					if (read < toRead)
						break;

					count -= read;
					if (count > 0)
					{
						offset += read;
						position += read;
						if (position >= rangeEnd)
						{
							_currentRange++;
							if (_currentRange >= rangeCount)
								break;

							position = _ranges[_currentRange * 2];
							rangeEnd = position + _ranges[_currentRange * 2 + 1];
							_source.Position = position;
							toRead = (int)Math.Min(count, rangeEnd - position);
						}
					}
				}

				return total;
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException("Read only stream");
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException("Read only stream");
			}
		}

		/// <summary>
		/// Generates a PDF pieces for the grid object.
		/// </summary>
		/// <param name="grid">Grid object.</param>
		/// <param name="parentStyle">Style found by grid's StyleName. If the search
		/// is unsuccessful, grid's style is used instead.</param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		protected override void GenerateGrid(Grid grid, Style parentStyle)
		{
			// The grid's own style is the parent style for its cells, while GridStyleName styles
			// the grid frame: margin, border, padding and background.
			Style style = FindStyle(grid.StyleName) ?? parentStyle;

			//Calculate row heights and col widths
			Style gridStyle = FindStyle(grid.GridStyleName) ?? new Style();
			// Columns share the page width left after the frame's horizontal margin, border and
			// padding.
			double totalWidth = ActualPageRect.Width - (gridStyle.BorderThickness.Left + gridStyle.BorderThickness.Right + gridStyle.Padding.Left + gridStyle.Padding.Right + gridStyle.Margin.Left + gridStyle.Margin.Right);

			double[] colWidths = ResolveColWidths(grid, totalWidth, UnitsMultiplier);
			// Column 0 holds each row's height; column 1 holds the height including the rows
			// spanned from it. Null means there are no rows or column widths, and nothing is
			// drawn.
			double[,] rowHeights = ResolveRowHeights(grid, colWidths, style);
			if (rowHeights == null)
				return;

			// only draw what fits on page + mark where to continue
			int rowCount = grid.Rows.Count;
			int lastRow = rowCount - 1;

			List<ObjectBlock> visibleCells = GetVisibleCells(grid);
			// Cells are sorted by row and then column, so the loop below can collect one row's
			// cells in a single forward pass.
			visibleCells.Sort((a, b) => { int diff = a.Row - b.Row; if (diff == 0) diff = a.Column - b.Column; return diff; });

			// Draws the grid background and border for the rows that fit, and moves _y past the
			// top margin, border and padding.
			BeginGridDraw(0, rowCount, rowHeights, gridStyle);

			int cellIndex = 0;
			List<ObjectBlock> deferredCells = new List<ObjectBlock>();
			for (int row = 0; row < rowCount; row++)
			{
				bool canRowBreak = true;
				// Pixel rows have a fixed height and are never cut across pages.
				bool rowStatic = grid.Rows[row].GridUnitType == GridUnitType.Pixel;
				float remainingHeight = (float)rowHeights[row, 0];
				bool first = true;
				// The index goes one past the end on purpose: ElementAtOrDefault then gives null,
				// which flushes the last row's collected cells.
				while (cellIndex <= visibleCells.Count)
				{
					ObjectBlock cell = visibleCells.ElementAtOrDefault(cellIndex);
					// A null cell or a new row number means the current row's cells are all
					// collected, so they are drawn now.
					if (cell == null || cell.Row != row)
					{
						// An empty row only advances by its height and starts a new page when it
						// reaches the bottom. The footer never breaks, because it is laid out
						// inside AddNewPage.
						if (deferredCells.Count == 0)
						{
							_y += remainingHeight;
							if (_y < ActualPageRect.Bottom || grid == _footer)
								break;
							AddNewPage();
							BeginGridDraw(row, rowCount, rowHeights, gridStyle);
							break;
						}

						float availableHeight = ActualPageRect.Bottom - _y;
						bool canDrawText = true;
						// Even a breakable row is treated as unbreakable if any cell cannot fit a
						// single line, measured with "A" in its style, in the space left.
						if (canRowBreak && !rowStatic)
						{
							// The cells may break, but we don't know
							// if they would be able to draw anything
							foreach (ObjectBlock cellToDraw in deferredCells)
							{
								if(GetTextHeight("A", ActualPageRect.Width, FindStyle(cellToDraw.StyleName) ?? style) > availableHeight)
								{
									canDrawText = false;
									break;
								}
							}
						}

						if(!canRowBreak || rowStatic || !canDrawText)
						{
							// Start new page?
							// one of the cells can't be broken - don't start a page if the void would be formed
							// the current row is static - don't start a page if the void would be ormed
							if (_y > _pageStartY && _y + remainingHeight > ActualPageRect.Bottom)
							{
								AddNewPage();
								BeginGridDraw(row, rowCount, rowHeights, gridStyle);
							}
						}

						deferredCells.Sort((a, b) => { return a.Column - b.Column; });
						// Each pass draws one slice of the row on the current page. Passes repeat
						// on new pages until every cell has drawn its full height.
						while (deferredCells.Count > 0)
						{
							// For each line
							double x = (double)ActualPageRect.Left + gridStyle.Margin.Left + gridStyle.BorderThickness.Left + gridStyle.Padding.Left;
							int col = 0;
							availableHeight = ActualPageRect.Bottom - _y;
							float boxY = 0;
							float ignoreHeight = 0;
							bool rowNotDrawn = first;

							foreach (ObjectBlock cellToDraw in deferredCells)
							{
								while (col < cellToDraw.Column && col < colWidths.Length)
									x += colWidths[col++];
								var ctx = (ObjectBlockContext)cellToDraw.Context;
								SizeF size = ctx.Size;

								// The slice height is the rest of the row, capped by the space
								// left on the page; boxY ends up as the tallest slice in this
								// pass.
								float h = Math.Min(remainingHeight, availableHeight);
								if (h > boxY)
									boxY = h;

								bool hasToFlow;
								// A multi-row cell is drawn ("flows") only on its last spanned
								// row, on the grid's last row, or when the next row would not fit
								// on this page. Otherwise its position and height are collected
								// until then.
								if (cellToDraw.RowSpan > 1)
								{
									if (cellToDraw.Row + cellToDraw.RowSpan - 1 == row || row == lastRow)
									{
										hasToFlow = true;
									}
									else
									{
										if (row < lastRow)
										{
											if(grid.Rows[row + 1].GridUnitType == GridUnitType.Pixel && _y + h + rowHeights[row + 1, 0] > ActualPageRect.Bottom)
											{
												hasToFlow = true;
											}
											else
											{
												hasToFlow = _y + h + GetTextHeight("A", ActualPageRect.Width, FindStyle(cellToDraw.StyleName) ?? style) > ActualPageRect.Bottom;
											}
										}
										else
										{
											hasToFlow = false;
										}
									}

								}
								else
								{
									hasToFlow = false;
								}

								ctx.LastDrawnHeight = h;
								// Cell occupies more than one row
								// Cell can't break
								// Cell has reached the end of the page - no reason to continue to draw on multiple pages
								if (!hasToFlow && cellToDraw.RowSpan > 1)
								{
									if(_y + h < ActualPageRect.Bottom)
									{
										// Cache intra-page sizes and position for multi-page cells and cells that can't flow
										if(!ctx.Position.HasValue)
										{
											ctx.Position = new PointF((float)x, _y);
										}
										else
										{
											ctx.Size.Height += h;
										}

										continue;
									}
								}

								// Position is not null only if cell was drawn on earlier page and we are now drawing the bottom part of the cell
								float accumulatedHeight = 0;
								// For a cell that started in an earlier row, the rectangle is
								// pushed up by the height already collected, so one box covers all
								// its rows.
								if (cellToDraw.RowSpan > 1 && ctx.Position.HasValue && cellToDraw.Row != row)
								{
									accumulatedHeight = _y - ctx.Position.Value.Y;
								}

								// drawTop is false only for a flowing cell that continues at the
								// top of a new page after part of it was already drawn. Such a
								// continuation always hides its top border.
								bool drawTop = !hasToFlow || (_y - accumulatedHeight != ActualPageRect.Top || (!ctx.Drawn && ctx.FirstCharacterNotShown < 0));

								// Single-row cells hide their top border on every pass after the
								// first, so slices do not show a line between them.
								bool hideTopBorder = drawTop ? (cellToDraw.RowSpan <= 1 && !first) : true;
								
								// Passed as the hide-bottom-border flag, so a cell cut by the page
								// end has no bottom border on this page.
								bool isClipped = remainingHeight > availableHeight;

								GenerateObjectBlock(cellToDraw, new RectangleF((float)x, _y - accumulatedHeight, size.Width, h + accumulatedHeight), style, hideTopBorder, isClipped);

								if(cellToDraw.RowSpan > 1)
								{
									ctx.Position = null;
								}

								// The height still to draw for the cell is the row's remaining
								// height minus what was drawn. A text block may lower
								// LastDrawnHeight to the height it really drew.
								ctx.Size.Height = remainingHeight - ctx.LastDrawnHeight;

								// If a cell drew less than its slice, the unused part goes into
								// ignoreHeight, so remainingHeight is only reduced by the height
								// that was really drawn.
								if(!ctx.Drawn && ctx.LastDrawnHeight > 0)
								{
									float accHeight = h + accumulatedHeight - ctx.LastDrawnHeight;
									if (accHeight > ignoreHeight)
										ignoreHeight = accHeight;
								}

								if (cellToDraw.RowSpan <= 1 && cellToDraw.Row == row)
								{
									rowNotDrawn = false;
									// A single-row cell is done once its row is fixed-height or it
									// has no height left to draw.
									if (rowStatic || ctx.Size.Height <= 0)
										ctx.Drawn = true;
								}
							}

							first = false;
							remainingHeight -= boxY - ignoreHeight;

							// Everything that fit in this particular row was drawn
							// Move to the next row
							_y += rowNotDrawn ? (float)rowHeights[row, 0] : boxY;

							if (_y >= ActualPageRect.Bottom && grid != _footer)
							{
								// A new page is started only if there are more rows or more of
								// this row to draw, so the grid's last row ending exactly at the
								// bottom adds no empty page.
								if (row < lastRow || remainingHeight > 0)
								{
									AddNewPage();
									BeginGridDraw(row, rowCount, rowHeights, gridStyle);
								}
							}


							// If cell took up more than one row it might have been drawn as far as the current row
							// Continue drawing it if needed (it has to adjust its row heights)
							// remainingHeight == 0 means that it should be drawn in any resaonable case
							if (deferredCells.All(a =>{ var ctx = a.Context as ObjectBlockContext; return (ctx == null || ctx.Drawn) && (a.RowSpan <= 1 || row >= a.Row + a.RowSpan - 1);}))
							{
								deferredCells.Clear();
								break;
							}

							// With no height left, only multi-row cells that go past this row are
							// carried into the next row.
							var nextCells = remainingHeight > 0 ? deferredCells : deferredCells.Where(a =>
							{
								return a.RowSpan > 1 && (a.Row + a.RowSpan - 1 > row);
							}).ToList();

							// Breakable rows keep drawing passes while single-row cells remain or
							// height is left; otherwise the carried cells move on to the next row.
							if(!rowStatic && (!nextCells.All(a => a.RowSpan > 1 ) || remainingHeight != 0))
								continue;

							deferredCells = nextCells;
							// On the last row nothing comes after, so leftover height is drawn
							// here with more passes.
							if(row >= lastRow && remainingHeight != 0)
								continue;
							break;
						}

						break;
					}

					int colIndex = cell.Column;
					float cellWidth = (float)colWidths[colIndex];
					// The width of a multi-column cell adds the spanned columns, clamped at the
					// grid's last column.
					for (int i = 1; i < cell.ColSpan && colIndex + i < colWidths.Length; i++)
						cellWidth += (float)colWidths[colIndex + i];

					int rowIndex = cell.Row;
					float cellHeight = (float)rowHeights[rowIndex, 0];

					var context = new ObjectBlockContext();
					context.Size = new SizeF(cellWidth, cellHeight);
					// Each cell gets a fresh context per GenerateGrid call, so state from an
					// earlier layout of the same grid is discarded.
					cell.Context = context;

					// One unbreakable cell makes the whole row unbreakable.
					if (!cell.CanBreak)
						canRowBreak = false;

					deferredCells.Add(cell);
					
					cellIndex++;
				}
			}
		}

		/// <summary>
		/// Calculates the height of the given grid.
		/// </summary>
		/// <param name="grid">Grid object.</param>
		/// <param name="parentStyle">Style found by grid's StyleName. If the search
		/// is unsuccessful, grid's style is used instead.</param>
		/// <returns>Height of the grid corresponding to the given parameters.</returns>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		private double GetGridHeight(Grid grid, Style parentStyle)
		{
			// Uses the same width and row-height rules as GenerateGrid, so the footer height found
			// here matches the space it takes when drawn. Frame margin, border and padding are not
			// added.
			double height = 0;
			Style style = FindStyle(grid.StyleName) ?? parentStyle;

			//Calculate row heights and col widths
			Style gridStyle = FindStyle(grid.GridStyleName) ?? new Style();
			double totalWidth = ActualPageRect.Width - (gridStyle.BorderThickness.Left + gridStyle.BorderThickness.Right + gridStyle.Padding.Left + gridStyle.Padding.Right + gridStyle.Margin.Left + gridStyle.Margin.Right);

			double[] colWidths = ResolveColWidths(grid, totalWidth, UnitsMultiplier);
			double[,] rowHeights = ResolveRowHeights(grid, colWidths, style);
			if (rowHeights != null)
			{
				for (int i = 0; i < grid.Rows.Count; i++)
					height += rowHeights[i, 0];
			}

			return height;
		}

		/// <summary>
		/// Draws the background and border of the grid for the rows that fit on the current page.
		/// </summary>
		/// <param name="startRow">First row drawn on the current page.</param>
		/// <param name="rowCount">Number of rows.</param>
		/// <param name="rowHeights">Sizes of grid's rows.</param>
		/// <param name="style">Grid's style.</param>
		private void DrawGridStyle(int startRow, int rowCount, double[,] rowHeights, Style style)
		{
			// On the grid's first page, the box starts below the top margin and already includes
			// the top border and padding. On later pages it starts right at _y.
			RectangleF box = new RectangleF(ActualPageRect.Left + (float)style.Margin.Left, _y + (startRow == 0 ? (float)style.Margin.Top: 0),
				ActualPageRect.Width - (float)(style.Margin.Left + style.Margin.Right), startRow == 0 ? (float)style.BorderThickness.Top + (float)style.Padding.Top: 0);
			int b = startRow;
			for (; b < rowCount; b++)
			{
				// A row is added only if the row and its spanned rows (column 1) still fit above
				// the bottom, so b ends at the first row that goes to the next page.
				if (box.Bottom + rowHeights[b, 1] > ActualPageRect.Bottom)
					break;
				box.Height += (float)rowHeights[b, 0];
			}

			// The bottom border and padding are added only when every remaining row fits on this
			// page.
			if (b == rowCount)
				box.Height += (float)style.BorderThickness.Bottom + (float)style.Padding.Bottom;

			Thickness border = style.BorderThickness;
			// On continuation pages the frame is open at the top; if rows remain, it is open at
			// the bottom.
			if (startRow > 0)
				border.Top = 0;
			if (b < rowCount)
				border.Bottom = 0;

			//Draw background
			if (HasAlpha(style.Background))
				FillRect(box, GetColor(style.Background), _currentComposer);

			// Draw borders
			if (HasAlpha(style.BorderColor))
				DrawBorder(border, ref box, GetColor(style.BorderColor), _currentComposer);
		}

		/// <summary>
		/// Begins drawing a grid by drawing its background and border and moving
		/// past its top margin, border and padding.
		/// </summary>
		/// <param name="startRow">First row drawn on the current page.</param>
		/// <param name="rowCount">Number of rows.</param>
		/// <param name="rowHeights">Sizes of rows.</param>
		/// <param name="gridStyle">Default grid style.</param>
		private void BeginGridDraw(int startRow, int rowCount, double[,] rowHeights, Style gridStyle)
		{
			// _y always moves past the frame's top insets, even when nothing is painted, and again
			// on each new page a grid continues on.
			if (HasAlpha(gridStyle.BorderColor) || HasAlpha(gridStyle.Background))
				DrawGridStyle(startRow, rowCount, rowHeights, gridStyle);

			_y += (float)(gridStyle.Margin.Top + gridStyle.BorderThickness.Top + gridStyle.Padding.Top);
		}

		/// <summary>
		/// Resolves row heights, going from the last row to the first.
		/// Cells that occupy more than one row spread their missing height
		/// over the rows that don't have a fixed pixel height.
		/// </summary>
		/// <param name="grid">Grid</param>
		/// <param name="colWidths">Column widths</param>
		/// <param name="parentStyle">Style from parent containing cells</param>
		/// <returns>Row heights in column 0 and heights including spanned rows in column 1,
		/// or null if there are no rows or column widths.</returns>
		protected override double[,] ResolveRowHeights(Grid grid, double[] colWidths, Style parentStyle)
		{
			int rows = grid.Rows.Count;

			if (rows == 0 || colWidths == null)
				return null;

			double[,] rowHeights = new double[rows, 2];

			// resolve all cells, find which rows are auto and which are constrained by number
			// constrain auto rows with small values

			var visibleCells = GetVisibleCells(grid);
			if (visibleCells.Count > 0)
			{
				visibleCells.Sort((a, b) => {int diff = b.Row - a.Row; if (diff == 0) diff = a.Column - b.Column; return diff;});

				int cellIndex = 0;
				var rowHeightsToDraw = new List<KeyValuePair<ObjectBlock, double>>();
				for (int row = rows - 1; row >= 0; row--)
				{
					var rowHeight = grid.Rows[row];
					// Pixel rows take their fixed value. Auto rows start at zero and grow to their
					// tallest single-row cell.
					if (rowHeight.GridUnitType == GridUnitType.Pixel)
						rowHeights[row, 0] = rowHeight.Value;

					for (; cellIndex <= visibleCells.Count; cellIndex++)
					{
						var cell = visibleCells.ElementAtOrDefault(cellIndex);
						// When the row's cells are all read, each collected multi-row cell spreads
						// its height over the rows it spans.
						if (cell == null || cell.Row != row)
						{
							foreach (var kvp in rowHeightsToDraw)
							{
								var height = kvp.Value;
								var currentCell = kvp.Key;

								// The span is clamped to the rows left below, so a span past the
								// grid's end only uses the existing rows.
								var rowSpan = Math.Min(currentCell.RowSpan, rows - row);
								//Make sure that the space is tracked
								if (rowSpan > 1)
								{
									// Column 1 temporarily stores the largest span that starts in
									// this row; the final loop converts it to a height.
									if (rowHeights[row, 1] < rowSpan)
										rowHeights[row, 1] = rowSpan;

									double space = rowHeights[row, 0];
									for (int i = row + 1; i < rowHeights.Length && i < row + rowSpan; i++)
									{
										space += rowHeights[i, 0];
									}

									// Extra height is added only if the spanned rows together are
									// lower than the cell.
									if (kvp.Value > space)
									{
										// This loop will not loop endlessly because
										// everytime it enters the loop it makes sure than at least 
										// one of the row heights will increase. ( < rowHeight <= step)
										int toFill = 0;
										space = 0;
										for (var i = 0; i < rowSpan; i++)
										{
											if (grid.Rows[row + i].GridUnitType == GridUnitType.Pixel)
											{
												space += rowHeights[row + i, 0];
											}
											else
											{
												toFill++;
											}
										}
										
										// toFill == 0 means all rows are fixed pixel size
										if (toFill > 0)
										{
											// Rows already taller than the even share are taken as
											// they are, and the share is worked out again for the
											// rest until it is stable. For example, 90 over auto
											// rows of 50, 10 and 10 gives a share of 30, then 20,
											// so the rows become 50, 20 and 20.
											double step = (height - space) / toFill;
											double previousStep = double.MaxValue;
											// This loop tries to guess row heights so it takes as few additional rows as possible
											// for the current cell to fit
											bool stop = false;
											while (!stop)
											{
												stop = true;
												for (var i = 0; i < rowSpan; i++)
												{
													double valueToCheck = rowHeights[row + i, 0];
													if (grid.Rows[row + i].GridUnitType != GridUnitType.Pixel &&
														valueToCheck > step && previousStep > valueToCheck)
													{
														space += valueToCheck;
														toFill--;
														stop = false;
													}
												}

												if (toFill == 0)
													break;

												previousStep = step;
												step = (height - space) / toFill;
											}

											//At least one new row has to increase - try with small rows
											if (toFill > 0)
											{
												// Rows still below the final share are raised to it;
												// pixel rows are never changed.
												for (var i = 0; i < rowSpan && toFill > 0; i++)
												{
													if (grid.Rows[row + i].GridUnitType == GridUnitType.Pixel)
														continue;

													if (rowHeights[row + i, 0] < step)
													{
														rowHeights[row + i, 0] = step;
														toFill--;
													}
												}
											}

										}
									}
								
								}
							}
							rowHeightsToDraw.Clear();
							break;
						}

						double rh = rowHeight.Value;

						// Fixed rows are measured only for multi-row cells. Auto rows grow to fit
						// their single-row cells measured at the spanned column width.
						if (rowHeight.GridUnitType != GridUnitType.Pixel || cell.RowSpan > 1)
						{
							int index = cell.Column;
							double width = colWidths[index];
							for (int i = index + 1; i < colWidths.Length && i < index + cell.ColSpan; i++)
								width += colWidths[i];

							rh = GetObjectHeight(cell, width, parentStyle);
							int rowSpan = Math.Min(cell.RowSpan, rows - row);
							if (rowHeight.GridUnitType != GridUnitType.Pixel && rowSpan <= 1 && rh > rowHeights[row, 0])
								rowHeights[row, 0] = rh;

						}

						// Every cell is queued with its measured height, or the fixed height for
						// single-row pixel cells, for the spreading step above.
						rowHeightsToDraw.Add(new KeyValuePair<ObjectBlock, double>(cell, rh));
					}

				}
			}

			for (int i = 0; i < rows; i++)
			{
				// Column 1 becomes the row's height plus the heights of the rows its largest span
				// covers. DrawGridStyle uses it to keep spanned rows together.
				int cellSpan = (int) rowHeights[i, 1];
				rowHeights[i, 1] = rowHeights[i, 0];
				while (--cellSpan > 0)
				{
					if (i + cellSpan < rows)
						rowHeights[i, 1] += rowHeights[i + cellSpan, 0];
				}
			}

			return rowHeights;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		protected override void GenerateRepeater(Repeater repeater, Style parentStyle)
		{
			Style repeaterStyle = FindStyle(repeater.StyleName) ?? parentStyle;

			Grid header = repeater.Header;
			if (header != null)
			{
				// header, read and add to list for access
				GenerateGrid(header, repeaterStyle);
				_headers.Add(header);
			}

			this.GenerateRepeaterBody(repeater, repeaterStyle);

			if (header != null)
			{
				// header, remove from list
				_headers.Remove(header);
			}
		}

		protected override void GenerateObjectBlock(ObjectBlock obj, params object[] parameters)
		{
			// parameters: [0] bounds, [1] parent style, optional [2] hide top border, optional [3]
			// hide bottom border. Without any style the block draws nothing.
			Style style = FindStyle(obj.StyleName) ?? (Style)parameters[1];
			if(style != null)
			{
				var box = (RectangleF)parameters[0];

				// Margin, border and padding are removed from the box in turn, so the background
				// covers the border area and the content gets the inner rectangle.
				box.X += (float) style.Margin.Left;
				box.Width -= (float) (style.Margin.Left + style.Margin.Right);
				box.Y += (float) style.Margin.Top;
				box.Height -= (float) (style.Margin.Top + style.Margin.Bottom);

				//Draw background
				if (HasAlpha(style.Background))
					FillRect(box, GetColor(style.Background), _currentComposer);

				// Draw borders
				if (HasAlpha(style.BorderColor))
				{
					Thickness border = style.BorderThickness;
					if (parameters.Length >= 3 && (bool) parameters[2])
						border.Top = 0;
					if (parameters.Length >= 4 && (bool) parameters[3])
						border.Bottom = 0;
					DrawBorder(border, ref box, GetColor(style.BorderColor), _currentComposer);
				}

				box.X += (float)style.Padding.Left;
				box.Width -= (float)(style.Padding.Left + style.Padding.Right);
				box.Y += (float)style.Padding.Top;
				box.Height -= (float)(style.Padding.Top + style.Padding.Bottom);
				// The base class dispatches to the text, image or signature generator with the
				// inner box and the resolved style.
				base.GenerateObjectBlock(obj, box, style);
			}
		}

		protected override void GenerateTextBlock(TextBlock tBlock, params object[] parameters)
		{
			// The context is shared with the grid cell when the text block is itself the cell,
			// which lets a cut text carry its progress across pages.
			var context = tBlock.Context as ObjectBlockContext;
			Style style = (Style)parameters[1];

			if (style != null && HasAlpha(style.Foreground) && style.FontSize > 0 && !string.IsNullOrEmpty(tBlock.Content) && (context == null || !context.Drawn))
			{
				RectangleF bounds = (RectangleF)parameters[0];

				string pageCountText = "{" + "PageCount" + "}";
				// Texts using the page count are not drawn now: their page, bounds and style are
				// stored, and Generate stamps them after the real count is known.
				if (tBlock.Content.Contains(pageCountText))
				{
					_pageCountTexts.Add(new object[] { tBlock, DataProvider.CurrentPage, bounds, style });
					if (context != null)
						context.Drawn = true;
					return;
				}

				string text = GetText(tBlock);
				if (!string.IsNullOrEmpty(text) && !String.IsNullOrWhiteSpace(text)) // if text is null or empty we're done
				{
					if (context == null)
						context = new ObjectBlockContext();

					// A text continued on a new page draws from the first character not yet shown
					// and is aligned to the top, because vertical centring of the rest would not
					// line up with the cut.
					bool ignoreVerticalAlign = context.FirstCharacterNotShown >= 0;

					if(ignoreVerticalAlign)
					{
						text = text.Substring(context.FirstCharacterNotShown);
					}

					float drawnHeight;
					// ShowText returns how many characters of the given text fit in the bounds.
					int offset = ShowText(text, bounds, style, _currentComposer, ignoreVerticalAlign, out drawnHeight);
					
					// everything hasn't been drawn yet and we can still draw
					if (tBlock.CanBreak && offset < text.Length)
					{
						// The offset is relative to the shortened text, so it is added to the
						// stored one. For example, 200 of 500 characters give 200; then 150 of the
						// remaining 300 give 350.
						if (context.FirstCharacterNotShown < 0)
						{
							context.FirstCharacterNotShown = offset;
						}
						else
						{
							context.FirstCharacterNotShown += offset;
						}

						// The grid reads this height to know how much of the slice the text really
						// used.
						context.LastDrawnHeight = drawnHeight;

					}
					else
					{
						// A text that fits, or that may not be cut, is marked drawn; any cut-off
						// part of an unbreakable text is dropped.
						context.Drawn = true;
					}

					tBlock.Context = context;
				}
				else if (context != null)
				{
					context.Drawn = true;
				}
			}
			else if (context != null)
			{
				context.Drawn = true;
			}
		}

		protected override double GetTextHeight(TextBlock tBlock, double width, Style parentStyle)
		{
			Style style = FindStyle(tBlock.StyleName) ?? parentStyle;
			
			string text = GetText(tBlock);

			return GetTextHeight(text, width, style);
			
		}

		private double GetTextHeight(string text, double width, Style style)
		{
			// The text wraps inside the width minus the style's horizontal margin, padding and
			// border, and the vertical insets are added to the result.
			double childWidth = width;
			if (style != null)
				childWidth -= style.Margin.Left + style.Margin.Right + style.Padding.Left + style.Padding.Right + style.BorderThickness.Left + style.BorderThickness.Right;

			float height = float.MaxValue;
			if (!string.IsNullOrEmpty(text) && style != null && style.FontSize > 0)
			{
					// The starting value float.MaxValue is passed by reference, and the composer
					// writes the measured height into it.
					_currentComposer.GetTextHeight(text, GetFont(style.FontName, style.FontWeight), style.FontSize, (float) childWidth, ref height);
			}
			else
			{
				height = 0;
			}

			if (style != null)
				height += (float)(style.Margin.Top + style.Margin.Bottom + style.Padding.Top + style.Padding.Bottom + style.BorderThickness.Top + style.BorderThickness.Bottom);

			return height;
		}

		private int ShowText(string text, RectangleF rect, Style style, PrimitiveComposer composer, bool ignoreVAlign)
		{
			float drawnHeight;
			return ShowText(text, rect, style, composer, ignoreVAlign, out drawnHeight);
		}

		private int ShowText(string text, RectangleF rect, Style style, PrimitiveComposer composer, bool ignoreVAlign, out float drawnHeight)
		{
			BlockComposer bc = new BlockComposer(composer);

			bc.Begin(rect, XAlignment[(int)style.HorizontalAlignment], YAlignment[(int)(ignoreVAlign? Alignment.Near : style.VerticalAlignment)]);
			DeviceRGBColor c = GetColor(style.Foreground);
			composer.SetFillColor(c);
			composer.SetFont(GetFont(style.FontName, style.FontWeight), style.FontSize);

			// The underline flag comes from the Underlined bit of FontWeight. The returned offset
			// is the index of the first character that did not fit.
			int offset = bc.ShowText(text, bc.LineAlignment, (style.FontWeight & FontWeight.Underlined) != 0, c);
			drawnHeight = bc.BoundBox.Height;

			bc.End();

			return offset;
		}

		protected override void GenerateImageBlock(ImageBlock iBlock, params object[] parameters)
		{
			RectangleF bounds = (RectangleF)parameters[0];
			// The image is requested at the size of the bounds, so the loader can fit it to the
			// space it will take.
			Image img = GetImage(iBlock.ImageName, iBlock.ImageFetch, bounds.Width, bounds.Height);

			if (img != null)
				ShowImage(img, (RectangleF)parameters[0], (Style)parameters[1], _currentComposer);

			// Images are drawn in one go and never cut, so the cell is always marked drawn.
			var ctx = iBlock.Context as ObjectBlockContext;
			if(ctx != null)
				ctx.Drawn = true;
		}

		protected override double GetImageHeight(ImageBlock iBlock, double width, Style parentStyle)
		{
			Style style = FindStyle(iBlock.StyleName) ?? parentStyle;

			double w = width;
			// The image is limited by the page's usable height, so an image block is never taller
			// than one page, not counting its insets.
			double h = ActualPageRect.Height;
			if (style != null)
			{
				w -= style.Margin.Left + style.Margin.Right + style.Padding.Left + style.Padding.Right + style.BorderThickness.Left + style.BorderThickness.Right;
				h -= style.Margin.Top + style.Margin.Bottom + style.Padding.Top + style.Padding.Bottom + style.BorderThickness.Top + style.BorderThickness.Bottom;
			}

			double height = GetImageHeight(iBlock, w, h);
			if (style != null)
				height += (float)(style.Margin.Top + style.Margin.Bottom + style.Padding.Top + style.Padding.Bottom + style.BorderThickness.Top + style.BorderThickness.Bottom);

			return height;
		}

		private static void ShowImage(Image img, RectangleF bounds, Style style, PrimitiveComposer composer)
		{
			float w = img.Size.Width;
			float h = img.Size.Height;
			float origW = w;

			// An image without its own size fills the bounds.
			if (w == 0)
			{
				w = bounds.Width;
				h = bounds.Height;
			}

			// Scaled down to fit the height first, then the width, keeping the aspect ratio. For
			// example, 400x200 in 100x100 becomes 200x100, then 100x50.
			if (h > bounds.Height)
			{
				w = w * bounds.Height / h;
				h = bounds.Height;
			}

			if (w > bounds.Width)
			{
				h = h * bounds.Width / w;
				w = bounds.Width;
			}

			// origW now holds the scale factor applied to the image, for example 100/400 = 0.25.
			// It is used to scale SVG coordinates and line widths.
			if (origW != 0)
				origW = w / origW;
			else
				origW = 1;

			float xPos = bounds.X;
			float yPos = bounds.Y;
			if (style != null)
			{
				// adjust position by the halignment
				if (style.HorizontalAlignment == Alignment.Center)
					xPos += (bounds.Width - w) / 2;
				else if (style.HorizontalAlignment == Alignment.Far)
					xPos += (bounds.Width - w);

				// adjust position by the valignment
				if (style.VerticalAlignment == Alignment.Center)
					yPos += (bounds.Height - h) / 2;
				else if (style.VerticalAlignment == Alignment.Far)
					yPos += (bounds.Height - h);
			}

			if (img.XObject != null)
			{
				int rotation = 0;

				// Populate rotation with the amount of degrees to rotate the image
				// and fix the coordinates, width and height to be correct
				// accoring to PDF logic for rotation.
				if (img.Rotation >= 2)
				{
					float t = w;
					switch (img.Rotation)
					{
						case 3:
							rotation = 180;
							xPos += w;
							yPos += h;
							break;
						case 6:
							rotation = 270;
							w = h;
							h = t;
							xPos += h;
							break;
						case 8:
							rotation = 90;
							w = h;
							h = t;
							yPos += w;
							break;
					}
				}

				composer.ShowXObject(img.XObject, new PointF(xPos, yPos),
					new SizeF(w, h), XAlignmentEnum.Left, YAlignmentEnum.Top, rotation);

			}

			if (img.SVGData != null)
			{
				composer.BeginLocalState();

				// Each SVG path is drawn as a scaled polyline, offset by the image's SVG offset,
				// with a stroke of at least 1 unit.
				foreach (SVGParser.SVGPathInfo path in img.SVGData)
				{
					composer.SetStrokeColor(GetColor(path.Color));
					composer.SetLineCap(LineCapEnum.Round);
					composer.SetLineJoin(LineJoinEnum.Round);
					composer.SetLineWidth(Math.Max(1, path.Width * origW));

					List<PointF> points = new List<PointF>();

					PointF svgOffset = img.SVGOffset;
					foreach (SVGParser.PointF p in path.PathData)
						points.Add(new PointF((p.X + svgOffset.X) * origW + xPos, (p.Y + svgOffset.Y) * origW + yPos));

					composer.DrawPolyline(points.ToArray());
					composer.Stroke();
				}

				composer.End();
			}
		}

		protected override void GenerateSignatureBlock(SignatureBlock sBlock, params object[] parameters)
		{
			Style style = (Style)parameters[1];
			if (style != null)
			{
				var bounds = (RectangleF)parameters[0];

				if (sBlock.Description != SignatureBlock.DescriptionPosition.None)
				{
					String text = GetText(sBlock);
					if (!string.IsNullOrEmpty(text) && HasAlpha(style.Foreground) && style.FontSize > 0)
					{
						// The optional separator takes 2 units between the description and the
						// signature area, the same amount GetSignatureHeight adds.
						int sepWidth = sBlock.Separator ? 2 : 0;

						// The text gets the bounds minus the signature area; with the description
						// at the bottom, the text box starts below the signature area.
						bounds.Height -= (float)sBlock.Height + sepWidth ;
						if (sBlock.Description == SignatureBlock.DescriptionPosition.Bottom)
							bounds.Y += (float)sBlock.Height + sepWidth;

						ShowText(text, bounds, style, _currentComposer, false);

						if (sepWidth > 0)
						{
							float yPos = bounds.Y + (sBlock.Description == SignatureBlock.DescriptionPosition.Top? bounds.Height : -sepWidth);
							DeviceRGBColor c = GetColor(style.Foreground);
							DrawLine(bounds.X + 2, yPos, bounds.Right - 2, yPos, 1, c, _currentComposer);
						}

						// Afterwards bounds is reduced to just the signature area, which becomes
						// the widget's rectangle.
						bounds.Y += (sBlock.Description == SignatureBlock.DescriptionPosition.Top ? bounds.Height + sepWidth : -((float) sBlock.Height + sepWidth));
						bounds.Height = (float) sBlock.Height;
					}

				}

				Form form = _document.Form;
				Fields fields = form.Fields;
				DefaultStyle defaultStyle = new DefaultStyle { FontSize = style.FontSize, GraphicsVisibile = true };

				Widget widget = new Widget(_currentPage, bounds);
				Image img = GetImage(sBlock.ImageName, sBlock.ImageFetch);
				if (img != null)
				{
					SizeF size = widget.Box.Size;
					// The widget's normal appearance holds the outer form XObject, which shows
					// "FRM". That one shows an empty text XObject "n0" and the image XObject "n2",
					// drawn in that order.
					AppearanceStates states = widget.Appearance.Normal;

					FormXObject fxobj = states[null];
					if (fxobj == null)
						states[null] = fxobj = new FormXObject(_document, size);
					fxobj.Matrix = new Matrix(1, 0, 0, 1, 0, 0);
					PrimitiveComposer componentComposer = new PrimitiveComposer(fxobj);
					componentComposer.BeginLocalState();
					componentComposer.ApplyMatrix(1, 0, 0, 1, 0, 0);

					// Create the form xobject containing the form
					FormXObject fxobj2 = new FormXObject(_document, size);
					fxobj2.Matrix = new Matrix(1, 0, 0, 1, 0, 0);
					PrimitiveComposer composer2 = new PrimitiveComposer(fxobj2);
					composer2.BeginLocalState();
					composer2.ApplyMatrix(1, 0, 0, 1, 0, 0);

					// Create the form xobject containing a placeholder for the text
					FormXObject txtfxobj = new FormXObject(_document, size);
					txtfxobj.Matrix = new Matrix(1, 0, 0, 1, 0, 0);

					// Add the text xobject to the form xobject resources
					PdfName txtFormName = new PdfName("n0");
					fxobj2.Resources.XObjects.Add(txtFormName, txtfxobj);
					composer2.ShowXObject(txtFormName);
					composer2.End();

					composer2.BeginLocalState(); 
					composer2.ApplyMatrix(1, 0, 0, 1, 0, 0); 

					// Create the form xobject containing the image
					FormXObject imgfxobj = new FormXObject(_document, size);
					imgfxobj.Matrix = new Matrix(1, 0, 0, 1, 0, 0);

					PrimitiveComposer imgcom = new PrimitiveComposer(imgfxobj);
					imgcom.BeginLocalState();
					// Add the image to the appearance xobject
					ShowImage(img, new RectangleF(PointF.Empty, bounds.Size), style, imgcom);
					imgcom.End();
					imgcom.Flush();

					// Add the image xobject to the form xobject resources
					PdfName imgFormName = new PdfName("n2");
					fxobj2.Resources.XObjects.Add(imgFormName, imgfxobj);
					composer2.ShowXObject(imgFormName);
					composer2.End();
					composer2.Flush();

					// Add the widget xobject to the file xobject resources
					PdfName buttonFormName = new PdfName("FRM");
					fxobj.Resources.XObjects.Add(buttonFormName, fxobj2);
					componentComposer.ShowXObject(buttonFormName);
					componentComposer.End();
					componentComposer.Flush();

				}

				// A block without a name gets a generated one, "Signature1", "Signature2" and so
				// on, counted from zero for each Generate call.
				SignatureField sf = new SignatureField(sBlock.Name ?? GetSignatureName(), widget);
				fields.Add(sf);
				defaultStyle.Apply(sf);
				// The form's SigFlags entry is set to 3 each time a signature field is added.
				form.BaseDataObject[new PdfName("SigFlags")] = PdfInteger.Get(3);
			}

			var ctx = sBlock.Context as ObjectBlockContext;
			if (ctx != null)
				ctx.Drawn = true;
		}

		protected override double GetSignatureHeight(SignatureBlock sBlock, double width, Style parentStyle)
		{
			// Must match the layout in GenerateSignatureBlock: description text height, plus the
			// signature area, plus 2 for a separator.
			double height = sBlock.Description == SignatureBlock.DescriptionPosition.None ? 0 : GetTextHeight(sBlock, width, parentStyle);
			height += sBlock.Height + (sBlock.Separator ? 2 : 0);

			return height;
		}

		private string GetSignatureName()
		{
			return "Signature" + (++_signatureCount);
		}
	}
}
