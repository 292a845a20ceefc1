/*
 * Exception that CommunicationManager raises when a device exchange fails, and that Port.Lock
 * raises when the port is already locked.
 */
using System;

namespace Ralnevan.Comm
{
    /// <summary>
    /// Exception occurred when one transaction has a problem.
    /// </summary>
    public class CommunicationException : System.Exception
    {
        public CommunicationException()
            : base()
        {
        }

        public CommunicationException( string message )
            : base( message )
        {
        }

        /// <summary>
        /// CommunicationManager uses this form so the underlying port or transaction error stays
        /// available to the caller.
        /// </summary>
        public CommunicationException( string message, System.Exception innerException )
            : base( message, innerException )
        {
        }
    }
}
