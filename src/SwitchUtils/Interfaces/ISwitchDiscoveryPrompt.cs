/*
 * Declares an async prompt choosing among found IP strings, given the last known IP.
 */
using ZalroRia.SwitchUtils.Interfaces;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.Interfaces
{
  public interface ISwitchDiscoveryPrompt
  {
    Task<SwitchSelectionResult> SelectSwitchIpAsync(
        string[] ips, string lastKnownIp, CancellationToken ct);
  }
}
