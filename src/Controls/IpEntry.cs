using System;

namespace ZalroRia.Controls;

/// <summary>
/// Represents an IP address entry with metadata for display in a ComboBox, including subnet relevance and source information.
/// </summary>
public sealed class IpEntry
{
    /// <summary>
    /// Initializes a new instance of the <see cref="IpEntry"/> class with the specified IP address and metadata.
    /// </summary>
    /// <param name="address">The IP address as a string.</param>
    /// <param name="isLastKnown">Indicates if this is the last known active IP address.</param>
    /// <param name="isSameSubnet">Indicates if this IP is on the same subnet as the current network.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="address"/> is null.</exception>
    public IpEntry(string address, bool isLastKnown, bool isSameSubnet)
    {
        // Null is rejected, but empty or malformed strings are stored unchanged; no address
        // parsing happens here.
        Address = address ?? throw new ArgumentNullException(nameof(address), "IP address cannot be null.");
        // Both flags are fixed at construction; changing one needs a new IpEntry.
        IsLastKnown = isLastKnown;
        // ToString returns Address, so a ComboBox with no template or DisplayMemberPath shows just
        // the address.
        IsSameSubnet = isSameSubnet;
    }

    /// <summary>
    /// Gets the IP address as a string.
    /// </summary>
    public string Address { get; }

    /// <summary>
    /// Gets a value indicating whether this is the last known active IP address (from settings or ARP).
    /// </summary>
    public bool IsLastKnown { get; }

    /// <summary>
    /// Gets a value indicating whether this IP is on the same subnet as the current network.
    /// </summary>
    public bool IsSameSubnet { get; }

    /// <summary>
    /// Returns the IP address string.
    /// </summary>
    /// <returns>The IP address.</returns>
    public override string ToString() => Address;
}
