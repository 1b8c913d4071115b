using System.Threading.Tasks;

namespace ZalroRia.UI;

/// <summary>
/// Routes the switch login prompt into whatever surface should host it
/// (in-process floating overlay or cross-process named pipe). Callers in
/// Platform stay UI-framework-free by depending only on this abstraction.
/// </summary>
public interface ISwitchLoginPresenter
{
    /// <summary>
    /// Shows the login prompt and resolves once the user signs in, or
    /// returns <c>false</c> when the prompt was dismissed without signing in.
    /// If the underlying transport times out or is otherwise unavailable, it
    /// degrades to <c>false</c> rather than throwing.
    /// </summary>
    Task<bool> AuthenticateAsync(string description);

    /// <summary>Hides the prompt, e.g. when the triggering action was cancelled.</summary>
    void Dismiss();
}
