using System.Collections.ObjectModel;

namespace Ralnevan.Comm.Ports.Network
{
    /// <summary>
    /// The printers a scan has found, one entry per MAC address.
    /// </summary>
    public class ClientInfoCollection : Collection<ClientInfo>
    {
        /// <summary>
        /// Gives the printer whose MACString is macString, or null when none has it.
        /// </summary>
        public ClientInfo FindMAC( string macString )
        {
            foreach ( ClientInfo ci in this )
            {
                if ( ci.MACString == macString )
                    return ci;
            }
            return null;
        }
    }
}
