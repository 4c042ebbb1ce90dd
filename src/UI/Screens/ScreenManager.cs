/*
 * Runs the main menu built with UI Toolkit. Awake looks up named elements once and wires their
 * clicks, and user actions go out as UnityEvents for outside code to handle. Outside code sends
 * results back through the public Show and Set methods: lobby lists, lobby state, shop offers,
 * loadout data and profile data. Switching screens toggles each panel's display style, asks the
 * optional camera flow to move to the matching station, and re-enables the main menu only while no
 * overlay panel is shown. Skin previews come from instantiating a preview rig plus a character
 * prefab for each card, and loadout edits stay in a draft dictionary until saved to LoadoutData.
 * Keyboard and gamepad focus is set after the next layout pass through scheduled callbacks, using
 * a priority chain of default buttons as fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS.Types;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.MenuCamera;
using Elbevo.UI.Preview;
using Reflex.Attributes;
using Reflex.Core;
using Reflex.Injectors;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Needs a UIDocument on the same GameObject. Most public methods touch element fields that are
    /// only assigned in Awake, so they must not run before it.
    /// </summary>
    public class ScreenManager : MonoBehaviour
    {
        /// <summary>
        /// ApplyStartCondition compares this against the human player count. With a value of 1, the
        /// host's start button is disabled only while the lobby reports no players.
        /// </summary>
        private const int MinPlayersToStart = 1;
        /// <summary>
        /// Lower bound of the max-players stepper in the create-lobby panel. StepMaxPlayers clamps
        /// to it and never wraps around.
        /// </summary>
        private const int MaxPlayersLowerBound = 1;
        /// <summary>
        /// Upper bound of the max-players stepper. It is also the default for _maxPlayers, the
        /// total that MaxBotCount subtracts from, and the team ceiling MaxTeam uses when the lobby
        /// reports no maximum.
        /// </summary>
        private const int MaxPlayersUpperBound = 4;

        [Inject] private IConfirmationBox _confirmationBox;
        [Inject] private IProgressIndicator _progress;
        [Inject] private IAudioManager _audioManager;
        /// <summary>
        /// The Reflex container is used only to inject each freshly instantiated preview character,
        /// so its components get their dependencies.
        /// </summary>
        [Inject] private Container _container;

        /// <summary>
        /// Instantiated once per preview card. Each instance gets its own render texture, sized by
        /// EnsureTexture to the supersampled card size.
        /// </summary>
        [Tooltip("Prefab mit SkinPreviewRig (Assets/Prefabs/MainMenu/Preview.prefab) -- pro "
                 + "Karte im Shop-/Loadout-Grid eine eigene Instanz mit eigener RenderTexture.")]
        [SerializeField] private SkinPreviewRig previewCardPrefab;

        /// <summary>
        /// Must be a prefab asset, because CreatePreviewRig instantiates a new copy for every card
        /// and applies a skin to that copy.
        /// </summary>
        [Tooltip("Hellmet-PREFAB (nicht die Szeneninstanz) -- pro Vorschaukarte wird davon eine "
                 + "eigene Instanz erzeugt und eingekleidet.")]
        [FormerlySerializedAs("buddyPreviewPrefab")]
        [SerializeField] private HellmetController hellmetPreviewPrefab;

        /// <summary>
        /// When this is null, Instantiate places the rigs at the scene root, and the local
        /// positions set in CreatePreviewRig then act as world positions.
        /// </summary>
        [Tooltip("Optionaler Elternknoten fuer instanzierte Vorschauen, nur zur Uebersicht in der "
                 + "Hierarchie. Leer lassen -> landen als Szenenwurzel.")]
        [SerializeField] private Transform previewSpawnRoot;

        /// <summary>
        /// Every call to the flow goes through a Unity null check, so leaving this empty only
        /// removes the camera moves.
        /// </summary>
        [Tooltip("Optional. Ist ein Flow gesetzt, faehrt die Menuekamera auf ihrem Dolly-Track zu "
                 + "der Station, die zum gerade gezeigten Bildschirm gehoert (siehe "
                 + "Assets/UI/MenuCamera). Leer lassen -> die Bildschirme wechseln genau wie "
                 + "vorher, nur ohne Kamerafahrt.")]
        [SerializeField] private MenuCameraFlow menuCameraFlow;

        /// <summary>
        /// Cleared on every lobby state update and when the lobby is left. Each use is guarded by a
        /// Unity null check.
        /// </summary>
        [Tooltip("Optional. Die Figurenreihe auf der Lobby-Buehne, zu der die Kamera faehrt. Sie "
                 + "folgt der Zahl der menschlichen Mitspieler.")]
        [SerializeField] private MenuLobbyLineup lobbyLineup;

        /// <summary>
        /// Rigs for shop and loadout cards sit at +index * 100 on x, and lobby rigs at -(index + 1)
        /// * 100, so the two sets never share a position.
        /// </summary>
        private const float PreviewSpacing = 100f;
        /// <summary>
        /// Key of the lobby character row that was last built. RebuildLobbyCharacters skips work
        /// while the key is unchanged, and null forces the next rebuild.
        /// </summary>
        private string _lobbyPreviewSignature;
        /// <summary>
        /// Optional container for the lobby character cards. Every use checks it for null.
        /// </summary>
        private VisualElement _currentLobbyCharacters;

        /// <summary>
        /// Factor applied to each preview size before the render texture is created. For example, a
        /// 160x200 shop card renders into a 480x600 texture.
        /// </summary>
        private const int PreviewSupersampling = 3;

        /// <summary>
        /// Used whenever the server sends no usable map names, so _maps always has at least one
        /// entry and the modulo in StepMap never divides by zero.
        /// </summary>
        private static readonly (string name, string displayName)[] FallbackMaps = { ("Prototype", "Prototype") };
        private (string name, string displayName)[] _maps = FallbackMaps;

        /// <summary>
        /// Card sizes in UI units, before supersampling, for shop, loadout and lobby previews.
        /// </summary>
        private static readonly Vector2Int ShopPreviewSize = new(160, 200);
        private static readonly Vector2Int LoadoutPreviewSize = new(140, 100);
        private static readonly Vector2Int LobbyPreviewSize = new(144, 180);
        /// <summary>
        /// Rigs shared by the shop grid and the loadout item grid. Each grid rebuild destroys all
        /// of them, so only one of those grids holds live previews at a time. The list count also
        /// sets the x offset of the next rig.
        /// </summary>
        private readonly List<SkinPreviewRig> _spawnedPreviews = new();
        /// <summary>
        /// Lobby character rigs are kept apart from _spawnedPreviews, so shop or loadout rebuilds
        /// never destroy them. Only ClearLobbyCharacters does.
        /// </summary>
        private readonly List<SkinPreviewRig> _lobbyPreviews = new();
        /// <summary>
        /// Slot row buttons in the same order as LoadoutSlots, because RefreshLoadoutSlotValues
        /// indexes both lists with one counter. A count of zero means SetupLoadout has not run yet.
        /// </summary>
        private readonly List<Button> _loadoutSlotButtons = new();
        /// <summary>
        /// One team per bot, as sent by the server, where 0 means not set. StepBotTeam overwrites
        /// entries with explicit teams when the host edits them.
        /// </summary>
        private readonly List<byte> _botTeams = new();

        private VisualElement _root;
        private VisualElement _splash;
        private Label _splashPrompt;
        private VisualElement _mainMenu;
        private VisualElement _currentLobby;
        private Label _currentLobbyHeader;
        private VisualElement _lobbies;
        private Label _lobbiesHeader;
        private VisualElement _settingsPanel;
        private Label _settingsPanelHeader;
        private VisualElement _playPanel;
        private VisualElement _loadoutPanel;
        private VisualElement _shopPanel;
        private Button _navPlayButton;
        private Button _navLoadoutButton;
        private Button _navShopButton;
        private Label _signedInAsLabel;
        private VisualElement _loadoutSlotsView;
        private Label _loadoutPanelHeader;
        private VisualElement _loadoutItemsView;
        private VisualElement _loadoutSlotList;
        private Label _loadoutItemsHeader;
        private VisualElement _loadoutItemsGrid;
        private Button _loadoutBackButton;
        private Button _loadoutSaveButton;
        private Button _loadoutCancelButton;
        private LoadoutSlot _loadoutOpenSlot;
        private ScrollView _lobbiesScrollView;
        private ScrollView _currentLobbyScrollView;
        private Button _lobbyListButton;
        private Button _hostButton;
        private Button _settingsButton;
        private Button _closeSettingsButton;
        private Button _exitButton;
        private Button _discordButton;
        private Button _instagramButton;
        private Button _closeLobbiesButton;
        private Button _refreshLobbiesButton;
        private Button _friendsButton;
        private Toggle _privateLobbyToggle;
        private Label _privateLobbyRowLabel;
        private Toggle _friendlyFireToggle;
        private Label _friendlyFireRowLabel;
        private Label _botCountRowLabel;
        private Label _botCountValueLabel;
        private Button _botCountPrevButton;
        private Button _botCountNextButton;
        /// <summary>
        /// Bot count chosen in the create-lobby panel. It is kept between 0 and MaxBotCount
        /// whenever the labels refresh.
        /// </summary>
        private int _botCount;
        private Label _teamRowLabel;
        private Label _teamValueLabel;
        private Button _teamPrevButton;
        private Button _teamNextButton;
        /// <summary>
        /// Teams are numbered from 1. The server's team for the local player replaces this value
        /// only when that team is 1 or higher.
        /// </summary>
        private byte _selectedTeam = 1;
        private Button _leaveCurrentLobbyButton;
        private Button _startGameButton;
        private Label _lobbyHintLabel;
        /// <summary>
        /// Created in Awake before RefreshLocalizedText runs, because that method forwards to it.
        /// </summary>
        private SettingsPanel _settings;

        private VisualElement _menuProfile;
        private Label _profileNameLabel;
        private Label _currencyLabel;
        private VisualElement _shopGrid;
        private Label _shopPanelHeader;
        private Label _shopHintLabel;
        private Button _buyCoinsButton;
        private readonly List<ShopEntryDto> _shopItems = new();
        /// <summary>
        /// Last coin total received. RebuildShopGrid compares prices against it, so a balance
        /// change only affects card styling after the next rebuild.
        /// </summary>
        private int _balance;

        private VisualElement _createLobby;
        private Label _createLobbyHeader;
        private Label _mapRowLabel;
        private Button _mapPrevButton;
        private Button _mapNextButton;
        private Label _mapValueLabel;
        private Label _weaponSetRowLabel;
        private Button _weaponSetPrevButton;
        private Button _weaponSetNextButton;
        private Label _weaponSetValueLabel;
        private Label _maxPlayersRowLabel;
        private Button _maxPlayersPrevButton;
        private Button _maxPlayersNextButton;
        private Label _maxPlayersValueLabel;
        private Label _matchDurationRowLabel;
        private Button _matchDurationPrevButton;
        private Button _matchDurationNextButton;
        private Label _matchDurationValueLabel;
        private Button _cancelCreateLobbyButton;
        private Button _confirmCreateLobbyButton;

        /// <summary>
        /// Indices into _maps, WeaponSets.All and MatchDurationOptions. The steppers keep them in
        /// range by wrapping around.
        /// </summary>
        private int _mapIndex;
        private int _weaponSetIndex;
        /// <summary>
        /// Starts at the upper bound, so MaxBotCount is 0 until the host lowers the player limit.
        /// </summary>
        private int _maxPlayers = MaxPlayersUpperBound;
        private int _matchDurationIndex;
        /// <summary>
        /// Match lengths in minutes. They are shown through a localized template and sent as
        /// MatchDurationMinutes.
        /// </summary>
        private static readonly int[] MatchDurationOptions = { 5, 10, 15 };
        /// <summary>
        /// Set by ShowCurrentLobby. It decides whether the start hint is shown and whether bot rows
        /// get editable team steppers.
        /// </summary>
        private bool _isHost;

        [SerializeField] public UnityEvent onCloseLobbies;
        [SerializeField] public UnityEvent onLobbiesClicked;
        public UnityEvent onOpenFriendsClicked;
        [SerializeField] public UnityEvent<CreateLobbyDataDto> onHostClicked;
        [SerializeField] public UnityEvent<Guid> onJoinClicked;
        [SerializeField] public UnityEvent onLeaveCurrentLobbyClicked;
        [SerializeField] public UnityEvent onStartGameClicked;
        [SerializeField] public UnityEvent onExitClicked;
        [SerializeField] public UnityEvent onBackClicked;
        /// <summary>
        /// Raised only when the loadout is saved. Draft edits and cancels raise
        /// onLoadoutPreviewChanged instead.
        /// </summary>
        [SerializeField] public UnityEvent<SkinDataDto> onSkinChanged;
        [SerializeField] public UnityEvent<SkinDataDto> onLoadoutPreviewChanged;
        [SerializeField] public UnityEvent onShopRequested;
        [SerializeField] public UnityEvent<ShopEntryDto> onPurchaseClicked;
        [SerializeField] public UnityEvent onBuyCoinsClicked;
        [SerializeField] public UnityEvent<byte> onTeamChanged = new();
        [SerializeField] public UnityEvent<int, byte> onBotTeamChanged = new();
        /// <summary>
        /// Lobby ids paired with their data, copied from the last list received, in the order the
        /// server's collection enumerates them.
        /// </summary>
        private readonly List<(Guid lobbyId, LobbyDto lobby)> _lobbyData = new();
        /// <summary>
        /// Holds only the join buttons of lobbies that are not full, so SetLobbyList never moves
        /// focus onto a disabled button.
        /// </summary>
        private readonly List<Button> _lobbyRowButtons = new();
        /// <summary>
        /// Human players as sent by the server, followed by bot entries built locally. Any index at
        /// or above _humanCount is a bot.
        /// </summary>
        private readonly List<PlayerDto> _currentLobbyPlayers = new();
        /// <summary>
        /// Skin ids in grid order. The first entry is also the fallback ResolveSkin uses for
        /// unknown ids.
        /// </summary>
        private readonly List<string> _availableSkins = new();
        /// <summary>
        /// The four slots shown as editable rows, with their labels. Platform has no row, so the UI
        /// cannot change it, but it still goes through the draft, the save and the preview events.
        /// </summary>
        private static readonly (LoadoutSlot slot, string label)[] LoadoutSlots =
        {
            (LoadoutSlot.Helmet, "HEADWEAR"),
            (LoadoutSlot.Face, "HEAD"),
            (LoadoutSlot.Body, "CHEST"),
            (LoadoutSlot.Legs, "LEGS"),
        };
        /// <summary>
        /// All five slots that are reset, compared and saved. It includes Platform, unlike
        /// LoadoutSlots.
        /// </summary>
        private static readonly LoadoutSlot[] SkinSlots =
        {
            LoadoutSlot.Helmet, LoadoutSlot.Face, LoadoutSlot.Body, LoadoutSlot.Legs, LoadoutSlot.Platform,
        };
        /// <summary>
        /// Holds unsaved loadout edits. BuildSkinData and HasLoadoutChanges index it directly, so
        /// ResetLoadoutDraft must have filled every SkinSlots key before they run.
        /// </summary>
        private readonly Dictionary<LoadoutSlot, string> _draftSkin = new();
        /// <summary>
        /// Max players from the last lobby state. A value of 0 or less makes MaxTeam fall back to
        /// the upper bound.
        /// </summary>
        private int _currentLobbyMaxPlayers;
        /// <summary>
        /// Number of human players in the last lobby state. It is counted before bot entries are
        /// appended to _currentLobbyPlayers.
        /// </summary>
        private int _humanCount;
        /// <summary>
        /// Name prefixes for the bot stepper arrows, followed by the bot index, such as
        /// "botTeamPrev2". RestoreBotArrowFocus parses these names back.
        /// </summary>
        private const string BotArrowPrev = "botTeamPrev";
        private const string BotArrowNext = "botTeamNext";

        // Preview-Bilder werden groesser gerendert, als sie in der Karte erscheinen.
        private static Vector2Int Supersampled(Vector2Int size)
        {
            return size * PreviewSupersampling;
        }

        /// <summary>
        /// Stellt eine Vorschau mit dem uebergebenen Skin in das Hellmet. focusSlot == null ->
        /// Standardkamera (Shop, Skin-Auswahl), gesetzter Slot -> Schnappschuss fuer einen Wechsel.
        /// </summary>
        private SkinPreviewRig SpawnPreview(SkinDataDto skin, LoadoutSlot? focusSlot,
            Vector2Int previewSize)
        {
            // The next x offset comes from how many rigs already exist, so the third card lands at
            // x = 200. A null rig is not stored, and the caller falls back to a text card.
            var rig = CreatePreviewRig(skin, focusSlot, previewSize, new Vector3(_spawnedPreviews.Count * PreviewSpacing, 0f, 0f));
            if (rig) _spawnedPreviews.Add(rig);
            return rig;
        }

        /// <summary>Baut eine Vorschau an der gegebenen lokalen Position.</summary>
        private SkinPreviewRig CreatePreviewRig(SkinDataDto skin, LoadoutSlot? focusSlot,
            Vector2Int previewSize, Vector3 localPosition)
        {
            // Returns null when either prefab is missing. Callers treat null as "no preview" and
            // build the card without a background image.
            if (!previewCardPrefab || !hellmetPreviewPrefab) return null;

            var rig = Instantiate(previewCardPrefab, previewSpawnRoot);
            var textureSize = Supersampled(previewSize);
            // The texture uses the supersampled size, while the card itself is laid out at
            // previewSize.
            rig.EnsureTexture(textureSize.x, textureSize.y);

            // The position is relative to previewSpawnRoot. The rotation is reset so every rig
            // faces the same way.
            rig.transform.localPosition = localPosition;
            rig.transform.localRotation = Quaternion.identity;

            // Reflex kennt die Preview-Prefabs nicht -- der Container liefert Input-
            // Actions und Services nur injiziert, nicht per FindObjectOfType.
            var buddy = Instantiate(hellmetPreviewPrefab);
            buddy.OcclusionOutlineEnabled = false; // in der Vorschau gibt es keine Szene zum Verdecken
            // Injection happens before the rig targets the character and before the skin is
            // applied, so neither step touches uninjected components.
            GameObjectInjector.InjectRecursive(buddy.gameObject, _container);

            rig.SetTarget(buddy.gameObject);
            buddy.ApplySkin(skin.Helmet, skin.Face, skin.Body, skin.Legs);
            // A null slot keeps the rig's default framing, which is used for shop and lobby cards.
            // A slot value frames that body part for loadout cards.
            rig.FocusOn(focusSlot);
            return rig;
        }

        /// <summary>
        /// Puts the candidate skin only on the slot being edited and uses the neutral "Hellmet" id
        /// everywhere else. For example, (Body, "X") gives Body X and Helmet, Face, Legs and
        /// Platform "Hellmet".
        /// </summary>
        private static SkinDataDto BuildLoadoutPreviewSkin(LoadoutSlot swappedSlot, string skinId)
        {
            const string NeutralSkinId = "Hellmet";
            return new SkinDataDto
            {
                Helmet = swappedSlot == LoadoutSlot.Helmet ? skinId : NeutralSkinId,
                Face = swappedSlot == LoadoutSlot.Face ? skinId : NeutralSkinId,
                Body = swappedSlot == LoadoutSlot.Body ? skinId : NeutralSkinId,
                Legs = swappedSlot == LoadoutSlot.Legs ? skinId : NeutralSkinId,
                Platform = NeutralSkinId,
            };
        }

        /// <summary>
        /// Destroys every shop and loadout rig. The Unity null check skips rigs that were already
        /// destroyed, and the list is emptied so offsets start at zero again.
        /// </summary>
        private void ClearSpawnedPreviews()
        {
            foreach (var rig in _spawnedPreviews)
            {
                if (rig) Destroy(rig.gameObject);
            }

            _spawnedPreviews.Clear();
        }

        /// <summary>
        /// The camera station is requested only when showing. When hiding, the next screen that is
        /// shown requests its own station.
        /// </summary>
        public void ShowSplash(bool isVisible)
        {
            if (isVisible) RequestStation(MenuStation.Splash);

            _splash.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Uses the shared progress indicator, so hiding the loading screen also hides any other
        /// progress message that is up.
        /// </summary>
        public void ShowLoadingScreen(bool isVisible)
        {
            if (isVisible)
            {
                _progress.Show("Connecting to server...");
            }
            else
            {
                _progress.Hide();
            }
        }

        /// <summary>
        /// Showing the menu re-enables it, because overlays disable it, and switches to the Play
        /// tab. That switch goes through ShowTab, so an unsaved loadout draft is discarded here
        /// without a dialog.
        /// </summary>
        public void ShowMainMenu(bool isVisible)
        {
            if (isVisible) RequestStation(MenuStation.Main);

            _mainMenu.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;

            if (isVisible)
            {
                _mainMenu.SetEnabled(true);
                ShowTab(MenuTab.Play);
                FocusDeferred(_hostButton);
            }
        }

        /// <summary>
        /// Showing uses the Initial keyword rather than Flex, so the root goes back to its default
        /// display instead of a forced value.
        /// </summary>
        public void ShowUI(bool isVisible)
        {
            _root.style.display = isVisible ? new StyleEnum<DisplayStyle>(StyleKeyword.Initial) : DisplayStyle.None;
        }

        /// <summary>Meldet, welche Station der Kamera als naechstes angefahren werden darf.
        /// No-op ohne gesetzten Flow.</summary>
        private void RequestStation(MenuStation station)
        {
            if (menuCameraFlow) menuCameraFlow.RequestStation(station);
        }

        /// <summary>Zeigt der Kamera das Ziel, das ein folgender Wechsel noch ansteuern wird.</summary>
        public void ReserveCameraRoute(MenuStation destination)
        {
            if (menuCameraFlow) menuCameraFlow.ReserveRoute(destination);
        }

        /// <summary>Nimmt den Vorgriff zurueck.</summary>
        public void ClearCameraRoute()
        {
            if (menuCameraFlow) menuCameraFlow.ClearRoute();
        }

        #region Screen blocker

        public void ShowProgressIndicator(string message)
        {
            _progress.Show(message);
        }

        public void SetProgressMessage(string message)
        {
            _progress.SetMessage(message);
        }

        public void HideProgressIndicator()
        {
            _progress.Hide();
        }
        #endregion

        /// <summary>
        /// Shown when the current host has closed the lobby and the player is returned to
        /// the main menu.
        /// </summary>
        public void ShowLobbyClosed()
        {
            // There is no cancel action. Confirming only returns focus to the host button after
            // the dialog closes.
            _confirmationBox.Show(
                title: "Lobby closed",
                message: "The host has left. The lobby was closed.",
                severity: ConfirmationSeverity.Warning,
                onConfirm: () => FocusDeferred(_hostButton),
                onCancel: null,
                confirmLabel: "OK",
                cancelLabel: "CANCEL");
        }

        /// <summary>
        /// The station is Main for None and Lobby for every other value, including HostStarted.
        /// </summary>
        public void ShowCurrentLobby(CurrentLobbyConfig value)
        {
            RequestStation(value == CurrentLobbyConfig.None ? MenuStation.Main : MenuStation.Lobby);

            switch (value)
            {
                case CurrentLobbyConfig.None:
                    _currentLobby.style.display = DisplayStyle.None;
                    // Lobby verlassen/geschlossen -> Figurenreihe raus.
                    _isHost = false;
                    if (lobbyLineup) lobbyLineup.Clear();
                    ClearLobbyCharacters();
                    break;
                // Restores both buttons to their default display, then reapplies the start
                // condition with the human count from the last lobby update.
                case CurrentLobbyConfig.Host:
                    _isHost = true;
                    _currentLobby.style.display = DisplayStyle.Flex;
                    _startGameButton.style.display = new StyleEnum<DisplayStyle>(StyleKeyword.Initial);
                    _leaveCurrentLobbyButton.style.display = new StyleEnum<DisplayStyle>(StyleKeyword.Initial);
                    ApplyStartCondition(_humanCount);
                    FocusDeferred(GetDefaultFocusTarget());
                    break;
                // Joiners can never start the game, so the start button and the hint are hidden
                // and focus goes to the leave button.
                case CurrentLobbyConfig.Join:
                    _isHost = false;
                    _currentLobby.style.display = DisplayStyle.Flex;
                    _startGameButton.style.display = DisplayStyle.None;
                    _leaveCurrentLobbyButton.style.display = new StyleEnum<DisplayStyle>(StyleKeyword.Initial);
                    _lobbyHintLabel.style.display = DisplayStyle.None;
                    FocusDeferred(_leaveCurrentLobbyButton);
                    break;
                // After the host starts, both buttons are hidden. _isHost is left as it was.
                case CurrentLobbyConfig.HostStarted:
                    _currentLobby.style.display = DisplayStyle.Flex;
                    _startGameButton.style.display = DisplayStyle.None;
                    _leaveCurrentLobbyButton.style.display = DisplayStyle.None;
                    _lobbyHintLabel.style.display = DisplayStyle.None;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }

            // Every case changes an overlay's visibility, so the main menu's enabled state is
            // recalculated here.
            UpdateMainMenuInteractivity();

            // Leaving the lobby hides the element that may have held focus, so a fallback target
            // is picked only in this case.
            if (value == CurrentLobbyConfig.None)
            {
                EnsureFocus();
            }
        }

        /// <summary>
        /// When the list opens, focus goes to its refresh button. When it closes, focus goes back
        /// to the button that opened it.
        /// </summary>
        public void ShowLobbies(bool show)
        {
            _lobbies.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            UpdateMainMenuInteractivity();
            FocusDeferred(show ? _refreshLobbiesButton : _lobbyListButton);
        }

        public void ShowSettingsPanel(bool value)
        {
            // Opening asks for the Options station. Closing returns to Main, and tab changes
            // inside settings may later switch between Options and Credits.
            RequestStation(value ? MenuStation.Options : MenuStation.Main);

            _settingsPanel.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            UpdateMainMenuInteractivity();

            if (value)
            {
                // The panel helper is reset on every open, before its default focus target is
                // chosen.
                _settings.Reset();
                FocusDeferred(_settings.DefaultFocusTarget);
            }
            else
            {
                FocusDeferred(_settingsButton);
            }
        }

        /// <summary>
        /// Called once from Awake. The bot and team buttons are optional and null-checked, while
        /// the other stepper buttons must exist. It ends by filling in every value label.
        /// </summary>
        private void SetupCreateLobby()
        {
            _mapPrevButton.clicked += () => StepMap(-1);
            _mapNextButton.clicked += () => StepMap(1);
            _weaponSetPrevButton.clicked += () => StepWeaponSet(-1);
            _weaponSetNextButton.clicked += () => StepWeaponSet(1);
            _maxPlayersPrevButton.clicked += () => StepMaxPlayers(-1);
            _maxPlayersNextButton.clicked += () => StepMaxPlayers(1);
            _matchDurationPrevButton.clicked += () => StepMatchDuration(-1);
            _matchDurationNextButton.clicked += () => StepMatchDuration(1);
            if (_botCountPrevButton != null) _botCountPrevButton.clicked += () => StepBotCount(-1);
            if (_botCountNextButton != null) _botCountNextButton.clicked += () => StepBotCount(1);
            _cancelCreateLobbyButton.clicked += () => ShowCreateLobby(false);
            _confirmCreateLobbyButton.clicked += OnConfirmCreateLobbyClicked;
            if (_teamPrevButton != null) _teamPrevButton.clicked += () => StepTeam(-1);
            if (_teamNextButton != null) _teamNextButton.clicked += () => StepTeam(1);
            RefreshCreateLobbyLabels();
        }

        /// <summary>
        /// Opening focuses the map arrow. Closing, by cancel or confirm, returns focus to the host
        /// button.
        /// </summary>
        public void ShowCreateLobby(bool value)
        {
            _createLobby.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            UpdateMainMenuInteractivity();
            FocusDeferred(value ? _mapNextButton : _hostButton);
        }

        private void StepMap(int direction)
        {
            // The remainder in C# keeps the sign of the dividend, so the length is added before
            // the second modulo. For example, with 3 maps, index 0 and direction -1: -1 % 3 = -1,
            // plus 3 is 2, and 2 % 3 = 2.
            _mapIndex = ((_mapIndex + direction) % _maps.Length + _maps.Length) % _maps.Length;
            RefreshCreateLobbyLabels();
        }

        private void StepWeaponSet(int direction)
        {
            var all = WeaponSets.All;
            // Wraps the same way as StepMap. With a single weapon set the arrows are disabled
            // anyway.
            _weaponSetIndex = ((_weaponSetIndex + direction) % all.Length + all.Length) % all.Length;
            RefreshCreateLobbyLabels();
        }

        private void StepMaxPlayers(int direction)
        {
            // Clamps instead of wrapping, so the value stays between 1 and 4 and the arrow at each
            // end is disabled.
            _maxPlayers = Mathf.Clamp(
                _maxPlayers + direction,
                MaxPlayersLowerBound,
                MaxPlayersUpperBound);

            RefreshCreateLobbyLabels();
        }

        private void StepMatchDuration(int direction)
        {
            // Wraps through 5, 10 and 15 minutes, so stepping forward from 15 gives 5.
            _matchDurationIndex = ((_matchDurationIndex + direction) % MatchDurationOptions.Length
                                   + MatchDurationOptions.Length) % MatchDurationOptions.Length;
            RefreshCreateLobbyLabels();
        }

        /// <summary>
        /// The seats left for bots under the upper bound. Max players 3 allows 1 bot, and max
        /// players 4 allows none.
        /// </summary>
        private int MaxBotCount => Mathf.Max(0, MaxPlayersUpperBound - _maxPlayers);

        private void StepBotCount(int direction)
        {
            // Clamped to 0..MaxBotCount, and the label refresh clamps it again in case max players
            // changed since.
            _botCount = Mathf.Clamp(_botCount + direction, 0, MaxBotCount);
            RefreshCreateLobbyLabels();
        }

        /// <summary>
        /// Recomputes every value label and arrow state from the current indices.
        /// RefreshLocalizedText also calls it, because the duration text depends on the language.
        /// </summary>
        private void RefreshCreateLobbyLabels()
        {
            _mapValueLabel.text = _maps[_mapIndex].displayName;
            _weaponSetValueLabel.text = WeaponSets.All[_weaponSetIndex].DisplayName;
            _maxPlayersValueLabel.text = _maxPlayers.ToString();
            // The localized template holds a "{0}" placeholder that is replaced with the minutes,
            // so 10 fills in as "10".
            _matchDurationValueLabel.text = Localization.Get("lobby.duration.minutes")
                .Replace("{0}", MatchDurationOptions[_matchDurationIndex].ToString());

            // Both weapon arrows are disabled when WeaponSets.All has only one entry.
            var weaponChoiceAvailable = WeaponSets.All.Length > 1;
            _weaponSetPrevButton.SetEnabled(weaponChoiceAvailable);
            _weaponSetNextButton.SetEnabled(weaponChoiceAvailable);

            _maxPlayersPrevButton.SetEnabled(_maxPlayers > MaxPlayersLowerBound);
            _maxPlayersNextButton.SetEnabled(_maxPlayers < MaxPlayersUpperBound);

            // Raising max players lowers MaxBotCount, so the bot count is clamped again here. For
            // example, with max players 2 and 2 bots, stepping up to 3 cuts the bots to 1.
            _botCount = Mathf.Clamp(_botCount, 0, MaxBotCount);
            if (_botCountValueLabel != null) _botCountValueLabel.text = _botCount.ToString();
            _botCountPrevButton?.SetEnabled(_botCount > 0);
            _botCountNextButton?.SetEnabled(_botCount < MaxBotCount);
        }

        /// <summary>
        /// Reads the selections first, then hides the panel, which also refocuses the host button,
        /// and only then raises onHostClicked with the settings.
        /// </summary>
        private void OnConfirmCreateLobbyClicked()
        {
            var map = _maps[_mapIndex];
            var weaponSet = WeaponSets.All[_weaponSetIndex].Id;

            ShowCreateLobby(false);

            // Missing toggles fall back to a public lobby with friendly fire on, which matches the
            // default Awake gives the friendly-fire toggle.
            onHostClicked?.Invoke(new CreateLobbyDataDto
            {
                MapName = map.name,
                WeaponSet = (byte)weaponSet,
                MaxPlayers = _maxPlayers,
                MatchDurationMinutes = MatchDurationOptions[_matchDurationIndex],
                IsPrivate = _privateLobbyToggle?.value ?? false,
                FriendlyFire = _friendlyFireToggle?.value ?? true,
                BotCount = _botCount,
            });
        }

        private void OnFriendsButtonClicked()
        {
            onOpenFriendsClicked?.Invoke();
        }

        #region UI Toolkit Logic
        /// <summary>
        /// Q returns null for a name missing from the UXML. Elements that are later null-checked
        /// are optional, while the others are used directly when the clicks are wired below, so
        /// they must exist.
        /// </summary>
        private void Awake()
        {
            _root = GetComponent<UIDocument>().rootVisualElement;
            _splash = _root.Q<VisualElement>("splash");
            _splashPrompt = _root.Q<Label>("splashPrompt");
            _mainMenu = _root.Q<VisualElement>("mainMenu");
            _currentLobby = _root.Q<VisualElement>("currentLobby");
            _currentLobbyHeader = _root.Q<Label>("currentLobbyHeader");
            _lobbies = _root.Q<VisualElement>("lobbies");
            _lobbiesHeader = _root.Q<Label>("lobbiesHeader");
            _settingsPanel = _root.Q<VisualElement>("settingsPanel");
            _settingsPanelHeader = _root.Q<Label>("settingsPanelHeader");
            _playPanel = _root.Q<VisualElement>("playPanel");
            _loadoutPanel = _root.Q<VisualElement>("loadoutPanel");
            _shopPanel = _root.Q<VisualElement>("shopPanel");
            _menuProfile = _root.Q<VisualElement>("menuProfile");
            _signedInAsLabel = _root.Q<Label>("signedInAsLabel");
            _profileNameLabel = _root.Q<Label>("profileNameLabel");
            _currencyLabel = _root.Q<Label>("currencyLabel");
            var versionLabel = _root.Q<Label>("versionLabel");
            // The version label is optional. It shows the application version with a "v" prefix.
            if (versionLabel != null) versionLabel.text = "v" + Application.version;
            _shopGrid = _root.Q<VisualElement>("shopGrid");
            _shopPanelHeader = _root.Q<Label>("shopPanelHeader");
            _shopHintLabel = _root.Q<Label>("shopHintLabel");
            _buyCoinsButton = _root.Q<Button>("buyCoinsButton");
            _navPlayButton = _root.Q<Button>("navPlayButton");
            _navLoadoutButton = _root.Q<Button>("navLoadoutButton");
            _navShopButton = _root.Q<Button>("navShopButton");
            _loadoutSlotsView = _root.Q<VisualElement>("loadoutSlotsView");
            _loadoutPanelHeader = _root.Q<Label>("loadoutPanelHeader");
            _loadoutItemsView = _root.Q<VisualElement>("loadoutItemsView");
            _loadoutSlotList = _root.Q<VisualElement>("loadoutSlotList");
            _loadoutItemsHeader = _root.Q<Label>("loadoutItemsHeader");
            _loadoutItemsGrid = _root.Q<VisualElement>("loadoutItemsGrid");
            _loadoutBackButton = _root.Q<Button>("loadoutBackButton");
            _loadoutSaveButton = _root.Q<Button>("loadoutSaveButton");
            _loadoutCancelButton = _root.Q<Button>("loadoutCancelButton");
            _closeLobbiesButton = _root.Q<Button>("closeLobbiesButton");
            _refreshLobbiesButton = _root.Q<Button>("refreshLobbiesButton");
            _friendsButton = _root.Q<Button>("friendsButton");
            _privateLobbyToggle = _root.Q<Toggle>("privateLobbyToggle");
            _privateLobbyRowLabel = _root.Q<Label>("privateLobbyRowLabel");
            _friendlyFireToggle = _root.Q<Toggle>("friendlyFireToggle");
            _friendlyFireRowLabel = _root.Q<Label>("friendlyFireRowLabel");
            _botCountRowLabel = _root.Q<Label>("botCountRowLabel");
            _botCountValueLabel = _root.Q<Label>("botCountValueLabel");
            _botCountPrevButton = _root.Q<Button>("botCountPrevButton");
            _botCountNextButton = _root.Q<Button>("botCountNextButton");
            // Friendly fire starts switched on for new lobbies.
            if (_friendlyFireToggle != null) _friendlyFireToggle.value = true;
            _teamRowLabel = _root.Q<Label>("teamRowLabel");
            _teamValueLabel = _root.Q<Label>("teamValueLabel");
            _teamPrevButton = _root.Q<Button>("teamPrevButton");
            _teamNextButton = _root.Q<Button>("teamNextButton");
            _leaveCurrentLobbyButton = _root.Q<Button>("leaveCurrentLobbyButton");
            _startGameButton = _root.Q<Button>("startGameButton");
            _lobbyHintLabel = _root.Q<Label>("lobbyHintLabel");
            _createLobby = _root.Q<VisualElement>("createLobby");
            _createLobbyHeader = _root.Q<Label>("createLobbyHeader");
            _mapRowLabel = _root.Q<Label>("mapRowLabel");
            _mapPrevButton = _root.Q<Button>("mapPrevButton");
            _mapNextButton = _root.Q<Button>("mapNextButton");
            _mapValueLabel = _root.Q<Label>("mapValueLabel");
            _weaponSetRowLabel = _root.Q<Label>("weaponSetRowLabel");
            _weaponSetPrevButton = _root.Q<Button>("weaponSetPrevButton");
            _weaponSetNextButton = _root.Q<Button>("weaponSetNextButton");
            _weaponSetValueLabel = _root.Q<Label>("weaponSetValueLabel");
            _maxPlayersRowLabel = _root.Q<Label>("maxPlayersRowLabel");
            _maxPlayersPrevButton = _root.Q<Button>("maxPlayersPrevButton");
            _maxPlayersNextButton = _root.Q<Button>("maxPlayersNextButton");
            _maxPlayersValueLabel = _root.Q<Label>("maxPlayersValueLabel");
            _matchDurationRowLabel = _root.Q<Label>("matchDurationRowLabel");
            _matchDurationPrevButton = _root.Q<Button>("matchDurationPrevButton");
            _matchDurationNextButton = _root.Q<Button>("matchDurationNextButton");
            _matchDurationValueLabel = _root.Q<Label>("matchDurationValueLabel");
            _cancelCreateLobbyButton = _root.Q<Button>("cancelCreateLobbyButton");
            _confirmCreateLobbyButton = _root.Q<Button>("confirmCreateLobbyButton");
            _lobbiesScrollView = _root.Q<ScrollView>("lobbiesScrollView");
            _currentLobbyScrollView = _root.Q<ScrollView>("currentLobbyScrollView");
            _currentLobbyCharacters = _root.Q<VisualElement>("currentLobbyCharacters");
            _lobbyListButton = _root.Q<Button>("lobbyListButton");
            _hostButton = _root.Q<Button>("hostButton");
            _settingsButton = _root.Q<Button>("settingsButton");
            _closeSettingsButton = _root.Q<Button>("closeSettingsButton");
            _exitButton = _root.Q<Button>("exitButton");
            _discordButton = _root.Q<Button>("discordButton");
            _instagramButton = _root.Q<Button>("instagramButton");

            _hostButton.clicked += OnHostButtonClicked;
            _lobbyListButton.clicked += OnLobbyListButtonClicked;
            _closeLobbiesButton.clicked += OnCloseLobbiesButtonClicked;
            // Refresh and the lobby list button share one handler, so both raise onLobbiesClicked.
            _refreshLobbiesButton.clicked += OnLobbyListButtonClicked;

            if (_friendsButton != null)
            {
                _friendsButton.clicked += OnFriendsButtonClicked;
            }

            _leaveCurrentLobbyButton.clicked += OnLeaveCurrentLobbyClicked;
            _startGameButton.clicked += OnStartGameButtonClicked;
            _exitButton.clicked += OnExitButtonClicked;

            _settingsButton.clicked += () => ShowSettingsPanel(true);
            _closeSettingsButton.clicked += () => ShowSettingsPanel(false);
            // The two social buttons open their SocialLinks address through Application.OpenURL.
            _discordButton.clicked += () => Application.OpenURL(SocialLinks.Discord);
            _instagramButton.clicked += () => Application.OpenURL(SocialLinks.Instagram);

            // Tab buttons go through RequestTab, so leaving the loadout tab with unsaved edits
            // asks for confirmation first.
            _navPlayButton.clicked += () => RequestTab(MenuTab.Play);
            _navLoadoutButton.clicked += () => RequestTab(MenuTab.Loadout);
            _navShopButton.clicked += () => RequestTab(MenuTab.Shop);
            _buyCoinsButton.clicked += OnBuyCoinsButtonClicked;

            // SetupLoadout fills the slot rows and the draft before any tab switch can read them.
            // The settings helper must be bound before RefreshLocalizedText forwards to it.
            SetupCreateLobby();
            SetupLoadout();
            _settings = new SettingsPanel(_audioManager);
            _settings.Bind(_root);
            // The Credits tab moves the camera to the Credits station. Any other settings tab
            // moves it to Options.
            _settings.TabChanged += tab => RequestStation(
                tab == SettingsTab.Credits ? MenuStation.Credits : MenuStation.Options);

            // Keyboard/gamepad navigation can land on the Menu or Lobbies containers
            // (e.g. the initial UI input). Those aren't focusable themselves; delegate
            // to the active screen's default target instead.
            _root.RegisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);

            // Fills every text once now, then again on each language change. OnDestroy removes the
            // subscription.
            RefreshLocalizedText();
            Localization.OnLanguageChanged += RefreshLocalizedText;
        }

        /// <summary>
        /// Optional labels are null-checked. The create-lobby values are refreshed too, because the
        /// duration label comes from a localized template.
        /// </summary>
        private void RefreshLocalizedText()
        {
            _splashPrompt.text = Localization.Get("menu.splash.prompt");
            _navPlayButton.text = Localization.Get("nav.play");
            _navShopButton.text = Localization.Get("nav.shop");
            _navLoadoutButton.text = Localization.Get("nav.loadout");
            _signedInAsLabel.text = Localization.Get("menu.signedinas");
            _hostButton.text = Localization.Get("play.hostgame");
            _lobbyListButton.text = Localization.Get("play.findlobby");
            _loadoutPanelHeader.text = Localization.Get("nav.loadout");
            _loadoutCancelButton.text = Localization.Get("ui.cancel");
            _loadoutSaveButton.text = Localization.Get("ui.save");
            _loadoutBackButton.text = Localization.Get("ui.back");
            _shopPanelHeader.text = Localization.Get("nav.shop");
            _buyCoinsButton.text = Localization.Get("shop.buybutton");
            _settingsButton.text = Localization.Get("ui.settings");
            _exitButton.text = Localization.Get("ui.quit");
            _currentLobbyHeader.text = Localization.Get("lobby.currentheader");
            _startGameButton.text = Localization.Get("lobby.startgame");
            _leaveCurrentLobbyButton.text = Localization.Get("lobby.leave");
            _createLobbyHeader.text = Localization.Get("lobby.newheader");
            _mapRowLabel.text = Localization.Get("lobby.map");
            _weaponSetRowLabel.text = Localization.Get("lobby.weapons");
            _maxPlayersRowLabel.text = Localization.Get("lobby.players");
            _matchDurationRowLabel.text = Localization.Get("lobby.duration");
            _privateLobbyRowLabel.text = Localization.Get("lobby.private");

            if (_friendlyFireRowLabel != null) _friendlyFireRowLabel.text = Localization.Get("lobby.friendlyfire");
            if (_teamRowLabel != null) _teamRowLabel.text = Localization.Get("lobby.team");
            if (_botCountRowLabel != null) _botCountRowLabel.text = Localization.Get("lobby.bots");
            _cancelCreateLobbyButton.text = Localization.Get("ui.cancel");
            _confirmCreateLobbyButton.text = Localization.Get("ui.create");
            RefreshCreateLobbyLabels();
            _lobbiesHeader.text = Localization.Get("lobby.openheader");
            _closeLobbiesButton.text = Localization.Get("ui.close");

            if (_friendsButton != null)
            {
                _friendsButton.text = Localization.Get("lobby.friends");
            }

            _refreshLobbiesButton.text = Localization.Get("ui.refresh");
            _settingsPanelHeader.text = Localization.Get("ui.settings");
            _closeSettingsButton.text = Localization.Get("ui.close");
            _settings.RefreshLocalizedText();
        }

        /// <summary>
        /// Reads the inline style values this class sets, not resolved styles. Only panels shown
        /// through code with Flex count as overlays.
        /// </summary>
        private void UpdateMainMenuInteractivity()
        {
            var overlayVisible =
                _lobbies.style.display == DisplayStyle.Flex ||
                _currentLobby.style.display == DisplayStyle.Flex ||
                _createLobby.style.display == DisplayStyle.Flex ||
                _settingsPanel.style.display == DisplayStyle.Flex;

            _mainMenu.SetEnabled(!overlayVisible);
        }

        /// <summary>
        /// An element counts as focusable only if it is attached to a panel, enabled along with all
        /// its ancestors, and neither it nor any ancestor resolves to display None.
        /// </summary>
        private static bool IsFocusable(VisualElement element)
        {
            if (element?.panel == null)
            {
                return false;
            }

            if (!element.enabledInHierarchy)
            {
                return false;
            }

            for (var current = element; current != null; current = current.parent)
            {
                if (current.resolvedStyle.display == DisplayStyle.None)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Re-focus after the next UI layout pass, since the target button may only
        /// become focusable (enabled, display:flex) as a result of the current action.
        /// </summary>
        private void FocusDeferred(VisualElement target)
        {
            if (target == null)
            {
                return;
            }

            target.schedule.Execute(() =>
            {
                if (IsFocusable(target))
                {
                    target.Focus();
                }
            });
        }

        /// <summary>
        /// Checks the topmost overlays first, from settings through create lobby, lobby controls
        /// and the lobby list, down to the host and Play tab buttons. Returns null when none of
        /// them is focusable.
        /// </summary>
        private VisualElement GetDefaultFocusTarget()
        {
            if (IsFocusable(_closeSettingsButton)) return _closeSettingsButton;
            if (IsFocusable(_confirmCreateLobbyButton)) return _confirmCreateLobbyButton;
            if (IsFocusable(_startGameButton)) return _startGameButton;
            if (IsFocusable(_leaveCurrentLobbyButton)) return _leaveCurrentLobbyButton;
            if (IsFocusable(_closeLobbiesButton)) return _closeLobbiesButton;
            if (IsFocusable(_hostButton)) return _hostButton;
            if (IsFocusable(_navPlayButton)) return _navPlayButton;
            return null;
        }

        /// <summary>
        /// Leaves a still-usable focus alone. Otherwise it schedules focus on the highest-priority
        /// visible button.
        /// </summary>
        public void EnsureFocus()
        {
            if (IsFocusable(_root?.panel?.focusController?.focusedElement as VisualElement))
            {
                return;
            }

            FocusDeferred(GetDefaultFocusTarget());
        }

        /// <summary>
        /// Focuses at once rather than deferred, because the event is already in flight. Stopping
        /// propagation keeps this move from also being applied to the element it came from.
        /// </summary>
        private void OnNavigationMove(NavigationMoveEvent evt)
        {
            if (IsFocusable(_root?.panel?.focusController?.focusedElement as VisualElement))
            {
                return;
            }

            var target = GetDefaultFocusTarget();

            if (target == null)
            {
                return;
            }

            target.Focus();
            evt.StopPropagation();
        }

        /// <summary>
        /// Removes the language subscription, the navigation callback and the click handlers that
        /// were added as named methods.
        /// </summary>
        private void OnDestroy()
        {
            Localization.OnLanguageChanged -= RefreshLocalizedText;

            if (_root != null)
            {
                _root.UnregisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);
            }

            if (_lobbyListButton != null) _lobbyListButton.clicked -= OnLobbyListButtonClicked;
            if (_hostButton != null) _hostButton.clicked -= OnHostButtonClicked;
            if (_confirmCreateLobbyButton != null) _confirmCreateLobbyButton.clicked -= OnConfirmCreateLobbyClicked;
            if (_closeLobbiesButton != null) _closeLobbiesButton.clicked -= OnCloseLobbiesButtonClicked;
            if (_refreshLobbiesButton != null) _refreshLobbiesButton.clicked -= OnLobbyListButtonClicked;
            if (_friendsButton != null) _friendsButton.clicked -= OnFriendsButtonClicked;
            if (_leaveCurrentLobbyButton != null) _leaveCurrentLobbyButton.clicked -= OnLeaveCurrentLobbyClicked;
            if (_startGameButton != null) _startGameButton.clicked -= OnStartGameButtonClicked;
            if (_exitButton != null) _exitButton.clicked -= OnExitButtonClicked;
            if (_loadoutBackButton != null) _loadoutBackButton.clicked -= ShowLoadoutSlotsView;
            if (_loadoutSaveButton != null) _loadoutSaveButton.clicked -= SaveLoadout;
            if (_loadoutCancelButton != null) _loadoutCancelButton.clicked -= CancelLoadout;
            if (_buyCoinsButton != null) _buyCoinsButton.clicked -= OnBuyCoinsButtonClicked;
        }

        #region Navigation

        /// <summary>
        /// Leaving the Loadout tab discards an unsaved draft; the discard dialog
        /// confirms before the draft is touched.
        /// </summary>
        private void RequestTab(MenuTab tab)
        {
            // The dialog is skipped when switching to Loadout itself, when the slot rows were
            // never built, or when the draft matches the stored loadout. Only then does the switch
            // happen at once.
            if (tab == MenuTab.Loadout || _loadoutSlotButtons.Count == 0 || !HasLoadoutChanges())
            {
                ShowTab(tab);
                return;
            }

            _confirmationBox.Show(
                title: "Discard changes?",
                message: "Your loadout has unsaved changes. Leaving will discard them.",
                severity: ConfirmationSeverity.Warning,
                onConfirm: () => ShowTab(tab),
                onCancel: FocusLoadoutSlotRow,
                confirmLabel: "Discard",
                cancelLabel: "Keep editing");
        }

        private void ShowTab(MenuTab tab)
        {
            // Play maps to the Main station, while Loadout and Shop have their own stations.
            RequestStation(tab == MenuTab.Loadout ? MenuStation.Loadout
                : tab == MenuTab.Shop ? MenuStation.Shop
                : MenuStation.Main);

            _playPanel.style.display = tab == MenuTab.Play ? DisplayStyle.Flex : DisplayStyle.None;
            _loadoutPanel.style.display = tab == MenuTab.Loadout ? DisplayStyle.Flex : DisplayStyle.None;
            _shopPanel.style.display = tab == MenuTab.Shop ? DisplayStyle.Flex : DisplayStyle.None;

            SetActiveNav(_navPlayButton, tab == MenuTab.Play);
            SetActiveNav(_navLoadoutButton, tab == MenuTab.Loadout);
            SetActiveNav(_navShopButton, tab == MenuTab.Shop);

            // Entering Loadout always starts at the slot list. Leaving it with changes discards
            // the draft here, because RequestTab has already confirmed or, as with ShowMainMenu,
            // no dialog is asked for.
            if (tab == MenuTab.Loadout)
            {
                ShowLoadoutSlotsView();
            }
            else if (_loadoutSlotButtons.Count > 0 && HasLoadoutChanges())
            {
                CancelLoadout();
            }

            // Every switch to Shop clears the grid and asks for a fresh offer.
            if (tab == MenuTab.Shop)
            {
                OpenShop();
            }
        }

        #endregion

        #region Shop

        /// <summary>
        /// Drops the previous shop contents and asks the server for the current offer.
        /// The offer arrives through <see cref="SetShopOffer"/>.
        /// </summary>
        private void OpenShop()
        {
            // Clears the items, the cards and the shared previews, then shows a loading hint until
            // SetShopOffer or ShowShopMessage replaces it.
            _shopItems.Clear();
            _shopGrid.Clear();
            ClearSpawnedPreviews();
            _shopHintLabel.style.display = DisplayStyle.Flex;
            _shopHintLabel.text = Localization.Get("ui.loading");
            onShopRequested?.Invoke();
        }

        /// <summary>
        /// Shows the offer last returned by the server, together with the
        /// player's current coin total.
        /// </summary>
        public void SetShopOffer(ShopOfferDto offer)
        {
            // A null offer leaves an empty grid and keeps the old balance. The balance is set
            // before the rebuild so affordability uses the new total.
            _shopItems.Clear();

            if (offer?.Items != null)
            {
                _shopItems.AddRange(offer.Items);
            }

            if (offer != null)
            {
                SetCurrency(offer.Balance);
            }

            RebuildShopGrid();
        }

        /// <summary>Shows an informational message in place of the shop grid.</summary>
        public void ShowShopMessage(string message)
        {
            _shopItems.Clear();
            _shopGrid.Clear();
            ClearSpawnedPreviews();
            _shopHintLabel.style.display = DisplayStyle.Flex;
            _shopHintLabel.text = message;
            // The message replaces the grid, so focus goes to the shop tab button.
            FocusDeferred(_navShopButton);
        }

        private void OnBuyCoinsButtonClicked()
        {
            onBuyCoinsClicked?.Invoke();
        }

        public void SetBuyCoinsEnabled(bool enabled)
        {
            _buyCoinsButton?.SetEnabled(enabled);
        }

        /// <summary>Moves focus onto the first focusable shop card, or the shop tab if there is none.</summary>
        public void FocusShopGrid()
        {
            // Owned cards are disabled and fail IsFocusable, so the first purchasable card is
            // chosen.
            var firstItem = _shopGrid?.Children().FirstOrDefault(IsFocusable);
            FocusDeferred(firstItem ?? (VisualElement)_navShopButton);
        }

        /// <summary>
        /// Builds one button per entry. Owned entries are disabled and labelled OWNED, entries
        /// priced above the balance get an extra class but stay clickable, and focus goes to the
        /// first card that is not owned.
        /// </summary>
        private void RebuildShopGrid()
        {
            _shopGrid.Clear();
            ClearSpawnedPreviews();

            if (_shopItems.Count == 0)
            {
                _shopHintLabel.style.display = DisplayStyle.Flex;
                _shopHintLabel.text = Localization.Get("shop.empty");
                FocusDeferred(_navShopButton);
                return;
            }

            _shopHintLabel.style.display = DisplayStyle.None;
            Button firstCard = null;

            foreach (var entry in _shopItems)
            {
                // Each card's click handler captures its own copy of the entry.
                var item = entry;
                var card = new Button(() => onPurchaseClicked?.Invoke(item));
                card.AddToClassList("shop-card");

                // Shop previews dress every part, including Platform, in the offered skin.
                var skin = new SkinDataDto
                {
                    Helmet = item.SkinName,
                    Face = item.SkinName,
                    Body = item.SkinName,
                    Legs = item.SkinName,
                    Platform = item.SkinName,
                };
                var rig = SpawnPreview(skin, null, ShopPreviewSize);

                // Cards with a rig show its render texture as their background. Without a rig, the
                // skin name is printed inside the card instead.
                if (rig)
                {
                    card.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rig.RenderTexture));
                }
                else
                {
                    var previewLabel = new Label(item.SkinName);
                    previewLabel.AddToClassList("shop-card__preview-label");
                    card.Add(previewLabel);
                }
                var nameLabel = new Label(item.SkinName);
                nameLabel.AddToClassList("shop-card__name");

                var priceLabel = new Label(item.Owned
                    ? "OWNED"
                    : item.Price.ToString());
                priceLabel.AddToClassList("shop-card__price");

                card.Add(nameLabel);
                card.Add(priceLabel);

                if (item.Owned)
                {
                    card.AddToClassList("shop-card--owned");
                    card.SetEnabled(false);
                }
                else
                {
                    if (item.Price > _balance)
                    {
                        card.AddToClassList("shop-card--unaffordable");
                    }

                    // Only purchasable cards can become the focus target.
                    firstCard ??= card;
                }

                _shopGrid.Add(card);
            }

            FocusDeferred(firstCard ?? (VisualElement)_navShopButton);
        }

        #endregion

        #region Loadout

        /// <summary>Receives the map names known to the server so the host can choose among them.</summary>
        public void SetMapList(IEnumerable<MapInfoDto> maps)
        {
            // Blank names are dropped, and a blank display name falls back to the name. For
            // example, {Name "arena", DisplayName ""} becomes ("arena", "arena").
            var names = maps == null
                ? new List<(string, string)>()
                : maps.Where(m => !string.IsNullOrWhiteSpace(m.Name))
                    .Select(m => (m.Name, string.IsNullOrWhiteSpace(m.DisplayName) ? m.Name : m.DisplayName))
                    .ToList();

            // The current choice is remembered by name, so a reordered list keeps the same map. If
            // that map is gone, the index goes back to 0.
            var previousName = _maps.Length > 0 && _mapIndex < _maps.Length ? _maps[_mapIndex].name : null;
            _maps = names.Count > 0 ? names.ToArray() : FallbackMaps;

            var restoredIndex = Array.FindIndex(_maps, m => m.name == previousName);
            _mapIndex = restoredIndex >= 0 ? restoredIndex : 0;

            // The labels exist only after Awake, so they are refreshed only once the lookup has
            // happened.
            if (_mapValueLabel != null)
            {
                RefreshCreateLobbyLabels();
            }
        }

        /// <summary>
        /// Replaces the skin list, writes the server's skin into LoadoutData, rebuilds the draft
        /// from it, which drops any unsaved edits, refreshes the slot rows if they exist, and
        /// raises the preview event.
        /// </summary>
        public void SetLoadoutData(IEnumerable<string> skins, SkinDataDto currentSkin)
        {
            _availableSkins.Clear();

            if (skins != null)
            {
                _availableSkins.AddRange(skins);
            }

            ApplyServerSkin(currentSkin);
            ResetLoadoutDraft();

            if (_loadoutSlotButtons.Count > 0)
            {
                RefreshLoadoutSlotValues();
            }

            onLoadoutPreviewChanged?.Invoke(BuildSkinData());
        }

        /// <summary>Adds one freshly owned skin to the draft list without disturbing edits in progress.</summary>
        public void AddAvailableSkin(string skinName)
        {
            // Blank and duplicate names are ignored. An open item grid does not show the new skin
            // until it is rebuilt.
            if (string.IsNullOrWhiteSpace(skinName) || _availableSkins.Contains(skinName)) return;
            _availableSkins.Add(skinName);
        }

        private void ResetLoadoutDraft()
        {
            // Every SkinSlots key is written, so the indexers elsewhere always find their slot
            // afterwards.
            _draftSkin.Clear();

            foreach (var slot in SkinSlots)
            {
                _draftSkin[slot] = ResolveSkin(LoadoutData.GetEquippedItemId(slot));
            }
        }

        /// <summary>
        /// Unknown ids fall back to the first available skin, and with no skins at all the result
        /// is an empty string. For example, with [A, B] and stored id C, the result is A.
        /// </summary>
        private string ResolveSkin(string skinId)
        {
            if (_availableSkins.Contains(skinId))
            {
                return skinId;
            }

            return _availableSkins.Count > 0 ? _availableSkins[0] : string.Empty;
        }

        /// <summary>
        /// Compares against the resolved stored value. A stored id that is not available therefore
        /// matches its fallback and does not count as a change.
        /// </summary>
        private bool HasLoadoutChanges()
        {
            foreach (var slot in SkinSlots)
            {
                if (_draftSkin[slot] != ResolveSkin(LoadoutData.GetEquippedItemId(slot))) return true;
            }

            return false;
        }

        /// <summary>
        /// Writes all five slots, including any fallback ids the draft picked. The refresh that
        /// follows disables Save and Cancel, because the draft now matches.
        /// </summary>
        private void SaveLoadout()
        {
            foreach (var slot in SkinSlots)
            {
                LoadoutData.SetEquippedItemId(slot, _draftSkin[slot]);
            }

            RefreshLoadoutSlotValues();
            onSkinChanged?.Invoke(BuildSkinData());
        }

        /// <summary>
        /// Restores the draft from LoadoutData, updates the rows and buttons, and raises the
        /// preview event so the shown character reverts too.
        /// </summary>
        private void CancelLoadout()
        {
            ResetLoadoutDraft();
            RefreshLoadoutSlotValues();
            onLoadoutPreviewChanged?.Invoke(BuildSkinData());
        }

        /// <summary>
        /// Parts the server leaves blank keep whatever LoadoutData already stores for that slot.
        /// </summary>
        private static void ApplyServerSkin(SkinDataDto currentSkin)
        {
            if (currentSkin == null) return;

            StoreIfSet(LoadoutSlot.Helmet, currentSkin.Helmet);
            StoreIfSet(LoadoutSlot.Face, currentSkin.Face);
            StoreIfSet(LoadoutSlot.Body, currentSkin.Body);
            StoreIfSet(LoadoutSlot.Legs, currentSkin.Legs);
            StoreIfSet(LoadoutSlot.Platform, currentSkin.Platform);

            void StoreIfSet(LoadoutSlot slot, string skinId)
            {
                if (!string.IsNullOrWhiteSpace(skinId))
                {
                    LoadoutData.SetEquippedItemId(slot, skinId);
                }
            }
        }

        /// <summary>
        /// Reads the draft, not LoadoutData, so the result includes unsaved edits.
        /// </summary>
        private SkinDataDto BuildSkinData()
        {
            return new SkinDataDto
            {
                Helmet = _draftSkin[LoadoutSlot.Helmet],
                Face = _draftSkin[LoadoutSlot.Face],
                Body = _draftSkin[LoadoutSlot.Body],
                Legs = _draftSkin[LoadoutSlot.Legs],
                Platform = _draftSkin[LoadoutSlot.Platform],
            };
        }

        /// <summary>
        /// Resets the draft before building the rows, because RefreshLoadoutSlotValues indexes it.
        /// Each row's value label is named "value" so the refresh can find it.
        /// </summary>
        private void SetupLoadout()
        {
            _loadoutBackButton.clicked += ShowLoadoutSlotsView;
            _loadoutSaveButton.clicked += SaveLoadout;
            _loadoutCancelButton.clicked += CancelLoadout;

            ResetLoadoutDraft();

            foreach (var (slot, label) in LoadoutSlots)
            {
                var row = new Button(() => OpenLoadoutSlot(slot));
                row.AddToClassList("loadout-slot-row");

                var nameLabel = new Label(label);
                nameLabel.AddToClassList("loadout-slot-row__name");

                var valueLabel = new Label { name = "value" };
                valueLabel.AddToClassList("loadout-slot-row__value");

                row.Add(nameLabel);
                row.Add(valueLabel);

                _loadoutSlotList.Add(row);
                _loadoutSlotButtons.Add(row);
            }

            RefreshLoadoutSlotValues();
        }

        private void RefreshLoadoutSlotValues()
        {
            for (var i = 0; i < LoadoutSlots.Length; i++)
            {
                var skinId = _draftSkin[LoadoutSlots[i].slot];
                // An empty id, as when no skins are available, is shown as "-".
                _loadoutSlotButtons[i].Q<Label>("value").text = string.IsNullOrEmpty(skinId) ? "-" : skinId;
            }

            // Save and Cancel are enabled only while the draft differs from the stored loadout.
            var hasChanges = HasLoadoutChanges();
            _loadoutSaveButton.SetEnabled(hasChanges);
            _loadoutCancelButton.SetEnabled(hasChanges);
        }

        private void ShowLoadoutSlotsView()
        {
            _loadoutItemsView.style.display = DisplayStyle.None;
            _loadoutSlotsView.style.display = DisplayStyle.Flex;
            RefreshLoadoutSlotValues();
            FocusLoadoutSlotRow();
        }

        /// <summary>
        /// Falls back to the first row when the remembered slot has no row in LoadoutSlots.
        /// </summary>
        private void FocusLoadoutSlotRow()
        {
            if (_loadoutSlotButtons.Count == 0) return;

            var index = Array.FindIndex(LoadoutSlots, n => n.slot == _loadoutOpenSlot);
            FocusDeferred(_loadoutSlotButtons[index >= 0 ? index : 0]);
        }

        /// <summary>
        /// Remembers the slot so that going back focuses its row. The header reuses the slot's row
        /// label.
        /// </summary>
        private void OpenLoadoutSlot(LoadoutSlot slot)
        {
            _loadoutOpenSlot = slot;
            _loadoutSlotsView.style.display = DisplayStyle.None;
            _loadoutItemsView.style.display = DisplayStyle.Flex;
            _loadoutItemsHeader.text = Array.Find(LoadoutSlots, n => n.slot == slot).label;
            RebuildLoadoutItemGrid(slot);
        }

        /// <summary>
        /// Also destroys the shared rigs, including any left from the shop. With no skins, it shows
        /// a hint and focuses Back. Otherwise focus goes to focusItemId, or else to the slot's
        /// draft skin, or else to the first card.
        /// </summary>
        private void RebuildLoadoutItemGrid(LoadoutSlot slot, string focusItemId = null)
        {
            _loadoutItemsGrid.Clear();
            ClearSpawnedPreviews();

            if (_availableSkins.Count == 0)
            {
                _loadoutItemsGrid.Add(new Label("No skins available.") { name = "loadoutEmptyHint" });
                FocusDeferred(_loadoutBackButton);
                return;
            }

            var equippedSkin = _draftSkin[slot];
            focusItemId ??= equippedSkin;
            Button firstCard = null;
            Button focusCard = null;

            foreach (var skinId in _availableSkins)
            {
                var id = skinId;
                var card = new Button(() => EquipLoadoutItem(slot, id));
                card.AddToClassList("loadout-item-card");

                if (id == equippedSkin)
                {
                    card.AddToClassList("loadout-item-card--equipped");
                }

                // Each loadout preview shows only the candidate skin on this slot, framed on that
                // slot.
                var rig = SpawnPreview(BuildLoadoutPreviewSkin(slot, id), slot, LoadoutPreviewSize);

                if (rig)
                {
                    card.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rig.RenderTexture));
                }
                var nameLabel = new Label(id);
                nameLabel.AddToClassList("loadout-item-card__name");
                card.Add(nameLabel);

                _loadoutItemsGrid.Add(card);

                firstCard ??= card;

                if (id == focusItemId)
                {
                    focusCard = card;
                }
            }

            FocusDeferred(focusCard ?? firstCard);
        }

        /// <summary>
        /// Changes only the draft. The grid is rebuilt so the equipped marker moves, and focus
        /// stays on the card that was chosen.
        /// </summary>
        private void EquipLoadoutItem(LoadoutSlot slot, string itemId)
        {
            _draftSkin[slot] = itemId;
            RebuildLoadoutItemGrid(slot, itemId);
            onLoadoutPreviewChanged?.Invoke(BuildSkinData());
        }

        private static void SetActiveNav(Button button, bool active)
        {
            if (active)
                button.AddToClassList("menu-nav__item--active");
            else
                button.RemoveFromClassList("menu-nav__item--active");
        }

        private void OnBackButtonClicked()
        {
            onBackClicked?.Invoke();
        }

        /// <summary>
        /// Exits only after confirmation. Cancelling returns focus to the host button.
        /// </summary>
        private void OnExitButtonClicked()
        {
            _confirmationBox.Show(
                title: "Exit Game?",
                message: "Are you sure you want to exit?",
                severity: ConfirmationSeverity.Warning,
                onConfirm: () => onExitClicked?.Invoke(),
                onCancel: () => FocusDeferred(_hostButton),
                confirmLabel: "Exit",
                cancelLabel: "Cancel");
        }

        private void OnStartGameButtonClicked()
        {
            onStartGameClicked?.Invoke();
        }

        /// <summary>
        /// Focus is moved to the host button, which only takes effect if it is usable once the
        /// callback runs.
        /// </summary>
        private void OnLeaveCurrentLobbyClicked()
        {
            onLeaveCurrentLobbyClicked?.Invoke();
            FocusDeferred(_hostButton);
        }

        private void OnCloseLobbiesButtonClicked()
        {
            onCloseLobbies?.Invoke();
        }

        private void OnLobbyListButtonClicked()
        {
            onLobbiesClicked?.Invoke();
        }

        private void OnHostButtonClicked()
        {
            ShowCreateLobby(true);
        }
        #endregion

        /// <summary>
        /// Copies each key and value pair into _lobbyData. A null list or null Lobbies leaves it
        /// empty.
        /// </summary>
        public void SetLobbyList(LobbyListDto lobbyData)
        {
            _lobbyData.Clear();

            if (lobbyData != null)
            {
                lobbyData.Lobbies?.ToList().ForEach(l =>
                    _lobbyData.Add((l.Key, l.Value)));
            }

            // Recorded before the rebuild, because clearing the rows drops any focus inside the
            // list.
            var hadFocusInside = FocusIsInside(_lobbiesScrollView);
            RebuildLobbyRows();

            // If focus was outside the list and is still usable, it is left alone. Otherwise it
            // goes to the first joinable lobby or to the fallback chain.
            if (!hadFocusInside && IsFocusable(_root?.panel?.focusController?.focusedElement as VisualElement))
            {
                return;
            }

            if (_lobbyRowButtons.Count > 0)
            {
                FocusDeferred(_lobbyRowButtons[0]);
            }
            else
            {
                EnsureFocus();
            }
        }

        private void RebuildLobbyRows()
        {
            _lobbiesScrollView.Clear();
            _lobbyRowButtons.Clear();

            foreach (var (lobbyId, lobby) in _lobbyData)
            {
                var row = new VisualElement();
                row.AddToClassList("lobby-row");

                var shortName = lobby.HostName ?? string.Empty;
                // Host names are cut to 10 characters, so a 13-character name keeps only its first
                // 10.
                if (shortName.Length > 10)
                {
                    shortName = shortName.Substring(0, 10);
                }

                // A lobby counts as full at NumPlayers >= MaxPlayers. Its button reads Full and is
                // disabled.
                var isFull = lobby.NumPlayers >= lobby.MaxPlayers;

                var label = new Label($"{shortName} ({lobby.NumPlayers}/{lobby.MaxPlayers})");

                var joinButton = new Button(() => onJoinClicked?.Invoke(lobbyId))
                {
                    text = isFull ? "Full" : "Join",
                };
                joinButton.SetEnabled(!isFull);

                row.Add(label);
                row.Add(joinButton);
                _lobbiesScrollView.Add(row);

                if (!isFull)
                {
                    _lobbyRowButtons.Add(joinButton);
                }
            }
        }

        /// <summary>
        /// The order matters. Humans are counted before bots are appended, the team ceiling is
        /// refreshed before bot teams are resolved, and the rows are rebuilt before the start
        /// condition and focus are checked.
        /// </summary>
        public void UpdateCurrentLobby(LobbyStateDto lobbyState)
        {
            _currentLobbyPlayers.Clear();
            _currentLobbyPlayers.AddRange(lobbyState?.Players ?? new List<PlayerDto>());
            _humanCount = _currentLobbyPlayers.Count;

            if (lobbyLineup) lobbyLineup.Clear();

            RebuildLobbyCharacters(lobbyState);

            var me = lobbyState == null
                ? null
                : _currentLobbyPlayers.FirstOrDefault(p => p.PlayerId == lobbyState.LocalPlayerId);
            // A local team of 0 from the server keeps the team chosen locally.
            if (me != null && me.Team >= 1) _selectedTeam = me.Team;

            _botTeams.Clear();
            if (lobbyState?.BotTeams != null) _botTeams.AddRange(lobbyState.BotTeams);
            // A null state passes 0, and MaxTeam then falls back to the upper bound.
            RefreshTeamLabel(lobbyState?.MaxPlayers ?? 0);

            // Bots are added as local player entries named Bot 1, Bot 2 and so on, with their
            // resolved team.
            for (var i = 0; i < _botTeams.Count; i++)
            {
                _currentLobbyPlayers.Add(new PlayerDto
                {
                    PlayerName = $"Bot {i + 1}",
                    Team = EffectiveBotTeam(i),
                });
            }

            var focusRebuilt = RebuildCurrentLobbyRows();

            ApplyStartCondition(_humanCount);

            // EnsureFocus runs only when no bot arrow regained focus during the rebuild.
            if (!focusRebuilt)
            {
                EnsureFocus();
            }
        }

        /// <summary>Erzeugt je einen Preview-Rahmen fuer jede Spielfigur in der aktuellen Lobby.</summary>
        private void RebuildLobbyCharacters(LobbyStateDto lobbyState)
        {
            if (_currentLobbyCharacters == null) return;

            var players = lobbyState?.Players ?? new List<PlayerDto>();
            var localId = lobbyState?.LocalPlayerId;

            // The local player is shown with the skins equipped locally rather than the server's
            // copy. Players without a skin get the standard one.
            var skins = players.Select(p =>
                p.PlayerId == localId ? LocalPlayerSkin() : p.Skin ?? StandardPreviewSkin()).ToList();

            // Neu aufgebaut wird nur, wenn sich die gezeigte Figurenreihe wirklich geaendert hat.
            var signature = string.Join("|", players.Select((p, i) =>
                $"{p.PlayerId}:{p.PlayerName}:{p.Team}:"
                + $"{skins[i].Helmet},{skins[i].Face},{skins[i].Body},{skins[i].Legs}"));
            // The key covers id, name, team and the Helmet, Face, Body and Legs skins of each
            // player, so a change in any of these rebuilds every card.
            if (signature == _lobbyPreviewSignature) return;
            ClearLobbyCharacters();
            _lobbyPreviewSignature = signature;

            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                var card = new VisualElement();
                card.AddToClassList("lobby-character-card");
                if (player.PlayerId == localId) card.AddToClassList("lobby-character-card--self");

                // Lobby rigs go to negative x, so player 0 is at -100 and player 1 at -200, away
                // from the shop and loadout rigs.
                var rig = CreatePreviewRig(skins[i], null, LobbyPreviewSize, new Vector3(-(i + 1) * PreviewSpacing, 0f, 0f));
                if (rig)
                {
                    _lobbyPreviews.Add(rig);
                    card.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rig.RenderTexture));
                }

                // Team 0 means no team, so no team label is added.
                if (player.Team >= 1)
                {
                    var teamLabel = new Label($"Team {player.Team}");
                    teamLabel.AddToClassList("lobby-character-card__team");
                    card.Add(teamLabel);
                }

                var nameLabel = new Label(player.PlayerName);
                nameLabel.AddToClassList("lobby-character-card__name");
                card.Add(nameLabel);

                _currentLobbyCharacters.Add(card);
            }
        }

        /// <summary>
        /// The key is reset, so the next lobby update always rebuilds the cards.
        /// </summary>
        private void ClearLobbyCharacters()
        {
            foreach (var rig in _lobbyPreviews)
            {
                if (rig) Destroy(rig.gameObject);
            }

            _lobbyPreviews.Clear();
            _currentLobbyCharacters?.Clear();
            _lobbyPreviewSignature = null;
        }

        /// <summary>Der lokale Spieler zeigt seine lokal ausgeruesteten Skins.</summary>
        private static SkinDataDto LocalPlayerSkin()
        {
            return new SkinDataDto
            {
                Helmet = LoadoutData.GetEquippedItemId(LoadoutSlot.Helmet),
                Face = LoadoutData.GetEquippedItemId(LoadoutSlot.Face),
                Body = LoadoutData.GetEquippedItemId(LoadoutSlot.Body),
                Legs = LoadoutData.GetEquippedItemId(LoadoutSlot.Legs),
                Platform = LoadoutData.GetEquippedItemId(LoadoutSlot.Platform),
            };
        }

        /// <summary>Standard-Skin fuer Spieler ohne Skin-Angabe.</summary>
        private static SkinDataDto StandardPreviewSkin()
        {
            const string Standard = "Hellmet";
            return new SkinDataDto
            {
                Helmet = Standard, Face = Standard,
                Body = Standard, Legs = Standard,
                Platform = Standard,
            };
        }

        #region Team selection

        /// <summary>
        /// With no known maximum this is 4. Otherwise it is the lobby's max players plus the bot
        /// count, so a maximum of 4 with 2 bots gives 6.
        /// </summary>
        private int MaxTeam => _currentLobbyMaxPlayers <= 0 ? MaxPlayersUpperBound : _currentLobbyMaxPlayers + _botTeams.Count;

        private void RefreshTeamLabel(int maxPlayers)
        {
            _currentLobbyMaxPlayers = maxPlayers;
            // A shrinking ceiling pulls the selection down. For example, selected team 5 with
            // MaxTeam 4 becomes 4.
            if (_selectedTeam > MaxTeam) _selectedTeam = (byte)MaxTeam;

            if (_teamValueLabel != null) _teamValueLabel.text = _selectedTeam.ToString();
            _teamPrevButton?.SetEnabled(_selectedTeam > 1);
            _teamNextButton?.SetEnabled(_selectedTeam < MaxTeam);
        }

        /// <summary>Team 0 heisst: nicht gesetzt -- der Bot bekommt dann ein eigenes Team hinter den Menschen.</summary>
        private byte EffectiveBotTeam(int botIndex)
        {
            if (botIndex < 0 || botIndex >= _botTeams.Count) return 0;
            var team = _botTeams[botIndex];
            // Unset bots get teams after the humans. With 2 humans, bot 0 becomes team 3 and bot 1
            // team 4, while an index out of range gives 0.
            return team == 0 ? (byte)(_humanCount + botIndex + 1) : team;
        }

        /// <summary>
        /// Stores the focused element's name before clearing the rows. Bot rows get a stepper only
        /// for the host, other rows get a team label that is empty for team 0. Returns whether
        /// focus went back to a bot arrow.
        /// </summary>
        private bool RebuildCurrentLobbyRows()
        {
            if (_currentLobbyScrollView == null) return false;

            // Der Host aendert die Team-Zahl per <>-Stepper direkt in der Bots-Zeile.
            var focusedName = (_root?.panel?.focusController?.focusedElement as VisualElement)?.name;
            _currentLobbyScrollView.Clear();

            for (var i = 0; i < _currentLobbyPlayers.Count; i++)
            {
                var player = _currentLobbyPlayers[i];
                var row = new VisualElement();
                row.AddToClassList("current-lobby-row");

                var nameLabel = new Label(player.PlayerName);
                nameLabel.AddToClassList("current-lobby-row__name");
                row.Add(nameLabel);

                var botIndex = i - _humanCount;
                if (botIndex >= 0 && _isHost)
                {
                    row.Add(BuildBotTeamStepper(botIndex));
                }
                else
                {
                    row.Add(new Label(player.Team >= 1 ? $"Team {player.Team}" : string.Empty) { name = "teamLabel" });
                }

                _currentLobbyScrollView.Add(row);
            }

            return RestoreBotArrowFocus(focusedName);
        }

        /// <summary>&lt; [Team n] &gt;-Stepper fuer den Bot der gegebenen Botliste.</summary>
        private VisualElement BuildBotTeamStepper(int botIndex)
        {
            // The arrows are disabled at team 1 and at MaxTeam. Their names carry the bot index so
            // focus can be restored after a rebuild.
            var team = EffectiveBotTeam(botIndex);
            var stepper = new VisualElement();
            stepper.AddToClassList("settings-stepper");

            var prev = new Button(() => StepBotTeam(botIndex, -1)) { text = "<", name = BotArrowPrev + botIndex };
            prev.AddToClassList("button-ghost");
            prev.AddToClassList("settings-stepper__arrow");

            var label = new Label($"Team {team}");
            label.AddToClassList("settings-stepper__value");

            var next = new Button(() => StepBotTeam(botIndex, 1)) { text = ">", name = BotArrowNext + botIndex };
            next.AddToClassList("button-ghost");
            next.AddToClassList("settings-stepper__arrow");

            prev.SetEnabled(team > 1);
            next.SetEnabled(team < MaxTeam);

            stepper.Add(prev);
            stepper.Add(label);
            stepper.Add(next);
            return stepper;
        }

        private void StepBotTeam(int botIndex, int direction)
        {
            if (botIndex < 0 || botIndex >= _botTeams.Count) return;

            // Steps from the resolved team and stores it as an explicit value. For example, with 2
            // humans, unset bot 0 (team 3) stepped down becomes an explicit 2.
            var newTeam = Mathf.Clamp(EffectiveBotTeam(botIndex) + direction, 1, MaxTeam);
            _botTeams[botIndex] = (byte)newTeam;
            // Rebuilding recreates the steppers, which read the updated _botTeams, and tries to
            // put focus back on the arrow that was used.
            RebuildCurrentLobbyRows();
            onBotTeamChanged?.Invoke(botIndex, (byte)newTeam);
        }

        /// <summary>Nach dem Neuaufbau landet der Fokus wieder auf dem Pfeil des Bot-Steppers,
        /// oder auf dem Gegenpfeil, wenn der alte nicht mehr aktiv ist.</summary>
        private bool RestoreBotArrowFocus(string focusedName)
        {
            if (string.IsNullOrEmpty(focusedName)) return false;
            var previous = focusedName.StartsWith(BotArrowPrev, StringComparison.Ordinal);
            if (!previous && !focusedName.StartsWith(BotArrowNext, StringComparison.Ordinal)) return false;

            // For "botTeamNext1" this gives index "1", the same arrow "botTeamNext1" and the
            // opposite arrow "botTeamPrev1". The opposite arrow is used when the same one is
            // missing or disabled.
            var index = focusedName.Substring(previous ? BotArrowPrev.Length : BotArrowNext.Length);
            var sameArrow = _currentLobbyScrollView.Q<Button>(focusedName);
            var otherArrow = _currentLobbyScrollView.Q<Button>((previous ? BotArrowNext : BotArrowPrev) + index);
            var target = sameArrow != null && sameArrow.enabledInHierarchy ? sameArrow : otherArrow;
            if (target == null || !target.enabledInHierarchy) return false;

            FocusDeferred(target);
            return true;
        }

        private void StepTeam(int direction)
        {
            var newTeam = Mathf.Clamp(_selectedTeam + direction, 1, MaxTeam);
            // A step blocked at either end changes nothing and raises no event.
            if (newTeam == _selectedTeam) return;

            _selectedTeam = (byte)newTeam;
            RefreshTeamLabel(_currentLobbyMaxPlayers);
            onTeamChanged?.Invoke(_selectedTeam);
        }
        #endregion

        /// <summary>
        /// For non-hosts only the hint is hidden. For hosts the start button and the hint follow
        /// the player count.
        /// </summary>
        private void ApplyStartCondition(int playerCount)
        {
            if (!_isHost)
            {
                _lobbyHintLabel.style.display = DisplayStyle.None;
                return;
            }

            var ready = playerCount >= MinPlayersToStart;
            _startGameButton.SetEnabled(ready);
            _lobbyHintLabel.style.display = ready ? DisplayStyle.None : DisplayStyle.Flex;

            if (ready) return;

            // For example, with a count of 0, missing is 1 and the single-player waiting text is
            // used. Larger gaps fill the count into the plural template's "{0}".
            var missing = MinPlayersToStart - playerCount;
            _lobbyHintLabel.text = missing == 1
                ? Localization.Get("lobby.waitingforone")
                : Localization.Get("lobby.waitingformany").Replace("{0}", missing.ToString());
        }

        /// <summary>
        /// Walks up from the focused element through its parents and returns true when it reaches
        /// the container.
        /// </summary>
        private bool FocusIsInside(VisualElement container)
        {
            if (container == null)
            {
                return false;
            }

            var current = _root?.panel?.focusController?.focusedElement as VisualElement;

            while (current != null)
            {
                if (current == container)
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Only the presence of a profile is checked. Its contents are not read, and a null profile
        /// hides the profile block.
        /// </summary>
        public void SetProfile(Elbevo.Services.Models.Platform.PlayerDto profile)
        {
            if (_profileNameLabel == null || _menuProfile == null)
            {
                return;
            }

            if (profile == null)
            {
                _menuProfile.style.display = DisplayStyle.None;
                return;
            }

            _menuProfile.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Showing a name also makes the profile block visible. Nothing happens before Awake has
        /// found the labels.
        /// </summary>
        public void SetPlayerName(string playerName)
        {
            if (_profileNameLabel == null || _menuProfile == null)
            {
                return;
            }

            _menuProfile.style.display = DisplayStyle.Flex;
            _profileNameLabel.text = playerName;
        }

        /// <summary>
        /// Stores the balance for the next shop rebuild. The label shows it as the number followed
        /// by " COINS".
        /// </summary>
        public void SetCurrency(int balance)
        {
            _balance = balance;

            if (_currencyLabel != null)
            {
                _currencyLabel.text = $"{balance} COINS";
            }
        }
        #endregion
    }
}
