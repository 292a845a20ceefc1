using System.Text;
using System.Net;
using System.ComponentModel;

namespace Ralnevan.Comm.Ports.Network
{
    /// <summary>
    /// An object representing a client's information.
    /// </summary>
    public class ClientInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Values are fixed numbers. A new ClientInfo starts with TransferType AEP, since an enum
        /// field defaults to 0.
        /// </summary>
        public enum CommandChannelType : int { UNKNOWN = -1, AEP = 0, DC2 = 1 }

        #region Private Members

        /// <summary>
        /// the ipv4 address
        /// </summary>
        private IPAddress _ipv4Address;

        /// <summary>
        /// the ipv4 subnet mask
        /// </summary>
        private IPAddress _ipv4SubnetMask;

        /// <summary>
        /// the ipv4 gateway
        /// </summary>
        private IPAddress _ipv4Gateway;

        /// <summary>
        /// the ipv6 address
        /// </summary>
        private IPAddress _ipv6Address;

        /// <summary>
        /// the command channel type
        /// </summary>
        private CommandChannelType _transferType;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the mac.
        /// </summary>
        /// <value>
        /// The mac.
        /// </value>
        public byte[] MAC { get; private set; }

        /// <summary>
        /// Gets the MAC string.
        /// </summary>
        /// <value>
        /// The MAC string.
        /// </value>
        public string MACString { get; private set; }

        /// <summary>
        /// Gets or sets the IP address.
        /// </summary>
        /// <value>
        /// The IP address.
        /// </value>
        public IPAddress IPAddress
        {
            get
            {
                return _ipv4Address;
            }
            set
            {
                _ipv4Address = value;
                // Setters raise PropertyChanged even when called from the constructor, where no
                // handler is attached yet.
                OnPropertyChanged( "IPAddress" );
            }
        }

        /// <summary>
        /// Gets or sets the IPv6 address.
        /// </summary>
        /// <value>
        /// The IPv6 address.
        /// </value>
        public IPAddress IPv6Address
        {
            get
            {
                return _ipv6Address;
            }
            set
            {
                _ipv6Address = value;
                OnPropertyChanged( "IPv6Address" );
            }
        }

        /// <summary>
        /// Gets or sets the subnet mask.
        /// </summary>
        /// <value>
        /// The subnet mask.
        /// </value>
        public IPAddress SubnetMask
        {
            get
            {
                return _ipv4SubnetMask;
            }
            set
            {
                _ipv4SubnetMask = value;
                OnPropertyChanged( "SubnetMask" );
            }
        }

        /// <summary>
        /// Gets or sets the gateway.
        /// </summary>
        /// <value>
        /// The gateway.
        /// </value>
        public IPAddress Gateway
        {
            get
            {
                return _ipv4Gateway;
            }
            set
            {
                _ipv4Gateway = value;
                OnPropertyChanged( "Gateway" );
            }
        }

        public CommandChannelType TransferType
        {
            get
            {
                return _transferType;
            }
            set
            {
                _transferType = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientInfo"/> class.
        /// </summary>
        /// <param name="desc">The desc.</param>
        /// <param name="mac">The mac.</param>
        /// <param name="ip">The ip.</param>
        /// <param name="subnetmask">The subnetmask.</param>
        /// <param name="gateway">The gateway.</param>
        public ClientInfo( string desc, byte[] mac, byte[] ip, byte[] subnetmask, byte[] gateway )
        {
            Description = desc;
            MAC = mac;

            StringBuilder sb = new StringBuilder();
            // Uppercase hex pairs, each followed by a space, including a trailing one. For
            // example, {0x00,0x1A,0x2B} gives "00 1A 2B ". A null mac throws here.
            foreach ( byte b in mac )
                sb.AppendFormat( "{0:X2} ", b );
            MACString = sb.ToString();

            // IPAddress accepts 4 bytes (IPv4) or 16 bytes (IPv6). Other lengths throw, and a null
            // ip throws as well.
            IPAddress = new IPAddress( ip );
            // A null mask or gateway leaves that property null.
            if ( subnetmask != null )
                SubnetMask = new IPAddress( subnetmask );
            if ( gateway != null )
                Gateway = new IPAddress( gateway );

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientInfo"/> class.
        /// </summary>
        /// <param name="desc">The desc.</param>
        /// <param name="mac">The mac.</param>
        /// <param name="ipv6">The ipv6.</param>
        public ClientInfo( string desc, byte[] mac, byte[] ipv6 )
        {
            Description = desc;
            MAC = mac;

            StringBuilder sb = new StringBuilder();
            foreach ( byte b in mac )
                sb.AppendFormat( "{0:X2} ", b );
            MACString = sb.ToString();

            // Only IPv6Address is set here, so IPAddress, SubnetMask and Gateway stay null.
            IPv6Address = new IPAddress( ipv6 );
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( string name )
        {
            // Copied to a local so an unsubscribe between the check and the call cannot leave it
            // null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if ( handler != null )
            {
                handler( this, new PropertyChangedEventArgs( name ) );
            }
        }

        #endregion
    }
}
