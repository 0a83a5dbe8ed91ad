/*
 * Sends one email through a fixed REST endpoint by posting an XML SendEmail document through the
 * base class Invoke.
 */
using System.Xml;

namespace MobileCrm.Data.WebService
{
	public class RenvarenEmailService : WebServiceBase
	{
		public RenvarenEmailService()
		{
			this.Url = "https://services.vendor.example/rest/v1/MobileCRM/MobileCRM";
			this.IsRaw = true;
		}

		public void SendEmail(string sender, string address, string signature, string subject, string body)
		{
			this.Invoke("/SendEmail", 
				null,
				delegate(XmlWriter w, object o)
				{
					w.WriteStartElement("SendEmail");
					WriteMobileClient(w);
					w.WriteStartElement("Email");
					w.WriteElementString("Sender", sender);
					w.WriteElementString("Address", address);
					w.WriteElementString("AddressSignature", signature);
					w.WriteElementString("Subject", subject);
					w.WriteElementString("Body", body);
					w.WriteEndElement();
					w.WriteEndElement();
				},
				null,
				delegate(XmlReader r)
				{
					return null;
				});
		}
	}
}
