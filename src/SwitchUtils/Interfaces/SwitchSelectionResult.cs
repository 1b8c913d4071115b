/*
 * Immutable result of choosing a switch: the outcome and, optionally, its IP address.
 */
namespace ZalroRia.SwitchUtils.Interfaces
{
    public sealed class SwitchSelectionResult
    {
        public SwitchSelectionOutcome Outcome { get; init; }
        public string? SelectedIp { get; init; }
    }
}
