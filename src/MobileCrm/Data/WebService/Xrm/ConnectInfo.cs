/*
 * Holds what a connect or create call needs: the sync-server login, an optional external login and
 * back end, contact details and a schema choice. OrganizationName, UserName, Password and Url read
 * and write straight through to the sync login object, so both views always agree.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  public class ConnectInfo
  {
    private SimpleLoginInfo m_xrmLogin;

    public SimpleLoginInfo XrmLoginInfo { get { return m_xrmLogin; } }
    public SimpleLoginInfo ExternalLoginInfo { get; set; }
    public BackEndType? BackEnd { get; set; }

    public string OrganizationName
    {
      get { return m_xrmLogin.CrmOrganization; }
      set { m_xrmLogin.CrmOrganization = value; }
    }

    public string UserName
    {
      get { return m_xrmLogin.UserName; }
      set { m_xrmLogin.UserName = value; }
    }

    public string Password
    {
      get { return m_xrmLogin.Password; }
      set { m_xrmLogin.Password = value; }
    }

    public string Url
    {
      get { return m_xrmLogin.Url; }
      set { m_xrmLogin.Url = value; }
    }

    public string FullName { get; set; }

    public string Phone { get; set; }

    public string Company { get; set; }

    public string Country { get; set; }

    public string Email { get; set; }

    public RegistrationSchemaType Schema { get; set; }

    public ConnectInfo(BackEndType? backEnd, SimpleLoginInfo extLogin, SimpleLoginInfo xrmLogin)
    {
      // A null sync login is replaced so the forwarding properties never dereference null; the
      // external login is stored as given and may stay null.
      m_xrmLogin = xrmLogin ?? new SimpleLoginInfo();
      ExternalLoginInfo = extLogin;
      BackEnd = backEnd;
    }
  }
}
