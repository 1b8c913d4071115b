/*
 * Tests PoeMcuClient against FakeTransport, an in-memory register file that records each write.
 * Each test presets raw bytes, calls the client, and reads back what it wrote. Port registers are
 * addressed through PoeRegisterMap.GetPortRegisterAddress with the same port and offset the client
 * uses, and PoePortViewModel is tested on top of the same client.
 */
using ZalroRia.PoeMcu.Communication;
using ZalroRia.PoeMcu.ViewModels;

namespace ZalroRia.Tests;

public class PoeMcuClientTests
{
    private static byte Register(int port, int offset) => PoeRegisterMap.GetPortRegisterAddress(port, offset);

    [Fact]
    public async Task PortPowerIsTheMsbLsbPairInTenthsOfAWatt()
    {
        var transport = new FakeTransport();
        // MSB 0x01 and LSB 0x2C form 0x012C, which is 300 tenths of a watt, so the reading must be
        // 30.0 W.
        transport.Registers[Register(2, 8)] = 0x01;
        transport.Registers[Register(2, 9)] = 0x2C;

        PoePowerReading reading = await new PoeMcuClient(transport).GetPortPowerAsync(2);

        // Port 2, offset 2 maps to address 34, which together with the range throws below fits
        // sixteen registers per port.
        Assert.Equal(34, Register(2, 2));
        Assert.Equal(30.0, reading.Watts, 3);
    }

    [Fact]
    public async Task EnableBitIsReadModifyWrittenAndSkippedWhenAlreadySet()
    {
        var transport = new FakeTransport();
        var client = new PoeMcuClient(transport);
        // Bit 0 is the enable bit; the other set bits must survive the read-modify-write.
        transport.Registers[Register(1, 0)] = 0b1010_0000;

        await client.SetPortEnabledAsync(1, true);
        Assert.Equal(0b1010_0001, transport.Registers[Register(1, 0)]);
        Assert.True(await client.GetPortEnabledAsync(1));

        // Enabling an already enabled port reads but does not write, so the write list still holds
        // only the first write.
        await client.SetPortEnabledAsync(1, true);
        Assert.Single(transport.Writes);

        await client.SetPortEnabledAsync(1, false);
        Assert.Equal(0b1010_0000, transport.Registers[Register(1, 0)]);
    }

    [Fact]
    public async Task PriorityDisplayIsTheReversedThreeBitRegister()
    {
        var transport = new FakeTransport();
        var client = new PoeMcuClient(transport);

        // Display priority 1 is stored as raw 7 and priority 12 as raw 0, so the display runs
        // opposite to the raw value and is limited to three bits.
        await client.SetPortPriorityAsync(0, 1);
        Assert.Equal(7, transport.Registers[Register(0, 15)]);
        await client.SetPortPriorityAsync(0, 12);
        Assert.Equal(0, transport.Registers[Register(0, 15)]);

        // A raw 200, beyond three bits, reads back as priority 1.
        transport.Registers[Register(0, 15)] = 200;
        Assert.Equal(1, await client.GetPortPriorityAsync(0));
    }

    [Fact]
    public async Task RequestedPowerFollowsTheDetectedClass()
    {
        var transport = new FakeTransport();
        var client = new PoeMcuClient(transport);

        // With every register zero the port requests nothing. Once offset 1 holds 0x10, the class
        // in offset 10 decides the watts: class 4 gives 30.0, class 0 gives 15.4 and class 6 gives
        // 0.0.
        Assert.Equal(PoePortRequest.None, await client.GetPortRequestedAsync(3));

        transport.Registers[Register(3, 1)] = 0x10;
        transport.Registers[Register(3, 10)] = 4;
        Assert.Equal(new PoePortRequest(4, 30.0), await client.GetPortRequestedAsync(3));

        transport.Registers[Register(3, 10)] = 0;
        Assert.Equal(15.4, (await client.GetPortRequestedAsync(3)).Watts);
        transport.Registers[Register(3, 10)] = 6;
        Assert.Equal(0.0, (await client.GetPortRequestedAsync(3)).Watts);
    }

    [Fact]
    public async Task BudgetIsClampedAndPolicyHasItsOwnRegister()
    {
        var transport = new FakeTransport();
        var client = new PoeMcuClient(transport);

        // The budget register holds one byte, so 300 W is clamped to 255 and a negative budget to
        // 0.
        await client.SetPortBudgetWattsAsync(5, 300);
        Assert.Equal(255, transport.Registers[Register(5, 11)]);
        await client.SetPortBudgetWattsAsync(5, -4);
        Assert.Equal(0, transport.Registers[Register(5, 11)]);

        // The power policy uses the global address 144 rather than a port register: RegisterBudget
        // is written as 2, and raw 1 reads as DetectedClass.
        await client.SetPowerPolicyAsync(PoePowerPolicy.RegisterBudget);
        Assert.Equal(2, transport.Registers[144]);
        transport.Registers[144] = 1;
        Assert.Equal(PoePowerPolicy.DetectedClass, await client.GetPowerPolicyAsync());

        // Port 8 and offset 16 are out of range and throw ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => PoeRegisterMap.GetPortRegisterAddress(8, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => PoeRegisterMap.GetPortRegisterAddress(0, 16));
    }

    [Fact]
    public async Task PortViewModelAppliesAToggleAndRejectsAnOutOfRangeBudget()
    {
        var transport = new FakeTransport();
        var client = new PoeMcuClient(transport);
        transport.Registers[Register(4, 11)] = 10;
        // LoadConfigAsync must succeed and pull the budget of 10 from the port's register before
        // the setters are tried.
        var port = new PoePortViewModel(client, 4, CancellationToken.None);
        Assert.True(await port.LoadConfigAsync());

        // Setting IsOn writes the enable bit at once, as the read through the client that follows
        // shows.
        port.IsOn = true;
        Assert.True(await client.GetPortEnabledAsync(4));
        Assert.True(port.IsOn);

        int writes = transport.Writes.Count;
        // A budget of 45 is rejected with no register write and the text falls back to the loaded
        // 10, while 12 is accepted and written.
        port.BudgetText = "45";
        Assert.Equal(writes, transport.Writes.Count);
        Assert.Equal("10", port.BudgetText);

        port.BudgetText = "12";
        Assert.Equal(12, transport.Registers[Register(4, 11)]);
    }

    internal sealed class FakeTransport : IPoeMcuTransport
    {
        /// <summary>
        /// 256 bytes cover every byte address, so any register the client names can be indexed.
        /// </summary>
        public byte[] Registers { get; } = new byte[256];
        /// <summary>
        /// Only writes are recorded, in order; reads go straight to Registers.
        /// </summary>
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
