/*
 * Exception for SOAP call failures that can carry a second text, ExtendedMessage, alongside
 * Message; Contains searches both, and ToString shortens type names in the base output and appends
 * the extended text.
 */
using System;
using System.Text;
using System.Linq;

namespace System.Net
{
	public class RenvarenSoapException : Exception
	{
		public RenvarenSoapException() : base("SoapException")
		{
		}

		public RenvarenSoapException(string message)
			: base(message)
		{
		}

		public RenvarenSoapException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public bool Contains(string msg)
		{
			// Case-sensitive ordinal search of Message first, then ExtendedMessage; a null or
			// empty text is skipped, so false means neither text holds msg.
			string s = this.Message;
			if (!string.IsNullOrEmpty(s) && s.Contains(msg))
				return true;
			s = this.ExtendedMessage;
			if (!string.IsNullOrEmpty(s) && s.Contains(msg))
				return true;
			return false;
		}

		public string ExtendedMessage { get; set; }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Replace("MobileCrm.Data.WebService.WebServiceBase+XmlResponse", "XmlResponse");
			// Each Replace removes a namespace or type prefix wherever it appears in the base
			// text, stack trace included.
			sb.Replace("System.Net.", "");
			sb.Replace("Object ", "");
			sb.Replace("String ", "");
			sb.Replace("Boolean ", "");
			sb.Replace("Action`1 ", "");
			sb.Replace("Action`2 ", "");
			sb.Replace("Func`2 ", "");
			sb.Replace("Xml.", "");
			sb.Replace("MobileCrm.LoginInfo ", "");
			string s = sb.ToString();
			if (this.ExtendedMessage != null)
				s += Environment.NewLine + "<soap>" + this.ExtendedMessage + "</soap>";
			return s;
		}
	}
}
