using Renvaren.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Description;

namespace MobileCrm.Data.WebService
{
	internal class Http
	{
	}
}
