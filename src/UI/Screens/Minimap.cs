using System;
using System.Collections.Generic;
using System.Numerics;
using Elbevo.Core.ECS.Entities;
using Elbevo.Game;
using UnityEngine;
using UnityEngine.UIElements;
using Vector3 = System.Numerics.Vector3;

namespace Elbevo.UI.Screens {
    /// <summary>
    /// Die kleine Weltkarte im HUD: das Gelaende der geladenen Welt als einmalig erzeugte
    /// Hoehenfarbtextur, darueber schlichte Markierungen fuer die dynamischen Objekte --
    /// Basen, ungeoeffnete Kisten, Ausruestungsgegenstaende, Geschosse, Fahrzeuge und
    /// lebende Hellmetten (Teamfarbe). Die beobachtete Position steht stets in der Mitte.
    /// </summary>
    public class Minimap
    {
        // UI-Pixel je Welteinheit.
        private const float PixelsPerUnit = 3.5f;

        // Eine ungeoeffnete Kiste.
        private const float BoxSize = 4f;

        // Eine Hellmette: als Kreis, groesser als eine Kiste.
        private const float ElbeVoize = 7f;

        // Ungeoeffnete Kisten: ein heller Sandton.
        private static readonly Color BoxColor = new(0.85f, 0.80f, 0.62f);

        // Ein Ausruestungsgegenstand.
        private const float ItemSize = 5f;

        // Ein Fahrzeug: etwas groesser als eine Hellmette, in einem Gruenton.
        private const float VehicleSize = 8f;
        /// <summary>
        /// Vehicles share one colour and are not tinted by team.
        /// </summary>
        private static readonly Color VehicleColor = new(0.32f, 0.80f, 0.62f);

        // Gegenstaende blau, Geschosse rot, ausgeschiedene Basen grau.
        private static readonly Color ItemColor = new(0.35f, 0.35f, 0.85f);
        private static readonly Color ProjectileColor = new(0.80f, 0.35f, 0.35f);
        private static readonly Color DeadBaseColor = new(0.35f, 0.35f, 0.35f);

        // Basen (Bauflaeche und Basishaus): die groessten Markierungen.
        private const float BaseSize = 10f;

        // Ein Geschoss: als Kreis.
        private const float ProjectileSize = 5f;

        private VisualElement _view;
        private VisualElement _content;
        private Image _terrain;
        private Texture2D _terrainTexture;
        private readonly List<VisualElement> _markers = new();
        private int _usedMarkers;
        private float _mapDepth;

        /// <summary>
        /// Base ids are 1-based into MatchData colors, so id 2 uses colors[1]. An id of 0, an id
        /// above the array, or missing match data gives white.
        /// </summary>
        private static UnityEngine.Color TeamColor(byte baseId) {
            var colors = MatchData.Instance ? MatchData.Instance.colors : null;
            return colors != null && baseId >= 1 && baseId <= colors.Length
                ? colors[baseId - 1]
                : Color.white;
        }

        public void Bind(VisualElement root) {
            _view = root.Q<VisualElement>("minimap");
            _content = root.Q<VisualElement>("minimapContent");
            _terrain = root.Q<Image>("minimapTerrain");
        }

        /// <summary>
        /// Einmalig: das Gelaende als Hoehenfarbtextur zeichnen und die Inhaltsflaeche auf
        /// Weltgroesse setzen. Bevorzugt wird die visuelle Hoehenkarte.
        /// </summary>
        public void Build(World world) {
            // Without a bound content element there is no texture either, so Render does nothing
            // as well.
            if (_content == null) return;

            // Repeated Build calls destroy the previous texture first rather than leaking it.
            ReleaseTexture();

            var width = world._width;
            var depth = world._height;
            _mapDepth = depth;
            // The content is sized in UI pixels. A world 100 units wide becomes 350 px.
            _content.style.width = width * PixelsPerUnit;
            _content.style.height = depth * PixelsPerUnit;

            // Visuelle Hoehen nutzen, damit die Karte dem angezeigten Terrain folgt;
            // sonst die Spielhoehe.
            var heights = world._visualHeightMap ?? world._heightMap;
            // Min and max are found first so the colours spread over the heights actually present.
            var minHeight = (byte)255;
            var maxHeight = (byte)0;
            for (var x = 0; x < width; x++) {
                for (var z = 0; z < depth; z++) {
                    var h = heights[x, z];
                    if (h < minHeight) minHeight = h;
                    if (h > maxHeight) maxHeight = h;
                }
            }

            // At least 1 avoids dividing by zero on flat terrain, where every pixel then gets the
            // low colour.
            var range = Mathf.Max(1, maxHeight - minHeight);

            _terrainTexture = new Texture2D(width, depth, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };

            // Die Hoehenkarte ist [x, z] -- erst x, dann z. SetPixels32 erwartet zeilenweise, von
            // der Unterkante aus.
            var pixels = new Color32[width * depth];
            for (var x = 0; x < width; x++) {
                for (var z = 0; z < depth; z++) {
                    byte height = heights[x, z];
                    // This is 0 at the lowest point and 1 at the highest. With min 10 and max 60,
                    // a height of 35 gives 0.5.
                    float relative = (float)(height - minHeight) / range;

                    Color tint = Color.Lerp(
                        new Color(0.17f, 0.20f, 0.16f),
                        new Color(0.80f, 0.22f, 0.22f),
                        relative);

                    // Row z starts at z times width. Because rows begin at the bottom edge, higher
                    // z appears further up, which matches ToContentY.
                    pixels[z * width + x] = tint;
                }
            }

            _terrainTexture.SetPixels32(pixels);
            // Apply uploads the pixels; false means no mipmaps are generated.
            _terrainTexture.Apply(false);
            _terrain.image = _terrainTexture;
        }

        /// <summary>
        /// Je Aufruf: die Karte auf center zentrieren und die Markierungen fuer Basen, Kisten,
        /// Gegenstaende, Geschosse, Fahrzeuge und lebende Hellmetten neu setzen.
        /// </summary>
        public void Render(World world, Vector3 center) {
            // Build must have succeeded first, which also sets _mapDepth for ToContentY.
            if (_content == null || _terrainTexture == null) return;

            var viewWidth = _view.resolvedStyle.width;
            var viewHeight = _view.resolvedStyle.height;
            // Vor dem ersten Layout ist die Groesse noch unbekannt.
            if (float.IsNaN(viewWidth) || viewWidth <= 0f) return;

            // This shifts the content so center lands mid-view. A 200 px view with center.X 10
            // gives 100 - 35 = 65 px.
            _content.style.translate = new Translate(
                viewWidth * 0.5f - center.X * PixelsPerUnit,
                viewHeight * 0.5f - ToContentY(center.Z));

            // The pool cursor is reset. Markers are handed out in call order, so later Place calls
            // reuse later children and are drawn on top, which puts elbevo above everything
            // else.
            _usedMarkers = 0;

            for (var i = 0; i < world._baseCount; i++) {
                BaseState baseState = world._bases[i];
                // A base that is out shows only its construction surface, in grey. Its house is
                // not drawn.
                if (baseState._isOut) {
                    Place(
                        baseState._constructionSurface._x,
                        baseState._constructionSurface._y,
                        BaseSize, DeadBaseColor, true);
                } else {
                    Place(
                        baseState._constructionSurface._x,
                        baseState._constructionSurface._y,
                        BaseSize,
                        TeamColor(baseState._id), true);
                    Place(
                        baseState._baseHousePosition._x,
                        baseState._baseHousePosition._y,
                        BaseSize,
                        TeamColor(baseState._id), true);
                }
            }

            for (var i = 0; i < world._boxCount; i++) {
                BoxState box = world._boxes[i];
                // Only boxes whose _hellmetId is 0 get a marker.
                if (box._hellmetId == 0) Place(box._position.X, box._position.Z, BoxSize, BoxColor, true);
            }

            for (var i = 0; i < world._itemCount; i++) {
                ItemState item = world._items[i];
                Place(item._position.X, item._position.Z, ItemSize, ItemColor, true);
            }

            for (var i = 0; i < world._projectileCount; i++) {
                ProjectileState projectile = world._projectiles[i];
                Place(projectile._position.X, projectile._position.Z, ProjectileSize, ProjectileColor, false);
            }

            for (var i = 0; i < world._vehicleCount; i++) {
                VehicleState vehicle = world._vehicles[i];
                Place(vehicle._position.X, vehicle._position.Z, VehicleSize, VehicleColor, true);
            }

            for (var i = 0; i < world._hellmetCount; i++) {
                ElbeVotate unit = world._elbevo[i];
                // Ausgeschiedene Hellmetten (Gesundheit 0) nicht zeichnen.
                if (unit._health != 0) {
                    Place(unit._position.X, unit._position.Z, ElbeVoize, TeamColor(unit._baseId), false);
                }
            }

            // Nicht benoetigte Markierungen ausblenden und fuer spaetere Aufrufe vorhalten.
            for (var i = _usedMarkers; i < _markers.Count; i++) {
                _markers[i].style.display = DisplayStyle.None;
            }
        }

        /// <summary>Beim Zerstoeren des HUD: die Bodentextur freigeben.</summary>
        public void Dispose() => ReleaseTexture();

        private void ReleaseTexture() {
            // This uses Unity's null check, so a texture that has already been destroyed also
            // returns here.
            if (!_terrainTexture) return;
            if (_terrain != null) _terrain.image = null;
            // Destroy is deferred, so clearing the image first keeps the Image from referencing
            // it.
            UnityEngine.Object.Destroy(_terrainTexture);
            _terrainTexture = null;
        }

        private void Place(float worldX, float worldZ, float size, Color color, bool square) {
            VisualElement marker = Take();
            marker.style.width = size;
            marker.style.height = size;
            marker.style.backgroundColor = color;
            // Quadrat mit leicht gerundeten Ecken oder Kreis, abhaengig von square:

            float radius = square ? 1f : size * 0.5f;
            marker.style.borderTopLeftRadius = radius;
            marker.style.borderTopRightRadius = radius;
            marker.style.borderBottomLeftRadius = radius;
            marker.style.borderBottomRightRadius = radius;

            // Die Markierung auf die Weltposition zentrieren.
            marker.style.translate = new Translate(
                worldX * PixelsPerUnit - size * 0.5f,
                ToContentY(worldZ) - size * 0.5f);
        }

        // UI-Y zeigt nach unten, Welt-Z nach oben: die Achse wird umgedreht.
        private float ToContentY(float worldZ) => (_mapDepth - worldZ) * PixelsPerUnit;

        /// <summary>
        /// Eine vorhandene Markierung wiederverwenden oder eine neue anlegen (Stil per
        /// USS-Klasse), die keine Eingaben abfaengt.
        /// </summary>
        private VisualElement Take() {
            if (_usedMarkers < _markers.Count) {
                VisualElement reused = _markers[_usedMarkers++];
                // A marker hidden on the previous frame has to be shown again explicitly.
                reused.style.display = DisplayStyle.Flex;
                return reused;
            }

            // Markers ignore picking so clicks pass through to the HUD beneath them.
            var marker = new VisualElement { pickingMode = PickingMode.Ignore };
            marker.AddToClassList("minimap-marker");
            _content.Add(marker);
            _markers.Add(marker);
            _usedMarkers++;

            return marker;
        }
    }
} // Elbevo.UI.Screens
