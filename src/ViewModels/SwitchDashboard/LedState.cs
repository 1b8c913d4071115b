namespace ZalroRia.ViewModels.SwitchDashboard;

/// <summary>
/// Defines the visual state of the status LED.
/// </summary>
public enum LedState
{
    /// <summary>
    /// Solid green — switch online, communication OK.
    /// </summary>
    Green,

    /// <summary>
    /// Solid yellow / amber — camera search in progress or communication issue.
    /// </summary>
    Yellow,

    /// <summary>
    /// Blinking yellow / amber — diagnostic triggered.
    /// </summary>
    YellowBlinking
}
