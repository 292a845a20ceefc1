using System;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using Ralnevan.Comm.Ports;
using Ralnevan.Comm.Protocol;
using Ralnevan.Comm.Utilities;
using Ralnevan.Log;

namespace Ralnevan.Comm
{
    /// <summary>
    /// This class provides methods for communication with a device.
    /// </summary>
    public class CommunicationManager : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Initializes an instance of the CommunicationManager class.
        /// </summary>
        /// <param name="port">The port object that represents the communication port.</param>
        public CommunicationManager( IPort port )
        {
            Port = port;
        }

        /// <summary>
        /// Gets the port used to communicate with the device.
        /// </summary>
        public IPort Port { get; private set; }

        /// <summary>
        /// Gets the current user.
        /// </summary>
        /// <returns>The current user.</returns>
        /// <exception cref="CommunicationException"/>
        public string GetCurrentUser()
        {
            try
            {
                // An empty user name asks for the current user without changing it.
                Transaction transaction = new Transaction( Message.ChangeUser( string.Empty ) );
                transaction.Execute( Port );

                if ( transaction.Success )
                {
                    return transaction.Reply;
                }
                if ( transaction.Exception != null )
                {
                    throw new CommunicationException( transaction.Reply, transaction.Exception );
                }
            }
            catch ( Exception ex )
            {
                throw new CommunicationException( "Could not retrieve current user.", ex );
            }

            // Reached when the transaction failed without an exception.
            return null;
        }

        /// <summary>
        /// Sets the user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        public void SetCurrentUser( string user, string password )
        {
            try
            {
                Transaction transaction = new Transaction( Message.ChangeUser( user ) );
                transaction.Execute( Port );

                if ( transaction.Success )
                {
                        // An empty reply or a plain role name means no challenge was issued. Any
                        // other reply is taken as the salt.
                        if ( string.IsNullOrEmpty( transaction.Reply ) )
                            return;
                        else if ( transaction.Reply.Equals( "user" ) || transaction.Reply.Equals( "admin" ) || transaction.Reply.Equals( "manager" ) )
                            return;

                    string response = ReplyChallenge( password, transaction.Reply );
                    transaction = new Transaction( Message.ReplyChallenge( response ) );
                    transaction.Execute( Port );

                    if ( !transaction.Success )
                    {
                        throw new CommunicationException( "Could not set user.", transaction.Exception );
                    }
                }
                else
                {
                    throw new CommunicationException( transaction.Reply, transaction.Exception );
                }
            }
            catch ( Exception ex )
            {
                // Every failure, including those thrown above, reaches the caller as one
                // CommunicationException with this message.
                throw new CommunicationException( "Could not set user.", ex );
            }
        }

        /// <summary>
        /// Executes the Lua script.
        /// </summary>
        /// <param name="luaScript">The Lua script.</param>
        /// <returns>The result of the execution.</returns>
        /// <exception cref="CommunicationException"/>
        public string ExecuteScript( string luaScript )
        {
            string result = string.Empty;

            try
            {
                Transaction transaction = new Transaction( Message.LuaExecute( luaScript ) );
                transaction.Execute( Port );

                if ( transaction.Success )
                {
                    if ( transaction.Reply == null )
                        return string.Empty;

                    // A payload of exactly MaxFileWriteLength bytes means more output follows. For
                    // example, a 2100-byte result arrives as 997, 997 and 106 bytes.
                    int intPayloadSize = transaction.ReplyData.Length;
                    result = transaction.Reply;

                    while ( intPayloadSize == Message.MaxFileWriteLength )
                    {
                        // An empty script asks the device for the next part of the pending output.
                        transaction = new Transaction( Message.LuaExecute( String.Empty ) );
                        transaction.Execute( Port );
                        if ( !transaction.Success )
                        {
                            throw new CommunicationException( "Failed to receive the response." );
                        }
                        intPayloadSize = transaction.ReplyData.Length;
                        result += transaction.Reply;

                    }
                }
                else
                {
                    // On failure the caller gets text, not an exception: the reply followed by the
                    // exception message, or "ERROR".
                    result = transaction.Reply;
                    result += ((transaction.Exception != null) ? "\r\n\r\n" + transaction.Exception.Message : "ERROR");
                }
            }
            catch ( Exception ex )
            {
                Logger.WriteLine( "Exception: " + ex.Message );
                // A port error or a failed later part ends the call, so a partial output is never
                // taken for the whole.
                throw new CommunicationException( "Could not execute the script.", ex );
            }

            return result;
        }

        /// <summary>
        /// Execute a script on the device.
        /// </summary>
        /// <param name="luaScript">The Lua script to execute.</param>
        /// <exception cref="CommunicationException">Thrown if error occurs</exception>
        public void ExecuteScriptNoResult( string luaScript )
        {
            try
            {
                if ( !Port.IsOpen )
                {
                    // The port is opened only if closed, but the finally block closes it in every
                    // case, even if it was already open.
                    Port.Open();
                }

                // Nothing is read back, so no reply or error from the script is seen.
                Port.Write( Message.LuaExecute( luaScript ).GetData() );
            }
            catch(Exception ex)
            {
                throw new CommunicationException( "Failed to send the script to the port.", ex );
            }
            finally
            {
                Port.Close();
            }
        }

        /// <summary>
        /// Determines the Free Space.
        /// </summary>
        /// <param name="path">The path on te file system to analyze for free space available.</param>
        /// <returns>The free space</returns>
        public int Free( string path )
        {
            int free = 0;

            try
            {
                // Backslashes are escaped before quotes so the path stays inside the single-quoted
                // Lua string. For example, C:\a'b becomes C:\\a\'b. Reversing the order would
                // double the backslash added for the quote.
                string safePath = path == null ? null : path.Replace( "\\", "\\\\" ).Replace( "'", "\\'" );
                Transaction freeStatus = new Transaction( Message.LuaExecute( String.Format( "print( fs.devInfo( '{0}' ).free )", safePath ) ) );

                freeStatus.Execute( Port );
                if ( freeStatus.Success )
                {
                    if ( !int.TryParse( freeStatus.Reply.Trim(), out free ) )
                    {
                        Logger.WriteLineInfo( String.Format( "CommunicationManager.Free - Got an invalid response: '{0}'", freeStatus.Reply ) );
                        // -1 marks an unreadable reply, kept apart from a real free size of 0.
                        return -1; // invalid status
                    }
                }
                else
                {
                    throw new CommunicationException( "Could not retrieve free memory status from the device.", freeStatus.Exception );
                }
            }
            catch ( Exception ex )
            {
                throw ex;
            }

            return free;
        }

        /// <summary>
        /// Determines whether a memory card (FLASH) is installed.
        /// </summary>
        /// <returns>True if a flash card is presente, false otherwise.</returns>
        public bool IsCardInserted()
        {
            bool inserted = false;

            try
            {
                //check if we have a card in the printer or not
                Transaction cardStatus = new Transaction( Message.LuaExecute( "print( fs.devInfo('/card').free > 0 )" ) );
                cardStatus.Execute( Port );

                if ( cardStatus.Success )
                {
                    bool.TryParse( cardStatus.Reply.Trim(), out inserted );
                }
            }
            catch ( Exception )
            {
            }

            return inserted;
        }

        /// <summary>
        /// Gets the current version.
        /// </summary>
        /// <returns></returns>
        public string GetCurrentVersion()
        {
            try
            {
                Transaction transaction = new Transaction( Message.RequestVersion() );
                transaction.Execute( Port );

                if ( transaction.Success )
                {
                    return transaction.Reply;
                }
                if ( transaction.Exception != null )
                {
                    throw new CommunicationException( transaction.Reply, transaction.Exception );
                }
            }
            catch ( Exception ex )
            {
                throw new CommunicationException( "Could not retrieve current version.", ex );
            }

            return null;
        }

        /// <summary>
        /// Generates the hash to pass to the ReplyChallenge message.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <param name="salt">The salt.</param>
        /// <returns></returns>
        private string ReplyChallenge( string password, string salt )
        {
            // The salt must hold at least 6 characters, or Substring throws. Round one hashes
            // salt[0..2] plus the password.
            string data = String.Format( "{0}{1}", salt.Substring( 0, 2 ), password );

            RIPEMD160 ripemd160 = RIPEMD160.Create();
            byte[] hashedBytes = ripemd160.ComputeHash( Encoding.UTF8.GetBytes( data ) );

            string response = String.Format( "{0}{1}", salt[0], salt[1] );

            string base64digest = System.Convert.ToBase64String( hashedBytes, 0, hashedBytes.Length );

            // The response is the first two salt characters followed by the 28-character Base64 of
            // the 20-byte digest.
            response = string.Format( "{0}{1}", response.Substring( 0, 2 ), base64digest );

            // Round two hashes salt[2..6] followed by that response, and its Base64 is what gets
            // sent.
            data = String.Format( "{0}{1}", salt.Substring( 2, 4 ), response );
            hashedBytes = ripemd160.ComputeHash( Encoding.UTF8.GetBytes( data ) );

            return System.Convert.ToBase64String( hashedBytes, 0, hashedBytes.Length );
        }

        /// <summary>
        /// Transfers the files in the queue, in order, to the printer.
        /// </summary>
        /// <param name="batchQueue">The queue of files to be sent.</param>
        /// <param name="progressCallback">The callback to call to update progress.</param>
        public void TransferBatch( Queue<FileUtils.FileTransfer> batchQueue, ProgressCallback progressCallback )
        {
            bool cancel = false;
            int totalSize = 0;

            // Determine total size
            foreach ( FileUtils.FileTransfer s in batchQueue )
            {
                // The total is the sum of all payloads, so the negative start value covers the
                // whole batch.
                totalSize += s.Data.Length;
            }

            if ( progressCallback != null )
            {
                progressCallback( totalSize * -1, ref cancel );
            }

            foreach ( FileUtils.FileTransfer file in batchQueue )
            {
                // Files go in queue order. Each write gets the same callback for its own progress.
                FileUtils.Write( file.Data, file.RemotePath, Port, progressCallback );
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose( bool disposing )
        {
            if ( !_disposed )
            {
                if ( disposing )
                {
                    // Dispose managed resources here
                    if ( Port != null )
                    {
                        if ( Port.IsOpen )
                        {
                            Port.Close();
                        }

                        // Clearing Port makes any later call on this manager fail.
                        Port = null;
                    }
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="CommunicationManager"/> is reclaimed by garbage collection.
        /// </summary>
        ~CommunicationManager()
        {
            Dispose( false );
        }

        /// <summary>
        /// Performs the Closing of the port and release the memory.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
        }
    }
}
