/*
 * Queries a remote XML version manifest for an edition and organization id, and downloads an
 * installer into the configuration's file storage. Each async method starts a new thread that runs
 * its synchronous counterpart. That thread reports through the callback either the result with a
 * null exception, or null with the caught exception.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Threading;

namespace MobileCrm.Data.Customization
{
	public static class ApplicationVersionCheckService
	{
		public class Result
		{
			public string Version { get; set; }
			public string Message { get; set; }
			public string DownloadUrl { get; set; }
		}

		/// <summary>
		/// The callback runs on the new background thread, not on the caller's thread, so UI work
		/// inside it must be marshalled back by the caller.
		/// </summary>
		public static void QueryVersionAsync(string edition, Guid orgId, Action<Result, Exception> result)
		{
			Thread thread = new Thread(() =>
				                           {
					try
					{
						Result r = QueryVersion(edition, orgId);
						result.Invoke(r, null);
					}
					catch (Exception ex)
					{
						result.Invoke(null, ex);
					}
				});
			thread.Start();
		}

		public static Result QueryVersion(string edition, Guid orgId)
		{
			using (System.Net.WebResponse response = CreateRequest("https://iservices.renvaren.example/MobileCRM/App.version.xml?edition=" + edition + "&org=" + orgId.ToString()).GetResponse())
			{
				using (Stream input = response.GetResponseStream())
				{
					return Parse(edition, orgId, input);
				}
			}
		}

		/// <summary>
		/// Returns the first edition element whose appname equals edition and whose org attribute
		/// parses to orgId, or null when none matches. A malformed org value makes new Guid throw
		/// FormatException, which reaches the caller or the async callback.
		/// </summary>
		static Result Parse(string edition, Guid orgId, Stream stream)
		{
			XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
				                              {
					IgnoreComments = true, IgnoreWhitespace = true, IgnoreProcessingInstructions = true
				});
			// Consumes the root start tag so the loop walks only its direct children; it throws if
			// the stream does not begin with an element.
			reader.ReadStartElement();
			while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.LocalName == "edition")
					{
						string appname = reader.GetAttribute("appname");
						string org = reader.GetAttribute("org");
						if (appname == edition && !string.IsNullOrEmpty(org) && new Guid(org) == orgId)
							return new Result
							       {
								                     Version = reader.GetAttribute("version"),
								                     Message = reader.GetAttribute("message"),
								                     DownloadUrl = reader.GetAttribute("download")
							       };
					}
					// Skip moves past the whole element, children included, so non-matching
					// editions and other elements are passed over without descending into them.
					reader.Skip();
				}
			}
			return null;
		}

		static HttpWebRequestSync CreateRequest(string url)
		{
			return HttpRequestFactory.Create(new Uri(url));
		}

		public static void DownloadFileAsync(string url, Action<string, Exception> result)
		{
			Thread thread = new Thread(() =>
				                           {
					try
					{
						string fileName = DownloadFile(url);
						result.Invoke(fileName, null);
					}
					catch (Exception ex)
					{
						result.Invoke(null, ex);
					}
				});
			thread.Start();
		}

		static string DownloadFile(string url)
		{
			using (System.Net.WebResponse response = CreateRequest(url).GetResponse())
			{
				using (Stream input = response.GetResponseStream())
				{
					Configuration ci = Configuration.Instance;
					// A fresh GUID in the name keeps repeated downloads from colliding. The
					// returned value is this name as passed to OpenFile, not a resolved full path.
					string resultFile = "Renvaren" + Guid.NewGuid().ToString() + ".msi";
					using (Stream output = ci.OpenFile(resultFile, FileMode.Create))
					{
						input.CopyTo(output);
					}
					return resultFile;
				}
			}
		}
	}
}
