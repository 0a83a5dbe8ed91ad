/*
 * Request body for creating or polling an organization; Result is left out of XML serialization.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System.Xml.Serialization;

  public class ConnectRequest
  {
    public SyncSetup SyncSetup { get; set; }

    public bool SaveOnly { get; set; }

    public string Ticket { get; set; }

    [XmlIgnore]
    public ConnectResult Result { get; set; }
  }
}
