/*
 * Defines the session and form-field records, the password length rule, and the policy that
 * decides whether a remote IP address may reach the office host. Classify returns Local, Lan, Vpn,
 * or null when the address is refused. Subnets are handled as 32-bit big-endian integers with
 * prefix masks. Validate returns a trimmed copy of the subnet list, while Classify parses the
 * stored entries again on each call and skips any entry that does not parse.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
namespace LegalDesk.Core;
public sealed record Session(long Id, string Username, LocalRole Role);
public sealed record Field(string Key, string Label, bool Required = false, string Kind = "text", string[]? Options = null, string? Reference = null);
public static class PasswordRules
{
    /// <summary>
    /// Length is the only rule: 12–256 characters, spaces, digits and symbols allowed, as every
    /// password screen tells the user.
    /// </summary>
    public static void Validate(string password)
    {
        // Null is refused as well. Length counts UTF-16 code units, so an emoji counts as two.
        if (password is null || password.Length is < 12 or > 256) throw new ArgumentException("Password must contain 12–256 characters.");
    }
}
/// <summary>
/// Which networks may reach the office host. VpnSubnets are private IPv4 CIDRs such as
/// 10.20.0.0/24.
/// </summary>
public sealed record WorkspaceAccessPolicy(WorkspaceAccessMode Mode, string[] VpnSubnets)
{
    /// <summary>
    /// In Local mode only loopback or the host's own address is accepted.
    /// </summary>
    public static WorkspaceAccessPolicy Default => new(WorkspaceAccessMode.Local, []);
    public WorkspaceAccessPolicy Validate()
    {
        if (!Enum.IsDefined(Mode)) throw new ArgumentException("Choose a supported access mode.");
        // A null list becomes empty. A null entry becomes "", which fails to parse, so the method
        // throws. The trimmed list goes only into the copy made by "with".
        var subnets = (VpnSubnets ?? []).Select(subnet => (subnet ?? "").Trim()).ToArray();
        foreach (var subnet in subnets)
            if (Subnet(subnet) is null) throw new ArgumentException($"{subnet} is not a private IPv4 subnet such as 10.20.0.0/24.");
        // Subnets given in other modes are kept, but Classify uses them only in Vpn mode.
        if (Mode == WorkspaceAccessMode.Vpn && subnets.Length == 0) throw new ArgumentException("Enter at least one private VPN client subnet.");
        return this with { VpnSubnets = subnets };
    }
    public static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4) return false;
        // Accepts the private IPv4 ranges 10/8, 172.16/12 and 192.168/16.
        return bytes[0] == 10 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) || (bytes[0] == 192 && bytes[1] == 168);
    }
    public UserAccessKind? Classify(IPAddress remote, IPAddress host, int prefixLength)
    {
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        if (host.IsIPv4MappedToIPv6) host = host.MapToIPv4();
        // This holds whatever the mode, so the host and loopback are always classed as Local.
        if (IPAddress.IsLoopback(remote) || remote.Equals(host)) return UserAccessKind.Local;
        if (Mode != WorkspaceAccessMode.Local && IsPrivate(remote) && Contains(host, prefixLength, remote)) return UserAccessKind.Lan;
        if (Mode == WorkspaceAccessMode.Vpn && (VpnSubnets ?? []).Select(Subnet).Any(s => s is { } net && Contains(net.Network, net.Prefix, remote))) return UserAccessKind.Vpn;
        return null;
    }
    /// <summary>
    /// Parses "a.b.c.d/n" with n from 8 to 32. The whole range, first and last address, must be
    /// private.
    /// </summary>
    private static (IPAddress Network, int Prefix)? Subnet(string? text)
    {
        var parts = (text ?? "").Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var network) || network.AddressFamily != AddressFamily.InterNetwork
            || !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var prefix) || prefix is < 8 or > 32) return null;
        var first = Bits(network) & Mask(prefix);
        var last = first | ~Mask(prefix);
        return IsPrivate(Address(first)) && IsPrivate(Address(last)) ? (Address(first), prefix) : null;
    }
    private static bool Contains(IPAddress network, int prefix, IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return address.AddressFamily == AddressFamily.InterNetwork && (Bits(address) & Mask(prefix)) == (Bits(network) & Mask(prefix));
    }
    /// <summary>
    /// C# uses only the low 5 bits of a uint shift count, so shifting by 32 would leave the value
    /// unchanged; prefix 0 is therefore handled separately. Mask(24) is 0xFFFFFF00.
    /// </summary>
    private static uint Mask(int prefix) => prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
    /// <summary>
    /// Reading big-endian makes the first octet the high byte, so the masks line up with dotted
    /// notation.
    /// </summary>
    private static uint Bits(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
    private static IPAddress Address(uint bits) { var bytes = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bytes, bits); return new(bytes); }
}
