#region Using directives

using System.Net.Sockets;
using Ralnevan.Comm.Ports.Network;

#endregion Using directives

namespace Ralnevan.Comm.Ports
{
    /// <summary>
    /// Implemented by a client that holds a port lock, so that it receives incoming data.
    /// </summary>
    public interface IHandleDataReceived
    {
        void DataReceivedCallback(object sender, DataReceivedEventArgs args);
    }
}

namespace Ralnevan.Comm
{
    /// <summary>
    /// Reports progress. Setting cancel to true asks the running operation to stop.
    /// </summary>
    public delegate void ProgressCallback(int value, ref bool cancel);
} // Ralnevan.Comm

namespace Ralnevan.Comm.Protocol
{
    /// <summary>
    /// The numeric values are part of the protocol, so existing members must keep their numbers.
    /// </summary>
    public enum Command
    {
        RequestVersion = 0, RepeatLastResponse = 1, FileOpen = 2, FileWrite = 3, FileRead = 4,
        FileClose = 5, FileDelete = 6, DirMake = 7, DeviceInfo = 8, LuaExecute = 9,
        LuaExecuteExt = 10, User = 11, ReplyChallenge = 12, None = 13
    };

    /// <summary>
    /// The values 0 to 5 follow the order of the C fopen modes r, w, a, r+, w+, a+.
    /// </summary>
    public enum FileMode
    {
        Read_FileMode = 0x0, Write_FileMode = 0x1, Append_FileMode = 0x2,
        ReadPlus_FileMode = 0x3, WritePlus_FileMode = 0x4, AppendPlus_FileMode = 0x5
    };
} // Ralnevan.Comm.Protocol
