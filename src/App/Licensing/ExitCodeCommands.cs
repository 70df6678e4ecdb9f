using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Strings;
using Whisper;

namespace App.Licensing
{
    // The host the LAN server listens on, and the check that it can listen there.
    internal static class ExitCodeCommands
    {
        private const string AnyHost = "+";

        // A blank value means every interface, so that LAN clients reach the server; anything
        // else must be an IP address or a host name.
        public static string ParseHost(string value, out string error)
        {
            error = null;
            string host = value == null ? string.Empty : value.Trim();
            if (host.Length == 0) return AnyHost;
            if (host == AnyHost || host == "*" || Uri.CheckHostName(host) != UriHostNameType.Unknown) return host;
            error = Localizer.Translate("server.listen_host", "The listen address is not valid.");
            return null;
        }

        // The port must be free on that host.
        public static bool CanListen(string host, int port, out string error)
        {
            error = null;
            TcpListener probe = null;
            try
            {
                IPAddress address;
                if (host == AnyHost || host == "*") address = IPAddress.Any;
                else if (!IPAddress.TryParse(host, out address)) address = Dns.GetHostAddresses(host)[0];
                probe = new TcpListener(address, port);
                probe.Start();
                return true;
            }
            catch (Exception ex)
            {
                error = string.Format(CultureInfo.InvariantCulture, Localizer.Translate("server.listen_port", "Port {0} cannot be used: {1}"), port, ex.Message);
                return false;
            }
            finally
            {
                if (probe != null) probe.Stop();
            }
        }
    }
}
