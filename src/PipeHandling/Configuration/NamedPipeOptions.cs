namespace ZalroRia.PipeHandling.Configuration;

/// <summary>
/// Configuration options for named pipe communication.
/// </summary>
public sealed class NamedPipeOptions
{
    /// <summary>
    /// Name of the named pipe (without full path).
    /// </summary>
    public string PipeName { get; set; }

    /// <summary>
    /// Timeout for initial pipe connection.
    /// </summary>
    public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maximum time for a single request-response roundtrip.
    /// Default: 30 seconds.
    /// </summary>
    public TimeSpan OperationTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Watchdog timeout for entire elevated process operation.
    /// Should be greater than sum of all task operations.
    /// Default: 7 minutes.
    /// </summary>
    public TimeSpan WatchdogTimeout { get; set; } = TimeSpan.FromMinutes(7);

    /// <summary>
    /// Buffer size for pipe read/write operations.
    /// </summary>
    public int BufferSize { get; set; } = 8192;

    /// <summary>
    /// Maximum age allowed for incoming messages (replay protection).
    /// </summary>
    public TimeSpan MaxMessageAge { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Maximum message size accepted (DoS protection).
    /// </summary>
    public int MaxMessageSize { get; set; } = 1024 * 1024; // 1MB

    /// <summary>
    /// Maximum retry attempts for client connection.
    /// Default: 5.
    /// </summary>
    public int MaxClientRetryAttempts { get; set; } = 5;

    /// <summary>
    /// Maximum retry attempts for server connection.
    /// Default: 3.
    /// </summary>
    public int MaxServerRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Initial retry delay.
    /// Default: 200ms.
    /// </summary>
    public TimeSpan InitialRetryDelay { get; set; } = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Maximum retry delay.
    /// Default: 1s.
    /// </summary>
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Creates default options optimized for wizard operations.
    /// Connection: 60 seconds, Operation: 5 minutes, Watchdog: 7 minutes
    /// Retry: 5 client attempts, 3 server attempts, 200ms initial delay, 1s max delay
    /// </summary>
    public static NamedPipeOptions WizardDefaults() => new()
    {
        PipeName = "ZalroRia_WizardPipe",
        ConnectionTimeout = TimeSpan.FromSeconds(60),
        OperationTimeout = TimeSpan.FromMinutes(5),
        WatchdogTimeout = TimeSpan.FromMinutes(7),
        BufferSize = 8192,
        MaxMessageAge = TimeSpan.FromMinutes(10),
        MaxMessageSize = 1024 * 1024,
        MaxClientRetryAttempts = 5,
        MaxServerRetryAttempts = 3,
        InitialRetryDelay = TimeSpan.FromMilliseconds(200),
        MaxRetryDelay = TimeSpan.FromSeconds(1)
    };

    /// <summary>
    /// Creates default options optimized for backup operations.
    /// Connection: 30 seconds, Operation: 30 seconds, Watchdog: 2 minutes
    /// Retry: 3 client attempts, 2 server attempts, 100ms initial delay, 500ms max delay
    /// </summary>
    public static NamedPipeOptions BackupToolDefaults() => new()
    {
        PipeName = "ZalroRia_BackupToolPipe",
        ConnectionTimeout = TimeSpan.FromSeconds(30),
        OperationTimeout = TimeSpan.FromSeconds(30),
        WatchdogTimeout = TimeSpan.FromMinutes(2),
        BufferSize = 4096,
        MaxMessageAge = TimeSpan.FromMinutes(5),
        MaxMessageSize = 512 * 1024,
        MaxClientRetryAttempts = 3,
        MaxServerRetryAttempts = 2,
        InitialRetryDelay = TimeSpan.FromMilliseconds(100),
        MaxRetryDelay = TimeSpan.FromMilliseconds(500)
    };
}
