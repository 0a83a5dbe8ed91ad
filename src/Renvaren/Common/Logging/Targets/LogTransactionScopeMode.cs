namespace Renvaren.Common.Logging.Targets
{
    public enum LogTransactionScopeMode
    {
        /// <summary>
        /// This member is value 0, so it is also what an uninitialized field holds.
        /// </summary>
        CommitByDefault = 0,
        /// <summary>
        /// Don't do anything automatically, require explicit commit or rollback calls
        /// </summary>
        ExplicitCommitOrRollback = 1,
    }
}
