using System;

namespace Elbevo.Services.Models.Lobby
{
    /// <summary>
    /// Bildet eine Steam-Id verlustfrei auf eine Guid ab (in deren ersten
    /// acht Bytes) und wieder zurueck.
    /// </summary>
    public static class SteamIdGuid
    {
        public static Guid ToGuid(ulong steamId)
        {
            var bytes = new byte[16];
            // The id fills bytes 0 to 7 in machine byte order and the rest stay zero. FromGuid
            // reads the same eight bytes back, so the round trip is exact. Guids differing only in
            // bytes 8 to 15 map to the same id.
            BitConverter.GetBytes(steamId).CopyTo(bytes, 0);
            return new Guid(bytes);
        }

        public static ulong FromGuid(Guid value)
        {
            return BitConverter.ToUInt64(value.ToByteArray(), 0);
        }
    }
}
