using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// A rectangular area cut from the generated Mountains Of Elbevo terrain.
    ///
    /// The footprint is the given size (in grid units), centered on the transform's position and
    /// lying in the world's XZ plane.
    /// </summary>
    public class TerrainCutoutArea : MonoBehaviour
    {
        /// <summary>
        /// Rotation and scale of the transform are ignored; the footprint is always axis-aligned.
        /// </summary>
        [Tooltip(
            "Breite/Tiefe des ausgeschnittenen Bereichs in Grid-Einheiten " +
            "(1 Einheit = 1 Hoehenkarten-Zelle), zentriert auf die Position dieses Objekts.")]
        [SerializeField] private Vector2 size = new(2f, 2f);

        public Rect WorldRect
        {
            get
            {
                var pos = transform.position;
                Vector2 extents = size * 0.5f;
                // World Z becomes the rect's y; a 2 x 2 size at (10, 0, 4) spans x 9..11 and z
                // 3..5.
                return new Rect(pos.x - extents.x, pos.z - extents.y, size.x, size.y);
            }
        }
    }
}
