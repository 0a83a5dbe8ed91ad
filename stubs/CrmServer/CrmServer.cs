// Stands in for a Dynamics CRM organization service (XRMServices/2011/Organization.svc, SOAP 1.1, Basic
// sign-in), which is not reachable here. It answers WhoAmI, RetrieveVersion, RetrieveMultiple (a fetch's
// entity, attributes, simple conditions, order and paging over its own store), Create, Update, Delete,
// SendEmail (of a stored e-mail) and ExecuteMultiple, and logs each request in a line. It holds no licence record and makes none: a licence
// check against it refuses. Start: CrmServer.exe <port> <user> <password> [store.xml]
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace CrmServer
{
	public class CrmServer : IDisposable
	{
		static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
		static readonly XNamespace Services = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";
		static readonly XNamespace Contracts = "http://schemas.microsoft.com/xrm/2011/Contracts";
		static readonly XNamespace Generic = "http://schemas.datacontract.org/2004/07/System.Collections.Generic";
		const string LicenseEntity = "renvaren_mobilelicense";

		readonly HttpListener m_listener = new HttpListener();
		readonly string m_auth, m_storeFile;
		readonly object m_lock = new object();
		/// <summary>
		/// WhoAmI answers with these ids, which are drawn anew each time the server starts. CRM
		/// returns the calling user's fixed ids.
		/// </summary>
		public readonly Guid UserId = Guid.NewGuid(), BusinessUnitId = Guid.NewGuid(), OrganizationId = Guid.NewGuid();
		long m_version = 1000;

		/// <summary>The records by entity name and id: each attribute's value element as the client sent it.</summary>
		public readonly Dictionary<string, Dictionary<Guid, Dictionary<string, XElement>>> Store = new Dictionary<string, Dictionary<Guid, Dictionary<string, XElement>>>();
		public readonly List<string> Log = new List<string>();

		public CrmServer(int port, string user, string password, string storeFile = null)
		{
			m_auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
			m_storeFile = storeFile;
			if (storeFile != null && File.Exists(storeFile))
				foreach (var e in XElement.Load(storeFile).Elements("record").Where(r => (string)r.Attribute("entity") != LicenseEntity))
					Records((string)e.Attribute("entity"))[(Guid)e.Attribute("id")] = e.Elements("attribute").ToDictionary(a => (string)a.Attribute("name"), a => a.Elements().First());
			m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			m_listener.Start();
			m_listener.BeginGetContext(OnRequest, null);
		}

		public static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("CrmServer <port> <user> <password> [store.xml]");
				return;
			}
			using (new CrmServer(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], args[2], args.Length > 3 ? args[3] : null))
			{
				Console.WriteLine("Organization service stand-in: http://127.0.0.1:" + args[0] + "/<org>");
				System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
			}
		}

		public void Dispose()
		{
			m_listener.Close();
		}

		void Write(string line)
		{
			lock (Log)
				Log.Add(line);
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + line);
		}

		Dictionary<Guid, Dictionary<string, XElement>> Records(string entity)
		{
			if (!Store.TryGetValue(entity, out var records))
				Store[entity] = records = new Dictionary<Guid, Dictionary<string, XElement>>();
			return records;
		}

		void OnRequest(IAsyncResult ar)
		{
			HttpListenerContext ctx;
			try
			{
				ctx = m_listener.EndGetContext(ar);
				m_listener.BeginGetContext(OnRequest, null);
			}
			catch (Exception)
			{
				return;     // closed
			}
			var res = ctx.Response;
			try
			{
				string path = ctx.Request.Url.AbsolutePath;
				string action = (ctx.Request.Headers["SOAPAction"] ?? "").Trim('"');
				action = action.Substring(action.LastIndexOf('/') + 1);
				// /store returns the whole store as XML ahead of the Authorization check. The
				// organization service has no such path.
				if (path == "/store")
				{
					lock (m_lock)
						Reply(res, 200, "text/xml", StoreXml().ToString());
					return;
				}
				if (!path.EndsWith("/XRMServices/2011/Organization.svc/web", StringComparison.OrdinalIgnoreCase))
				{
					Write(ctx.Request.HttpMethod + " " + path + " -> 404");
					Reply(res, 404, "text/plain", "Not found");
					return;
				}
				if (ctx.Request.Headers["Authorization"] != m_auth)
				{
					Write(action + " -> 401");
					res.AddHeader("WWW-Authenticate", "Basic realm=\"CrmServer\"");
					Reply(res, 401, "text/plain", "Unauthorized");
					return;
				}
				var body = XDocument.Load(ctx.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
				XElement result;
				lock (m_lock)
				{
					if (action == "RetrieveMultiple")
						result = new XElement(Services + "RetrieveMultipleResponse", RetrieveMultiple((string)body.Descendants(Contracts + "Query").First()));
					else
						result = new XElement(Services + "ExecuteResponse", new XElement(Services + "ExecuteResult", Execute(body.Element(Services + "request"))));
					if (m_storeFile != null)
						StoreXml().Save(m_storeFile);
				}
				Reply(res, 200, "text/xml; charset=utf-8", Envelope(result));
			}
			catch (Exception ex)
			{
				Write("  fault: " + ex.Message);
				try
				{
					// A fault carries only faultcode and faultstring, without the
					// OrganizationServiceFault detail that CRM puts in its faults.
					Reply(res, 500, "text/xml; charset=utf-8", Envelope(new XElement(Soap + "Fault",
						new XElement("faultcode", "s:Client"), new XElement("faultstring", ex.Message))));
				}
				catch (Exception)
				{
				}
			}
		}

		static string Envelope(XElement content)
		{
			return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", content)).ToString(SaveOptions.DisableFormatting);
		}

		static void Reply(HttpListenerResponse res, int status, string type, string text)
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			res.StatusCode = status;
			res.ContentType = type;
			res.ContentLength64 = bytes.Length;
			res.OutputStream.Write(bytes, 0, bytes.Length);
			res.Close();
		}

		XElement StoreXml()
		{
			return new XElement("store", Store.SelectMany(s => s.Value.Select(r => new XElement("record", new XAttribute("entity", s.Key), new XAttribute("id", r.Key),
				r.Value.Select(a => new XElement("attribute", new XAttribute("name", a.Key), a.Value))))));
		}

		#region Execute

		/// <summary>One organization request (Execute's request or an item of ExecuteMultiple): its ResponseName and Results.</summary>
		object[] Execute(XElement request)
		{
			string name = (string)request.Element(Contracts + "RequestName");
			var parameters = (request.Element(Contracts + "Parameters")?.Elements() ?? Enumerable.Empty<XElement>())
				.ToDictionary(p => (string)p.Element(Generic + "key"), p => p.Element(Generic + "value"));
			var results = new List<XElement>();
			switch (name)
			{
				case "WhoAmI":
					Write("Execute WhoAmI");
					results.Add(Pair("UserId", "guid", UserId));
					results.Add(Pair("BusinessUnitId", "guid", BusinessUnitId));
					results.Add(Pair("OrganizationId", "guid", OrganizationId));
					break;
				case "RetrieveVersion":
					Write("Execute RetrieveVersion");
					// A fixed version is returned, not that of a running server.
					results.Add(Pair("Version", "string", "9.2.0.0"));
					break;
				case "Create":
				case "Update":
					results.AddRange(Save(name, parameters["Target"]));
					break;
				case "Delete":
					var target = parameters["Target"];
					Guid id = (Guid)target.Element(Contracts + "Id");
					string entity = (string)target.Element(Contracts + "LogicalName");
					// Deleting an id that is not stored only logs it and succeeds, where CRM
					// answers with a Does Not Exist fault.
					Write("Execute Delete " + entity + " " + id + (Records(entity).Remove(id) ? "" : " (not stored)"));
					break;
				case "SendEmail":
					// Only EmailId is read, so IssueSend and TrackingToken are ignored. No mail
					// leaves the server: the stored e-mail is just marked sent.
					results.Add(Pair("Subject", "string", SendEmail((Guid)parameters["EmailId"])));
					break;
				case "ExecuteMultiple":
					var items = parameters["Requests"].Elements().ToList();
					Write("Execute ExecuteMultiple (" + items.Count + " requests)");
					var responses = new XElement(Contracts + "ExecuteMultipleResponseItemCollection");
					for (int i = 0; i < items.Count; i++)
					{
						var item = new XElement(Contracts + "ExecuteMultipleResponseItem");
						try
						{
							// Each item runs even after an earlier one failed, and a response
							// comes back for each, whatever the ContinueOnError and
							// ReturnResponses settings say.
							item.Add(new XElement(Contracts + "Response", Execute(items[i])));
						}
						catch (Exception ex)
						{
							Write("  fault: " + ex.Message);
							item.Add(new XElement(Contracts + "Fault", new XElement(Contracts + "Message", ex.Message)));
						}
						item.Add(new XElement(Contracts + "RequestIndex", i));
						responses.Add(item);
					}
					// IsFaulted stays false even when an item got a Fault, whereas CRM sets it
					// true then.
					results.Add(Pair("IsFaulted", "boolean", "false"));
					results.Add(new XElement(Contracts + "KeyValuePairOfstringanyType", new XElement(Generic + "key", "Responses"),
						new XElement(Generic + "value", new XAttribute(Xsi + "type", "b:ExecuteMultipleResponseItemCollection"), responses.Elements())));
					break;
				default:
					Write("Execute " + name + " -> fault");
					throw new InvalidOperationException("The request " + name + " is not served by the CRM stand-in.");
			}
			return new object[] { new XElement(Contracts + "ResponseName", name), new XElement(Contracts + "Results", results) };
		}

		static XElement Pair(string key, string type, object value)
		{
			return new XElement(Contracts + "KeyValuePairOfstringanyType", new XElement(Generic + "key", key),
				new XElement(Generic + "value", new XAttribute(Xsi + "type", "d:" + type), value));
		}

		/// <summary>Create or Update of the Target entity in the store; a Create's id: the Id element or the primary key attribute.</summary>
		IEnumerable<XElement> Save(string operation, XElement target)
		{
			string entity = (string)target.Element(Contracts + "LogicalName");
			if (entity == LicenseEntity)
				throw new InvalidOperationException("The CRM stand-in holds no licence records.");
			var attributes = target.Element(Contracts + "Attributes").Elements()
				.ToDictionary(a => (string)a.Element(Generic + "key"), a => new XElement(a.Element(Generic + "value")));
			string key = (entity.EndsWith("activity") || entity == "appointment" || entity == "task" || entity == "phonecall" || entity == "email") ? "activityid" : entity + "id";
			Guid id = Guid.Empty;
			if (Guid.TryParse((string)target.Element(Contracts + "Id"), out Guid given))
				id = given;
			if (id == Guid.Empty && attributes.TryGetValue(key, out XElement idValue))
				Guid.TryParse(idValue.Value, out id);
			var records = Records(entity);
			Dictionary<string, XElement> record;
			if (operation == "Create")
			{
				if (id == Guid.Empty)
					id = Guid.NewGuid();
				if (records.ContainsKey(id))
					throw new InvalidOperationException("Cannot insert duplicate key: " + entity + " " + id);
				// Besides the sent attributes, a new record gets only its id, createdon,
				// modifiedon and versionnumber. CRM also fills fields such as ownerid, createdby
				// and statecode.
				records[id] = record = new Dictionary<string, XElement>();
				record[key] = Value("guid", id);
				record["createdon"] = Value("dateTime", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
			}
			else if (!records.TryGetValue(id, out record))
				throw new InvalidOperationException(entity + " With Id = " + id + " Does Not Exist");
			foreach (var a in attributes)
				record[a.Key] = a.Value;
			record["modifiedon"] = Value("dateTime", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
			record["versionnumber"] = Value("long", ++m_version);
			Write("Execute " + operation + " " + entity + " " + id + " " + string.Join(", ", attributes.Where(a => a.Value.Attribute(Xsi + "type")?.Value.EndsWith(":string") == true).Select(a => a.Key + "=" + a.Value.Value)));
			if (operation == "Create")
				yield return Pair("id", "guid", id);
		}

		/// <summary>A SendEmail of a stored e-mail: it becomes sent (state 1, status 3), and the send is logged with its
		/// to and cc parties (entity and id of each partyid).</summary>
		string SendEmail(Guid id)
		{
			if (!Records("email").TryGetValue(id, out var email))
				throw new InvalidOperationException("email With Id = " + id + " Does Not Exist");
			email["statecode"] = OptionSet(1);
			email["statuscode"] = OptionSet(3);
			email["modifiedon"] = Value("dateTime", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
			email["versionnumber"] = Value("long", ++m_version);
			Write("Execute SendEmail email " + id + " to: " + Parties(email, "to") + "; cc: " + Parties(email, "cc"));
			return email.TryGetValue("subject", out var subject) ? subject.Value : "";
		}

		static string Parties(Dictionary<string, XElement> email, string field)
		{
			if (!email.TryGetValue(field, out var list))
				return "";
			return string.Join(", ", list.Descendants().Where(e => ((string)e.Attribute(Xsi + "type"))?.EndsWith("EntityReference") == true)
				.Select(r => r.Elements().First(e => e.Name.LocalName == "LogicalName").Value + " " + r.Elements().First(e => e.Name.LocalName == "Id").Value));
		}

		static XElement OptionSet(int value)
		{
			return new XElement(Generic + "value", new XAttribute(Xsi + "type", "b:OptionSetValue"), new XElement(Contracts + "Value", value));
		}

		static XElement Value(string type, object value)
		{
			return new XElement(Generic + "value", new XAttribute(Xsi + "type", "d:" + type), value);
		}

		#endregion

		#region RetrieveMultiple

		XElement RetrieveMultiple(string fetchXml)
		{
			var fetch = XElement.Parse(fetchXml);
			var entity = fetch.Element("entity");
			string name = (string)entity.Attribute("name");
			var records = Records(name).Where(r => Matches(r.Value, entity.Element("filter"))).ToList();
			foreach (var order in entity.Elements("order").Reverse())
			{
				string attr = (string)order.Attribute("attribute");
				var sorted = records.OrderBy(r => Key(r.Value, attr));
				records = ((string)order.Attribute("descending") == "true" ? records.OrderByDescending(r => Key(r.Value, attr)) : sorted).ToList();
			}
			int count = (int?)fetch.Attribute("count") ?? 5000, page = (int?)fetch.Attribute("page") ?? 1;
			var shown = records.Skip((page - 1) * count).Take(count).ToList();
			bool all = entity.Element("all-attributes") != null;
			var columns = new HashSet<string>(entity.Elements("attribute").Select(a => (string)a.Attribute("name")));
			Write("RetrieveMultiple " + name + ": " + shown.Count + " of " + records.Count + " records");
			// PagingCookie is always empty, whereas CRM sends a cookie when more records follow.
			// Paging works here only through the fetch's page and count attributes.
			return new XElement(Services + "RetrieveMultipleResult",
				new XAttribute(XNamespace.Xmlns + "b", Contracts), new XAttribute(XNamespace.Xmlns + "i", Xsi), new XAttribute(XNamespace.Xmlns + "c", Generic),
				new XElement(Contracts + "Entities", shown.Select(r => new XElement(Contracts + "Entity",
					new XElement(Contracts + "Attributes", r.Value.Where(a => all || columns.Contains(a.Key) || a.Key == name + "id").Select(a =>
						new XElement(Contracts + "KeyValuePairOfstringanyType", new XElement(Generic + "key", a.Key), a.Value))),
					new XElement(Contracts + "Id", r.Key), new XElement(Contracts + "LogicalName", name)))),
				new XElement(Contracts + "EntityName", name),
				new XElement(Contracts + "MinActiveRowVersion", m_version),
				new XElement(Contracts + "MoreRecords", records.Count > page * count ? "true" : "false"),
				new XElement(Contracts + "PagingCookie"));
		}

		/// <summary>A filter (and/or) of conditions and nested filters; link-entities are not evaluated.</summary>
		static bool Matches(Dictionary<string, XElement> record, XElement filter)
		{
			if (filter == null)
				return true;
			var parts = filter.Elements().Where(e => e.Name == "condition" || e.Name == "filter")
				.Select(e => e.Name == "filter" ? Matches(record, e) : Condition(record, e));
			return (string)filter.Attribute("type") == "or" ? parts.Any(p => p) : parts.All(p => p);
		}

		static bool Condition(Dictionary<string, XElement> record, XElement condition)
		{
			string attr = (string)condition.Attribute("attribute");
			string op = (string)condition.Attribute("operator");
			var values = condition.Elements("value").Select(v => v.Value).ToList();
			if (condition.Attribute("value") != null)
				values.Add((string)condition.Attribute("value"));
			IComparable actual = Key(record, attr);
			Func<string, int> cmp = v => actual == null ? -1 : actual.CompareTo(Parse(v, actual));
			switch (op)
			{
				case "null": return actual == null;
				case "not-null": return actual != null;
				case "eq": return cmp(values[0]) == 0;
				case "ne": case "neq": return cmp(values[0]) != 0;
				case "in": return values.Any(v => cmp(v) == 0);
				case "not-in": return values.All(v => cmp(v) != 0);
				case "gt": return actual != null && cmp(values[0]) > 0;
				case "ge": return actual != null && cmp(values[0]) >= 0;
				case "lt": return actual != null && cmp(values[0]) < 0;
				case "le": return actual != null && cmp(values[0]) <= 0;
				// like finds its text anywhere in the value, whatever the places of %. For
				// example, 'ab%' is trimmed to 'ab', and 'cab'.IndexOf('ab') is 1, so 'cab'
				// matches, where CRM's SQL LIKE needs the value to start with ab. A % inside the
				// text and the _ and [] wildcards are taken literally.
				case "like": return actual != null && actual.ToString().IndexOf(values[0].Trim('%'), StringComparison.OrdinalIgnoreCase) >= 0;
				// Operators that CRM serves beyond these, such as on or last-x-days, end in a
				// fault here.
				default: throw new InvalidOperationException("The condition operator " + op + " is not served by the CRM stand-in.");
			}
		}

		/// <summary>A stored value as a comparable key: ids in SQL Server order, numbers, dates, or text.</summary>
		static IComparable Key(Dictionary<string, XElement> record, string attr)
		{
			if (attr == null || !record.TryGetValue(attr, out XElement value) || value.Attribute(Xsi + "nil") != null)
				return null;
			var id = value.Elements().FirstOrDefault(e => e.Name.LocalName == "Id");
			var inner = value.Elements().FirstOrDefault(e => e.Name.LocalName == "Value");
			string type = ((string)value.Attribute(Xsi + "type") ?? "").Split(':').Last();
			string text = id?.Value ?? inner?.Value ?? value.Value;
			switch (type)
			{
				case "guid":
				case "EntityReference": return new SqlGuid(text);
				case "dateTime": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
				case "string": return text.ToLowerInvariant();
				default: return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d) ? (IComparable)d : text;
			}
		}

		static object Parse(string text, IComparable like)
		{
			if (like is SqlGuid)
				return new SqlGuid(text.Trim('{', '}'));
			if (like is DateTime)
				return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
			if (like is decimal)
				return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
			return text.ToLowerInvariant();
		}

		#endregion
	}
}
