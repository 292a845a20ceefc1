/*
 * Exception type with three constructors that add no state of their own, passing any message and
 * inner exception straight to System.Exception.
 */
using System;

namespace Ralnevan.Comm
{
    public class PortUnavailableException : System.Exception
    {
        public PortUnavailableException()
            : base()
        {
        }

        public PortUnavailableException( string message )
            : base( message )
        {
        }

        public PortUnavailableException( string message, System.Exception innerException )
            : base( message, innerException )
        {
        }
    }
}
