// Stand-in for the engine: the Unity.Mathematics types that the character controller calls, handing
// the arithmetic on to System.Numerics.
using N = System.Numerics;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3
    {
        public static readonly float3 zero;

        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal float3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }

        internal N.Vector3 V => new N.Vector3(x, y, z);

        public static float3 operator +(float3 a, float3 b) => new float3(a.V + b.V);
        public static float3 operator -(float3 a, float3 b) => new float3(a.V - b.V);
        public static float3 operator -(float3 a) => new float3(-a.V);
        public static float3 operator *(float3 a, float b) => new float3(a.V * b);
        public static float3 operator /(float3 a, float b) => new float3(a.V / b);

        public static implicit operator Vector3(float3 a) => new Vector3(a.x, a.y, a.z);
        public static implicit operator float3(Vector3 a) => new float3(a.x, a.y, a.z);

        /// <summary>
        /// Prints three decimals in parentheses, whereas Unity.Mathematics prints a float3 as
        /// float3(xf, yf, zf).
        /// </summary>
        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";
    }

    public struct quaternion
    {
        public static readonly quaternion identity = new quaternion(N.Quaternion.Identity);

        internal N.Quaternion value;

        internal quaternion(N.Quaternion value)
        {
            this.value = value;
        }

        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.X, q.value.Y, q.value.Z, q.value.W);
        public static implicit operator quaternion(Quaternion q) => new quaternion(new N.Quaternion(q.x, q.y, q.z, q.w));
    }

    public static class math
    {
        public static float dot(float3 a, float3 b) => N.Vector3.Dot(a.V, b.V);
        public static float3 cross(float3 a, float3 b) => new float3(N.Vector3.Cross(a.V, b.V));
        public static float length(float3 x) => x.V.Length();
        public static float lengthsq(float3 x) => x.V.LengthSquared();
        public static float3 normalize(float3 x) => new float3(N.Vector3.Normalize(x.V));

        /// <summary>
        /// Returns defaultvalue where x has no direction to keep.
        /// </summary>
        public static float3 normalizesafe(float3 x, float3 defaultvalue = default)
        {
            float len = length(x);
            return len > 0f ? x / len : defaultvalue;
        }

        public static float sqrt(float x) => (float)System.Math.Sqrt(x);
        public static float rsqrt(float x) => 1f / sqrt(x);
        public static float min(float a, float b) => System.Math.Min(a, b);
        public static float max(float a, float b) => System.Math.Max(a, b);
        public static float abs(float x) => System.Math.Abs(x);
        public static float3 mul(quaternion q, float3 v) => new float3(N.Vector3.Transform(v.V, q.value));
        public static float3 lerp(float3 a, float3 b, float t) => new float3(N.Vector3.Lerp(a.V, b.V, t));
        public static quaternion slerp(quaternion a, quaternion b, float t) => new quaternion(N.Quaternion.Slerp(a.value, b.value, t));
    }
}
