/*
 * Converts references between JSON and objects. The string and XmlReader overloads of
 * DeserializeFromJSON read a JSON object through the XML-based JSON reader of
 * System.Runtime.Serialization.Json, where each property appears as an element; they accept
 * "entity" or "entityName", "id" and "primaryName" and build a lazily named Reference.
 * DeserializeFromJsonObject does the same from a parsed dictionary but reads only "entityName".
 * Serialization emits JavaScript constructor text, new MobileCRM.Reference(...), rather than plain
 * JSON data.
 */
using System;
using System.Collections.Generic;
using Renvaren.Data;
using System.Text;
using System.Xml;
using System.Runtime.Serialization.Json;

namespace MobileCrm.Data
{
	public static class ReferenceJsonSerializer
	{
		const string EntityNameKey = "entity";
		const string EntityName2Key = "entityName";
		const string IdKey = "id";
        const string PrimaryNameKey = "primaryName";

		public static Reference DeserializeFromJSON(string jsonData)
		{
			Reference reference = null;
			var input = Encoding.UTF8.GetBytes(jsonData);
			// XmlDictionaryReaderQuotas.Max lifts the reader's size limits for this input.
			using (var reader = JsonReaderWriterFactory.CreateJsonReader (input, XmlDictionaryReaderQuotas.Max))
            {
				XmlNameTable nameTable = reader.NameTable;
				string entityNameKey = nameTable.Add (EntityNameKey);
				string entityNameKey2 = nameTable.Add (EntityName2Key);
				string idKey = nameTable.Add (IdKey);
				Guid id = Guid.Empty;
				string entityName = null;
				string primaryName = null;

				reader.ReadStartElement ();
				while (reader.NodeType != XmlNodeType.EndElement) {
					string element = reader.LocalName;
					reader.ReadStartElement ();
					// A property whose content is not a text value, such as a nested object, is
					// skipped until its end element.
					if (!reader.HasValue) {
						while (reader.NodeType != XmlNodeType.EndElement) {
							reader.Skip ();
						}
					}
					else if (element == entityNameKey || element == entityNameKey2) {
						entityName = reader.ReadContentAsString ();
					}
					else if (element == idKey) {
						id = reader.ReadContentAsGuid ();
					}
					else if (element == PrimaryNameKey) {
						primaryName = reader.ReadContentAsString ();
					}
					else {
						// Unrecognized text properties are still consumed so that ReadEndElement
						// lands on the right node.
						reader.ReadContentAsString ();
					}
					reader.ReadEndElement ();
				}
				reader.ReadEndElement ();
				// Without an entity name no reference is built; a missing id leaves Guid.Empty.
				if (entityName != null)
					reference = new Reference (id, entityName, primaryName, true);
            }
			return reference;
		}

		public static IReference DeserializeFromJSON(XmlReader xmlReader)
		{
			// The cast requires an XmlDictionaryReader, such as one from JsonReaderWriterFactory.
			XmlDictionaryReader reader = (XmlDictionaryReader)xmlReader;
			Guid id = Guid.Empty;
			string entityName = null;
			string primaryName = null;

			reader.ReadStartElement ();
			// null entity reference   "{"guid":"00000000-0000-0000-0000-000000000000","logicalName":""}"
			bool isNullReference = reader.HasValue && reader.Value == string.Empty;
			if (!isNullReference) {
				while (reader.NodeType != XmlNodeType.EndElement) {
					string element = reader.LocalName;
					reader.ReadStartElement ();
					if (reader.HasValue) {
						if (EntityNameKey.Equals (element) || EntityName2Key.Equals (element)) {
							entityName = reader.ReadContentAsString ();
						} 
						else if (IdKey.Equals (element)) {
							id = reader.ReadContentAsGuid ();
						} 
						else if (PrimaryNameKey.Equals (element)) {
							primaryName = reader.ReadContentAsString ();
	                    } 
						else {
							reader.Skip ();
						}
	                } 
					else if (reader.NodeType != XmlNodeType.EndElement) {
						// Unlike the string overload, a property with no text value throws here
						// instead of being skipped.
						throw new ArgumentException ("Unable to parse reference object");
					}
					reader.ReadEndElement ();
				}
			}
			reader.ReadEndElement ();
			// Null only when neither an entity name nor an id was found; an id alone yields a
			// Reference whose entity name the constructor turns into "unknown".
			if (entityName == null && id.Equals (Guid.Empty))
				return null;
			return new Reference(id, entityName, primaryName, true);
		}

		public static Reference DeserializeFromJsonObject(IDictionary<string, object> jsonObj)
		{
			Reference result = null;
			if (jsonObj != null && jsonObj.Count > 0)
			{
                string entityName = JsonFactory.GetStringProperty(jsonObj, EntityName2Key);
                string id = JsonFactory.GetStringProperty(jsonObj, IdKey);
                if (!string.IsNullOrEmpty(entityName) && !string.IsNullOrEmpty(id))
                {
                    string primaryName = JsonFactory.GetStringProperty(jsonObj, PrimaryNameKey);
                    // new Guid throws FormatException for a malformed id; the reference is built
                    // eagerly, so a missing primary name becomes UnknownPrimaryName.
                    result = new Reference(new Guid(id), entityName, primaryName);
                }
			}
			return result;
		}

		public static string SerializeToJSON(this IReference reference)
		{
            // The entity and name go through EncodeJsonString while the Id is wrapped in single
            // quotes.
            return string.Format("new MobileCRM.Reference({0},'{1}',{2})", DynamicEntityJsonSerializer.EncodeJsonString(reference.EntityName), reference.Id.ToString(), DynamicEntityJsonSerializer.EncodeJsonString(reference.PrimaryName));
		}

		public static void SerializeToJSON(this IReference reference, XmlDictionaryWriter writer)
		{
			// The element is typed as a number and the constructor text is written raw, so the
			// output holds a JavaScript expression; a null primary name becomes the literal null.
			writer.WriteAttributeString("type", "number");
			string value;
            string primaryName = reference.PrimaryName;
			string entityName = DynamicEntityJsonSerializer.EncodeJsonString(reference.EntityName);
			if (primaryName == null)
			{
                value = "new MobileCRM.Reference(" + entityName + ",'" + reference.Id.ToString() + "',null)";
			}
			else
			{
                value = "new MobileCRM.Reference(" + entityName + ",'" + reference.Id.ToString();

                value += "'," + DynamicEntityJsonSerializer.EncodeJsonString(primaryName);
				value += ")";
			}

			writer.WriteRaw (value);
		}

		public static void SerializeToJSON(this IList<IReference> entityList, XmlDictionaryWriter writer)
		{
			writer.WriteAttributeString("type", "array");
			foreach (var item in entityList)
			{
				writer.WriteStartElement("item");
                // A null item is written as an empty item element.
                if (item != null)
                    item.SerializeToJSON(writer);
				writer.WriteEndElement();
			}
		}
	}
}
