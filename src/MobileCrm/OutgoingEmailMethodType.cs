using System;

namespace MobileCrm;

/// <summary>
/// Defines a method for sending an e-mail user in the advanced settings
/// </summary>
[Flags]
public enum OutgoingEmailMethodType
{
    /// <summary>
    /// None is 0 and the others are single bits that combine, e.g. Native | Exchange = 1 + 4 = 5.
    /// </summary>
    None = 0,
    /// <summary>
    /// Native email services will be used to send your data
    /// </summary>
    Native = 1,
    /// <summary>
    ///  Your email will be sent by Dynamics CRM for Outlook in offline mode
    /// </summary>
    Crm = 2,
    /// <summary>
    ///  Your email will work via Microsoft Exchange
    /// </summary>
    Exchange = 4,
    /// <summary>
    ///  Your email will work via Google services
    /// </summary>
    Google = 8
}
