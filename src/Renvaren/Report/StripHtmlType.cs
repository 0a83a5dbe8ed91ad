/*
 * HTML stripping setting whose XML text "auto", "true" or "false" maps to Auto, Yes or No.
 */
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Renvaren.Report
{
	public enum StripHtmlType {

		[XmlEnum("")]
		NotSet,

		[XmlEnum("auto")]
		Auto,

		[XmlEnum("true")]
		Yes,

		[XmlEnum("false")]
		No,
	}
}
