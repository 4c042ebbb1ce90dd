/*
 * Shows a radial picker of six build types around a screen point and turns an aim direction into a
 * chosen slice. Bind looks up the wheel's elements and creates the segment elements once.
 * SetWeaponSet then stores each slice's reward and icon, so the icons only appear if Bind ran
 * first. Open resets the highlight to the centre, positions the wheel and shows it; Aim moves the
 * highlight; Close hides the wheel and reports the result. The shared _highlighted index (-1 for
 * the centre) links Aim, ApplyHighlight and Close.
 */
using Elbevo.Core.ECS.Types;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    // Radiales Baumenue: sechs Rewards kreisfoermig um einen Bildschirmpunkt angeordnet,
    // Auswahl ueber die Zielrichtung, die Mitte bricht ab
    public class BuildWheel : IBuildWheel
    {
        /// <summary>
        /// Layout is computed in code from these sizes, so they must stay equal to the stylesheet
        /// sizes noted beside them or segments and label drift off-centre.
        /// </summary>
        private const float SurfaceSize = 320f;    // = .build-wheel__surface
        private const float SegmentSize = 76f;     // = .build-wheel__segment
        /// <summary>
        /// Distance from the surface centre to each segment's centre.
        /// </summary>
        private const float Radius = 118f;
        private const float LabelWidth = 320f;     // = .build-wheel__label
        private const float LabelGap = 8f;

        // Oben beginnend, im Uhrzeigersinn
        private static readonly BoxBuildType[] s_segments =
        {
            BoxBuildType.Rifle, BoxBuildType.Shotgun, BoxBuildType.BattleRifle,
            BoxBuildType.Dominator, BoxBuildType.BuildWall, BoxBuildType.BuildElevator
        };

        private RewardIconSet _icons;
        private VisualElement _root;
        private VisualElement _surface;
        private VisualElement _center;
        private Label _label;
        private VisualElement[] _segmentElements;
        private BoxReward[] _segmentRewards;
        private BoxBuildType _currentOrder;
        /// <summary>
        /// -1 means the centre (cancel) is highlighted; otherwise an index into s_segments, 0 to 5.
        /// </summary>
        private int _highlighted = -1;

        public bool IsOpen { get; private set; }

        public void Bind(VisualElement root, RewardIconSet icons)
        {
            _icons = icons;
            _root = root.Q<VisualElement>("buildWheel");
            _surface = root.Q<VisualElement>("buildWheelSurface");
            _center = root.Q<VisualElement>("buildWheelCenter");
            _label = root.Q<Label>("buildWheelLabel");
            // If the icon set or its cancel icon is missing, the centre's background is left
            // unchanged.
            if (_center != null && _icons && _icons.CancelIcon)
                _center.style.backgroundImage = new StyleBackground(_icons.CancelIcon);
            BuildSegments();
        }

        private void BuildSegments()
        {
            // Without a surface _segmentElements stays null, which SetWeaponSet and ApplyHighlight
            // both check for.
            if (_surface == null) return;
            _segmentElements = new VisualElement[s_segments.Length];
            const float center = SurfaceSize / 2f;
            const float half = SegmentSize / 2f;
            for (int i = 0; i < s_segments.Length; i++)
            {
                // Segments ignore pointer events; selection comes only from Aim.
                var segment = new VisualElement { name = "buildWheelSegment" + i, pickingMode = PickingMode.Ignore };
                segment.AddToClassList("build-wheel__segment");
                // UI y grows downward, so top subtracts the sine. Index 0 at 90°: left = 160 + 0 -
                // 38 = 122, top = 160 - 118 - 38 = 4 (top centre). Index 1 at 30°: left ≈ 224.2,
                // top = 63.
                float radians = SegmentAngle(i) * Mathf.Deg2Rad;
                segment.style.left = center + Mathf.Cos(radians) * Radius - half;
                segment.style.top = center - Mathf.Sin(radians) * Radius - half;
                _surface.Add(segment);
                _segmentElements[i] = segment;
            }
        }

        /// <summary>
        /// Degrees counter-clockwise from +x, 60° apart: 90, 30, -30, -90, -150, -210, which places
        /// the slices clockwise from the top.
        /// </summary>
        private static float SegmentAngle(int index) => 90f - index * (360f / s_segments.Length);

        public void SetWeaponSet(WeaponSet weaponSet)
        {
            _segmentRewards = new BoxReward[s_segments.Length];
            for (int i = 0; i < s_segments.Length; i++)
            {
                var reward = weaponSet.GetReward(s_segments[i]);
                _segmentRewards[i] = reward;
                // Rewards are still stored when no segments exist, so the label text keeps
                // working.
                if (_segmentElements == null) continue;
                var sprite = _icons ? _icons.Resolve(reward) : null;
                // With no sprite, the segment keeps whatever background it already had.
                if (sprite)
                    _segmentElements[i].style.backgroundImage = new StyleBackground(sprite);
            }
        }

        public void SetCurrentOrder(BoxBuildType current) => _currentOrder = current;

        public void Open(Vector2? screenAnchor)
        {
            if (_root == null) return;
            // Every open starts on the centre, so closing without aiming cancels.
            _highlighted = -1;
            PlaceAt(screenAnchor);
            ApplyHighlight();
            _root.RemoveFromClassList("hidden");
            IsOpen = true;
        }

        // Positioniert das Rad in UI-Toolkit-Panel-Koordinaten; ohne Anker in der Bildschirmmitte
        private void PlaceAt(Vector2? screenAnchor)
        {
            // Before the root is attached to a panel, the wheel stays where it last was.
            if (_surface == null || _root.panel == null) return;

            var bounds = _root.panel.visualTree.worldBound;
            // Screen coordinates start at the bottom-left and panel coordinates at the top-left,
            // so y is flipped before conversion.
            Vector2 anchor = screenAnchor.HasValue
                ? RuntimePanelUtils.ScreenToPanel(_root.panel,
                    new Vector2(screenAnchor.Value.x, Screen.height - screenAnchor.Value.y))
                : bounds.center;

            // Rad vollstaendig im sichtbaren Bereich halten
            const float half = SurfaceSize / 2f;
            // Keeps the wheel centre 160 from each edge: with width 1000, x = 50 becomes 160 and x
            // = 950 becomes 840. Max pins the centre at 160 on a panel narrower than 320, where
            // the upper bound would fall below the lower one.
            anchor.x = Mathf.Clamp(anchor.x, half, Mathf.Max(half, bounds.width - half));
            anchor.y = Mathf.Clamp(anchor.y, half, Mathf.Max(half, bounds.height - half));

            _surface.style.left = anchor.x - half;
            _surface.style.top = anchor.y - half;
            // Beschriftung bleibt zentriert unter dem Rad, auch wenn das Rad am Rand sitzt
            if (_label == null) return;
            // The label is centred on the wheel's x and starts 8 below the surface's bottom edge.
            _label.style.left = anchor.x - LabelWidth / 2f;
            _label.style.top = anchor.y + half + LabelGap;
        }

        // Hebt das Segment in Zielrichtung hervor; ein Nullvektor waehlt die Mitte
        public void Aim(Vector2 direction)
        {
            if (!IsOpen) return;
            int hovered = -1;
            // A zero vector leaves hovered at -1, the centre.
            if (direction.sqrMagnitude > 0f)
            {
                float degrees = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                float step = 360f / s_segments.Length;
                // Converts the angle to a clockwise slice index from the top. Direction (1,1)
                // gives 45°, (90-45)/60 = 0.75, rounding to 1 (Shotgun). Direction (0,-1) gives
                // -90°, 180/60 = 3 (Dominator).
                hovered = Mathf.RoundToInt((90f - degrees) / step);
                // C# % keeps the dividend's sign, so add then modulo again. Direction (-1,1) gives
                // 135° and -0.75, which rounds to -1 and wraps to 5 (BuildElevator).
                hovered = ((hovered % s_segments.Length) + s_segments.Length) % s_segments.Length;
            }
            // Restyling is skipped while the highlight is unchanged.
            if (hovered == _highlighted) return;
            _highlighted = hovered;
            ApplyHighlight();
        }

        public bool Close(out BoxBuildType selection)
        {
            selection = BoxBuildType.None;
            // Close hides the wheel and clears IsOpen even if it was not open.
            IsOpen = false;
            _root?.AddToClassList("hidden");
            // A centre release reports None. It returns true when an order is running, which then
            // counts as a cancel, and false when there is nothing to cancel.
            if (_highlighted < 0) return _currentOrder != BoxBuildType.None; // mittig losgelassen bricht ab
            selection = s_segments[_highlighted];
            return true;
        }

        private void ApplyHighlight()
        {
            if (_segmentElements != null)
                for (int i = 0; i < _segmentElements.Length; i++)
                    _segmentElements[i].EnableInClassList("build-wheel__segment--active", i == _highlighted);
            // The centre is marked active exactly when no segment is.
            _center?.EnableInClassList("build-wheel__center--active", _highlighted < 0);
            if (_label == null) return;
            // Until SetWeaponSet has run, even a highlighted segment shows the close or cancel
            // text chosen by the current order.
            if (_highlighted < 0 || _segmentRewards == null)
                _label.text = Services.Localization.Get(_currentOrder == BoxBuildType.None ? "hud.buildwheel.close" : "hud.buildwheel.cancel");
            else
                _label.text = IngameHud.GetRewardDisplayName(_segmentRewards[_highlighted]);
        }
    }
}
