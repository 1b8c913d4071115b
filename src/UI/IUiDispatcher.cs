using System;

namespace ZalroRia.UI;

/// <summary>
/// Marshals work onto the UI thread in the currently active (or parent) process.
/// Keeps Platform code free of any WPF <c>Dispatcher</c> dependency.
/// </summary>
public interface IUiDispatcher
{
    /// <summary>
    /// The action is queued and not awaited, so it may run after the caller returns, and any
    /// exception is raised on the UI thread.
    /// </summary>
    void Post(Action action);
}
