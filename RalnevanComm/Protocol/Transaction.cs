using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Ralnevan.Comm.Ports;
using Ralnevan.Comm.Utilities;

namespace Ralnevan.Comm.Protocol
{
    /// <summary>
    /// One exchange with the device: the message is written to the port, and the reply is gathered
    /// until it is whole and matched against the message's expected reply patterns.
    /// </summary>
    public class Transaction : IHandleDataReceived
    {
        /// <summary>
        /// "#!", the two-letter code and three length digits.
        /// </summary>
        private const int HeaderLength = 7;
        /// <summary>
        /// Four hex digits of CRC stand between the header and a payload.
        /// </summary>
        private const int CrcLength = 4;

        private readonly Message _message;
        private readonly List<byte> _received = new List<byte>();
        private readonly ManualResetEvent _replyReceived = new ManualResetEvent( false );

        public Transaction( Message message )
        {
            _message = message;
        }

        /// <summary>
        /// True when the reply matched the first expected pattern and its CRC was right.
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// The reply's payload as UTF-8 text, or null when the reply has none.
        /// </summary>
        public string Reply { get; private set; }

        /// <summary>
        /// The reply's payload, empty when the reply has none.
        /// </summary>
        public byte[] ReplyData { get; private set; }

        /// <summary>
        /// What went wrong when Success is false.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Sends the message and waits up to the port's ResponseTimeout for the whole reply.
        /// </summary>
        /// <exception cref="TimeoutException">No whole reply arrived in time.</exception>
        public void Execute( IPort port )
        {
            if ( !port.IsOpen )
            {
                port.Open();
            }

            Guid key = port.Lock( this );
            try
            {
                port.Write( _message.GetData() );

                if ( !_replyReceived.WaitOne( port.ResponseTimeout ) )
                {
                    throw new TimeoutException( String.Format( "No reply to {0} within {1} ms.", _message.Command, port.ResponseTimeout ) );
                }

                ReadReply();
            }
            finally
            {
                port.Unlock( key );
            }
        }

        public void DataReceivedCallback( object sender, DataReceivedEventArgs args )
        {
            lock ( _received )
            {
                _received.AddRange( args.Data );
                if ( _received.Count >= ReplyLength() )
                {
                    _replyReceived.Set();
                }
            }
        }

        /// <summary>
        /// The length of the whole reply as its header gives it, or int.MaxValue while the header
        /// is not complete. A header without a number ends the reply where it stands.
        /// </summary>
        private int ReplyLength()
        {
            if ( _received.Count < HeaderLength )
            {
                return int.MaxValue;
            }

            int length;
            if ( !int.TryParse( Encoding.ASCII.GetString( _received.ToArray(), 4, 3 ), out length ) )
            {
                return _received.Count;
            }

            return length == 0 ? HeaderLength : HeaderLength + CrcLength + length;
        }

        private void ReadReply()
        {
            byte[] reply;
            lock ( _received )
            {
                reply = _received.GetRange( 0, Math.Min( _received.Count, ReplyLength() ) ).ToArray();
            }

            // Latin-1 keeps one character per byte, so the patterns see binary payloads unchanged.
            string text = Encoding.GetEncoding( 28591 ).GetString( reply );
            string[] patterns = _message.GetExpectedReplyPattern();

            for ( int i = 0; i < patterns.Length; i++ )
            {
                Match match = Regex.Match( text, "\\A(?:" + patterns[i] + ")\\z", RegexOptions.Singleline );
                if ( !match.Success )
                {
                    continue;
                }

                ReplyData = new byte[Math.Max( 0, reply.Length - HeaderLength - CrcLength )];
                Buffer.BlockCopy( reply, reply.Length - ReplyData.Length, ReplyData, 0, ReplyData.Length );
                Reply = ReplyData.Length > 0 ? Encoding.UTF8.GetString( ReplyData ) : null;

                if ( match.Groups[1].Success
                    && Convert.ToInt32( match.Groups[1].Value, 16 ) != new CRC16Ccitt( CRC16Ccitt.InitialCrcValue.Zeros ).ComputeChecksum( ReplyData ) )
                {
                    Exception = new CommunicationException( String.Format( "The CRC of the reply '{0}' does not match its data.", text ) );
                }
                else if ( i > 0 )
                {
                    // Any pattern after the first is an error form of the reply.
                    Exception = new CommunicationException( String.Format( "The device answered '{0}'.", Reply ) );
                }

                Success = Exception == null;
                return;
            }

            ReplyData = new byte[0];
            Exception = new CommunicationException( String.Format( "Unexpected reply '{0}'.", text ) );
        }
    }
}
