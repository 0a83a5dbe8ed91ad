/*
 * Describes which CRM entities are published to device search and the contact cache. A line-based
 * configuration is read from the external UI configuration if one is present, and otherwise from a
 * built-in default. The first line holds a format version, followed by one five-line group per
 * entity: entity name, telephone field, email field, description field and fetch XML.
 * MakeEntityFetch converts a definition's fetch text into an executable Fetch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using Renvaren.Controls.AdvancedComboBox;
using Renvaren.UI;

namespace MobileCrm
{
	public class IndexDefinition
	{
        /// <summary>
        /// Built-in configuration in the same format as the external file, with one group for
        /// contact and one for sf_contact.
        /// </summary>
        private const string DefaultSearchEntityConfig = "V1\r\n" +
"contact\r\n" +
"telephone1\r\n" +
"emailaddress1\r\n" +
"description\r\n" +
"<fetch><entity name='contact'></entity></fetch>\r\n" +
"sf_contact\r\n" +
"phone\r\n" +
"email\r\n" +
"description\r\n" +
"<fetch><entity name='sf_contact'></entity></fetch>\r\n";

        public string Id { get; private set; }
        public string EntityName { get; private set; }
        public string DescriptionField { get; private set; }
        public string TelephoneField { get; private set; }
        public string EmailField { get; private set; }

        public string FetchQuery { get; set; }


        /// <summary>
        /// Entities that are not enabled in Metadata are skipped. With a filter, the first enabled
        /// definition whose name matches is returned alone. When isEnabled is false the
        /// configuration is just "V1", so the result is empty.
        /// </summary>
        public static List<IndexDefinition> LoadSearchableItems(string filterEntityName, bool isEnabled)
        {
            List<IndexDefinition> searchableItems = new List<IndexDefinition>();

            using (TextReader sr = OpenConfiguration(isEnabled))
            {
                // The first line carries the format version. Every line after it is read in groups
                // of five.
                int version = ViewParser.TryParseVersion(sr.ReadLine());
                if (version != 1)
                    new InvalidOperationException("Invalid SearchableItem file format " + version);
                string entityName;
                while ((entityName = sr.ReadLine()) != null)
                {
                    IndexDefinition indexDef = new IndexDefinition ();
                    if (string.IsNullOrEmpty(indexDef.Id)) indexDef.Id = entityName;
                    indexDef.EntityName = entityName;
                    indexDef.TelephoneField = sr.ReadLine();
                    indexDef.EmailField = sr.ReadLine();
                    indexDef.DescriptionField = sr.ReadLine();                    
                    indexDef.FetchQuery = sr.ReadLine();

                    if (Metadata.IsEntityEnabled(indexDef.EntityName))
                    {
                        if (!string.IsNullOrEmpty(filterEntityName))
                        {
                            if (indexDef.EntityName.Equals(filterEntityName))
                            {
                                searchableItems.Add(indexDef);
                                return searchableItems;
                            }
                        }
                        else searchableItems.Add(indexDef);
                    }
                }
            }
            
            return searchableItems;
        }

        /// <summary>
        /// Uses the "Controllers\SearchableCollection" UI configuration only when an external
        /// configuration is set and that file opens. Otherwise it falls back to the built-in
        /// default.
        /// </summary>
        private static TextReader OpenConfiguration(bool isEnabled)
        {
            if (!isEnabled) return new StringReader("V1");
            var config = Configuration.Instance;
            if (!string.IsNullOrEmpty(config.ExternalConfiguration))
            {
                var sr = config.OpenUIConfig(null, @"Controllers\SearchableCollection", true);
                if (sr != null)
                    return sr;
            }
            return new StringReader(DefaultSearchEntityConfig);
        }

        /// <summary>
        /// Uses the definition's own fetch XML when present, and otherwise an empty fetch for the
        /// entity. AddAttributes is called on the root entity in both cases.
        /// </summary>
        public static Fetch MakeEntityFetch(string fetchQuery, string entityName)
        {
            Fetch q;
            if (!string.IsNullOrEmpty(fetchQuery))
                q = Fetch.Deserialize(fetchQuery);
            else
                q = new Fetch(entityName);
            q.Entity.AddAttributes();
            return q;
        }


        private static List<string> ParseXMLProperties(string xmlstring)
        {
            List<string> set = new List<string>();
            using (var sr = new StringReader(xmlstring))
            {
                using (var r = XmlReader.Create(sr))
                {


                }
            }
            return set;
        }
	}
}
