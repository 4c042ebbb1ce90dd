// Stand-in for the Unity engine: value types and Mathf, shaped like Unity's (mutable structs with lower-case public fields).
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => default;
        public float magnitude => default;
        public float sqrMagnitude => default;
        public static Vector2 operator -(Vector2 a, Vector2 b) => default;
        public static Vector2 operator *(Vector2 a, float d) => default;
        public static implicit operator Vector3(Vector2 v) => default;
    }

    public struct Vector2Int
    {
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public int x { get; set; }
        public int y { get; set; }
        public static Vector2Int operator *(Vector2Int a, int b) => default;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => default;
        public static Vector3 up => default;
        public static Vector3 down => default;
        public static Vector3 left => default;
        public static Vector3 right => default;
        public static Vector3 forward => default;
        public static Vector3 back => default;
        public float magnitude => default;
        public float sqrMagnitude => default;
        public static float Distance(Vector3 a, Vector3 b) => default;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => default;
        public static Vector3 operator -(Vector3 a, Vector3 b) => default;
        public static Vector3 operator *(Vector3 a, float d) => default;
        public static bool operator ==(Vector3 a, Vector3 b) => default;
        public static bool operator !=(Vector3 a, Vector3 b) => default;
        public override bool Equals(object other) => default;
        public override int GetHashCode() => default;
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
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => default;
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => default;
        public static Quaternion Inverse(Quaternion rotation) => default;
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection) => default;
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => default;
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => default;
        public static Color red => default;
        public static Color green => default;
        public static Color blue => default;
        public static Color yellow => default;
        public static Color cyan => default;
        public static Color Lerp(Color a, Color b, float t) => default;
        public static Color operator *(Color a, float b) => default;
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => default;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
        public float xMin => default;
        public float xMax => default;
        public float yMin => default;
        public float yMax => default;
        public float width => default;
        public float height => default;
        public Vector2 center => default;
        public bool Contains(Vector2 point) => default;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { }
    }

    public struct Matrix4x4
    {
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => default;
    }

    public struct Ray
    {
        public Vector3 origin => default;
        public Vector3 direction => default;
        public Vector3 GetPoint(float distance) => default;
    }

    public struct Plane
    {
        public Plane(Vector3 inNormal, Vector3 inPoint) { }
        public bool Raycast(Ray ray, out float enter) { enter = default; return false; }
    }

    public static class Mathf
    {
        public const float PI = 3.14159274F;
        public const float Deg2Rad = PI * 2F / 360F;
        public const float Rad2Deg = 1F / Deg2Rad;
        public static float Min(float a, float b) => default;
        public static int Min(int a, int b) => default;
        public static float Max(float a, float b) => default;
        public static int Max(int a, int b) => default;
        public static float Clamp(float value, float min, float max) => default;
        public static int Clamp(int value, int min, int max) => default;
        public static float Clamp01(float value) => default;
        public static float Lerp(float a, float b, float t) => default;
        public static float MoveTowards(float current, float target, float maxDelta) => default;
        public static float Sin(float f) => default;
        public static float Cos(float f) => default;
        public static float Atan2(float y, float x) => default;
        public static float Abs(float f) => default;
        public static float Sqrt(float f) => default;
        public static float Exp(float power) => default;
        public static float Log10(float f) => default;
        public static int RoundToInt(float f) => default;
        public static int FloorToInt(float f) => default;
        public static int CeilToInt(float f) => default;
        public static bool Approximately(float a, float b) => default;
        public static float PerlinNoise(float x, float y) => default;
    }
}
