using System;
using System.Diagnostics;

namespace ZalroRia.Utils;

/// <summary>
/// Concrete <see cref="IShellService"/> over <see cref="Process.Start"/>.
/// </summary>
public sealed class ShellService : IShellService
{
    /// <summary>
    /// Launcher that is injected so tests can capture the start info without running a process.
    /// </summary>
    private readonly Action<ProcessStartInfo> _start;

    public ShellService() : this(info => Process.Start(info))
    {
    }

    /// <summary>
    /// Test seam: captures the <see cref="ProcessStartInfo"/> instead of launching a process.
    /// </summary>
    internal ShellService(Action<ProcessStartInfo> start)
    {
        _start = start ?? throw new ArgumentNullException(nameof(start));
    }

    public void Open(string path)
    {
        // UseShellExecute lets the shell pick the registered handler for files and folders.
        _start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public void RevealFile(string path)
    {
        // /select, is a documented explorer switch whose argument is the path itself.
        var info = new ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = true
        };
        // Passing these as separate ArgumentList items makes paths with spaces get quoted
        // correctly.
        info.ArgumentList.Add("/select,");
        info.ArgumentList.Add(path);
        _start(info);
    }
}
