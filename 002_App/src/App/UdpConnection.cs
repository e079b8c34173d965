/*
 * Holds the state of one UDP session: its endpoint, client, lifecycle flags, a fixed session id
 * and the most recent packet header.
 */
using System.Net.Sockets;
using System.Net;

namespace App
{
    class UdpConnection
    {
        public IPEndPoint RemoteEndPoint;
        public UdpClient Client;
        public bool IsActive;
        public bool IsOpen;
        public bool IsClosing;

        public readonly int SessionId;
        public Packet LastPacket = new Packet();

        public UdpConnection(int sessionId)
        {
            SessionId = sessionId;
        }
    }
}
