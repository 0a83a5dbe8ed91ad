/*
 * Describes a sync link to set up: the back-end provider, identified by a fixed Guid, with its URL
 * and credentials. It also holds the sync organization, optional entity and filter settings, and
 * the registration details sent with it.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System;
  using System.Collections.Generic;

  public class SyncSetup
  {
    public Guid ProviderID { get; set; }

    public string Url { get; set; }

    public Guid OgranizationId { get; set; }

    public string OrganizationName { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public List<string> Entities { get; set; }

    public string SyncFiltersXml { get; set; }

    public string MetadataVersion { get; set; }

    public bool DontCreateSyncJob { get; set; }

    public bool DontUpdateSyncUser { get; set; }

    public RegistrationInfo RegistrationInfo { get; set; }

    /// <summary>
    /// Fixed provider identifiers, chosen by back end when the setup is built.
    /// </summary>
    public static readonly Guid DynamicsCRMProvider = new Guid("60650FB3-5D8B-45DD-B82E-459F3B019E9A");
    public static readonly Guid OracleSalesCXProvider = new Guid("B27FA943-B074-4D33-87DE-29B5CA745D87");
    public static readonly Guid SalesForceProvider = new Guid("6150887F-E3FA-486F-91E2-FFB323E34F9F");
  }
}
