/*
 * Finds servers on the local IPv4 network with multicast DNS and turns the replies into
 * ServerEntry values. DiscoverAllAsync opens one UDP socket for each usable IPv4 address. It
 * starts one receive loop per socket, and every loop feeds its packets into a single shared
 * ResponseCollector. The query is sent twice; then the sockets are closed and the collector builds
 * the results. The collector keeps PTR, SRV, TXT and A data under one lock, so records from
 * different packets and sockets are joined only when BuildInstances runs. DnsMessage parses reply
 * bytes within fixed limits, and BuildDnsQuery writes the single question that is sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Strings;

namespace App.Licensing
{
    internal static class MdnsScanner
    {
        internal const string ServiceType = "_dictai._tcp.local.";
        internal const int MulticastPort = 5353;
        /// <summary>
        /// Destination of every query, parsed once from a string-table value and paired with
        /// MulticastPort in Send.
        /// </summary>
        private static readonly IPAddress MulticastAddress = IPAddress.Parse(StringTable.GetString1124());
        /// <summary>
        /// ProcessPacket drops any packet longer than this before parsing.
        /// </summary>
        internal const int MaxPacketSize = 9000;
        /// <summary>
        /// Parser limits. MaxLabels caps the steps ReadName takes through one name, and MaxRecords
        /// caps answer, authority and additional records together. TryParse rejects a header that
        /// declares more than MaxQuestions questions, and the TXT limits bound how much each TXT
        /// record keeps.
        /// </summary>
        private const int MaxLabels = 128;
        private const int MaxRecords = 256;
        private const int MaxQuestions = 64;
        private const int MaxTxtEntries = 64;
        private const int MaxTxtKeyLength = 64;
        private const int MaxTxtEntryLength = 512;
        private const int DnsHeaderLength = 12;
        private const int DnsResponseFlag = 0x8000;
        private const int RecordTypeA = 1;
        private const int RecordTypePtr = 12;
        private const int RecordTypeTxt = 16;
        private const int RecordTypeSrv = 33;
        /// <summary>
        /// High bit of the question class, sent with DnsClassInternet as 0x8001. Multicast DNS
        /// treats this bit as a request for a unicast reply.
        /// </summary>
        private const int QuestionClassMask = 0x8000;
        private const int DnsClassInternet = 1;

        /// <summary>
        /// Returns the first entry of DiscoverAllAsync, which is the one that sorts first by
        /// display name and then by URL, or null if nothing qualified.
        /// </summary>
        public static async Task<ServerEntry> DiscoverFirstAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var devices = await DiscoverAllAsync(timeout, cancellationToken).ConfigureAwait(false);
            return devices.Count == 0 ? null : devices[0];
        }

        /// <summary>
        /// Clamps the timeout to (0, 10] seconds, where zero or a negative value becomes 3 seconds.
        /// With 3 seconds, the first query goes out at once and the second after 650 ms, followed
        /// by a further 2350 ms of listening. With 400 ms the remaining time is negative, so
        /// listening ends after the 650 ms pause. Cancellation by the caller shortens the wait but
        /// still returns whatever was collected.
        /// </summary>
        public static async Task<IList<ServerEntry>> DiscoverAllAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (timeout <= TimeSpan.Zero) timeout = TimeSpan.FromSeconds(3);
            if (timeout > TimeSpan.FromSeconds(10)) timeout = TimeSpan.FromSeconds(10);

            var clients = CreateClients();
            // With no usable interface address, no socket exists to send on, so the result is an
            // empty list rather than an error.
            if (clients.Count == 0) return new List<ServerEntry>();
            var state = new ResponseCollector();
            // Linked to the caller's token so the loops stop on either caller cancellation or the
            // finally block below.
            var loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var tasks = new List<Task>();
            try
            {
                foreach (var client in clients)
                {
                    var capturedClient = client;
                    // Each receive loop runs on the thread pool and shares the single collector,
                    // which serialises updates with its own lock.
                    tasks.Add(Task.Run(() => RunLoopAsync(capturedClient, state, loopCts.Token)));
                }
                // The loops are started before the first send so that replies arriving immediately
                // are not missed.
                Send(clients);
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(650), cancellationToken).ConfigureAwait(false);
                    Send(clients);
                    var second = timeout - TimeSpan.FromMilliseconds(650);
                    if (second > TimeSpan.Zero) await Task.Delay(second, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation is not an error.
                }
            }
            finally
            {
                // Cancelling alone does not end a pending ReceiveAsync, so closing each socket is
                // what makes RunLoopAsync leave via ObjectDisposedException or SocketException.
                loopCts.Cancel();
                foreach (var client in clients)
                {
                    try { client.Close(); } catch (Exception) { }
                }
            }
            // The loop tasks are not awaited. The result is the collector's state at this moment,
            // so late packets that are still being processed may or may not be included.
            return state.BuildInstances();
        }

        /// <summary>
        /// Parses one captured packet as if it had arrived from remote, applying the same filters
        /// as live discovery.
        /// </summary>
        internal static ServerEntry ParseFirstResponse(byte[] packet, IPAddress remote)
        {
            var accumulator = new ResponseCollector();
            accumulator.ProcessPacket(packet, remote);
            return accumulator.GetFirst();
        }

        /// <summary>
        /// Feeds all packets into one collector, so PTR, SRV, TXT and A records split across
        /// packets still combine. Every packet is credited to the same remote address, and a null
        /// sequence gives an empty list.
        /// </summary>
        internal static IList<ServerEntry> ParseResponses(IEnumerable<byte[]> packets, IPAddress remote)
        {
            var accumulator = new ResponseCollector();
            if (packets != null)
            {
                foreach (var packet in packets) accumulator.ProcessPacket(packet, remote);
            }
            return accumulator.BuildInstances();
        }

        internal static byte[] GetQueryPacket()
        {
            return BuildDnsQuery();
        }

        /// <summary>
        /// Creates one client for each IPv4 unicast address on an interface that is up, is not
        /// loopback or tunnel, and supports IPv4. An interface that throws while being inspected is
        /// skipped without stopping the scan of the others. If the interface list itself cannot be
        /// read, the result is empty.
        /// </summary>
        private static List<UdpClient> CreateClients()
        {
            var clients = new List<UdpClient>();
            NetworkInterface[] interfaces;
            try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
            catch (Exception) { return clients; }
            for (int i = 0; i < interfaces.Length; i++)
            {
                var nic = interfaces[i];
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    if (!nic.Supports(NetworkInterfaceComponent.IPv4)) continue;
                    foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address.Address)) continue;
                        var client = CreateClient(address.Address);
                        if (client != null) clients.Add(client);
                    }
                }
                catch (Exception) { }
            }
            return clients;
        }

        /// <summary>
        /// Binds to the given local address on an ephemeral port, and directs outgoing multicast
        /// out of that same address with a TTL of 255. No multicast group is joined, so this socket
        /// receives only datagrams sent to its own port. On any failure the half-built client is
        /// closed and null is returned, which CreateClients simply leaves out.
        /// </summary>
        private static UdpClient CreateClient(IPAddress address)
        {
            UdpClient client = null;
            try
            {
                client = new UdpClient(AddressFamily.InterNetwork);
                client.ExclusiveAddressUse = false;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                if (!TryBindAny(client, address, 0))
                {
                    client.Close();
                    return null;
                }
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                return client;
            }
            catch (Exception)
            {
                if (client != null) { try { client.Close(); } catch (Exception) { } }
                return null;
            }
        }

        /// <summary>
        /// Binds to the exact preferred address and port, with port 0 letting the system choose
        /// one. A failed bind is reported as false, not thrown.
        /// </summary>
        private static bool TryBindAny(UdpClient client, IPAddress preferredAddress, int port)
        {
            try
            {
                client.Client.Bind(new IPEndPoint(preferredAddress, port));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each call builds a fresh query. A send error on one socket is ignored so that the other
        /// interfaces still get the query.
        /// </summary>
        private static void Send(IList<UdpClient> clients)
        {
            byte[] query = BuildDnsQuery();
            var endpoint = new IPEndPoint(MulticastAddress, MulticastPort);
            for (int i = 0; i < clients.Count; i++)
            {
                try { clients[i].Send(query, query.Length, endpoint); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Gathers records from every packet in a discovery run. The dictionaries are keyed by
        /// owner name without its trailing dot and compared case-insensitively, so "Name." and
        /// "name" meet under one key. All reads and writes take syncRoot because the receive loops
        /// run in parallel.
        /// </summary>
        private sealed class ResponseCollector
        {
            private readonly object syncRoot = new object();
            private readonly HashSet<string> ptrTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, ServiceEndpoint> services = new Dictionary<string, ServiceEndpoint>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, Dictionary<string, string>> txtRecords = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, HashSet<string>> aRecords = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Maps each PTR target to the address of the host that sent it. The last packet to
            /// name a target wins.
            /// </summary>
            private readonly Dictionary<string, string> senderAddresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public void ProcessPacket(byte[] packet, IPAddress remote)
            {
                // Size is checked before parsing: packets shorter than a DNS header or longer than
                // MaxPacketSize are dropped, and so are queries (messages without the response
                // bit).
                if (packet == null || packet.Length < DnsHeaderLength || packet.Length > MaxPacketSize) return;
                DnsMessage message;
                try
                {
                    if (!DnsMessage.TryParse(packet, out message) || !message.IsResponse) return;
                    lock (syncRoot)
                    {
                        for (int i = 0; i < message.Records.Count; i++)
                        {
                            var record = message.Records[i];
                            string owner = TrimDot(record.Name);
                            // A PTR record counts only when its owner matches the queried service
                            // name. SRV, TXT and A records are kept for any owner, and only those
                            // reachable from a kept PTR target are ever used.
                            if (record.Type == RecordTypePtr && NameEquals(owner, StringTable.GetString1123()))
                            {
                                string target = TrimDot(record.Target);
                                if (target.Length > 0)
                                {
                                    ptrTargets.Add(target);
                                    if (remote != null) senderAddresses[target] = remote.ToString();
                                }
                            }
                            else if (record.Type == RecordTypeSrv)
                            {
                                // A later SRV or TXT record for the same owner replaces the
                                // earlier one, while A records for an owner accumulate into a set.
                                services[owner] = new ServiceEndpoint(TrimDot(record.Target), record.Port);
                            }
                            else if (record.Type == RecordTypeTxt)
                            {
                                txtRecords[owner] = record.Properties;
                            }
                            else if (record.Type == RecordTypeA && record.Address != null)
                            {
                                HashSet<string> addresses;
                                if (!aRecords.TryGetValue(owner, out addresses))
                                {
                                    addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    aRecords[owner] = addresses;
                                }
                                addresses.Add(record.Address.ToString());
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // The UDP receive loop must continue even if a malformed
                    // packet slips through the DNS parser.
                }
            }

            /// <summary>
            /// Same ordering as BuildInstances, so the first entry is the one with the
            /// alphabetically first display name.
            /// </summary>
            public ServerEntry GetFirst()
            {
                var results = BuildInstances();
                return results.Count == 0 ? null : results[0];
            }

            /// <summary>
            /// A PTR target becomes an entry only when every check passes. It needs an SRV record
            /// with port 1 to 65535 and a TXT record. The TXT record must carry one of two accepted
            /// values for one key and the role that belongs to that value, and a further TXT key
            /// must not equal the first accepted value. The path must survive CanonicalName, and
            /// ResolveHost must yield an address in a LAN range. The URL is built from a
            /// string-table prefix, the host, a separator, the port and the path. A URL already
            /// emitted is skipped, and the list is sorted by display name, then URL.
            /// </summary>
            public List<ServerEntry> BuildInstances()
            {
                lock (syncRoot)
                {
                    var devices = new List<ServerEntry>();
                    var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string serviceName in ptrTargets)
                    {
                        ServiceEndpoint service;
                        if (!services.TryGetValue(serviceName, out service)) continue;
                        if (service.Port < 1 || service.Port > 65535) continue;
                        Dictionary<string, string> txt;
                        if (!txtRecords.TryGetValue(serviceName, out txt)) continue;
                        if (GetTxt(txt, StringTable.GetString1304()) != StringTable.GetString634() && GetTxt(txt, StringTable.GetString1304()) != StringTable.GetString745()) continue;
                        string role = GetTxt(txt, StringTable.GetString2801());
                        bool serverRole = GetTxt(txt, StringTable.GetString1304()) == StringTable.GetString634() && role == StringTable.GetString1121()
                            || GetTxt(txt, StringTable.GetString1304()) == StringTable.GetString745() && role == StringTable.GetString1113();
                        if (!serverRole || GetTxt(txt, StringTable.GetString4627()).Equals(StringTable.GetString634(), StringComparison.Ordinal)) continue;
                        string transportPath = CanonicalName(GetTxt(txt, StringTable.GetString627()));
                        if (transportPath == null) continue;
                        string host = ResolveHost(serviceName, service.Host);
                        IPAddress hostAddress;
                        if (host == null || !IPAddress.TryParse(host, out hostAddress) || !MdnsScanner.IsPrivateLanAddress(hostAddress)) continue;
                        string url = StringTable.GetString1884() + host + StringTable.GetString1122() + service.Port.ToString(CultureInfo.InvariantCulture) + transportPath;
                        string displayName = GetTxt(txt, StringTable.GetString2172());
                        // Without a display name in TXT, the service instance name is used with
                        // the service-type suffix removed.
                        if (displayName.Length == 0) displayName = StripServiceSuffix(serviceName);
                        if (emitted.Add(url)) devices.Add(new ServerEntry(url, displayName, GetTxt(txt, StringTable.GetString1006()), role, serviceName));
                    }
                    devices.Sort(delegate(ServerEntry left, ServerEntry right)
                    {
                        int byName = string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase);
                        return byName == 0 ? string.Compare(left.Url, right.Url, StringComparison.OrdinalIgnoreCase) : byName;
                    });
                    return devices;
                }
            }

            /// <summary>
            /// A missing key, a null value or a null dictionary all give an empty string, so
            /// callers can compare without null checks. Values are trimmed.
            /// </summary>
            private static string GetTxt(IDictionary<string, string> txt, string key)
            {
                string value;
                return txt != null && txt.TryGetValue(key, out value) && value != null ? value.Trim() : string.Empty;
            }

            private string ResolveHost(string serviceName, string srvHost)
            {
                HashSet<string> addresses;
                string sender;
                bool hasAddresses = aRecords.TryGetValue(srvHost, out addresses) && addresses.Count > 0;
                bool hasSender = senderAddresses.TryGetValue(serviceName, out sender);
                IPAddress held;
                if (hasSender && IPAddress.TryParse(sender, out held) && MdnsScanner.IsPrivateLanAddress(held) && (!hasAddresses || addresses.Contains(sender))) return sender;
                if (hasAddresses)
                {
                    var ordered = new List<string>(addresses);
                    ordered.Sort(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        if (IPAddress.TryParse(ordered[i], out held) && MdnsScanner.IsPrivateLanAddress(held)) return ordered[i];
                    }
                    return null;
                }
                return hasSender && IPAddress.TryParse(sender, out held) && MdnsScanner.IsPrivateLanAddress(held) ? sender : null;
            }

            /// <summary>
            /// Normalises the advertised path. A blank value falls back to a string-table default.
            /// The path is rejected (null) if it does not start with the required prefix, contains
            /// a space, tab, CR or LF, or contains either of two disallowed substrings.
            /// </summary>
            private static string CanonicalName(string value)
            {
                string title = string.IsNullOrWhiteSpace(value) ? StringTable.GetString904() : value.Trim();
                if (!title.StartsWith(StringTable.GetString636(), StringComparison.Ordinal) || title.IndexOfAny(new char[] { '\r', '\n', ' ', '\t' }) >= 0 || title.Contains(StringTable.GetString835()) || title.Contains(StringTable.GetString4524())) return null;
                return title;
            }

            private static string StripServiceSuffix(string value)
            {
                string suffix = StringTable.GetString62() + StringTable.GetString1123().TrimEnd('.');
                return value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? value.Substring(0, value.Length - suffix.Length) : value;
            }
        }

        /// <summary>
        /// SRV data kept per service instance: the target host without its trailing dot, and the
        /// port.
        /// </summary>
        private sealed class ServiceEndpoint
        {
            public ServiceEndpoint(string host, int port) { Host = host; Port = port; }
            public string Host { get; private set; }
            public int Port { get; private set; }
        }

        private sealed class DnsMessage
        {
            public DnsMessage() { Records = new List<DnsRecord>(); }
            public bool IsResponse { get; private set; }
            public List<DnsRecord> Records { get; private set; }

            /// <summary>
            /// Reads the six 16-bit header fields in order: id, flags, question count and three
            /// record counts. The id is not used afterwards. Questions are read only to move past
            /// them. A single malformed question or record rejects the whole message, so one packet
            /// never yields partial records.
            /// </summary>
            public static bool TryParse(byte[] data, out DnsMessage message)
            {
                message = null;
                if (data == null || data.Length < DnsHeaderLength) return false;
                int offset = 0;
                int id, flags, q, an, ns, ar;
                if (!ReadUInt16(data, ref offset, out id) || !ReadUInt16(data, ref offset, out flags) ||
                    !ReadUInt16(data, ref offset, out q) || !ReadUInt16(data, ref offset, out an) ||
                    !ReadUInt16(data, ref offset, out ns) || !ReadUInt16(data, ref offset, out ar))
                    return false;
                if (q > MaxQuestions || an + ns + ar > MaxRecords) return false;
                for (int i = 0; i < q; i++)
                {
                    string ignored;
                    int type, klass;
                    if (!ReadName(data, ref offset, out ignored) || !ReadUInt16(data, ref offset, out type) || !ReadUInt16(data, ref offset, out klass)) return false;
                }
                var result = new DnsMessage();
                result.IsResponse = (flags & DnsResponseFlag) != 0;
                int records = an + ns + ar;
                for (int i = 0; i < records; i++)
                {
                    DnsRecord record;
                    if (!ReadRecord(data, ref offset, out record)) return false;
                    if (record != null) result.Records.Add(record);
                }
                message = result;
                return true;
            }

            /// <summary>
            /// Reads the name, type, class, TTL and data length, then decodes only the kinds used
            /// here. Class and TTL are discarded. Whatever is decoded, offset ends at the end of
            /// the record's data, so an unknown type or a short TXT parse does not throw off the
            /// next record.
            /// </summary>
            private static bool ReadRecord(byte[] data, ref int offset, out DnsRecord record)
            {
                record = null;
                string name;
                int type, klass, length;
                long ttl;
                if (!ReadName(data, ref offset, out name) || !ReadUInt16(data, ref offset, out type) ||
                    !ReadUInt16(data, ref offset, out klass) || !ReadUInt32(data, ref offset, out ttl) ||
                    !ReadUInt16(data, ref offset, out length))
                    return false;
                if (length < 0 || offset + length > data.Length) return false;
                int rdataStart = offset;
                int rdataEnd = rdataStart + length;
                record = new DnsRecord();
                record.Name = name;
                record.Type = type;
                // An A record gets an address only when its data is exactly 4 bytes; other lengths
                // leave Address null, and ProcessPacket then ignores the record.
                if (type == RecordTypeA && length == 4)
                {
                    record.Address = new IPAddress(new[] { data[rdataStart], data[rdataStart + 1], data[rdataStart + 2], data[rdataStart + 3] });
                }
                else if (type == RecordTypePtr)
                {
                    int pos = rdataStart;
                    string target;
                    // The target is kept only if the name, or the pointer that ends it, lies
                    // within this record's data.
                    if (ReadName(data, ref pos, out target) && pos <= rdataEnd) record.Target = target;
                }
                else if (type == RecordTypeSrv && length >= 7)
                {
                    int pos = rdataStart + 4;
                    int port; string target;
                    if (ReadUInt16(data, ref pos, out port) && ReadName(data, ref pos, out target) && pos <= rdataEnd) { record.Port = port; record.Target = target; }
                }
                else if (type == RecordTypeTxt)
                {
                    // TXT data is a run of length-prefixed strings, read until the data ends or 64
                    // strings are done. For example, the bytes 05 'a' '=' 'b' 'c' 'd' give key "a"
                    // and value "bcd". A zero length or a string that runs past the data stops the
                    // scan. A string with no '=', or one that starts with '=', is skipped. Later
                    // duplicate keys overwrite earlier ones without regard to case.
                    for (int pos = rdataStart, count = 0; pos < rdataEnd && count < MaxTxtEntries; count++)
                    {
                        int tokenLength = data[pos++];
                        if (tokenLength == 0 || pos + tokenLength > rdataEnd) break;
                        string token = Encoding.UTF8.GetString(data, pos, tokenLength);
                        pos += tokenLength;
                        int separator = token.IndexOf('=');
                        if (separator <= 0) continue;
                        string key = token.Substring(0, separator).Trim();
                        string value = token.Substring(separator + 1).Trim();
                        if (key.Length <= MaxTxtKeyLength && value.Length <= MdnsScanner.MaxTxtEntryLength) record.Properties[key] = value;
                    }
                }
                offset = rdataEnd;
                return true;
            }

            /// <summary>
            /// Decodes a possibly compressed name. A byte with both top bits set is a 14-bit
            /// pointer: 0xC0 0x0C jumps to offset 12. After the first jump, the caller's offset is
            /// set just past that pointer, not to where the name ends. Revisiting a position,
            /// taking more than MaxLabels steps, a label over 63 bytes, a reserved prefix, an
            /// embedded NUL or running off the buffer all fail. Labels are joined and ended with a
            /// string-table separator, and the root name becomes that separator alone.
            /// </summary>
            private static bool ReadName(byte[] data, ref int offset, out string value)
            {
                value = string.Empty;
                int cursor = offset;
                int returnOffset = -1;
                int hops = 0;
                var labels = new List<string>();
                var seen = new HashSet<int>();
                while (cursor < data.Length)
                {
                    if (!seen.Add(cursor) || ++hops > MaxLabels) return false;
                    int length = data[cursor++];
                    if (length == 0)
                    {
                        offset = returnOffset >= 0 ? returnOffset : cursor;
                        value = labels.Count == 0 ? StringTable.GetString62() : string.Join(StringTable.GetString62(), labels.ToArray()) + StringTable.GetString62();
                        return true;
                    }
                    if ((length & 0xC0) == 0xC0)
                    {
                        if (cursor >= data.Length) return false;
                        int pointer = ((length & 0x3F) << 8) | data[cursor++];
                        if (pointer >= data.Length) return false;
                        if (returnOffset < 0) returnOffset = cursor;
                        cursor = pointer;
                        continue;
                    }
                    if ((length & 0xC0) != 0 || length > 63 || cursor + length > data.Length) return false;
                    string label = Encoding.UTF8.GetString(data, cursor, length);
                    if (label.IndexOf('\0') >= 0) return false;
                    labels.Add(label);
                    cursor += length;
                }
                return false;
            }

            /// <summary>
            /// Big-endian: bytes 0x12 0x34 give 0x1234 (4660). Fails without moving offset when
            /// fewer than two bytes remain.
            /// </summary>
            private static bool ReadUInt16(byte[] data, ref int offset, out int value)
            {
                value = 0;
                if (offset + 2 > data.Length) return false;
                value = (data[offset] << 8) | data[offset + 1];
                offset += 2;
                return true;
            }

            /// <summary>
            /// Built in a long so that a set top bit stays positive: FF FF FF FF gives 4294967295.
            /// </summary>
            private static bool ReadUInt32(byte[] data, ref int offset, out long value)
            {
                value = 0;
                if (offset + 4 > data.Length) return false;
                value = ((long)data[offset] << 24) | ((long)data[offset + 1] << 16) | ((long)data[offset + 2] << 8) | data[offset + 3];
                offset += 4;
                return true;
            }
        }

        /// <summary>
        /// Fields are filled according to Type. Properties is never null and ignores case in keys.
        /// </summary>
        private sealed class DnsRecord
        {
            public DnsRecord() { Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
            public string Name { get; set; }
            public int Type { get; set; }
            public string Target { get; set; }
            public int Port { get; set; }
            public IPAddress Address { get; set; }
            public Dictionary<string, string> Properties { get; private set; }
        }

        /// <summary>
        /// Header with id 0, flags 0, one question and no records, followed by a PTR question for
        /// the string-table service name. The class is DnsClassInternet with the unicast-reply bit
        /// set.
        /// </summary>
        private static byte[] BuildDnsQuery()
        {
            var bytes = new List<byte>();
            Write16(bytes, 0);
            Write16(bytes, 0);
            Write16(bytes, 1);
            Write16(bytes, 0);
            Write16(bytes, 0);
            Write16(bytes, 0);
            WriteName(bytes, StringTable.GetString1123());
            Write16(bytes, RecordTypePtr);
            Write16(bytes, QuestionClassMask | DnsClassInternet);
            return bytes.ToArray();
        }

        /// <summary>
        /// Writes each dot-separated label as a length byte followed by its UTF-8 bytes, and ends
        /// with a zero byte. A trailing dot is removed first, so it does not produce an extra empty
        /// label.
        /// </summary>
        private static void WriteName(List<byte> bytes, string value)
        {
            string[] labels = value.TrimEnd('.').Split('.');
            for (int i = 0; i < labels.Length; i++)
            {
                byte[] raw = Encoding.UTF8.GetBytes(labels[i]);
                bytes.Add((byte)raw.Length);
                bytes.AddRange(raw);
            }
            bytes.Add(0);
        }

        private static void Write16(List<byte> bytes, int value)
        {
            bytes.Add((byte)((value >> 8) & 0xFF));
            bytes.Add((byte)(value & 0xFF));
        }

        private static bool NameEquals(string left, string right)
        {
            return string.Equals(TrimDot(left), TrimDot(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or blank gives an empty string; otherwise the value is trimmed and trailing dots
        /// are removed, so "host.local." becomes "host.local".
        /// </summary>
        private static string TrimDot(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().TrimEnd('.');
        }

        internal static bool IsPrivateLanAddress(IPAddress value)
        {
            if (value == null || value.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(value)) return false;
            byte[] b = value.GetAddressBytes();
            return b[0] == 10 || (b[0] == 100 && b[1] >= 64 && b[1] <= 127) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>
        /// Hands each datagram to the shared collector with its sender address. A SocketException
        /// is ignored while the run is still active, so one bad receive does not stop the loop. A
        /// disposed socket, a cancellation or any other exception ends the loop.
        /// </summary>
        private static async Task RunLoopAsync(UdpClient client, ResponseCollector accumulator, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var result = await client.ReceiveAsync().ConfigureAwait(false);
                    accumulator.ProcessPacket(result.Buffer, result.RemoteEndPoint == null ? null : result.RemoteEndPoint.Address);
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                }
                catch (Exception) { break; }
            }
        }
    }
}
