using System.Xml;

namespace MobileCrm.Data.WebService.Oracle
{
	/// <summary>
	/// The WS-Security header of the Oracle SOAP services: a user name token with the password as text.
	/// </summary>
	internal static class OracleWSSecurity
	{
		const string SecurityNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
		const string PasswordTextType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";

		public static void WriteSecurityHeader(XmlWriter writer, string userName, string password)
		{
			writer.WriteStartElement("wsse", "Security", SecurityNs);
			writer.WriteStartElement("wsse", "UsernameToken", SecurityNs);
			writer.WriteElementString("wsse", "Username", SecurityNs, userName);
			writer.WriteStartElement("wsse", "Password", SecurityNs);
			writer.WriteAttributeString("Type", PasswordTextType);
			writer.WriteString(password);
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
		}
	}
}
