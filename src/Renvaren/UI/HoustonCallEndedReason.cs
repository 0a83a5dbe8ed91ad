/*
 * Reasons a call ended; Failed starts at 1, so 0 is no named reason.
 */
namespace Renvaren.UI
{
    public enum HoustonCallEndedReason {
        Failed = 1,
        RemoteEnded,
        Unanswered,
        AnsweredElsewhere,
        DeclinedElsewhere
    }
}
