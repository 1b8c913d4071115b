/*
 * Talks to the PoE controller's registers by opening the SPB driver device anew for every request.
 * Reads and writes both go through RoundTripAsync, which holds the shared semaphore for the whole
 * open, write, read and close. Transport failures reach callers as PoeMcuCommunicationException
 * carrying the register address.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.Utils;

namespace ZalroRia.PoeMcu.Communication;

/// <summary>
/// Register access through the PoE controller's SPB driver device. A read writes the register
/// address and reads back one byte; a write sends the address and the value. One round trip runs
/// at a time.
/// </summary>
public sealed class SpbDriverPoeMcuTransport : IPoeMcuTransport
{
    private const string DevicePath = @"\\.\SPBDRIVER";

    /// <summary>
    /// Capacity one: a second caller waits in WaitAsync until the first round trip's finally
    /// releases the slot.
    /// </summary>
    private readonly SemaphoreSlim _busLock = new(1, 1);

    public bool IsDriverAvailable()
    {
        try
        {
            // The handle is disposed at once; only whether the open succeeds matters.
            using var device = OpenDevice();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Log.Warn($"PoeMcu: driver device {DevicePath} cannot be opened: {ex.Message}");
            return false;
        }
    }

    public async ValueTask<byte> ReadRegisterAsync(byte registerAddress, CancellationToken cancellationToken = default)
    {
        byte[] value = new byte[1];
        await RoundTripAsync(new[] { registerAddress }, value, cancellationToken).ConfigureAwait(false);
        return value[0];
    }

    public ValueTask WriteRegisterAsync(byte registerAddress, byte value, CancellationToken cancellationToken = default)
        => RoundTripAsync(new[] { registerAddress, value }, null, cancellationToken);

    private async ValueTask RoundTripAsync(byte[] request, byte[]? response, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait, which never takes the slot, cannot
        // reach the Release in finally.
        await _busLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var device = OpenDevice();
            await device.WriteAsync(request, cancellationToken).ConfigureAwait(false);
            // A short read, such as 0 bytes for a one-byte read, counts as no answer; writes pass
            // null and skip the read.
            if (response != null && await device.ReadAsync(response, cancellationToken).ConfigureAwait(false) != response.Length)
                throw new PoeMcuCommunicationException($"No answer for register {request[0]}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are wrapped; cancellation passes through unchanged.
            throw new PoeMcuCommunicationException($"Register {request[0]} access failed.", ex);
        }
        finally
        {
            _busLock.Release();
        }
    }

    /// <summary>
    /// A buffer size of 1 turns off FileStream buffering, so each WriteAsync reaches the driver as
    /// one request.
    /// </summary>
    private static FileStream OpenDevice() => new(DevicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
}
