#region Using directives

using System;
using System.IO.Ports;

#endregion Using directives

namespace Ralnevan.Comm.Ports
{
    /// <summary>
    /// Port is a thread-safe access mechanism to data held in shareable IO channels, 
    /// such as the serial ports and TCP networked ports.
    /// </summary>
    public interface IPort
    {
        #region properties

        event EventHandler<PortOpenedEventArgs> PortOpened;

        bool IsOpen { get; }
        string Name { get; }
        int ResponseTimeout { get; set; }
        #endregion properties
        #region methods


        /// <summary>
        /// Lock returns a key that must be passed to Unlock. While the lock is held, received data
        /// is routed to that client.
        /// </summary>
        Guid Lock(IHandleDataReceived client);
        void Unlock(Guid key);
        void Close();
        void Open();
        void Write(byte[] data);
        #endregion methods
    } // IPort
} // Port
