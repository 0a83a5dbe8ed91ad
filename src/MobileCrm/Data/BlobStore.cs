/*
 * Maps a configuration, entity name and record id to a file path under the configuration's storage
 * path, then works on that file with plain System.IO calls. GetDirectory feeds both GetPath, used
 * for record blobs, and GetFilePath, used for file-column blobs, so both kinds share one folder
 * per entity. The class keeps no state beyond the Root constant, and calls need no order: each
 * writing method creates the entity folder itself first.
 */
using System;
using System.IO;
using System.Linq;

namespace MobileCrm.Data
{
	/// <summary>
	/// Binary content of records (attachments, documents, file columns) kept as files in the storage folder
	/// "Blob/&lt;entity name&gt;/&lt;record id&gt;" (file columns: "&lt;record id&gt;_&lt;column&gt;").
	/// </summary>
	public static class BlobStore
	{
		const string Root = "Blob";

		static string GetDirectory(Configuration config, string entityName)
		{
			return config.GetStoragePath(Path.Combine(Root, entityName));
		}

		static string GetPath(Configuration config, string entityName, Guid id)
		{
			// The "N" format gives 32 hex digits with no hyphens or braces, so each id always maps
			// to the same file name.
			return Path.Combine(GetDirectory(config, entityName), id.ToString("N"));
		}

		static string GetFilePath(Configuration config, string entityName, string fieldName, Guid id)
		{
			// A file-column blob sits beside the record blob; the "photo" column of a record is
			// stored as its 32-digit id followed by "_photo".
			return Path.Combine(GetDirectory(config, entityName), id.ToString("N") + "_" + fieldName);
		}

		public static bool Exists(Configuration config, string entityName, Guid id)
		{
			return File.Exists(GetPath(config, entityName, id));
		}

		/// <summary>
		/// True when some record of the entity has a blob.
		/// </summary>
		public static bool Exists(Configuration config, string entityName)
		{
			var dir = GetDirectory(config, entityName);
			// Any top-level file counts, so a file-column blob alone also makes this true.
			return Directory.Exists(dir) && Directory.EnumerateFiles(dir).Any();
		}

		public static bool IsEmpty(Configuration config, string entityName)
		{
			return !Exists(config, entityName);
		}

		public static Stream OpenRead(Configuration config, string entityName, Guid id)
		{
			// Throws when the record has no blob; GetBase64Image checks Exists before reading.
			return File.OpenRead(GetPath(config, entityName, id));
		}

		/// <summary>
		/// Creates (or overwrites) the blob of the record.
		/// </summary>
		public static Stream OpenCreate(Configuration config, string entityName, Guid id)
		{
			// The folder is created first so the first blob of an entity can be written;
			// CreateDirectory does nothing when the folder already exists.
			Directory.CreateDirectory(GetDirectory(config, entityName));
			return File.Create(GetPath(config, entityName, id));
		}

		public static void Delete(Configuration config, string entityName, Guid id)
		{
			var path = GetPath(config, entityName, id);
			// Deleting a blob that is not there is a no-op.
			if (File.Exists(path))
				File.Delete(path);
		}

		public static void DeleteAll(Configuration config, string entityName)
		{
			var dir = GetDirectory(config, entityName);
			// The recursive delete removes both record and file-column blobs of the entity.
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}

		public static void DeleteAll(Configuration config)
		{
			var dir = config.GetStoragePath(Root);
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}

		/// <summary>
		/// Copies the blob of the source record to the target record.
		/// </summary>
		public static void Copy(Configuration config, string targetEntityName, Guid targetId, string sourceEntityName, Guid sourceId)
		{
			Directory.CreateDirectory(GetDirectory(config, targetEntityName));
			// The source and target entities may differ; an existing target blob is overwritten,
			// and a missing source throws.
			File.Copy(GetPath(config, sourceEntityName, sourceId), GetPath(config, targetEntityName, targetId), true);
		}

		public static string GetBlobBase64(Configuration config, string entityName, Guid id)
		{
			return Convert.ToBase64String(File.ReadAllBytes(GetPath(config, entityName, id)));
		}

		/// <summary>
		/// Writes the blob as base64 text, in lines of 76 characters.
		/// </summary>
		public static void CopyBlobBase64(Configuration config, string entityName, Guid id, TextWriter writer)
		{
			// The whole file is read into memory before encoding.
			var text = Convert.ToBase64String(File.ReadAllBytes(GetPath(config, entityName, id)), Base64FormattingOptions.InsertLineBreaks);
			writer.Write(text);
		}

		/// <summary>
		/// The base64 content of an image record: its blob, else its content property; null without either.
		/// </summary>
		public static string GetBase64Image(DynamicEntity entity)
		{
			if (entity == null)
				return null;
			var config = Configuration.Instance;
			// A blob file takes precedence over the entity's content property.
			if (Exists(config, entity.EntityName, entity.Id))
				return GetBlobBase64(config, entity.EntityName, entity.Id);
			var prop = Metadata.BinaryContentProperty(entity.Meta);
			return prop == null ? null : entity.TryGetValue<string>(prop);
		}

		public static long GetFolderSize(Configuration config, string entityName, out int count)
		{
			count = 0;
			long size = 0;
			var dir = GetDirectory(config, entityName);
			if (Directory.Exists(dir))
			{
				// File-column blobs are counted and summed too, so count is files, not records.
				foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
				{
					count++;
					size += f.Length;
				}
			}
			return size;
		}

		public static byte[] ReadFileBlob(Configuration config, string entityName, string fieldName, Guid id)
		{
			var path = GetFilePath(config, entityName, fieldName, id);
			// Returns null when the file is missing, where OpenRead throws.
			return File.Exists(path) ? File.ReadAllBytes(path) : null;
		}

		public static void CreateFileBlob(Configuration config, string entityName, string fieldName, Guid id, byte[] content)
		{
			Directory.CreateDirectory(GetDirectory(config, entityName));
			// WriteAllBytes replaces any earlier content of the column.
			File.WriteAllBytes(GetFilePath(config, entityName, fieldName, id), content);
		}

		public static void DeleteFileBlob(Configuration config, string entityName, string fieldName, Guid id)
		{
			var path = GetFilePath(config, entityName, fieldName, id);
			if (File.Exists(path))
				File.Delete(path);
		}
	}
}
