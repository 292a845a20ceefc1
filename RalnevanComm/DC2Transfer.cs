using System;
using System.IO;
using System.Text;
using Ralnevan.Comm.Ports;
using Ralnevan.Comm.Utilities;
using Ralnevan.Log;

namespace Ralnevan.Comm
{
    /// <summary>
    /// The DC2Transfer class supports the loading of files to printers via the DC2 command.
    /// </summary>
    public class DC2Transfer
    {
        /// <summary>
        /// Control byte 0x12 that must come first, ahead of the text header.
        /// </summary>
        private const string DC2_COMMAND = "\x12";
        /// <summary>
        /// Header layout: "DA,&lt;name&gt;,&lt;length&gt;,". For example, a 2048-byte file sent as
        /// "logo.bmp" gives "DA,logo.bmp,2048,", and the raw file bytes follow with no other
        /// framing.
        /// </summary>
        private const string DA_COMMAND = "DA,{0},{1},";

        private static bool SendFileRename( string filename, Stream stream, IPort port, ProgressCallback progressCallback, string rename )
        {
            bool success = false;
            bool cancelled = false;
            // The length is read before anything is sent, so the header carries the whole size. A
            // stream without Length throws here, outside the try, so the exception reaches the
            // caller instead of the method returning false.
            string header = String.Format( DA_COMMAND, rename, stream.Length );

            try
            {
                port.Open();

                byte[] dc2 = Encoding.ASCII.GetBytes( DC2_COMMAND );
                byte[] head = Encoding.ASCII.GetBytes( header );
                // Control byte and header are joined so they go out in a single Write.
                byte[] send = new byte[dc2.Length + head.Length];

                Buffer.BlockCopy( dc2, 0, send, 0, dc2.Length );
                Buffer.BlockCopy( head, 0, send, dc2.Length, head.Length );

                Logger.WriteLineVerbose( String.Format( "Header ({0} bytes): \n{1}", send.Length, Encoding.ASCII.GetString( send ) ) );
                Logger.WriteLineVerbose( String.Format( "Sending file to {0} as {2} using DC2 command. ({1} bytes)", port.Name, stream.Length, rename ) );

                port.Write( send );

                if ( progressCallback != null )
                {
                    // let them know we connected and they can display something:
                    progressCallback( (int)stream.Length * -1, ref cancelled );
                }

                // Each pass reads and writes at most this many bytes.
                const int LIBUSBP_MAX_WRITE = 65536;
                int numRead = 0;
                int numSent = 0;
                // The loop stops only after a read returns 0. That last pass writes an empty array
                // and reports the same total a second time.
                do
                {
                    byte[] buffer = new byte[LIBUSBP_MAX_WRITE];
                    numRead = stream.Read( buffer, 0, buffer.Length );
                    byte[] sendBuffer = new byte[numRead];
                    Buffer.BlockCopy( buffer, 0, sendBuffer, 0, sendBuffer.Length );

                    port.Write( sendBuffer );
                    numSent += numRead;

                    if ( progressCallback != null )
                    {
                        progressCallback( numSent, ref cancelled );
                    }

                    if ( cancelled )
                    {
                        // The finally block still runs after this return, so Close is called twice
                        // on cancel.
                        port.Close();
                        return false;
                    }

                } while ( numRead > 0 );

                success = true;
            }
            catch ( Exception ex )
            {
                Logger.WriteLineInfo( String.Format( "DC2Transfer.SendFile failed. Error: {0}.", ex.Message ) );
                Logger.WriteLineInfo( String.Format( "File: {0}, Port: {1}", filename, port.Name ) );
                Logger.WriteLineVerbose( ex.StackTrace );
                success = false;
            }
            finally
            {
                port.Close();
            }

            return success;
        }

        /// <summary>
        /// Sends the contents of the file stream to the printer, using the DC2 filename protocol.
        /// </summary>
        /// <param name="filename">The filename to store the stream as at the printer.</param>
        /// <param name="stream">The file stream to read from.</param>
        /// <param name="port">The port object that connects to the device.</param>
        /// <param name="progressCallback">An optional callback to update caller on progress.</param>
        /// <returns>Returns true if file was sent successfully, false otherwise.</returns>
        public static bool SendFile( string filename, Stream stream, IPort port, ProgressCallback progressCallback, string rename = null )
        {
            // With no rename given, the file is stored under its own name.
            if ( rename == null ) rename = filename;

            return SendFileRename( filename, stream, port, progressCallback, rename );
        }

        /// <summary>
        /// Sends a file at the specified path to the printer.
        /// </summary>
        /// <param name="path">The path to the file on the local filesystem.</param>
        /// <param name="port">The port object that connects to the device.</param>
        /// <param name="progressCallback">An optional callback to update caller on progress.</param>
        /// <returns>True if file was sent successfully, false otherwise.</returns>
        public static bool SendFile( string path, IPort port, ProgressCallback progressCallback, string rename = null )
        {
            #region Build filename for Printer
            // determine the name of the file
            FileInfo info = new FileInfo( path );
            // Keeps only letters, digits, '.', '-', '_' and space. For example, "my(label)#1.lbl"
            // becomes "mylabel1.lbl".
            string filename = "";
            for ( int i = 0; i < info.Name.Length; i++ )
            {
                if ( Char.IsLetterOrDigit( info.Name, i ) || info.Name[i] == '.' || info.Name[i] == '-' || info.Name[i] == '_' || info.Name[i] == ' ' )
                    filename += info.Name[i];
            }

            // A rename is filtered with the same rule.
            if ( rename != null )
            {
                string temp = rename;
                rename = "";
                for ( int i = 0; i < temp.Length; i++ )
                {
                    if ( Char.IsLetterOrDigit( temp, i ) || temp[i] == '.' || temp[i] == '-' || temp[i] == '_' || temp[i] == ' ' )
                        rename += temp[i];
                }
            }

            #endregion

            // The stream is disposed once the send returns or throws.
            using ( FileStream stream = File.OpenRead( path ) )
            {
                return SendFile( filename, stream, port, progressCallback, rename );
            }
        }

    }
}
