/*
 * Turns each Game API operation for the player, shop, coin orders and matches into a typed call on
 * the shared IApiClient, building the path and request DTO. Init signs in through the platform
 * client, which authorises every later call, then sets IsInitialized and raises
 * OnConnectedToServices. Player data is not returned but delivered through OnPlayerDataLoaded.
 * Match calls address one match by its Guid through MatchPath.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// The Game API's calls (player, shop, coins, matches) over one <see cref="IApiClient"/>.
    /// </summary>
    public class GameApiClient : IGameApiClient, IShopApiClient, IMatchApiClient, ICurrencyPurchaseApiClient
    {
        private readonly IApiClient _api;
        private readonly IPlatformApiClient _platform;

        public GameApiClient(IApiClient api, IPlatformApiClient platform)
        {
            _api = api;
            _platform = platform;
        }

        public event Action OnConnectedToServices;
        public event Action<InitPlayerData> OnPlayerDataLoaded;

        /// <summary>
        /// Only Init sets this to true and only Stop clears it. The API calls never check it.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// If getting the token throws, the exception reaches the caller, IsInitialized stays false
        /// and no event is raised.
        /// </summary>
        public async Task Init()
        {
            // Die Anmeldung beim Backend (Steam-Ticket gegen Token) autorisiert auch das GameApi.
            await _platform.GetAccessTokenAsync();
            IsInitialized = true;
            OnConnectedToServices?.Invoke();
        }

        public Task Stop()
        {
            // Only clears the flag. There is no sign-out and nothing is sent to the server.
            IsInitialized = false;
            return Task.CompletedTask;
        }

        public async Task GetInitPlayerData()
        {
            var data = await _api.Get<InitPlayerData>("player");
            // With no subscriber at the time of the call, the loaded data is simply lost.
            OnPlayerDataLoaded?.Invoke(data);
        }

        /// <summary>
        /// Returns the skin data as the server answers it, which callers can use in place of what
        /// they sent.
        /// </summary>
        public Task<SkinDataDto> SetSkin(SkinDataDto skinData) => _api.Post<SkinDataDto, SkinDataDto>("player/skin", skinData);

        public Task<ShopOfferDto> GetOffer() => _api.Get<ShopOfferDto>("shop");

        public Task<PurchaseResultDto> Purchase(Guid shopItemId) =>
            _api.Post<PurchaseDto, PurchaseResultDto>("shop/purchase", new PurchaseDto { ShopItemId = shopItemId });

        /// <summary>
        /// Sends a POST with an empty JSON object as its body.
        /// </summary>
        public Task<InitPurchaseResultDto> InitTestPurchase() => _api.Post<InitPurchaseResultDto>("coins/orders");

        public Task<CurrencyPurchaseResultDto> ConfirmPurchase(long orderId, bool authorized) =>
            _api.Post<ConfirmPurchaseDto, CurrencyPurchaseResultDto>("coins/orders/confirm", new ConfirmPurchaseDto { OrderId = orderId, Authorized = authorized });

        public async Task<Guid> CreateMatch(string mapName, int maxPlayers, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount)
        {
            var result = await _api.Post<CreateMatchDto, CreateMatchResultDto>("matches", new CreateMatchDto
            {
                MapName = mapName,
                MaxPlayers = maxPlayers,
                WeaponSet = weaponSet,
                MatchDurationMinutes = matchDurationMinutes,
                FriendlyFire = friendlyFire,
                BotCount = botCount
            });
            // Only the new match's ID is kept from the result.
            return result.MatchId;
        }

        /// <summary>
        /// Post&lt;object&gt; parses the response and discards it, so these calls only report
        /// success or an ApiException.
        /// </summary>
        public Task JoinMatch(Guid matchId) => _api.Post<object>(MatchPath(matchId, "/join"));

        public Task SetTeam(Guid matchId, byte team) => _api.Post(MatchPath(matchId, "/team"), new SetTeamDto { Team = team });

        public Task SetBotTeam(Guid matchId, int botIndex, byte team) =>
            _api.Post(MatchPath(matchId, "/bot-team"), new SetBotTeamDto { BotIndex = botIndex, Team = team });

        public Task LeaveMatch(Guid matchId) => _api.Post<object>(MatchPath(matchId, "/leave"));

        public Task StartMatch(Guid matchId) => _api.Post<object>(MatchPath(matchId, "/start"));

        /// <summary>
        /// An empty action gives the bare match path, which is read with GET.
        /// </summary>
        public Task<MatchStatusDto> GetStatus(Guid matchId) => _api.Get<MatchStatusDto>(MatchPath(matchId, string.Empty));

        /// <summary>
        /// A Guid converts in its hyphenated form, for example
        /// "matches/0f8fad5b-d9cb-469f-a165-70867728950e/join".
        /// </summary>
        private static string MatchPath(Guid matchId, string action) => "matches/" + matchId + action;
    }
}
