/*
 * Translates per-port PoE operations into single-byte register reads and writes on the injected
 * transport. Each per-port method gets an address from PoeRegisterMap.GetPortRegisterAddress using
 * the port index and a fixed register offset, then makes one or two transport calls. The transport
 * is the only field, so calls share no cached state. Raw bytes are converted to and from the units
 * the view models use: watts, 1-8 priority ranks and the policy enum.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.PoeMcu.Communication
{
    /// <summary>
    /// Protocol-only client for one resolved MCU: knows the PoE register layout
    /// and nothing else (no emulators, no files, no UI). Every operation is a
    /// stateless, single-register round trip.
    /// </summary>
    public sealed class PoeMcuClient : IPoeMcuClient
    {
        /// <summary>
        /// Bit 0 of the control register (offset 0) is the enable flag. GetPortEnabledAsync reads
        /// it and SetPortEnabledAsync changes it.
        /// </summary>
        private const byte PowerControlEnableBit = 0b00000001;

        private readonly IPoeMcuTransport _transport;

        public PoeMcuClient(IPoeMcuTransport transport)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        /// <summary>Always 8.</summary>
        public int PortCount => 8;

        public bool IsDriverAvailable() => _transport.IsDriverAvailable();

        public async ValueTask<PoePowerReading> GetPortPowerAsync(int portIndex, CancellationToken cancellationToken = default)
        {
            // Power spans two registers: offset 8 holds the high byte and offset 9 the low byte,
            // read in that order.
            byte msbAddress = PoeRegisterMap.GetPortRegisterAddress(portIndex, 8);
            byte lsbAddress = PoeRegisterMap.GetPortRegisterAddress(portIndex, 9);
            byte msb = await _transport.ReadRegisterAsync(msbAddress, cancellationToken).ConfigureAwait(false);
            byte lsb = await _transport.ReadRegisterAsync(lsbAddress, cancellationToken).ConfigureAwait(false);
            // The bytes combine big-endian. For example, msb 0x01 and lsb 0x2C give the raw value
            // 300, which PoePowerReading receives unscaled.
            return new PoePowerReading((ushort)((msb << 8) | lsb));
        }

        public async ValueTask<bool> GetPortEnabledAsync(int portIndex, CancellationToken cancellationToken = default)
        {
            byte address = PoeRegisterMap.GetPortRegisterAddress(portIndex, 0);
            byte control = await _transport.ReadRegisterAsync(address, cancellationToken).ConfigureAwait(false);
            return (control & PowerControlEnableBit) != 0;
        }

        public async ValueTask SetPortEnabledAsync(int portIndex, bool enabled, CancellationToken cancellationToken = default)
        {
            // Read-modify-write preserves every bit this UI does not model (eg
            // vendor mode bits), and skips the bus round trip when the bit is
            // already where it should be.
            byte address = PoeRegisterMap.GetPortRegisterAddress(portIndex, 0);
            byte current = await _transport.ReadRegisterAsync(address, cancellationToken).ConfigureAwait(false);
            // Only bit 0 changes. For example, current 0b00000110 with enabled true gives
            // 0b00000111; with enabled false it stays 0b00000110, so nothing is written.
            byte requested = enabled
                ? (byte)(current | PowerControlEnableBit)
                : (byte)(current & ~PowerControlEnableBit);
            if (requested != current)
                await _transport.WriteRegisterAsync(address, requested, cancellationToken).ConfigureAwait(false);
        }

        public async ValueTask<int> GetPortPriorityAsync(int portIndex, CancellationToken cancellationToken = default)
        {
            byte address = PoeRegisterMap.GetPortRegisterAddress(portIndex, 15);
            byte register = await _transport.ReadRegisterAsync(address, cancellationToken).ConfigureAwait(false);
            // Offset 15 holds the priority field, and it is turned into a 1-8 display rank before
            // it leaves the client.
            return RegisterToPriorityDisplay(register);
        }

        public ValueTask SetPortPriorityAsync(int portIndex, int priorityDisplay, CancellationToken cancellationToken = default)
        {
            byte address = PoeRegisterMap.GetPortRegisterAddress(portIndex, 15);
            byte register = PriorityDisplayToRegister(priorityDisplay);
            // The write is returned directly with no read-back, so a caller that needs
            // confirmation reads the priority again.
            return _transport.WriteRegisterAsync(address, register, cancellationToken);
        }

        public async ValueTask<int> GetPortBudgetWattsAsync(int portIndex, CancellationToken cancellationToken = default)
        {
            byte address = PoeRegisterMap.GetPortRegisterAddress(portIndex, 11);
            // Offset 11 holds the budget in whole watts; the byte widens to an int in 0..255.
            return await _transport.ReadRegisterAsync(address, cancellationToken).ConfigureAwait(false);
        }

        public ValueTask SetPortBudgetWattsAsync(int portIndex, int watts, CancellationToken cancellationToken = default)
        {
            byte address = PoeRegisterMap.GetPortRegisterAddress(portIndex, 11);
            // Out-of-range input is clamped rather than rejected: -5 writes 0 and 300 writes 255.
            byte value = (byte)Math.Clamp(watts, 0, (int)byte.MaxValue);
            return _transport.WriteRegisterAsync(address, value, cancellationToken);
        }

        /// <summary>
        /// Register 0-7 maps to display 8-1: register 0 grants first. The
        /// register is a 3-bit field, so anything beyond 7 is clamped.
        /// </summary>
        private static int RegisterToPriorityDisplay(byte register) => 8 - Math.Clamp(register, (byte)0, (byte)7);

        /// <summary>
        /// This is the inverse of RegisterToPriorityDisplay: display 1 writes 7 and display 8
        /// writes 0. Ranks clamp first, so 0 writes 7 and 9 writes 0. Display 3 writes 5, which
        /// reads back as 3.
        /// </summary>
        private static byte PriorityDisplayToRegister(int display) => (byte)(8 - Math.Clamp(display, 1, 8));

        public async ValueTask<PoePowerPolicy> GetPowerPolicyAsync(CancellationToken cancellationToken = default)
        {
            // Register 144 is used directly, not through PoeRegisterMap, so the policy is one
            // setting shared by all ports.
            byte register = await _transport.ReadRegisterAsync(144, cancellationToken).ConfigureAwait(false);
            // The cast is unchecked, so a byte with no matching PoePowerPolicy member comes back
            // as that bare numeric enum value.
            return (PoePowerPolicy)register;
        }

        public ValueTask SetPowerPolicyAsync(PoePowerPolicy policy, CancellationToken cancellationToken = default)
            => _transport.WriteRegisterAsync(144, (byte)policy, cancellationToken);

        public async ValueTask<PoePortRequest> GetPortRequestedAsync(int portIndex, CancellationToken cancellationToken = default)
        {
            byte statusAddress = PoeRegisterMap.GetPortRegisterAddress(portIndex, 1);
            byte status = await _transport.ReadRegisterAsync(statusAddress, cancellationToken).ConfigureAwait(false);

            // Anything other than 0x10 means no classified PD on the port,
            // so nothing can be requested.
            if (status != 0x10)
                return PoePortRequest.None;

            byte classAddress = PoeRegisterMap.GetPortRegisterAddress(portIndex, 10);
            // The class register (offset 10) is read only after the status check passes, so a port
            // without a classified PD costs a single read.
            byte poeClass = await _transport.ReadRegisterAsync(classAddress, cancellationToken).ConfigureAwait(false);
            return new PoePortRequest(poeClass, ClassToWatts(poeClass));
        }

        /// <summary>
        /// Classes 0 and 3 both map to 15.4 W, and any class above 4 yields 0 W.
        /// </summary>
        private static double ClassToWatts(byte poeClass) => poeClass switch
        {
            0 => 15.4,
            1 => 4.0,
            2 => 7.0,
            3 => 15.4,
            4 => 30.0,
            _ => 0.0
        };
    }
}
