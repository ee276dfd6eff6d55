using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

/// <summary>
/// Wake-on-LAN: wake a machine that is switched off and therefore unreachable.
///
/// The magic packet is sent as a segment-wide broadcast and as a directed broadcast on every IPv4 subnet this machine
/// is attached to, on every port tried, several times each.
///
/// Sending one does not say anything about whether the target woke.
/// </summary>
public static class WakeOnLan
{
    private const int DefaultPort = 9; // "discard" - the port the magic packet is conventionally sent to
    /// <summary>Patience to give a machine that was switched off and has just been woken.</summary>
    public const int BootPatienceMs = 120_000;
    /// <summary>Patience to give a machine that is not sharing and that was not woken recently.</summary>
    public const int RestartPatienceMs = 30_000;
    /// <summary>How long ago a wake may have been sent for the not-sharing handling to still give the boot patience.
    ///
    /// Five minutes, because a Windows 11 cold boot can itself approach two minutes before the agent is even
    /// reachable.</summary>
    public const int WakeRecentMs = 5 * 60_000;

    private static readonly object WokenLock = new();

    /// <summary>
    /// The instant (<c>Environment.TickCount64</c>) a Wake on LAN packet was last sent to the host with
    /// each normalized host id. A host woken recently has real boot time in front of it; the
    /// screenshots panel consults this to tell "off, still booting" apart from "off and never waking".
    /// </summary>
    private static readonly Dictionary<string, long> WokenAt = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Conventional ports tried on top of whatever was asked for: 9 is traditionally "discard", 7 "echo".</summary>
    private static readonly int[] ConventionalPorts = [9, 7];

    /// <summary>Packets sent per target. UDP broadcast has no acknowledgement and NICs drop frames, so a single lost
    /// packet would mean the machine simply never wakes. Three identical frames cost microseconds.</summary>
    private const int Repeats = 3;

    /// <summary>Remember that a Wake on LAN packet was sent to hostId at nowMs. Deliberately not persisted:
    /// the only question it ever answers is "was this done moments ago", and a stale record across a restart of this
    /// process would make the machine promise remote reachability it does not have.</summary>
    public static void NoteWakeSent(string hostId, long nowMs)
    {
        string key = HostKey(hostId);
        if (key.Length == 0)
        {
            return;
        }

        lock (WokenLock)
        {
            WokenAt[key] = nowMs;
        }
    }

    /// <summary>How long ago, in milliseconds, a wake was last sent to hostId, or null when none has
    /// been sent in this process.</summary>
    public static long? SinceWakeMs(string hostId, long nowMs)
    {
        string key = HostKey(hostId);
        if (key.Length == 0)
        {
            return null;
        }

        lock (WokenLock)
        {
            // nowMs must come from the same clock as the noted time; an earlier nowMs yields a
            // negative value, which NotSharingPatienceMs treats as not recent.
            return WokenAt.TryGetValue(key, out long wokeAt) ? nowMs - wokeAt : null;
        }
    }

    /// <summary>Patience for a box that is unreachable and not sharing.
    ///
    /// A box woken within <see cref="WakeRecentMs"/> gets the full <see cref="BootPatienceMs"/>; any other box gets
    /// <see cref="RestartPatienceMs"/>.</summary>
    public static int NotSharingPatienceMs(long? sinceWakeMs) =>
        sinceWakeMs is >= 0 and < WakeRecentMs ? BootPatienceMs : RestartPatienceMs;

    /// <summary>
    /// Keeps only letters and digits, so "Box-01" and "box 01" map to the same key (compared
    /// case-insensitively); an id with none of them gives an empty key, which is never stored or
    /// looked up.
    /// </summary>
    internal static string HostKey(string? hostId) =>
        new(hostId?.Where(char.IsLetterOrDigit).ToArray() ?? []);

    /// <summary>Drop remembered wakes. Test seam, so a test is not ordered against ones that ran before it.</summary>
    internal static void ForgetWakes()
    {
        lock (WokenLock)
        {
            WokenAt.Clear();
        }
    }

    /// <summary>
    /// Accepts the usual ways an Ethernet address is written - colons, dashes, dots or nothing at all - in any letter
    /// case, and returns the 6 bytes, or null if what it was given is not a MAC address. Never throws.
    /// </summary>
    public static byte[]? ParseMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            return null;
        }

        // Non-hex characters are discarded rather than rejected, so any separator works, but so
        // does stray text as long as exactly 12 hex digits remain.
        string hex = new(mac.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length != 12)
        {
            return null;
        }

        var bytes = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            // Cannot fail after the filter above, since every pair is two hex digits; kept so the
            // method stays throw-free.
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, null, out bytes[i]))
            {
                return null;
            }
        }
        return bytes;
    }

    /// <summary>The conventional upper-case, colon-separated spelling, regardless of how it was entered.</summary>
    public static string? NormalizeMac(string? mac)
    {
        byte[]? bytes = ParseMac(mac);
        return bytes is null ? null : string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Send a magic packet for <paramref name="mac"/> on <paramref name="port"/> and the conventional ports.
    ///
    /// Kept separate from the receipt Send returns because some callers only care whether a datagram left at all.
    /// </summary>
    public static bool SendMagicPacket(string? mac, int port = DefaultPort) =>
        Send(mac, port).AnySent;

    /// <summary>
    /// Sends the magic packet on every port tried (<paramref name="port"/> first)
    /// and on every subnet this machine can currently reach - and says what it did.
    ///
    /// Whether the packet arrived cannot be detected, so this always does all of it.
    /// </summary>
    public static WakeResult Send(string? mac, int port = DefaultPort)
    {
        byte[]? bytes = ParseMac(mac);
        if (bytes is null)
        {
            // An unparseable MAC sends nothing and yields AnySent false; callers cannot tell it
            // apart from every send failing.
            return new WakeResult(0, Array.Empty<string>(), 0);
        }

        byte[] payload = BuildMagicPacket(bytes);
        // Ports are tried requested port first, then 9 and 7, with no duplicate: asking for 9
        // gives [9, 7], asking for 4000 gives [4000, 9, 7].
        int[] ports = ConventionalPorts.Contains(port) ? ConventionalPorts : ConventionalPorts.Prepend(port).ToArray();

        int datagrams = 0;
        int directed = 0;
        var targets = new List<string>();

        // A destination counts only when at least one of its Repeats sends succeeded;
        // DirectedBroadcasts counts destinations, not datagrams, so one subnet on three ports adds
        // 3 to it and up to 9 to Datagrams.
        void fire(IPEndPoint destination, IPAddress? bindAddress, bool isDirected)
        {
            int count = 0;
            for (int i = 0; i < Repeats; i++)
            {
                if (TrySend(payload, destination, bindAddress))
                {
                    count++;
                }
            }
            if (count == 0)
            {
                return;
            }
            datagrams += count;
            if (isDirected)
            {
                directed++;
            }
            string label = $"{destination.Address}:{destination.Port}" +
                           (bindAddress == null ? string.Empty : $" via {bindAddress}");
            // The label includes the local address, so two adapters on the same subnet give two
            // entries while the same pair seen twice gives one.
            if (!targets.Contains(label))
            {
                targets.Add(label);
            }
        }

        foreach (int p in ports)
        {
            // Once per port as a segment-wide broadcast, leaving through the network stack's choice of adapter.
            fire(new IPEndPoint(IPAddress.Broadcast, p), null, false);

            // Once per port and attached subnet as a directed broadcast, leaving from that subnet's own address.
            foreach ((IPAddress nic, IPAddress broadcast) in EnumerateIpv4Broadcasts())
            {
                fire(new IPEndPoint(broadcast, p), nic, true);
            }
        }

        return new WakeResult(datagrams, targets, directed);
    }

    /// <summary>Six 0xFF bytes followed by the MAC address sixteen times.</summary>
    internal static byte[] BuildMagicPacket(byte[] mac)
    {
        // 6 bytes of 0xFF plus 16 copies of the 6-byte MAC: 6 + 16 × 6 = 102 bytes.
        var packet = new byte[102];
        for (int i = 0; i < 6; i++)
        {
            packet[i] = 0xFF;
        }
        for (int i = 0; i < 16; i++)
        {
            Array.Copy(mac, 0, packet, 6 + i * 6, 6);
        }
        return packet;
    }

    /// <summary>What actually left, and where it was addressed to.</summary>
    /// <param name="Datagrams">Datagrams that were handed to the network stack without error.</param>
    /// <param name="Targets">The destinations they were addressed to, one entry per distinct destination and local address.</param>
    /// <param name="DirectedBroadcasts">How many of those targets were some NIC's own subnet address as opposed to the
    /// all-one segment flood.</param>
    public sealed record WakeResult(int Datagrams, IReadOnlyList<string> Targets, int DirectedBroadcasts)
    {
        public bool AnySent => Datagrams > 0;
    }

    /// <summary>
    /// One packet to one destination, from one local address or - when <paramref name="bindAddress"/> is null - the network stack's choice.
    ///
    /// Any socket failure returns false, so a packet that never left is not counted.
    /// </summary>
    private static bool TrySend(byte[] payload, IPEndPoint destination, IPAddress? bindAddress)
    {
        try
        {
            // A fresh socket per packet lets each one bind to a different local address;
            // EnableBroadcast is needed or sends to broadcast addresses fail.
            using var socket = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            if (bindAddress != null)
            {
                // Port 0 lets the stack choose any free source port; binding to the adapter's
                // address makes the directed broadcast leave through that subnet.
                socket.Client.Bind(new IPEndPoint(bindAddress, 0));
            }
            socket.Send(payload, payload.Length, destination);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Every IPv4 subnet this machine is currently attached to, as the address the packet leaves from and that subnet's
    /// broadcast address. Read fresh on each call: the set of attached networks really can change underneath a run.</summary>
    private static IEnumerable<(IPAddress Nic, IPAddress Broadcast)> EnumerateIpv4Broadcasts()
    {
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            // If adapters cannot be listed, only the segment-wide broadcasts go out.
            yield break;
        }

        foreach (NetworkInterface nic in interfaces)
        {
            // Adapters that are down or loopback cannot reach the target's LAN, so they get no
            // directed broadcast.
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            UnicastIPAddressInformationCollection unicast;
            try
            {
                unicast = nic.GetIPProperties().UnicastAddresses;
            }
            catch
            {
                continue; // An adapter that disappears between enumeration and this read is simply skipped.
            }

            foreach (UnicastIPAddressInformation address in unicast)
            {
                if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                // Addresses without a mask yield no broadcast and are skipped, not sent to.
                IPAddress? broadcast = ComputeBroadcast(address.Address, address.IPv4Mask);
                if (broadcast != null)
                {
                    yield return (address.Address, broadcast);
                }
            }
        }
    }

    /// <summary>The broadcast address is the network's host bits all set, computed from the address and its mask.</summary>
    private static IPAddress? ComputeBroadcast(IPAddress address, IPAddress? mask)
    {
        if (mask == null)
        {
            return null;
        }
        byte[] host = address.GetAddressBytes();
        byte[] net = mask.GetAddressBytes();
        if (host.Length != 4 || net.Length != 4)
        {
            return null;
        }
        var broadcast = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            broadcast[i] = (byte)(host[i] | ~net[i]);
        }
        return new IPAddress(broadcast);
    }

    /// <summary>This box's hardware addresses, so the customer no longer has to type them by hand.</summary>
    /// <remarks>
    /// Forwards to the shared <see cref="NetworkAdapters"/> read, where the derivation lives.
    /// </remarks>
    public static IReadOnlyList<string> GetLocalMacAddresses() => NetworkAdapters.GetLocalMacAddresses();
}
