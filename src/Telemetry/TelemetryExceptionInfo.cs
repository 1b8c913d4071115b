/*
 * Keeps a counter that is raised atomically through Interlocked.Add, and a list of messages where
 * each distinct text is stored once.
 */
using System.Threading;

namespace ZalroRia.Telemetry;

public class TelemetryExceptionInfo
{
    public List<string> Messages { get; } = new();

    private int _count;
    public int Count => _count;

    public void IncreaseCount(int value)
    {
        Interlocked.Add(ref _count, value);
    }

    public void AddMessage(string message)
    {
        if(!Messages.Contains(message))
            Messages.Add(message);
    }
}
