/*
 * Upload progress states with implicit values 0 (Started) to 6 (Finished).
 */
namespace Renvaren.Common.Logging.otel
{
    public enum UploadStatus
    {
        Started,
        Processing,
        WaitingForRetry,
        Retrying,
        CompletedFile,
        Failed,
        Finished
    }
}
