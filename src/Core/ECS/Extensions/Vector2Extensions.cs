/*
 * Vector helpers: normalizing that leaves a zero vector at zero, and capping length while keeping
 * direction.
 */
using System.Numerics;

namespace Elbevo.Core.ECS.Extensions
{
    public static class Vector2Extensions
    {
        /// <summary>A zero vector stays zero (no NaN).</summary>
        public static Vector2 Normalized(this Vector2 v) => v == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(v);

        /// <summary>
        /// A vector at or below max comes back unchanged.
        /// </summary>
        public static Vector2 ClampMagnitude(this Vector2 v, float max) => v.Length() > max ? Vector2.Normalize(v) * max : v;
    }
}
