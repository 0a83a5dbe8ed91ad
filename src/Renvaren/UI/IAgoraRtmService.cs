using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Enables a user to communicate with other app users
    /// </summary>
    public interface IAgoraRtmService
    {
        /// <summary> Indicates client associated with given account </summary>
        string Account { get; }

        /// <summary>
        /// Peers this client has invited, as the implementation tracks them.
        /// </summary>
        string[] InvitedPeers { get; }

        /// <summary> Client requests to log into the RTM system with the given account </summary>
        /// <param name="account">User's unique identity</param>
        /// <param name="completion">RTM_LOGIN_STATUS_SUCCESS, RTM_LOGIN_STATUS_RESTART or RTM_LOGIN_STATUS_CANCEL_LATEST</param>
        void Login(string account, Action<RtmLogInOutErrorCode> completion);

        /// <summary> Client exits the RTM system </summary>
        /// <param name="completion">RTM_LOGIN_STATUS_SUCCESS, RTM_LOGIN_STATUS_RESTART or RTM_LOGIN_STATUS_CANCEL_LATEST</param>
        void Logout(Action<RtmLogInOutErrorCode> completion);

        /// <summary> Create RTM channel </summary>
        /// <param name="channelId">Unique channel identifier to be joined</param>
        /// <returns> true on success, false otherwise </returns>
        bool CreateChannel(string channelId);

        /// <summary> Client requests to join a channel with the given channel ID </summary>
        /// <param name="channelId">Unique channel identifier to be joined</param>
        /// <param name="completion">RTM_CHANNEL_JOIN_SUCCESS, RTM_CHANNEL_JOIN_ALREADY, RTM_CHANNEL_JOIN_FAIL...</param>
        void JoinChannel(string channelId, Action<RtmChannelErrorCode> completion);

        /// <summary> Leaves a channel </summary>
        /// <param name="channelId">Unique channel identifier to be left</param>
        /// <param name="completion">RTM_LEAVE_CHANNEL_SUCCESS, RTM_LEAVE_CHANNEL_FAIL...</param>
        void LeaveChannel(string channelId, Action<RtmChannelErrorCode> completion);

        /// <summary> Retrieves the channel list of the users that are in the channel with the given ID. </summary>
        /// <param name="channelId">Unique channel identifier</param>
        /// <returns> Channel list user identifiers </returns>
        string[] GetChannelMembers(string channelId);

        /// <summary> Peer to peer channel message. Client sends a message to specified client in a peer to peer session. </summary>
        /// <param name="userId">UDS of the user</param>
        /// <param name="message">Message body</param>
        /// <param name="completion">'OK' or non-zero error code</param>
        void SendMessage(string userId, string message, Action<RtmMessageErrorCode> completion);

        /// <summary> Sends peer to peer channel invitation. </summary>
        /// <param name="calleeId">The peer user id to which the invitation is sent to</param>
        /// <param name="channelId">The pChannel associateed with the invitation</param>
        /// <param name="completion">'OK' or non-zero error code</param>
        void SendInvitation(string calleeId, string channelId, Action<RtmInvitationErrorCode> completion);

        /// <summary> Cancels a sent and not yet processed invitation </summary>
        /// <param name="calleeId">The peer user id to which the invitation is sent to</param>
        /// <param name="completion">'OK' or non-zero error code</param>
        void CancelInvitation(string calleeId, Action<RtmInvitationErrorCode> completion);

        /// <summary> Accepts an invitation received from peer </summary>
        /// <param name="callerId">The peer user id from which the invitation was sent</param>
        /// <param name="completion">'OK' or non-zero error code</param>
        void AcceptInvitation(string callerId, Action<RtmInvitationErrorCode> completion);

        /// <summary> Refuses an invitation received from peer </summary>
        /// <param name="callerId">The peer user id from which the invitation was sent</param>
        /// <param name="completion">'OK' or non-zero error code</param>
        void RefuseInvitation(string callerId, Action<RtmInvitationErrorCode> completion);

        /// <summary> Get local user's pending invitation list </summary>
        /// <param name="channelId">Unique channel identifier</param>
        /// <returns> An array containing the pChannelId of all pending invitations. </returns>
        string[] GetInvitedRemotePeers(string channelId);

        /// <summary> Occurs when a member joins or leaves the channel </summary>
        event EventHandler<RtmChannelMemberEventArgs> ChannelEventOccured;

        /// <summary> Occurs when a real-time message is received </summary>
        event EventHandler<RtmMessageEventArgs> MessageReceived;

        /// <summary> Occurs when a peer-to-peer signaling message (AgoraRtmInvitation) occurs </summary>
        event EventHandler<RtmCallEventArgs> CallEventOccured;
    }
}
