/*
 * Why a match ended; byte-backed, so the serializer sends it as one byte.
 */
namespace Elbevo.Core.Networking.Types.Lobby
{
    public enum EndGameReason : byte { None, LastSurvivor, TimeUp, MutualElimination, NoPlayers }
}
