/*
 * Protocol message kinds numbered 0 to 13 in declared order, with None last.
 */
namespace Ralnevan.Comm.Protocol
{
    public enum Command
    {
        RequestVersion = 0, RepeatLastResponse = 1, FileOpen = 2, FileWrite = 3, FileRead = 4,
        FileClose = 5, FileDelete = 6, DirMake = 7, DeviceInfo = 8, LuaExecute = 9,
        LuaExecuteExt = 10, User = 11, ReplyChallenge = 12, None = 13
    };
} // Ralnevan.Comm.Protocol
