using ZalroRia.DataModels;
using ZalroRia.Utils;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace ZalroRia.PipeHandling
{
    /// <summary>
    /// Hosts the pipe used by backup tools to request temporary admin access.
    /// </summary>
    public class NamedPipeServer : IDisposable
    {
        /// <summary>
        /// Named pipe stream used to receive access requests.
        /// </summary>
        private NamedPipeServerStream _pipeServer;

        /// <summary>
        /// Indicates whether this instance has been disposed.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedPipeServer"/> class.
        /// </summary>
        public NamedPipeServer()
        {
            // Only the current user's SID is granted access; other accounts cannot open the pipe.
            var pipeSecurity = new PipeSecurity();
            
            // For backup operations, we specifically need the current user's SID
            // so the spawned process can write to the files
            var pipeAccessRule = new PipeAccessRule(
                WindowsIdentity.GetCurrent().User, // SID
                PipeAccessRights.FullControl,
                AccessControlType.Allow);
            
            pipeSecurity.AddAccessRule(pipeAccessRule);

            // Zero buffer sizes let the system choose the in and out buffer sizes.
            const int bufferSize = 0;
            // Created in the constructor, so the pipe name exists before the elevated client tries
            // to connect. Each instance serves a single connection.
            _pipeServer = NamedPipeServerStreamAcl.Create(
                "BackupToolPipe",
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.None,
                bufferSize,
                bufferSize,
                pipeSecurity,
                HandleInheritability.None,
                0);
        }

        /// <summary>
        /// Waits for a single pipe client and responds to its request.
        /// </summary>
        /// <param name="args">Elevated task arguments from the client.</param>
        public async Task StartNamedPipeServerAsync(ElevatedTaskArguments args)
        {
            try
            {
                // Waits with no timeout or cancellation until a client connects.
                await _pipeServer.WaitForConnectionAsync();

                // Handle backup-specific folder operations
                AdminUtils.GrantFolderAccess(args.TaskData);

                // Disposing the writer also disposes the pipe stream, so this instance cannot
                // serve a second client.
                using var writer = new StreamWriter(_pipeServer);
                writer.WriteLine("Success");
                writer.Flush();
            }
            catch (Exception ex) 
            {
                // Errors are only written to the console; the client then sees no "Success" line
                // and treats the result as failure.
                Console.WriteLine("Error in named pipe server: " + ex);
            }
        }

        /// <summary>
        /// Disposes the pipe stream and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources used by this pipe server instance.
        /// </summary>
        /// <param name="disposing">True when disposing managed resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _pipeServer?.Dispose();
                    // Clearing the field makes repeated disposal harmless even without the
                    // _disposed flag.
                    _pipeServer = null;
                }
                _disposed = true;
            }
        }
    }
}
