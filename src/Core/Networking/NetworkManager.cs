using System;
using System.Collections.Generic;
using System.IO;

namespace Elbevo.Core.Networking
{
    /// <summary>
    /// The client's message hub. Handlers run on the thread that calls Poll (the game loop, each
    /// frame), because they touch the scene. A message without a handler is dropped.
    /// </summary>
    public sealed class NetworkManager
    {
        private readonly ITransport _transport;
        private readonly Dictionary<MessageType, Action<int, BinaryReader>> _handlers = new Dictionary<MessageType, Action<int, BinaryReader>>();

        public NetworkManager(ITransport transport)
        {
            _transport = transport;
            _transport.Received += Dispatch;
        }

        public void Register<T>(MessageType type, Action<int, T> handler) =>
            _handlers[type] = (peer, reader) => handler(peer, MessageSerializer.Deserialize<T>(reader));

        public void Connect(string ip, int port, string joinTicket) => _transport.Connect(ip, port, joinTicket);

        public void SendToServer<T>(T message) => _transport.Send(MessageSerializer.Serialize(message));

        /// <summary>Handles the messages received since the last call.</summary>
        public void Poll() => _transport.Poll();

        private void Dispatch(int peer, byte[] packet)
        {
            var reader = new BinaryReader(new MemoryStream(packet));
            if (_handlers.TryGetValue(MessageSerializer.ReadType(reader), out var handler))
                handler(peer, reader);
        }
    }
}
