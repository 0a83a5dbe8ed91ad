/*
 * Attachment tracking choices: none, downloaded only, ask the user, or all.
 */
namespace MobileCrm;
public enum TrackAttachmentsRule
{
    None,
    DownloadedOnly,
    AskUser,
    All
}
