/*
 * Represents one cloud file to be downloaded into the blob store under a record id, together with
 * the compact text form kept in rs_documentQueue. The serializer writes a "V3" prefix, then each
 * value after a '|' separator as UTF-8 Base64, or as '^' for null; Base64 never contains '|' or
 * '^', so splitting on '|' recovers the values. Serialize and Deserialize must handle the same
 * fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;

namespace MobileCrm.Data.Integration
{
	//file downloaded from the media provider

	class DownloadRecord: IDownloadRecord
	{
		Guid m_recordId;
		FileObject m_file;
		IFileSynchronizationService m_service;
		public CloudStorageSource Source { get { return m_service.SourceId; } }
		public string Path { get; set; }
		public long Size { get { return m_file.Size; } }
		public DownloadRecord(IFileSynchronizationService service, Guid recordId, FileObject file, string filePath)
		{
			m_service = service;
			m_recordId = recordId;
			m_file = file;
			this.Path = filePath; 
		}

		public override string ToString()
		{
			return "RecordId[" + m_recordId.ToString() + "] Path[" + Path + "] " + m_file.ToString();
		}

		/// <summary>
		/// Used when resuming from the queue table; it throws NotSupportedException on a wrong
		/// version prefix, which Resume counts as discarded.
		/// </summary>
		public DownloadRecord(IFileSynchronizationService service, string serializedRecord)
		{
			m_service = service;
			Deserialize(serializedRecord);
		}
		/// <summary>
		/// Opens or creates the blob for m_recordId in "renvaren_sharepointdoc" and streams the
		/// file into it. It returns null on success; otherwise it returns a message with the
		/// provider, the path and the exception text, instead of throwing.
		/// </summary>
		public string Execute()
		{
			var service = this.m_service; //this service is unusable when end of function
			try
			{
				using (Stream source = BlobStore.OpenCreate(Configuration.Instance, "renvaren_sharepointdoc", this.m_recordId))
				{
					service.DownloadFile(m_file, source);
				}
				return null;			//null means  OK
			}
			catch(Exception x) 
			{
				return m_service.SourceId.ToString() + ": Could not download file '" + Path + "':\n" + x.ExceptionToString();
			}
		}

		//don't use XmlSerializer(typeof(DownloadFileRecord));- this can slow down the request 400ms, because of Xml dynamic library loading

		internal class MiniSerializer
		{
			const char QUOTE = '|';
			const string _VERSION = "V3";
			StringBuilder sb = new StringBuilder();
			public MiniSerializer() { }
			/// <summary>
			/// The first push writes the version, and every push starts with the separator:
			/// Push("a") gives "V3|YQ==", and Push(null) gives "V3|^".
			/// </summary>
			void _Init()
			{
				if (sb.Length == 0)
				{
					sb.Append(_VERSION);
				}
				sb.Append(QUOTE);
			}
			public MiniSerializer Push(string x)
			{
				_Init();
				Append64(x);
				return this;
			}
			public MiniSerializer Push(bool x)
			{
				_Init();
				Append64(x ? "true" : "false");
				return this;
			}
			public MiniSerializer Push(System.DateTime x)
			{
				_Init();
				Append64(x.ToString("o", DateTimeFormatInfo.InvariantInfo));
				return this;
			}
			public MiniSerializer Push(long x)
			{
				_Init();
				Append64(x.ToString(null, NumberFormatInfo.InvariantInfo));
				return this;
			}
			public string GetSerializedData()
			{
				return sb.ToString();
			}

			void Append64(string s)
			{
				if (s == null)
				{
					sb.Append('^');
					return;
				}
				byte[] data = Encoding.UTF8.GetBytes(s);
				sb.Append(Convert.ToBase64String(data));
			}
			static string FromBase64(string s)
			{
				if (s == "^")
					return null;
				byte[] data = Convert.FromBase64String(s);
				return Encoding.UTF8.GetString(data, 0, data.Length);
			}

			Queue<string> _deserializedQueue;
			public MiniSerializer(string str)
			{
				_deserializedQueue = new Queue<string>();
				// An empty input splits into [""] and fails the version check.
				string[] parts = str.Split(QUOTE);

				if (parts[0] != _VERSION)
				{
					throw new NotSupportedException("MiniSerializer: Invalid format");
				}

				for (int i = 1; i < parts.Length; i++)
				{
					_deserializedQueue.Enqueue(FromBase64(parts[i]));
				}
			}
			//without exception
			public static MiniSerializer Create(string str)
			{
				string[] parts = str.Split(QUOTE);

				if (parts[0] != _VERSION)
				{
					return null;
				}
				MiniSerializer deserializer = new MiniSerializer();
				deserializer._deserializedQueue = new Queue<string>();
				for (int i = 1; i < parts.Length; i++)
				{
					deserializer._deserializedQueue.Enqueue(FromBase64(parts[i]));
				}
				return deserializer;
			}
			/// <summary>
			/// The Pop methods read values in the order they were pushed; popping past the end
			/// throws InvalidOperationException.
			/// </summary>
			public string PopString()
			{
				return _deserializedQueue.Dequeue();
			}
			public bool PopBool()
			{
				return Boolean.Parse(_deserializedQueue.Dequeue());
			}
			public DateTime PopDate()
			{
				// RoundtripKind keeps the DateTimeKind written by the "o" format.
				return DateTime.Parse(_deserializedQueue.Dequeue(), null, DateTimeStyles.RoundtripKind);
			}
			public long PopLong()
			{
				return Int64.Parse(_deserializedQueue.Dequeue());
			}
		}
		/// <summary>
		/// Writes ten values: the path, the size, the file fields, and the record id last. The
		/// pushed Size is m_file.Size, which Deserialize reads back into m_file.Size.
		/// </summary>
		public string Serialize()
		{
			var ms = new MiniSerializer();
			ms.Push(Path);
			ms.Push(this.Size);

			ms.Push(m_file.UniqueId);
			ms.Push(m_file.Revision);
			ms.Push(m_file.Path);
			ms.Push(m_file.ModifiedOn);
			ms.Push(m_file.IsFolder);
			ms.Push(m_file.ChangeType.ToString());
			// A null DownloadUrl is stored as "", so it comes back as "" rather than null.
			ms.Push(m_file.DownloadUrl ?? "");
			//EXTRA:
			ms.Push(m_recordId.ToString());

			return ms.GetSerializedData();
		}
		void Deserialize(string str)
		{
			var ms = new MiniSerializer(str);
			this.Path = ms.PopString();
			m_file = new FileObject();
			m_file.Size = ms.PopLong();
			m_file.UniqueId = ms.PopString();
			m_file.Revision = ms.PopString();
			m_file.Path = ms.PopString();
			m_file.ModifiedOn = ms.PopDate();
			m_file.IsFolder = ms.PopBool();
			// ChangeType is stored by its enum name and parsed back by name.
			m_file.ChangeType = (FileChangeType)Enum.Parse(typeof(FileChangeType), ms.PopString());
			m_file.DownloadUrl = ms.PopString();
			//EXTRA:
			m_recordId = Guid.Parse(ms.PopString());
		}

		/// <summary>
		/// Compares every serialized field plus Source; other must not be null.
		/// </summary>
		public bool Equals(DownloadRecord other)
		{
			return Path == other.Path && Size == other.Size
				&& Source == other.Source && m_file.UniqueId == other.m_file.UniqueId
				&& m_file.Revision == other.m_file.Revision && m_file.Path == other.m_file.Path
				&& m_file.ModifiedOn == other.m_file.ModifiedOn && m_file.IsFolder == other.m_file.IsFolder
				&& m_file.ChangeType == other.m_file.ChangeType && m_file.DownloadUrl == other.m_file.DownloadUrl
				&& m_recordId == other.m_recordId;
		}
	}
}
