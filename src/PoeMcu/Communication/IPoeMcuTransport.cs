/*
 * Declares byte-wide register reads and writes, each addressed by a one-byte register address,
 * plus a driver availability check.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.PoeMcu.Communication;

public interface IPoeMcuTransport
{
    ValueTask<byte> ReadRegisterAsync(
        byte registerAddress,
        CancellationToken cancellationToken = default);

    ValueTask WriteRegisterAsync(
        byte registerAddress,
        byte value,
        CancellationToken cancellationToken = default);

    bool IsDriverAvailable();
}
