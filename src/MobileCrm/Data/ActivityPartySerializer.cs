/*
 * Turns JSON-shaped data into ActivityParty objects. One path builds a single party from an
 * already parsed dictionary, on top of a deserialized reference. The other walks a JSON array
 * through an XmlDictionaryReader and fills an ActivityPartyList with one party per object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Runtime.Serialization.Json;
using Renvaren.Data;

namespace MobileCrm.Data
{

	public static class ActivityPartySerializer
	{
		public static ActivityParty DeserializeFromJsonObject(IDictionary<string, object> jsonObj)
		{
			var reference = ReferenceJsonSerializer.DeserializeFromJsonObject(jsonObj);
			// A party needs both a reference and a typeCode. If either is missing the method
			// returns null rather than throwing.
			if (reference != null && jsonObj.TryGetValue("typeCode", out var participationType))
			{
				jsonObj.TryGetValue("label", out var label);
				// The label overrides the reference's primary name. When label is absent,
				// TryGetValue leaves it null and the primary name is used.
				var p = new ActivityParty(reference.Id, reference.EntityName, participationType, (string)label ?? reference.PrimaryName);
				if (jsonObj.TryGetValue("addressUsed", out var addressUsed))
					p.AddressUsed = (string)addressUsed;
				// Only the text "true", in any casing, marks a direct party, so values such as "1"
				// or "yes" give false.
				if (jsonObj.TryGetValue("isDirectParty", out var isDirect))
					p.IsDirectParty = 0 == string.Compare("true", (string)isDirect, StringComparison.OrdinalIgnoreCase);
					
				return p;
			}
			return null;
		}

		public static void DeserializePartyList(XmlReader xmlReader, ActivityPartyList list, bool readStartElement = true)
		{
			// The cast needs a dictionary reader, such as one made by JsonReaderWriterFactory, and
			// any other XmlReader throws InvalidCastException.
			var jsonReader = (XmlDictionaryReader)xmlReader;
			// The list is emptied first, so afterwards it holds only the parties read here.
			list.Clear();
			// Pass false when the caller has already consumed the array's start element. The
			// matching end element is then also left for the caller.
			if (readStartElement)
				jsonReader.ReadStartElement();
			while (jsonReader.NodeType != XmlNodeType.EndElement)
			{
				Guid id = Guid.Empty;
				string logicalName = null;
				string primaryName = null;
				string addressUsed = null;

				//object
				jsonReader.ReadStartElement();
				// An object whose value is an empty string has no properties, so the loop is
				// skipped and a party is built from the defaults.
				if (!jsonReader.HasValue || jsonReader.Value != string.Empty)
				{
					while (jsonReader.NodeType != XmlNodeType.EndElement)
					{
						string propName = jsonReader.LocalName;
						jsonReader.ReadStartElement();
						if (jsonReader.HasValue)
						{
							if (propName == "entityName" || propName == "entity")
								logicalName = jsonReader.ReadContentAsString();
							else if (propName == "id")
								id = jsonReader.ReadContentAsGuid();
							else if (propName == "primaryName")
								primaryName = jsonReader.ReadContentAsString();
							else if (propName == "addressUsed")
								addressUsed = jsonReader.ReadContentAsString();
							else
								jsonReader.Skip();
						}
						else
						{
							// A property without a value must be empty, and anything nested inside
							// it is rejected.
							if (jsonReader.NodeType != XmlNodeType.EndElement)
								throw new ArgumentException("Unable to parse reference object");
						}
						jsonReader.ReadEndElement(); //property
					}
				}
				jsonReader.ReadEndElement(); //object
				// Missing fields keep their defaults, so an object without id gets Guid.Empty.
				// Every party takes the list's participation type.
				var party = ActivityParty.Create(id, logicalName, list.ParticipationType, primaryName, addressUsed);
				list.Add(party);
			}
			if (readStartElement)
				jsonReader.ReadEndElement();
		}
	}
}
