/*
 * Turns a FetchXml query into the body of an Oracle SOAP find request, and can wrap that body in
 * an envelope that declares the soapenv, typ and typ1 prefixes. ToSoapBody picks a root path and
 * runs WriteSoapBody inside WriteSoapEnvelope. WriteSoapBody checks the fetch, looks up the entity
 * through OracleMetadata and writes a find element holding findCriteria and findControl.
 * BuildFindCriteria writes paging, the filter from BuildFilter, the sort order and the attribute
 * list, and for an entity that is not a SOAP root it recurses once into a childFindCriteria. The
 * typ and typ1 helpers pass a null namespace, so the envelope's declarations must be in scope when
 * they run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Renvaren.Common;
using FetchXml = MobileCrm.Data.FetchXml;

namespace MobileCrm.Data.WebService.Oracle
{
	/// <summary>
	/// Prepares SOAP requests for Oracle Cloud Connect API from given FetchXml document.
	/// </summary>
	public static class FetchToOracle
	{
		/// <summary>
		/// With no page set, the request asks for the first 500 rows.
		/// </summary>
		private const int DefaultFetchStart = 0;
		private const int DefaultFetchSize = 500;

		internal const string NsPrefixSoapEnv = "soapenv";
		internal const string NsSoapEnv = "http://schemas.xmlsoap.org/soap/envelope/";

		internal const string NsPrefixTyp = "typ";

		internal const string NsPrefixTyp1 = "typ1";
		internal const string NsTyp1 = "http://xmlns.oracle.com/adf/svc/types/";

		/// <summary>
		/// The typ prefix is bound to the service namespace of the caller's root path and typ1 to
		/// the fixed ADF types namespace; innerContentWriter runs between the start and end tags,
		/// so everything it writes sees both declarations.
		/// </summary>
		public static void WriteSoapEnvelope(XmlWriter writer, string soapServiceNamespace, Action innerContentWriter)
		{
			writer.WriteStartElement(NsPrefixSoapEnv, "Envelope", NsSoapEnv);
			writer.WriteAttributeString("xmlns", NsPrefixTyp, null, soapServiceNamespace);
			writer.WriteAttributeString("xmlns", NsPrefixTyp1, null, NsTyp1);
			innerContentWriter();
			writer.WriteEndElement();
		}

		/// <summary>
		/// Returns the body, inside the envelope that declares its prefixes, as indented XML text.
		/// Without a root path it uses the first SOAP root path from the entity's metadata.
		/// </summary>
		public static string ToSoapBody(FetchXml.Fetch fetch, OracleEntityMetadata.ApiInfo[] soapApiRootPath = null)
		{
			StringBuilder builder = new StringBuilder();
			XmlWriter writer = XmlWriter.Create(builder, new XmlWriterSettings() {Indent = true});
			// Element 0 of the root path supplies the namespace for the typ prefix and, in
			// WriteSoapBody, the name of the find element.
			OracleEntityMetadata.ApiInfo[] rootPath = soapApiRootPath ?? OracleMetadata.GetEntityByRenvarenName(fetch.Entity.Name).Api.GetSoapRootPaths()[0];
			WriteSoapEnvelope(writer, rootPath[0].SoapServiceNamespace, () => WriteSoapBody(writer, fetch, rootPath));
			// The writer buffers its output, so it must be flushed before the builder's text is
			// read.
			writer.Flush();
			return builder.ToString();
		}

		/// <summary>
		/// Throws on a null writer or fetch, a null entity, any linked entity, or an entity with no
		/// Oracle mapping. It writes only the Body element, so the caller must already have
		/// declared the prefixes.
		/// </summary>
		public static void WriteSoapBody(XmlWriter writer, FetchXml.Fetch fetch, OracleEntityMetadata.ApiInfo[] soapApiRootPath = null)
		{
			if (writer == null) {
				throw new ArgumentNullException("writer");
			}

			if (fetch == null) {
				throw new ArgumentNullException("fetch");
			}

			if (fetch.Entity == null) {
				throw new ArgumentException("Specified fetch.Entity is null.");
			}

			if (fetch.Entity.Links != null && fetch.Entity.Links.Count > 0) {
				throw new NotSupportedException("Linked entities are not supported.");
			}

			OracleEntityMetadata oracleEntityMetadata = OracleMetadata.GetEntityByRenvarenName(fetch.Entity.Name);
			if (oracleEntityMetadata == null) {
				throw new InvalidOperationException("The renvaren entity " + fetch.Entity.Name + " doesn't have matching oracle entity defined in metadata.");
			}

			soapApiRootPath = soapApiRootPath ?? oracleEntityMetadata.Api.GetSoapRootPaths()[0];

			writer.WriteStartElementSoapEnv("Body");

			// For example, an entry whose SoapEntityName is Opportunity yields the element
			// findOpportunity.
			writer.WriteStartElementTyp("find" + soapApiRootPath[0].SoapEntityName);
			BuildFindCriteria(fetch, writer, oracleEntityMetadata, false, soapApiRootPath);

			writer.WriteStartElementTyp("findControl");
			writer.WriteElementStringTyp("retrieveAllTranslations", "false");
			writer.WriteEndElement();

			// Only custom entities name their Oracle object explicitly.
			if (oracleEntityMetadata.IsCustomEntity) {
				writer.WriteElementStringTyp("objectName", oracleEntityMetadata.OracleName);
			}

			writer.WriteEndElement(); // find<soapApiRootPath[0].SoapEntityName>
			writer.WriteEndElement(); // SOAP Body
		}

		/// <summary>
		/// Called first with isChildFindCriteria false. For a non-root entity it calls itself with
		/// true, and that child element is written inside the outer one before the outer one is
		/// closed.
		/// </summary>
		private static void BuildFindCriteria(FetchXml.Fetch fetch, XmlWriter writer, OracleEntityMetadata oracleEntityMetadata, bool isChildFindCriteria, OracleEntityMetadata.ApiInfo[] soapApiRootPath)
		{
			if (isChildFindCriteria) {
				writer.WriteStartElementTyp1("childFindCriteria");
			}
			else {
				writer.WriteStartElementTyp("findCriteria");
			}

			// Fetch range
			int fetchStart = DefaultFetchStart;
			int fetchSize = DefaultFetchSize;
			// Count is used only when Page is set. For Page "3" and Count "20", fetchSize is 20
			// and fetchStart is (3-1)*20 = 40. For Page "2" with no Count, both are 500.
			// Non-numeric text makes int.Parse throw.
			if (!string.IsNullOrEmpty(fetch.Page)) {
				if (!string.IsNullOrEmpty(fetch.Count)) {
					fetchSize = int.Parse(fetch.Count);
				}
				fetchStart = (int.Parse(fetch.Page) - 1) * fetchSize;
			}

			writer.WriteElementStringTyp1("fetchStart", fetchStart.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementStringTyp1("fetchSize", fetchSize.ToString(CultureInfo.InvariantCulture));

			FetchXml.Entity fetchEntity = fetch.Entity;

			// Filter
			BuildFilter(writer, fetchEntity.Filter, null, oracleEntityMetadata, isChildFindCriteria, soapApiRootPath);

			// Attribute enumeration
			List<string> attributes = null;
			List<FetchXml.Order> orders = null;

			// Fetch attributes without an Oracle mapping are dropped silently. If none map, the
			// list stays null and no findAttribute elements are written.
			if (oracleEntityMetadata.Api.IsSoapRootEntity || isChildFindCriteria) {
				orders = fetchEntity.Orders;
				if (fetchEntity.Attributes != null) {
					foreach (FetchXml.Attribute attr in fetchEntity.Attributes) {
						OraclePropertyMetadata propMetadata = oracleEntityMetadata.GetAttributeByRenvarenName(attr.Name);
						if (propMetadata != null) {
							if (attributes == null) {
								attributes = new List<string>();
							}
							attributes.Add(propMetadata.OracleName);
						}
					}
				}
			}
			else if (!oracleEntityMetadata.Api.IsSoapRootEntity) {
				// !isChildFindCriteria means that this oracleEntityMetadata will be parent to another oracle entity
				attributes = new List<string>() {oracleEntityMetadata.OracleName};
			}

			BuildSortOrder(writer, orders, oracleEntityMetadata);

			BuildAttributeList(writer, attributes);

			// The outer criteria of a non-root entity carry no sort order and request only the
			// entity's own attribute. The child criteria then repeat the filter without the
			// root-path wrapping and add the real sort order and attributes.
			if (!oracleEntityMetadata.Api.IsSoapRootEntity && !isChildFindCriteria) {
				// We need to build extra 'childFindCriteria'
				BuildFindCriteria(fetch, writer, oracleEntityMetadata, true, soapApiRootPath);
			}

			if (isChildFindCriteria) {
				writer.WriteElementStringTyp1("childAttrName", oracleEntityMetadata.OracleName);
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// The top filter becomes a filter element. Each child filter becomes a nested element that
		/// carries its parent's conjunction, followed by one group that holds this filter's
		/// conditions and is joined by this filter's own operator.
		/// </summary>
		private static void BuildFilter(XmlWriter writer, FetchXml.Filter filter, FetchXml.Filter parentFilter, OracleEntityMetadata oracleEntityMetadata, bool isChildFindCriteria, OracleEntityMetadata.ApiInfo[] soapApiRootPath)
		{
			if (filter == null || filter.IsEmpty) {
				return;
			}

			bool hasParent = parentFilter != null;

			writer.WriteStartElementTyp1(hasParent ? "nested" : "filter");

			// Conjunction operator required when there is more than one tuple in filter group
			if (hasParent) {
				AddConjunctionOperator(writer, parentFilter.Operator);
			}

			bool hasConditions = filter.Conditions != null && filter.Conditions.Any();

			// For a non-root entity in the outer criteria, the conditions are wrapped in
			// item/attribute/nested/group elements along the root path, starting at index 1. Each level
			// opened here is closed by the loop after the child filters.
			bool addSoapApiRootPath = !isChildFindCriteria && !oracleEntityMetadata.Api.IsSoapRootEntity && hasConditions;

			// NOTE: This code opens an empty group if both (filter.Conditions and filter.Filters) are empty
			//       That should be all right since we return if it is empty (see above).
			writer.WriteStartElementTyp1("group");
			AddConjunctionOperator(writer, filter.Operator);

			if (addSoapApiRootPath) {
				// Opens one item/nested/group level for each root-path entry after the first. A
				// path of length 3 opens two levels, named by entries 1 and 2. A path of length 1
				// opens none.
				for (int i = 1; i < soapApiRootPath.Length; ++i) {
					writer.WriteStartElementTyp1("item");
					writer.WriteElementStringTyp1("attribute", i == soapApiRootPath.Length ? oracleEntityMetadata.OracleName : soapApiRootPath[i].SoapEntityName);
					writer.WriteStartElementTyp1("nested");
					writer.WriteStartElementTyp1("group");
				}
			}

			if (hasConditions) {
				foreach (FetchXml.Condition condition in filter.Conditions) {
					OraclePropertyMetadata propertyMetadata = oracleEntityMetadata.GetAttributeByRenvarenName(condition.Attribute);
					// A fallback for names ending in "name": "statuscodename" is retried as
					// "statuscode", and the match is kept only if that property is a picklist.
					// Otherwise the method throws.
					if (propertyMetadata == null && condition.Attribute.EndsWith("name")) {
						propertyMetadata = oracleEntityMetadata.GetAttributeByRenvarenName(condition.Attribute.Remove(condition.Attribute.Length - 4));
						if (propertyMetadata == null || propertyMetadata.RenvarenType.IsPicklist() == false) {
							propertyMetadata = null;
						}
					}
					if (propertyMetadata == null) {
						throw new InvalidOperationException("The property " + condition.Attribute + " cannot be mapped to Oracle cloud data model.");
					}

					writer.WriteStartElementTyp1("item");
					AddCaseDirective(writer);
					writer.WriteElementStringTyp1("attribute", propertyMetadata.OracleName);
					writer.WriteElementStringTyp1("operator", OraclePropertyMetadata.GetOracleOperator(condition.Operator, propertyMetadata, condition.Value));
					// A single Value gives one value element and a Values list gives one per
					// entry. With neither, a single space is sent as the value.
					if (condition.Value != null) {
						writer.WriteElementStringTyp1("value", propertyMetadata.GetOracleValue(condition.Value));
					}
					else if (condition.Values != null) {
						foreach (var value in condition.Values) {
							writer.WriteElementStringTyp1("value", propertyMetadata.GetOracleValue(value));
						}
					}
					else {
						writer.WriteElementStringTyp1("value", " ");
					}

					writer.WriteEndElement(); // </item> (Condition)
				}
			}

			// This closes the innermost open group. With root-path levels that is the deepest
			// group, so child filters are written inside the deepest nested element, and the
			// closing loop's three ends per level then finish the remaining elements down to the
			// outer group.
			writer.WriteEndElement(); // </group>

			// Child filters are written after the conditions, as siblings of the closed group, so
			// the XML nesting follows the FetchXml filter tree.
			if (filter.Filters != null) {
				foreach (FetchXml.Filter f in filter.Filters) {
					BuildFilter(writer, f, filter, oracleEntityMetadata, isChildFindCriteria, soapApiRootPath);
				}
			}

			// Each pass closes three elements, balancing one level opened above. The first opened
			// group is closed by the final pass.
			if (addSoapApiRootPath) {
				for (int i = 1; i < soapApiRootPath.Length; ++i) {
					writer.WriteEndElement(); // </group>
					writer.WriteEndElement(); // </nested>
					writer.WriteEndElement(); // </item>
				}
			}

			writer.WriteEndElement(); // </filter> or </nested>
		}

		/// <summary>
		/// A sortOrder element is written only for a non-empty list. Ordering by the primary key
		/// expands into one sort attribute per Oracle key name, all in the same direction. Any
		/// other unmapped attribute throws.
		/// </summary>
		private static void BuildSortOrder(XmlWriter writer, List<FetchXml.Order> orderList, OracleEntityMetadata oracleEntityMetadata)
		{
			if (orderList != null && orderList.Any()) {
				writer.WriteStartElementTyp1("sortOrder");
				foreach (FetchXml.Order order in orderList) {
					if (order.Attribute == oracleEntityMetadata.RenvarenMetaEntity.PrimaryKeyName) {
						// Special case: primary key attribute is mapped to one or more properties with different
						// name.
						IEnumerable<string> oracleNames = oracleEntityMetadata.GetOraclePrimaryKeyNames();
						foreach (string oracleName in oracleNames) {
							BuildSortItem(writer, oracleName, order.IsDescending);
						}
					}
					else {
						OraclePropertyMetadata propertyMetadata = oracleEntityMetadata.GetAttributeByRenvarenName(order.Attribute);
						if (propertyMetadata == null) {
							throw new InvalidOperationException("Cannot build sortOrder attribute because the specified renvaren attribute " + order.Attribute + " is missing mapping to Oracle attribute.");
						}

						BuildSortItem(writer, propertyMetadata.OracleName, order.IsDescending);
					}
				}
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Empty names are skipped. The descending flag is written only when true, so ascending
		/// order is the default.
		/// </summary>
		private static void BuildSortItem(XmlWriter writer, string attributeName, bool isDescending)
		{
			if (string.IsNullOrEmpty(attributeName)) {
				return;
			}

			writer.WriteStartElementTyp1("sortAttribute");
			writer.WriteElementStringTyp1("name", attributeName);
			if (isDescending) {
				writer.WriteElementStringTyp1("descending", true.ToString().ToLowerInvariant());
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Empty names are skipped, but excludeAttribute is still written whenever the list has
		/// entries.
		/// </summary>
		private static void BuildAttributeList(XmlWriter writer, List<string> attributes)
		{
			if (attributes != null && attributes.Any()) {
				foreach (string attribute in attributes) {
					if (!string.IsNullOrEmpty(attribute)) {
						writer.WriteElementStringTyp1("findAttribute", attribute);
					}
				}
				writer.WriteElementStringTyp1("excludeAttribute", false.ToString().ToLowerInvariant()); // attribute names are included in findAttribute, so exclude the rest
			}
		}

		#region Private helpers

		/// <summary>
		/// The null namespace makes the writer resolve the prefix from declarations already in
		/// scope.
		/// </summary>
		private static void WriteStartElementTyp(this XmlWriter writer, string localName)
		{
			writer.WriteStartElement(NsPrefixTyp, localName, null);
		}

		private static void WriteElementStringTyp(this XmlWriter writer, string localName, string value)
		{
			writer.WriteElementString(NsPrefixTyp, localName, null, value);
		}

		private static void WriteStartElementTyp1(this XmlWriter writer, string localName)
		{
			writer.WriteStartElement(NsPrefixTyp1, localName, null);
		}

		private static void WriteElementStringTyp1(this XmlWriter writer, string localName, string value)
		{
			writer.WriteElementString(NsPrefixTyp1, localName, null, value);
		}

		private static void WriteStartElementSoapEnv(this XmlWriter writer, string localName)
		{
			writer.WriteStartElement(NsPrefixSoapEnv, localName, null);
		}

		private static void WriteElementStringSoapEnv(this XmlWriter writer, string localName, string value)
		{
			writer.WriteElementString(NsPrefixSoapEnv, localName, null, value);
		}

		/// <summary>
		/// Added to every condition item.
		/// </summary>
		private static void AddCaseDirective(XmlWriter writer)
		{
			XmlWriter myWriter = writer;
			WriteElementStringTyp1(myWriter, "upperCaseCompare", true.ToString().ToLowerInvariant());
		}

		/// <summary>
		/// An empty operator writes no conjunction. The mapping to Oracle's conjunction text is
		/// delegated to GetOracleOperator with no property or value.
		/// </summary>
		private static void AddConjunctionOperator(XmlWriter writer, string renvarenOperator)
		{
			if (string.IsNullOrEmpty(renvarenOperator)) {
				return;
			}

			XmlWriter myWriter = writer;
			WriteElementStringTyp1(myWriter, "conjunction", OraclePropertyMetadata.GetOracleOperator(renvarenOperator, null, null));
		}

		#endregion
	}
}
