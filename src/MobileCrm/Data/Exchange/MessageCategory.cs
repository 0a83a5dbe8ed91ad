/*
 * Sorts messages into plain email, meeting requests and meeting responses.
 */
namespace MobileCrm.Data.Exchange
{
	public enum MessageCategory
	{
		Email,
		MeetingRequest,
		MeetingResponse
	}
}
