/*
 * Contract with one method returning a refreshed access token string.
 */
namespace MobileCrm.Data.Integration;
public interface IOAuthService
{
    string RefreshAccessToken();
}
