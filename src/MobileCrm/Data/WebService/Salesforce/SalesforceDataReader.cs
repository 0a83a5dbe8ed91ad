/*
 * Declares a logging callback whose diagnostics flag defaults to false.
 */
using System.Security;
using System.Security.Cryptography;
using System.Xml.XPath;

namespace MobileCrm.Data.WebService.Salesforce
{
	public delegate void LogMessageDelegate(string message, bool isDiagnostics = false);
}
