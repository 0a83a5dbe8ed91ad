/*
 * Signs up against the sync server. ExecuteConnect links an organization to an external back end,
 * and ExecuteCreate registers a new organization. Both build a request from a ConnectInfo and then
 * poll once a second with the returned ticket until the status leaves Running or progress stalls.
 * Both return failure as a message string, with null meaning success. RegisterDemoUser posts
 * contact details in one call and lets exceptions escape.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System;
  using System.Linq;
  using System.Threading;
  using MobileCrm.Data.WebService.Salesforce;

  public class SyncConnectXrm
  {
    public static readonly string XrmServerUrl = "https://login.crmsync.example";

    public static readonly string iServicesServerUrl = "https://iservices.crmsync.example";

    /// <summary>
    /// Polls allowed with no visible progress before giving up; at one poll a second, that is about
    /// ten minutes.
    /// </summary>
    private const int cMaxCounter = 600;

    public static string GetXrmSyncUrl(string organizationName)
    {
      return string.Format("{0}/{1}", XrmServerUrl, organizationName);
    }

    public static string ExecuteConnect(ConnectInfo connectInfo, Action<string, string> log, bool onlyAddUser = false)
    {
      string error = null;
      // This connection is made outside the try block, so a failure here throws to the caller
      // instead of becoming the returned message.
      XrmService service = (XrmService)XrmService.ConnectSync(connectInfo.XrmLoginInfo, log);
      try
      {
        SyncSetup syncSetip = new SyncSetup();
        syncSetip.ProviderID = GetProviderID(connectInfo.BackEnd);
        syncSetip.Url = connectInfo.ExternalLoginInfo.Url;
        syncSetip.UserName = connectInfo.ExternalLoginInfo.UserName;
        // The external service is signed into here whatever BackEnd says. Bad external credentials
        // therefore fail before anything is sent to the sync server. The session supplies the id
        // and the URL used below.
        SalesforceService sfservice = SalesforceService.Connect(Configuration.Instance.Settings, connectInfo.ExternalLoginInfo, log, false);
        // OAuthMode 2 sends the live session id, prefixed with OAuth2:, in place of a password.
        // Otherwise a sandbox connection gets a Sandbox: prefix on the plain password.
        if (connectInfo.ExternalLoginInfo.OAuthMode == 2)
          syncSetip.Password = "OAuth2:" + sfservice.SalesforceSessionId;
        else
          syncSetip.Password = sfservice.IsSandboxConnection ? "Sandbox:" + connectInfo.ExternalLoginInfo.Password : connectInfo.ExternalLoginInfo.Password;
        syncSetip.Url = sfservice.SalesforceUrl;
        syncSetip.OrganizationName = connectInfo.OrganizationName;
        syncSetip.MetadataVersion = "10";
        syncSetip.DontCreateSyncJob = true;
        syncSetip.DontUpdateSyncUser = true;

        syncSetip.RegistrationInfo = new RegistrationInfo();
        syncSetip.RegistrationInfo.Company = connectInfo.Company;
        syncSetip.RegistrationInfo.Country = connectInfo.Country;
        syncSetip.RegistrationInfo.Email = connectInfo.Email;
        syncSetip.RegistrationInfo.FirstName = GetFirstName(connectInfo.FullName);
        syncSetip.RegistrationInfo.LastName = GetLastName(connectInfo.FullName);
        syncSetip.RegistrationInfo.Organization = connectInfo.OrganizationName;
        syncSetip.RegistrationInfo.Password = connectInfo.Password;
        syncSetip.RegistrationInfo.Phone = connectInfo.Phone;
        syncSetip.RegistrationInfo.SchemaType = connectInfo.Schema;

        ConnectRequest request = new ConnectRequest() { SyncSetup = syncSetip, SaveOnly = true, Ticket = null };
        if (onlyAddUser)
          service.AddUserOnly(syncSetip);
        else
        {
          ConnectResult result = service.CreateOrganization(request);
          ConnectRequest checkRequest = new ConnectRequest() { Ticket = result.Ticket };
          // This loop polls once a second while the server reports Running, and gives up after
          // cMaxCounter polls with no new status lines.
          int counter = 0, lastLines = result.StatusLines != null ? result.StatusLines.Count : 0;
          while (result.Status == RegistrationStatus.Running)
          {
            System.Threading.Thread.Sleep(1000);
            result = service.CreateOrganization(checkRequest);

            counter++;
            int lines = result.StatusLines != null ? result.StatusLines.Count : 0;
            // Example: line counts of 3, 3, 4 after successive polls give counter values of 1, 2,
            // 0.
            if (lines != lastLines)
              counter = 0;
            lastLines = lines;

            if (counter >= cMaxCounter)
            {
              // Breaking leaves the status at Running, so the check below keeps this message.
              error = Localization.Get("Err.OppTimedOut");
              break;
            }
          }
          if (result.Status == RegistrationStatus.Error || result.Status == RegistrationStatus.Stopped)
            error = result.StatusLines.Count > 0 ? string.Join(Environment.NewLine, result.StatusLines) : "Unknown server error";
        }
      }
      catch (Exception ex)
      {
        // Any exception, including one from the external sign-in, becomes the returned message and
        // is logged.
        error = ex.Message;
        log("XRMConnectOrganizationFailed: " + error + "\r\n\r\n", null);
      }
      return error;
    }

    public static string ExecuteCreate(ConnectInfo connectInfo, Action<string, string> log, Action<string[], int> progress, out string alias)
    {
      string error = null;
      alias = null;
      try
      {
        // This connects to the fixed server root with no credentials, inside the try block, so a
        // failure becomes the returned message.
        XrmService service = (XrmService)XrmService.ConnectDeployment(new SimpleLoginInfo { Url = XrmServerUrl }, log);

        RegistrationInfo info = new RegistrationInfo();
        info.Company = connectInfo.Company;
        info.Country = connectInfo.Country;
        info.Email = connectInfo.Email;
        info.FirstName = GetFirstName(connectInfo.FullName);
        info.LastName = GetLastName(connectInfo.FullName);
        info.Organization = connectInfo.OrganizationName;
        info.Password = connectInfo.Password;
        info.Phone = connectInfo.Phone;
        info.SampleData = true;
        info.SchemaType = connectInfo.Schema;
        RegistrationResult result = service.RegisterOrganization(info);

        RegistrationInfo checkInfo = new RegistrationInfo() { Ticket = result.Ticket };
        int counter = 0, lastProgress = 0;
        while (result.Status == RegistrationStatus.Running)
        {
          Thread.Sleep(1000);
          result = service.RegisterOrganization(checkInfo);

          // Progress is reported after every poll but not for the first reply, with the server
          // text and an empty second line.
          progress(new string[] { result.ProgressText, string.Empty }, result.Progress);

          counter++;
          // Stall detection here follows the progress value rather than the status lines: values
          // 10, 10, 25 give counter values of 1, 2, 0.
          if (result.Progress != lastProgress)
            counter = 0;
          lastProgress = result.Progress;

          if (counter >= cMaxCounter)
          {
            error = Localization.Get("Err.OppTimedOut");
            return error;
          }
        }
        if (result.Status == RegistrationStatus.Error || result.Status == RegistrationStatus.Stopped)
          error = result.StatusLines.Count > 0 ? string.Join(Environment.NewLine, result.StatusLines) : "Unknown server error";
        else
          alias = result.ExternalProjectAlias;

      }
      catch (Exception ex) { error = ex.Message; }

      return error;
    }

    public static void RegisterDemoUser(ConnectInfo connectInfo)
    {
      string serviceUrl = string.Format("{0}/rest/v1/MobileCRM/MobileCRM", iServicesServerUrl);
      // This is a raw call with an empty user agent; no reply is read and no exception is caught.
      using (var connection = new WebService.WebServiceBase()
      {
        Url = serviceUrl,
        IsRaw = true,
        UserAgent = string.Empty,
      })
      {
        connection.Invoke("/RegisterUser", null,
          (writer, args) =>
          {
            writer.WriteStartElement("RegisterUser");
            WebService.WebServiceBase.WriteMobileClient(writer);
            writer.WriteStartElement("UserInfo");
            writer.WriteElementString("FullName", connectInfo.FullName);
            writer.WriteElementString("Email", connectInfo.Email);
            writer.WriteElementString("Phone", connectInfo.Phone);
            writer.WriteElementString("Company", connectInfo.Company);
            writer.WriteElementString("Country", connectInfo.Country);
            writer.WriteElementString("OrganizationType", "Demo");
            writer.WriteEndElement(); // UserInfo
            writer.WriteElementString("PrivacyPolicySource", "AppRegisterDemoUser");
            writer.WriteEndElement(); // RegisterUser
          }, null
        );
      }
    }

    private static Guid GetProviderID(BackEndType? backEnd)
    {
      // No back end maps to an empty Guid, and any value other than the two listed maps to the
      // Dynamics CRM provider.
      if (!backEnd.HasValue)
        return Guid.Empty;

      switch (backEnd.Value)
      {
        case BackEndType.SalesForce:
          return SyncSetup.SalesForceProvider;
        case BackEndType.OracleSalesCloud:
          return SyncSetup.OracleSalesCXProvider;
        default:
          return SyncSetup.DynamicsCRMProvider;
      }
    }

    private static string GetFirstName(string fullName)
    {
      if (!string.IsNullOrEmpty(fullName))
      {
        // The name is split on single spaces: John Smith gives John, and Mary Ann Lee gives Mary.
        // A single word gives an empty first name, because the last name takes it.
        string[] res = fullName.Split(' ');
        if (res.Length <= 1)
          return string.Empty;
        return res[0];
      }

      return string.Empty;
    }

    private static string GetLastName(string fullName)
    {
      if (!string.IsNullOrEmpty(fullName))
      {
        string[] res = fullName.Split(' ');
        if (res.Length == 1)
          return fullName;
        // Every word after the first is rejoined, so Mary Ann Lee gives Ann Lee. A doubled space
        // leaves an empty piece, which makes the last name start with a space.
        return string.Join(" ", res.Skip(1));
      }

      return string.Empty;
    }
  }
}
