namespace MobileCrm.Data.Integration;
public enum EmailContentStatus
{
    /// <summary>
    /// Later members follow the base: Snippet 473220001, Message 473220002, Full 473220003.
    /// </summary>
    None = 473220000,
    Snippet,
    Message,
    Full,
    /// <summary>
    /// The body was downloaded without the attachments.
    /// </summary>
    NoAttachments,
    /// <summary>
    /// The content no longer matches the server's.
    /// </summary>
    OutOfSync,
    Complete = Full
}
