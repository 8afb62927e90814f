using System;

namespace OceanSaver
{
    // a closed, uniform Catmull-Rom spline through (x, y) points, sampled in closed form
    internal class Curve
    {
        readonly float[] px, py;

        public Curve(float[] xy, float scale, float lift)
        {
            int n = xy.Length / 2;
            px = new float[n]; py = new float[n];
            for (int i = 0; i < n; i++) { px[i] = xy[2 * i] * scale; py[i] = xy[2 * i + 1] * scale + lift; }
        }

        // once round the loop as u goes 0..1; wraps, and At(k / count) is point k
        public V3 At(float u)
        {
            int n = px.Length;
            float f = (u - (float)Math.Floor(u)) * n;
            int k = (int)Math.Floor(f);
            float s = f - k;
            int i0 = (k + n - 1) % n, i1 = k % n, i2 = (k + 1) % n, i3 = (k + 2) % n;
            return new V3(Seg(px[i0], px[i1], px[i2], px[i3], s), Seg(py[i0], py[i1], py[i2], py[i3], s), 0);
        }

        // one Catmull-Rom segment from p1 to p2
        static float Seg(float p0, float p1, float p2, float p3, float s)
        {
            return 0.5f * (2 * p1 + (p2 - p0) * s + (2 * p0 - 5 * p1 + 4 * p2 - p3) * s * s
                           + (3 * p1 - p0 - 3 * p2 + p3) * s * s * s);
        }
    }
}
