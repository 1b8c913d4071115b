namespace ZalroRia.PoeMcu.Communication;

/// <summary>
/// What a port's powered device requested: its PoE class and that class's watts. None when no
/// classified device is on the port.
/// </summary>
public sealed record PoePortRequest
{
    public static PoePortRequest None { get; } = new();

    private PoePortRequest()
    {
    }

    public PoePortRequest(byte poeClass, double watts)
    {
        PoeClass = poeClass;
        Watts = watts;
    }

    public byte? PoeClass { get; }

    public double Watts { get; }
}
