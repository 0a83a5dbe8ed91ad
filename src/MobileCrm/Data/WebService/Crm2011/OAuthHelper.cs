/*
 * Finds a CRM organization's tenant by reading the authority of the organization service's web
 * endpoint through OAuth2Service; any failure is logged and returns null.
 */
using System;
using System.Xml.Serialization;
using Renvaren.Data;

namespace MobileCrm.Data.WebService.Crm2011
{		
	static public class OAuthHelper
	{
		static public string GetTenantId(string serviceUri)
		{
			try
			{
				using (OAuth2Service oservice = new OAuth2Service())
                {
                    var authority = oservice.GetAuthority(serviceUri + "/XRMServices/Organization.svc/web?SdkClientVersion=9.0.9002.0");
                    return authority.Tenant;
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
			return null;
		}
	} //class
} // namespace
