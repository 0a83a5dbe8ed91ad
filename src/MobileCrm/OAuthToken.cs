using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;

namespace MobileCrm
{
	/// <summary>
	/// Tokens of an OAuth 2 / OpenID Connect sign-in, with what is needed to refresh them.
	/// </summary>
	public class OAuthToken
	{
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		public string IdToken { get; set; }
		public DateTime AccessExpireDate { get; set; }
		public string AuthorityEndpoint { get; set; }
		public string ClientId { get; set; }
		public string Scopes { get; set; }
		public string AuthType { get; set; }
		public string UserName { get; set; }
		public string UserId { get; set; }

		/// <summary>An OpenID Connect sign-in: the ID token identifies the user.</summary>
		[XmlIgnore]
		public bool IsOpenId
		{
			get { return !string.IsNullOrEmpty(IdToken); }
		}

		public OAuthToken Clone()
		{
			return (OAuthToken)MemberwiseClone();
		}

		/// <summary>The other names the ID token gives the same user (e.g. upn or email beside preferred_username).</summary>
		[XmlIgnore]
		public List<string> AlternateUserNames { get; set; }

		/// <summary>
		/// Takes the user name from the ID token's claims (preferred_username, upn, email, unique_name or sub, the
		/// first present); the other present ones become AlternateUserNames.
		/// </summary>
		public void DefineUserUniqueName()
		{
			if (string.IsNullOrEmpty(IdToken))
				return;
			string[] parts = IdToken.Split('.');
			if (parts.Length < 2)
				return;
			string payload = parts[1].Replace('-', '+').Replace('_', '/');
			payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
			var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
			var names = new List<string>();
			foreach (var name in new[] { "preferred_username", "upn", "email", "unique_name", "sub" })
			{
				var value = (string)claims[name];
				if (!string.IsNullOrEmpty(value) && !names.Contains(value))
					names.Add(value);
			}
			if (names.Count == 0)
				return;
			UserName = names[0];
			AlternateUserNames = names.GetRange(1, names.Count - 1);
		}
	}
}
