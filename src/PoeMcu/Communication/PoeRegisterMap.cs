using System;

namespace ZalroRia.PoeMcu.Communication;

/// <summary>
/// Each port owns a block of 16 registers (offsets 0 to 15), port 0 first; the shared power
/// policy register follows the port blocks at 144.
/// </summary>
public static class PoeRegisterMap
{
    public const int RegistersPerPort = 16;

    public const int PortCount = 8;

    public static byte GetPortRegisterAddress(int portIndex, int registerOffset)
    {
        if (portIndex < 0 || portIndex >= PortCount)
            throw new ArgumentOutOfRangeException(nameof(portIndex), portIndex, "PoE port index must be 0 to 7.");
        if (registerOffset < 0 || registerOffset >= RegistersPerPort)
            throw new ArgumentOutOfRangeException(nameof(registerOffset), registerOffset, "Register offset must be 0 to 15.");
        return (byte)(portIndex * RegistersPerPort + registerOffset);
    }
}
