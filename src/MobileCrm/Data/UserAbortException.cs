/*
 * Exception signalling that the user cancelled an operation; the parameterless constructor uses
 * the message "User abort".
 */
using System;

namespace MobileCrm.Data
{
    public class UserAbortException : Exception
    {
        public UserAbortException()
            : this("User abort")
        {
        }

        public UserAbortException(string message)
            : base(message)
        {
        }

        public UserAbortException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
