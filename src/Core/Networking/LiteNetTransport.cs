/*
 * Wraps a LiteNetLib client. Connect starts the manager once and connects to the server, and Send
 * passes bytes to that peer reliably and in order. Poll must be called regularly, because received
 * packets are raised as Received only from inside it.
 */
using System;
using LiteNetLib;

namespace Elbevo.Core.Networking
{
    /// <summary>
    /// The client transport over LiteNetLib: reliable and ordered; the join ticket is the
    /// connection key.
    /// </summary>
    public sealed class LiteNetTransport : ITransport
    {
        private readonly EventBasedNetListener _listener = new EventBasedNetListener();
        private readonly NetManager _manager;
        private NetPeer _server;

        public event Action<int, byte[]> Received;

        public LiteNetTransport()
        {
            _manager = new NetManager(_listener);
            _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                // The bytes are copied out before Recycle hands the reader back to LiteNetLib, so
                // the array stays valid for the handlers.
                var packet = reader.GetRemainingBytes();
                reader.Recycle();
                Received?.Invoke(peer.Id, packet);
            };
        }

        public void Connect(string ip, int port, string joinTicket)
        {
            if (!_manager.IsRunning) _manager.Start();
            _server = _manager.Connect(ip, port, joinTicket);
        }

        /// <summary>
        /// Before Connect, Send does nothing.
        /// </summary>
        public void Send(byte[] packet) => _server?.Send(packet, DeliveryMethod.ReliableOrdered);

        public void Poll() => _manager.PollEvents();
    }
}
