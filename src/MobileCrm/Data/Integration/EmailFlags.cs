using System;

namespace MobileCrm.Data.Integration;

/// <summary>
/// The bits of renvaren_email.renvaren_flags, as the email services write them: replied and
/// forwarded exclude each other.
/// </summary>
[Flags]
public enum EmailFlags
{
    Answered = 1,
    Forwarded = 2,
    HasAttachments = 4
}
