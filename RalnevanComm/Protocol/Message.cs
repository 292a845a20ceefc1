using System;
using System.Text;
using System.Collections.Generic;
using Ralnevan.Comm.Utilities;

namespace Ralnevan.Comm.Protocol
{
    /// <summary>
    /// A message represents a command sent to the printer.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// 997 is also the chunk size ExecuteScript uses to tell that more output follows.
        /// </summary>
        public const int MaxFileWriteLength = 997;
        /// <summary>
        /// Read lengths are also limited to three digits by the D3 format in FileRead.
        /// </summary>
        public const int MaxFileReadLength = 996;

        #region Static Members

        /// <summary>
        /// Lookup is by position. The index of each code must equal the numeric value of its
        /// Command member, so the order cannot change.
        /// </summary>
        private static List<string> _commandList = new List<string>( new string[] {
            "MV", "MR", "FO", "FW", "FR", "FC", "FD", "DM", "DI", 
            "LE", "LX", "UR", "US", "NN" } );

        /// <summary>
        /// Indexed by (int)FileMode, so this order must follow that enum.
        /// </summary>
        private static List<string> _fileModeArray = new List<string>( new string[] {
            "r_", "w_", "a_", "r+", "w+", "a+"} );

        /// <summary>
        /// Create a new Message for opening a file.
        /// </summary>
        /// <param name="path">The path within the file system to open.</param>
        /// <param name="mode">The mode to open the file for.</param>
        /// <returns>The created message.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message FileOpen( string path, FileMode mode )
        {
            int modeIndex = (int)mode;
            if ( _fileModeArray[modeIndex] == null )
            {
                throw new ArgumentException( "Invalid FileMode value." );
            }

            string modeString = _fileModeArray[modeIndex];

            // Mode prefix then path. For example, "w+" with "/card/a.txt" gives "w+/card/a.txt".
            string rawMessage = String.Format( "{0}{1}", modeString, path );

            return new Message( Command.FileOpen, Encoding.UTF8.GetBytes( rawMessage ) );
        }

        /// <summary>
        /// Create a Message to write a file to the printer.
        /// </summary>
        /// <param name="fileHandle">The handle of the file (previously returned from FileOpen).</param>
        /// <param name="data">The data to write.</param>
        /// <returns>Returns created message.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message FileWrite( int fileHandle, byte[] data )
        {
            if ( data.Length > MaxFileWriteLength )
            {
                throw new ArgumentException( "Data exceeds max length.", "data" );
            }
            // Handles run from -1 to 99, so the handle text is one or two characters long.
            if ( fileHandle > 99 || fileHandle < -1 )
            {
                throw new ArgumentException( "File handle must be within the range -1 to 99.", "fileHandle" );
            }

            // The handle is unpadded decimal text placed straight before the data. For example,
            // handle 3 with data "AB" gives "3AB".
            byte[] handleBytes = Encoding.UTF8.GetBytes( fileHandle.ToString() );
            List<byte> dataWithHandle = new List<byte>( data.Length + handleBytes.Length );
            dataWithHandle.AddRange( handleBytes );
            dataWithHandle.AddRange( data );

            return new Message( Command.FileWrite, dataWithHandle.ToArray() );
        }

        /// <summary>
        /// Create a message to read from a file.
        /// </summary>
        /// <param name="fileHandle">The file handle (previously returned from FileOpen).</param>
        /// <param name="length">The length to read.</param>
        /// <returns>Returns created message.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message FileRead( int fileHandle, int length )
        {
            if ( length > MaxFileReadLength )
            {
                throw new ArgumentException( "Data exceeds max length.", "length" );
            }
            if ( fileHandle > 99 || fileHandle < -1 )
            {
                throw new ArgumentException( "File handle must be within the range -1 to 99.", "fileHandle" );
            }

            // Handle, then a zero-padded three-digit length. For example, handle 5 and length 64
            // give "5064".
            return new Message( Command.FileRead, Encoding.UTF8.GetBytes( String.Format( "{0}{1:D3}", fileHandle, length ) ) );
        }

        /// <summary>
        /// Create a message to close a file.
        /// </summary>
        /// <param name="fileHandle">The handle to the file.</param>
        /// <returns>Returns created message.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message FileClose( int fileHandle )
        {
            if ( fileHandle > 99 || fileHandle < -1 )
            {
                throw new ArgumentException( "File handle must be within the range -1 to 99.", "fileHandle" );
            }

            return new Message( Command.FileClose, Encoding.UTF8.GetBytes( fileHandle.ToString() ) );
        }

        /// <summary>
        /// Create a message to delete a file. Consider using the higher-level FileUtils.Delete() method.
        /// </summary>
        /// <param name="path">The path to the file.</param>
        /// <returns>Returns created message.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message FileDelete( string path )
        {
            if ( string.IsNullOrEmpty( path ) )
            {
                throw new ArgumentException( "Invalid file path, make sure that it is not empty.", "path" );
            }

            return new Message( Command.FileDelete, Encoding.UTF8.GetBytes( path ) );
        }

        /// <summary>
        /// Create a device information message. Consider using the higher-level FileUtils.GetDeviceInformation() method.
        /// </summary>
        /// <param name="path">The path to the device to get information for.</param>
        /// <returns>Returns created message.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message DeviceInfo( string path )
        {
            if ( string.IsNullOrEmpty( path ) )
            {
                throw new ArgumentException( "Invalid file path, make sure that it is not empty.", "path" );
            }

            return new Message( Command.DeviceInfo, Encoding.UTF8.GetBytes( path ) );
        }

        /// <summary>
        /// Create a directory creation message. Consider using the higher-level FileUtils.Mkdir() method.
        /// </summary>
        /// <param name="path">The path to make.</param>
        /// <returns>Returns created message.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message CreateDirectory( string path )
        {
            if ( string.IsNullOrEmpty( path ) )
            {
                throw new ArgumentException( "Invalid file path, make sure that it is not empty.", "path" );
            }

            return new Message( Command.DirMake, Encoding.UTF8.GetBytes( path ) );
        }

        /// <summary>
        /// Create a Lua script execution message.
        /// </summary>
        /// <param name="script">The Lua script to execute.</param>
        /// <returns>Returns created message.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message LuaExecute( string script )
        {
            if ( script == null )
            {
                throw new ArgumentException( "Script is null.", "script" );
            }
            return new Message( Command.LuaExecute, Encoding.UTF8.GetBytes( script ) );
        }

        /// <summary>
        /// Create a change user message. Consider using the higher-level CommunicationManager.SetCurrentUser() method.
        /// </summary>
        /// <param name="user">The user to switch to.</param>
        /// <returns>Returns the message to allow switching of user.</returns>
        /// <exception cref="ArgumentException"/>
        public static Message ChangeUser( string user )
        {
            if ( user == null )
            {
                throw new ArgumentException( "User must be set to a value and may not be null.", "user" );
            }
            return new Message( Command.User, Encoding.UTF8.GetBytes( user ) );
        }

        internal static Message ReplyChallenge( string hash )
        {
            return new Message( Command.ReplyChallenge, Encoding.UTF8.GetBytes( hash ) );
        }

        /// <summary>
        /// Create a version request message.
        /// </summary>
        /// <returns></returns>
        public static Message RequestVersion()
        {
            return new Message( Command.RequestVersion );
        }

        #region Protocol Parsing Helpers

        /// <summary>
        /// Gets the Command value that corresponds to the specified command string.
        /// </summary>
        /// <param name="commandString">The string value of the command.</param>
        /// <returns>The Command value that matches the string.</returns>
        internal static Command GetCommand( string commandString )
        {
            if ( _commandList.Contains( commandString ) )
            {
                // Position in the list becomes the Command value.
                return (Command)_commandList.IndexOf( commandString );
            }

            return Command.None;
        }

        /// <summary>
        /// Gets the string value that corresponds to the Command value passed.
        /// </summary>
        /// <param name="command">The Command value to get the string representation for.</param>
        /// <returns>The string value of the command passed.</returns>
        internal static string GetCommandString( Command command )
        {
            int index = (int)command;
            if ( index >= 0 && _commandList.Count >= index )
            {
                return _commandList[index];
            }

            return null;
        }
        #endregion

        #endregion

        /// <summary>
        /// Initializes an instance of the message class.
        /// </summary>
        /// <param name="command">The command type.</param>
        /// <param name="commandData">The data attached to the command.</param>
        internal Message( Command command, byte[] commandData )
            : this( command )
        {
            CommandData = commandData;
        }

        /// <summary>
        /// Initializes an instance of the message class.
        /// </summary>
        /// <param name="command">The command type.</param>
        internal Message( Command command )
        {
            Command = command;
        }

        /// <summary>
        /// Initializes an instance of the message class.
        /// </summary>
        /// <param name="command">The command type.</param>
        /// <param name="commandData">The data attached to the command.</param>
        internal Message( Command command, string commandData )
            : this( command, Encoding.UTF8.GetBytes( commandData ) )
        { }

        /// <summary>
        /// Gets the command type of this message.
        /// </summary>
        public Command Command { get; private set; }

        /// <summary>
        /// Gets the data attached to the command.
        /// </summary>
        public byte[] CommandData { get; private set; }

        /// <summary>
        /// Builds the message string that represents this command and data.
        /// </summary>
        /// <returns>The command string.</returns>
        private byte[] BuildMessage()
        {
            string commandStr = GetCommandString( Command );

            // The fixed header layout relies on every code being exactly two characters.
            if ( commandStr.Length != 2 )
            {
                throw new ApplicationException( "Protocol error: command ID string error. Must be 2 char string." );
            }

            List<byte> msg = new List<byte>();
            int CommandDataSize = 0;

            if ( Command != Command.None && Command != Command.RequestVersion )
            {
                CommandDataSize = CommandData.Length;
            }

            // The header is "#!", the code, and the data length as at least three digits. For
            // example, 17 bytes of Lua data gives "#!LE017". Data must stay at or below 999 bytes
            // to keep the width at three.
            msg.AddRange( Encoding.UTF8.GetBytes( String.Format( "#!{0}{1:d3}", commandStr, CommandDataSize ) ) );

            // A message with no data is just the seven-byte header, with no CRC.
            if ( CommandData != null && CommandData.Length > 0 )
            {
                // CRC-16 CCITT starting from zero, computed over the data only. It is written as
                // four uppercase hex digits between the header and the data.
                int CRC = new CRC16Ccitt( CRC16Ccitt.InitialCrcValue.Zeros ).ComputeChecksum( CommandData );

                msg.AddRange( Encoding.UTF8.GetBytes( String.Format( "{0:X4}", CRC ) ) );
                msg.AddRange( CommandData );
            }

            return msg.ToArray();
        }

        /// <summary>
        /// Gets the raw data in this message object.
        /// </summary>
        /// <returns>The raw data of this message.</returns>
        public byte[] GetData()
        {
            return BuildMessage();
        }

        /// <summary>
        /// Gets the reply pattern that should be received in response to the message represented by this object.
        /// </summary>
        /// <remarks>
        /// If an empty array is returned, there is no reply expected.
        /// </remarks>
        /// <returns>The reply pattern that should be received in response to the message represented by this object.</returns>
        internal string[] GetExpectedReplyPattern()
        {
            List<string> reply = new List<string>();
            switch (Command)
            {
                case Command.RequestVersion:
                    // In each pattern, group 1 is the reply CRC and group 2 the payload. A second
                    // pattern, where given, matches the "-1" or "-01" error reply.
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})([0-9\\.]{3,})" );
                    break;
                case Command.FileOpen:
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(\\d{2})" );
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(-1)(\\w*)" );
                    break;
                case Command.FileClose:
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(00)" );
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(-1)(\\w*)" );
                    break;
                case Command.FileWrite:
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(\\d{3})" );
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(-01)(\\w*)" );
                    break;
                case Command.FileRead:
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(\\d{3})(.*)" );
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(-01)(\\w*)" );
                    break;
                case Command.FileDelete:
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(00)" );
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(-1)(\\w*)" );
                    break;
                case Command.DeviceInfo:
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(\\d+ \\d+)" );
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(-1)(\\w*)" );
                    break;
                case Command.DirMake:
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(00)" );
                    reply.Add( "#![A-Z]{2}\\d{3}([0-9A-F]{4})(-1)(\\w*)" );
                    break;
                case Command.LuaExecute:
                    // A Lua reply is either "#!LE000" with no output, or a length, CRC and output.
                    reply.Add( "#!LE(?:(?:\\d{3}([0-9A-F]{4})(.+))|000)" );
                    break;
                case Command.LuaExecuteExt:
                    // The extended form gives its length in hex digits.
                    reply.Add( "#!LX(?:(?:[0-9A-F]{3}([0-9A-F]{4})(.+))|000)" );
                    break;
                case Command.User:
                    reply.Add( "#!UR(?:(?:\\d{3}([0-9A-F]{4})(.+))|(?:000))" );
                    break;
                case Command.ReplyChallenge:
                    // "#!US000" is an accepted challenge with no payload.
                    reply.Add( "#!US000" );
                    reply.Add( "#!US\\d{3}([0-9A-F]{4})(\\w*)" );
                    break;
            }
            // Commands with no case return an empty array, meaning no reply is expected.
            return reply.ToArray();
        }

        /// <summary>
        /// Converts the current message instance to a string representation.
        /// </summary>
        /// <returns>
        /// The string representation of the message instance.
        /// </returns>
        public override string ToString()
        {
          // Data is decoded as UTF-8, so binary file data may not show as sent.
          return Encoding.UTF8.GetString( BuildMessage() );
        }
    }
}
