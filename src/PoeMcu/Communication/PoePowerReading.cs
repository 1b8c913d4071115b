namespace ZalroRia.PoeMcu.Communication;

/// <summary>
/// A port's power as the MCU reports it: a 16-bit raw value in tenths of a watt
/// (0x01, 0x2C gives 300, that is 30.0 W).
/// </summary>
public readonly record struct PoePowerReading(ushort RawValue)
{
    public double Watts => RawValue / 10.0;
}
