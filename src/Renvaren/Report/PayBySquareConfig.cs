/*
 * Holds payment details (IBAN, amount, currency, variable code and note) as strings, each
 * serialized as an XML attribute named like its property.
 */
using System.Xml.Serialization;

namespace Renvaren.Report
{
	public class PayBySquareConfig
	{
		[XmlAttribute("IBAN")]
		public string IBAN { get; set; }

		[XmlAttribute("Amount")]
		public string Amount { get; set; }

		[XmlAttribute("CurrencyCode")]
		public string CurrencyCode { get; set; }

		[XmlAttribute("VariableCode")]
		public string VariableCode { get; set; }

		[XmlAttribute("PaymentNote")]
		public string PaymentNote { get; set; }
	}
}
