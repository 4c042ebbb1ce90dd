/*
 * Converts Unity's vector and quaternion types to their System.Numerics counterparts and back,
 * copying each component directly. BoxScript, for example, uses FromVec3 to turn a state position
 * into a Unity position.
 */
using Vec3 = System.Numerics.Vector3;
using Vec2 = System.Numerics.Vector2;
using Quat = System.Numerics.Quaternion;

namespace Elbevo.Game.Utils
{
    public static class TypeExtensions
    {
        public static Vec3 ToVec3(this UnityEngine.Vector3 data) => new(data.x, data.y, data.z);
        public static UnityEngine.Vector3 FromVec3(this Vec3 data) => new(data.X, data.Y, data.Z);
        public static Vec2 ToVec2(this UnityEngine.Vector2 data) => new(data.x, data.y);
        public static UnityEngine.Vector2 FromVec2(this Vec2 data) => new(data.X, data.Y);
        /// <summary>
        /// Both quaternion types store x, y, z, w in the same order, so no component has to be
        /// rearranged.
        /// </summary>
        public static Quat ToQuat(this UnityEngine.Quaternion data) => new(data.x, data.y, data.z, data.w);
        public static UnityEngine.Quaternion FromQuat(this Quat data) => new(data.X, data.Y, data.Z, data.W);
    }
}
