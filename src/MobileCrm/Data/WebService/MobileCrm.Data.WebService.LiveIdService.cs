/*
 * Requests a security token from a Live ID or Office 365 token service in the 2005/02 WS-Trust
 * dialect. IssueSecurityToken picks the endpoint and builds a Security header. That header carries
 * either a given federation token or a username and password, plus a device token for Live ID. It
 * then calls Invoke with IssueRequestWrite and IssueResponseRead. Parsing reuses
 * FederationService.ParseTokenXml, turns a Passport "pp" fault into an exception, and requires a
 * token. LiveIdSecurityToken renders the token with a fresh timestamp and no signature.
 */
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace MobileCrm.Data.WebService
{
	public class LiveIdService : WebServiceBase
	{
		private class LiveIdSecurityToken : SecurityToken
		{
			/// <summary>
			/// Wraps a new timestamp and the raw token in a Security element, without the signature
			/// the federation token adds.
			/// </summary>
			public override string CreateXmlToken()
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.AppendFormat("<Security xmlns=\"{0}\">", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
				stringBuilder.AppendFormat(SecurityToken.CreateXmlTimestamp());
				stringBuilder.Append(Token);
				stringBuilder.Append("</Security>");
				return stringBuilder.ToString();
			}
		}

		private const string WindowsLiveDeviceUrl = "https://login.live.com/ppsecure/DeviceAddCredential.srf";

		private const string WindowsLivePassportUrl = "https://login.live.com/liveidSTS.srf";

		/// <summary>
		/// Sets Version12, UserAgent and Url on this instance on each call. Office 365 uses the
		/// given url or the RST2 default. Otherwise the fixed Live endpoint is used with policy
		/// MBI_FED_SSL. The expiry is computed as in FederationService.
		/// </summary>
		public SecurityToken IssueSecurityToken(string url, string target, LoginInfo settings, SimpleLoginInfo login, bool office365, SecurityToken federationToken)
		{
			string policy = null;
			Version12 = true;
			UserAgent = string.Empty;
			if (office365)
			{
				if (string.IsNullOrEmpty(url))
				{
					url = "https://login.microsoftonline.com/RST2.srf";
				}
				Url = url;
			}
			else
			{
				Url = "https://login.live.com/liveidSTS.srf";
				// Runs before the header is built, because the device token is read from
				// settings.CrmOnlineDeviceToken below.
				LiveIdTicketManager.IssueDeviceToken(settings);
				policy = "MBI_FED_SSL";
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendFormat("<Security xmlns=\"{0}\">", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			stringBuilder.AppendFormat(SecurityToken.CreateXmlTimestamp());
			// A federation token, such as an assertion from FederationService, replaces the
			// username credentials.
			if (federationToken != null)
			{
				stringBuilder.Append(federationToken.Token);
			}
			else
			{
				// Username comes from login.UserName, and both it and the password are
				// XML-encoded.
				stringBuilder.AppendFormat("<UsernameToken a:Id=\"user\"><Username>{0}</Username><Password Type=\"{2}\">{1}</Password></UsernameToken>", LiveIdTicketManager.XmlEncode(login.UserName), LiveIdTicketManager.XmlEncode(login.Password), "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText");
				if (!office365)
				{
					// Only non-Office 365 requests carry the device token.
					stringBuilder.AppendFormat("<BinarySecurityToken ValueType=\"urn:liveid:device\">{0}</BinarySecurityToken>", settings.CrmOnlineDeviceToken);
				}
			}
			stringBuilder.Append("</Security>");
			string requestElementName = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue";
			// The array order is target, policy. Policy is null for Office 365, so no
			// PolicyReference is written.
			SecurityToken securityToken = (SecurityToken)Invoke(requestElementName, new string[2] { target, policy }, IssueRequestWrite, delegate(XmlWriter writer)
			{
				writer.WriteRaw(stringBuilder.ToString());
			}, IssueResponseRead);
			securityToken.Expires = RequestSentDate + securityToken.Lifetime;
			securityToken.Expires = securityToken.Expires.AddMinutes(-1.0);
			return securityToken;
		}

		/// <summary>
		/// Copies every field except TokenType.
		/// </summary>
		public static SecurityToken CreateTokenFrom(SecurityToken source)
		{
			LiveIdSecurityToken liveIdSecurityToken = new LiveIdSecurityToken();
			liveIdSecurityToken.BinarySecret = source.BinarySecret;
			liveIdSecurityToken.Expires = source.Expires;
			liveIdSecurityToken.KeyIdentifier = source.KeyIdentifier;
			liveIdSecurityToken.Lifetime = source.Lifetime;
			liveIdSecurityToken.Token = source.Token;
			return liveIdSecurityToken;
		}

		public static SecurityToken CreateTokenFrom(Dictionary<string, object> source)
		{
			return SecurityToken.CreateTokenFrom<LiveIdSecurityToken>(source);
		}

		/// <summary>
		/// A PolicyReference with the policy as its URI is written only when policy is non-empty.
		/// </summary>
		private static void IssueRequestWrite(XmlWriter writer, object arg)
		{
			string[] array = (string[])arg;
			string target = array[0];
			string policy = array[1];
			writer.WriteStartElement("t", "RequestSecurityToken", "http://schemas.xmlsoap.org/ws/2005/02/trust");
			writer.WriteStartElement("wsp", "AppliesTo", "http://schemas.xmlsoap.org/ws/2004/09/policy");
			writer.WriteStartElement("EndpointReference", "http://www.w3.org/2005/08/addressing");
			writer.WriteElementString("Address", "http://www.w3.org/2005/08/addressing", target);
			writer.WriteEndElement();
			writer.WriteEndElement();
			if (!string.IsNullOrEmpty(policy))
			{
				writer.WriteStartElement("PolicyReference", "http://schemas.xmlsoap.org/ws/2004/09/policy");
				writer.WriteAttributeString("URI", policy);
				writer.WriteEndElement();
			}
			writer.WriteElementString("RequestType", "http://schemas.xmlsoap.org/ws/2005/02/trust", "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue");
			writer.WriteEndElement();
		}

		/// <summary>
		/// Fails with InvalidOperationException when no RequestedSecurityToken filled Token, even
		/// if the reply was otherwise well-formed.
		/// </summary>
		private static object IssueResponseRead(XmlReader reader)
		{
			LiveIdSecurityToken liveIdSecurityToken = new LiveIdSecurityToken();
			string trustNamespace = "http://schemas.xmlsoap.org/ws/2005/02/trust";
			reader.ReadStartElement("RequestSecurityTokenResponse", trustNamespace);
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				if (!FederationService.ParseTokenXml(reader, trustNamespace, liveIdSecurityToken))
				{
					// A "pp" child marks a Passport fault. ThrowIssueSoapFault always throws, so
					// the Skip below is never reached for it.
					if (reader.LocalName == "pp")
					{
						ThrowIssueSoapFault(reader);
					}
					reader.Skip();
				}
			}
			reader.ReadEndElement();
			if (string.IsNullOrEmpty(liveIdSecurityToken.Token))
			{
				throw new InvalidOperationException("Invalid SOAP response.");
			}
			return liveIdSecurityToken;
		}

		/// <summary>
		/// Appends each reqstatus and errorstatus text to the message, skips other children, then
		/// throws. For example, values A and B give "LiveId =&gt; Issue failed; reqstatus=A;
		/// errorstatus=B".
		/// </summary>
		private static void ThrowIssueSoapFault(XmlReader reader)
		{
			StringBuilder stringBuilder = new StringBuilder("LiveId => Issue failed");
			reader.ReadStartElement("pp", "http://schemas.microsoft.com/Passport/SoapServices/SOAPFault");
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				string localName = reader.LocalName;
				if (localName == "reqstatus" || localName == "errorstatus")
				{
					stringBuilder.Append("; ").Append(localName).Append("=");
					string value = reader.ReadElementContentAsString();
					stringBuilder.Append(value);
				}
				else
				{
					reader.Skip();
				}
			}
			throw new System.Net.RenvarenSoapException(stringBuilder.ToString());
		}
	}
}
