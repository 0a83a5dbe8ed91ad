/*
 * Names the kinds of Exchange service a connection can use, including automatic detection.
 */
namespace MobileCrm.Data.Exchange
{
	public enum ExchangeServiceType
	{
		AutoDetect,
		GraphAPI,
		ExchangeWS
	}
}
