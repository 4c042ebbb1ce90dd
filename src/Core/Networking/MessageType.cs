namespace Elbevo.Core.Networking
{
    /// <summary>
    /// The first byte of every packet. The first seven go from the server to the clients, the
    /// last two from a client to the server.
    /// </summary>
    public enum MessageType : byte
    {
        SendHello,
        SendPlayerJoined,
        SendPlayerLeft,
        SendGameInit,
        SendGo,
        EndGame,
        SendState,
        NotifyIsReady,
        Replicate
    }
}
