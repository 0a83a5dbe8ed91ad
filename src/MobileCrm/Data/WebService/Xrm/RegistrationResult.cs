/*
 * Reply to a registration request or poll: the status, the ticket to poll with, progress value and
 * text, and on success the created project alias.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System.Collections.Generic;
  using System.Xml.Serialization;

  public class RegistrationResult
  {
    public RegistrationResult()
    {
      StatusLines = new List<string>();
    }

    public string Ticket { get; set; }

    public RegistrationStatus Status { get; set; }

    public string ExternalProjectAlias { get; set; }

    [XmlArrayItem(ElementName = "StatusLine")]
    public List<string> StatusLines { get; set; }

    public int Progress { get; set; }

    public string ProgressText { get; set; }
  }
}
