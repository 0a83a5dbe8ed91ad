/*
 * Turns the in-memory Metadata entity catalogue into a JSON string, and turns an entity's
 * state/status map into a JSON-like array string handed to a callback. SerializeToJSON writes XML
 * elements through the JSON writer into a memory stream, then rewinds and reads that stream back
 * as UTF-8 text. GetStateMapJSON builds its text by string concatenation and reports through
 * exactly one of its two callbacks, chosen by whether Metadata.GetStateMap returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Runtime.Serialization.Json;

namespace MobileCrm.Data
{
    public static class MetadataJsonSerializer
    {
        public static string SerializeToJSON()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // With this writer, an element given the attribute type="object" becomes a JSON
                // object, and elements written without a type attribute become JSON string values.
                // Every scalar below is therefore emitted as a string.
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, false))
                {
                    // root
                    writer.WriteStartElement("root");
                    writer.WriteAttributeString("type", "object");

                    foreach (var entity in Metadata.Entities.Values)
                    {
                        // The entity name becomes the key of its object under the root.
                        writer.WriteStartElement(entity.Name);
                        writer.WriteAttributeString("type", "object");
                        // Invariant culture keeps the code's digits independent of the device
                        // locale.
                        writer.WriteElementString("objectTypeCode", entity.ObjectTypeCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        writer.WriteElementString("primaryKeyName", entity.PrimaryKeyName);
                        writer.WriteElementString("primaryFieldName", entity.PrimaryFieldName);
                        writer.WriteElementString("relationshipName", entity.RelationshipName);
                        // Enum flags are cast to int so the number, not the enum name, is written;
                        // for example, a value of 3 is written as "3".
                        writer.WriteElementString("attributes", ((int)entity.Attributes).ToString());
                        // bool.ToString gives "True" or "False", written as string values.
                        writer.WriteElementString("enabled", entity.IsEnabled.ToString());
                        writer.WriteElementString("canRead", entity.CanRead().ToString());
                        writer.WriteElementString("canWrite", entity.CanWrite().ToString());
                        writer.WriteElementString("canCreate", entity.CanCreate().ToString());

                        writer.WriteStartElement("properties");
                        writer.WriteAttributeString("type", "object");

                        foreach (var prop in entity.Properties)
                        {
                            writer.WriteStartElement(prop.Name);
                            writer.WriteAttributeString("type", "object");
                            writer.WriteElementString("isMultiParty", prop.IsMultiParty.ToString());
                            writer.WriteElementString("isNullable", prop.IsNullable.ToString());
                            writer.WriteElementString("isReference", prop.IsReference.ToString());
                            writer.WriteElementString("isVirtual", prop.IsVirtual.ToString());
                            writer.WriteElementString("format", ((int)prop.Format).ToString());
                            // A missing bound is written as the four-letter string "null", not as
                            // a JSON null.
                            writer.WriteElementString("maximum", prop.Maximum.HasValue ? prop.Maximum.ToString() : "null");
                            writer.WriteElementString("minimum", prop.Minimum.HasValue ? prop.Minimum.ToString() : "null");
                            writer.WriteElementString("precision", prop.Precision.ToString());
                            writer.WriteElementString("permission", ((int)prop.Permission).ToString());
                            writer.WriteElementString("required", ((int)prop.Required).ToString());
                            writer.WriteElementString("type", ((int)prop.Type).ToString());
                            writer.WriteElementString("defaultValue", prop.DefaultValue != null ? prop.DefaultValue.ToString() : "null");
                            writer.WriteElementString("activityPartyType", prop.ActivityPartyType.ToString());
                            // Targets are joined with dots, so ["account","contact"] becomes
                            // "account.contact".
                            writer.WriteElementString("targets", prop.Targets != null ? String.Join(".", prop.Targets) : "null");
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        // Closes the entity object after its properties object.
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    // Flushes pending output into the stream before it is rewound and read.
                    writer.Flush();
                }
                // The stream position is at the end after writing, so it must be reset before
                // reading.
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader r = new StreamReader(ms, Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Runs synchronously and invokes exactly one callback: success with the array text, or
        /// failure with a fixed message.
        /// </summary>
        public static void GetStateMapJSON(string entityName, Action<string> successCallback, Action<string> failureCallback)
        {
            IList<StateStatusMap> s = Metadata.GetStateMap(entityName);
            if (s != null)
            {
                // Each map becomes an object with unquoted keys and single-quoted, unescaped
                // values, so Status 1, State 0, invariant name Active gives
                // [{status:'1',state:'0',stateInvariantName:'Active'}]; an empty map gives [].
                string serializedMap = "[" + string.Join(",", s.Select(map => "{" + string.Format("status:'{0}',state:'{1}',stateInvariantName:'{2}'", map.Status, map.State, map.StateInvariantName) + "}")
                                                                      .ToArray())
                                    + "]";
                successCallback.Invoke(serializedMap);
            }
            else
            {
                // Null from GetStateMap is treated as an unknown entity.
                failureCallback.Invoke("stateMap not found.");
            }

        }

    }

}
