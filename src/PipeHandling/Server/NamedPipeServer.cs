using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using ZalroRia.PipeHandling.Configuration;
using ZalroRia.PipeHandling.Protocol;
using ZalroRia.PipeHandling.Security;

namespace ZalroRia.PipeHandling.Server;

/// <summary>
/// Server-side named pipe connection handler.
/// Hosts a NamedPipeServerStream that accepts connections from elevated child process.
/// Implements send-and-wait pattern for request/response communication.
/// </summary>
/// <typeparam name="TRequest">Type of request messages this server will send.</typeparam>
/// <typeparam name="TResponse">Type of response messages this server expects.</typeparam>
public sealed class NamedPipeServer<TRequest, TResponse> : INamedPipeServer<TRequest, TResponse>, IDisposable
{
    /// <summary>
    /// Options are fixed for the lifetime of the server; every recreated pipe reuses the same name,
    /// buffer sizes and timeouts.
    /// </summary>
    private readonly NamedPipeOptions _options;
    private readonly IPipeAuthenticationService _authService;
    private readonly PipeSecurity? _pipeSecurity;
    /// <summary>
    /// Holds at most one stream at a time. CreatePipe disposes the previous one before replacing
    /// it.
    /// </summary>
    private NamedPipeServerStream? _pipeServer;
    private bool _disposed;

    /// <summary>
    /// Creates a new named pipe server with specified configuration.
    /// </summary>
    /// <param name="options">Pipe configuration options.</param>
    /// <param name="authService">Authentication service for message validation.</param>
    public NamedPipeServer(NamedPipeOptions options, IPipeAuthenticationService authService)
        : this(options, authService, pipeSecurity: null)
    {
    }

    /// <summary>
    /// Creates a new named pipe server with specified configuration and security settings.
    /// Use this constructor when the server pre-creates the pipe (e.g., for UAC elevation scenarios).
    /// </summary>
    /// <param name="options">Pipe configuration options.</param>
    /// <param name="authService">Authentication service for message validation.</param>
    /// <param name="pipeSecurity">Security settings for pre-created pipe. Pass null to use current-user-only security.</param>
    public NamedPipeServer(NamedPipeOptions options, IPipeAuthenticationService authService, PipeSecurity? pipeSecurity)
    {
        // A null options or auth service fails here rather than on the first send.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        // Null is allowed and selects the current-user-only branch in CreatePipe.
        _pipeSecurity = pipeSecurity;
    }

    /// <summary>
    /// Sends a typed request message and waits for typed response.
    /// This is an atomic request/response operation matching the client's behavior.
    /// </summary>
    /// <param name="request">Typed request message to send.</param>
    /// <param name="authToken">Authentication token for signing/validation.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Typed response message from client.</returns>
    /// <exception cref="InvalidOperationException">Connection timed out or communication error.</exception>
    public async Task<TResponse> SendRequestAndReceiveResponseAsync(
        TRequest request,
        string authToken,
        CancellationToken cancellationToken)
    {
        // Throws once disposed, so the retry loop cannot resume on a disposed server.
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Create pipe server for this connection
        CreatePipe();

        // Create connection timeout scope
        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This limit covers only the wait for a client. The send and receive below use their own
        // OperationTimeout, linked only to the caller's token.
        connectionCts.CancelAfter(_options.ConnectionTimeout);

        // Wait for client to connect with configured timeout
        await _pipeServer!.WaitForConnectionAsync(connectionCts.Token).ConfigureAwait(false);

        // Send request and receive response (atomic operation)
        await PipeMessageHelper.SendMessageAsync(
            _pipeServer,
            request,
            authToken,
            _authService,
            _options,
            cancellationToken).ConfigureAwait(false);

        // The response is awaited on the same connection right after the write, so the client must
        // read the full request before it answers.
        var responseMessage = await PipeMessageHelper.ReceiveMessageAsync<TResponse>(
            _pipeServer,
            authToken,
            _authService,
            _options,
            cancellationToken).ConfigureAwait(false);

        // The signature and age checks have already passed in ReceiveMessageAsync. Payload may
        // still be null if the JSON carried none.
        return responseMessage.Payload!;
    }

    /// <summary>
    /// Recreates the pipe server with the same name.
    /// Used for client retry logic - allows client to reconnect after server
    /// has already attempted communication and marked pipe as broken.
    /// </summary>
    public void RecreatePipe()
    {
        // A broken pipe can throw while it is being disposed; that is ignored so that a new pipe
        // can still be created.
        try
        {
            _pipeServer?.Dispose();
        }
        catch
        {
            // Ignore disposal errors
        }

        // The pipe name stays the same, so a retrying client reconnects to an identical endpoint.
        CreatePipe();
    }

    /// <summary>
    /// Gets the underlying NamedPipeServerStream for disposal purposes.
    /// </summary>
    public NamedPipeServerStream? PipeStream => _pipeServer;

    /// <summary>
    /// Gets whether the pipe is currently connected.
    /// </summary>
    public bool IsConnected => _pipeServer?.IsConnected ?? false;

    /// <summary>
    /// Creates a new pipe server with current configuration.
    /// </summary>
    private void CreatePipe()
    {
        // Release any previous instance; only one server instance is allowed
        _pipeServer?.Dispose();

        // Create pipe with appropriate security settings
        if (_pipeSecurity != null)
        {
            // Use pre-configured PipeSecurity (e.g., for UAC elevation scenarios)
            _pipeServer = NamedPipeServerStreamAcl.Create(
                _options.PipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: _options.BufferSize,
                outBufferSize: _options.BufferSize,
                pipeSecurity: _pipeSecurity);
        }
        else
        {
            // Create pipe with current-user-only security (fallback)
            _pipeServer = NamedPipeServerStreamAcl.Create(
                _options.PipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
                inBufferSize: _options.BufferSize,
                outBufferSize: _options.BufferSize,
                pipeSecurity: null);
        }
    }

    /// <summary>
    /// Creates a pipe security configuration that allows elevated processes to connect.
    /// This grants access to both the current user and administrators.
    /// </summary>
    /// <returns>PipeSecurity configured for elevation scenarios.</returns>
    public static PipeSecurity CreateElevationPipeSecurity()
    {
        // Starts with no rules; only the two Allow entries added below grant access.
        var pipeSecurity = new PipeSecurity();

        // Access for current user (for the server process)
        using var currentUser = WindowsIdentity.GetCurrent();
        // The user running the non-elevated server, so that this process can create and use the
        // pipe.
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            currentUser.User!,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Access for Administrators (for the elevated process)
        var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // The elevated child runs with an administrator token, which this rule lets connect. Any
        // process holding that group in its token matches as well.
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            adminSid,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // The same PipeSecurity object is applied to every pipe that CreatePipe builds, including
        // recreated ones.
        return pipeSecurity;
    }

    /// <summary>
    /// Disposes resources and pipe server.
    /// </summary>
    public void Dispose()
    {
        // Guards against repeated disposal from both the owning service and callers.
        if (_disposed)
            return;

        _disposed = true;

        // Errors here are swallowed for the same reason as in RecreatePipe.
        try
        {
            _pipeServer?.Dispose();
        }
        catch
        {
            // Ignore disposal errors
        }
    }
}
