using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Floating name and health plate, built entirely in code at Awake. It stays hidden until
    /// SetVisible(true) is called.
    /// </summary>
    public class HellmetNameplate : MonoBehaviour
    {
        private const float HeightAboveHead = 2.45f;
        private const float WorldWidth = 1.6f;
        private const float PixelWidth = 160.0f;
        private const float PixelHeight = 40.0f;
        private static readonly Color AllyColor = new Color(0.35f, 0.90f, 0.40f);
        private static readonly Color EnemyColor = new Color(0.95f, 0.32f, 0.32f);

        private RectTransform _root;
        private TextMeshProUGUI _label;
        private Image _healthFill;
        private RectTransform _healthFillRect;
        private Camera _camera;

        private void Awake()
        {
            Build();
        }

        // builds a world space canvas child above the head; LateUpdate turns it
        // toward the camera every frame
        private void Build()
        {
            var canvasObject = new GameObject("Nameplate");

            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            var rect = (RectTransform) canvasObject.transform;
            // Passing false keeps the local size, position and scale set below relative to the
            // player, instead of holding the world position.
            rect.SetParent(transform, false);
            rect.sizeDelta = new Vector2(PixelWidth, PixelHeight);
            rect.localPosition = new Vector3(0.0f, HeightAboveHead, 0.0f);

            // 1.6 world units over 160 pixels gives 0.01 per pixel, so the 160 by 40 canvas spans
            // 1.6 by 0.4 units before the parent's scale.
            float scale = WorldWidth / PixelWidth;
            rect.localScale = new Vector3(scale, scale, scale);

            _root = rect;

            _label = CreateLabel(rect);
            CreateHealthBar(rect);
            // The plate starts hidden, so it never shows an empty name before SetPlayer has run.
            SetVisible(false);
        }

        private TextMeshProUGUI CreateLabel(RectTransform parent)
        {
            var textObject = new GameObject("Name");

            var rect = textObject.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            // The name fills the top 58 percent of the plate. The health bar sits lower, between
            // 12 and 34 percent of the height.
            rect.anchorMin = new Vector2(0.0f, 0.42f);
            rect.anchorMax = new Vector2(1.0f, 1.0f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var text = textObject.AddComponent<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.Bottom;
            text.enableWordWrapping = false;
            text.fontSize = 18.0f;
            text.raycastTarget = false;
            text.outlineWidth = 0.22f;
            text.outlineColor = new Color32(0, 0, 0, 255);

            return text;
        }

        private void CreateHealthBar(RectTransform parent)
        {
            var background = new GameObject("HealthBackground");

            var backgroundRect = background.AddComponent<RectTransform>();
            backgroundRect.SetParent(parent, false);
            backgroundRect.anchorMin = new Vector2(0.08f, 0.12f);
            backgroundRect.anchorMax = new Vector2(0.92f, 0.34f);
            backgroundRect.offsetMin = Vector2.zero;
            backgroundRect.offsetMax = Vector2.zero;

            var backgroundImage = background.AddComponent<Image>();
            backgroundImage.color = new Color(0.0f, 0.0f, 0.0f, 0.65f);
            backgroundImage.raycastTarget = false;

            var fill = new GameObject("HealthFill");

            _healthFillRect = fill.AddComponent<RectTransform>();
            _healthFillRect.SetParent(backgroundRect, false);
            _healthFillRect.anchorMin = new Vector2(0.0f, 0.0f);
            _healthFillRect.anchorMax = new Vector2(1.0f, 1.0f);
            // With the pivot on the left edge, the x scale set in SetHealth shrinks the fill
            // toward the left. A value of 0.5 keeps the left half.
            _healthFillRect.pivot = new Vector2(0.0f, 0.5f);
            // The one pixel inset leaves a thin dark rim of the background around the fill.
            _healthFillRect.offsetMin = new Vector2(1.0f, 1.0f);
            _healthFillRect.offsetMax = new Vector2(-1.0f, -1.0f);

            _healthFill = fill.AddComponent<Image>();
            _healthFill.raycastTarget = false;
        }

        /// <summary>
        /// sets the nameplate text and team tint. allies read green, enemies red,
        /// and the health fill matches the name so the tint carries the team cue.
        /// </summary>
        public void SetPlayer(string playerName, bool isAlly)
        {
            // Unity's null check also catches a label that has been destroyed, so late calls do
            // nothing.
            if (!_label)
            {
                return;
            }

            Color color = isAlly ? AllyColor : EnemyColor;

            _label.text = playerName;
            _label.color = color;

            if (_healthFill)
            {
                _healthFill.color = color;
            }
        }

        /// <summary>
        /// sets the health bar fill; value 0 is empty, 1 is full.
        /// </summary>
        public void SetHealth(float normalized)
        {
            if (!_healthFillRect)
            {
                return;
            }

            // Out of range input is clamped, so 1.3 shows a full bar and -0.2 an empty one.
            _healthFillRect.localScale = new Vector3(Mathf.Clamp01(normalized), 1.0f, 1.0f);
        }

        /// <summary>
        /// shows or hides the whole plate, used to hide an attached player's plate.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_root)
            {
                _root.gameObject.SetActive(visible);
            }
        }

        // faces the world space canvas toward the camera once per frame, after
        // twin stick aim has settled the player, so the billboard does not shimmer
        // for a frame. the plate is a child of the hellmet root, so the rotation
        // is world space and counters the player heading
        private void LateUpdate()
        {
            // A hidden plate skips camera lookup and rotation.
            if (!_root || !_root.gameObject.activeSelf)
            {
                return;
            }

            // The camera is cached and looked up again only when it is missing or destroyed.
            if (!_camera)
            {
                _camera = ResolveCamera();

                if (!_camera)
                {
                    return;
                }
            }

            // Copying the camera's rotation keeps the plate parallel to the view plane, rather
            // than turned toward the camera position.
            _root.rotation = _camera.transform.rotation;
        }

        private static Camera ResolveCamera()
        {
            if (Camera.main)
            {
                return Camera.main;
            }

            var cameras = Camera.allCameras;

            // Without a camera tagged main, the first enabled camera is used. With no camera at
            // all, the result is null and the frame is skipped.
            return cameras.Length > 0 ? cameras[0] : null;
        }
    }
}
