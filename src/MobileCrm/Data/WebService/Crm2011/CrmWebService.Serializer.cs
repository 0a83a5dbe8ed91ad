/*
 * Converts CRM 2011 SOAP payload values between XML and objects, adding CRM types on top of the
 * generic dictionary serializer it derives from. On read, ReadCustomXmlValue gets a type name and
 * consumes that value's element, sometimes recursing into Deserialize or ReadXmlTypedValue for
 * nested content. On write, WriteXmlDictionaryValue lets the base class try a value first and only
 * then matches CRM types. WriteRequest and WriteXmlEntity call into it for parameters and
 * attributes, and it calls back into them for request batches and entity collections. Two flags
 * change how money and option sets are read and how an option value of -1 is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace MobileCrm.Data.WebService.Crm2011
{		
	class XrmSerializer : XmlDictionarySerializer
	{
		/// <summary>
		/// Sets whether to type CRM primitive types (OptionSetValue, Money) also for nested custom serializer (Array,...)
		/// </summary>
		public bool DeserializeCrmPrimitiveTypes { get; set; }

        /// <summary>
        /// Sets whether to Serialize a CrmNull value as xsi:nil="true" instead of empty element.
        /// </summary>
        public bool SendPicklistNull { get; set; }

        /// <summary>
        /// Restores custom CRM types
        /// </summary>
        protected override object ReadCustomXmlValue(XmlReader reader, string type)
		{
			// Stays null for the default case, and for AliasedValue or BooleanManagedProperty
			// elements with no Value child, so a null return is possible.
			object value = null;
			switch (type)
			{
                // Money wraps its amount in one child element. When DeserializeCrmPrimitiveTypes
                // is set, the bare decimal is returned; otherwise the decimal is returned wrapped
                // in a CrmMoney.
                case "Money":
                    reader.ReadStartElement();
                    // ReadElementContentAsDecimal parses by XML rules, so the amount does not
                    // depend on the device culture.
                    decimal dec = reader.ReadElementContentAsDecimal();
                    reader.ReadEndElement();
                    if (DeserializeCrmPrimitiveTypes)
                        value = dec;
                    else
                        value = new CrmMoney(dec);
                    break;

                // Children are matched by local name in any order. Empty children, such as a nil
                // Name, are skipped, which leaves id at Guid.Empty or the strings at null.
                // Non-empty unknown children are read and discarded.
                case "EntityReference":
                    Guid id = Guid.Empty;
                    string entityName = null;
                    string name = null;
                    reader.ReadStartElement();
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.IsEmptyElement)
                            reader.Skip();
                        else
                        {
                            string Lname = reader.LocalName;
                            // Reading the content also moves the reader past the child, which is
                            // what advances the loop.
                            string val = reader.ReadElementContentAsString();

                            if (Lname == "LogicalName")
                                entityName = val;
                            else if (Lname == "Id")
                                id = new Guid(val);
                            else if (Lname == "Name")
                                name = val;
                        }
                    }
                    reader.ReadEndElement();
                    // The result is always a Reference, even when every child was missing.
                    value = new Reference(id, entityName, name);
                    break;

                case "OptionSetValue":
                    reader.ReadStartElement();
                    // The number is parsed with the invariant culture, so "100000001" gives
                    // 100000001 on any device. The primitive flag then chooses between a bare int
                    // and an OptionSetValue.
                    int opt = Convert.ToInt32(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                    reader.ReadEndElement();
                    if (DeserializeCrmPrimitiveTypes)
                        value = opt;
                    else
                        value = new OptionSetValue(opt);
                    break;

                // Only the inner Value is kept, and every other child is skipped. The Value is
                // decoded through ReadXmlTypedValue by its own type, which can lead back into this
                // method. If there are several Value children, the last one wins.
                case "AliasedValue":
                    reader.ReadStartElement();
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.LocalName == "Value")
                            value = ReadXmlTypedValue(reader, "Value");
                        else
                            reader.Skip();
                    }
                    reader.ReadEndElement();
                    break;

                // Reduced to its Value as a bool; the other children are skipped.
                case "BooleanManagedProperty":
                    reader.ReadStartElement();
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.LocalName == "Value")
                            value = reader.ReadElementContentAsBoolean();
                        else
                            reader.Skip();
                    }
                    reader.ReadEndElement();
                    break;

				// Builds a ServerEntity. Attributes are deserialized straight into e, LogicalName
				// is copied, and every other child, such as the entity state, is skipped.
				case "Entity":
					ServerEntity e = new ServerEntity();
					reader.ReadStartElement();
					while (reader.NodeType != XmlNodeType.EndElement)
					{
                        if (reader.LocalName == "Attributes")
                            Deserialize(reader, "Attributes", "http://schemas.microsoft.com/xrm/2011/Contracts", e);
                        else if (reader.LocalName == "LogicalName")
                            e.LogicalName = reader.ReadElementContentAsString();
                        else
							reader.Skip();
					}
					reader.ReadEndElement();
					value = e;
                    break;

                // Each child must be a non-empty element, because ReadStartElement is called on
                // it. Only LogicalName and ObjectTypeCode are kept, and the code is parsed with
                // the invariant number format. The result is a List<EntityMetadata> in document
                // order.
                case "ArrayOfEntityMetadata":
                    List<EntityMetadata> metadata = new List<EntityMetadata>();
                    reader.ReadStartElement();
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        EntityMetadata meta = new EntityMetadata();
                        reader.ReadStartElement();
                        while (reader.NodeType != XmlNodeType.EndElement)
                        {
                            if (reader.LocalName == "LogicalName")
                                meta.LogicalName = reader.ReadElementContentAsString();
                            else if (reader.LocalName == "ObjectTypeCode")
                                meta.ObjectTypeCode = int.Parse(reader.ReadElementContentAsString(), NumberFormatInfo.InvariantInfo);
                            else
                                reader.Skip();
                        }
                        reader.ReadEndElement();
                        metadata.Add(meta);
                    }
                	reader.ReadEndElement();
                    value = metadata;
                    break;

                // Both collection names share one reader and produce a List<InternalResponse> with
                // one item per child, in document order.
                case "OrganizationResponseCollection":
                case "ExecuteMultipleResponseItemCollection":
                    reader.ReadStartElement();
                    List<InternalResponse> list = new List<InternalResponse>();
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        InternalResponse respItem = new InternalResponse();
                        reader.ReadStartElement();
                        while (reader.NodeType != XmlNodeType.EndElement)
                        {
                            string name2 = reader.LocalName;
                            // An empty child, such as a nil Response or Fault, is skipped and
                            // leaves that member of respItem at its default.
                            if (reader.IsEmptyElement)
                                reader.Skip();
                            else if (name2 == "RequestIndex")
                                respItem.RequestIndex = reader.ReadElementContentAsInt();
                            else if (name2 == "Response")
                            {
                                // Inside Response, ResponseName becomes respItem.Name and Results
                                // are deserialized into respItem itself. Anything else is skipped.
                                reader.ReadStartElement();
                                while (reader.NodeType != XmlNodeType.EndElement)
                                {
                                    if (reader.IsEmptyElement)
                                        reader.Skip();
                                    else if (reader.LocalName == "Results")
                                        Deserialize(reader, "Results", "http://schemas.microsoft.com/xrm/2011/Contracts", respItem);
                                    else if (reader.LocalName == "ResponseName")
                                        respItem.Name = reader.ReadElementContentAsString();
                                    else
                                        reader.Skip();
                                }
                                reader.ReadEndElement();
                            }
                            else if (name2 == "Fault")
                                respItem.Fault = WebServiceBase.ParseException(reader, null);
                            else
                                reader.Skip();
                        }
                        reader.ReadEndElement();
                        list.Add(respItem);
                    }

                    value = list;
                    reader.ReadEndElement();
                    break;

                // With the primitive flag set, the values are joined by ';' into one string:
                // children 1, 2 and 3 give "1;2;3", and an empty collection gives "". Without the
                // flag, a List<OptionSetValue> is returned. Only one of sb and optionSetValues is
                // created, and the later steps test the same flag to pick it.
                case "OptionSetValueCollection":
                    reader.ReadStartElement();
                    List<OptionSetValue> optionSetValues = null;
                    StringBuilder sb = null;
                    if (DeserializeCrmPrimitiveTypes)
                        sb = new StringBuilder();
                    else
                        optionSetValues = new List<OptionSetValue>();
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.IsEmptyElement)
                        {
                            reader.Skip();
                        }
                        else
                        {
                            // Each non-empty child holds a single value element, which is read
                            // between its start and end tags.
                            reader.ReadStartElement();
                            int optionValue = Convert.ToInt32(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                            reader.ReadEndElement();
                            if (DeserializeCrmPrimitiveTypes)
                            {
                                if (sb.Length > 0)
                                    sb.Append(";");
                                sb.Append(optionValue);
                            }
                            else
                            {
                                optionSetValues.Add(new OptionSetValue(optionValue));
                            }
                        }
                    }
                    reader.ReadEndElement();
                    if (DeserializeCrmPrimitiveTypes)
                        value = sb.ToString();
                    else
                        value = optionSetValues;
                    break;

                default:
                    // Unknown types are skipped whole and give null.
                    reader.Skip();
                    break;
			}

			return value;
		}

        /// <summary>
        /// Writes entity with CRM specific encoding
        /// </summary>
        public void WriteXmlEntity(XmlWriter writer, CrmEntity2011 entity)
        {
            // Writes only the children Attributes, EntityState and LogicalName. The caller opens
            // and closes the enclosing element, such as Entity or a typed value element.
            writer.WriteStartElement("Attributes", "http://schemas.microsoft.com/xrm/2011/Contracts");
            // Records the key being written so that the error can name it. It stays "?" if the
            // failure happens before the first attribute.
            string attr = "?";
            try
            {
                foreach (KeyValuePair<string, object> kvp in entity)
                {
                    attr = kvp.Key;
                    // Each key/value pair is written with prefix "b" in the contracts namespace,
                    // and CRM values end up in the override below.
                    WriteXmlDictionaryValue(writer, "b", "http://schemas.microsoft.com/xrm/2011/Contracts", attr, kvp.Value);
                }
            }
            catch (Exception ex)
            {
                // Adds the record to the error message: the primary field's string value if it has
                // one, otherwise its Guid primary key. For example, "Error writing account[ABC],
                // attribute 'revenue'".
                string name = entity.LogicalName;
                try
                {
                    MetaEntity ent = Metadata.TryGetEntity(entity.LogicalName);
                    if (ent != null)
                    {
                        string idName = ent.PrimaryKeyName;
                        string nameName = ent.PrimaryFieldName;
                        string val = null;
                        object valObj;
                        if (!string.IsNullOrEmpty(nameName) && entity.TryGetValue(nameName, out valObj))
                            val = valObj as string;
                        if (string.IsNullOrEmpty(val) && !string.IsNullOrEmpty(idName) && entity.TryGetValue(idName, out valObj) && valObj is Guid)
                            val = valObj.ToString();
                        if (!string.IsNullOrEmpty(val))
                            name += "[" + val + "]";
                    }
                }
                catch { }
                // Errors while building the label are swallowed above, so the new exception always
                // carries the original one as InnerException. Output already written before the
                // failure stays in the writer.
                throw new Exception("Error writing " + name + ", attribute '" + attr + "'", ex);
            }
            writer.WriteEndElement();
            // EntityState is always sent as nil.
            writer.WriteStartElement("EntityState", "http://schemas.microsoft.com/xrm/2011/Contracts");
            writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
            writer.WriteEndElement();
            writer.WriteElementString("LogicalName", "http://schemas.microsoft.com/xrm/2011/Contracts", entity.LogicalName);
        }	

		/// <summary>
		/// Writes an organization request: its type (from the request's namespace; an empty namespace is a
		/// custom action, sent as a plain OrganizationRequest), parameters, id and message name.
		/// </summary>
		public void WriteRequest(XmlWriter writer, string localName, string namespaceURI, InternalRequest request)
		{
			const string contracts = "http://schemas.microsoft.com/xrm/2011/Contracts";
			writer.WriteStartElement(localName, namespaceURI);
			// An empty namespace and a null one take different branches. Null is handled like the
			// contracts namespace and gets the "b" prefix.
			if (request.Namespace == "")
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "b:OrganizationRequest");
			else if (request.Namespace == null || request.Namespace == contracts)
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "b:" + request.TypeName);
			else
			{
				// Any other namespace is declared here as "g" on this element, so the type name
				// can be qualified with it.
				writer.WriteAttributeString("xmlns", "g", null, request.Namespace);
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "g:" + request.TypeName);
			}
			// Parameters are written from the request object itself, with prefix "b" in the
			// contracts namespace.
			Serialize(writer, "Parameters", "b", contracts, request);
			// RequestId is always nil, and RequestName carries request.Name.
			writer.WriteStartElement("RequestId", contracts);
			writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
			writer.WriteEndElement();
			writer.WriteElementString("RequestName", contracts, request.Name);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Runs with the value's element already open. It writes the xsi type attribute and content
		/// and returns true, or returns false if no branch matches. Base handling goes first, so a
		/// type the base class writes never reaches these branches, and among these branches the
		/// first match wins.
		/// </summary>
		protected override bool WriteXmlDictionaryValue(XmlWriter writer, string prefix, string namespaceURI, object value)
		{
            if (base.WriteXmlDictionaryValue(writer, prefix, namespaceURI, value))
                return true;

            // Any IReference is written as an EntityReference with Id and LogicalName. Name is
            // always nil, so no display name is sent.
            if (value is IReference)
            {
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":EntityReference");
                writer.WriteElementString("Id", namespaceURI, ((IReference)value).Id.ToString());
                writer.WriteElementString("LogicalName", namespaceURI, ((IReference)value).EntityName);
                writer.WriteStartElement("Name", namespaceURI);
                writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                writer.WriteEndElement();
            }
            else if (value is List<CrmEntity2011>)
            {
                // All entities go inside one Entities element, each in its own Entity wrapper that
                // WriteXmlEntity fills.
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":EntityCollection");
                writer.WriteStartElement("Entities", namespaceURI);
                foreach (CrmEntity2011 item in ((List<CrmEntity2011>)value))
                {
                    writer.WriteStartElement("Entity", "http://schemas.microsoft.com/xrm/2011/Contracts");
                    WriteXmlEntity(writer, item);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
			}
			else if (value is OptionSetValue)
			{
				int picklist = ((OptionSetValue)value).Value;
                // Only when SendPicklistNull is set does -1 become xsi:nil. Otherwise -1 is sent
                // as an ordinary option value.
                if (SendPicklistNull && picklist == -1)
                {
                    writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                }
                else
                {
                    writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":OptionSetValue");
                    writer.WriteElementString("Value", namespaceURI, picklist.ToString());
                }
			}
            else if (value is List<OptionSetValue>)
            {
                // Multi-select values use the 9.0 contracts namespace, declared here under prefix
                // "e". Each item is an OptionSetValue element in that namespace, while its Value
                // child stays in the caller's namespace.
                string ctrmPrefix = "e";
                string ctrmNS = "http://schemas.microsoft.com/xrm/9.0/Contracts";
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", ctrmPrefix + ":OptionSetValueCollection");
                writer.WriteAttributeString("xmlns", ctrmPrefix, null, ctrmNS);
                foreach (OptionSetValue item in ((List<OptionSetValue>)value))
                {
                    writer.WriteStartElement("OptionSetValue", ctrmNS);
                    writer.WriteElementString("Value", namespaceURI, item.Value.ToString());
                    writer.WriteEndElement();
                }
            }
            else if (value is CrmNull)
			{
				// A CrmNull becomes xsi:nil with no content.
				writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
			}
			else if (value is CrmMoney)
			{
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":Money");
				// XmlConvert keeps the amount culture-invariant; 1234.5 is written as "1234.5" on
				// any device.
				writer.WriteElementString("Value", namespaceURI, XmlConvert.ToString(((CrmMoney)value).Value));
            }
            else if (value is EntityReference)
            {
                // Same layout as the IReference branch, so both reference kinds look alike on the
                // wire.
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":EntityReference");
                writer.WriteElementString("Id", namespaceURI, ((EntityReference)value).Id.ToString());
                writer.WriteElementString("LogicalName", namespaceURI, ((EntityReference)value).LogicalName);
                writer.WriteStartElement("Name", namespaceURI);
                writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                writer.WriteEndElement();
            }
            else if (value is List<EntityReference>)
            {
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":EntityReferenceCollection");
                // Each reference gets its own EntityReference element, filled by calling this
                // method again, which takes the EntityReference branch.
                foreach (EntityReference item in ((List<EntityReference>)value))
                {
                    writer.WriteStartElement("EntityReference", namespaceURI);
                    WriteXmlDictionaryValue(writer, prefix, namespaceURI, item);
                    writer.WriteEndElement();
                }
            }
            else if (value is CrmEntity2011)
            {
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":Entity");
                WriteXmlEntity(writer, (CrmEntity2011)value);
			}
			else if (value is Relationship)
			{
				Relationship rship = (Relationship)value;
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":Relationship");
                // PrimaryEntityRole is left out when it is null or empty, while SchemaName is
                // always written.
                if (!string.IsNullOrEmpty(rship.PrimaryEntityRole))
				    writer.WriteElementString("PrimaryEntityRole", namespaceURI, rship.PrimaryEntityRole);
                writer.WriteElementString("SchemaName", namespaceURI, rship.SchemaName);
			}
            else if (value is EntityFilters)
            {
                // This branch declares the "d" prefix itself, for the Metadata namespace.
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:EntityFilters");
                writer.WriteAttributeString("xmlns", "d", null, "http://schemas.microsoft.com/xrm/2011/Metadata");
                // If ToString gives a comma-separated list of names, such as "Entity, Attributes",
                // dropping the commas leaves the space-separated form "Entity Attributes".
                writer.WriteString(value.ToString().Replace(",", ""));
            }	
            else if (value is ColumnSet)
			{
				ColumnSet cols = value as ColumnSet;
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":ColumnSet");
				// AllColumns is written as lowercase true or false. Columns is always written, and
				// it is left empty when the list is null.
				writer.WriteElementString("AllColumns", namespaceURI, (cols.AllColumns) ? "true" : "false");
				writer.WriteStartElement("Columns", namespaceURI);
                writer.WriteAttributeString("xmlns", "array", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
				if (cols.Columns != null)
				{
					foreach (string item in cols.Columns)
						writer.WriteElementString("string", "http://schemas.microsoft.com/2003/10/Serialization/Arrays", item);
				}
				writer.WriteEndElement();
            }
            else if (value is long)
            {
                // The "d" prefix is not declared in this branch, so it has to be bound by an
                // enclosing element.
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "d:long");
                writer.WriteString(XmlConvert.ToString((long)value));
            }
            else if (value is string[])
            {
                // The strings go under an "f" prefix that is declared here for the serialization
                // arrays namespace.
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "f:ArrayOfstring");
                writer.WriteAttributeString("xmlns", "f", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
                foreach (string item in (string[])value)
                    writer.WriteElementString("string", "http://schemas.microsoft.com/2003/10/Serialization/Arrays", item);
            }
            else if (value is List<InternalRequest>)
            {
                // The requests of an ExecuteMultiple, each written like a single request.
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":OrganizationRequestCollection");
                // WriteRequest opens and closes one OrganizationRequest element per item, so each
                // nested request carries its own type, parameters and name.
                foreach (InternalRequest item in (List<InternalRequest>)value)
                    WriteRequest(writer, "OrganizationRequest", namespaceURI, item);
            }
            else if (value is ExecuteMultipleSettings)
            {
                writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", prefix + ":ExecuteMultipleSettings");
                // Both settings are written as lowercase true or false.
                writer.WriteElementString("ContinueOnError", namespaceURI, ((ExecuteMultipleSettings)value).ContinueOnError ? "true" : "false");
                writer.WriteElementString("ReturnResponses", namespaceURI, ((ExecuteMultipleSettings)value).ReturnResponses ? "true" : "false");
            }
            else if (value is TargetFieldType) // enum
			{
				// The enum is written by its member name, under a "crm" prefix declared on this
				// element.
				writer.WriteAttributeString("xmlns", "crm", null, "http://schemas.microsoft.com/crm/2011/Contracts");
				writer.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "crm:TargetFieldType");
				writer.WriteString(value.ToString());
			}
			else
			{
                // Leaves the value to the caller, which sees that no CRM type matched.
                return false;
			}
            return true;
		}

	}// XrmSerializer


} // end of namespace
