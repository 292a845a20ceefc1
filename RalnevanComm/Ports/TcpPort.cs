/*
 * Implements a Port over a TCP socket to a literal IP address. The one-argument constructor uses
 * DefaultPort. Open connects, waits at most ResponseTimeout and raises OnPortOpened. Write sends
 * the whole array asynchronously, waits up to ResponseTimeout for the send, then starts one
 * receive. ReadCallback gathers the reply in an AsyncState and passes it to OnDataReceived.
 * SendCallback and ReadCallback run on threads other than the caller's and only log errors. Close
 * disconnects and drops the socket, so each Open builds a new one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Ralnevan.Log;

namespace Ralnevan.Comm.Ports
{
    public class TcpPort : Port
    {
        /// <summary>
        /// Carries the socket and buffers through one asynchronous send, or through one receive
        /// chain. A receive chain reuses the same object, so CompleteMessage grows across
        /// callbacks.
        /// </summary>
        public class AsyncState
        {
            // Buffer for receiving data:
            private byte[] _buffer;

            // Accumulates received data when more than one packet is
            // required to complete a message:
            private List<byte> _completeMessageBuffer;

            public Socket Socket { get; private set; }

            public byte[] Buffer
            {
                get { return _buffer; }
                private set { _buffer = value; }
            }

            public List<byte> CompleteMessage
            {
                get { return _completeMessageBuffer; }
                private set { _completeMessageBuffer = value; }
            }

            public AsyncState(Socket socket)
            {
                Socket = socket;
                // Each receive takes at most 512 bytes, so a longer reply needs several callbacks.
                Buffer = new byte[512];
                CompleteMessage = new List<byte>(Buffer.Length);
            }

            public AsyncState(Socket socket, byte[] data)
            {
                Socket = socket;
                Buffer = data;
                // For a send, Buffer is the caller's own array, not a copy, so the caller must not
                // change it until the send finishes.
                CompleteMessage = new List<byte>(data);
            }
        }

        /// <summary>
        /// A mutable static, so changing it affects only ports created later with the one-argument
        /// constructor.
        /// </summary>
        public static int DefaultPort = 9100;

        private Socket _socket = null;
        private IPAddress _ipAddress;
        private int _portNumber;

        public IPAddress IP
        {
            get { return _ipAddress; }
            protected set { _ipAddress = value; }
        }

        public int PortNumber
        {
            get { return _portNumber; }
            // A change takes effect at the next Open that creates a socket. A socket that is
            // already connected keeps its endpoint.
            set { _portNumber = value; }
        }

        public override bool IsOpen
        {
            get 
            { 
                if (_socket == null)
                    return false;

                // Connected reflects the last socket operation, so a peer that has gone away can
                // still read as open until a send or receive fails.
                return _socket.Connected;
            }
        }

        public TcpPort(string ipAddress, int port)
            : base(String.Format("{0}", ipAddress))
        {
            // Only a literal address parses, so a host name is rejected and no name lookup
            // happens.
            if (!IPAddress.TryParse(ipAddress, out _ipAddress))
            {
                throw new InvalidPortNameException(String.Format("Port name '{0}' is not valid for TcpPort.", ipAddress), null);
            }

            _portNumber = port;
        }

        public TcpPort(string ipAddress)
            : this(ipAddress, DefaultPort)
        {
        }

        /// <summary>
        /// Disconnect(false) means the socket cannot be reused, so the socket is closed and Open
        /// always creates a new one. A socket that never connected is closed the same way.
        /// </summary>
        public override void Close()
        {
            if (_socket != null)
            {
                if (_socket.Connected)
                    _socket.Disconnect(false);
                _socket.Close();
                _socket = null;
            }
        }

        public override void Open()
        {
            // When already connected, no new socket is created and no PortOpened event is raised.
            if (_socket != null && _socket.Connected)
                return;

            try
            {
                // A new socket in the address family of the IP, either IPv4 or IPv6.
                _socket = new Socket(_ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // ResponseTimeout is in milliseconds and bounds blocking sends and receives as
                // well as the connect wait below.
                _socket.ReceiveTimeout = ResponseTimeout;
                _socket.SendTimeout = ResponseTimeout;

                IAsyncResult result = _socket.BeginConnect(new IPEndPoint(_ipAddress, _portNumber), null, null);
                // For example, with a ResponseTimeout of 3000, WaitOne returns false after 3 s if
                // the host never answers, and TimeoutException follows.
                bool success = result.AsyncWaitHandle.WaitOne(ResponseTimeout, false);

                if (!result.IsCompleted || !success)
                    throw new System.TimeoutException("Could not connect, timeout occurred.");

                // EndConnect raises any connect error, such as a refused connection, as
                // SocketException.
                _socket.EndConnect(result);
                result.AsyncWaitHandle.Close();

                // Raised only after EndConnect succeeds, with the current IsOpen value.
                this.OnPortOpened(this.IsOpen);
            }
            catch (SocketException ex)
            {
                Ralnevan.Log.Logger.WriteLineInfo(String.Format("Failed to open port '{0}:{1}'. Message: {2}\r\nSocketErrorCode: {3}",
                    _ipAddress, _portNumber, ex.Message, ex.SocketErrorCode));
                Ralnevan.Log.Logger.WriteLineVerbose(ex.StackTrace);
                // Close disposes of the partly set-up socket so the next Open starts over. The
                // error reaches the caller as PortUnavailableException.
                Close();
                throw new PortUnavailableException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                Ralnevan.Log.Logger.WriteLineInfo(String.Format("Failed to open port '{0}:{1}'. {2}", _ipAddress, _portNumber, ex.Message));
                Ralnevan.Log.Logger.WriteLineVerbose(ex.StackTrace);
                Close();
                // A timeout or any other error is rethrown after the same cleanup.
                throw ex;
            }
        }

        public override void Write(byte[] data)
        {
            try
            {
                // A port that is not open leads to CommunicationException, which the catch below
                // logs and rethrows.
                if (IsOpen)
                {
                    // Create async state for sending data:
                    AsyncState sendState = new AsyncState(_socket, data);

                    // Send data.
                    IAsyncResult result = _socket.BeginSend(sendState.Buffer, 0, sendState.Buffer.Length, SocketFlags.None, new AsyncCallback(SendCallback), sendState);

                    // If the send does not finish within ResponseTimeout, TimeoutException is
                    // thrown. The socket stays open, and the send is still pending.
                    bool success = result.AsyncWaitHandle.WaitOne(ResponseTimeout, false);
                    if (!success)
                    {
                        throw new System.TimeoutException("Write failed, timeout occurred.");
                    }

                    // Create async state for receiving data:
                    AsyncState receiveState = new AsyncState(_socket);
                    // One receive is started per write, and Write returns without waiting for it,
                    // so the reply arrives through DataReceived on another thread.
                    _socket.BeginReceive(receiveState.Buffer, 0, receiveState.Buffer.Length, SocketFlags.None,
                        new AsyncCallback(ReadCallback), receiveState);
                }
                else
                {
                    throw new CommunicationException("Port is not open.");
                }
            }
            catch (Exception ex)
            {
                Ralnevan.Log.Logger.WriteLine(String.Format("Failed to write to port '{0}:{1}'. {2}", _ipAddress, _portNumber, ex.Message));
                Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
                throw ex;
            }
        }

        private void ReadCallback(IAsyncResult ar)
        {
            AsyncState state = (AsyncState)ar.AsyncState;

            // If socket is closed (singel pending message sent), abort:
            if (state.Socket == null || state.Socket.Connected == false)
                return;

            try
            {
                // Read data. Might be incomplete message...
                int bytesRead = state.Socket.EndReceive(ar);

                // Check if bytes were read:
                if (bytesRead > 0)
                {
                    // Copy data to message buffer:
                    byte[] msgData = new byte[bytesRead];
                    // Copies only the filled part of the 512-byte buffer. For example, a 300-byte
                    // read copies 300 bytes.
                    Buffer.BlockCopy(state.Buffer, 0, msgData, 0, bytesRead);
                    state.CompleteMessage.AddRange(msgData);

                    // Check if more data is coming.
                    if (state.Socket.Available > 0)
                    {
                        // The chain goes on only while Available shows bytes already waiting. Once
                        // Available is zero, the gathered bytes are delivered and no further
                        // receive is started for this write.
                        state.Socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
                            new AsyncCallback(ReadCallback), state);
                        return;
                    }
                }

                // Send data & add for processing:
                OnDataReceived(state.CompleteMessage.ToArray());
            }
            catch (Exception ex)
            {
                // Errors here are only logged, so the caller gets no reply rather than an
                // exception.
                Ralnevan.Log.Logger.WriteLineVerbose(ex.Message);
                Ralnevan.Log.Logger.WriteLineVerbose("Wild guess: IP conflict (MAC or IP)?");
            }
        }

        /// <summary>
        /// A failed send is logged here, since an exception on this thread would end the process;
        /// the reply then never comes and the caller's wait for it times out. A port closed by then
        /// was closed after Write had seen the send finish or time out.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            AsyncState state = (AsyncState)ar.AsyncState;
            try
            {
                state.Socket.EndSend(ar);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Ralnevan.Log.Logger.WriteLineInfo(String.Format("Failed to send to port '{0}:{1}'. {2}", _ipAddress, _portNumber, ex.Message));
                Ralnevan.Log.Logger.WriteLineVerbose(ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns whatever ClientScanner.Scan finds for the given local address. No TcpPort is
        /// created.
        /// </summary>
        public static Network.ClientInfoCollection GetPortNames(IPAddress localHost)
        {
            return new Network.ClientScanner().Scan(localHost, 2500);
        }
    }
}
