using ZalroRia.PoeMcu.Communication;

namespace ZalroRia.Tests;

public class PoeMcuClientTests
{
    [Fact]
    public async Task PortPowerIsTheMsbLsbPairInTenthsOfAWatt()
    {
        var transport = new FakeTransport();
        transport.Registers[PoeRegisterMap.GetPortRegisterAddress(2, 8)] = 0x01;
        transport.Registers[PoeRegisterMap.GetPortRegisterAddress(2, 9)] = 0x2C;

        PoePowerReading reading = await new PoeMcuClient(transport).GetPortPowerAsync(2);

        Assert.Equal(30.0, reading.Watts, 3);
    }

    internal sealed class FakeTransport : IPoeMcuTransport
    {
        public byte[] Registers { get; } = new byte[256];
        public List<(byte Address, byte Value)> Writes { get; } = new();

        public ValueTask<byte> ReadRegisterAsync(byte registerAddress, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(Registers[registerAddress]);

        public ValueTask WriteRegisterAsync(byte registerAddress, byte value, CancellationToken cancellationToken = default)
        {
            Registers[registerAddress] = value;
            Writes.Add((registerAddress, value));
            return ValueTask.CompletedTask;
        }

        public bool IsDriverAvailable() => true;
    }
}
