/*
 * Disposable channel contract: receive a packet, or send bytes to an endpoint from a local
 * address.
 */
using System;
using System.Net;

namespace Dictation2
{
    internal interface IPeerChannel : IDisposable
    {
        ReceivedPacket Receive();

        void Send(byte[] data, IPEndPoint endPoint, IPAddress localAddress);
    }
}
