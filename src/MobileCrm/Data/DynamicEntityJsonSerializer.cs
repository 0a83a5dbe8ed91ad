/*
 * Converts dynamic CRM entities to and from JSON. On input, JsonReaderWriterFactory exposes the
 * JSON as XML elements. Header members such as entity name, id, isNew and the online flags go into
 * local variables. The "properties" object is read by ReadArray into a name/value dictionary, with
 * each value typed by entity metadata. CreateEntity then builds a new entity or loads an existing
 * one and reports the result through a callback. On output, entities become JavaScript constructor
 * expressions, JSON objects or arrays, or XML, chosen by the format passed to
 * SerializeEntityQuery.
 */
#region using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Renvaren.Common;
using Renvaren.Data;

#endregion

namespace MobileCrm.Data
{
	#region DynamicEntityExtensions

	/// <summary>
	/// Static class, so the methods declared with "this" can be called as extension methods on
	/// DynamicEntity, entity sequences and the JSON reader.
	/// </summary>
	public static class DynamicEntityJsonSerializer
	{
		/// <summary>
		/// Member names recognized in entity JSON. EntityTypeKey is read as the JavaScript type
		/// name on input, and written as the "type" attribute that the JSON writer uses to pick
		/// array, object, number or boolean output.
		/// </summary>
		private const string EntityNameKey = "entity";
		private const string EntityName2Key = "entityName";
		private const string EntityIdKey = "id";
		private const string EntityPropertiesKey = "properties";
		private const string EntityTypeKey = "type";
		private const string EntityIsNew = "isNew";
		private const string EntityIsOnline = "isOnline";
		private const string EntityPrimaryName = "primaryName";

		/// <summary>
		/// Holds the header key names added to the reader's XmlNameTable. The fields are typed
		/// object, but each holds a string, so Equals compares by value and a match does not depend
		/// on getting back the same atomized instance.
		/// </summary>
		private class EntityNameTable
		{
			public object Name;
			public object Name2;
			public object Id;
			public object Properties;
			public object Type;
			public object IsNew;
			public object IsOnline;
			public object IsOnlineForce;
			public string PrimaryName;

			public EntityNameTable(XmlNameTable nameTable)
			{
				Name = nameTable.Add(EntityNameKey);
				Name2 = nameTable.Add(EntityName2Key);
				Id = nameTable.Add(EntityIdKey);
				Properties = nameTable.Add(EntityPropertiesKey);
				Type = nameTable.Add(EntityTypeKey);
				IsNew = nameTable.Add(EntityIsNew);
				IsOnline = nameTable.Add(EntityIsOnline);
				IsOnlineForce = nameTable.Add("isOnlineForce");
				PrimaryName = nameTable.Add(EntityPrimaryName);
			}
		}

		/// <summary>
		/// Delivers the result only through the callback, with either an entity or an error text. A
		/// new entity is built and filled synchronously. An existing one is loaded by id, and the
		/// callback fires whenever LoadInstanceById invokes its own.
		/// </summary>
		private static void CreateEntity(string entityName, Guid? id, bool isNew, bool isOnline, IEnumerable<KeyValuePair<string, object>> properties, Action<DynamicEntity, string> callback)
		{
			if (string.IsNullOrEmpty(entityName))
			{
				callback(null, "Invalid entity");
				return;
			}

			if (isNew)
			{
				// Properties is null when the caller passed updateProps false, so a new entity
				// cannot be created without asking for properties.
				if (properties == null)
				{
					callback(null, "New entity requires properties");
					return;
				}

				DynamicEntity entity = new DynamicEntity(entityName);
				entity.IsOnline = isOnline;
				entity.InitializeNewEntity(id);
				// Unlike the load branch below, an exception from SetEntityProps here reaches the
				// caller instead of the callback.
				SetEntityProps(entity, properties);
				callback(entity, null);
			}
			else if (id.HasValue)
			{
				// If the load reports an exception, only its message is passed on. If applying
				// properties fails, the loaded entity is still handed over, together with the
				// error text. With null properties the loaded entity is returned unchanged.
				DynamicRepository.LoadInstanceById(isOnline, entityName, null, id.Value, (entity, exc) =>
				{
					if (exc != null)
					{
						callback(null, exc.Message);
						return;
					}

					string error = null;
					try
					{
						SetEntityProps(entity, properties);
					}
					catch (Exception e)
					{
						error = "Set entity props exception: " +  e.Message;
					}

					callback(entity, error);

				}, () => new Disposable());
			}
			else
			{
				callback(null, "Missing entity id.");
			}
		}

		/// <summary>
		/// Copies parsed values onto the entity, skipping the entity, id and createdby keys. For an
		/// offline entity whose blob store is not the database, the binary content property gets
		/// special handling. Its base64 text is decoded and written to the blob store under the
		/// entity's name and id. The file size property then gets the byte count, for example 9 for
		/// a 12-character unpadded value. The property itself is left holding the marker constant
		/// instead of the content.
		/// </summary>
		private static void SetEntityProps(DynamicEntity entity, IEnumerable<KeyValuePair<string, object>> properties)
		{
			if (properties != null && entity != null)
			{
				MetaEntity meta = entity.Meta;
				Configuration config = Configuration.Instance;

				// Names the binary content property only when the entity is offline, has metadata,
				// and the configured blob store is not the database.
				string blobProp = ! entity.IsOnline  && meta != null && !config.Settings.UseDatabaseBlobStore ?
					Metadata.BinaryContentProperty(entity.Meta)
					: string.Empty;

				foreach (var p in properties)
				{
					var name = p.Key;
					if (name == EntityNameKey || name == EntityIdKey || name == "createdby")
						continue;

					if (name == blobProp)
					{
						string val = (string)p.Value;
						// An empty value or one already equal to the marker is not written again,
						// so the entity keeps its current value for that property. A non-string
						// value makes the cast throw.
						if (!string.IsNullOrEmpty(val) && val != "UkVTQ082NA==")
						{
							byte[] bytes = System.Convert.FromBase64String((string)p.Value);
							using(var ws = BlobStore.OpenCreate(config, entity.EntityName, entity.Id))
							{
								ws.Write(bytes, 0, bytes.Length);
							} 

							// The size is stored only if the metadata actually has the file size
							// property.
							MetaProperty filesizeProp = meta.FindProperty(Metadata.GetFileSizeProperty(meta));
							if(filesizeProp != null)
								entity.TrySetValue(filesizeProp.Name, bytes.Length);
							entity.TrySetValue(name, "AAAA");
							// The final value equals the marker checked above, so applying the
							// same JSON again skips the blob write.
							entity.TrySetValue(name, "UkVTQ082NA==");
						}
					}
					else
					{
						// The TrySetValue result is not checked here, whereas Parse throws when
						// setting fails.
						entity.TrySetValue(name, p.Value);
					}
				}
			}
		}

		/// <summary>
		/// Parses the header and, only when updateProps is true, the property values. entityType is
		/// set before this method returns, possibly before the callback runs. The online state
		/// passed to CreateEntity comes from isOnlineForce, or from the configuration when that key
		/// is absent. The parsed isOnline value is not used.
		/// </summary>
		public static void DeserializeFromJSON(string jsonData, bool updateProps, out string entityType, 
				Action<DynamicEntity, string> callback)
		{
			Dictionary<string, object> properties = updateProps ? new Dictionary<string, object>() : null;
			string entityName;
			Guid? id;
			bool isNew, forceDirty;
			bool? isOnline, isOnlineForce;

			using(var reader = CreateReader(jsonData))
			{
				DeserializeFromJSON(reader, new EntityNameTable(reader.NameTable),
					out entityName, out id, out isNew, out isOnline, out isOnlineForce, out forceDirty, out entityType, properties);
			}

			// When forceDirty is set, a successful result gets its dirty flags reset to just the
			// keys present in the JSON. For example, properties {name, telephone1} give IsDirty
			// false, then only those two indices are marked dirty.
			if(properties != null && forceDirty)
			{
				// The old delegate is copied first because the lambda captures the variable
				// callback. Calling callback inside it would call the lambda itself.
				var originalCallback = callback;

				callback = (e, s) =>
				{
					if(s == null)
					{
						e.IsDirty = false;
						foreach(var pn in properties.Keys)
						{
							int index;
							if(e.TryGetPropertyIndex(pn, out index))
								e.SetPropertyDirty(index, true);
						}

					}

					originalCallback(e, s);
				};
			}

			CreateEntity(entityName, id, isNew,
				isOnlineForce.HasValue ? isOnlineForce.Value : Configuration.Instance.IsOnline,
					properties, callback);
		}

		/// <summary>
		/// Encodes the text as UTF-8 for the JSON reader. The root becomes an element named "root",
		/// object members become elements named by their keys, and array entries become "item"
		/// elements. Max quotas lift the reader's size and depth limits.
		/// </summary>
		private static XmlDictionaryReader CreateReader(string jsonData)
		{
			var buffer = System.Text.Encoding.UTF8.GetBytes(jsonData);
			return System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(
				buffer, XmlDictionaryReaderQuotas.Max);
		}

		/// <summary>
		/// Reads one JSON object, from its start element to its end element, leaving the reader
		/// just past it. Header values are matched against the name table. The "properties" member
		/// is handed to ReadArray, which looks up metadata by the entity name read so far. For that
		/// reason "entity" or "entityName" must appear before "properties" in the JSON.
		/// </summary>
		private static void DeserializeFromJSON(XmlDictionaryReader reader, EntityNameTable nameTable, out string entityName, out Guid? id, out bool isNew, out bool? isOnline, out bool? isOnlineForce, out bool forceDirty, out string jsEntityType, Dictionary<string, object> properties, DynamicRepository repo = null)
		{
			isNew = false;
			isOnline = null;
			isOnlineForce = null;
			id = null;
			entityName = null;
			// Type name reported when the JSON has no "type" member.
			jsEntityType = "MobileCRM.DynamicEntity";
			forceDirty = false;

			reader.ReadStartElement(); // start root
			while(reader.NodeType != XmlNodeType.EndElement)
			{
				string name = reader.LocalName;
				reader.ReadStartElement();
				if(reader.HasValue)
				{
					if (nameTable.Name.Equals(name) || nameTable.Name2.Equals(name))
					{
						entityName = reader.ReadContentAsString();
					}
					else if (nameTable.Id.Equals(name))
					{
						id = reader.ReadContentAsGuid();
					}
					else if (nameTable.Type.Equals(name))
					{
						jsEntityType = reader.ReadContentAsString();
					}
					else if (nameTable.IsNew.Equals(name))
					{
						isNew = reader.ReadContentAsBoolean();
					}
					else if (nameTable.IsOnline.Equals(name))
					{
						isOnline = reader.ReadContentAsBoolean();
					}
					else if (nameTable.IsOnlineForce.Equals(name))
					{
						isOnlineForce = reader.ReadContentAsBoolean();
					}
					else if (nameTable.PrimaryName.Equals(name))
					{
						// The primary name is read and discarded, so that ReadEndElement below
						// finds the member's end tag.
						reader.ReadContentAsString();
					}
					else if(name == "forceDirty")
					{
						forceDirty = reader.ReadContentAsBoolean();
					}
				}
				else if(!reader.IsEmptyElement && nameTable.Properties.Equals(name))
				{
					if(properties == null)
					{
						// With properties not requested, the content is skipped instead of parsed.
						reader.Skip();
					}
					else
					{
						MetaEntity metaEntity;
						if(!Metadata.Entities.TryGetValue(entityName, out metaEntity))
							throw new ArgumentException("Unknown entity name", entityName);

						ReadArray(reader, metaEntity, null, properties, repo);
					}
				}
				reader.ReadEndElement();
			}
			reader.ReadEndElement(); // end root
		}

		/// <summary>
		/// Reads a root JSON array, with one entity object per item. Each item goes through the
		/// header parser with the repository supplied, so repository attribute names resolve. A
		/// fresh instance then gets the parsed id as its primary key, plus the parsed properties.
		/// The cast throws if CreateNewInstance returns a different type.
		/// </summary>
		public static List<TDynamicEntity> DeserializeFromJSONArray<TDynamicEntity>(
				DynamicRepository repository, string jsonData)
			where TDynamicEntity : DynamicEntity
		{
			var rv = new List<TDynamicEntity>();

			using(XmlDictionaryReader reader = CreateReader(jsonData))
			{
				var nameTable = new EntityNameTable(reader.NameTable);
				reader.ReadStartElement(); // start root
				// Each call of the header parser consumes a whole item element, start and end tags
				// included, so the loop ends at the root's end tag.
				while(reader.NodeType != XmlNodeType.EndElement)
				{
					bool isNew, forceDirty;
					bool? isOnline, isOnlineForce;
					Guid? id;
					string entityName, jsEntityType;

					var properties = new Dictionary<string, object>();
					DeserializeFromJSON(reader, nameTable, out entityName, out id, out isNew, out isOnline, out isOnlineForce,
						out forceDirty, out jsEntityType, properties, repository);

					var newEntity = (TDynamicEntity) repository.CreateNewInstance();

					newEntity.TrySetValue(repository.MetaEntity.PrimaryKeyName, id);

					foreach(var item in properties)
						newEntity.TrySetValue(item.Key, item.Value);

					// A missing isOnline counts as offline.
					newEntity.IsOnline = isOnline.HasValue ? isOnline.Value : false;
					// it is loaded from server and should be in the same state as one got from Finder
					newEntity.MarkLoaded();
					// Read after MarkLoaded, from the value the JSON supplied for modifiedon, if
					// any.
					newEntity.LoadedModifiedOn = newEntity.TryGetValue<DateTime?>("modifiedon");
					rv.Add(newEntity);
				}
				reader.ReadEndElement(); // end root
			}
			return rv;
		}

		/// <summary>
		/// Updates an existing entity from JSON. The XmlReader must be an XmlDictionaryReader, or
		/// the cast throws. Once an entity name or id in the JSON differs from the entity's own,
		/// every remaining member is skipped up to the root's end. So a header that comes after
		/// "properties" cannot stop the update.
		/// </summary>
		public static void Parse(XmlReader xmlReader, DynamicEntity entity)
		{
			XmlDictionaryReader reader = (XmlDictionaryReader) xmlReader;
			bool skipEntity = false;
			reader.ReadStartElement(); // start root
			while(reader.NodeType != XmlNodeType.EndElement)
			{
				if(skipEntity)
				{
					reader.Skip();
					continue;
				}

				string name = reader.LocalName;
				reader.ReadStartElement();
				if(reader.HasValue)
				{
					if(EntityNameKey.Equals(name) || EntityName2Key.Equals(name))
					{
						var sn = reader.ReadContentAsString();
						// Entity name comparison is case-sensitive.
						skipEntity = !entity.EntityName.Equals(sn);
					}
					else if(EntityIdKey.Equals(name))
					{
						var sn = reader.ReadContentAsGuid();
						skipEntity = !entity.Id.Equals(sn);
					}
					else
						reader.Skip();
				}
				else if(reader.NodeType != XmlNodeType.EndElement)
				{
					if(EntityPropertiesKey.Equals(name))
					{
						MetaEntity metaEntity;
						if(!Metadata.Entities.TryGetValue(entity.EntityName, out metaEntity))
							throw new ArgumentException("Unknown entity name", entity.EntityName);

						Dictionary<string, object> properties = new Dictionary<string, object>();
						ReadArray(reader, metaEntity, entity, properties);
						foreach(var kvp in properties)
						{
							object oldValue;
							object newValue = kvp.Value;
							// A value is written only when the entity lacks it or holds a
							// different one. Boxed values compare by type and value, so int 5
							// matches int 5 but not long 5.
							if(!entity.TryGetValue(kvp.Key, out oldValue) || !object.Equals(oldValue, newValue))
							{
								if(!entity.TrySetValue(kvp.Key, newValue))
									throw new ArgumentException(string.Format("Error updating {0}.{1}", entity.EntityName, kvp.Key));
							}
						}
					}
					else
						reader.Skip();
				}
				reader.ReadEndElement();
			}
			reader.ReadEndElement(); // end root
		}

		/// <summary>
		/// returns true if the reader has a value other than "null";
		/// a "null" value is consumed
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		private static bool NonEmptyValue(this XmlDictionaryReader reader)
		{
			// An element with no text value returns false without consuming anything, so callers
			// treat it as absent.
			if (reader.HasValue)
			{
				if (reader.Value != "null")
				{
					return true;
				}

				reader.ReadContentAsString();
			}

			return false;
		}

		/// <summary>
		/// Reads a root array whose items are plain property maps with no header. Each item becomes
		/// a new DynamicEntity of the given name. Null or empty input yields an empty list, and an
		/// unknown entity name throws before any reading.
		/// </summary>
		public static IEnumerable<DynamicEntity> DeserializeFromJSON(string entityName, string jsonData)
		{
			List<DynamicEntity> entities = new List<DynamicEntity>();
			if(!string.IsNullOrEmpty(jsonData))
			{
				MetaEntity metaEntity;
				if(!Metadata.Entities.TryGetValue(entityName, out metaEntity))
					throw new ArgumentException("Unknown entity name", entityName);

				var jsonReader = JsonFactory.CreateReader(jsonData);
				using(XmlDictionaryReader reader = jsonReader as XmlDictionaryReader)
				{
					reader.ReadStartElement(); // start root
					while(reader.NodeType != XmlNodeType.EndElement)
					{
						DynamicEntity entity = new DynamicEntity(entityName);
						Dictionary<string, object> properties = new Dictionary<string, object>();
						reader.ReadStartElement();
						ReadArray(reader, metaEntity, entity, properties);
						reader.ReadEndElement();
						foreach(var kvp in properties)
							entity.TrySetValue(kvp.Key, kvp.Value);
						entities.Add(entity);
					}
				}
			}
			return entities;
		}

		/// <summary>
		/// Reads members until the end of the current object, typing each by metadata. The lookup
		/// order is metadata property, then repository property by full name, then the entity's
		/// custom property type, which counts as nullable. Unmatched names starting with "_" are
		/// skipped, and any other unknown name throws. A value is stored when it is non-null or the
		/// property is nullable. So a JSON null for a non-nullable Integer leaves the key out, and
		/// the entity keeps its old value.
		/// </summary>
		private static void ReadArray(XmlDictionaryReader reader, MetaEntity metaEntity, DynamicEntity originalEntity, 
								Dictionary<string, object> dict, DynamicRepository repo = null)
		{
			if(repo == null && originalEntity != null)
				repo = originalEntity.Repository;
			
			while(reader.NodeType != XmlNodeType.EndElement)
			{
				string name = reader.LocalName;
				MetaProperty metaProperty = metaEntity.FindProperty(name);
				if(metaProperty == null && repo != null)
				{
					// Linear search of the repository properties, done only for names unknown to
					// metadata.
					var attribute = repo.Properties.FirstOrDefault(f => f.FullName == name);
					if(attribute != null)
						metaProperty = attribute.MetaProperty;
				}

				CrmType pt;
				bool nullable;
				
				if(metaProperty != null)
				{
					pt = metaProperty.Type;
					nullable = metaProperty.IsNullable;
				}
				else if(originalEntity != null && originalEntity.TryGetCustomPropType(name, out pt))
				{
					nullable = true;
				}
				else if(name.StartsWith("_"))
				{
					// Skip consumes the whole member, end tag included, so the loop continues
					// without calling ReadEndElement.
					reader.Skip();
					continue;
				}
				else
				{
					throw new ArgumentException("Unexpected property name", name);
				}

				reader.ReadStartElement();
				object value = null;
				switch(pt)
				{
					case CrmType.Memo:
					case CrmType.String:
					case CrmType.EntityName:
						// An empty string member has no text node, so it yields null rather than
						// an empty string.
						if(reader.HasValue)
						{
							value = reader.ReadContentAsString();
						}
						break;

					case CrmType.Integer:
					case CrmType.Picklist:
					case CrmType.State:
					case CrmType.Status:
						// NonEmptyValue consumes a literal "null", leaving value null and the
						// reader at the end tag.
						if(reader.NonEmptyValue())
						{
							value = reader.ReadContentAsInt();

						}
						break;

					case CrmType.PrimaryKey:
					case CrmType.UniqueIdentifier:
						if(reader.NonEmptyValue())
						{
							value = reader.ReadContentAsGuid();

						}
						break;

					case CrmType.Boolean:
						if(reader.NonEmptyValue())
						{
							value = reader.ReadContentAsBoolean();

						}
						break;

					case CrmType.Customer:
					case CrmType.Lookup:
					case CrmType.Owner:
						// A reference is a nested object. An empty object yields null.
						if(!reader.IsEmptyElement)
						{
							value = ReadReference(reader);
						}
						break;

					case CrmType.DateTime:
						if(reader.NonEmptyValue())
						{
							DateTime val = reader.ReadContentAsDateTime();
							// UTC times are stored in local time. Local and unspecified times are
							// kept as read.
							if(val.Kind == DateTimeKind.Utc)
								val = val.ToLocalTime();
							value = val;
						}
						break;

					case CrmType.Decimal:
					case CrmType.Money:
						if(reader.NonEmptyValue())
						{
							value = reader.ReadContentAsDecimal();

						}
						break;

					case CrmType.Float:
					case CrmType.Double:
						if(reader.NonEmptyValue())
						{
							value = reader.ReadContentAsDouble();

						}
						break;

					case CrmType.BigInt:
						if(reader.NonEmptyValue()) 
						{
							value = reader.ReadContentAsLong();

						}
						break;

					case CrmType.PartyList:
						if(!reader.IsEmptyElement)
						{
							var list = new ActivityPartyList(null, metaProperty);
							ActivityPartySerializer.DeserializePartyList(reader, list, false);
							value = list;
						}
						break;

					case CrmType.PicklistArray:
						if(reader.NonEmptyValue())
						{
							value = reader.ReadContentAsString();

						}
						break;

					default:
						// Nested objects or arrays of other types are skipped, and their value
						// stays null.
						if(!reader.HasValue && !reader.IsEmptyElement)
						{
							reader.Skip();
						}
						else if(reader.NonEmptyValue())
						{
							value = reader.ReadContentAsObject();

						}
						break;
				}

				// value !=null => we need to set the value
				// nullable => we need to set null
				if(value != null || nullable)
				{
					// A repeated member name overwrites the earlier entry, so the last occurrence
					// wins.
					dict[name] = value;
				}
				reader.ReadEndElement();
			}
		}

		/// <summary>
		/// Reads a reference object's entityName, id and primaryName members. Any other member with
		/// a value is skipped, and nested members are skipped to their end. Only "entityName" names
		/// the entity here, not "entity".
		/// </summary>
		private static IReference ReadReference(XmlDictionaryReader reader)
		{
			Guid value = Guid.Empty;
			string entityName = null;
			string primaryName = null;

			while(reader.NodeType != XmlNodeType.EndElement)
			{
				string name = reader.LocalName;
				reader.ReadStartElement();
				if(reader.HasValue)
				{
					if(string.Compare(name, EntityName2Key) == 0)
					{
						entityName = reader.ReadContentAsString();
					}
					else if(string.Compare(name, EntityIdKey) == 0)
					{
						value = reader.ReadContentAsGuid();
					}
					else if(string.Compare(name, EntityPrimaryName) == 0)
					{
						primaryName = reader.ReadContentAsString();
					}
					else reader.Skip();
				}
				else
				{
					while(reader.NodeType != XmlNodeType.EndElement)
						reader.Skip();
				}
				reader.ReadEndElement();
			}
			// A reference is built only with a non-empty id and an entity name. For example,
			// {"entityName":"account","id":...} gives a reference with a null primary name. A
			// missing entityName gives null.
			if(!Guid.Empty.Equals(value) && entityName != null)
				return new Reference(value, entityName, primaryName);
			else
				return null;
		}

		#region Serialize

		/// <summary>
		/// Produces JavaScript source, not plain JSON, because the output is a constructor call.
		/// </summary>
		public static string SerializeToJSON(this DynamicEntity entity, string jsType)
		{
			StringBuilder sb = new StringBuilder(1000);
			_SerializeToJSON(entity, jsType, sb);
			return sb.ToString();
		}

		private static void _SerializeToJSON(DynamicEntity entity, string jsType, StringBuilder sb)
		{
			// A new entity is wrapped in an immediately invoked function, which sets isNew on the
			// constructed object and returns it.
			if(entity.IsNew)
			{
				sb.Append("((function(){var e=");
			}

			MetaEntity me = entity.Meta;
			object val;
			// A missing primary key appends nothing, giving '' as the id argument.
			string idval = entity.TryGetValue(me.PrimaryKeyName, out val) ? ((Guid) val).ToString() : null;
			string name = entity.TryGetValue(me.PrimaryFieldName, out val) ? (string) val : null;
			if(String.IsNullOrEmpty(jsType))
			{
				sb.Append("new MobileCRM.DynamicEntity('");
				sb.Append(entity.EntityName).Append("','").Append(idval).Append("',");
				// The name is placed raw inside single quotes only when JsonFactory reports it
				// needs no escaping.
				if(JsonFactory.NeedsStringify(name))
				{
					sb.Append(EncodeJsonString(name));
				}
				else
				{
					sb.Append('\'').Append(name).Append('\'');
				}
				sb.Append(',');
			}
			else
			{
				// With a caller-supplied type, the name always goes through EncodeJsonString.
				sb.Append("new ").Append(jsType).Append("('").Append(entity.EntityName).Append("','").Append(idval).Append("',").Append(EncodeJsonString(name)).Append(',');
			}
			MyJsonWriter.SerializeProperties(entity, sb);
			// The last constructor argument is the entity's online flag.
			sb.Append(entity.IsOnline ? ",true)" : ",false)");

			if(entity.IsNew)
			{
				sb.Append(";e.isNew=true;return e;})())");
			}
		}

		/// <summary>
		/// Calls StringifyText with a single quote as the delimiter argument.
		/// </summary>
		internal static string EncodeJsonString(string str)
		{
			return JsonFactory.StringifyText(str, '\'', true, false);
		}

		/// <summary>
		/// Appends one object literal's members to a shared StringBuilder. The hasElement flag
		/// makes WriteStartElement put a comma before every member except the first.
		/// SerializeProperties is the only entry point.
		/// </summary>
		private class MyJsonWriter
		{
			StringBuilder sb;
			bool hasElement;

			void WriteStartElement(string name)
			{
				if (!hasElement)
				{
					hasElement = true;
				}
				else
				{
					this.sb.Append(',');
				}
				WriteString(name);
				this.sb.Append(':');
			}

			void WriteString(string str)
			{
				if (JsonFactory.NeedsStringify(str))
				{
					this.sb.Append(JsonFactory.StringifyText(str, '"', true, false));
				}
				else
				{
					this.sb.Append('"').Append(str).Append('"');
				}
			}

			void WriteRaw(string str)
			{
				this.sb.Append(str);
			}

			MyJsonWriter(StringBuilder sb)
			{
				this.sb = sb;
			}

			/// <summary>
			/// Writes a reference as a MobileCRM.Reference constructor call. The entity name and id
			/// are inserted unescaped, and a primary name is written as a double-quoted string.
			/// </summary>
			static void SerializeToJSON(IReference reference, MyJsonWriter writer)
			{
				StringBuilder sb = writer.sb;
				string primaryName = reference.PrimaryName;
				if(primaryName == null)
					sb.Append("new MobileCRM.Reference('").Append(reference.EntityName).Append("','").Append(reference.Id.ToString()).Append("',null)");
				else
				{
					sb.Append("new MobileCRM.Reference('").Append(reference.EntityName).Append("','").Append(reference.Id.ToString()).Append("',");
					writer.WriteString(primaryName);
					sb.Append(')');
				}
			}

			/// <summary>
			/// Writes one member, dispatching on the value's runtime type in this order: string,
			/// DateTime, reference, reference list, string list, bool, other.
			/// </summary>
			static void MyWriteObject(MyJsonWriter writer, string name, object value)
			{
				writer.WriteStartElement(name);
				if (value == null)
				{
					writer.WriteRaw("null");
				}
				else
				{
					
					if (value is string)
					{
						writer.WriteString((string)value);
					}
					else if (value is DateTime)
					{
						string s = ((DateTime)value).ToJson();
						
						writer.WriteRaw(s);
					}
					else if (value is IReference)
					{
						SerializeToJSON((IReference)value, writer);
					}
					else if (value is IList<IReference>)
					{
						writer.WriteRaw("[");
						int count = 0;
						foreach (IReference reference in ((IList<IReference>)value))
						{
							// Null references are dropped, and count only grows for written items.
							// So a list of r1, null, r2 gives two entries with one comma.
							if (null != reference)
							{
								if (count++ > 0)
								{
									writer.WriteRaw(",");
								}
								SerializeToJSON(reference, writer);
							}
						}
						writer.WriteRaw("]");
					}
					else if (value is IList<string>)
					{
						writer.WriteRaw("[");
						int count = 0;
						foreach (string s in ((IList<string>)value))
						{
							// Null strings are kept in place as the literal null.
							if (count++ > 0)
							{
								writer.WriteRaw(",");
							}
							if (s != null)
							{
								writer.WriteString(s);
							}
							else
							{
								writer.WriteRaw("null");
							}
						}
						writer.WriteRaw("]");
					}
					else if (value is bool)
					{
						writer.WriteRaw((bool)value ? "true" : "false");
					}
					else
					{
						string strValue = System.Convert.ToString(value, CultureInfo.InvariantCulture);
						TypeCode tc = value.GetType().GetTypeCode();
						// TypeCodes SByte through Decimal cover the integer, float, double and
						// decimal types, written unquoted in invariant culture, so 1.5m gives 1.5.
						// Char, Guid and other types fall to the quoted string branch.
						if (tc >= TypeCode.SByte && tc <= TypeCode.Decimal)
						{
							writer.WriteRaw(strValue);
						}
						else
						{
							writer.WriteString(strValue);
						}
					}
				}
			}

			/// <summary>
			/// Repository properties are read by index, then the entity's custom properties are
			/// appended in the same object.
			/// </summary>
			public static void SerializeProperties(DynamicEntity entity, StringBuilder sb)
			{
				var writer = new MyJsonWriter(sb);
				writer.WriteRaw("{");
				var properties = entity.Repository.Properties;
				int count = properties.Count;
				for (int p = 0; p < count; p++)
				{
					string name = properties[p].FullName;
					object value = entity.GetPropertyValue(p, false);
					MyWriteObject(writer, name, value);
				}
				if (entity.CustomProperties != null)
				{
					foreach (var pair in entity.CustomProperties)
					{
						MyWriteObject(writer, pair.Key, pair.Value);
					}
				}
				writer.WriteRaw("}");
			}
		}

		/// <summary>
		/// Format is matched case-insensitively. "JSON" gives property objects, "DynamicEntities"
		/// gives constructor expressions, and "XML" gives the XML text encoded as a string literal.
		/// Anything else, including null, gives an array of value arrays.
		/// </summary>
		public static string SerializeEntityQuery(this IEnumerable<DynamicEntity> query, string format, bool withTypes = false)
		{
			if (String.Compare(format, "JSON", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return SerializeQueryToJson(query, withTypes);
			}

			if (String.Compare(format, "DynamicEntities", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return SerializeAsEntities(query);
			}

			if (String.Compare(format, "XML", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return EncodeJsonString(SerializeToXml(query));
			}

			return SerializeToJsonArray(query);
		}

		/// <summary>
		/// Writes each entity as an array of its values in enumeration order. A null is written as
		/// raw null typed as a number. References go through ReferenceJsonSerializer, and other
		/// values are written raw as invariant-culture text.
		/// </summary>
		private static string SerializeToJsonArray(this IEnumerable<DynamicEntity> entities)
		{
			using(MemoryStream stream = new MemoryStream())
			{
				// The false argument leaves the stream open when the writer is disposed, so it can
				// be rewound and read below.
				using(XmlDictionaryWriter xw = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonWriter(stream, System.Text.Encoding.UTF8, false))
				{
					xw.WriteStartElement("root");
					xw.WriteAttributeString(EntityTypeKey, "array");
					foreach(var entity in entities)
					{
						xw.WriteStartElement("item");
						xw.WriteAttributeString(EntityTypeKey, "array");
						foreach(var p in entity)
						{
							xw.WriteStartElement("item");
							if(p == null)
							{
								xw.WriteAttributeString(EntityTypeKey, "number");
								xw.WriteRaw("null");
							}
							else
							{
								var r = p as IReference;
								if(r != null)
								{
									ReferenceJsonSerializer.SerializeToJSON(r, xw);
								}
								else
								{
									var l = p as IList<IReference>;
									if(l != null)
									{
										ReferenceJsonSerializer.SerializeToJSON(l, xw);
									}
									else
									{
										var s = System.Convert.ToString(p, CultureInfo.InvariantCulture);
										xw.WriteRaw(s);
									}
								}
							}
							xw.WriteEndElement();
						}
						xw.WriteEndElement();
					}
					xw.WriteEndElement();
					xw.Flush();
				}
				// Rewinds to read back what the writer flushed.
				stream.Position = 0;

				using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
				{
					return sr.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Writes each entity as a JSON object keyed by property full name. Null values are left
		/// out entirely. i tracks the value index alongside Properties. With withTypes, references
		/// become nested objects, and booleans and numbers carry a type attribute so they are
		/// written unquoted. Without it, values are written raw as invariant-culture text.
		/// </summary>
		private static string SerializeQueryToJson(this IEnumerable<DynamicEntity> query, bool withTypes = false)
		{
			using(MemoryStream stream = new MemoryStream())
			{
				using(XmlDictionaryWriter xw = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonWriter(stream, System.Text.Encoding.UTF8, false))
				{
					xw.WriteStartElement("root");
					xw.WriteAttributeString(EntityTypeKey, "array");
					foreach(DynamicEntity entity in query)
					{
						xw.WriteStartElement("item");
						xw.WriteAttributeString(EntityTypeKey, "object");
						int i = 0;
						foreach(var p in entity.Repository.Properties)
						{
							var value = entity[i++];
							if(value != null)
							{
								string name = p.FullName;
								var v = value as IReference;
								xw.WriteStartElement(name);
								if(v != null)
								{
									if(withTypes)
									{
										SerializeToJsonObject(v, xw);
									}
									else
									{
										ReferenceJsonSerializer.SerializeToJSON(v, xw);
									}
								}
								else
								{
									if(withTypes)
									{
										var tc = value.GetType().GetTypeCode();
										if(tc == TypeCode.Boolean)
										{
											xw.WriteAttributeString(EntityTypeKey, "boolean");
										}
										else if(tc >= TypeCode.SByte && tc <= TypeCode.Decimal)
										{
											xw.WriteAttributeString(EntityTypeKey, "number");
										}
										// Guids are turned into text before being written.
										xw.WriteValue(value is Guid ? value.ToString() : value);
									}
									else
									{
										var s = System.Convert.ToString(value, CultureInfo.InvariantCulture);
										xw.WriteRaw(s);
									}
								}
								xw.WriteEndElement();
							}
						}
						xw.WriteEndElement();
					}
					xw.WriteEndElement();
					xw.Flush();
				}
				stream.Position = 0;

				using (var sr = new StreamReader(stream, Encoding.UTF8))
				{
					return sr.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Writes a reference as a typed object with entityName, id and primaryName members.
		/// </summary>
		private static void SerializeToJsonObject(this IReference reference, XmlDictionaryWriter writer)
		{
			writer.WriteAttributeString(EntityTypeKey, "object");
			writer.WriteElementString(EntityName2Key, reference.EntityName);
			writer.WriteElementString(EntityIdKey, reference.Id.ToString());
			writer.WriteElementString(EntityPrimaryName, reference.PrimaryName);
		}

		/// <summary>
		/// Joins constructor expressions into an array literal. The trailing comma is replaced by
		/// the closing bracket, so two entities give [e1,e2] and no entities give [].
		/// </summary>
		private static string SerializeAsEntities(this IEnumerable<DynamicEntity> entities)
		{
			StringBuilder sb = new StringBuilder("[");
			foreach(DynamicEntity entity in entities)
			{
				_SerializeToJSON(entity, null, sb);
				sb.Append(',');
			}
			int length = sb.Length;
			if(length > 1)
				sb[length - 1] = ']';
			else
				sb.Append(']');
			return sb.ToString();
		}

		/// <summary>
		/// Builds a resultset with morerecords "0", one result element per entity and one child per
		/// property. A null value leaves an empty element.
		/// </summary>
		private static string SerializeToXml(this IEnumerable<DynamicEntity> entities)
		{
			StringBuilder sb = new StringBuilder();
			using (var w = XmlWriter.Create(sb))
			{
				w.WriteStartElement("resultset");
				w.WriteAttributeString("morerecords", "0");

				foreach (DynamicEntity entity in entities)
				{
					w.WriteStartElement("result");
					int i = 0;
					foreach (var p in entity.Repository.Properties)
					{
						w.WriteStartElement(p.FullName);
						var value = entity[i++];

						if (value is IReference)
						{
							var er = (IReference) value;
							MetaEntity me;
							// The object type code attribute is written only when the referenced
							// entity is known to metadata.
							if (Metadata.Entities.TryGetValue(er.EntityName, out me))
								w.WriteAttributeString(EntityTypeKey,
									me.ObjectTypeCode.ToString(CultureInfo.InvariantCulture));

							w.WriteAttributeString(EntityNameKey, er.EntityName);
							w.WriteAttributeString(EntityPrimaryName, er.PrimaryName);
							w.WriteString(er.Id.ToString());
						}
						else if (value != null)
						{
							w.WriteValue(value is Guid ? value.ToString() : value);
						}
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
				w.WriteEndElement();
				w.Flush();
			}
			return sb.ToString();
		}

		#endregion

	}

	#endregion
}
