/*
 * Downloads a static road-map image centred on a place name and returns its raw bytes, using the
 * base class to create and run the HTTP GET.
 */
using System;
using System.IO;

namespace MobileCrm.Data.WebService
{
	public class GoogleStaticMapService : WebServiceBase
	{
		public byte[] GetLocationImage(string location, int width, int height, string marker)
		{
			byte[] bytes = null;
			// The encoded location serves both as the map centre and as the position of the red
			// marker.
			location = Renvaren.Data.HttpUtility.UrlEncode(location);
			string req = "http://maps.googleapis.com/maps/api/staticmap?center=" + location + "&size=" + width.ToString() + "x" + height.ToString() +
					"&maptype=roadmap&zoom=15&markers=color%3ared%7c" + location;
			var serviceUri = new Uri(req);
			var srWebRequest = this.CreateRequestForUri(serviceUri);

			srWebRequest.Method = "GET";

				// The handler copies the whole response into memory; if it never runs, the method
				// returns null.
				this.InvokeRawHandler(true, srWebRequest, delegate(Stream s)
				{
					var strim = new MemoryStream();
					s.CopyTo(strim);
					bytes = strim.ToArray();
				});

			return bytes;
		}
	}
}
