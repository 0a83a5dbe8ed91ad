/*
 * Downloads rendered reports from the CRM report viewer and queries the list of reports.
 * FetchReportList queues an online fetch of report records. DownloadReportAsync uses it to load
 * one report, then downloads it on a background thread and writes it to a file, passing the path
 * or an error to the callback. DownloadReport builds a form body, posts it through
 * RequestDownloadURL to obtain an export URL, then fetches that URL into a memory stream. A static
 * cookie cache and a static viewer index are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Renvaren.Common;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.Data.WebService.Crm2011;
using MobileCrm.Data.SharePoint;

namespace MobileCrm.Data.WebService
{
	public class ReportService : WebServiceBase
	{
		public Stream DownloadReport(IReference regarding, DynamicEntity report, string format)
		{
			var crmSettings = Configuration.Instance.Settings;
			// The configured settings act as the login unless external mode replaces them with a
			// customer-mode login.
			SimpleLoginInfo loginInfo = crmSettings;
			if (crmSettings.IsExternalMode)
			{
				loginInfo = CrmServiceFactory.CustomerModeLogin(crmSettings, ExternalAuthType.Standard, Log);
			}

			var isOnline = crmSettings.IsOnlineCrm;
			var url = Crm2011.CrmService2011.FixUrl(loginInfo.OrganizationUrl, isOnline);

			// generate request data
			string requestData = GenReportRequest(regarding, report);

			// The key combines URL, user and password, so cached cookies are kept per server and
			// login.
			string key = string.Format("{1}:{2}@{0}", url, loginInfo.UserName, loginInfo.Password);
			string cookies;
			string redirectUrl = null, oauthHeader = null;
			// Cached cookies are tried first, with no auth header. An empty result falls through
			// to fresh authentication below.
			if (_cookieCache.TryGetValue(key, out cookies))
			{
				redirectUrl = RequestDownloadURL(url, ref cookies, requestData, format, oauthHeader);
			}

			if (string.IsNullOrEmpty(redirectUrl))
			{
				// Authentication is chosen in this order: a stored service token, refreshed when
				// its access part has expired; an issued OAuth token for online CRM; federation
				// login cookies; otherwise network credentials with no cookies.
				if (crmSettings.ProtectedSettings.ServiceToken != null)
				{
					var tok = crmSettings.ProtectedSettings.ServiceToken;
					if (tok.AccessExpireDate < DateTime.UtcNow)
						Crm2011.CrmService2011.RefreshAccessToken(tok);
					oauthHeader = "Bearer " + tok.AccessToken;
				}
				else if (isOnline)
				{
					var token = Crm2011.OAuth2Service.Issue(url + "/XRMServices/Organization.svc/web?SdkClientVersion=8.1.0.383", loginInfo);
					oauthHeader = "Bearer " + token.Token;
				}
				else if (crmSettings.IsFederationCrm)
				{
					using (var tran = new CrmOnlineCookieAuthentication())
					{
						var rslt = tran.LoginFederationCrm(url, loginInfo.UserLogin, loginInfo.Password);
						// A failed federation login throws with the server's error text, so a
						// download is not attempted.
						if (rslt.ErrorCode != LoginErrorCode.NoError)
							throw new Exception(rslt.ErrorText);
						var cookies2 = rslt.Cookies;
						cookies = string.Join("; ", cookies2.Select(p => p.Key + "=" + p.Value).ToArray());
						cookies += "; MSCRM_OrgId=" + crmSettings.OrganizationId.ToString();
						cookies += "; MSCRM_UILanguage=1033";
						// Only the federation path stores cookies in the cache. The other paths
						// authenticate again on each call whose cached attempt fails.
						_cookieCache[key] = cookies;
					}
				}
				else
				{
					cookies = null;
					this.Credentials = loginInfo.ToNetworkCredentials();
				}

				// This is the second and last attempt; after it, an empty URL throws rather than
				// returning nothing.
				redirectUrl = RequestDownloadURL(url, ref cookies, requestData, format, oauthHeader);

				if (string.IsNullOrEmpty(redirectUrl))
					throw new Exception("Unable to request the report viewer.");
			}

			// redirectUrl is relative and already ends with the format. Cookies from the POST,
			// including any Set-Cookie values added by RequestDownloadURL, are sent again here.
			var req = CreateRequestForUri(new Uri(url + redirectUrl));
			req.AllowAutoRedirect = true;
			req.Method = "GET";

			if (cookies != null)
				SetCookies(req, cookies);

			if (!string.IsNullOrEmpty(oauthHeader))
				req.Headers["Authorization"] = oauthHeader;

			using (WebResponse response = req.GetResponse())
			{
				var res = new MemoryStream();
				using (var stream = response.GetResponseStream())
				{
					stream.CopyTo(res);
					res.Position = 0;
					// When PDF was requested but the content type lacks "pdf", the first four
					// bytes must be the PDF signature, or the method throws. The stream is rewound
					// before it is returned.
					if (format == "PDF" && !response.ContentType.Contains("pdf"))
					{
						byte[] buff = new byte[4];
						res.Read(buff, 0, 4);
						if (System.Text.Encoding.UTF8.GetString(buff) != "%PDF")
							throw new Exception("Unexpected report viewer response.");
						res.Position = 0;
					}
					// The caller owns the returned memory stream, which stays readable after the
					// response is disposed.
					return res;
				}
			}
		}

		/// <summary>
		/// One dictionary shared across all instances and threads, keyed as built in
		/// DownloadReport.
		/// </summary>
		static Dictionary<string, string> _cookieCache = new Dictionary<string, string>();
		private static readonly string[] ViewerURLs = { "reportviewer.aspx", "QuirksReportViewer.aspx" };
		/// <summary>
		/// Index into ViewerURLs. It is set to 1 after the first 404 and stays that way for the
		/// rest of the process.
		/// </summary>
		private static int ActiveViewer = 0; //or 1
		/// <summary>
		/// Returns at once. The callback gets (path, null) on success or (null, message) on
		/// failure; download results arrive on a worker thread.
		/// </summary>
		public static void DownloadReportAsync(Guid reportId, IReference regarding, string outputFilePath, string outputFolder, string outputFileName, string format, Action<string, string> callback)
		{
			FetchReportList(null, new Guid[] { reportId }, null,
			delegate(List<DynamicEntity> list, Exception exc)
			{
				if (exc != null)
				{
					callback(null, "Report not found: " + exc.Message);
					return;
				}
				if (list.Count <= 0)
				{
					callback(null, "Report with given id can't be found.");
					return;
				}

				var report = list[0];

				ReportService svc = new ReportService();
				// A background thread does not keep the process alive. The finally block disposes
				// the service whatever the outcome.
				Thread workthread = new Thread(delegate()
				{
					try
					{
						string path = outputFilePath;
						// With no path given, the folder defaults to the temp directory. The name,
						// unless given, comes from a localized pattern of entity name and current
						// time ending in ".", followed by an extension chosen from the format. For
						// example, "PDF" becomes "pdf" and "EXCELOPENXML" becomes "xlsx".
						if (string.IsNullOrEmpty(path))
						{
							if (string.IsNullOrEmpty(outputFolder))
								path = System.IO.Path.GetTempPath();
							else
								path = outputFolder;
							if (string.IsNullOrEmpty(outputFileName))
							{
								string entity = (regarding == null) ? string.Empty : regarding.EntityName;
								string baseName = Localization.GetTextOrDefault("FmtCrmReportFile", "{0}_report_{1:yyMMdd_HHmmss}.");
								outputFileName = string.Format(baseName, entity, DateTime.Now);
								switch (format)
								{
									case "EXCELOPENXML": outputFileName += "xlsx"; break;
									case "WORDOPENXML": outputFileName += "docx"; break;
									case "IMAGE": outputFileName += "tif"; break;
									default: outputFileName += format.ToLower(); break;
								}
							}
							path = System.IO.Path.Combine(path, outputFileName);
						}

						Stream str = svc.DownloadReport(regarding, report, format);
						// FileMode.Create overwrites an existing file at the path.
						using (var fs = System.IO.File.Open(path, FileMode.Create))
						{
							str.CopyTo(fs);
						}

						callback(path, null);
					}
					catch (Exception ex)
					{
						callback(null, ex.Message);
					}
					finally
					{
						svc.Dispose();
					}
				});
				workthread.IsBackground = true;
				workthread.Start();
			});
		}

		/// <summary>
		/// Posts the form to the active viewer page and parses the export URL from the reply.
		/// Set-Cookie values are appended to the caller's cookie string through ref. Failure
		/// returns null, so DownloadReport can authenticate again.
		/// </summary>
		private string RequestDownloadURL(string crmUrl, ref string cookiesSt, string requestData, string format, string oauthHeader)
		{
			try
			{
				string url = crmUrl + "/CRMReports/rsviewer/" + ViewerURLs[ActiveViewer];

				var req = CreateRequestForUri(new Uri(url));
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				if (cookiesSt != null)
					SetCookies(req, cookiesSt);

				if (!string.IsNullOrEmpty(oauthHeader))
					req.Headers["Authorization"] = oauthHeader;

				SetRequestData(req, Encoding.UTF8.GetBytes(requestData));

				using (WebResponse response = req.GetResponse())
				{
					var cookies = response.Headers["Set-Cookie"];
					if (!string.IsNullOrEmpty(cookies))
					{
						if (string.IsNullOrEmpty(cookiesSt))
							cookiesSt = cookies;
						else
							cookiesSt += "; " + cookies;
					}

					using (var stream = response.GetResponseStream())
					{
						using (var sr = new StreamReader(stream))
						{
							return GetDownloadReportUrl(sr, format);
						}
					}
				}
			}
			catch (System.Net.HttpException ex)
			{
				// A 404 from the first viewer page switches to the alternate page and retries
				// once. A 404 from the alternate page, or any other error, yields null.
				if (ex.StatusCode == 404 && ActiveViewer == 0)
				{
                    // New Dynamics 2016 server and 8.0 SDKs uses different URLs
					ActiveViewer = 1;
					return RequestDownloadURL(crmUrl, ref cookiesSt, requestData, format, oauthHeader);
				}
			}
			catch { }
			return null;
		}

		/// <summary>
		/// The form body holds the report id in URL-encoded braces, the organization name, a
		/// custom-report flag that is true when there is no SRS name, and the report names. A
		/// filter is added only when a default filter and a regarding record both exist. Encoded
		/// spaces become "+".
		/// </summary>
		private static string GenReportRequest(IReference regarding, DynamicEntity report)
		{
			var crmSettings = Configuration.Instance.Settings;
			var entity = (regarding == null) ? null : regarding.Meta;
			string reportnameonsrs = (string) report["reportnameonsrs"];
			string requestData = "id=%7B" + report.Id.ToString() + "%7D&uniquename=" +
			                     global::Renvaren.Data.HttpUtility.UrlEncode(crmSettings.CrmOrganization) +
			                     "&iscustomreport=" + ((reportnameonsrs == null) ? "true" : "false") +
			                     "&reportnameonsrs=" + global::Renvaren.Data.HttpUtility.UrlEncode(reportnameonsrs) +
			                     "&reportName=" + global::Renvaren.Data.HttpUtility.UrlEncode(report.PrimaryName).Replace("%20", "+") +
			                     "&isScheduledReport=false";

			string defaultFilter = (string) report["defaultfilter"];
			if (!string.IsNullOrEmpty(defaultFilter) && regarding != null)
			{
				var filter = ConstructFilter(defaultFilter, regarding);
				// The filter text is the plural entity label, a line break, an indent of
				// non-breaking spaces, and then "<entity>: Equals <record name>".
				var filterText = Localization.GetPlural(entity.Name) + ":" + "\r\n" + "\u00A0\u00A0\u00A0\u00A0\u00A0" + Localization.Get(regarding.EntityName) + ": Equals " + regarding.PrimaryName + "  ";
				requestData += "&CRM_Filter=" + global::Renvaren.Data.HttpUtility.UrlEncode(filter).Replace("%20", "+") + "&CRM_FilterText=" + global::Renvaren.Data.HttpUtility.UrlEncode(filterText).Replace("%20", "+");
			}
			return requestData;
		}

		/// <summary>
		/// Scans each ReportEntity block for a fetch that lies wholly inside it. If that fetch
		/// names the regarding entity, it is replaced by a fetch of that single record by primary
		/// key. For an account with no later fetch, an inner link to the account through customerid
		/// is inserted instead, provided the fetch's entity is enabled and has customerid. Any
		/// other shape throws.
		/// </summary>
		private static string ConstructFilter(string defaultFilter, IReference entity)
		{
			int posStart, posEnd = 0;
			// posEnd carries the search past the previous block, so each pass looks at the next
			// ReportEntity.
			while ((posStart = defaultFilter.IndexOf("<ReportEntity", posEnd)) >= 0)
			{
				posEnd = defaultFilter.IndexOf("</ReportEntity>", posStart);
				int posFetchStart = defaultFilter.IndexOf("<fetch", posStart);
				if (posFetchStart >= 0)
				{
					int posFetchEnd = defaultFilter.IndexOf("</fetch>", posFetchStart);
					if (posFetchStart < posEnd && posFetchEnd >= 0 && posFetchEnd < posEnd)
					{
						posFetchEnd += "</fetch>".Length;
						string fetchXml = defaultFilter.Substring(posFetchStart, posFetchEnd - posFetchStart);
						if (fetchXml.Contains("<entity name=\"" + entity.EntityName + "\""))
						{
							var newFetch = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"false\">" +
									"<entity name=\"" + entity.EntityName + "\">" +
									"<all-attributes/>" +
									"<filter type=\"and\">" +
										"<condition attribute=\"" + entity.Meta.PrimaryKeyName + "\" operator=\"eq\" uitype=\"" + entity.EntityName + "\" value=\"{" + entity.Id.ToString() + "}\"></condition>" +
									"</filter>" +
								"</entity>" +
							"</fetch>";
							return defaultFilter.Substring(0, posFetchStart) + newFetch + defaultFilter.Substring(posFetchEnd);							
						}
						else if (entity.EntityName == "account" && defaultFilter.IndexOf("<fetch", posEnd) < 0)
						{
							int posOrganizationStart = fetchXml.IndexOf("<entity name=\"");
							if (posOrganizationStart >= 0)
							{
								posOrganizationStart += "<entity name=\"".Length;
								int posOrganizationEnd = fetchXml.IndexOf('"', posOrganizationStart);
								if (posOrganizationEnd > 0)
								{
									var orgType = Metadata.TryGetEntity(fetchXml.Substring(posOrganizationStart, posOrganizationEnd - posOrganizationStart));
									if (orgType != null && orgType.IsEnabled && orgType.FindProperty("customerid") != null)
									{
										// The link goes before the first "</entity>" after the
										// fetch start, which puts it inside the fetch's main
										// entity.
										int posFetchIns = defaultFilter.IndexOf("</entity>", posFetchStart);
										if (posFetchIns >= 0)
											return defaultFilter.Insert(posFetchIns, "<link-entity name=\"account\" from=\"accountid\" to=\"customerid\" type=\"inner\">" +
												"<filter type=\"and\">" +
													"<condition attribute=\"accountid\" operator=\"eq\" uitype=\"account\" value=\"{" + entity.Id.ToString() + "}\"></condition>" +
												"</filter>" +
											"</link-entity>");
									}
								}
							}
						}
					}
				}
			}
			throw new Exception("Unsupported default report filter.");
		}

		private static string GetDownloadReportUrl(TextReader r, string format)
		{
			string response = r.ReadToEnd();

			int start = response.IndexOf("\"ExportUrlBase\":\"");
			if (start > 0)
			{
				start += "\"ExportUrlBase\":\"".Length;
				int end = response.IndexOf('"', start);
				if (end > 0)
				{
					return response.Substring(start, end - start).Replace("\\u0026", "&") + format;
				}
			}
			throw new Exception("Parse error");
		}

		#region Metadata

		/// <summary>
		/// First ensures the report entity exists in the metadata with reportnameonsrs and
		/// defaultfilter, adding the missing properties or a minimal entity, so the fetch can
		/// request them. It then fetches top-level reports ordered by name, optionally limited by
		/// id, language code and, through reportentity, the regarding entity type. The request is
		/// queued online, and the callback gets the list or the exception.
		/// </summary>
		public static Data.Online.IOnlineRequest FetchReportList(MetaEntity regardingEntity, IEnumerable<Guid> reportIDs, IEnumerable<int> allowedLanguages, Action<List<DynamicEntity>, Exception> callback)
		{
			MetaEntity entity;
			if (Metadata.Entities.TryGetValue("report", out entity))
			{
				if (entity.FindProperty("reportnameonsrs") == null)
					entity.Properties.Add(new MetaProperty("reportnameonsrs", Renvaren.Common.CrmType.String));
				if (entity.FindProperty("defaultfilter") == null)
					entity.Properties.Add(new MetaProperty("defaultfilter", Renvaren.Common.CrmType.String));
			}
			else
			{
				entity = new MetaEntity("report", "reportid", "name", 9100, 32, 0);
				entity.IsEnabled = true;
				entity.PermissionMask = 0;
				entity.Properties.Add(new MetaProperty("reportid", Renvaren.Common.CrmType.UniqueIdentifier));
				entity.Properties.Add(new MetaProperty("name", Renvaren.Common.CrmType.String));
				entity.Properties.Add(new MetaProperty("reportnameonsrs", Renvaren.Common.CrmType.String));
				entity.Properties.Add(new MetaProperty("defaultfilter", Renvaren.Common.CrmType.String));
				Metadata.Entities.Add("report", entity);
			}
			
			var fetch = new global::MobileCrm.Data.FetchXml.Fetch("report");
			fetch.Entity.AddAttribute("reportid");
			fetch.Entity.AddAttribute("name");
			fetch.Entity.AddAttribute("reportnameonsrs");
			fetch.Entity.AddAttribute("defaultfilter");
			var filter = fetch.Entity.Filter;
			filter.Where("parentreportid", "null"); //User may retrieve all favorites, which also means all reports, including subreports. We don't want that.
			if (reportIDs != null)
				filter.In("reportid", reportIDs);
			if (allowedLanguages != null)
				filter.In("languagecode", allowedLanguages);
			fetch.Entity.OrderBy("name");
			
			if (regardingEntity != null)
			{
				var link = fetch.Entity.AddLink("reportentity", "reportid", "reportid", "inner");
				link.Filter.Where("objecttypecode", regardingEntity.ObjectTypeCode);
			}

			var request = new Data.Online.LoadRequest
			{
				Callback = (ctx) => { var r = (Data.Online.LoadRequest)ctx; callback(r.Result, r.Exception); },
				Repository = new DynamicRepository(fetch),
				Fetch = fetch,
				IsOnline = true,
			};
			Data.Online.OnlineRepository.AddRequest(request, request.IsOnline);
			return request;
		}

		#endregion
	}
}
