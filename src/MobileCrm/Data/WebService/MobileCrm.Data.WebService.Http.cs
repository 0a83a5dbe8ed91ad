using Renvaren.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace MobileCrm.Data.WebService
{
	internal class Http
	{
		/// <summary>GETs the url (isGet) or POSTs content of contentType to it, and hands the reply stream to read.</summary>
		public static T Execute<T>(string url, bool isGet, string contentType, byte[] content, System.Func<System.IO.Stream, T> read)
		{
			var request = System.Net.HttpRequestFactory.Create(url);
			request.Method = isGet ? "GET" : "POST";
			if (contentType != null)
				request.ContentType = contentType;
			if (!isGet)
				request.SetBody(content ?? new byte[0]);
			using (var response = request.GetResponse())
			using (var stream = response.GetResponseStream())
				return read(stream);
		}
	}
}
