using System;
using System.IO;
using Ralnevan.Comm.Ports;
using Ralnevan.Comm.Protocol;

namespace Ralnevan.Comm.Utilities
{
    /// <summary>
    /// File operations on the device's file system, each made of protocol transactions.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// A file queued for CommunicationManager.TransferBatch.
        /// </summary>
        public class FileTransfer
        {
            public FileTransfer( string remotePath, byte[] data )
            {
                RemotePath = remotePath;
                Data = data;
            }

            public string RemotePath { get; private set; }
            public byte[] Data { get; private set; }
        }

        /// <summary>
        /// Creates the empty file /tmp/lock. The printer's application takes the lock of its
        /// display and deletes the file.
        /// </summary>
        public static void Lock( IPort port )
        {
            Write( new byte[0], "/tmp/lock", port, null );
        }

        /// <summary>
        /// Creates the empty file /tmp/unlock, which the printer's application deletes as it gives
        /// the lock up.
        /// </summary>
        public static void Unlock( IPort port )
        {
            Write( new byte[0], "/tmp/unlock", port, null );
        }

        /// <summary>
        /// Whether the file can be opened for reading.
        /// </summary>
        public static bool Exists( string path, IPort port )
        {
            Transaction open = new Transaction( Message.FileOpen( path, Protocol.FileMode.Read_FileMode ) );
            open.Execute( port );

            if ( !open.Success )
            {
                if ( open.Reply != null && open.Reply.StartsWith( "-1" ) )
                {
                    return false;
                }
                throw new CommunicationException( String.Format( "Could not open '{0}'.", path ), open.Exception );
            }

            Execute( Message.FileClose( int.Parse( open.Reply ) ), port, path );
            return true;
        }

        /// <exception cref="CommunicationException">The device could not create the folder.</exception>
        public static void CreateDirectory( string path, IPort port )
        {
            Execute( Message.CreateDirectory( path ), port, path );
        }

        /// <summary>
        /// Writes the local file's bytes to remotePath.
        /// </summary>
        public static void Write( string localPath, string remotePath, IPort port, ProgressCallback progressCallback )
        {
            Write( File.ReadAllBytes( localPath ), remotePath, port, progressCallback );
        }

        /// <summary>
        /// Writes data to remotePath in messages of at most Message.MaxFileWriteLength bytes. The
        /// callback gets -data.Length first, then the bytes written so far after each message.
        /// </summary>
        /// <exception cref="CommunicationException">The device refused the file or a part of it.</exception>
        /// <exception cref="OperationCanceledException">The callback set cancel; the file is closed.</exception>
        public static void Write( byte[] data, string remotePath, IPort port, ProgressCallback progressCallback )
        {
            bool cancel = false;
            int handle = int.Parse( Execute( Message.FileOpen( remotePath, Protocol.FileMode.Write_FileMode ), port, remotePath ).Reply );

            if ( progressCallback != null )
            {
                progressCallback( -data.Length, ref cancel );
            }

            for ( int written = 0; written < data.Length && !cancel; )
            {
                byte[] chunk = new byte[Math.Min( Message.MaxFileWriteLength, data.Length - written )];
                Buffer.BlockCopy( data, written, chunk, 0, chunk.Length );
                Execute( Message.FileWrite( handle, chunk ), port, remotePath );
                written += chunk.Length;

                if ( progressCallback != null )
                {
                    progressCallback( written, ref cancel );
                }
            }

            Execute( Message.FileClose( handle ), port, remotePath );

            if ( cancel )
            {
                throw new OperationCanceledException( String.Format( "The transfer of '{0}' was cancelled.", remotePath ) );
            }
        }

        private static Transaction Execute( Message message, IPort port, string path )
        {
            Transaction transaction = new Transaction( message );
            transaction.Execute( port );

            if ( !transaction.Success )
            {
                throw new CommunicationException( String.Format( "{0} of '{1}' failed.", message.Command, path ), transaction.Exception );
            }
            return transaction;
        }
    }
}
