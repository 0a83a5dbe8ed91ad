/*
 * Event data for RTM channel member changes, whose event type is fixed at construction, and for
 * received messages.
 */
using System;

namespace Renvaren.UI
{
	public class RtmChannelMemberEventArgs : EventArgs
	{
		public RtmChannelMemberEventArgs(RtmChannelEventType type)
		{
			EventType = type;
		}

		public RtmChannelEventType EventType { get; private set; }
		public string ChannelId;
		public string MemberId;
	}

	public class RtmMessageEventArgs : EventArgs
	{
		public string SenderId;
		public string Text;
	}
}
