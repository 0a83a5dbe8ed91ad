/*
 * Queries Yahoo web services for weather. GetWEOID looks up a place identifier from a place name,
 * and GetForecast uses it to read an RSS forecast feed into a YahooWeather with one YahooForecast
 * per forecast element. Both switch the base class to raw mode, parse the XML reply in a reader
 * delegate passed to InternalEndInvoke, and dispose the request in a finally block when it is
 * disposable. GetForecast also downloads the weather icon while parsing, so the returned object
 * already carries its image bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace MobileCrm.Data.WebService
{
	public class YahooService : WebServiceBase
	{
		/// <summary>
		/// Returns the text of the first woeid element inside the first place element, or null when
		/// the reply root is empty or that place has no woeid.
		/// </summary>
		public String GetWEOID(String placeName)
		{
			this.IsRaw = true;
			placeName = Renvaren.Data.HttpUtility.UrlEncode(placeName);
			String req = "http://where.yahooapis.com/v1/places.q('" + placeName + "')?appid=YOUR_YAHOO_APP_ID";
			var serviceUri = new Uri(req);
			var request = this.CreateRequestForUri(serviceUri);
			try
			{
				request.Method = "GET";

				return (String)this.InternalEndInvoke(request, delegate(XmlReader reader)
				{
					if (!reader.IsEmptyElement)
					{
						reader.ReadStartElement("places");
						reader.ReadStartElement("place");
						// Scans the place's children in order, skipping each non-matching element
						// whole, until it reaches the woeid or the place's end tag.
						while (reader.NodeType != XmlNodeType.EndElement)
						{
							if (reader.LocalName == "woeid")
								return reader.ReadElementContentAsString();
							else
								reader.Skip();
						}
					}
					return null;
				});
			}
			finally
			{
                var disp = request as IDisposable;
                if(disp != null)
                    disp.Dispose();
			}
		}

		public YahooWeather GetForecast(String placeName, Boolean celsius)
		{
			this.IsRaw = true;
			var woeid = GetWEOID(placeName);
			// Without an identifier no forecast request is made and null is returned.
			if (String.IsNullOrEmpty(woeid))
				return null;

			// The u parameter selects Celsius 'c' or Fahrenheit 'f' for the returned temperatures.
			var serviceUri = new Uri("http://weather.yahooapis.com/forecastrss?w=" + woeid + "&u=" + (celsius ? "c" : "f"));

			var request = this.CreateRequestForUri(serviceUri);
			try
			{
				request.Method = "GET";

				return (YahooWeather)this.InternalEndInvoke(request, delegate(XmlReader reader)
				{
					var weather = new YahooWeather();
					reader.ReadStartElement("rss");
					reader.ReadStartElement("channel");
					while (reader.NodeType != XmlNodeType.EndElement)
					{
						if (reader.LocalName == "item")
						{
							reader.ReadStartElement();
							while (reader.NodeType != XmlNodeType.EndElement)
							{
								if (reader.LocalName == "forecast")
								{
									var f = new YahooForecast();
									weather.Forecast.Add(f);
									// Parsed with the invariant culture, which matches the English
									// month names in the feed whatever the device locale.
									f.Date = DateTime.Parse(reader.GetAttribute("date"), System.Globalization.CultureInfo.InvariantCulture);
									f.Label = reader.GetAttribute("text");
									f.Code = Int32.Parse(reader.GetAttribute("code"));
									f.Low = Int32.Parse(reader.GetAttribute("low"));
									f.High = Int32.Parse(reader.GetAttribute("high"));
									reader.Skip();
								}
								else if (reader.LocalName == "description")
								{
                                    var desc = reader.ReadElementContentAsString();
									var startImg = desc.IndexOf("http://");
									var endImg = desc.IndexOf(".gif");
									if (startImg > 0 && endImg > startImg)
									{
										var url = desc.Substring(startImg, endImg - startImg + 4);
										//<img src="http://l.yimg.com/a/i/us/we/52/31.gif"><br />
										weather.IconUrl = url;
									}
								}
								else
								{
									reader.Skip();
								}
							}
						}
						else
						{
							reader.Skip();
						}
					}
					// The icon is fetched with a second GET before the parser returns; if that
					// handler never runs, IconBytes stays null.
					if (!String.IsNullOrEmpty(weather.IconUrl))
					{
						byte[] bytes = null;
						var imgUri = new Uri(weather.IconUrl);

						var imgReq = this.CreateRequestForUri(imgUri);
						imgReq.Method = "GET";

						this.InvokeRawHandler(true, imgReq, delegate(Stream s)
						{
							var strim = new MemoryStream();
							s.CopyTo(strim);
							bytes = strim.ToArray();
						});

						weather.IconBytes = bytes;
					}
					return weather;
				});
			}
			finally
			{
                var disp = request as IDisposable;
                if(disp != null)
                    disp.Dispose();
			}
		}
	}

	public class YahooWeather
	{
		public YahooWeather()
		{
			this.Forecast = new List<YahooForecast>();
		}

		public String Temperature { get; set; }
		public String Label { get; set; }
		public Byte[] IconBytes { get; set; }
		public String IconUrl { get; set; }
		public List<YahooForecast> Forecast { get; private set; }
	}

	public class YahooForecast
	{
		public DateTime Date { get; set; }
		public Int32 Low { get; set; }
		public Int32 High { get; set; }
		public String Label { get; set; }
		public Int32 Code { get; set; }

		/// <summary>
		/// Formats low and high, then puts the label on a new line: Low 12, High 20 and Label
		/// 'Sunny' give '12° - 20°' with 'Sunny' below it.
		/// </summary>
		public override string ToString()
		{
			return String.Format("{0}° - {1}°\n{2}", this.Low, this.High, this.Label);
		}
	}
}
