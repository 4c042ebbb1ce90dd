// Stand-in for the Unity engine: value types and Mathf, shaped like Unity's (mutable structs with lower-case public fields).
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new(1f, 1f);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    }

    public struct Vector2Int
    {
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public int x { get; set; }
        public int y { get; set; }
        public static Vector2Int operator *(Vector2Int a, int b) => new(a.x * b, a.y * b);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 left => new(-1f, 0f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 back => new(0f, 0f, -1f);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 1e-5f ? v * (1f / m) : zero; }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        // Unity compares with a tolerance (squared distance below 1e-10)
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            axis = Vector3.Normalize(axis);
            return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }
        // Unity order: Z, then X, then Y (degrees)
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        // Inverse of Euler (ZXY order), each angle in [0,360)
        public Vector3 eulerAngles
        {
            get
            {
                float sx = Mathf.Clamp(2f * (w * x - y * z), -1f, 1f), ex = MathF.Asin(sx), ey, ez;
                if (MathF.Abs(sx) < 0.9999f)
                {
                    ey = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                    ez = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
                }
                else { ex = MathF.CopySign(Mathf.PI / 2f, sx); ey = MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z)); ez = 0f; }
                static float Wrap(float r) { float d = r * Mathf.Rad2Deg % 360f; return d < 0f ? d + 360f : d; }
                return new(Wrap(ex), Wrap(ey), Wrap(ez));
            }
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = Dot(a, b), s = 1f;
            if (d < 0f) { d = -d; s = -1f; }
            float wa = 1f - t, wb = t;
            if (d < 0.9995f)
            {
                float th = MathF.Acos(d), sn = MathF.Sin(th);
                wa = MathF.Sin(wa * th) / sn; wb = MathF.Sin(t * th) / sn;
            }
            wb *= s;
            var q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = 1f / MathF.Sqrt(Dot(q, q));
            return new(q.x * n, q.y * n, q.z * n, q.w * n);
        }
        public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return new(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 f = Vector3.Normalize(fromDirection), t = Vector3.Normalize(toDirection), c = Vector3.Cross(f, t);
            float d = Vector3.Dot(f, t);
            if (d < -0.999999f)
            {
                var axis = Vector3.Cross(Vector3.right, f);
                return AngleAxis(180f, axis.sqrMagnitude > 1e-6f ? axis : Vector3.Cross(Vector3.up, f));
            }
            var q = new Quaternion(c.x, c.y, c.z, 1f + d);
            float n = 1f / MathF.Sqrt(Dot(q, q));
            return new(q.x * n, q.y * n, q.z * n, q.w * n);
        }
        public static Quaternion operator *(Quaternion l, Quaternion r) => new(
            l.w * r.x + l.x * r.w + l.y * r.z - l.z * r.y,
            l.w * r.y + l.y * r.w + l.z * r.x - l.x * r.z,
            l.w * r.z + l.z * r.w + l.x * r.y - l.y * r.x,
            l.w * r.w - l.x * r.x - l.y * r.y - l.z * r.z);
        // v' = v + w*t + u x t, with u = (x,y,z), t = 2 (u x v)
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            var u = new Vector3(rotation.x, rotation.y, rotation.z);
            var t = Vector3.Cross(u, point) * 2f;
            return point + t * rotation.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public static Color green => new(0f, 1f, 0f);
        public static Color blue => new(0f, 0f, 1f);
        public static Color yellow => new(1f, 0.921568632f, 0.0156862754f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator *(Color a, float b) => new(a.r * b, a.g * b, a.b * b, a.a * b);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
        static byte B(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
    }

    public struct Rect
    {
        float _x, _y, _width, _height;
        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _width = width; _height = height; }
        public float xMin => _x;
        public float xMax => _x + _width;
        public float yMin => _y;
        public float yMax => _y + _height;
        public float width => _width;
        public float height => _height;
        public Vector2 center => new(_x + _width / 2f, _y + _height / 2f);
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public struct Bounds
    {
        /// <summary>
        /// The center and size are dropped, so every Bounds built here holds nothing; Unity's
        /// Bounds keeps the center and half the size as its extents.
        /// </summary>
        public Bounds(Vector3 center, Vector3 size) { }
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// Always returns the all-zero default matrix whatever the arguments; Unity's TRS builds
        /// the matrix that translates, rotates and scales.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => default;
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = Vector3.Normalize(direction); }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct Plane
    {
        Vector3 _normal;
        float _distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { _normal = Vector3.Normalize(inNormal); _distance = -Vector3.Dot(_normal, inPoint); }
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, _normal), ndot = -Vector3.Dot(ray.origin, _normal) - _distance;
            if (Mathf.Approximately(vdot, 0f)) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }

    public static class Mathf
    {
        public const float PI = 3.14159274F;
        public const float Deg2Rad = PI * 2F / 360F;
        public const float Rad2Deg = 1F / Deg2Rad;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + (target >= current ? maxDelta : -maxDelta);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Log10(float f) => MathF.Log10(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f); // half to even, like Unity
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static bool Approximately(float a, float b) => Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), float.Epsilon * 8f);

        // Gradient noise (Perlin) with hashed diagonal gradients, mapped to [0,1]; not Unity's exact values
        public static float PerlinNoise(float x, float y)
        {
            float fx = MathF.Floor(x), fy = MathF.Floor(y), dx = x - fx, dy = y - fy;
            int ix = (int)fx, iy = (int)fy;
            static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
            static float Grad(int ix, int iy, float dx, float dy)
            {
                uint h = unchecked((uint)(ix * 374761393 + iy * 668265263));
                h = unchecked((h ^ (h >> 13)) * 1274126177u);
                h ^= h >> 16;
                return ((h & 1) == 0 ? dx : -dx) + ((h & 2) == 0 ? dy : -dy);
            }
            float u = Fade(dx), g00 = Grad(ix, iy, dx, dy), g01 = Grad(ix, iy + 1, dx, dy - 1f);
            float n0 = g00 + (Grad(ix + 1, iy, dx - 1f, dy) - g00) * u, n1 = g01 + (Grad(ix + 1, iy + 1, dx - 1f, dy - 1f) - g01) * u;
            return Clamp01((n0 + (n1 - n0) * Fade(dy) + 1f) * 0.5f);
        }
    }
}
