/*
 * Pairs a received byte payload with the remote endpoint it came from; the private setters are
 * used only by the constructor, so both values stay fixed after creation.
 */
using System.Net;

namespace Dictation2
{
    internal sealed class ReceivedPacket {
        private byte[] payload;
        private IPEndPoint remoteEndPoint;
        public ReceivedPacket(byte[] payload, IPEndPoint remoteEndPoint) { Payload = payload; RemoteEndPoint = remoteEndPoint; }
        public byte[] Payload { get { return payload; } private set { payload = value; } }
        public IPEndPoint RemoteEndPoint { get { return remoteEndPoint; } private set { remoteEndPoint = value; } }
    }
}
