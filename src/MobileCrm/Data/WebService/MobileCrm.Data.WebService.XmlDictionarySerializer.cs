/*
 * Converts between dictionaries and the key/value-pair XML used by XRM 2011 service contracts.
 * Deserialize reads a wrapper element whose children each hold a key element and then a typed
 * value element, and stores each value under its key. DeserializeAndDecomposeReferences does the
 * same but splits reference values into three entries. Both read values through ReadXmlTypedValue,
 * which picks a built-in reader from xsi:type and falls back to the overridable
 * ReadCustomXmlValue. Serialize writes the reverse shape; call WriteXmlNamespaces on an enclosing
 * element so the "d:" and "s:" prefixes used in type attributes resolve.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using Renvaren.Common;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.Data.WebService.Crm2011;
using System.Globalization;

namespace MobileCrm.Data.WebService
{
	public class XmlDictionarySerializer
	{
		/// <summary>
		/// The reader must be on the wrapper element. An empty wrapper is skipped and leaves the
		/// dictionary unchanged, and a repeated key overwrites the earlier value.
		/// </summary>
		public void Deserialize(XmlReader reader, string localName, string namespaceURI, IDictionary<string, object> dictionary) {
			if (reader.IsEmptyElement) {
				reader.Skip();
				return;
			}
			reader.ReadStartElement(localName, namespaceURI);
			// If input ends right after the start tag, this returns instead of entering the loop,
			// where ReadStartElement would be called on no node.
			if (reader.NodeType == XmlNodeType.None)
				return;
			while (reader.NodeType != XmlNodeType.EndElement) {
				// Each pass consumes exactly one pair element: its start tag, the key text, the
				// typed value, then its end tag, which leaves the reader on the next pair or on
				// the wrapper's end.
				reader.ReadStartElement();

				string name = reader.ReadElementContentAsString();
				object value = ReadXmlTypedValue(reader, "value");
				dictionary[name] = value;

				reader.ReadEndElement();
			}
			reader.ReadEndElement();
		}

		public void DeserializeAndDecomposeReferences(XmlReader reader, string localName, string namespaceURI, IDictionary<string, object> dictionary)
		{
			if (reader.IsEmptyElement)
			{
				reader.Skip();
				return;
			}

			reader.ReadStartElement(localName, namespaceURI);
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				reader.ReadStartElement();

				string name = reader.ReadElementContentAsString();
				object value = ReadXmlTypedValue(reader, "value");
				// Example: a reference stored under "parentid" gives "parentid" = its Id,
				// "parentidTarget" = its entity name and "parentidLabel" = its primary name.
				if (value is IReference)
				{
					IReference reference = (IReference) value;
					dictionary[name] = reference.Id;
					dictionary[name + "Target"] = reference.EntityName;
					dictionary[name + "Label"] = reference.PrimaryName;
				}
				else
				{
					dictionary[name] = value;
				}

				reader.ReadEndElement();
			}
			reader.ReadEndElement();
		}

		/// <summary>
		/// The prefix is dropped from xsi:type, so "d:int" and "int" both pick the int reader. An
		/// empty value element yields null.
		/// </summary>
		protected object ReadXmlTypedValue(XmlReader reader, string localName)
		{
			object value = null;
			if (reader.IsEmptyElement)
				reader.Skip();
			else
			{
				string attributeType = reader.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");

				int index = attributeType.IndexOf(':');
				string type = (index < 0) ? attributeType : attributeType.Substring(index + 1);

				if (!ReadBaseXmlValue(reader, type, out value))
					value = ReadCustomXmlValue(reader, type);
			}
			return value;
		}

		/// <summary>
		/// Each known type consumes the element. An unknown type returns false without reading
		/// anything, so ReadCustomXmlValue still finds the element. int and long parse with the
		/// invariant culture. boolean accepts only "true" or "false", in any case.
		/// </summary>
		private bool ReadBaseXmlValue(XmlReader reader, string type, out object value)
		{
			value = null;

			switch (type)
			{
				case "string": value = reader.ReadElementContentAsString(); break;
				case "int": value = Convert.ToInt32(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture); break;
				case "boolean": value = Convert.ToBoolean(reader.ReadElementContentAsString()); break;
				case "guid": value = new Guid(reader.ReadElementContentAsString()); break;
				case "dateTime":
					string dateTime = reader.ReadElementContentAsString();
					value = ICrmServiceHelper.DeserializeTime(dateTime);
					break;
				case "double": value = reader.ReadElementContentAsDouble(); break;
				case "decimal": value = reader.ReadElementContentAsDecimal(); break;
				case "base64Binary":
					string b64Binary = reader.ReadElementContentAsString();
					value = System.Convert.FromBase64String(b64Binary); break;
				case "long": value = Convert.ToInt64(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture); break;
				default: return false;
			}
			return true;
		}

		/// <summary>
		/// The default for types the base reader does not know skips the element and yields null;
		/// override it to support more types.
		/// </summary>
		protected virtual object ReadCustomXmlValue(XmlReader reader, string type)
		{
			reader.Skip();
			return null;
		}

		/// <summary>
		/// Writes the namespaces of an XRM service 2011.
		/// </summary>
		/// <param name="writer"></param>
		public void WriteXmlNamespaces(XmlWriter writer)
		{
			writer.WriteAttributeString("xmlns", "b", null, "http://schemas.microsoft.com/xrm/2011/Contracts");
			writer.WriteAttributeString("xmlns", "c", null, "http://schemas.datacontract.org/2004/07/System.Collections.Generic");
			writer.WriteAttributeString("xmlns", "i", null, "http://www.w3.org/2001/XMLSchema-instance");
			writer.WriteAttributeString("xmlns", "d", null, "http://www.w3.org/2001/XMLSchema");
			writer.WriteAttributeString("xmlns", "s", null, "http://schemas.microsoft.com/2003/10/Serialization/");
		}
		
		/// <summary>
		/// Each entry becomes one KeyValuePairOfstringanyType element inside the wrapper, written
		/// in the dictionary's enumeration order.
		/// </summary>
		public void Serialize(XmlWriter writer, string localName, string prefix, string namespaceURI, IDictionary<string, object> dictionary)
		{
			writer.WriteStartElement(localName, namespaceURI);

			foreach (var kv in dictionary)
			{
				WriteXmlDictionaryValue(writer, prefix, namespaceURI, kv.Key, kv.Value);
			}

			writer.WriteEndElement();
		}

		protected void WriteXmlDictionaryValue(XmlWriter writer, string prefix, string namespaceURI, string key, object value)
		{
			writer.WriteStartElement("KeyValuePairOfstringanyType", namespaceURI);

			writer.WriteElementString("key", "http://schemas.datacontract.org/2004/07/System.Collections.Generic", key);
			writer.WriteStartElement("value", "http://schemas.datacontract.org/2004/07/System.Collections.Generic");

			WriteXmlDictionaryValue(writer, prefix, namespaceURI, value);
			
			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		/// <summary>
		/// Writes xsi:type and content for one value and returns whether it handled the value. The
		/// caller ignores the result, so an unhandled value leaves an empty value element with no
		/// type; an override can check for false and write other types. Enums are turned away first
		/// because their type code is that of the underlying integer, and they would otherwise be
		/// written as d:int.
		/// </summary>
		protected virtual bool WriteXmlDictionaryValue(XmlWriter writer, string prefix, string namespaceURI, object value)
		{
			if (value == null) //key,value pair has to be serialized and xsi:nil=true will make it hapen
			{
				writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
				return true;
			}

			if (value is string)
			{
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:string");
				writer.WriteString((string)value);
				return true;
			}

			Type type = value.GetType();
			if (type.IsEnum)
			{
				return false;
			}

			TypeCode typeCode = System.Type.GetTypeCode(type);

			if (typeCode == TypeCode.Int32)
			{
				
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:int");
				writer.WriteString(((Int32)value).ToString());
				return true;
			}
			else if (typeCode == TypeCode.Boolean)
			{
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:boolean");
				writer.WriteString(((bool)value == true) ? "true" : "false");
				return true;
			}
			else if (typeCode == TypeCode.DateTime)
			{
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:dateTime");
				// The value is converted to UTC before the round-trip "o" format is applied;
				// ToUniversalTime treats a value of Unspecified kind as local time.
				writer.WriteString(((DateTime)value).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
				return true;
			}
			else if (typeCode == TypeCode.Decimal)
			{
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:decimal");
				// XmlConvert gives culture-independent text, for example "1.5" and never "1,5".
				writer.WriteString(XmlConvert.ToString((Decimal)value));
				return true;
			}
			else if (typeCode == TypeCode.Double)
			{
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:double");
				writer.WriteString(XmlConvert.ToString((Double)value));
				return true;
			}
			else if (value is Guid)
			{
				// Guid is the only type written with the "s:" serialization-namespace prefix
				// instead of "d:".
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "s:guid");
				writer.WriteString(((Guid)value).ToString());
				return true;
			}
			else if (value is byte[])
			{
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:base64Binary");
				writer.WriteBase64((byte[])value, 0, ((byte[])value).Length);
				return true;
			}
			return false;
		}
	}
}
