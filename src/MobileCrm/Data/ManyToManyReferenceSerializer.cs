/*
 * Parses a JSON string describing a many-to-many association into an entity name, the second
 * reference's property, two references and a create flag. The return value reports whether the
 * data is complete.
 */
using Renvaren.Data;
using System.Text;
using System.Xml;
using System.Runtime.Serialization.Json;

namespace MobileCrm.Data
{
	public static class ManyToManyReferenceSerializer
	{
		public static bool DeserializeFromJSON(string jsonData, out string entityName, out string ref2Property, out IReference ref1, out IReference ref2, out bool create)
		{
			entityName = ref2Property = null;
			ref1 = ref2 = null;
			bool? createFlag = null;
			// XmlDictionaryReaderQuotas.Max lifts the reader's size limits for this input.
			using (var stringReader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(jsonData), XmlDictionaryReaderQuotas.Max))
			{
				var nameTable = stringReader.NameTable;
				var serlen = nameTable.Add("entityName");
				var serpr = nameTable.Add("ref2Property");
				var serrf1 = nameTable.Add("ref1");
				var serrf2 = nameTable.Add("ref2");
				var sercr = nameTable.Add("create");

				stringReader.ReadStartElement();
				while (stringReader.NodeType != XmlNodeType.EndElement)
				{
					string propertyName = stringReader.LocalName;
					// The reference serializer reads the whole ref1 or ref2 property itself, so no
					// end element is read for it here.
					if (propertyName == serrf1)
						ref1 = ReferenceJsonSerializer.DeserializeFromJSON(stringReader);
					else if (propertyName == serrf2)
						ref2 = ReferenceJsonSerializer.DeserializeFromJSON(stringReader);
					else
					{
						stringReader.ReadStartElement();
						if (stringReader.HasValue)
						{
							if (propertyName == serlen)
								entityName = stringReader.ReadContentAsString();
							else if (propertyName == serpr)
								ref2Property = stringReader.ReadContentAsString();
							else if (propertyName == sercr)
								createFlag = stringReader.ReadContentAsBoolean();
							else
								stringReader.Skip();
						}
						else if (!stringReader.IsEmptyElement)
							stringReader.Skip();
						stringReader.ReadEndElement();
					}
				}
				stringReader.ReadEndElement();
			}
			// Success needs the create flag plus entityName, ref1 and ref2, while ref2Property may
			// stay null. Without create the method returns false and sets create to false, even
			// when everything else is present.
			if (createFlag != null)
			{
				create = (bool)createFlag;
				return entityName != null && ref1 != null && ref2 != null;
			}
			create = false;
			return false;
		}
	}
}
