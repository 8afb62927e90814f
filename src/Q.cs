using System;

namespace OceanSaver
{
    // a rotation quaternion: vector part X, Y, Z and scalar W
    internal struct Q
    {
        public float X, Y, Z, W;

        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static readonly Q Id = new Q(0, 0, 0, 1);

        // the turn by angle radians about the (normalised) axis
        public static Q Axis(V3 axis, float angle)
        {
            V3 n = axis.Norm;
            float s = (float)Math.Sin(angle * 0.5);
            return new Q(n.X * s, n.Y * s, n.Z * s, (float)Math.Cos(angle * 0.5));
        }

        // Hamilton product: a * b turns by b first, then a
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        // spherical interpolation along the shorter arc, unit length out
        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            if (d < 0) { b = new Q(-b.X, -b.Y, -b.Z, -b.W); d = -d; }
            float wa = 1 - t, wb = t;                   // nearly equal: straight blend
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), sn = Math.Sin(th);
                wa = (float)(Math.Sin((1 - t) * th) / sn);
                wb = (float)(Math.Sin(t * th) / sn);
            }
            Q r = new Q(wa * a.X + wb * b.X, wa * a.Y + wb * b.Y, wa * a.Z + wb * b.Z, wa * a.W + wb * b.W);
            float l = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            return new Q(r.X / l, r.Y / l, r.Z / l, r.W / l);
        }
    }
}
