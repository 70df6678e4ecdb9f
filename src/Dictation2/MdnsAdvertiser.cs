using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Licensing;
using Strings;

namespace Dictation2
{
    // Announces the LAN server by multicast DNS. It answers the PTR query MdnsScanner sends for
    // the service type with the PTR, SRV, TXT and A records that the scanner needs to list it.
    internal sealed class MdnsAdvertiser : IDisposable
    {
        private const int TimeToLiveSeconds = 120;
        private const int RecordTypeA = 1;
        private const int RecordTypePtr = 12;
        private const int RecordTypeTxt = 16;
        private const int RecordTypeSrv = 33;
        private const int RecordTypeAny = 255;
        private const int ClassInternet = 1;
        private const int CacheFlush = 0x8000;
        private readonly IPeerChannel channel;
        private readonly IPEndPoint group;
        private readonly IPAddress address;
        private readonly byte[] answer;
        private readonly Thread listener;
        private volatile bool disposed;

        internal MdnsAdvertiser(IPeerChannel channel, IPEndPoint group, ServerConfig config, IPAddress address, FileLogger logger)
        {
            this.channel = channel;
            this.group = group;
            this.address = address;
            string instance = Label(Environment.MachineName) + StringTable.GetString62() + StringTable.GetString1123().TrimEnd('.');
            answer = BuildAnswer(instance, Label(Environment.MachineName) + ".local", config, address);
            listener = new Thread(Listen) { IsBackground = true };
            listener.Start();
            logger.LogInfo("Announcing " + instance + " on " + address + " port " + config.Port);
        }

        // Null when there is no private IPv4 address to announce or the mDNS port can't be
        // joined; the server then runs without the announcement.
        public static MdnsAdvertiser Create(ServerConfig config, FileLogger logger)
        {
            IPAddress lanAddress = FindLanAddress(config.Host);
            if (lanAddress == null)
            {
                logger.LogNotice("LAN announcement skipped: no private IPv4 address serves " + config.Host);
                return null;
            }

            UdpPeerChannel udp = null;
            try
            {
                IPAddress multicast = IPAddress.Parse(StringTable.GetString1124());
                udp = new UdpPeerChannel(new IPEndPoint(IPAddress.Any, MdnsScanner.MulticastPort), multicast, lanAddress);
                return new MdnsAdvertiser(udp, new IPEndPoint(multicast, MdnsScanner.MulticastPort), config, lanAddress, logger);
            }
            catch (Exception ex)
            {
                if (udp != null)
                {
                    udp.Dispose();
                }

                logger.LogNotice("LAN announcement unavailable: " + ex.Message);
                return null;
            }
        }

        private void Listen()
        {
            while (!disposed)
            {
                ReceivedPacket packet;
                try
                {
                    packet = channel.Receive();
                }
                catch (Exception)
                {
                    if (disposed)
                    {
                        return;
                    }

                    continue;
                }

                bool unicast;
                if (packet == null || !AsksForService(packet.Payload, out unicast))
                {
                    continue;
                }

                try
                {
                    // A query from a port other than 5353 or with the unicast-reply bit is
                    // answered to its sender; others to the group.
                    IPEndPoint target = unicast || packet.RemoteEndPoint.Port != MdnsScanner.MulticastPort ? packet.RemoteEndPoint : group;
                    channel.Send(answer, target, address);
                }
                catch (Exception)
                {
                }
            }
        }

        private static bool AsksForService(byte[] packet, out bool unicast)
        {
            unicast = false;
            if (packet == null || packet.Length < 12 || (packet[2] & 0x80) != 0)
            {
                return false;
            }

            int questions = (packet[4] << 8) | packet[5];
            int offset = 12;
            for (int index = 0; index < questions; index++)
            {
                string name = ReadName(packet, ref offset);
                if (name == null || offset + 4 > packet.Length)
                {
                    return false;
                }

                int type = (packet[offset] << 8) | packet[offset + 1];
                int klass = (packet[offset + 2] << 8) | packet[offset + 3];
                offset += 4;
                if ((type == RecordTypePtr || type == RecordTypeAny) && string.Equals(name, StringTable.GetString1123().TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                {
                    unicast = (klass & 0x8000) != 0;
                    return true;
                }
            }

            return false;
        }

        // Reads an uncompressed or compressed name; null when it is malformed.
        private static string ReadName(byte[] packet, ref int offset)
        {
            List<string> labels = new List<string>();
            int cursor = offset;
            int resume = -1;
            for (int hops = 0; hops < 128 && cursor < packet.Length; hops++)
            {
                int length = packet[cursor++];
                if (length == 0)
                {
                    offset = resume >= 0 ? resume : cursor;
                    return string.Join(".", labels.ToArray());
                }

                if ((length & 0xC0) == 0xC0)
                {
                    if (cursor >= packet.Length)
                    {
                        return null;
                    }

                    if (resume < 0)
                    {
                        resume = cursor + 1;
                    }

                    cursor = ((length & 0x3F) << 8) | packet[cursor];
                    continue;
                }

                if (length > 63 || cursor + length > packet.Length)
                {
                    return null;
                }

                labels.Add(Encoding.UTF8.GetString(packet, cursor, length));
                cursor += length;
            }

            return null;
        }

        private static byte[] BuildAnswer(string instance, string host, ServerConfig config, IPAddress address)
        {
            List<byte> bytes = new List<byte>();
            // Id 0, an authoritative response, four answers.
            Write16(bytes, 0);
            Write16(bytes, 0x8400);
            Write16(bytes, 0);
            Write16(bytes, 4);
            Write16(bytes, 0);
            Write16(bytes, 0);

            List<byte> data = new List<byte>();
            WriteName(data, instance);
            WriteRecord(bytes, StringTable.GetString1123(), RecordTypePtr, ClassInternet, data);

            data = new List<byte>();
            Write16(data, 0);
            Write16(data, 0);
            Write16(data, config.Port);
            WriteName(data, host);
            WriteRecord(bytes, instance, RecordTypeSrv, CacheFlush | ClassInternet, data);

            // The path is the prefix every announced path must start with: the gateway answers
            // on any path.
            data = new List<byte>();
            WriteText(data, StringTable.GetString1304(), StringTable.GetString634());
            WriteText(data, StringTable.GetString2801(), StringTable.GetString1121());
            WriteText(data, StringTable.GetString627(), StringTable.GetString636());
            WriteText(data, StringTable.GetString2172(), Environment.MachineName);
            WriteText(data, StringTable.GetString1006(), config.ModelName);
            WriteRecord(bytes, instance, RecordTypeTxt, CacheFlush | ClassInternet, data);

            WriteRecord(bytes, host, RecordTypeA, CacheFlush | ClassInternet, new List<byte>(address.GetAddressBytes()));
            return bytes.ToArray();
        }

        private static void WriteRecord(List<byte> bytes, string name, int type, int klass, List<byte> data)
        {
            WriteName(bytes, name);
            Write16(bytes, type);
            Write16(bytes, klass);
            Write16(bytes, 0);
            Write16(bytes, TimeToLiveSeconds);
            Write16(bytes, data.Count);
            bytes.AddRange(data);
        }

        private static void WriteText(List<byte> bytes, string key, string value)
        {
            byte[] raw = Encoding.UTF8.GetBytes(key + "=" + (value ?? string.Empty));
            int length = Math.Min(raw.Length, 255);
            bytes.Add((byte)length);
            for (int index = 0; index < length; index++)
            {
                bytes.Add(raw[index]);
            }
        }

        private static void WriteName(List<byte> bytes, string name)
        {
            string[] labels = name.TrimEnd('.').Split('.');
            for (int index = 0; index < labels.Length; index++)
            {
                byte[] raw = Encoding.UTF8.GetBytes(labels[index]);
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

        // One DNS label: no dots, at most 63 bytes.
        private static string Label(string value)
        {
            string label = (value ?? string.Empty).Replace('.', '-');
            while (Encoding.UTF8.GetByteCount(label) > 63)
            {
                label = label.Substring(0, label.Length - 1);
            }

            return label;
        }

        // The listen host itself when it is a private IPv4 address; for a wildcard or name host
        // the first private IPv4 address of an interface that is up; none for a loopback host.
        private static IPAddress FindLanAddress(string host)
        {
            IPAddress parsed;
            if (IPAddress.TryParse(host, out parsed) && !parsed.Equals(IPAddress.Any))
            {
                return MdnsScanner.IsPrivateLanAddress(parsed) ? parsed : null;
            }

            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }

                    foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (MdnsScanner.IsPrivateLanAddress(unicast.Address))
                        {
                            return unicast.Address;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            channel.Dispose();
        }
    }

    // The UDP side of the announcement: one socket on the mDNS port, joined to the group on
    // the announced interface.
    internal sealed class UdpPeerChannel : IPeerChannel
    {
        private readonly Socket socket;
        private readonly byte[] buffer = new byte[MdnsScanner.MaxPacketSize];

        public UdpPeerChannel(IPEndPoint bindTo, IPAddress group, IPAddress interfaceAddress)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Other responders on this machine may hold the mDNS port too.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(bindTo);
                if (group != null)
                {
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, interfaceAddress));
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, interfaceAddress.GetAddressBytes());
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                }
            }
            catch
            {
                socket.Close();
                throw;
            }
        }

        public IPEndPoint LocalEndPoint { get { return (IPEndPoint)socket.LocalEndPoint; } }

        // Blocks until a packet arrives; throws once the channel is disposed.
        public ReceivedPacket Receive()
        {
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            int count = socket.ReceiveFrom(buffer, ref remote);
            byte[] payload = new byte[count];
            Buffer.BlockCopy(buffer, 0, payload, 0, count);
            return new ReceivedPacket(payload, (IPEndPoint)remote);
        }

        public void Send(byte[] data, IPEndPoint endPoint, IPAddress localAddress)
        {
            socket.SendTo(data, endPoint);
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
