namespace ZalroRia.SwitchUtils;

/// <summary>Default <see cref="ISwitchInstallState"/> implementation raising change events.</summary>
public sealed class SwitchInstallState : ISwitchInstallState
{
    private bool _isInstalling;

    /// <summary>Raised when <see cref="IsInstalling"/> is set to a different value.</summary>
    public event EventHandler? IsInstallingChanged;

    /// <summary>True while firmware install or flash is in progress (suppresses conflicting prompts).</summary>
    public bool IsInstalling
    {
        get => _isInstalling;
        set
        {
            // Setting the same value again raises no event, so handlers fire only on real
            // transitions.
            if (_isInstalling == value)
                return;

            _isInstalling = value;
            IsInstallingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
