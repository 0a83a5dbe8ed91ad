/*
 * Parses a JSON login object into a LoginInfo by reading it through the JSON-to-XML reader, where
 * each member becomes an element named after its key. Values under "url", "username" and
 * "password" are copied; other members are read and discarded. A result that fails IsValid is
 * returned as null.
 */
using System.Xml;
using System.Runtime.Serialization.Json;
using System.Text;

namespace MobileCrm.Data
{
    public static class LoginInfoSerializer
    {
        public static LoginInfo FromJSON(string jsonData)
        {
            LoginInfo login = new LoginInfo();
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(jsonData), XmlDictionaryReaderQuotas.Max))
            {
                XmlNameTable nt = reader.NameTable;
                string orgUrl = nt.Add("url");
                string username = nt.Add("username");
                string pwd = nt.Add("password");
                // Steps into the root object element so the loop walks its member elements.
                reader.ReadStartElement();
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    string name = reader.LocalName;
                    reader.ReadStartElement();
                    // Members with no text value are skipped, leaving the matching LoginInfo
                    // property unset.
                    if (reader.HasValue)
                    {
                        if (name == orgUrl)
                            login.OrganizationUrl = reader.ReadContentAsString();
                        else if (name == username)
                            login.UserLogin = reader.ReadContentAsString();
                        else if (name == pwd)
                            login.Password = reader.ReadContentAsString();
                        else
                            reader.ReadContentAsString();
                    }
                    // Closes the member element so the loop lands on the next member or the root's
                    // end element.
                    reader.ReadEndElement();
                }
                reader.ReadEndElement();
            }
            // Callers get null, not a partly filled object.
            if (!login.IsValid)
                return null;
            return login;
        }
    }
}
