/*
 * Requests security tokens from a WS-Trust issuer and turns them into signed WS-Security headers.
 * Issue sets up a private instance with the URL, SOAP 1.2 and any credentials. IssueSecurityToken
 * then calls Invoke with three parts: IssueRequestWrite writes the RequestSecurityToken body, the
 * caller's header is written raw, and IssueResponseRead parses the reply. ParseTokenXml sends each
 * reply child to a reader that fills one token field, and LiveIdService reuses it.
 * FederationSecurityToken.CreateXmlToken later renders a token as a Security header whose
 * signature is an HMAC-SHA1 keyed by the proof secret. CreateTokenFrom rebuilds that token type
 * from another token or from a dictionary.
 */
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace MobileCrm.Data.WebService
{
	public class FederationService : WebServiceBase
	{
		private class FederationSecurityToken : SecurityToken
		{
			/// <summary>
			/// Builds the header from a fresh timestamp, the raw token and an XML signature. The
			/// timestamp text is hashed through Configuration.SHA1ComputeHash and its base64 form
			/// becomes DigestValue. The SignedInfo text is fed fragment by fragment into an HMAC
			/// keyed by the decoded BinarySecret, so the HMAC covers exactly the characters placed
			/// in the signature. The "#_0" reference points at the wsu:Id that CreateXmlTimestamp
			/// gives the timestamp.
			/// </summary>
			public override string CreateXmlToken()
			{
				string timestamp = SecurityToken.CreateXmlTimestamp();
				string digest = Convert.ToBase64String(Configuration.SHA1ComputeHash(Encoding.UTF8.GetBytes(timestamp)));
				Encoding utf8 = Encoding.UTF8;
				UTF8Encoding utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
				StringBuilder signature = new StringBuilder("<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">");
				HMACSHA1 hmac = new HMACSHA1(Convert.FromBase64String(BinarySecret));
				FederationService.SignatureAppend(utf8, signature, hmac, "<SignedInfo xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"></CanonicalizationMethod><SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#hmac-sha1\"></SignatureMethod><Reference URI=\"#");
				FederationService.SignatureAppend(utf8NoBom, signature, hmac, "_0");
				FederationService.SignatureAppend(utf8, signature, hmac, "\"><Transforms><Transform Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"></Transform></Transforms><DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\"></DigestMethod><DigestValue>");
				FederationService.SignatureAppend(utf8NoBom, signature, hmac, digest);
				FederationService.SignatureAppend(utf8, signature, hmac, "</DigestValue></Reference></SignedInfo>");
				// An empty final block finishes the HMAC, and hmac.Hash can only be read after
				// this.
				hmac.TransformFinalBlock(new byte[0], 0, 0);
				string signatureValue = Convert.ToBase64String(hmac.Hash);
				signature.Append($"<SignatureValue>{signatureValue}</SignatureValue>");
				// The KeyInfo names the SAML assertion by its KeyIdentifier. The a and b prefixes
				// it uses are declared on the Security element that wraps this signature.
				signature.Append($"<KeyInfo><a:SecurityTokenReference b:TokenType=\"http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV1.1\"><a:KeyIdentifier ValueType=\"http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.0#SAMLAssertionID\">{KeyIdentifier}</a:KeyIdentifier></a:SecurityTokenReference></KeyInfo>");
				signature.Append("</Signature>");
				StringBuilder header = new StringBuilder();
				header.AppendFormat("<a:Security xmlns:a=\"{0}\" xmlns:b=\"{1}\">", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", "http://docs.oasis-open.org/wss/oasis-wss-wssecurity-secext-1.1.xsd");
				// Order inside Security is timestamp, token, then signature, so the signature
				// comes after the timestamp it references.
				header.Append(timestamp);
				header.Append(Token);
				header.Append(signature);
				header.Append("</a:Security>");
				return header.ToString();
			}
		}

		/// <summary>
		/// Only Issue creates instances, so every call runs through its setup.
		/// </summary>
		private FederationService()
		{
			m_xmlReaderSettings = new XmlReaderSettings();
		}

		/// <summary>
		/// An empty or null adfsUsername falls back to login.UserLogin. For example, adfsUsername
		/// "x" sends "x" with login.Password.
		/// </summary>
		public static string CreateUserNameSecurityToken(SimpleLoginInfo login, string adfsUsername = null)
		{
			return CreateUserNameSecurityToken(string.IsNullOrEmpty(adfsUsername) ? login.UserLogin : adfsUsername, login.Password);
		}

		/// <summary>
		/// Produces an unsigned header holding a timestamp and a PasswordText UsernameToken. Both
		/// the user name and the password are XML-encoded first.
		/// </summary>
		public static string CreateUserNameSecurityToken(string userLogin, string password)
		{
			return $"\r\n<Security xmlns='{"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"}'>\r\n\t{SecurityToken.CreateXmlTimestamp()}\r\n\t<UsernameToken>\r\n\t\t<Username>{LiveIdTicketManager.XmlEncode(userLogin)}</Username>\r\n\t\t<Password Type='{"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText"}'>{LiveIdTicketManager.XmlEncode(password)}</Password>\r\n\t</UsernameToken>\r\n</Security>";
		}

		/// <summary>
		/// Uses the WS-Trust 1.3 namespace when the caller gives none.
		/// </summary>
		public static SecurityToken Issue(SimpleLoginInfo login, string url, string target, string userInfoSecurityHeader, string keyType)
		{
			return Issue(login, url, target, userInfoSecurityHeader, keyType, "http://docs.oasis-open.org/ws-sx/ws-trust/200512");
		}

		/// <summary>
		/// Credentials are set only when login is given. The using block disposes the service once
		/// the token has been parsed.
		/// </summary>
		public static SecurityToken Issue(SimpleLoginInfo login, string url, string target, string userInfoSecurityHeader, string keyType, string trustNamespace)
		{
			using (FederationService federationService = new FederationService())
			{
				federationService.Url = url;
				federationService.Version12 = true;
				federationService.UserAgent = string.Empty;
				if (login != null)
				{
					federationService.Credentials = login.ToNetworkCredentials();
				}
				return federationService.IssueSecurityToken(target, userInfoSecurityHeader, keyType, trustNamespace);
			}
		}

		/// <summary>
		/// The action is trustNamespace + "/RST/Issue". The three arguments travel as a string
		/// array in the order IssueRequestWrite reads them, and the caller's header text is written
		/// raw into the SOAP header.
		/// </summary>
		private SecurityToken IssueSecurityToken(string target, string header, string keyType, string trustNamespace)
		{
			string requestElementName = trustNamespace + "/RST/Issue";
			SecurityToken securityToken = (SecurityToken)Invoke(requestElementName, new string[3] { target, keyType, trustNamespace }, IssueRequestWrite, delegate(XmlWriter writer)
			{
				writer.WriteRaw(header);
			}, IssueResponseRead);
			// Expiry counts from when the request was sent, not from the server's Created time,
			// and is shortened by one minute. For example, a request sent at 10:00 with an 8h
			// lifetime gives 17:59.
			securityToken.Expires = RequestSentDate + securityToken.Lifetime;
			securityToken.Expires = securityToken.Expires.AddMinutes(-1.0);
			return securityToken;
		}

		/// <summary>
		/// Copies all six fields into a FederationSecurityToken, so CreateXmlToken yields the
		/// signed form.
		/// </summary>
		public static SecurityToken CreateTokenFrom(SecurityToken source)
		{
			FederationSecurityToken federationSecurityToken = new FederationSecurityToken();
			federationSecurityToken.BinarySecret = source.BinarySecret;
			federationSecurityToken.Expires = source.Expires;
			federationSecurityToken.KeyIdentifier = source.KeyIdentifier;
			federationSecurityToken.Lifetime = source.Lifetime;
			federationSecurityToken.TokenType = source.TokenType;
			federationSecurityToken.Token = source.Token;
			return federationSecurityToken;
		}

		public static SecurityToken CreateTokenFrom(Dictionary<string, object> source)
		{
			// Keys missing from the dictionary leave the matching fields at their defaults.
			return SecurityToken.CreateTokenFrom<FederationSecurityToken>(source);
		}

		/// <summary>
		/// The same text goes to the HMAC (as bytes in enc) and into the signature builder. This
		/// keeps the signed bytes and the emitted XML identical.
		/// </summary>
		private static void SignatureAppend(Encoding enc, StringBuilder signature, HMACSHA1 hash, string fragment)
		{
			byte[] bytes = enc.GetBytes(fragment);
			hash.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
			signature.Append(fragment);
		}

		/// <summary>
		/// Writes RequestSecurityToken containing AppliesTo/EndpointReference/Address = target, an
		/// optional KeyType and RequestType = trustNamespace + "/Issue". The array order is target,
		/// keyType, trustNamespace.
		/// </summary>
		private static void IssueRequestWrite(XmlWriter writer, object arg)
		{
			string[] array = (string[])arg;
			string target = array[0];
			string keyType = array[1];
			string trustNamespace = array[2];
			writer.WriteStartElement("trust", "RequestSecurityToken", trustNamespace);
			writer.WriteStartElement("wsp", "AppliesTo", "http://schemas.xmlsoap.org/ws/2004/09/policy");
			writer.WriteStartElement("EndpointReference", "http://www.w3.org/2005/08/addressing");
			writer.WriteElementString("Address", "http://www.w3.org/2005/08/addressing", target);
			// Closes EndpointReference and then AppliesTo.
			writer.WriteEndElement();
			writer.WriteEndElement();
			// A null or empty keyType leaves out the KeyType element, so the issuer's default
			// applies.
			if (!string.IsNullOrEmpty(keyType))
			{
				writer.WriteElementString("KeyType", trustNamespace, keyType);
			}
			writer.WriteElementString("RequestType", trustNamespace, trustNamespace + "/Issue");
			// Closes RequestSecurityToken.
			writer.WriteEndElement();
		}

		private static object IssueResponseRead(XmlReader reader)
		{
			FederationSecurityToken federationSecurityToken = new FederationSecurityToken();
			// The trust namespace is taken from the reply's root element, so replies in any
			// WS-Trust version are matched.
			string namespaceURI = reader.NamespaceURI;
			// A RequestSecurityTokenResponseCollection wrapper is stepped into, and only its first
			// response is read.
			if (reader.LocalName == "RequestSecurityTokenResponseCollection")
			{
				reader.ReadStartElement();
			}
			reader.ReadStartElement("RequestSecurityTokenResponse", namespaceURI);
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				// Children that ParseTokenXml does not recognize are skipped whole.
				if (!ParseTokenXml(reader, namespaceURI, federationSecurityToken))
				{
					reader.Skip();
				}
			}
			return federationSecurityToken;
		}

		/// <summary>
		/// Dispatches on local name only. It returns true after consuming a known element;
		/// otherwise it returns false and leaves the reader on the unknown element for the caller
		/// to handle. The namespace is checked by the child readers when they open their elements.
		/// </summary>
		public static bool ParseTokenXml(XmlReader reader, string trustNamespace, SecurityToken result)
		{
			switch (reader.LocalName)
			{
			case "Lifetime":
				ReadXmlLifetime(reader, trustNamespace, result);
				break;
			case "TokenType":
				result.TokenType = reader.ReadElementContentAsString();
				break;
			case "RequestedSecurityToken":
				ReadXmlRequestedSecurityToken(reader, trustNamespace, result);
				break;
			case "RequestedProofToken":
				ReadXmlRequestedProofToken(reader, trustNamespace, result);
				break;
			case "RequestedAttachedReference":
				ReadXmlRequestedAttachedReference(reader, trustNamespace, result);
				break;
			default:
				return false;
			}
			return true;
		}

		/// <summary>
		/// Expects Created and then Expires as the first two children, converts both to UTC and
		/// stores the difference. For example, Created 10:00Z and Expires 18:00Z give a Lifetime of
		/// 8h.
		/// </summary>
		private static void ReadXmlLifetime(XmlReader reader, string trustNamespace, SecurityToken result)
		{
			reader.ReadStartElement("Lifetime", trustNamespace);
			DateTime created = reader.ReadElementContentAsDateTime().ToUniversalTime();
			DateTime expires = reader.ReadElementContentAsDateTime().ToUniversalTime();
			reader.ReadEndElement();
			result.Lifetime = expires - created;
		}

		private static void ReadXmlRequestedSecurityToken(XmlReader reader, string trustNamespace, SecurityToken result)
		{
			reader.ReadStartElement("RequestedSecurityToken", trustNamespace);
			// ReadOuterXml keeps the whole assertion element, including its tags. CreateXmlToken
			// later appends this raw into the header.
			result.Token = reader.ReadOuterXml();
			reader.ReadEndElement();
		}

		private static void ReadXmlRequestedProofToken(XmlReader reader, string trustNamespace, SecurityToken result)
		{
			reader.ReadStartElement("RequestedProofToken", trustNamespace);
			// The base64 secret read here is decoded into the HMAC key when the header is signed.
			result.BinarySecret = reader.ReadElementContentAsString("BinarySecret", trustNamespace);
			reader.ReadEndElement();
		}

		private static void ReadXmlRequestedAttachedReference(XmlReader reader, string trustNamespace, SecurityToken result)
		{
			// Reads KeyIdentifier inside SecurityTokenReference. Any other first child is skipped
			// and KeyIdentifier stays unset, and both elements are then closed.
			reader.ReadStartElement("RequestedAttachedReference", trustNamespace);
			reader.ReadStartElement("SecurityTokenReference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			if (reader.LocalName == "KeyIdentifier")
			{
				result.KeyIdentifier = reader.ReadElementContentAsString("KeyIdentifier", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			}
			else
			{
				reader.Skip();
			}
			reader.ReadEndElement();
			reader.ReadEndElement();
		}
	}
}
