namespace MobileCrm.Data.Integration.Payment;

/// <summary>
/// Defines which statuses are possible for the Invoice entity in respect of Payment integration
/// </summary>
public enum PaymentStatus
{
    /// <summary>
    /// Unknown is -1, so Pending keeps 0, the default value.
    /// </summary>
    Unknown = -1,
    Pending = 0,
    Succeeded = 1,
    PaymentFailed = 2,
    CrmUpdateFailed = 3,
    Timeout = 4
}
