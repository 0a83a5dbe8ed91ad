/*
 * Exception that carries a ConnectInfo built from the given back end and both logins, along with
 * the message and inner exception.
 */
namespace MobileCrm.Data.WebService.Xrm
{
  using System;

  public class XrmOrganizationNotFoundException : Exception
  {
    public ConnectInfo XrmConnectInfo { get; set; }

    public XrmOrganizationNotFoundException(BackEndType backEnd, SimpleLoginInfo extLogin, SimpleLoginInfo xrmLogin, string msg, Exception innerException) : base(msg, innerException)
    {
      XrmConnectInfo = new ConnectInfo(backEnd, extLogin, xrmLogin);
    }
  }
}
