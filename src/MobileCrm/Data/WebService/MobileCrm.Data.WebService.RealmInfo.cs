/*
 * Asks the Microsoft online login service which realm a user name belongs to. It POSTs the
 * form-encoded login with xml=1 to GetUserRealm.srf and reads the XML reply into properties.
 * STSAuthURL is stored with the ADFS usernamemixed trust path already added. Empty and unknown
 * elements are skipped, so their properties stay null.
 */
using Renvaren.Data;
using System.IO;
using System.Text;
using System.Xml;

namespace MobileCrm.Data.WebService
{
	internal class RealmInfo
	{
		public string AuthURL { get; set; }

		public string STSAuthURL { get; set; }

		public string MetadataUrl { get; set; }

		public string State { get; set; }

		public string UserState { get; set; }

		public string FederationGlobalVersion { get; set; }

		public static RealmInfo Query(string userName)
		{
			// URL-encoding keeps characters such as '@' or '&' in the name from breaking the form
			// body.
			byte[] content = Encoding.UTF8.GetBytes("login=" + HttpUtility.UrlEncode(userName) + "&xml=1");
			return Http.Execute("https://login.microsoftonline.com/GetUserRealm.srf", false, "application/x-www-form-urlencoded", content, delegate(Stream stream)
			{
				RealmInfo realmInfo = new RealmInfo();
				using (XmlReader xmlReader = XmlReader.Create(stream, new XmlReaderSettings
				{
					IgnoreComments = true,
					IgnoreProcessingInstructions = true,
					IgnoreWhitespace = true
				}))
				{
					// Steps inside the root element; the loop then walks its children.
					xmlReader.ReadStartElement();
					while (xmlReader.NodeType != XmlNodeType.EndElement)
					{
						if (xmlReader.NodeType == XmlNodeType.Element)
						{
							// Empty elements are skipped because ReadElementString on them would
							// leave the value empty and the property should stay null.
							if (xmlReader.IsEmptyElement)
							{
								xmlReader.Skip();
								continue;
							}
							switch (xmlReader.LocalName)
							{
							case "AuthURL":
								realmInfo.AuthURL = xmlReader.ReadElementString();
								break;
							case "STSAuthURL":
							{
								string baseUrl = xmlReader.ReadElementString();
								// The reported base URL gets
								// "/adfs/services/trust/13/usernamemixed" through
								// HttpUtility.BuildUrl.
								realmInfo.STSAuthURL = HttpUtility.BuildUrl(baseUrl, "/adfs/services/trust/13/usernamemixed");
								break;
							}
							case "MEXURL":
								realmInfo.MetadataUrl = xmlReader.ReadElementString();
								break;
							case "State":
								realmInfo.State = xmlReader.ReadElementString();
								break;
							case "UserState":
								realmInfo.UserState = xmlReader.ReadElementString();
								break;
							case "FederationGlobalVersion":
								realmInfo.FederationGlobalVersion = xmlReader.ReadElementString();
								break;
							default:
								xmlReader.Skip();
								break;
							}
						}
					}
					// Consumes the root's end tag after the last child.
					xmlReader.ReadEndElement();
				}
				return realmInfo;
			});
		}
	}
}
