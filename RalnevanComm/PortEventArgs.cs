/*
 * Event argument types that carry the bytes received from a port and whether an attempt to open a
 * port succeeded.
 */
using System;

namespace Ralnevan.Comm
{
    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }

        public DataReceivedEventArgs(byte[] data)
        { Data = data; }
    }

    public class PortOpenedEventArgs : EventArgs
    {
        public bool Success { get; private set; }

        public PortOpenedEventArgs(bool success)
        { Success = success; }
    }
}
