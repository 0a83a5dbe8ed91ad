/*
 * Turns named method calls on a SOAP client into document-style requests, using reflection over
 * the derived service class. GetWebMethod creates one WebMethod per method name on first use and
 * caches it under a lock. Invoke and InvokeRaw2 pass that WebMethod's body, header and result
 * callbacks to the base class's request code. Each WebMethod prepares XmlSerializers for the
 * parameters and the return value from the method signature and its SoapDocumentMethod and
 * SoapHeader attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Reflection;

namespace System.Web.Services.Protocols
{
	public class SoapHttpClientProtocol : MobileCrm.Data.WebService.WebServiceBase
	{
		Dictionary<string, WebMethod> m_methods = new Dictionary<string, WebMethod>();
		object m_methodsLock = new object();

		private IWebMethod GetWebMethod(string name)
		{
			lock (m_methodsLock)
			{
				WebMethod wm;
				// The lock covers both lookup and insertion, so concurrent first calls for one
				// name share a single WebMethod and do the reflection work once.
				if (!m_methods.TryGetValue(name, out wm))
				{
					wm = new WebMethod(this, name);
					m_methods.Add(name, wm);
				}
				return wm;
			}
		}

		public object[] Invoke(string name, object[] args)
		{
			var iwm = GetWebMethod(name);
			var req = InternalBeginInvoke(iwm.Action, args, iwm.WriteBody, iwm.WriteHeaders);
			// ReadResult produces null for void methods and a one-element array otherwise, and
			// both cast to object[].
			return (object[])InternalEndInvoke(req, iwm.ReadResult);
		}

		public void InvokeRaw2(string name, object[] args, Action<Stream> handler)
		{
			var iwm = GetWebMethod(name);
			var req = (HttpWebRequestSync)InternalBeginInvoke(iwm.Action, args, iwm.WriteBody, iwm.WriteHeaders);
			InvokeRawHandler(this.IsRaw, req, handler);
		}

		class WebMethod : IWebMethod
		{
			private Func<XmlReader, object> parseResult;
			private string m_name;
			private string m_requestNamespace;
			private string m_responseNamespace;
			private string m_headers;
			private SoapHttpClientProtocol m_service;
			private MethodInfo m_method;
			private object m_headersLock = new object();
			private XmlSerializer m_retSerializer;
			private IList<XmlSerializer> m_argSerializer;

			public WebMethod(SoapHttpClientProtocol service, string method)
			{
				m_name = method;

				MethodInfo mi = service.GetType().GetMethod(method);
				m_service = service;
				m_method = mi;
				// The method must carry a SoapDocumentMethodAttribute. Its namespaces qualify the
				// request wrapper and argument elements, and the response wrapper and result
				// element.
				SoapDocumentMethodAttribute[] x = (SoapDocumentMethodAttribute[])mi.GetCustomAttributes(typeof(SoapDocumentMethodAttribute), false);
				m_requestNamespace = x[0].RequestNamespace;
				m_responseNamespace = x[0].ResponseNamespace;

				// Header values are read again on every call, so header properties changed on the
				// service after the first call are picked up.
				InitializeHeaders(service, mi);
				InitializeArguments(mi);
				InitializeResult(mi);
			}

			public string Action
			{
				get { return null; }
			}

			public void WriteHeaders(XmlWriter xml)
			{
				string headers;
				lock (m_headersLock)
				{
					// Rebuilding and reading m_headers inside the lock keeps a concurrent call
					// from replacing the shared string between the two steps.
					InitializeHeaders(m_service, m_method);
					headers = m_headers;
				}
				if (!string.IsNullOrEmpty(headers))
					xml.WriteRaw(headers);
			}

			public void WriteBody(XmlWriter xml, object arg)
			{
				object[] args = (object[])arg;
				xml.WriteStartElement(m_name, m_requestNamespace);
				// Argument i is written by the serializer for parameter i, rooted at that
				// parameter's name, so args must not be longer than the parameter list.
				for (int i = 0; i < args.Length; i++)
				{
					m_argSerializer[i].Serialize(xml, args[i]);
				}
				xml.WriteEndElement();
			}

			public object ReadResult(XmlReader xml)
			{
				string name = m_name + "Response"; 
				// Throws unless the reader is on the expected wrapper; method Execute needs
				// ExecuteResponse in the response namespace. MoveToContent then skips whitespace
				// to reach the result element.
				xml.ReadStartElement(name, m_responseNamespace);
				xml.MoveToContent();
				if (parseResult == null)
					return null;
				var result = parseResult(xml);
				return new[] { result };
			}

			void InitializeHeaders(SoapHttpClientProtocol service, MethodInfo mi)
			{
				var sb = new StringBuilder();
				using (var xml = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
				{
					var headers = (SoapHeaderAttribute[])mi.GetCustomAttributes(typeof(SoapHeaderAttribute), false);
					foreach (SoapHeaderAttribute h in headers)
					{
						// The property named by MemberName must exist on the service type. A null
						// value writes no header.
						var soapHeader = service.GetType().GetProperty(h.MemberName).GetValue(service, null);
						if (soapHeader != null)
						{
							XmlSerializer serializer = new XmlSerializer(soapHeader.GetType());
							serializer.Serialize(xml, soapHeader);
						}
					}
				}
				m_headers = sb.ToString();
			}

			void InitializeArguments(MethodInfo mi)
			{
				var pis = mi.GetParameters();
				m_argSerializer = new List<XmlSerializer>(pis.Length);
				foreach (var pi in pis)
				{
					XmlRootAttribute xr = new XmlRootAttribute(pi.Name);
					XmlSerializer s = new XmlSerializer(pi.ParameterType, null, new Type[0], xr, m_requestNamespace);
					m_argSerializer.Add(s);
				}
			}

			void InitializeResult(MethodInfo mi)
			{
				var resultType = mi.ReturnType;
				if (resultType != typeof(void))
				{
					// There are three read strategies. A string result takes the element's text,
					// and a Response type uses the dedicated reader. Any other type gets an
					// XmlSerializer rooted at the method name plus Result, such as ExecuteResult,
					// unless an XmlElement attribute on the return value supplies a non-empty
					// name.
					if (resultType == typeof(string))
					{
						parseResult = xml => xml.ReadElementString();
					}
					else if (typeof(MobileCrm.DynamicsCrm.Response).IsAssignableFrom(resultType))
					{
						parseResult = xml => new XmlSerializationReaderResponse { Reader = xml }.Read_Response();
					}
					else
					{
						var attrs = mi.ReturnTypeCustomAttributes.GetCustomAttributes(typeof(XmlElementAttribute), false);
						string name = m_name + "Result";
						if (attrs != null && attrs.Length > 0 && !string.IsNullOrEmpty(((XmlElementAttribute)attrs[0]).ElementName))
						{
							name = ((XmlElementAttribute)attrs[0]).ElementName;
						}
						m_retSerializer = new XmlSerializer(resultType, null, new Type[0], new XmlRootAttribute(name), m_responseNamespace);
						parseResult = m_retSerializer.Deserialize;
					}
				}
			}
		}
	}
}
