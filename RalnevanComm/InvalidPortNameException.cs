/*
 * Exception type holding an optional message and inner cause; each constructor forwards directly
 * to the matching System.Exception constructor and adds no state.
 */
using System;

namespace Ralnevan.Comm
{
    public class InvalidPortNameException : System.Exception
    {
        public InvalidPortNameException()
            : base()
        {
        }

        public InvalidPortNameException( string message )
            : base( message )
        {
        }

        public InvalidPortNameException( string message, System.Exception innerException )
            : base( message, innerException )
        {
        }
    }
}
