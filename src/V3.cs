/*
 * A 3-D position or direction as three floats, with component-wise arithmetic; Curve returns its
 * points as V3 with Z at 0, and Q.Axis builds its turn from Norm of the axis.
 */
using System;

namespace OceanSaver
{
    // a 3-vector
    internal struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        /// <summary>
        /// Scaling takes the float on the right only.
        /// </summary>
        public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }

        // length
        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }

        // unit vector; a zero vector stays zero
        public V3 Norm { get { float l = Len; return l > 0 ? this * (1 / l) : this; } }

        // cross product
        public static V3 Cross(V3 a, V3 b)
        {
            // Right-handed: Cross((1,0,0), (0,1,0)) gives (0, 0, 1).
            return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        // a at t = 0, b at t = 1
        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    }
}
