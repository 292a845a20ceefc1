/*
 * Six file-open modes, read, write and append with their plus forms, numbered 0 to 5.
 */
namespace Ralnevan.Comm.Protocol
{
    public enum FileMode
    {
        Read_FileMode = 0x0, Write_FileMode = 0x1, Append_FileMode = 0x2,
        ReadPlus_FileMode = 0x3, WritePlus_FileMode = 0x4, AppendPlus_FileMode = 0x5
    };
} // Ralnevan.Comm.Protocol
