/*
 * Builds the encrypted credential payload for external authentication and turns the encrypted
 * reply into typed credentials. EncryptRequest makes a fresh AES key and IV and hands them back to
 * the caller, who must keep them and pass the same pair to DecryptResponse. The decrypted reply is
 * XML that ReadElement turns into nested dictionaries. The private constructor then picks out the
 * URL, either the user name and password or a security token, and the customer references.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Xml;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Crm2011;

namespace MobileCrm.Data.Customization
{
	public class ExternalUserCredentials
	{
		internal static byte[] EncryptRequest(LoginInfo settings, SimpleLoginInfo login, out byte[] key, out byte[] iv)
		{
			// Payload fields are separated by '\n': the URL then the OAuth2 token, or the URL,
			// password and user name, e.g. "url\nsecret\nbob".
			StringBuilder request = new StringBuilder(settings.Url);
			request.Append('\n');

			if (login.UserMode == UserMode.OAuth2)
			{
				OAuthToken token = settings.ProtectedSettings.ServiceToken;
				// An OpenID token contributes its ID token; any other token contributes its access
				// token.
				request.Append(token.IsOpenId ? token.IdToken : token.AccessToken);
			}
			else
			{
				request.Append(login.Password);
				request.Append('\n');
				request.Append(login.UserName);
			}

			byte[] data = System.Text.Encoding.UTF8.GetBytes(request.ToString());

			// Aes.Create yields a new random key and IV on each call, with CBC mode and PKCS7
			// padding by default; the out parameters are the caller's only copy for reading the
			// reply.
			using (Aes aes = Aes.Create())
			{
				key = aes.Key;
				iv = aes.IV;
				using (ICryptoTransform encryptor = aes.CreateEncryptor())
				{
					data = encryptor.TransformFinalBlock(data, 0, data.Length);
				}
			}

			return data;
		}

		internal static ExternalUserCredentials DecryptResponse(byte[] key, byte[] iv, byte[] data)
		{
			using (Aes aes = Aes.Create())
			{
				// Decryption uses the caller's key and IV, so it can only succeed on a reply
				// encrypted with the pair EncryptRequest produced.
				using (var decryptor = aes.CreateDecryptor(key, iv))
				{
					data = decryptor.TransformFinalBlock(data, 0, data.Length);
				}
			}

			Dictionary<string, object> response = new Dictionary<string, object>();

			using (MemoryStream stream = new MemoryStream(data))
			using (XmlReader r = XmlReader.Create(stream, new XmlReaderSettings { IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true }))
			{
				// The root element is consumed here so ReadElement starts at its first child; the
				// final ReadEndElement closes that root.
				r.ReadStartElement();
				ReadElement(r, response);
				r.ReadEndElement();
			}

			return new ExternalUserCredentials(response);
		}

		private static void ReadElement(XmlReader r, Dictionary<string, object> dict)
		{
			// Walks sibling elements and stops at the parent's end tag, which the caller consumes.
			while (r.NodeType == XmlNodeType.Element)
			{
				// Empty elements such as <Token/> are skipped and leave no key in the dictionary.
				if (r.IsEmptyElement)
				{
					r.Read();
					continue;
				}

				var name = r.LocalName;
				r.ReadStartElement();

				// A text child becomes a string value; any other content becomes a nested
				// dictionary filled recursively. A repeated element name overwrites the earlier
				// entry.
				if (r.NodeType == XmlNodeType.Text)
				{
					dict[name] = r.ReadContentAsString();
				}
				else
				{
					var child = new Dictionary<string, object>();
					dict[name] = child;
					ReadElement(r, child);
				}

				r.ReadEndElement();
			}
		}

		private ExternalUserCredentials(Dictionary<string, object> response)
		{
			object value;
			int authType;

			// A missing or non-numeric AuthenticationType leaves the property at the enum's
			// default value.
			if (response.TryGetValue("AuthenticationType", out value) && int.TryParse((string)value, out authType))
			{
				AuthenticationType = (ExternalAuthType)authType;
			}

			// Url is required: the indexer throws KeyNotFoundException if it is absent, and the
			// same holds for Username and Password under Standard.
			Url = (string)response["Url"];

			if (AuthenticationType == ExternalAuthType.Standard)
			{
				Username = (string)response["Username"];
				Password = (string)response["Password"];
			}
			else if (response.TryGetValue("Token", out value))
			{
				// The token dictionary is parsed by the service matching the auth type; any other
				// type leaves Token null, which AuthenticateEx rejects for non-Standard types.
				if (AuthenticationType == ExternalAuthType.OnlineFederation)
				{
					Token = LiveIdService.CreateTokenFrom((Dictionary<string, object>)value);
				}
				else if (AuthenticationType == ExternalAuthType.Federation)
				{
					Token = FederationService.CreateTokenFrom((Dictionary<string, object>)value);
				}
				else if (AuthenticationType == ExternalAuthType.OAuth)
				{
					Token = OAuth2SecurityToken.CreateTokenFrom((Dictionary<string, object>)value);
				}
			}

			if (response.TryGetValue("CustomerId", out value))
			{
				CustomerId = ConvertToReference(value);
			}

			if (response.TryGetValue("CustomerUserId", out value))
			{
				CustomerUserId = ConvertToReference(value);
			}

			if (response.TryGetValue("CustomerProjectId", out value))
			{
				CustomerProjectId = (string)value;
			}
		}

		private IReference ConvertToReference(object value)
		{
			var d = (Dictionary<string, object>)value;
			object name;

			// A missing or empty Name becomes "Unknown", while Id must parse as a Guid and
			// LogicalName must be present.
			if (!d.TryGetValue("Name", out name) || string.IsNullOrEmpty((string)name))
			{
				name = "Unknown";
			}

			return new Reference(new Guid((string)d["Id"]), (string)d["LogicalName"], (string)name);
		}

		public ExternalAuthType AuthenticationType { get; private set; }
		public string Url { get; private set; }
		public string Username { get; private set; }
		public string Password { get; private set; }
		public SecurityToken Token { get; private set; }
		public IReference CustomerId { get; private set; }
		public IReference CustomerUserId { get; private set; }
		public string CustomerProjectId { get; private set; }
	}
}
