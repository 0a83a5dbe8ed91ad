/*
 * Reverse and forward geocoding against the OpenStreetMap Nominatim service. FindAddress turns
 * coordinates into an OsmAddress by reading the first addressparts element of the XML reply.
 * FindPosition turns an OsmAddress back into coordinates by trying up to three broader free-text
 * queries. The Async variants run each lookup on a new thread and report through a callback. Both
 * lookups build their request through CreateRequest and walk the response with a forward-only
 * XmlReader, skipping elements they do not recognise.
 */
using System;
using System.Globalization;
using System.IO;
using Renvaren.Data;
using System.Text;
using System.Net;
using System.Xml;

namespace MobileCrm.Data.WebService
{
    public static class OsmService
    {
        public static void FindAddressAsync(Double latitude, Double longitude, Action<OsmAddress, Exception> result)
        {
            // Runs on a new thread and the callback is invoked on that thread, not the caller's;
            // exactly one of the address or the error is non-null.
            System.Threading.Thread thr = new System.Threading.Thread(() =>
            {
                // Network, HTTP and XML failures from FindAddress land in the catch and reach the
                // callback instead of escaping the thread.
                try
                {
                    var address = OsmService.FindAddress(latitude, longitude);
                    result(address, null);
                }
                catch (Exception err)
                {
                    result(null, err);
                }
            });
            thr.Start();
        }

        public static OsmAddress FindAddress(Double latitude, Double longitude)
        {
            // The {0} and {1} placeholders take latitude and longitude, and addressdetails=1 asks
            // for the addressparts element that the parser below depends on.
            String url = "https://nominatim.openstreetmap.org/reverse?format=xml&lat={0}&lon={1}&zoom=18&addressdetails=1&email=support@vendor.example";
            // Invariant culture keeps a '.' decimal separator in the coordinates regardless of
            // device locale.
            HttpWebRequestSync webRequest = CreateRequest(String.Format(CultureInfo.InvariantCulture, url, latitude, longitude));
            webRequest.AllowAutoRedirect = true;

            // The response and its stream are disposed only after the address has been built from
            // them.
            using (WebResponse webResponse = webRequest.GetResponse())
            {
                OsmAddress address = new OsmAddress();
                // Town, county and suburb are held aside rather than written to the address,
                // because they are used only as fallbacks when no city or village arrives.
                string town = null;
                string county = null;
                string suburb = null;

                using (Stream stream = webResponse.GetResponseStream())
                {
                    var reader = XmlReader.Create(stream, new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true, IgnoreProcessingInstructions = true });
                    // If the root element is not reversegeocode, this throws an XmlException,
                    // which reaches the caller or the async callback.
                    reader.ReadStartElement("reversegeocode");

                    // Every pass either breaks after addressparts or calls Skip below, so the
                    // reader always advances and the loop ends at the root's end tag.
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Only the first addressparts element is read; the loop breaks after
                            // it, so later siblings are ignored.
                            if (reader.LocalName == "addressparts")
                            {
                                // IsValid marks that the service returned address parts at all; it
                                // is false when only an error element comes back.
                                address.IsValid = true;
                                reader.ReadStartElement();
                                while (reader.NodeType != XmlNodeType.EndElement)
                                {
                                    if (reader.NodeType == XmlNodeType.Element)
                                    {
                                        var name = reader.LocalName;
                                        // ReadElementContentAsString consumes the element and its
                                        // end tag, so the reader already sits on the next sibling
                                        // and this branch needs no Skip.
                                        var value = reader.ReadElementContentAsString();

                                        // City and village both write City, so whichever comes
                                        // later in the reply wins; a city followed by a village
                                        // leaves the village name.
                                        if (name == "house_number")
                                            address.StreetNumber = value;
                                        else if (name == "road")
                                            address.Street = value;
                                        else if (name == "city")
                                            address.City = value;
                                        else if (name == "county")
                                            county = value;
                                        else if (name == "suburb")
                                            suburb = value;
                                        else if (name == "town")
                                            town = value;
                                        else if (name == "village")
                                            address.City = value;
                                        else if (name == "postcode")
                                            address.Zip = value;
                                        else if (name == "state")
                                            address.StateOrProvice = value;
                                        else if (name == "country")
                                            address.Country = value;
                                        else if (name == "country_code")
                                            address.CountryCode = string.IsNullOrEmpty(value) ? value : value.ToUpperInvariant();
                                    }
                                    else
                                        reader.Skip();
                                }
                                // This consumes the addressparts end tag, and the break then
                                // leaves the outer loop without reaching the Skip below.
                                reader.ReadEndElement();
                                break;
                            }
                        }
                        // Skip moves past the current node and all its children, so the loop next
                        // sees the following sibling.
                        reader.Skip();
                    }
                }

                // Fallback order when no city or village is given: suburb, then town, then county.
                if (string.IsNullOrEmpty(address.City))
                {
                    // For example, a reply with a suburb and a town but no city or village sets
                    // City to the suburb.
                    if (!string.IsNullOrEmpty(suburb))
                        address.City = suburb;
                    else if (!string.IsNullOrEmpty(town))
                        address.City = town;
                    else if (!string.IsNullOrEmpty(county))
                        address.City = county;
                }
                // When no addressparts element came back, an address with IsValid false and null
                // fields is returned rather than an exception.
                return address;
            }
        }

        /// <summary>
        /// Callback runs on the worker thread; on failure both coordinates are NaN.
        /// </summary>
        public static void FindPositionAsync(OsmAddress address, Action<Double, Double, Exception> result)
        {
            System.Threading.Thread thr = new System.Threading.Thread(() =>
            {
                try
                {
                    Double lat, lon;
                    OsmService.FindPosition(address, out lat, out lon);
                    // The boolean from FindPosition is dropped, so a query with no match reaches
                    // the callback as NaN coordinates with a null error.
                    result(lat, lon, null);
                }
                catch (Exception err)
                {
                    result(Double.NaN, Double.NaN, err);
                }
            });
            thr.Start();
        }

        /// <summary>
        /// Returns false with NaN coordinates when none of the three queries finds a place; a
        /// network or parse error aborts all remaining tries.
        /// </summary>
        public static Boolean FindPosition(OsmAddress address, out Double latitude, out Double longitude)
        {
            // The out parameters must be assigned before any return, and they stay NaN unless a
            // place is parsed.
            latitude = Double.NaN;
            longitude = Double.NaN;

            // try several times with different address komponents
            for (int tryNo = 0; tryNo < 3; tryNo++)
            {
                // A fresh builder for each try keeps components from an earlier query out of the
                // next one.
                StringBuilder url = new StringBuilder();
                // Try 0 uses street and number, try 1 street only, try 2 city level only, each
                // narrowing less precisely.
                if (tryNo == 0 || tryNo == 1)
                    Append(url, address.Street);
                if (tryNo == 0)
                    Append(url, address.StreetNumber);
                // For Street "Main St", StreetNumber "5", City "Springfield" and CountryCode "US",
                // the queries are Main St,5,Springfield,US then Main St,Springfield,US then
                // Springfield,US, with each part encoded. If every field is empty, the q value is
                // empty but the request is still sent.
                Append(url, address.City);
                Append(url, address.StateOrProvice);
                // Country code is preferred over the country name when both are known.
                if (!string.IsNullOrEmpty(address.CountryCode))
                    Append(url, address.CountryCode);
                else
                    Append(url, address.Country);

                // The builder's text fills {0}; the commas that Append places between parts are
                // left unencoded.
                HttpWebRequestSync webRequest = CreateRequest(string.Format(CultureInfo.InvariantCulture, "https://nominatim.openstreetmap.org/search?q={0}&format=xml&email=support@vendor.example", url));
                webRequest.AllowAutoRedirect = true;

                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        var reader = XmlReader.Create(stream, new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true, IgnoreProcessingInstructions = true });
                        reader.ReadStartElement("searchresults");
                        while (reader.NodeType != XmlNodeType.EndElement)
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Only the first place element decides the result, and any later
                                // matches are ignored.
                                if (reader.LocalName == "place")
                                {
                                    var lat = reader.GetAttribute("lat");
                                    var lon = reader.GetAttribute("lon");
                                    // A place without coordinates ends this try and moves to the
                                    // next, broader query.
                                    if (string.IsNullOrEmpty(lat) || string.IsNullOrEmpty(lon))
                                        break;

                                    latitude = Double.Parse(lat, CultureInfo.InvariantCulture);
                                    longitude = Double.Parse(lon, CultureInfo.InvariantCulture);
                                    return true;
                                }
                            }
                            reader.Skip();
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Empty components are dropped, so a missing street number leaves no empty slot such as
        /// "Main,,City".
        /// </summary>
        static void Append(StringBuilder sb, String s)
        {
            if (!String.IsNullOrEmpty(s))
            {
                if (sb.Length > 0)
                    sb.Append(",");
                // https://wiki.openstreetmap.org/wiki/Nominatim
                // Format the url correctly
                // http://nominatim.openstreetmap.org/search?q=135+PA,19478 (must be encoded at this place)
                sb.Append(HttpUtility.UrlFormEncode(s));
            }
        }

        /// <summary>
        /// Both lookups build their request here. new Uri throws UriFormatException for a malformed
        /// URL, and that exception propagates like a network error.
        /// </summary>
        private static HttpWebRequestSync CreateRequest(String url)
        {
            return HttpRequestFactory.Create(new Uri(url));
        }
    }

    /// <summary>
    /// A plain carrier that FindAddress fills and FindPosition reads. Any string may be null when
    /// the reply lacked that part.
    /// </summary>
    public class OsmAddress
    {
        public String StreetNumber { get; set; }
        public String Street { get; set; }
        public String City { get; set; }
        public String Zip { get; set; }
        public String StateOrProvice { get; set; }
        public String Country { get; set; }
        public Boolean IsValid { get; set; }
        public string CountryCode { get; set; }
    }
}
