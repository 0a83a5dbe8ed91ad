using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Reports a change of a peer-to-peer call invitation.
    /// </summary>
    public class RtmCallEventArgs : EventArgs
    {
        public RtmCallEventArgs(RtmCallEventType type)
        {
            EventType = type;
        }

        public RtmCallEventType EventType { get; private set; }
    }
}
