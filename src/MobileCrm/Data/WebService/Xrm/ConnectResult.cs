/*
 * Server reply to a connect request. StatusLines starts as an empty list, which XML
 * deserialization fills with one StatusLine element per item.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System.Collections.Generic;
  using System.Xml.Serialization;

  public class ConnectResult
  {
    public ConnectResult()
    {
      StatusLines = new List<string>();
    }

    public string Ticket { get; set; }

    public RegistrationStatus Status { get; set; }

    [XmlArrayItem(ElementName = "StatusLine")]
    public List<string> StatusLines { get; private set; }
  }
}
