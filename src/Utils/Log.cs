using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Provides a thread-safe logging utility with support for log levels, log rotation, and cleanup.
    /// Log files are stored in <c>LocalApplicationData\Northwind Systems\Northwind Recorder Toolbox\Logs</c>.
    /// </summary>
    public class Log : IDisposable
    {
        /// <summary>
        /// Interface for enumerating the status of severity of the log message.
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// ShouldSkipLog compares levels numerically, and the registry stores them as ints
            /// (Trace=0 … Fatal=5), so this order and these values must not change.
            /// </summary>
            Trace,
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }

        /// <summary>
        /// _lock guards the writer, the level and the write path. Rotation takes _rotationLock
        /// while already holding _lock. Both are Monitor locks and reentrant, so nested calls on
        /// the same thread do not deadlock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// The instance is created on first access. Lazy's default mode allows only one
        /// construction across threads.
        /// </summary>
        private static readonly Lazy<Log> _instance = new Lazy<Log>(() => new Log());
        private static readonly object _rotationLock = new object();
        private static readonly string _appName = "ZalroRia";
        private static readonly string _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Systems", "Northwind Recorder Toolbox", "Logs");
        private static readonly string _logFileName = _appName + ".log";
        /// <summary>
        /// This is not readonly because RotateLog reassigns it, though always to the same file
        /// name.
        /// </summary>
        private static string _logFilePath = Path.Combine(_logDir, _logFileName);

        /// <summary>
        /// 3 × 1024 × 1024 = 3,145,728 bytes. Rotation happens on the first write after the file
        /// exceeds this, so files end slightly larger.
        /// </summary>
        private const long MaxLogSizeBytes = 3 * 1024 * 1024; // 3 MB per file
        /// <summary>
        /// Only rotated files ("ZalroRia_*.log") are counted. With the live log, up to four files
        /// can exist.
        /// </summary>
        private const int MaxLogFiles = 3;
        /// <summary>
        /// Age is measured from each rotated file's last write time.
        /// </summary>
        private const int MaxLogAgeDays = 30; // Maximum age of log files in days

        private System.IO.TextWriter _logWriter;
        private static readonly bool IsDebugMode = GetIsDebugMode();
        private static readonly LogLevel _defaultLogLevel = LogLevel.Info;
        private static LogLevel _currentLogLevel;
        /// <summary>
        /// This is volatile because it is read outside the lock. Nothing here clears it, so once
        /// set, the writer is never reopened for the rest of the process.
        /// </summary>
        private static volatile bool failSafeMode = false;
        private bool _disposed = false;
        private const string LogLevelRegistryKey = "CurrentLogLevel";


        /// <summary>
        /// Path to where the log files are stored.
        /// </summary>
        internal static string LogDirectory
        {
            get
            {
                return _logDir;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the logger is running in test mode.
        /// When running in test mode, some system-dependent operations (e.g., file logging) are skipped.
        /// </summary>
        public static bool IsTesting { get; set; } = false;

        /// <summary>
        /// Provides access to the Log singleton instance.
        /// </summary>
        public static Log Instance => _instance.Value;

        /// <summary>
        /// IsTesting must be set before the first Instance access. An instance built while testing
        /// has no writer and no level, and registers no exit handlers.
        /// </summary>
        private Log()
        {
            // While tests run nothing is logged, so no log level, file or handler is set up.
            if (IsTesting) return;
            InitializeAndRefreshLogLevel();
            InitializeLogWriter();
            CleanupOldLogs(Path.GetDirectoryName(_logFilePath));
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            // Both events call Dispose, and the _disposed check makes the second call a no-op.
            AppDomain.CurrentDomain.DomainUnload += OnProcessExit;
        }

        /// <summary>
        /// Determines if debug mode is enabled.
        /// </summary>
        /// <returns> Always returns false.</returns>
        private static bool GetIsDebugMode()
        {
            return false; // Default to false in release mode
        }

        /// <summary>
        /// Initializes the logging system. This should be called early in the application startup process.
        /// </summary>
        public static void Initialize()
        {
            _ = Instance;
        }

        /// <summary>
        /// Initializes the log level and tries to apply the level from cached user preferences.
        /// </summary>
        private static void InitializeAndRefreshLogLevel()
        {
            // The value comes from the current user's registry settings. An undefined integer,
            // such as 9, falls back to Info.
            var savedLevel = Utils.RegistryUtils.GetCurrentUserInteger(LogLevelRegistryKey, (int)_defaultLogLevel);

            lock (_lock)
            {
                _currentLogLevel = Enum.IsDefined(typeof(LogLevel), savedLevel)
                    ? (LogLevel)savedLevel
                    : _defaultLogLevel;
            }
        }

        public static void Trace(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
        {
            Instance.WriteLog(LogLevel.Trace, file, line, member, message);
        }
        public static void Debug(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
        {
            Instance.WriteLog(LogLevel.Debug, file, line, member, message);
        }

        public static void Info(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
        {
            Instance.WriteLog(LogLevel.Info, file, line, member, message);
        }

        public static void Warn(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
        {
            Instance.WriteLog(LogLevel.Warn, file, line, member, message);
        }

        public static void Error(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
        {
            Instance.WriteLog(LogLevel.Error, file, line, member, message);
        }

        public static void Fatal(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
        {
            Instance.WriteLog(LogLevel.Fatal, file, line, member, message);
        }

        /// <summary>
        /// Writes a log entry with the specified severity and source location.
        /// Skips logging during tests or when the instance is disposed or the level is below the minimum.
        /// </summary>
        private void WriteLog(LogLevel logLevel, string sourceFile, int line, string method, string message)
        {
            // This is checked on every write, so setting IsTesting after construction also
            // suppresses output.
            if (IsTesting) return; // skip logging during tests

            // Filtering happens before formatting, so a dropped message costs no string building
            // here.
            if (_disposed || ShouldSkipLog(logLevel))
                return;

            // Formatting the log message
            string logMessage = FormatLogEntry(logLevel, sourceFile, line, method, message);

            lock (_lock)
            {
                try
                {
                    var fileInfo = new System.IO.FileInfo(_logFilePath);
                    // The writer flushes after every line, so the on-disk length is current.
                    if (fileInfo.Length > MaxLogSizeBytes)
                    {
                        RotateLog();
                        CleanupOldLogs(System.IO.Path.GetDirectoryName(_logFilePath));
                    }

                    _logWriter.WriteLine(logMessage);
                    _logWriter.Flush();
                }
                catch (Exception ex)
                {
                    // Any write or rotation failure turns this instance off for good. There is no
                    // retry; only the Event Log entry remains.
                    LogToEventViewer("Logging error: " + ex.Message, EventLogEntryType.Error);
                    _disposed = true;
                }
            }
        }

        private static bool ShouldSkipLog(LogLevel level)
        {
            if (IsDebugMode)
                return false;
            // Example: with level Warn, Trace, Debug and Info are dropped, while Warn, Error and
            // Fatal are written.
            return level < _currentLogLevel;
        }

        private static string FormatLogEntry(LogLevel logLevel, string sourceFile, int line, string method, string message)
        {
            // Each entry carries both UTC and local time, so entries can be compared across
            // time-zone changes.
            var timestamp = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC | {DateTime.Now:yyyy-MM-dd HH:mm:ss} Local";
            return IsDebugMode
                ? $"{timestamp} | [{logLevel}] | {Path.GetFileName(sourceFile)}:{line} | {method} | - {message}"
                : $"{timestamp} | [{logLevel}] | {method} | - {message}";
        }

                /// <summary>
                /// Callers may already hold _lock (WriteLog via RotateLog). Reentrancy lets that
                /// nested acquisition succeed.
                /// </summary>
                private void InitializeLogWriter()
        {
            // Don't attempt to start or recreate the writer once logging has entered fail-safe mode.
            if (failSafeMode)
                return;

            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(_logDir);

                    // The previous writer is released first, so only one handle appends to the
                    // file.
                    _logWriter?.Dispose();

                    //To allow streamWriter to read files while they are open for writing.
                    var fileStream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, bufferSize: 4096, FileOptions.WriteThrough);

                    // autoflush is a little heavier weight but the log writes are typically not going to be a bottleneck
                    _logWriter = new StreamWriter(fileStream) { AutoFlush = true };
                }
                catch (UnauthorizedAccessException ex)
                {
                    // No write access to the log location
                    LogToEventViewer($"Logging failed: No write access to {_logFilePath}. {ex.Message}", EventLogEntryType.Error);
                    // With _disposed set, WriteLog returns immediately, so a failed open never
                    // leads to further write attempts.
                    _logWriter = null;
                    _disposed = true;
                    // fail safe. This is intended to prevent recursive attempts to log if logging has failed due to a failure to acquire a file handle.
                    failSafeMode = true;
                }
                catch (Exception ex)
                {
                    LogToEventViewer($"Logging initialization failed: {ex.Message}", EventLogEntryType.Error);
                    _logWriter = null;
                    _disposed = true;
                    failSafeMode = true;
                }
            }
        }

        private static void LogToEventViewer(string message, EventLogEntryType type)
        {
            try
            {
                // Failures here are swallowed so that reporting a logging error can never throw
                // into callers.
                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry(message, type);
                }
            }
            catch
            {
                // Silently ignore if logging to event viewer fails
            }
        }

        /// <summary>
        /// Rotates the current log file by renaming it with a timestamp and creating a new log file.
        /// Ensures thread safety during rotation and cleans up old logs.
        /// </summary>
        private void RotateLog()
        {
            lock (_rotationLock)
            {
                try
                {
                    // The writer is closed before File.Move because Windows will not rename a file
                    // that is open without delete sharing.
                    _logWriter?.Flush();
                    _logWriter?.Close();
                    _logWriter?.Dispose();
                    _logWriter = null;

                    // Format the rotated log file name with a timestamp
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // The name format is ZalroRia_yyyyMMdd_HHmmss.log. A second rotation within
                    // the same second adds "_1", "_2", and so on.
                    string rotatedLogFilePath = Path.Combine(_logDir, $"{_appName}_{timestamp}.log");

                    int counter = 1;
                    while (File.Exists(rotatedLogFilePath))
                    {
                        rotatedLogFilePath = Path.Combine(_logDir, $"{_appName}_{timestamp}_{counter}.log");
                        counter++;
                    }

                    // Rename the current log file to the rotated file name if it exists
                    if (File.Exists(_logFilePath))
                    {
                        File.Move(_logFilePath, rotatedLogFilePath);
                    }

                    // Cleanup old logs after renaming
                    CleanupOldLogs(_logDir);

                    // Now explicitly set the logFilePath to the default log file name
                    _logFilePath = Path.Combine(_logDir, _appName + ".log");

                    // Reinitialize the log writer for a fresh log file
                    InitializeLogWriter();

                }
                catch (Exception ex)
                {
                    // If the move failed, reopening appends to the same oversized file, so the
                    // next write attempts rotation again.
                    LogToEventViewer($"[Rotate Log Error] {ex.Message}", EventLogEntryType.Error);

                    // Reopen the current log file so logging can continue
                    InitializeLogWriter();
                }
            }
        }

        /// <summary>
        /// Deletes old log files based on age and maximum file count.
        /// </summary>
        private void CleanupOldLogs(string logDir)
        {
            lock (_rotationLock)
            {
                try
                {
                    // The pattern excludes the live ZalroRia.log. Sorting oldest first lets the
                    // count loop below delete from the front.
                    var logFiles = Directory.GetFiles(logDir, $"{_appName}_*.log")
                        .Select(f => new FileInfo(f))
                        .OrderBy(f => f.LastWriteTime)
                        .ToList();

                    // Delete files older than MaxLogAgeDays
                    DateTime cutoffDate = DateTime.Now.AddDays(-MaxLogAgeDays);
                    foreach (var logFile in logFiles)
                    {
                        if (logFile.LastWriteTime < cutoffDate)
                        {
                            DeleteLogFile(logFile);
                        }
                    }

                    // Delete excess files if count exceeds MaxLogFiles
                    int filesToDeleteCount = Math.Max(0, logFiles.Count - MaxLogFiles);
                    // Example: five rotated files, none older than 30 days, leads to deleting the
                    // two oldest and leaving three.
                    for (int i = 0; i < filesToDeleteCount; i++)
                    {
                        DeleteLogFile(logFiles[i]);
                    }
                }
                catch (Exception ex)
                {
                    // Log cleanup failure to Event Log
                    LogToEventViewer($"Cleanup Log Error: {ex.Message}", EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Deletes a specified log file and logs the action.
        /// </summary>
        private void DeleteLogFile(FileInfo logFile)
        {
            try
            {
                File.Delete(logFile.FullName);
                // This entry is only written when the level is Trace or Debug.
                Debug($"[Cleanup] Deleted: {logFile.FullName}");
            }
            catch (Exception ex)
            {
                LogToEventViewer($"[Cleanup Log Error] Failed to delete {logFile.FullName}: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Handles the application process exit or domain unload events to ensure proper log disposal.
        /// </summary>
        private void OnProcessExit(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Disposes of the logging resources, flushing and closing the writer.
        /// Ensures the instance is only disposed once and logs any errors to the event viewer.
        /// </summary>
        public void Dispose()
        {
            // A repeat call returns early. After Dispose every log call is dropped, and the Lazy
            // singleton is never rebuilt.
            if (_disposed) return;

            lock (_lock)
            {
                try
                {
                    _logWriter?.Flush();
                    _logWriter?.Close();
                    _logWriter?.Dispose();
                    _logWriter = null;
                }
                catch (Exception ex)
                {
                    LogToEventViewer($"[Logging Dispose Error] {ex.Message}", EventLogEntryType.Error);
                }
                finally
                {
                    _disposed = true;
                }
            }
        }
    }
}
