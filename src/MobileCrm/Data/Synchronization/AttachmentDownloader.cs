using System;
using System.IO;
using System.Xml;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Xrm;
using MobileCrm.Data.WebService.Crm2011;
#if CRM4
using MobileCrm.Data.WebService.Crm4;
#endif
using Renvaren.Data;

namespace MobileCrm.Data.Synchronization
{
    /// <summary>
    /// Downloads one attachment body by streaming the raw service response and cutting the base64
    /// text out of it, falling back to a normal fetch.
    /// </summary>
    public class AttachmentDownloader
    {
		Configuration m_config;
        ICrmService m_service; 
        bool m_bUseOldFormat; // attachmentbase or attachment

		public static AttachmentDownloader Create(bool useDatabaseBlobStore, ICrmService service, IDatabase db, Configuration config)
		{
			if (!useDatabaseBlobStore)
			{
				return new AttachmentDownloader(service, config);
			}

			return new DbAttachmentDownloader(service, db, config);
		}

		protected AttachmentDownloader(ICrmService service, Configuration config)
		{
			m_service = service;
			m_config = config;
		}

		/// <summary>
		/// Locks on this instance so that parallel download threads open blob streams one at a
		/// time.
		/// </summary>
		private Stream OpenBlobStream(string entityName, Guid id)
		{
			lock (this)
			{
				return BlobStore.OpenCreate(m_config, entityName, id);
			} 
		}

		protected virtual void SaveAttachmentOld(MetaEntity meta, Object documentBody, Guid id)
		{
			string entityName = meta.Name;

			string documentBodyString = documentBody as string;
			byte[] documentBodyBytes = documentBody as byte[];
			if (string.IsNullOrEmpty(documentBodyString) && (documentBodyBytes == null || documentBodyBytes.Length == 0))
			{
				BlobStore.Delete(m_config, entityName, id);
				return;
			}

			// HACK: if the attachment is invalid base64, delete the blob and report it as downloaded so that the client can continue
			try
			{
				// documentBody can be very long, so we split it to small chunks
				using (Stream outStream = OpenBlobStream(entityName, id))
				{
					if (documentBodyBytes != null)
					{
						outStream.Write(documentBodyBytes, 0, documentBodyBytes.Length);
					}
					else
					{
						for (int pos = 0; pos < documentBodyString.Length; pos += 4096)
						{
							char[] chunk = documentBodyString.ToCharArray(pos, Math.Min(4096, documentBodyString.Length - pos));
							byte[] bytes = Convert.FromBase64CharArray(chunk, 0, chunk.Length);
							outStream.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
			catch (FormatException)
			{
				BlobStore.Delete(m_config, entityName, id);
				return;
			}
		}

		/// <summary>
		/// Byte search where '?' in match (after its first char) matches any byte; the first char
		/// must match exactly. Match chars are cast to bytes, so only ASCII patterns work. Returns
		/// -1 when there is no match.
		/// </summary>
		internal static int IndexOf(byte[] arr, int arrCount, int i, string match)
		{
			byte[] xx = arr;
			char cc = match[0];
			for (int end = arrCount - match.Length; i <= end; i++)
			{
				if (xx[i] == cc)    // potential match
				{
					bool bBad = false;
					for (int n = 1; n < match.Length; n++)      // a '?' char in match stands for any single byte
					{
						byte bb = (byte)match[n];
						if (bb != (byte)'?' && xx[i + n] != bb)
						{
							bBad = true;
							break;
						}
					}
                    if(!bBad)
						return i;
				}
			}

			return -1;
		}

		public void Download(MetaEntity meta, Guid id)
		{
			string entityName = meta.Name;
			string primaryKeyName = meta.PrimaryKeyName;			
			string binaryProperty = Metadata.BinaryContentProperty(meta);

			string fetchXml = string.Format(
				"<fetch>\r\n" +
				"\t<entity name='{1}'>\r\n" +
				"\t\t<attribute name='{2}'/>\r\n" +
				"\t\t<attribute name='{3}'/>\r\n" +
				"\t\t<filter type='and'>\r\n" +
				"\t\t\t<condition attribute='{2}' operator='eq' value='{0}'/>\r\n" +
				"\t\t</filter>\r\n" +
				"\t</entity>\r\n" +
				"</fetch>",
				id, entityName, primaryKeyName, binaryProperty);

			bool bDownloaded = false;

			// Once a fallback fetch has succeeded, m_bUseOldFormat sticks, and later calls skip
			// the raw parsing.
			if (!m_bUseOldFormat && !(m_service is XrmService))
			{
				string messageMarker = null;
				string startToken = null;
				string endToken = null;

				if (m_service is CrmService2011)
				{
					messageMarker = "RetrieveMultipleResult";
					if (binaryProperty == "entityimage")
					{
						startToken = @"<?:value ?:type=""?:base64Binary"" xmlns:?=""http://www.w3.org/2001/XMLSchema"">";
					}
					else
					{
						startToken = @"<?:value ?:type=""?:string"" xmlns:?=""http://www.w3.org/2001/XMLSchema"">";
					}
					// The base64 value ends at the next tag.
					endToken = "<";
				}
#if CRM4 // the CRM 4.0 service is not in this build
				else if (m_service is CrmService4)
				{
					messageMarker = "Body><FetchResponse";
					startToken = "&lt;" + binaryProperty + "&gt;";
					// In this response the inner XML is escaped, so the body ends at the next
					// entity such as "&lt;".
					endToken = "&";
				}
#endif
                else
                {
					// Other service types write the raw response to the blob unparsed.
					m_service.InvokeRawFetch(fetchXml,
                        reader =>
                        {
	                        using (Stream outStream = OpenBlobStream(entityName, id))
                            {
                                reader.CopyTo(outStream);
                            }
                        });
                    return;
                }

				int attachmentSize = 0;
                // Workaround for handling 413 Payload too large on OnPremise Crm (happens when attachment size > 25 MB).
                if (m_config.Settings.SyncAzureAttachments && meta.Name == "annotation" && m_service is CrmService2011)
                {
                    //The SDK returns a header for the documentBody attribute only if Fetch XML is used to query a single entity
                    //and you also do the following: Set the no-lock operator to True (which is the default value),
                    //explicitly declare documentBody in your Fetch XML, and do not set any other attributes.
                    //Otherwise, the header is not returned and you must perform two web service calls; the first to
                    //retrieve the location, and the second to retrieve the file. 
                    //https://msdn.microsoft.com/en-us/library/gg695818.aspx (RetrieveAnnotationAttachmentLocation Web Method Problems)

                    messageMarker = "ExecuteResult";
                    startToken = @"<?:key>documentbody</?:key><?:value ?:type=""?:string"" xmlns:?=""http://www.w3.org/2001/XMLSchema"">";
                    ((CrmService2011)m_service).RetrieveRecordRaw(meta.Name, id, null,
                        reader =>
                        {
                            bDownloaded = InternalDownloadAttachment(reader, meta, id, messageMarker, startToken, endToken, binaryProperty, out attachmentSize);
                        });
                }
                else
                {
                    m_service.InvokeRawFetch(fetchXml,
                        reader =>
                        {
                            bDownloaded = InternalDownloadAttachment(reader, meta, id, messageMarker, startToken, endToken, binaryProperty, out attachmentSize);
                        });
                }
			}

			// Runs when the raw path found no body or failed, and is also the only path for
			// XrmService.
			if (!bDownloaded) // try with attachment entity
			{
				ServerEntity ae = m_service.ExecuteFetch(fetchXml, false, 1, 1, 0, meta.FindProperty, false).FirstOrDefault();
				if (ae != null)
				{
					ae.TryGetValue(binaryProperty, out Object documentBody);
					if (documentBody != null)
					{
						SaveAttachmentOld(meta, documentBody, id);
						if (!m_bUseOldFormat)
							m_bUseOldFormat = true;
					}
				}
			}
		}

		/// <summary>
		/// Writes the decoded body to the blob; an exception yields -1. Returns true for a success
		/// or a well-formed message with no body, in which case the empty blob is deleted.
		/// </summary>
		protected virtual bool InternalDownloadAttachment(Stream reader, MetaEntity meta, Guid id, string messageMarker, string startToken, string endToken, string binaryProperty, out int attachmentSize)
		{
			var entityName = meta.Name;
			attachmentSize = 0;

			int nWritten = -1;          // -1 = error, >= 0 = OK
			try
			{
				using (Stream outStream = OpenBlobStream(entityName, id))
				{
					nWritten = ParseAndDecodeBody(reader, outStream, startToken, endToken, out attachmentSize);
				}
			}
			catch { }
			if (nWritten <= 0)	// write failed => delete 0-size attachment
				BlobStore.Delete(m_config, entityName, id);

			return nWritten >= 0;
		}

		static bool IsWellFormedXml(Stream stream)
		{
			try
			{
				var src = stream;
				var settings = new XmlReaderSettings
				{
					IgnoreComments = true,
					IgnoreProcessingInstructions = true,
					IgnoreWhitespace = true
				};
				using (var reader = XmlReader.Create(src, settings))
				{
					while (reader.Read()) { }
					return true;
				}
			}
			catch
			{
			}
			return false;
		}
    
		/// <summary>
		/// decodes body from a mesage whit structure "&lt;key&gt;documenbody&lt;/startToken&gt;body&lt;endToken&gt;". Writes down recognized body into the stream.
		/// </summary>
		/// <param name="writtenSize">number of base64 decoded bytes written to the stream</param>     
		/// <returns> 1 if the body was written, 0 if the message holds no body, -1 if an error occured</returns>     
		private static int ParseAndDecodeBody(Stream s, Stream d, string startToken, string endToken, out int writtenSize)
		{
			// The buffer doubles whenever it is full until the start token is found, so an answer without
			// the token is read whole into memory.
			byte[] arr = new byte[4000];        // something that holds the token "?:value ?:type=\"?:base64Binary\"?>"
            
			// append data until we find the token
			int keep = 0;
			for (; ; )
			{
				int n = -1;
				try
				{
					n = s.Read(arr, keep, arr.Length - keep);
				}
				catch { }
				// End of stream before the token: a well-formed XML answer means "no body",
				// anything else is an error.
				if (n <= 0)
				{
					if (keep > 0)
					{
						using (Stream ss = new MemoryStream(arr, 0, keep))
						{
							if (IsWellFormedXml(ss))
							{
								writtenSize = 0;
								return 0;       // OK
							}
						}
					}
					writtenSize = 0;
					return -1;
				}
				keep += n;
				int ib = IndexOf(arr, keep, 0, startToken);
				if (ib >= 0)
				{
					int dif = keep - ib - startToken.Length;
					Array.Copy(arr, ib + startToken.Length, arr, 0, dif);       // that will be shorter

					// write all in blocks => copy rest of data to start and accumulate data until we find the end token
					writtenSize = 0;
					for (; ; )
					{
						bool bFound = true;
						int segmentLength = IndexOf(arr, dif, 0, endToken);
						if (segmentLength < 0)	// copy the rest
						{
							bFound = false;
							segmentLength = dif;
						}
						if (segmentLength > 0)
						{
							int rem = 0;
							// Decodes in place. rem comes back as the count of input bytes
							// consumed, and leftover chars of an incomplete group are moved to the
							// front for the next read.
							int cw = Renvaren.Data.Base64.DecodeBytes(arr, ref rem, segmentLength, arr);
							d.Write( arr, 0, cw );     // write base64-decoded binary data
							dif = segmentLength - rem;
							Array.Copy(arr, rem, arr, 0, dif);
							writtenSize += cw;
						}
						if (bFound)     // end mark found => success
						{
							return 1;
						}

						// data not complete => read more data from stream
						n = s.Read(arr, dif, arr.Length - dif);
						if (n <= 0)
							return -1;  // read failed

						dif += n;
					}
				}

				if (keep == arr.Length)
					Array.Resize(ref arr, arr.Length * 2);
			}
		}
	}

    /// <summary>
    /// Stores attachment bodies in the database record instead of the file blob store; the raw
    /// base64 text is stored without decoding.
    /// </summary>
    public class DbAttachmentDownloader : AttachmentDownloader
    {
		const int m_startingBufferSize = 4000000;

        IDatabase m_db;

		byte[] builder;

		public DbAttachmentDownloader(ICrmService service, IDatabase db, Configuration config) : base(service, config)
        {
            m_db = db;
        }

		protected override bool InternalDownloadAttachment(Stream reader, MetaEntity meta, Guid id, string messageMarker, string startToken, string endToken, string binaryProperty, out int attachmentSize)
		{
			var entityName = meta.Name;
			attachmentSize = 0;

			byte[] data = null;
			int dataSize = 0;

			lock (this)
			{

			if(builder == null)
                builder = new byte[m_startingBufferSize / 3 * 4];	// Preallocated buffer so that we don't need to spend time with allocations.

			for (; ; )
			{
				// Doubles when full, so the whole response is held in memory.
				if (builder.Length <= dataSize)
					Array.Resize(ref builder, builder.Length * 2);

				int length = reader.Read(builder, dataSize, builder.Length - dataSize);
				if (length <= 0)
					break;

				dataSize += length;
			}

			data = builder;

			if (IndexOf(data, dataSize, 0, messageMarker) < 0)
			{
				return false;
			}

			int startToken_loc = IndexOf(data, dataSize, 0, startToken);
			if (startToken_loc < 0)
				return false;

			startToken_loc = startToken_loc + startToken.Length;
			int endToken_loc = IndexOf(data, dataSize, startToken_loc, endToken);
			if (endToken_loc < 0)
				return false;
			using (var w = m_db.OpenTableOnPrimaryKey(entityName, null))
			{
				int ordinal = w.GetOrdinal(binaryProperty);
				IWritableDataRecord rec = w.CreateUpdateRecord(id);
				attachmentSize = endToken_loc - startToken_loc;
				// The segment points into the shared builder buffer and is written before the next
				// call can overwrite it.
				var segment = new ArraySegment<byte>(data, startToken_loc, attachmentSize);
				rec.SetValue(ordinal, segment);
				rec.Update();
			}
			return true;
			}
		}

		protected override void SaveAttachmentOld(MetaEntity meta, Object documentBody, Guid id)
		{
			var entityName = meta.Name;
			var bodyName = Metadata.BinaryContentProperty(meta);
			using (var w = m_db.OpenTableOnPrimaryKey(entityName, null))
			{
				// Binary bodies are converted to base64 so the column always holds the same text
				// form as the raw path.
				if (documentBody is byte[] bytes)
				{
					documentBody = Convert.ToBase64String(bytes);
				}
				IWritableDataRecord rec = w.CreateUpdateRecord(id);
				rec.SetValue(w.GetOrdinal(bodyName), documentBody);
				rec.Update();
			}
		}
	}
}
