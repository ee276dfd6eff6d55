/*
 * Keeps a small JSON history of proven throughput in kbps for each network, keyed by a short hash
 * that identifies the network the machine is on. IdentifyNetwork picks an up, non-loopback,
 * non-tunnel interface with an IPv4 gateway, preferring the one Windows would route public traffic
 * through. It hashes that interface's id, gateway address, gateway MAC and DNS suffix. Lookup
 * reads the stored value for such an id. Save rewrites that entry, trims the history to the most
 * recently updated networks, and replaces the file through a temporary copy. A static lock
 * serializes these file reads and writes across every instance, whatever directory each one uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IceCandidates
{
    internal sealed class NetworkProbe
    {
        public const string HistoryFileName = "upload-history.json";
        public const int MaxNetworks = 20;
        public const string ProvenKbpsKey = "provenKbps";

        private readonly string historyPath;
        /// <summary>
        /// Static, so probes built for different directories still take this same lock.
        /// </summary>
        private static readonly object syncRoot = new();

        public NetworkProbe(string directory)
        {
            historyPath = Path.Combine(directory, HistoryFileName);
        }

        public string GetHistoryPath()
        {
            return historyPath;
        }

        /// <summary>
        /// Returns 0 for an empty id, a missing or unreadable file, a missing entry, a non-integer
        /// value or a value of zero or less, so 0 means no usable figure.
        /// </summary>
        public int Lookup(string networkId)
        {
            if (string.IsNullOrEmpty(networkId))
            {
                return 0;
            }

            lock (syncRoot)
            {
                if (LoadHistory()?["networks"]?[networkId]?[ProvenKbpsKey] is JsonValue value && value.TryGetValue<int>(out int kbps) && kbps > 0)
                {
                    return kbps;
                }

                return 0;
            }
        }

        /// <summary>
        /// Returns false for an empty id, a non-positive rate or any read, write or move failure,
        /// and true only after the history file has been replaced.
        /// </summary>
        public bool Save(string networkId, int kbps, DateTime updatedUtc)
        {
            if (string.IsNullOrEmpty(networkId) || kbps <= 0)
            {
                return false;
            }

            lock (syncRoot)
            {
                try
                {
                    // An unparsable history yields null here, so a new object is used and the old
                    // contents are dropped on write.
                    JsonObject root = LoadHistory() ?? new JsonObject();
                    JsonObject networks = root["networks"] as JsonObject;
                    if (networks == null)
                    {
                        networks = new JsonObject();
                        root["networks"] = networks;
                    }

                    // Replaces the whole entry, so any other fields stored for this network are
                    // dropped.
                    networks[networkId] = new JsonObject
                    {
                        [ProvenKbpsKey] = kbps,
                        ["updatedUtc"] = updatedUtc.ToString("o")
                    };

                    // Evicts the entry with the smallest timestamp text; for UTC times, round-trip
                    // "o" strings compare in time order under ordinal comparison, and entries
                    // without a timestamp sort as "" and go first. Adding a 21st network removes
                    // exactly one entry.
                    while (networks.Count > MaxNetworks)
                    {
                        string oldestKey = networks.OrderBy((KeyValuePair<string, JsonNode> entry) => entry.Value?["updatedUtc"]?.GetValue<string>() ?? "", StringComparer.Ordinal).First().Key;
                        networks.Remove(oldestKey);
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(historyPath));
                    // Writing a temporary file and then moving it over the target means a failed
                    // write leaves the previous history in place.
                    string tempPath = historyPath + ".tmp";
                    // UTF-8 without a byte-order mark.
                    File.WriteAllText(tempPath, root.ToJsonString((JsonSerializerOptions)null), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                    File.Move(tempPath, historyPath, overwrite: true);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns null for a missing file, a read error, invalid JSON or a top-level value that is
        /// not an object; callers hold the lock.
        /// </summary>
        private JsonObject LoadHistory()
        {
            try
            {
                if (!File.Exists(historyPath))
                {
                    return null;
                }

                return JsonNode.Parse(File.ReadAllText(historyPath)) as JsonObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string IdentifyNetwork()
        {
            try
            {
                int bestIndex = GetBestInterfaceIndex();
                var source = from x in from pair in (from nic in NetworkInterface.GetAllNetworkInterfaces()
                                                     where nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                                                     select (nic, nic.GetIPProperties()))
                                                     select (pair.nic, pair.Item2, Addr: pair.Item2.GatewayAddresses.Select((GatewayIPAddressInformation g) => g.Address).FirstOrDefault((IPAddress addr) => addr.AddressFamily == AddressFamily.InterNetwork && !addr.Equals(IPAddress.Any)))
                                               where x.Addr != null
                                               orderby (GetInterfaceIndex(x.Item2) != bestIndex) ? 1 : 0
                                               select x;
                var values = source.FirstOrDefault();
                // With no match, FirstOrDefault gives a default tuple whose items are null.
                if (values.Item1 == null || values.Item3 == null)
                {
                    return null;
                }

                // A missing MAC adds an empty field, so an id is still produced when ARP is
                // unavailable, such as off Windows.
                string text2 = GetGatewayMac(values.Item3) ?? "";
                string s = $"{values.Item1.Id}|{values.Item3}|{text2}|{values.Item2.DnsSuffix}";
                // First 8 bytes of SHA-256, giving 16 lowercase hex characters.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)), 0, 8).ToLowerInvariant();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetGatewayMac(IPAddress gateway)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            try
            {
                // ToUInt32 reads the network-order bytes in machine order, so the integer's memory
                // layout matches the address bytes that the native call reads.
                uint destIp = BitConverter.ToUInt32(gateway.GetAddressBytes(), 0);
                byte[] mac = new byte[6];
                int macLength = mac.Length;
                if (SendArp(destIp, 0u, mac, ref macLength) != 0 || macLength <= 0)
                {
                    return null;
                }

                // Math.Min guards against a reported length larger than the buffer.
                return Convert.ToHexString(mac, 0, Math.Min(macLength, mac.Length));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns -1 when the interface has no IPv4 properties or the query throws.
        /// </summary>
        private static int GetInterfaceIndex(IPInterfaceProperties properties)
        {
            try
            {
                return properties.GetIPv4Properties()?.Index ?? (-1);
            }
            catch (NetworkInformationException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns -1 off Windows or on any failure.
        /// </summary>
        private static int GetBestInterfaceIndex()
        {
            if (!OperatingSystem.IsWindows())
            {
                return -1;
            }

            try
            {
                // Asks Windows which interface would carry traffic to a public address; a nonzero
                // result is an error code.
                if (GetBestInterface(BitConverter.ToUInt32(IPAddress.Parse("8.8.8.8").GetAddressBytes(), 0), out uint index) != 0)
                {
                    return -1;
                }

                return (int)index;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface", ExactSpelling = true)]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
        private static extern int SendArp(uint destIp, uint srcIp, byte[] macAddr, ref int physAddrLen);
    }
}
