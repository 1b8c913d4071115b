/*
 * Declares per-port access to the PoeMcu device: power readings, enabled state, priority, budget
 * in watts and requested power, each selected by an int port index. A power policy, a driver
 * availability check and PortCount cover the device as a whole. Every call returns a ValueTask and
 * accepts an optional cancellation token, defaulting to none.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.PoeMcu.Communication;

public interface IPoeMcuClient
{
    int PortCount { get; }

    bool IsDriverAvailable();

    ValueTask<PoePowerReading> GetPortPowerAsync(
        int portIndex,
        CancellationToken cancellationToken = default);

    ValueTask<bool> GetPortEnabledAsync(
        int portIndex,
        CancellationToken cancellationToken = default);

    ValueTask SetPortEnabledAsync(
        int portIndex,
        bool enabled,
        CancellationToken cancellationToken = default);

    ValueTask<int> GetPortPriorityAsync(
        int portIndex,
        CancellationToken cancellationToken = default);

    ValueTask SetPortPriorityAsync(
        int portIndex,
        int priorityDisplay,
        CancellationToken cancellationToken = default);

    ValueTask<int> GetPortBudgetWattsAsync(
        int portIndex,
        CancellationToken cancellationToken = default);

    ValueTask SetPortBudgetWattsAsync(
        int portIndex,
        int watts,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The policy is read and written without a port index, so it is device-wide in this contract.
    /// </summary>
    ValueTask<PoePowerPolicy> GetPowerPolicyAsync(
        CancellationToken cancellationToken = default);

    ValueTask SetPowerPolicyAsync(
        PoePowerPolicy policy,
        CancellationToken cancellationToken = default);

    ValueTask<PoePortRequest> GetPortRequestedAsync(
        int portIndex,
        CancellationToken cancellationToken = default);
}
