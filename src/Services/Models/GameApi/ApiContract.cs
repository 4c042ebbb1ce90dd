/*
 * Plain data classes exchanged with the game API: lobby and match creation settings, lobby and
 * match state, server connection data, player start data, shop offers and purchase results. They
 * hold only auto-properties. Many string and list properties start as empty values, so an object
 * built without those fields has no null there, while a few stay null until filled.
 */
using System;
using System.Collections.Generic;

namespace Elbevo.Services.Models.GameApi
{
    // Vertragsklassen, die mit dem GameApi ausgetauscht werden.

    public class CreateLobbyDataDto
    {
        public int MaxPlayers { get; set; }
        public byte WeaponSet { get; set; }
        public int MatchDurationMinutes { get; set; }
        public bool IsPrivate { get; set; }
        public int BotCount { get; set; }
        public string MapName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as true, so a caller that never sets it creates a lobby with friendly fire on.
        /// </summary>
        public bool FriendlyFire { get; set; } = true;
    }

    /// <summary>
    /// Ergebnis des Starts eines Bezahlvorgangs.
    /// </summary>
    public class InitPurchaseResultDto
    {
        public long OrderId { get; set; }
    }

    /// <summary>
    /// Bestätigt einen Bezahlvorgang.
    /// Der Aufrufer meldet, ob der Einkauf seitens der Zahlungsplattform regulär abgeschlossen werden konnte.
    /// </summary>
    public class ConfirmPurchaseDto
    {
        /// <summary>Verwaltungsnummer des abzuschließenden Bezahlvorgangs, wie sie <see cref="InitPurchaseResultDto"/> liefert.</summary>
        public long OrderId { get; set; }
        /// <summary>Gibt an, ob der Bezahlvorgang regulär abgeschlossen werden konnte (<see langword="true" />), oder abgebrochen bzw. als fehlgeschlagen bewertet wurde (<see langword="false" />).</summary>
        public bool Authorized { get; set; }
    }

    /// <summary>
    /// Holds only the balance after a currency purchase, unlike PurchaseResultDto, which also names
    /// the bought skin.
    /// </summary>
    public class CurrencyPurchaseResultDto
    {
        public int Balance { get; set; }
    }

    /// <summary>
    /// Address, port and join ticket of a game server; Ip and JoinTicket start empty rather than
    /// null.
    /// </summary>
    public class GameServerInfo
    {
        public int Port { get; set; }
        public string Ip { get; set; } = string.Empty;
        public string JoinTicket { get; set; } = string.Empty;
    }

    /// <summary>
    /// Starting data for the player: win count, balance, name, available skin names, current skin
    /// and selectable maps. CurrentSkin starts as a new SkinDataDto with empty parts, not null.
    /// </summary>
    public class InitPlayerData
    {
        public int WonGames { get; set; }
        public int Balance { get; set; }
        public string PlayerName { get; set; } = string.Empty;
        public List<string> AvailableSkins { get; set; } = new List<string>();
        public SkinDataDto CurrentSkin { get; set; } = new SkinDataDto();
        public List<MapInfoDto> AvailableMaps { get; set; } = new List<MapInfoDto>();
    }

    /// <summary>
    /// One entry of the lobby list, with current and maximum player counts.
    /// </summary>
    public class LobbyDto
    {
        public Guid HostId { get; set; }
        public int NumPlayers { get; set; }
        public int MaxPlayers { get; set; }
        public string HostName { get; set; } = string.Empty;
        public string MapName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Lobbies keyed by Guid; the dictionary has no initial value, so it stays null unless filled.
    /// </summary>
    public class LobbyListDto
    {
        public Dictionary<Guid, LobbyDto> Lobbies { get; set; }
    }

    /// <summary>
    /// Players has no initial value and stays null unless set, while BotTeams starts as an empty
    /// list.
    /// </summary>
    public class LobbyStateDto
    {
        public Guid HostId { get; set; }
        public List<PlayerDto> Players { get; set; }
        public Guid LocalPlayerId { get; set; }
        public int MaxPlayers { get; set; }
        public string HostName { get; set; } = string.Empty;
        public List<byte> BotTeams { get; set; } = new List<byte>();
        public string MapName { get; set; } = string.Empty;
    }

    public class MapInfoDto
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Same settings as CreateLobbyDataDto without IsPrivate; FriendlyFire again defaults to true.
    /// </summary>
    public class CreateMatchDto
    {
        public byte WeaponSet { get; set; }
        public int MaxPlayers { get; set; }
        public int MatchDurationMinutes { get; set; }
        public int BotCount { get; set; }
        public string MapName { get; set; } = string.Empty;
        public bool FriendlyFire { get; set; } = true;
    }

    public class SetTeamDto
    {
        public byte Team { get; set; }
    }

    /// <summary>
    /// Pairs a bot index with a team byte, next to SetTeamDto, which carries only the team.
    /// </summary>
    public class SetBotTeamDto
    {
        public int BotIndex { get; set; }
        public byte Team { get; set; }
    }

    public class CreateMatchResultDto
    {
        public Guid MatchId { get; set; }
    }

    /// <summary>
    /// Skin starts null and SteamId is a nullable ulong, so both can be absent.
    /// </summary>
    public class MatchPlayerDto
    {
        public Guid PlayerId { get; set; }
        public byte Team { get; set; }
        public SkinDataDto Skin { get; set; }
        public ulong? SteamId { get; set; }
        public string PlayerName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Status of a match. Ip, Port, JoinTicket and FailureReason start null, and Port is nullable,
    /// so connection data can be absent while the other fields are set.
    /// </summary>
    public class MatchStatusDto
    {
        public Guid MatchId { get; set; }
        public MatchState State { get; set; }
        public byte WeaponSet { get; set; }
        public int MaxPlayers { get; set; }
        public int MatchDurationMinutes { get; set; }
        public bool FriendlyFire { get; set; }
        public int BotCount { get; set; }
        public string Ip { get; set; }
        public int? Port { get; set; }
        public string JoinTicket { get; set; }
        public string FailureReason { get; set; }
        public string MapName { get; set; } = string.Empty;
        public List<byte> BotTeams { get; set; } = new List<byte>();
        public List<MatchPlayerDto> Players { get; set; } = new List<MatchPlayerDto>();
    }

    public class PlayerDto
    {
        public Guid PlayerId { get; set; }
        public byte Team { get; set; }
        public SkinDataDto Skin { get; set; }
        public string PlayerName { get; set; } = string.Empty;
    }

    public class ShopOfferDto
    {
        public int Balance { get; set; }
        public List<ShopEntryDto> Items { get; set; } = new List<ShopEntryDto>();
    }

    /// <summary>
    /// AvailableTo is a nullable DateTime, so an offer may carry no end time.
    /// </summary>
    public class ShopEntryDto
    {
        public Guid Id { get; set; }
        public int Price { get; set; }
        public bool Owned { get; set; }
        public DateTime? AvailableTo { get; set; }
        public string SkinName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Names the shop item to buy by its ShopEntryDto.Id.
    /// </summary>
    public class PurchaseDto
    {
        public Guid ShopItemId { get; set; }
    }

    public class PurchaseResultDto
    {
        public int Balance { get; set; }
        public string SkinName { get; set; } = string.Empty;
    }

    /// <summary>
    /// The five skin part names, each starting empty.
    /// </summary>
    public class SkinDataDto
    {
        public string Helmet { get; set; } = string.Empty;
        public string Face { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public string Legs { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
    }
}
