/*
 * XML body for registering a new organization. It is also reused with only Ticket set to poll an
 * earlier registration.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System.Xml.Serialization;

  [XmlRootAttribute("RegistrationRequest")]
  public class RegistrationInfo
  {
    /// <summary>
    /// Always sent as MobileApp; the empty setter keeps the property in XML serialization while
    /// discarding any incoming value.
    /// </summary>
    public string Edition { get { return "MobileApp"; } set { } }

    public string Organization { get; set; }

    public string Email { get; set; }

    public string DomainName { get; set; }

    public string Password { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Company { get; set; }

    public string Phone { get; set; }

    public string Country { get; set; }

    public string JobTitle { get; set; }

    public RegistrationSchemaType SchemaType { get; set; }

    public bool SampleData { get; set; }

    public string Ticket { get; set; }
  }
}
