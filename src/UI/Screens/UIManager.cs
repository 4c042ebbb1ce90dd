/*
 * Connects the main-menu screens to the match, game-API, shop and input services: Awake subscribes
 * handlers to the screen manager's and the services' events, and OnDestroy removes the same set.
 * Startup goes from input connection through an optional EULA prompt and service initialization to
 * loading player data, whose arrival fills the menu and may start joining a pending invite lobby.
 * Awaited actions report failures through the confirmation box, passing the server's text on only
 * for ApiException, and many show a progress indicator hidden in finally. When a game server is
 * allocated, the game scene loads additively and the menu scene unloads.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.Services.Models.Platform;
using Elbevo.UI.MenuCamera;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Elbevo.UI.Screens
{
	public class UIManager : MonoBehaviour
	{
		[SerializeField]
		private ScreenManager screenManager;
		[FormerlySerializedAs("mainBuddyController")]
		[SerializeField]
		private HellmetController mainHellmetController;
		/// <summary>
		/// Awake dereferences these injected services, so injection has to have filled them before
		/// Awake runs.
		/// </summary>
		[Inject]
		private IGameApiClient _gameApiClient;
		[Inject]
		private IMatchFlow _matchFlow;
		[Inject]
		private IDiscordService _discordService;
		[Inject]
		private ILobbyService _lobbyService;
		[Inject]
		private IInputHandler _inputHandler;
		[Inject]
		private IConnectionInfoProvider _currentGameServer;
		[Inject]
		private IConfirmationBox _confirmationBox;
		[Inject]
		private IPlatformApiClient _platformApiClient;
		[Inject]
		private IShopApiClient _shopApiClient;
		[Inject]
		private ICurrencyPurchaseFlow _currencyPurchaseFlow;
		private InitPlayerData _playerData;

		/// <summary>
		/// All subscriptions are made synchronously before the first await, so they are in place
		/// even while the profile request is still pending.
		/// </summary>
		private async void Awake()
		{
			screenManager.onHostClicked.AddListener(OnHostClicked);
			screenManager.onLobbiesClicked.AddListener(OnShowOpenGamesClicked);
			screenManager.onOpenFriendsClicked.AddListener(OnOpenFriendsClicked);
			screenManager.onCloseLobbies.AddListener(OnCloseLobbiesClicked);
			screenManager.onJoinClicked.AddListener(OnJoinClicked);
			screenManager.onTeamChanged.AddListener(OnTeamChanged);
			screenManager.onBotTeamChanged.AddListener(OnBotTeamChanged);
			screenManager.onLeaveCurrentLobbyClicked.AddListener(OnLeaveCurrentLobbyClicked);
			screenManager.onStartGameClicked.AddListener(OnStartGameClicked);
			screenManager.onExitClicked.AddListener(OnExitButtonClicked);
			screenManager.onSkinChanged.AddListener(OnSkinChanged);
			screenManager.onLoadoutPreviewChanged.AddListener(OnLoadoutPreviewChanged);
			screenManager.onShopRequested.AddListener(OnShopRequested);
			screenManager.onPurchaseClicked.AddListener(OnPurchaseClicked);
			screenManager.onBuyCoinsClicked.AddListener(OnBuyCoinsClicked);
			_gameApiClient.OnConnectedToServices += OnConnectedToServices;
			_inputHandler.OnInputConnected += OnInputConnected;
			_gameApiClient.OnPlayerDataLoaded += OnPlayerDataLoaded;
			RegisterLobbyEvents();
			if (!mainHellmetController)
			{
				Debug.LogWarning("[UIManager] mainHellmetController ist nicht zugewiesen -- die Charaktervorschau im Hauptmenue bleibt unveraendert.");
			}
			else
			{
				mainHellmetController.OcclusionOutlineEnabled = false;
			}
			await LoadPlayerData();
		}

		private async Task LoadPlayerData()
		{
			try
			{
				// A failed profile request is only logged and passed on as null, so the screen
				// gets a SetProfile call either way.
				Elbevo.Services.Models.Platform.PlayerDto profile = await _platformApiClient.GetProfile();
				screenManager.SetProfile(profile);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[UIManager] Profil konnte nicht geladen werden: " + ex.Message);
				screenManager.SetProfile(null);
			}
		}

		/// <summary>
		/// Also called directly from the invite paths, not only from the lobby list. On failure the
		/// camera route is cleared, undoing the route OnPlayerDataLoaded reserves for an invite
		/// join, and the lobby list is refreshed.
		/// </summary>
		private async void OnJoinClicked(Guid lobbyId)
		{
			try
			{
				screenManager.ShowProgressIndicator("joining lobby...");
				await _matchFlow.JoinAsync(lobbyId);
				screenManager.ShowLobbies(show: false);
				screenManager.ShowCurrentLobby(CurrentLobbyConfig.Join);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[UIManager] Beitritt fehlgeschlagen: " + ex);
				screenManager.ClearCameraRoute();
				// ApiException messages are shown verbatim; any other exception gets a generic
				// text and its details go only to the log.
				_confirmationBox.Show("Join Failed", (ex is ApiException) ? ex.Message : "Could not join the lobby. Please try again.", ConfirmationSeverity.Error);
				RefreshLobbyList();
			}
			finally
			{
				screenManager.HideProgressIndicator();
			}
		}

		private async void OnStartGameClicked()
		{
			try
			{
				screenManager.ShowProgressIndicator("starting game...");
				await _matchFlow.StartAsync();
			}
			catch (Exception)
			{
				_confirmationBox.Show("Start Failed", "Could not start the game. Please try again.", ConfirmationSeverity.Error);
			}
			finally
			{
				screenManager.HideProgressIndicator();
			}
		}

		private async void OnLeaveCurrentLobbyClicked()
		{
			try
			{
				screenManager.ShowProgressIndicator("leaving lobby...");
				await _matchFlow.LeaveAsync();
			}
			catch (Exception)
			{
				_confirmationBox.Show("Error", "Could not properly leave the lobby.", ConfirmationSeverity.Error);
			}
			finally
			{
				screenManager.HideProgressIndicator();
				// These run in finally, so the lobby view is reset to no lobby even when
				// LeaveAsync throws.
				screenManager.ShowCurrentLobby(CurrentLobbyConfig.None);
				screenManager.UpdateCurrentLobby(null);
			}
		}

		/// <summary>
		/// Three cases: no player input yet shows the splash and waits for OnInputConnected; input
		/// present with the API already initialized goes straight to the main menu and re-requests
		/// player data; input present without initialization runs the same path as a fresh input
		/// connection.
		/// </summary>
		private async void Start()
		{
			_lobbyService.PublishMenuStatus();
			_discordService.PublishMenuStatus();
			if (_inputHandler.PlayerInput)
			{
				screenManager.ShowSplash(isVisible: false);
				if (_gameApiClient.IsInitialized)
				{
					screenManager.ShowMainMenu(isVisible: true);
					// The returned data is not used here; the menu is filled in
					// OnPlayerDataLoaded.
					await _gameApiClient.GetInitPlayerData();
				}
				else
				{
					OnInputConnected();
				}
			}
			else
			{
				screenManager.ShowSplash(isVisible: true);
			}
		}

		/// <summary>
		/// Mirrors Awake one to one; a handler added there but not removed here could keep being
		/// invoked by the injected services after this component is destroyed.
		/// </summary>
		private void OnDestroy()
		{
			screenManager.onHostClicked.RemoveListener(OnHostClicked);
			screenManager.onLobbiesClicked.RemoveListener(OnShowOpenGamesClicked);
			screenManager.onOpenFriendsClicked.RemoveListener(OnOpenFriendsClicked);
			screenManager.onCloseLobbies.RemoveListener(OnCloseLobbiesClicked);
			screenManager.onJoinClicked.RemoveListener(OnJoinClicked);
			screenManager.onTeamChanged.RemoveListener(OnTeamChanged);
			screenManager.onBotTeamChanged.RemoveListener(OnBotTeamChanged);
			screenManager.onLeaveCurrentLobbyClicked.RemoveListener(OnLeaveCurrentLobbyClicked);
			screenManager.onStartGameClicked.RemoveListener(OnStartGameClicked);
			screenManager.onExitClicked.RemoveListener(OnExitButtonClicked);
			screenManager.onSkinChanged.RemoveListener(OnSkinChanged);
			screenManager.onLoadoutPreviewChanged.RemoveListener(OnLoadoutPreviewChanged);
			screenManager.onShopRequested.RemoveListener(OnShopRequested);
			screenManager.onPurchaseClicked.RemoveListener(OnPurchaseClicked);
			screenManager.onBuyCoinsClicked.RemoveListener(OnBuyCoinsClicked);
			_inputHandler.OnInputConnected -= OnInputConnected;
			_gameApiClient.OnConnectedToServices -= OnConnectedToServices;
			_gameApiClient.OnPlayerDataLoaded -= OnPlayerDataLoaded;
			DeregisterLobbyEvents();
		}

		private void OnExitButtonClicked()
		{
			Application.Quit();
		}

		private async void OnHostClicked(CreateLobbyDataDto data)
		{
			try
			{
				screenManager.ShowProgressIndicator("creating lobby...");
				// Each field of the lobby form is passed through unchanged; only on success does
				// the screen switch to the host view.
				await _matchFlow.HostAsync(data.MapName, data.MaxPlayers, data.IsPrivate, data.WeaponSet, data.MatchDurationMinutes, data.FriendlyFire, data.BotCount);
				screenManager.ShowCurrentLobby(CurrentLobbyConfig.Host);
			}
			catch (Exception ex)
			{
				Debug.Log(ex);
				_confirmationBox.Show("Host Failed", "Could not create a lobby. Please try again.", ConfirmationSeverity.Error);
			}
			finally
			{
				screenManager.HideProgressIndicator();
			}
		}

		private async void OnTeamChanged(byte team)
		{
			try
			{
				await _matchFlow.SetTeamAsync(team);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[UIManager] Teamwechsel fehlgeschlagen: " + ex);
				_confirmationBox.Show("Team Failed", (ex is ApiException) ? ex.Message : "Could not change your team. Please try again.", ConfirmationSeverity.Error);
			}
		}

		private async void OnBotTeamChanged(int botIndex, byte team)
		{
			try
			{
				await _matchFlow.SetBotTeamAsync(botIndex, team);
			}
			catch (Exception ex)
			{
				Debug.LogWarning($"[UIManager] Bot-Team {team} fuer Bot {botIndex} fehlgeschlagen: {ex}");
				_confirmationBox.Show("Team Failed", (ex is ApiException) ? ex.Message : "Could not change the bot's team. Please try again.", ConfirmationSeverity.Error);
			}
		}

		private void OnShowOpenGamesClicked()
		{
			screenManager.ShowLobbies(show: true);
			// The list is cleared first so stale entries are not shown while RefreshLobbyList
			// fetches a new one.
			screenManager.SetLobbyList(null);
			RefreshLobbyList();
		}

		/// <summary>
		/// Also called after a failed join. A failed fetch closes the lobby panel again rather than
		/// leaving it empty.
		/// </summary>
		private async void RefreshLobbyList()
		{
			try
			{
				screenManager.ShowProgressIndicator("loading lobbies...");
				LobbyListDto lobbyList = await _matchFlow.GetLobbyListAsync();
				screenManager.SetLobbyList(lobbyList);
			}
			catch (Exception ex)
			{
				Debug.Log(ex);
				screenManager.ShowLobbies(show: false);
				_confirmationBox.Show("Error", "Could not load the lobby list.", ConfirmationSeverity.Error);
			}
			finally
			{
				screenManager.HideProgressIndicator();
			}
		}

		private void OnCloseLobbiesClicked()
		{
			screenManager.ShowLobbies(show: false);
		}

		private void OnOpenFriendsClicked()
		{
			// The overlay is opened only when the match flow reports it available; otherwise an
			// info box explains why.
			if (!_matchFlow.IsSteamAvailable)
			{
				_confirmationBox.Show("Steam Overlay", "The Steam overlay is not available. Start the game through Steam to invite friends.", ConfirmationSeverity.Info);
				return;
			}
			_matchFlow.OpenFriendsOverlay();
		}

		private void OnInputConnected()
		{
			// Input acceptance is turned off here and turned back on, after ReleasePlayer, only in
			// the connection and data-loading failure handlers, so another attempt starts from the
			// splash.
			_inputHandler.SetAcceptInput(acceptInput: false);
			screenManager.ShowSplash(isVisible: false);
			if (EulaAcceptance.HasAccepted)
			{
				ConnectToServices();
			}
			else
			{
				ShowEulaThenConnect();
			}
		}

		private void ShowEulaThenConnect()
		{
			string message = "Version " + Application.version + " vom 2026-09-14\n\n" + EulaText.Get();
			// Accepting records the choice before connecting, so the HasAccepted check in
			// OnInputConnected can skip this prompt next time; the cancel button has no callback.
			_confirmationBox.Show("EULA", message, ConfirmationSeverity.Info, delegate
			{
				EulaAcceptance.MarkAccepted();
				ConnectToServices();
			}, null, "Accept", "CANCEL");
		}

		/// <summary>
		/// On success the loading screen stays up with a progress message and is hidden by
		/// OnPlayerDataLoaded. A failure undoes the state OnInputConnected set up and returns to
		/// the splash once the error box is confirmed.
		/// </summary>
		private async void ConnectToServices()
		{
			screenManager.ShowLoadingScreen(isVisible: true);
			try
			{
				await _gameApiClient.Init();
				screenManager.SetProgressMessage("Loading initial data...");
			}
			catch (Exception ex)
			{
				Debug.LogError(ex);
				screenManager.ShowLoadingScreen(isVisible: false);
				_inputHandler.ReleasePlayer();
				_inputHandler.SetAcceptInput(acceptInput: true);
				_confirmationBox.Show("Connection Failed", "Could not connect to the game services. Please try again.", ConfirmationSeverity.Error, delegate
				{
					screenManager.ShowSplash(isVisible: true);
				});
			}
		}

		private void OnPlayerDataLoaded(InitPlayerData playerData)
		{
			string displayName = _matchFlow.LocalDisplayName;
			// A non-blank display name from the match flow wins over the stored player name; an
			// empty or whitespace-only LocalDisplayName falls back to playerData.PlayerName.
			screenManager.SetPlayerName(string.IsNullOrWhiteSpace(displayName) ? playerData.PlayerName : displayName);
			screenManager.SetLoadoutData(playerData.AvailableSkins, playerData.CurrentSkin);
			screenManager.SetMapList(playerData.AvailableMaps);
			screenManager.SetCurrency(playerData.Balance);
			screenManager.ShowLoadingScreen(isVisible: false);
			// A pending invite, if any, reserves its camera route before the main menu is shown,
			// and the join starts only after the menu is visible.
			bool arrivedViaInvite = _matchFlow.TryTakePendingInvite(out var pendingLobbyId);
			if (arrivedViaInvite)
			{
				screenManager.ReserveCameraRoute(MenuStation.Lobby);
			}
			screenManager.ShowMainMenu(isVisible: true);
			if (arrivedViaInvite)
			{
				OnJoinClicked(pendingLobbyId);
			}
		}

		private void OnInviteAccepted(Guid lobbyId)
		{
			// Outside a lobby the invite joins directly; inside one the player is asked first, and
			// declining leaves the current lobby untouched.
			if (!_matchFlow.IsInLobby)
			{
				OnJoinClicked(lobbyId);
			}
			else
			{
				_confirmationBox.Show("Invitation", "You are already in a lobby. Leave it and follow the invitation?", ConfirmationSeverity.Info, delegate
				{
					SwitchToInvitedLobby(lobbyId);
				});
			}
		}

		private async void SwitchToInvitedLobby(Guid lobbyId)
		{
			try
			{
				// A failed leave is only logged; the join is attempted anyway.
				await _matchFlow.LeaveAsync();
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[UIManager] Verlassen vor dem Wechsel fehlgeschlagen: " + ex.Message);
			}
			OnJoinClicked(lobbyId);
		}

		private void OnLoadoutPreviewChanged(SkinDataDto skinData)
		{
			// Applies the loadout to the menu character only; nothing is saved here, persisting is
			// done by OnSkinChanged, whose failure is only logged.
			if (mainHellmetController && skinData != null)
			{
				mainHellmetController.ApplySkin(skinData.Helmet, skinData.Face, skinData.Body, skinData.Legs);
			}
		}

		private async void OnSkinChanged(SkinDataDto skinData)
		{
			try
			{
				await _gameApiClient.SetSkin(skinData);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[UIManager] Loadout konnte nicht gespeichert werden: " + ex.Message);
			}
		}

		private async void OnShopRequested()
		{
			try
			{
				ShopOfferDto offer = await _shopApiClient.GetOffer();
				screenManager.SetShopOffer(offer);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[UIManager] Shop konnte nicht geladen werden: " + ex.Message);
				screenManager.ShowShopMessage("Could not load the shop. Please try again.");
			}
		}

		private void OnPurchaseClicked(ShopEntryDto entry)
		{
			// Null or already owned entries are ignored. The cancel callback returns focus to the
			// shop grid.
			if (entry != null && !entry.Owned)
			{
				_confirmationBox.Show("Confirm purchase", $"Buy {entry.SkinName} for {entry.Price} coins?", ConfirmationSeverity.Info, delegate
				{
					Purchase(entry);
				}, screenManager.FocusShopGrid, "Buy", "Cancel");
			}
		}

		private async void Purchase(ShopEntryDto entry)
		{
			try
			{
				screenManager.ShowProgressIndicator("buying...");
				PurchaseResultDto result = await _shopApiClient.Purchase(entry.Id);
				// The balance and owned skins are updated from the purchase result, then the offer
				// is requested again so the shop is redisplayed from the server's data.
				screenManager.SetCurrency(result.Balance);
				screenManager.AddAvailableSkin(result.SkinName);
				OnShopRequested();
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[UIManager] Kauf fehlgeschlagen: " + ex.Message);
				_confirmationBox.Show("Purchase Failed", (ex is ApiException) ? ex.Message : "Could not complete the purchase. Please try again.", ConfirmationSeverity.Error, screenManager.FocusShopGrid);
			}
			finally
			{
				screenManager.HideProgressIndicator();
			}
		}

		private async void OnBuyCoinsClicked()
		{
			// The button stays disabled until the request finishes either way, so it cannot start
			// a second purchase meanwhile.
			screenManager.SetBuyCoinsEnabled(enabled: false);
			try
			{
				CurrencyPurchaseResultDto result = await _currencyPurchaseFlow.BuyTestProductAsync();
				screenManager.SetCurrency(result.Balance);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[UIManager] Waehrungskauf fehlgeschlagen: " + ex.Message);
				_confirmationBox.Show("Purchase Failed", (ex is ApiException) ? ex.Message : "Could not complete the purchase. Please try again.", ConfirmationSeverity.Error, screenManager.FocusShopGrid);
			}
			finally
			{
				screenManager.SetBuyCoinsEnabled(enabled: true);
			}
		}

		private async void OnConnectedToServices()
		{
			Debug.Log("Initial data loaded");
			try
			{
				// A failure here gets the same recovery as a failed Init in ConnectToServices.
				await _gameApiClient.GetInitPlayerData();
			}
			catch (Exception ex)
			{
				Debug.LogError(ex);
				screenManager.ShowLoadingScreen(isVisible: false);
				_inputHandler.ReleasePlayer();
				_inputHandler.SetAcceptInput(acceptInput: true);
				_confirmationBox.Show("Loading failed", "Could not load player data. Please try again.", ConfirmationSeverity.Error, delegate
				{
					screenManager.ShowSplash(isVisible: true);
				});
			}
		}

		private void CompletedLoading(AsyncOperation asyncOperation)
		{
			// The Player action map is enabled, if it exists, before the new scene may activate; a
			// missing map is skipped rather than thrown.
			_inputHandler.PlayerInput.actions.FindActionMap("Player", throwIfNotFound: false)?.Enable();
			asyncOperation.allowSceneActivation = true;
		}

		private void RegisterLobbyEvents()
		{
			_matchFlow.OnLobbyStateChanged += OnLobbyStateChanged;
			_matchFlow.OnHostStarted += OnHostStarted;
			_matchFlow.OnGameAllocated += OnGameAllocated;
			_matchFlow.OnLobbyClosed += OnLobbyClosed;
			_matchFlow.OnMatchFailed += OnMatchFailed;
			_matchFlow.OnInviteAccepted += OnInviteAccepted;
		}

		private void OnLobbyStateChanged(LobbyStateDto lobbyState)
		{
			screenManager.UpdateCurrentLobby(lobbyState);
		}

		private void OnHostStarted()
		{
			screenManager.ShowCurrentLobby(CurrentLobbyConfig.HostStarted);
		}

		private void OnMatchFailed(string reason)
		{
			// Returns to the host or the joiner view of the lobby, depending on IsHost, before
			// showing the reason.
			screenManager.ShowCurrentLobby((!_matchFlow.IsHost) ? CurrentLobbyConfig.Join : CurrentLobbyConfig.Host);
			_confirmationBox.Show("Start Failed", reason, ConfirmationSeverity.Error);
		}

		private void OnGameAllocated(GameServerInfo serverInfo)
		{
			_currentGameServer.SetGameServerInfo(serverInfo);
			Debug.Log(serverInfo.Ip + ":" + serverInfo.Port);
			// The game scene is loaded additively with CompletedLoading attached, then the main
			// menu scene is unloaded.
			SceneManager.LoadSceneAsync("GameScene", LoadSceneMode.Additive).completed += CompletedLoading;
			SceneManager.UnloadSceneAsync("MainMenu");
		}

		private void OnLobbyClosed()
		{
			screenManager.ShowCurrentLobby(CurrentLobbyConfig.None);
			screenManager.UpdateCurrentLobby(null);
			screenManager.ShowLobbyClosed();
		}

		private void DeregisterLobbyEvents()
		{
			_matchFlow.OnLobbyStateChanged -= OnLobbyStateChanged;
			_matchFlow.OnHostStarted -= OnHostStarted;
			_matchFlow.OnGameAllocated -= OnGameAllocated;
			_matchFlow.OnLobbyClosed -= OnLobbyClosed;
			_matchFlow.OnMatchFailed -= OnMatchFailed;
			_matchFlow.OnInviteAccepted -= OnInviteAccepted;
		}
	}
}
