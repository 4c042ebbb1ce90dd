/*
 * Drives the in-game HUD on this object's UIDocument. Awake looks up named labels and containers,
 * creates the pause menu, binds the minimap and build wheel, and subscribes three text refreshers
 * to language changes, which OnDestroy removes again. Init then builds four health slots in team
 * colour, and SetState shows, sizes and marks those slots on each update. The latest build order
 * and spectated name are kept in fields so the language-change handlers can rebuild their text.
 * Ammo and health remember the last shown value and skip redundant label writes, and the minimap
 * calls are forwarded to the Minimap instance.
 */
using System;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Game;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Serialization;
using Color = UnityEngine.Color;
using Vector3 = System.Numerics.Vector3;
using Elbevo.Services.Interfaces;
using Elbevo.Services;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Awake reads GetComponent&lt;UIDocument&gt;() without a null check, so the attribute makes
    /// sure that component is present.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class IngameHud : MonoBehaviour
    {
        /// <summary>
        /// Read in Awake to construct PauseMenu, so it must already be injected by then.
        /// </summary>
        [Inject] private IConfirmationBox _confirmationBox;
        /// <summary>
        /// Passed to the SettingsPanel that Awake hands to PauseMenu.
        /// </summary>
        [Inject] private IAudioManager _audioManager;

        [Header("Bauauftrags-Rad")] [Tooltip("Symbole fuer das, was aus den Kisten kommt. Ohne dieses Asset zeigt das Rad nur die Beschriftungen -- bedienbar bleibt es trotzdem.")] [SerializeField]
        private RewardIconSet rewardIcons;

        /// <summary>Das Bauauftrags-Rad neben der HUD-Spalte.</summary>
        public BuildWheel BuildWheel { get; } = new();

        private VisualElement _root;
        
        private Label _timeLabel;
        private Label _ammoLabel;
        private Label _healthLabel;
        private Label _buildOrderLabel;

        /// <summary>
        /// -1 acts as "nothing shown yet", so the first SetAmmo with any other value writes the
        /// label. A first call with -1 itself leaves the label untouched.
        /// </summary>
        private int _ammo = -1;
        private int _health = -1;

        private VisualElement _state;
        private VisualElement[] _slots;
        private VisualElement[] _healthBar;
        private VisualElement[] _weaponIconElements;
        private VisualElement[] _activeMarkers;
        // Das Waffensymbol in der Lebensanzeige und die Kennzeichnung einer Superhellmet
        // -- in jedem der vier Slots einer.
        private VisualElement[] _superBadges;
        private VisualElement _winScreen;
        private VisualElement _loseScreen;

        // Zuletzt gemeldeter Auftrag und seine Belohnung: bei einem Sprachwechsel wird der Text
        // daraus neu erzeugt.
        private BoxBuildType _lastBuildType;
        /// <summary>
        /// Read by RefreshBuildOrderLabel, both from SetBuildOrder and from a language change.
        /// </summary>
        private BoxReward _lastBuildReward;

        // Name der beobachteten Hellmette; leer oder null blendet die Anzeige aus.
        private Label _spectateLabel;
        private string _spectatedPlayerName;

        /// <summary>
        /// Starts at the enum's zero value, so a first SetBuildOrder with that same value skips the
        /// label refresh.
        /// </summary>
        private BoxBuildType _buildOrder;

        public PauseMenu PauseMenu { get; private set; }

        [Header("Waffensymbole in der Lebensanzeige")]
        [Tooltip("Symbol je Waffenart. Fehlt ein Eintrag, bleibt die Stelle in der Lebensanzeige leer -- die Anzeige faellt dadurch nicht aus.")]
        [SerializeField]
        private WeaponIcon[] weaponIcons = Array.Empty<WeaponIcon>();

        /// <summary>Zuordnung von Waffenart zu dem im Visual Tree bereitstehenden Symbol.</summary>
        [Serializable]
        public struct WeaponIcon
        {
            public WeaponType weapon;
            public Sprite icon;
        }

        private void Awake()
        {
            _root = GetComponent<UIDocument>().rootVisualElement;
            _timeLabel = _root.Q<Label>("timeLabel");
            _healthLabel = _root.Q<Label>("healthLabel");
            _ammoLabel = _root.Q<Label>("ammoLabel");
            _buildOrderLabel = _root.Q<Label>("buildOrderLabel");
            _spectateLabel = _root.Q<Label>("spectateLabel");
            _state = _root.Q<VisualElement>("state");
            _winScreen = _root.Q<VisualElement>("winScreen");
            _loseScreen = _root.Q<VisualElement>("loseScreen");
            // The HUD has a fixed four slots. SetState indexes all five arrays by position in the
            // health array, so a health array longer than four throws IndexOutOfRangeException.
            // Entries stay null until BuildTree runs.
            _slots = new VisualElement[4];
            _healthBar = new VisualElement[4];
            _weaponIconElements = new VisualElement[4];
            _activeMarkers = new VisualElement[4];
            _superBadges = new VisualElement[4];

            // The same PauseMenu instance is used for subscribing here and unsubscribing in
            // OnDestroy, so the method-group delegates compare equal and removal works.
            PauseMenu = new PauseMenu(_confirmationBox, new SettingsPanel(_audioManager));
            PauseMenu.Bind(_root);
            _minimap.Bind(_root);
            BuildWheel.Bind(_root, rewardIcons);

            // Localization.OnLanguageChanged is static. Without the matching removals in OnDestroy
            // it would keep calling into this destroyed HUD.
            Localization.OnLanguageChanged += RefreshBuildOrderLabel;
            Localization.OnLanguageChanged += RefreshSpectateLabel;
            Localization.OnLanguageChanged += PauseMenu.RefreshLocalizedText;
        }

        /// <summary>Die kleine Weltkarte aus dem Gelaende der Welt aufbauen.</summary>
        public void BuildMinimap(World world) => _minimap.Build(world);

        /// <summary>Die Weltkarte mit der aktuellen Position neuzeichnen.</summary>
        public void RenderMinimap(World world, Vector3 center) => _minimap.Render(world, center);

        private void OnDestroy()
        {
            Localization.OnLanguageChanged -= RefreshBuildOrderLabel;
            Localization.OnLanguageChanged -= RefreshSpectateLabel;
            Localization.OnLanguageChanged -= PauseMenu.RefreshLocalizedText;
            // Frees the minimap's terrain texture along with the HUD.
            _minimap.Dispose();
        }

        /// <summary>Einmalig zu Spielbeginn: die Slots in Teamfarbe aufbauen und Startwerte setzen.</summary>
        public void Init(Color color, int?[] health, int index)
        {
            // BuildTree must come first, because SetState writes into the element arrays that
            // BuildTree fills.
            BuildTree(color);
            SetState(health, index);
        }

        /// <summary>Die Lebenssegmente auf eine Teamfarbe umfaerben.</summary>
        public void SetTeamColor(Color color)
        {
            // The null check covers calls before Init, when the arrays from Awake still hold only
            // null entries.
            foreach (var bar in _healthBar)
            {
                if (bar != null) bar.style.backgroundColor = color;
            }
        }

        /// <summary>Schaltet die Anzeige eines beobachteten Mitspielers ein (playerName nicht leer)
        /// oder aus und faerbt Text und Rahmen in der uebergebenen Farbe.</summary>
        public void SetSpectating(string playerName, Color color)
        {
            // The name is stored before any check, so RefreshSpectateLabel can rebuild the text
            // later on a language change.
            _spectatedPlayerName = playerName;
            if (_spectateLabel == null) return;

            // Whitespace counts as empty, so " " hides the label. The colour is then left
            // unchanged.
            if (string.IsNullOrWhiteSpace(playerName))
            {
                _spectateLabel.AddToClassList("hidden");
                return;
            }

            _spectateLabel.RemoveFromClassList("hidden");
            _spectateLabel.style.color = color;
            _spectateLabel.style.borderTopColor = color;
            _spectateLabel.style.borderBottomColor = color;
            _spectateLabel.style.borderLeftColor = color;
            _spectateLabel.style.borderRightColor = color;
            RefreshSpectateLabel();
        }

        private void RefreshSpectateLabel()
        {
            // Uses the same guard as SetSpectating, so a hidden label keeps its old text when the
            // language changes.
            if (_spectateLabel == null || string.IsNullOrWhiteSpace(_spectatedPlayerName)) return;
            _spectateLabel.text = Localization.Get("hud.spectating.prefix") + _spectatedPlayerName;
        }

        /// <summary>Baut je Slot das Lebensbalken-Geruest, in der Teamfarbe unterlegt.</summary>
        private void BuildTree(Color color)
        {
            // Each slot holds a capsule (background plus coloured fill), a weapon icon, a super
            // badge and an active marker with its own background and fill. The badge and the
            // marker start hidden.
            for (var i = 0; i < 4; i++)
            {
                var slot = new VisualElement();
                slot.AddToClassList("capsule__slot");
                _state.Add(slot);

                var capsule = new VisualElement();
                capsule.AddToClassList("capsule");
                slot.Add(capsule);

                var background = new VisualElement();
                background.AddToClassList("capsule__background");
                capsule.Add(background);

                var fill = new VisualElement();
                fill.AddToClassList("fill");
                // The colour is set inline on the fill, so SetTeamColor can repaint it later
                // through _healthBar.
                fill.style.backgroundColor = color;
                capsule.Add(fill);

                var weaponIcon = new VisualElement();
                weaponIcon.AddToClassList("capsule__weapon");
                slot.Add(weaponIcon);

                var superBadge = new VisualElement();
                superBadge.AddToClassList("capsule__superBadge");
                superBadge.style.display = DisplayStyle.None;
                slot.Add(superBadge);

                var activeMarker = new VisualElement();
                activeMarker.AddToClassList("capsule__activeMarker");
                activeMarker.style.display = DisplayStyle.None;
                slot.Add(activeMarker);

                var markerBackground = new VisualElement();
                markerBackground.AddToClassList("capsule__activeMarker__background");
                activeMarker.Add(markerBackground);

                var markerFill = new VisualElement();
                markerFill.AddToClassList("capsule__activeMarker__fill");
                activeMarker.Add(markerFill);

                // The references are kept so that SetState and SetTeamColor can update elements
                // without querying the tree again.
                _slots[i] = slot;
                _healthBar[i] = fill;
                _weaponIconElements[i] = weaponIcon;
                _superBadges[i] = superBadge;
                _activeMarkers[i] = activeMarker;
            }
        }

        /// <summary>Stand des Teams: null-Slots verschwinden, sonst Prozenthoehe; index = der eigene steuerbare Hellmet.</summary>
        public void SetState(int?[] health, int index) => SetState(health, index, null);

        /// <summary>Wie <see cref="SetState(int?[],int)"/>, zusaetzlich mit der Waffe je Slot.</summary>
        public void SetState(int?[] health, int index, WeaponType[] weapons) => SetState(health, index, weapons, null);

        /// <summary>Wie <see cref="SetState(int?[],int)"/>, aber je Slot zusaetzlich die gerade
        /// ausgeruestete Waffe und ob es eine Superhellmet ist. Fehlende Eintraege gelten als
        /// keine Waffe bzw. keine Superhellmet.</summary>
        public void SetState(int?[] health, int index, WeaponType[] weapons, bool[] isSuper)
        {
            // The loop runs over health.Length, not four. An index outside that range, for example
            // -1, marks no slot as active.
            for (var i = 0; i < health.Length; i++)
            {
                if (health[i].HasValue)
                {
                    // StyleKeyword.Null clears the inline display value, so the USS stylesheet
                    // decides how the slot is shown instead of being forced to Flex.
                    _slots[i].style.display = new StyleEnum<DisplayStyle>(StyleKeyword.Null);
                    // The health value is used directly as a percentage height: 75 fills 75% of
                    // the capsule. This code does not clamp the value.
                    _healthBar[i].style.height = new StyleLength(new Length(health[i].Value, LengthUnit.Percent));
                    // A weapons array that is null or shorter than health falls back to
                    // WeaponType.None, which hides the icon.
                    SetWeaponIcon(
                        i,
                        (weapons != null && i < weapons.Length) ? weapons[i] : WeaponType.None);
                    // The badge is shown only when isSuper has a true entry at this index. A
                    // missing array or a short one hides it.
                    _superBadges[i].style.display = isSuper != null && i < isSuper.Length && isSuper[i]
                        ? new StyleEnum<DisplayStyle>(StyleKeyword.Null)
                        : DisplayStyle.None;
                }
                else
                {
                    // A hidden slot keeps its previous fill, icon and badge values until it shows
                    // again.
                    _slots[i].style.display = DisplayStyle.None;
                }

                // Set for every slot, including hidden ones. The marker sits inside the slot, so
                // it disappears with a hidden slot.
                _activeMarkers[i].style.display = i == index ? new StyleEnum<DisplayStyle>(StyleKeyword.Null) : DisplayStyle.None;
            }
        }

        /// <summary>Setzt das Waffensymbol im Slot. Gibt es kein Symbol (None oder kein Eintrag im
        /// Asset), bleibt die Stelle leer -- die Anzeige faellt nicht aus.</summary>
        private void SetWeaponIcon(int slot, WeaponType weapon)
        {
            var element = _weaponIconElements[slot];
            // Stays null before BuildTree has run.
            if (element == null) return;

            var icon = FindWeaponIcon(weapon);
            if (icon == null)
            {
                element.style.display = DisplayStyle.None;
                return;
            }

            element.style.display = new StyleEnum<DisplayStyle>(StyleKeyword.Null);
            element.style.backgroundImage = new StyleBackground(icon);
        }

        private Sprite FindWeaponIcon(WeaponType weapon)
        {
            // Linear search through the serialized list. With duplicate entries for the same
            // weapon, the first one wins.
            if (weapon == WeaponType.None || weaponIcons == null) return null;
            foreach (var entry in weaponIcons)
            {
                if (entry.weapon == weapon) return entry.icon;
            }

            return null;
        }

        /// <summary>Der aktuelle Auftrag (Bauen einer Kiste) und seine Belohnung. Tick-Aufruf, aber
        /// nur bei Aenderung des Auftrags wird der Text neu erzeugt.</summary>
        public void SetBuildOrder(BoxBuildType buildType, BoxReward reward)
        {
            _lastBuildType = buildType;
            _lastBuildReward = reward;
            // The wheel is updated on every call. Only the label text waits for a change of build
            // type.
            BuildWheel.SetCurrentOrder(buildType);

            // Only the build type is compared. The reward is still cached above, so the next
            // language change shows the newest reward.
            if (buildType == _buildOrder) return;
            _buildOrder = buildType;
            RefreshBuildOrderLabel();
        }

        private void RefreshBuildOrderLabel()
        {
            // With BoxBuildType.None the text says "none" whatever the reward is.
            var rewardName = _lastBuildType == BoxBuildType.None
                ? Localization.Get("hud.buildorder.none")
                : GetRewardDisplayName(_lastBuildReward);
            _buildOrderLabel.text = Localization.Get("hud.buildorder.prefix") + rewardName;
        }

        /// <summary>
        /// A Choice reward joins both item names, for example "&lt;pistol&gt; / &lt;rifle&gt;" in
        /// localized form. An unknown kind throws, and the exception passes out of SetBuildOrder or
        /// the language-change handler.
        /// </summary>
        internal static string GetRewardDisplayName(BoxReward reward)
        {
            switch (reward.Kind)
            {
                case BoxRewardKind.Item:
                    return GetItemDisplayName(reward.Item);
                case BoxRewardKind.Choice:
                    return GetItemDisplayName(reward.Item) + " / " + GetItemDisplayName(reward.AlternateItem);
                case BoxRewardKind.Hellmet:
                    return Localization.Get(reward.IsSuperHellmet ? "hellmet.super" : "hellmet.normal");
                case BoxRewardKind.Vehicle:
                    return GetVehicleDisplayName(reward.Vehicle);
                default:
                    throw new ArgumentOutOfRangeException(nameof(reward.Kind), reward.Kind, null);
            }
        }

        /// <summary>
        /// Only the nine listed item types have a text key. Any other value, including one such as
        /// None, throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetItemDisplayName(ItemType item)
        {
            switch (item)
            {
                case ItemType.Ammo:
                    return Localization.Get("item.ammo");
                case ItemType.SimpleHealth:
                    return Localization.Get("item.simplehealth");
                case ItemType.BigHeart:
                    return Localization.Get("item.bigheart");
                case ItemType.Pistol:
                    return Localization.Get("item.pistol");
                case ItemType.Bazooka:
                    return Localization.Get("item.bazooka");
                case ItemType.Granades:
                    return Localization.Get("item.granades");
                case ItemType.Rifle:
                    return Localization.Get("item.rifle");
                case ItemType.Mortar:
                    return Localization.Get("item.mortar");
                case ItemType.Shotgun:
                    return Localization.Get("item.shotgun");
                default:
                    throw new ArgumentOutOfRangeException(nameof(item), item, null);
            }
        }

        /// <summary>
        /// Only Tank has a text key. Every other vehicle type throws.
        /// </summary>
        private static string GetVehicleDisplayName(VehicleType vehicle)
        {
            switch (vehicle)
            {
                case VehicleType.Tank:
                    return Localization.Get("vehicle.tank");
                default:
                    throw new ArgumentOutOfRangeException(nameof(vehicle), vehicle, null);
            }
        }

        /// <summary>
        /// Unlike ammo and health, the time text is written on every call with no caching.
        /// </summary>
        public void SetTime(string text) => _timeLabel.text = text;

        public void SetAmmo(int value)
        {
            // Skipping unchanged values avoids allocating a new string and setting the text on
            // every tick.
            if (_ammo == value) return;
            _ammo = value;
            _ammoLabel.text = value.ToString();
        }

        public void SetHealth(int value)
        {
            // Same -1 sentinel rule as _ammo: the first real value always gets written.
            if (_health == value) return;
            _health = value;
            _healthLabel.text = value.ToString();
        }

        // Die kleine Spielfeldkarte -- vollstaendig in Minimap.cs, hier nur die Stelle, die Awake verdrahtet.
        private readonly Minimap _minimap = new Minimap();
    }
}
