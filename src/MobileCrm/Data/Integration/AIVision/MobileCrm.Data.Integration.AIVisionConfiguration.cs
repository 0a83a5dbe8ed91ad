/*
 * Reads AI vision service settings from an XML data file once, at construction, and lets callers
 * pick the settings for one entity. Load walks the file looking for "Configuration" elements. It
 * fills a Setting from each one's child elements and appends it to a list, and GetSetting filters
 * that list by EntityName. If no external configuration is set, or the file is not present,
 * nothing is read and the list stays empty. Any error while reading is rethrown from the
 * constructor as a single wrapped exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using System.IO;


namespace MobileCrm.Data.Integration.AIVision
{
    public sealed class AIVisionConfiguration
    {
        private List<Setting> m_settings;

        /// <summary>
        /// Returns a new list on each call, empty when nothing matches. Several settings may share
        /// an entity name, and all of them come back in file order.
        /// </summary>
        public List<Setting> GetSetting(string entityName)
        {
            return m_settings.Where(s => s.EntityName == entityName).ToList();
        }

        public AIVisionConfiguration()
        {
            // The list is created before Load, so GetSetting works even when nothing is loaded.
            m_settings = new List<Setting>();

            this.Load();
        }

        private void Load()
        {
            string fileName = "AIVisionConfiguration.rvision.xml";
            try
            {
                Configuration conf = Configuration.Instance;

                // Without an external configuration, loading is skipped silently rather than
                // failing.
                if (!String.IsNullOrEmpty(conf.ExternalConfiguration))
                {
                    if (conf.DataConfigExists(fileName))
                    {
                        using (StreamReader reader = conf.OpenDataConfig(fileName))
                        {
                            using (System.Xml.XmlReader xmlreader = System.Xml.XmlReader.Create(reader))
                            {
                                while (xmlreader.Read())
                                {
                                    if (xmlreader.Name == "Configuration")
                                    {
                                        // Steps past the Configuration start tag to its first
                                        // child before reading fields.
                                        xmlreader.Read();
                                        Setting setting = new Setting();

                                        // Reads child nodes until the closing Configuration tag.
                                        // Any other end tag is simply stepped over.
                                        while (!(xmlreader.EOF))
                                        {
                                            if (xmlreader.NodeType == System.Xml.XmlNodeType.EndElement)
                                            {
                                                if (xmlreader.Name == "Configuration")
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    xmlreader.Read();
                                                    continue;
                                                }
                                            }

                                            if (xmlreader.NodeType == System.Xml.XmlNodeType.Element)
                                            {
                                                switch (xmlreader.Name)
                                                {
                                                    case "EntityName":
                                                        // ReadElementContentAsString already advances past
                                                        // the element, so these cases need no extra Read. A
                                                        // repeated element overwrites the earlier value.
                                                        setting.EntityName = xmlreader.ReadElementContentAsString();
                                                        break;
                                                    case "Name":
                                                        setting.Name = xmlreader.ReadElementContentAsString();
                                                        break;
                                                    case "URL":
                                                        setting.Url = xmlreader.ReadElementContentAsString();
                                                        break;
                                                    case "PredictionKey":
                                                        setting.PredictionKey = xmlreader.ReadElementContentAsString();
                                                        break;
													case "ServiceType":
														setting.ServiceType = xmlreader.ReadElementContentAsString();
														break;
                                                    default:
                                                        // Unknown elements are skipped together with
                                                        // everything nested inside them.
                                                        xmlreader.Skip();
                                                        break;
                                                }
                                            }
                                            else
                                            {
                                                // Text, whitespace and other non-element nodes are
                                                // advanced one node at a time.
                                                xmlreader.Read();
                                            }
                                        }

										// The setting is added even when some fields were absent,
										// in which case those properties stay null.
										m_settings.Add(setting);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The original error is kept as the inner exception.
                throw new Exception("Failed to load AI Vision Configuration.", e);
            }
        }

        /// <summary>
        /// A plain holder for one Configuration entry's values, filled only by Load.
        /// </summary>
        public sealed class Setting
        {
            public string EntityName { get; set; }
            public string Name { get; set; }
            public string Url { get; set; }
            public string PredictionKey { get; set; }
            public string ServiceType { get; set; }
        }
    }
}
