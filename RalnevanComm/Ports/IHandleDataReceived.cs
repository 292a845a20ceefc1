/*
 * Contract for an object that takes data a port receives, through one callback.
 */
#region Using directives

using System.Net.Sockets;
using Ralnevan.Comm.Ports.Network;

#endregion Using directives

namespace Ralnevan.Comm.Ports
{
    public interface IHandleDataReceived
    {
        void DataReceivedCallback(object sender, DataReceivedEventArgs args);
    }
}
