/*
 * Finds devices on the local network by sending a three-byte UDP probe to GROUP_PORT, as an IPv6
 * multicast to ff02::1 and as an IPv4 broadcast, and parsing the replies. DoScan starts a listener
 * thread per family and waits for it to listen before sending that family's probe, then gathers
 * replies for up to the timeout while ReceiveCallback runs on I/O threads. Replies with a known,
 * non-ignored device ID prefix are merged by MAC into foundPrinters under a static lock. Scan runs
 * this on the caller's thread; BeginScan runs it in the background and reports through a callback
 * and ScanCompleted.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Threading;

#endregion Using directives

namespace Ralnevan.Comm.Ports.Network
{
    public class ClientScanner
    {
        /// <summary>
        /// Snapshot of an interface's non-loopback unicast addresses, split by family and taken
        /// when constructed; later address changes are not reflected in the lists.
        /// </summary>
        public class NetIfc
        {
            public NetworkInterface NIC;

            /// <summary>
            /// Read from the live interface on each access, through its IPv4 properties.
            /// </summary>
            public int InterfaceIndex { get { return NIC.GetIPProperties().GetIPv4Properties().Index; } }
            public List<IPAddress> IPv4Addresses { get; private set; }
            public List<IPAddress> IPv6Addresses { get; private set; }
            public NetIfc(NetworkInterface nic)
            {
                NIC = nic;
                IPv4Addresses = new List<IPAddress>();
                IPv6Addresses = new List<IPAddress>();
                foreach (IPAddressInformation ai in nic.GetIPProperties().UnicastAddresses)
                {
                    if (!IPAddress.IsLoopback(ai.Address))
                    {
                        if (ai.Address.AddressFamily == AddressFamily.InterNetwork)
                            IPv4Addresses.Add(ai.Address);
                        else if (ai.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            IPv6Addresses.Add(ai.Address);
                    }
                }
            }

            /// <summary>
            /// Returns the adapter description rather than its name.
            /// </summary>
            public override string ToString()
            {
                return NIC.Description;
            }
        }

        /// <summary>
        /// Carries what a listener thread needs. Each listener thread gets an instance of its own,
        /// and only the IPv6 one has IPv6 set.
        /// </summary>
        public class ListenerData
        {
            public IPAddress IPv4Address;
            public IPAddress IPv6Address;
            public int Interface6Index;
            public bool IPv6;
            public ClientFoundCallback Callback;
            /// <summary>
            /// Set once the listener receives, or has failed, so that the probe is sent only then.
            /// </summary>
            public ManualResetEvent Listening = new ManualResetEvent(false);
        }

        /// <summary>
        /// Per-listener receive state handed through BeginReceiveFrom. Each receive asks for
        /// messageSize bytes, 59 for IPv4 or 79 for IPv6, so only that much of the 512-byte buffer
        /// is used. isClosed is set by the listener thread before it closes the socket and stops
        /// ReceiveCallback from posting another receive.
        /// </summary>
        public class StateObject
        {
            // Client socket.
            public Socket workSocket = null;
            // Size of receive buffer.
            private const int BufferSize = 512;
            // Receive buffer.
            public byte[] buffer = new byte[BufferSize];
            /// <summary>
            /// Filled with the sender by EndReceiveFrom and reset before each new receive.
            /// </summary>
            public EndPoint remoteEP;
            public int messageSize = MSG_SIZE_IPV4;
            public ClientFoundCallback callbackMethod;
            public bool isClosed = false;
            public bool isIPv6 = false;
        }
        public delegate void ClientFoundCallback(ClientInfo ci);
        public delegate void ScanComplete();
        /// <summary>
        /// Invoked on the thread running DoScan: the caller's thread for Scan, the background scan
        /// thread for BeginScan.
        /// </summary>
        private ScanComplete _scanningComplete;
        public event ScanComplete ScanCompleted
        {
            add { _scanningComplete += value; }
            remove { _scanningComplete -= value; }
        }

        /// <summary>
        /// Replaced with a new collection at the start of each scan, so Scan returns only the
        /// devices of that scan.
        /// </summary>
        ClientInfoCollection foundPrinters = new ClientInfoCollection();
        /// <summary>
        /// Reset at the start of each scan and set only when a zero-byte datagram arrives;
        /// otherwise DoScan waits out the full timeout.
        /// </summary>
        ManualResetEvent receiveDone = new ManualResetEvent(false);
        /// <summary>
        /// Device ID prefixes to drop. Each BeginScan replaces it; Scan leaves it alone, so a Scan
        /// uses the list from the last BeginScan.
        /// </summary>
        private List<string> _ignorePrinters = new List<string>();

        /// <summary>
        /// Receive sizes per family; a reply shorter than these is not parsed.
        /// </summary>
        const int MSG_SIZE_IPV4 = 59;
        const int MSG_SIZE_IPV6 = 79;
        /// <summary>
        /// Used both as the probe's destination and as the local port of the listeners and senders,
        /// which is why all of them set ReuseAddress.
        /// </summary>
        private const int GROUP_PORT = 19541;
        /// <summary>
        /// The IPv6 link-local all-nodes multicast group, which the IPv6 listener joins and the
        /// IPv6 probe is sent to.
        /// </summary>
        private const string GROUP_IP = "ff02::1";

        public ClientScanner() { }
        /// <summary>
        /// Returns a NetIfc for each interface that is up and not of loopback type; an interface
        /// without addresses is still included.
        /// </summary>
        public static List<NetIfc> GetNetworkInterfaces()
        {
            List<NetIfc> nics = new List<NetIfc>();
            NetworkInterface[] nif = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in nif)
            {
                if (nic.OperationalStatus == OperationalStatus.Up &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    nics.Add(new NetIfc(nic));
                }
            }
            return nics;
        }
        /// <summary>
        /// Opens a UDP socket bound to GROUP_PORT on the wildcard address and starts the
        /// asynchronous receive loop, which runs on I/O completion threads. The thread then waits
        /// until DoScan aborts it at the end of the scan, and the abort closes the socket.
        /// </summary>
        private void ListenerThread(object oListenerData)
        {
            Socket listener = null;

            ListenerData data = (ListenerData)oListenerData;

            StateObject state = new StateObject();

            try
            {
                // The IPv6 socket joins ff02::1 on the interface index taken from the scanned NIC,
                // so it receives datagrams sent to that group on that interface.
                if (data.IPv6)
                {
                    IPv6MulticastOption memberShip = new IPv6MulticastOption(IPAddress.Parse(GROUP_IP), data.Interface6Index);

                    listener = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);

                    listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                    listener.Bind(new IPEndPoint(IPAddress.IPv6Any, ClientScanner.GROUP_PORT));

                    listener.EnableBroadcast = true;

                    listener.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, memberShip);

                    state.remoteEP = new IPEndPoint(IPAddress.IPv6Any, ClientScanner.GROUP_PORT);
                    state.messageSize = MSG_SIZE_IPV6;
                    state.isIPv6 = true;
                }
                else
                {
                    listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                    listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                    listener.Bind(new IPEndPoint(IPAddress.Any, GROUP_PORT));

                    state.remoteEP = new IPEndPoint(IPAddress.Any, GROUP_PORT);
                    state.messageSize = MSG_SIZE_IPV4;
                    state.isIPv6 = false;
                }

                state.workSocket = listener;
                state.callbackMethod = data.Callback;

                // This receive is posted at the end of the try block. Any exception other than a
                // thread abort is logged and closes the socket, which leaves no listener running
                // for that address family.
                listener.BeginReceiveFrom(state.buffer, 0, state.messageSize, SocketFlags.None, ref state.remoteEP, new AsyncCallback(ReceiveCallback), state);
                // Signalled only after the receive is posted, so DoScan sends its probe once a
                // reply can be caught.
                data.Listening.Set();
                // The receive loop needs no thread; this one only stays alive until Abort, whose
                // handler closes the socket.
                Thread.Sleep(Timeout.Infinite);
            }

            catch (ThreadAbortException)
            {
                // The abort can come before the socket is made, when a scan ends early.
                state.isClosed = true;
                // isClosed is set before Close so that the callback run for the closed socket's
                // pending receive does not post a new one.
                if (listener != null)
                    listener.Close();

            }
            catch (Exception ex)
            {
                Ralnevan.Log.Logger.WriteLine("Ralnevan.Comm.Ports.Network.ClientScanner - Could not listen for replies. " + ex.Message);
                if (listener != null)
                    listener.Close();
                // Signalling after a failure keeps DoScan from waiting the full timeout before
                // sending its probe.
                data.Listening.Set();
            }
        }

        /// <summary>
        /// Runs one scan. It starts the listener for each family and waits until it listens before
        /// sending that family's probe, so replies are not missed. It then waits up to Timeout,
        /// aborts both listeners and raises ScanCompleted. Errors while setting up abort both listeners and are rethrown as
        /// ApplicationException, and in that case ScanCompleted is not raised.
        /// </summary>
        private void DoScan(object scaninfo)
        {
            // Scanned addresses per family; only the first of each list is used to bind a sender.
            List<IPAddress> ipv4Addresses = new List<IPAddress>();
            List<IPAddress> ipv6Addresses = new List<IPAddress>();
            Thread threadListen4 = new Thread(ListenerThread);
            Thread threadListen6 = new Thread(ListenerThread);
            // The listeners wait until they are aborted, so they must not keep the process alive.
            threadListen4.IsBackground = true;
            threadListen6.IsBackground = true;
            ScanInfo info;
            try
            {
                info = (ScanInfo)scaninfo;

                // Both are reset before any listener starts, so replies of this scan land in the
                // new collection.
                foundPrinters = new ClientInfoCollection();
                receiveDone.Reset();

                ListenerData listenData = new ListenerData();
                listenData.Callback = info.Callback;

                // if only one IP, this is used for adapter matching
                if (info.NIC == null)
                {
                    // Scan passes a single address and no NIC, so only IPv4 is probed.
                    listenData.IPv4Address = info.IP;
                    ipv4Addresses.Add(info.IP);
                }
                else // all addresses attached to the nic
                {
                    foreach (IPAddressInformation unicast in info.NIC.GetIPProperties().UnicastAddresses)
                    {
                        if (!IPAddress.IsLoopback(unicast.Address))
                        {
                            if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                                ipv4Addresses.Add(unicast.Address);
                            else if (unicast.Address.AddressFamily == AddressFamily.InterNetworkV6)
                                ipv6Addresses.Add(unicast.Address);
                        }
                    }
                    if (ipv4Addresses.Count > 0)
                        listenData.IPv4Address = ipv4Addresses[0];
                    if (ipv6Addresses.Count > 0)
                    {
                        listenData.IPv6 = true;
                        // The multicast membership needs the interface index from the NIC's IPv6
                        // properties.
                        listenData.Interface6Index = info.NIC.GetIPProperties().GetIPv6Properties().Index;
                        listenData.IPv6Address = ipv6Addresses[0];
                    }
                }
                {
                    // ipv6 first
                    if (listenData.IPv6 && listenData.IPv6Address != null)
                    {
                        threadListen6.Start(listenData);
                        // Waits until the listener has posted its receive or failed, but no longer
                        // than Timeout; the probe is sent either way. With a timeout of 2000 ms
                        // the two set-up waits and the final wait can together reach about 6000
                        // ms.
                        listenData.Listening.WaitOne(info.Timeout, false);
                        Socket ipv6Sender = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
                        ipv6Sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        try
                        {
                            // The same three bytes are sent for both families.
                            byte[] send_buffer = System.Text.Encoding.ASCII.GetBytes("\x01lA");

                            ipv6Sender.EnableBroadcast = true;

                            // Bound to the NIC's first IPv6 address on GROUP_PORT, so the probe
                            // leaves from that address and port.
                            ipv6Sender.Bind(new IPEndPoint(ipv6Addresses[0], ClientScanner.GROUP_PORT));
                            Ralnevan.Log.Logger.WriteLineVerbose(String.Format("Ralnevan.Comm.Ports.Network.ClientScanner - Sending IPv6 multicast using local host '{0}'", ipv6Addresses[0].ToString()));
                            ipv6Sender.SendTo(send_buffer, new IPEndPoint(IPAddress.Parse(GROUP_IP), ClientScanner.GROUP_PORT));
                        }
                        catch (SocketException socketEx)
                        {
                            // The listener is aborted, and the ApplicationException thrown here is
                            // wrapped again by the outer catch.
                            threadListen6.Abort();
                            throw new ApplicationException(socketEx.Message + "\r\nErrorCode" + socketEx.ErrorCode);
                        }
                        finally
                        {
                            ipv6Sender.Close();
                        }
                    }

                    // now ipv4 scan
                    if (listenData.IPv4Address != null)
                    {
                        // The IPv4 thread gets a ListenerData of its own, with IPv6 unset, since
                        // the IPv6 thread may not have read the flag of the first one yet.
                        listenData = new ListenerData() { IPv4Address = listenData.IPv4Address, Callback = listenData.Callback };
                        threadListen4.Start(listenData);
                        listenData.Listening.WaitOne(info.Timeout, false);
                        Socket ipv4Sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        ipv4Sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        try
                        {
                            ipv4Sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                            // Bound to the address the listener data carries, which is the NIC's
                            // first IPv4 address or the address passed to Scan; the log line below
                            // prints the same address.
                            ipv4Sender.Bind(new IPEndPoint(listenData.IPv4Address, GROUP_PORT));
                            Ralnevan.Log.Logger.WriteLineVerbose(String.Format("Ralnevan.Comm.Ports.Network.ClientScanner - Sending broadcast using local host '{0}'", ipv4Addresses[0].ToString()));
                            ipv4Sender.SendTo(new byte[] { 0x01, (byte)'l', (byte)'A' }, new IPEndPoint(IPAddress.Broadcast, ClientScanner.GROUP_PORT));
                        }
                        catch (SocketException socketEx)
                        {
                            threadListen4.Abort();
                            throw new ApplicationException(socketEx.Message + "\r\nErrorCode" + socketEx.ErrorCode);
                        }
                        finally
                        {
                            ipv4Sender.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                threadListen4.Abort();
                threadListen6.Abort();
                throw new ApplicationException(ex.Message + "\r\n" + ex.StackTrace);
            }

            // Replies are gathered for up to Timeout; receiveDone ends this early only on a
            // zero-byte datagram. Aborting the listeners closes their sockets, which ends the
            // receive loops.
            receiveDone.WaitOne(info.Timeout, false);
            threadListen4.Abort();
            threadListen6.Abort();
            if (_scanningComplete != null)
                _scanningComplete();
        }

        /// <summary>
        /// Runs the scan synchronously on the caller's thread with no per-device callback and
        /// returns this scan's collection. Set-up errors reach the caller as ApplicationException.
        /// </summary>
        public ClientInfoCollection Scan(IPAddress localhost, int timeout)
        {
            ScanInfo data = new ScanInfo();
            data.IP = localhost;
            data.Timeout = timeout;
            data.Callback = null;

            DoScan(data);

            return foundPrinters;
        }

        public void BeginScan(NetworkInterface nic, int timeout, ClientFoundCallback callback)
        {
            BeginScan(nic, timeout, callback, null);
        }

        /// <summary>
        /// ignorePrinters may be null; its entries are prefixes matched with StartsWith against
        /// each reply's device ID. The call returns at once; new devices arrive through callback on
        /// I/O threads and the end through ScanCompleted.
        /// </summary>
        public void BeginScan(NetworkInterface nic, int timeout, ClientFoundCallback callback, string[] ignorePrinters)
        {
            _ignorePrinters = new List<string>();
            if (ignorePrinters != null) _ignorePrinters.AddRange(ignorePrinters);
            ScanInfo data = new ScanInfo();
            data.NIC = nic;
            data.Timeout = timeout;
            data.Callback = callback;

            // A failed scan is logged here, since an exception on this thread would end the
            // process.
            ParameterizedThreadStart pts = o =>
            {
                try
                {
                    DoScan(o);
                }
                catch (ApplicationException ex)
                {
                    Ralnevan.Log.Logger.WriteLine("Ralnevan.Comm.Ports.Network.ClientScanner - The scan failed. " + ex.Message);
                }
            };
            Thread scanThread = new Thread(pts);
            scanThread.IsBackground = true;
            scanThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            scanThread.Start(data);
        }
        /// <summary>
        /// Passed as an object to DoScan; NIC is null for Scan, and IP is not read when NIC is set.
        /// </summary>
        private struct ScanInfo
        {
            public NetworkInterface NIC;
            public IPAddress IP;
            public int Timeout;
            public ClientFoundCallback Callback;
        }

        /// <summary>
        /// Returns null for a short reply, an ignored ID or an ID without a known prefix. Offsets
        /// read: MAC at 1 (6 bytes); IPv4 address at 8, subnet mask at 13 and gateway at 18 (4
        /// bytes each); and a 32-byte ASCII device ID at 23, which ends at byte 55 of the 59.
        /// </summary>
        private ClientInfo ParseData4(byte[] data)
        {
            if (data.Length < MSG_SIZE_IPV4) return null;

            string deviceID = "";
            // The ID keeps any trailing NUL characters; they are trimmed only for the log line,
            // and prefix checks only look at its start.
            deviceID = Encoding.ASCII.GetString(data, 23, 32);

            Ralnevan.Log.Logger.WriteLineVerbose("Ralnevan.Comm.Ports.Network.ClientScanner - Found device with ID: '" + deviceID.TrimEnd(new char[] { '\0' }) + "'");

            ClientInfo.CommandChannelType commandChannel = ClientInfo.CommandChannelType.UNKNOWN;
            bool ignore = false;
            foreach (string p in _ignorePrinters)
            {
                if (deviceID.StartsWith(p))
                {
                    ignore = true;
                    break;
                }
            }

            if (!ignore)
            {
                // Known prefixes pick the command channel, the first group AEP and the second DC2;
                // any other ID stays UNKNOWN and is dropped.
                if (deviceID.StartsWith("TH2 Series") || deviceID.StartsWith("TELRIVIA TH2"))
                {
                    commandChannel = ClientInfo.CommandChannelType.AEP;
                }
                else if (deviceID.StartsWith("CL4NX") || deviceID.StartsWith("CL6NX") || deviceID.StartsWith("PW208") ||
                    deviceID.StartsWith("FX3-LX") || deviceID.StartsWith("CT4-LX") || deviceID.StartsWith("HC") || deviceID.StartsWith("LR4NX"))
                {
                    commandChannel = ClientInfo.CommandChannelType.DC2;
                }
            }
            if (commandChannel != ClientInfo.CommandChannelType.UNKNOWN)
            {
                Ralnevan.Log.Logger.WriteLineVerbose(String.Format("Ralnevan.Comm.Ports.Network.ClientScanner - Found {0}", deviceID));

                // Dumps the whole reply as hex into the verbose log.
                StringBuilder szHex = new StringBuilder();

                foreach (byte b in data)
                    szHex.AppendFormat("{0:X2} ", b);

                Ralnevan.Log.Logger.WriteLineVerbose(szHex.ToString());

                byte[] mac_address = new byte[6];
                Buffer.BlockCopy(data, 1, mac_address, 0, 6);

                byte[] ip_address = new byte[4];
                Buffer.BlockCopy(data, 8, ip_address, 0, 4);

                byte[] subnet_mask = new byte[4];
                Buffer.BlockCopy(data, 13, subnet_mask, 0, 4);

                byte[] gateway = new byte[4];
                Buffer.BlockCopy(data, 18, gateway, 0, 4);

                ClientInfo info = new ClientInfo(
                    deviceID,
                    mac_address,
                    ip_address,
                    subnet_mask,
                    gateway)
                {
                    TransferType = commandChannel
                };

                return info;
            }

            return null;
        }

        /// <summary>
        /// Same checks as ParseData4 with the IPv6 layout: MAC at offset 1 (6 bytes), a 16-byte
        /// IPv6 address at 8 and the 32-byte device ID at 44, ending at byte 76 of the 79; no mask
        /// or gateway is read.
        /// </summary>
        private ClientInfo ParseData6(byte[] data)
        {
            if (data.Length < MSG_SIZE_IPV6) return null;

            string deviceID = Encoding.ASCII.GetString(data, 44, 32);

            Ralnevan.Log.Logger.WriteLineVerbose("Ralnevan.Comm.Ports.Network.ClientScanner - Found device with ID: '" + deviceID.TrimEnd(new char[] { '\0' }) + "'");

            ClientInfo.CommandChannelType commandChannel = ClientInfo.CommandChannelType.UNKNOWN;
            bool ignore = false;
            foreach (string p in _ignorePrinters)
            {
                if (deviceID.StartsWith(p))
                {
                    ignore = true;
                    break;
                }
            }

            if (!ignore)
            {
                if (deviceID.StartsWith("TH2 Series") || deviceID.StartsWith("TELRIVIA TH2"))
                {
                    commandChannel = ClientInfo.CommandChannelType.AEP;
                }
                else if (deviceID.StartsWith("CL4NX") || deviceID.StartsWith("CL6NX") || deviceID.StartsWith("PW208") ||
                    deviceID.StartsWith("FX3-LX") || deviceID.StartsWith("CT4-LX") || deviceID.StartsWith("HC") || deviceID.StartsWith("LR4NX"))
                {
                    commandChannel = ClientInfo.CommandChannelType.DC2;
                }
            }

            if (commandChannel != ClientInfo.CommandChannelType.UNKNOWN)
            {
                byte[] mac_address = new byte[6];
                Buffer.BlockCopy(data, 1, mac_address, 0, 6);
                byte[] ipV6_address = new byte[16];
                Buffer.BlockCopy(data, 8, ipV6_address, 0, 16);

                ClientInfo info = new ClientInfo(
                    deviceID,
                    mac_address,
                    ipV6_address)
                {
                    TransferType = commandChannel
                };

                return info;
            }

            return null;
        }

        /// <summary>
        /// Static, so it serializes foundPrinters updates across both listeners and across all
        /// ClientScanner instances.
        /// </summary>
        private static object _Lock = new object();
        /// <summary>
        /// Completion handler of the receive loop; it runs for each datagram and when the socket is
        /// closed, and re-posts the receive from finally unless isClosed is set.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            // Retrieve the state object and the client socket 
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;
            Socket listener = state.workSocket;
            if (state.isClosed)
                return;

            // Read data from the remote device.
            int read = 0;
            try
            {
                // On a closed socket this throws, and the empty catch below swallows it.
                read = listener.EndReceiveFrom(ar, ref state.remoteEP);

                if (read > 0)
                {
                    byte[] data = new byte[read];
                    Buffer.BlockCopy(state.buffer, 0, data, 0, read);
                    // Since the receive asked for messageSize bytes, read never exceeds it, so
                    // only replies of exactly that size are parsed.
                    if (data.Length >= state.messageSize)
                    {
                        ClientInfo ci = state.isIPv6 ? ParseData6(data) : ParseData4(data);

                        if (ci != null)
                        {
                            bool locked = false;
                            try
                            {
                                Monitor.Enter(_Lock, ref locked);

                                // Devices are keyed by MAC string: a repeat reply, such as one
                                // over the other address family, only updates the address, and the
                                // callback fires once per MAC.
                                ClientInfo existingCI = foundPrinters.FindMAC(ci.MACString);
                                if (existingCI != null)
                                {
                                    // Just in case we updated IP
                                    if (ci.IPv6Address != null)
                                        existingCI.IPv6Address = ci.IPv6Address;
                                    else
                                        existingCI.IPAddress = ci.IPAddress;
                                }
                                else
                                {
                                    foundPrinters.Add(ci);
                                    // The callback runs while the static lock is held, so other
                                    // replies wait until it returns.
                                    if (state.callbackMethod != null)
                                        state.callbackMethod(ci);
                                }
                            }
                            finally
                            {
                                if (locked) Monitor.Exit(_Lock);
                            }
                        }
                    }
                }
                else
                {
                    // The finally block below still runs after this return and posts another
                    // receive unless the socket is closed.
                    receiveDone.Set();
                    return;
                }
            }
            catch (Exception) { }

            finally
            {
                // continue the listener
                if (state.isIPv6)
                {
                    // The sender endpoint is reset before the next receive: IPv6 uses the group
                    // port, IPv4 port 0.
                    state.remoteEP = new IPEndPoint(IPAddress.IPv6Any, ClientScanner.GROUP_PORT);
                }
                else
                {
                    state.remoteEP = new IPEndPoint(IPAddress.Any, 0);
                }

                if (!state.isClosed)
                    listener.BeginReceiveFrom(state.buffer, 0, state.messageSize, SocketFlags.None, ref state.remoteEP, new AsyncCallback(ReceiveCallback), state);
            }
        }
    }
}
