/*
 * Defines the XML body for a password change: a ChangeUserPassword element with one Password
 * child.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System.Xml.Serialization;

  [XmlRootAttribute("ChangeUserPassword")]
  public class ChangeUserPassword
  {
    [XmlElementAttribute()]
    public string Password { get; set; }
  }
}
