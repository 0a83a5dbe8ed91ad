using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace MobileCrm.Data
{
	/// <summary>
	/// An account on another server (Exchange, Google, SharePoint, e-signature, cloud storage ...). The accounts are
	/// kept in the storage file "ServerAccounts.xml", each as the XML of its own type.
	/// </summary>
	public class ServerAccount
	{
		const string FileName = "ServerAccounts.xml";

		public string Name { get; set; }
		public string Url { get; set; }
		public string UserName { get; set; }

		/// <summary>
		/// The password or access token.
		/// </summary>
		public string Password { get; set; }

		public string Email { get; set; }

		/// <summary>
		/// The account signs in with the same credentials as the CRM server.
		/// </summary>
		public bool IsSameAsCrm { get; set; }

		/// <summary>
		/// Id of the account in the MSAL token cache, when signed in through MSAL.
		/// </summary>
		public string MSALAccountId { get; set; }

		public bool IsMSAL
		{
			get { return !string.IsNullOrEmpty(MSALAccountId); }
		}

		/// <summary>
		/// The account's own OAuth token, when it signed in online.
		/// </summary>
		public OAuthToken Token { get; set; }

		public bool IsOnline
		{
			get { return Token != null; }
		}

		/// <summary>
		/// The account's OAuth token for the scopes, refreshed (and stored) when it has expired.
		/// </summary>
		public OAuthToken GetAccessToken(Configuration config, string scopes)
		{
			var token = Token;
			if (token.AccessExpireDate <= DateTime.UtcNow || token.Scopes != scopes)
			{
				token.Scopes = scopes;
				new WebService.OAuthClient().RefreshToken(token);
				Save(config);
			}
			return token;
		}

		/// <summary>
		/// Stores this account in the account list, in place of the stored account of the same name.
		/// </summary>
		public void Save(Configuration config)
		{
			var accounts = Load(config);
			int i = accounts.FindIndex(a => a.Name == Name);
			if (i >= 0)
				accounts[i] = this;
			else
				accounts.Add(this);
			Save(config, accounts);
		}

		public static ServerAccount Create(string name)
		{
			return new ServerAccount { Name = name };
		}

		public static List<ServerAccount> Load(Configuration config)
		{
			var list = new List<ServerAccount>();
			if (!config.FileExists(FileName))
				return list;
			var doc = new XmlDocument();
			doc.Load(config.GetStoragePath(FileName));
			foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
			{
				var type = Type.GetType(element.GetAttribute("Type"));
				if (type == null || !typeof(ServerAccount).IsAssignableFrom(type))
					continue;
				using (var reader = new XmlNodeReader(element.FirstChild))
					list.Add((ServerAccount)new XmlSerializer(type).Deserialize(reader));
			}
			return list;
		}

		/// <summary>
		/// The first stored account of the type, or null.
		/// </summary>
		public static T Load<T>(Configuration config) where T : ServerAccount
		{
			return Load(config).OfType<T>().FirstOrDefault();
		}

		public static void Save(Configuration config, IEnumerable<ServerAccount> accounts)
		{
			var doc = new XmlDocument();
			var root = doc.AppendChild(doc.CreateElement("Accounts"));
			foreach (var account in accounts)
			{
				var type = account.GetType();
				var element = (XmlElement)root.AppendChild(doc.CreateElement("Account"));
				element.SetAttribute("Type", type.AssemblyQualifiedName);
				var nav = element.CreateNavigator();
				using (var writer = nav.AppendChild())
					new XmlSerializer(type).Serialize(writer, account);
			}
			var path = config.GetStoragePath(FileName);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			doc.Save(path);
		}
	}
}
