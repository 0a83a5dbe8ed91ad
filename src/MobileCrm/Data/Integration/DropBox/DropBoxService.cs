using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using MobileCrm.Data.WebService;
using Newtonsoft.Json;

namespace MobileCrm.Data.Integration.DropBox
{
	/// <summary>
	/// Dropbox (API v2) as a file synchronization source: the files under RootFolder, listed with a cursor kept in the
	/// query's anchor; download, upload and delete by path. The access token comes from the authorization code.
	/// </summary>
	public class DropBoxService : WebServiceBase, IFileSynchronizationService, IDisposable
	{
		const string ApiUrl = "https://api.dropboxapi.com/2/";
		const string ContentUrl = "https://content.dropboxapi.com/2/";

		public string AccessToken { get; set; }

		public string RootFolder { get; set; }

		public CloudStorageSource SourceId { get { return CloudStorageSource.DropBox; } }

		public bool HasMoreChanges { get; private set; }

		/// <summary>Exchanges the authorization code for an access token.</summary>
		public string GetAccessToken(string code, string clientId, string clientSecret, string redirectUrl)
		{
			var body = new StringBuilder();
			AppendUrlEncoded(body, "code", code);
			AppendUrlEncoded(body, "grant_type", "authorization_code");
			AppendUrlEncoded(body, "client_id", clientId);
			AppendUrlEncoded(body, "client_secret", clientSecret);
			AppendUrlEncoded(body, "redirect_uri", redirectUrl);
			var req = CreateRequestForUri(new Uri("https://api.dropboxapi.com/oauth2/token"));
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			SetRequestData(req, Encoding.UTF8.GetBytes(body.ToString()));
			return Read(req)["access_token"] as string;
		}

		public string GetUserName()
		{
			var account = Call("users/get_current_account", null);
			object name;
			return account.TryGetValue("name", out name) ? ((IDictionary<string, object>)name)["display_name"] as string : null;
		}

		/// <summary>
		/// Without an anchor, lists every file under the root folder (recursively); with one, the changes since it.
		/// The new cursor goes into the anchor; HasMoreChanges tells whether another page follows.
		/// </summary>
		public IEnumerable<FileObject> GetChanges(FileQuery query)
		{
			var result = string.IsNullOrEmpty(query.Anchor)
				? Call("files/list_folder", "{\"path\":" + JsonConvert.ToString(MakeRoot(query.RootFolder ?? RootFolder)) + ",\"recursive\":true}")
				: Call("files/list_folder/continue", "{\"cursor\":" + JsonConvert.ToString(query.Anchor) + "}");
			query.Anchor = result["cursor"] as string;
			HasMoreChanges = true.Equals(result["has_more"]);
			foreach (IDictionary<string, object> entry in (object[])result["entries"])
			{
				string tag = entry[".tag"] as string;
				if (tag == "folder")
					continue;
				var file = new FileObject(entry["path_display"] as string, false,
					tag == "file" ? DateTime.Parse((string)entry["server_modified"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) : DateTime.UtcNow,
					tag == "file" ? Convert.ToInt64(entry["size"], CultureInfo.InvariantCulture) : 0,
					tag == "deleted" ? FileChangeType.Delete : FileChangeType.Update);
				object value;
				if (entry.TryGetValue("id", out value))
					file.UniqueId = value as string;
				if (entry.TryGetValue("rev", out value))
					file.Revision = value as string;
				yield return file;
			}
		}

		public void DownloadFile(FileObject fobj, Stream destination)
		{
			var req = CreateContentRequest("files/download", "{\"path\":" + JsonConvert.ToString(CorrectPath(fobj.Path)) + "}");
			SetRequestData(req, new byte[0]);
			using (var resp = req.GetResponse())
			using (var s = resp.GetResponseStream())
				s.CopyTo(destination);
		}

		public void UploadFile(FileObject fobj, Stream source)
		{
			var req = CreateContentRequest("files/upload", "{\"path\":" + JsonConvert.ToString(CorrectPath(fobj.Path)) + ",\"mode\":\"overwrite\"}");
			req.ContentType = "application/octet-stream";
			SetRequestData(req, source, false);
			var file = Read(req);
			fobj.UniqueId = file["id"] as string;
			fobj.Revision = file["rev"] as string;
		}

		public void DeleteFile(FileObject fobj)
		{
			Call("files/delete_v2", "{\"path\":" + JsonConvert.ToString(CorrectPath(fobj.Path)) + "}");
		}

		/// <summary>Dropbox names the root "" and every other folder "/name".</summary>
		static string MakeRoot(string path)
		{
			if (string.IsNullOrEmpty(path) || path == "/")
				return "";
			return (path[0] == '/' ? path : "/" + path).TrimEnd('/');
		}

		string CorrectPath(string path)
		{
			var root = MakeRoot(RootFolder);
			if (!path.StartsWith("/", StringComparison.Ordinal))
				path = "/" + path;
			return path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase) ? path : root + path;
		}

		/// <summary>An RPC call: JSON arguments in (or none), JSON result out.</summary>
		IDictionary<string, object> Call(string endpoint, string arguments)
		{
			var req = CreateRequestForUri(new Uri(ApiUrl + endpoint));
			req.Method = "POST";
			req.Headers["Authorization"] = "Bearer " + AccessToken;
			req.ContentType = "application/json";
			SetRequestData(req, Encoding.UTF8.GetBytes(arguments ?? "null"));
			return Read(req);
		}

		HttpWebRequestSync CreateContentRequest(string endpoint, string arguments)
		{
			var req = CreateRequestForUri(new Uri(ContentUrl + endpoint));
			req.Method = "POST";
			req.Headers["Authorization"] = "Bearer " + AccessToken;
			// The header takes ASCII only: other characters go as JSON \u escapes.
			var ascii = new StringBuilder();
			foreach (char c in arguments)
				ascii.Append(c < 128 ? c.ToString() : "\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
			req.Headers["Dropbox-API-Arg"] = ascii.ToString();
			return req;
		}

		static IDictionary<string, object> Read(HttpWebRequestSync req)
		{
			using (var resp = req.GetResponse())
			using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				return JsonParser.ParseAsDictionary(reader.ReadToEnd());
		}
	}
}
