using System;
using System.Net;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Ralnevan.Comm.Ports.Network;

namespace Ralnevan.Comm.Ports
{
    /// <summary>
    /// Serial or Network port abstract class.
    /// </summary>
    public abstract class Port : IPort, IDisposable, IEquatable<Port>
    {
        #region Data members
        
        //current data received client
        private IHandleDataReceived _handleDataReceivedClient;
        /// <summary>
        /// Pairs with the locked client; only this key can release it.
        /// </summary>
        private Guid _handleDataReceivedClientKey;
        private bool _disposed = false;

        #endregion

        #region Abstract members

        /// <summary>
        /// Determines whether this instance is open or not.
        /// </summary>
        /// <value><c>true</c> if this instance is open; otherwise, <c>false</c>.</value>
        public abstract bool IsOpen { get; }

        /// <summary>
        /// Close this port.
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Open this port.
        /// </summary>
        public abstract void Open();

        /// <summary>
        /// Writes the data to the port.
        /// </summary>
        /// <param name="data">The data.</param>
        public abstract void Write( byte[] data );
    
        #endregion

        #region Public static members

        /// <summary>
        /// Creates the port.
        /// </summary>
        /// <param name="portName">Name of the port.  If port name starts with COM is created a serial port, otherwise
        /// a tcp socket.</param>
        /// <param name="portDescription">The description of the printer.  Usefull for USB and DC2 protocol printers.</param>
        /// <returns>Returns an isntance of IPORT initialized</returns> 
        public static IPort CreatePort( string portName, string portDescription )
        {
            // Network ports default to TCP port 9100.
            return CreatePort( portName, TcpPort.DefaultPort, portDescription );
        }

        /// <summary>
        /// Creates the port.
        /// </summary>
        /// <param name="portName">Name of the port.  If port name starts with COM is created a serial port, otherwise
        /// a tcp socket.</param>
        /// <param name="portDescription">The description of the printer.  Usefull for USB and DC2 protocol printers.</param>
        /// <param name="portNumber">For Network printers you can specify an optional printer number.</param>
        /// <returns>Returns an isntance of IPORT initialized</returns> 
        public static IPort CreatePort( string portName, int portNumber, string portDescription )
        {
            if (string.IsNullOrEmpty(portName))
            {
                throw new ArgumentException("Invalid port name.", "portName", null);
            }

            // The match is anchored and ignores case. "com3" or "COM3" selects a serial port, while
            // "com3x" falls through to the later checks.
            string serial_pattern = "^com\\d+$";
            Match m = Regex.Match( portName, serial_pattern, RegexOptions.IgnoreCase );
            if ( m.Success )
            {
                return new SerialPort( portName );
            }

            IPAddress temp;
            // Any text that parses as an IPv4 or IPv6 address selects TCP. Host names do not parse
            // and fall through.
            if ( IPAddress.TryParse(portName, out temp) )
            {
                return new TcpPort( portName, portNumber );
            }

            // Matches a USB device path holding "usb#vid_<hex>&pid_<hex>#...#{". The name is
            // lowercased both for the match and for the port that is created.
            m = Regex.Match( portName.ToLower(), @"usb#vid_([\da-fA-F]+)&pid_([\da-fA-F]+)#(.*)#{" );
            if ( m.Success && m.Groups.Count >= 2 )
            {
                return new TELRIVIAPrinterPort( portDescription, portName.ToLower() );
            }

            // Null when no form matches, so callers must check the result.
            return null;
        }

        #endregion

        #region Constructors and Destructor
        
        /// <summary>
        /// Initializes a new instance of the <see cref="Port"/> class.
        /// </summary>
        protected Port()
        {
            // Every port starts with a response timeout of 10000 until a caller changes it.
            ResponseTimeout = 10000;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Port"/> class.
        /// </summary>
        /// <param name="portName">Name of the port to creat the communication.</param>
        protected Port(string portName) :
            this()
        {
            Name = portName;
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when port open.
        /// </summary>
        public event EventHandler<PortOpenedEventArgs> PortOpened;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets or sets the response timeout.
        /// </summary>
        /// <value>The response timeout.</value>
        public int ResponseTimeout { get; set; }
        #endregion

        #region Public methods

        /// <summary>
        /// Sets the port's client reader owner.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <returns>Returns an Guid key that is needed to Unlock this port.</returns>
        /// <exception cref="CommunicationException">Returned if the port is already at use.</exception>
        public Guid Lock( IHandleDataReceived client )
        {
            // Only one reader can own the port at a time. A second Lock throws until the first
            // holder unlocks.
            if ( _handleDataReceivedClient != null )
            {
                throw new CommunicationException( "Cannot lock port until it has been unlocked by a previous caller." );
            }

            _handleDataReceivedClient = client;
            // A fresh key each time, so a key from an earlier lock cannot release a later one.
            _handleDataReceivedClientKey = Guid.NewGuid();

            return _handleDataReceivedClientKey;
        }

        /// <summary>
        /// Release the port.
        /// </summary>
        /// <param name="key">The key retrieved by the port Lock method call.</param>
        /// <exception cref="ArgumentException">Thrown if the key doesn't match.</exception>
        public void Unlock( Guid key )
        {
            // Any key but the current one throws and leaves the lock in place.
            if ( !key.Equals( _handleDataReceivedClientKey ) )
            {
                throw new ArgumentException( "Invalid key." );
            }

            _handleDataReceivedClientKey = Guid.Empty;
            _handleDataReceivedClient = null;
        }
        #endregion

        #region Protected methods
        
        /// <summary>
        /// Called when [data received].
        /// </summary>
        /// <param name="data">The data.</param>
        protected virtual void OnDataReceived( byte[] data )
        {
            // Received data is dropped when no client holds the lock.
            if ( _handleDataReceivedClient != null )
            {
                _handleDataReceivedClient.DataReceivedCallback( this, new DataReceivedEventArgs( data ) );
            }
        }

        /// <summary>
        /// Called when [port opened].
        /// </summary>
        /// <param name="success">if set to <c>true</c> [success].</param>
        protected virtual void OnPortOpened( bool success )
        {
            if ( PortOpened != null )
            {
                PortOpened( this, new PortOpenedEventArgs( success ) );
            }
        }
        #endregion

        #region IDisposable member

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose( bool disposing )
        {
            if ( !_disposed )
            {
                // Close runs only on explicit Dispose. From the finalizer, other objects may
                // already be finalized.
                if ( disposing )
                {
                    Close();
                }
            }

            _disposed = true;
        }


        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="Port"/> is reclaimed by garbage collection.
        /// </summary>
        ~Port()
        {
            Dispose( false );
        }

        /// <summary>
        /// Performs the Closing of the port.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
        }

        #endregion

        #region Overriden methods

        /// <summary>
        /// Returns the port name.
        /// </summary>
        /// <returns/>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Indicates whether the port is equals to the current port.
        /// </summary>
        /// <param name="other"/>
        /// <returns/>
        public bool Equals( Port other )
        {
            if( other == null )
            {
                return false;
            }
            // Equality uses Name alone, so two port objects with the same name compare equal
            // whatever their type.
            return Name == other.Name;
        }

        /// <summary>
        /// Indicates whether the port is equals to the specified object.
        /// </summary>
        /// <param name="obj"/>
        /// <returns/>
        public override bool Equals( object obj )
        {
            // Objects that are not a Port compare unequal.
            return Equals( obj as Port );
        }
        #endregion
    }
}
