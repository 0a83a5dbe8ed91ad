/*
 * One SOAP web method: its action, header and body writing, and result reading.
 */
using System;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace System.Web.Services.Protocols
{
	public interface IWebMethod
	{
		string Action { get; }
		void WriteHeaders (XmlWriter xml);
		void WriteBody (XmlWriter xml, object args);
		object ReadResult (XmlReader xml);
	}
}
