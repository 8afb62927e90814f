using System;
using Xunit;

namespace OceanSaver
{
    // the rotations and the curve the scenes rest on
    public class MathTests
    {
        static void Near(V3 e, V3 v) { Assert.True((e - v).Len < 1e-4f, v.X + " " + v.Y + " " + v.Z); }

        [Fact]
        public void RotTurnsByAxisAndProductOrder()
        {
            V3 x = new V3(1, 0, 0), y = new V3(0, 1, 0), z = new V3(0, 0, 1);
            Q qz = Q.Axis(new V3(0, 0, 2), (float)Math.PI / 2), qx = Q.Axis(x, (float)Math.PI / 2);
            Near(y, Choreo.Rot(qz, x));
            // qz * qx turns by qx first: y goes to z, which qz leaves alone
            Near(z, Choreo.Rot(qz * qx, y));
        }

        [Fact]
        public void SlerpEndsAndShorterArc()
        {
            Q a = Q.Axis(new V3(0, 1, 0), 0.4f), b = Q.Axis(new V3(1, 0, 0), 1.2f);
            V3 v = new V3(0.3f, -0.5f, 0.8f);
            Near(Choreo.Rot(a, v), Choreo.Rot(Q.Slerp(a, b, 0), v));
            Near(Choreo.Rot(b, v), Choreo.Rot(Q.Slerp(a, b, 1), v));
            // the same turn given negated goes the short way round
            Q c = Q.Axis(new V3(0, 0, 1), 0.5f);
            Q h = Q.Slerp(Q.Id, new Q(-c.X, -c.Y, -c.Z, -c.W), 0.5f);
            Near(new V3(Cos(0.25f), Sin(0.25f), 0), Choreo.Rot(h, new V3(1, 0, 0)));
            Q same = Q.Slerp(c, c, 0.3f);
            Assert.Equal(c.Z, same.Z, 5); Assert.Equal(c.W, same.W, 5);
        }

        [Fact]
        public void CurvePassesItsPointsAndWraps()
        {
            Curve c = new Curve(new float[] { 0, 0, 1, 0, 1, 1, 0, 1 }, 2, 0.5f);
            Near(new V3(0, 0.5f, 0), c.At(0));
            Near(new V3(2, 0.5f, 0), c.At(0.25f));
            Near(new V3(0, 2.5f, 0), c.At(0.75f));
            Near(c.At(0.25f), c.At(1.25f));
            Near(c.At(0.4f), c.At(-0.6f));
            // between points it bends like a Catmull-Rom spline, not a straight line
            Near(new V3(1, 0.25f, 0), c.At(0.125f));
        }

        static float Sin(float x) { return (float)Math.Sin(x); }
        static float Cos(float x) { return (float)Math.Cos(x); }
    }
}
