// Stand-in for Unity's math types (Vector2, Vector3, Quaternion, Matrix4x4, Bounds, Mathf,
// Random, Color, Rect), with System.Numerics doing the rotations and matrices.
using System;
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine
{
    /// <summary>
    /// Value types that copy Unity's math API, with Quaternion and Matrix4x4 carrying
    /// System.Numerics values and vectors converted through ToNumerics and From.
    /// </summary>
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Unity compares vectors with a small tolerance.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b)
            => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        internal N.Vector3 ToNumerics() => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Quaternion
    {
        internal N.Quaternion _q;

        private Quaternion(N.Quaternion q)
        {
            _q = q;
        }

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        // Unity's Euler order: z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
            => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 z = forward.normalized;
            if (z.sqrMagnitude < 1e-10f)
            {
                return identity;
            }
            Vector3 x = Vector3.Cross(upwards, z).normalized;
            if (x.sqrMagnitude < 1e-10f)
            {
                x = Vector3.Cross(Vector3.forward, z).normalized;
            }
            Vector3 y = Vector3.Cross(z, x);
            N.Matrix4x4 basis = new N.Matrix4x4(x.x, x.y, x.z, 0f, y.x, y.y, y.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f);
            return new Quaternion(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(basis)));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new Quaternion(N.Quaternion.Slerp(a._q, b._q, Mathf.Clamp01(t)));

        public static Quaternion Inverse(Quaternion q) => new Quaternion(N.Quaternion.Inverse(q._q));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a._q * b._q);

        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.ToNumerics(), q._q));
    }

    // Column-vector matrices as in Unity; stored as the transposed System.Numerics matrix.
    public struct Matrix4x4
    {
        internal N.Matrix4x4 _m;

        private Matrix4x4(N.Matrix4x4 m)
        {
            _m = m;
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
            => new Matrix4x4(N.Matrix4x4.CreateScale(s.ToNumerics()) * N.Matrix4x4.CreateFromQuaternion(q._q) * N.Matrix4x4.CreateTranslation(pos.ToNumerics()));

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b._m * a._m);

        public Matrix4x4 inverse => N.Matrix4x4.Invert(_m, out N.Matrix4x4 inv) ? new Matrix4x4(inv) : new Matrix4x4(N.Matrix4x4.Identity);

        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(N.Vector3.Transform(point.ToNumerics(), _m));
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Max(params float[] values) => values.Length == 0 ? 0f : System.Linq.Enumerable.Max(values);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// NextDouble never returns 1, so value and the float Range never reach their maximum,
        /// whereas in Unity both bounds are inclusive.
        /// </summary>
        public static float value => (float)s_random.NextDouble();

        public static float Range(float min, float max) => min + (max - min) * value;

        public static int Range(int min, int max) => max > min ? s_random.Next(min, max) : min;

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
