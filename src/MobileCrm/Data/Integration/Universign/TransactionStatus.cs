namespace MobileCrm.Data.Integration.Universign;

/// <summary>
/// Defines which statuses are possible for the Transaction entity in respect of Document Signature integration
/// </summary>
public enum TransactionStatus
{
    New = 0,
    Signed = 1,
    Completed = 2,
    PartiallySigned = 3,
    SignedOffline = 4,
    /// <summary>
    /// Both error members are negative. All other members run 0 through 4.
    /// </summary>
    SignError = -1,
    CompletionError = -2
}
