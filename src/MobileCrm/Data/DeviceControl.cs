using System;
using Renvaren.Data;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data
{
    /// <summary>
    /// Stand-in for the server's device management (remote conflict resolution and device records): that server and
    /// its records are not part of these sources, so there is nothing to resolve or clean up.
    /// </summary>
    public static class DeviceControl
    {
        public static void Cleanup(IDatabase db)
        {
        }

        /// <summary>Returns the text to log about the conflicts the server resolved; null when there is none.</summary>
        public static string ResolveConflicts(IDatabase db, Configuration config, Action<string, string> log, ICrmService service)
        {
            return null;
        }
    }
}
