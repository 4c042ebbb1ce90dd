/*
 * A base's kill and death counts, serialized field by field in order.
 */
namespace Elbevo.Core.Networking.Types.Lobby
{
    public struct PlayerScore
    {
        public byte _baseId;
        public int _kills;
        public int _deaths;
    }
}
