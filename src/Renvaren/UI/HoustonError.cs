/*
 * Call error codes: None is 0, then incoming-call errors take 1 to 5 and request-transaction
 * errors 6 to 13, numbered without gaps, so inserting a member shifts every later value.
 */
namespace Renvaren.UI {
    public enum HoustonError {
        None,
        IncomingCallErrorUnknown,
        IncomingCallErrorUnentitled,
        IncomingCallErrorCallUUIDAlreadyExists,
        IncomingCallErrorFilteredByDoNotDisturb,
        IncomingCallErrorFilteredByBlockList,

        RequestTransactionErrorUnknown,
        RequestTransactionErrorUnentitled,
        RequestTransactionErrorUnknownCallProvider,
        RequestTransactionErrorEmptyTransaction,
        RequestTransactionErrorUnknownCallUUID,
        RequestTransactionErrorCallUUIDAlreadyExists,
        RequestTransactionErrorInvalidAction,
        RequestTransactionErrorMaximumCallGroupsReached,
    }
}
