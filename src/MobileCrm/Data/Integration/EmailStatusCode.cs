/*
 * Email send status options; Sent follows PendingSend as 473220001.
 */
namespace MobileCrm.Data.Integration;

public enum EmailStatusCode
{
    PendingSend = 473220000,
    Sent
}
