// Stand-in for the maker's telemetry backend client (Telvonex.Telemetry). It sends nothing over
// the network: each event and exception it is given is written as one line to a local text file
// under the temp folder, and Flush flushes that file.
namespace Telvonex.Telemetry
{
    /// <summary>What the backend client reads from the app for every record it sends.</summary>
    public interface ITelemetryContext
    {
        string InstrumentationKey { get; }
        string UserId { get; }
        string SessionId { get; }
        string UserAgent { get; }
        string ProductName { get; }
        string ProductVersion { get; }
        string OperatingSystem { get; }
        bool MessageLimiterActive { get; }
        int MessageLimiterMaxMessages { get; }
        TimeSpan MessageLimiterOvertimeSpan { get; }
        IDictionary<string, string> CustomProperties { get; }
        IExtendedTelemetryProcessor[] GetCustomExtendedTelemetryProcessor();
    }

    /// <summary>A processor the app may add to the backend pipeline.</summary>
    public interface IExtendedTelemetryProcessor
    {
    }

    public class TelemetryInstance
    {
        private readonly ITelemetryContext _context;
        private readonly object _sync = new();
        private readonly List<DateTime> _recentSends = new();
        private StreamWriter? _writer;

        public TelemetryInstance(ITelemetryContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>The file the records are written to.</summary>
        public string FilePath => Path.Combine(Path.GetTempPath(), "Telvonex.Telemetry", $"{_context.ProductName}-{_context.SessionId}.log");

        public void Event(string category, string name, IDictionary<string, string> properties, bool limitBypass, bool flush)
        {
            Write("Event", category, name, properties, limitBypass);
            if (flush)
                Flush();
        }

        public void Exception(string category, Exception exception, bool flush, IDictionary<string, string> properties, bool limitBypass)
        {
            Write("Exception", category, exception.Message, properties, limitBypass);
            if (flush)
                Flush();
        }

        public void Flush()
        {
            lock (_sync)
                _writer?.Flush();
        }

        private void Write(string kind, string category, string text, IDictionary<string, string> properties, bool limitBypass)
        {
            lock (_sync)
            {
                if (!limitBypass && IsOverLimit())
                    return;

                if (_writer == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    _writer = new StreamWriter(FilePath, append: true);
                }

                var merged = new Dictionary<string, string>(_context.CustomProperties);
                foreach (var property in properties)
                    merged[property.Key] = property.Value;
                string props = string.Join(";", merged.Select(p => $"{p.Key}={p.Value}"));
                _writer.WriteLine($"{DateTime.UtcNow:O}\t{kind}\t{_context.UserId}\t{category}\t{text.ReplaceLineEndings(" ")}\t{props.ReplaceLineEndings(" ")}");
            }
        }

        /// <summary>The context's message limiter: at most MaxMessages within the time span.</summary>
        private bool IsOverLimit()
        {
            if (!_context.MessageLimiterActive)
                return false;
            DateTime now = DateTime.UtcNow;
            _recentSends.RemoveAll(t => now - t > _context.MessageLimiterOvertimeSpan);
            if (_recentSends.Count >= _context.MessageLimiterMaxMessages)
                return true;
            _recentSends.Add(now);
            return false;
        }
    }
}
