/*
 * The prompt is given the local IP, the mask and the switch IP, and a switch selection ends in one
 * of four outcomes.
 */
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.Interfaces
{
  public interface ISubnetMismatchPrompt
  {
    Task ShowAsync(string localIp, string mask, string switchIp, CancellationToken ct);
  }

  public enum SwitchSelectionOutcome
  {
    Selected,
    ContinueSearching,
    Cancelled,
    NoSelectionMade
  }
}
