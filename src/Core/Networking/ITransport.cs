using System;

namespace Elbevo.Core.Networking
{
    /// <summary>
    /// A client's connection to the game server. Received packets come out of Poll, on the
    /// caller's thread, with the sender's peer id.
    /// </summary>
    public interface ITransport
    {
        event Action<int, byte[]> Received;
        void Connect(string ip, int port, string joinTicket);
        void Send(byte[] packet);
        void Poll();
    }
}
