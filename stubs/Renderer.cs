// Stand-in for the OpenGL renderer, which is not rebuilt here: that one draws a Mesh per kind,
// each body with its pose, kind and size, glow, tint and the palette, seen from Choreo.CAM_D.
// This one draws nothing; once a second it writes a line of what it was handed.
using System;
using System.Globalization;

namespace OceanSaver
{
    // the renderer's stand-in: one console line a second
    internal class Renderer
    {
        public float Aspect;
        int last = -1;                           // the last whole second written

        public Renderer(int width, int height) { Aspect = (float)width / height; }

        // what one frame hands the renderer
        public void Draw(Choreo ch, double t, Pose[] poses, int n, float[] palette, float swoop)
        {
            int sec = (int)Math.Floor(t);
            if (sec == last) return;
            last = sec;
            int scene; float local, blend;
            ch.Timeline(t, out scene, out local, out blend);
            float glow = 0, size = 0;
            for (int i = 0; i < n; i++) { glow += poses[i].Glow; size += poses[i].S * ch.KindSize(ch.Kind[i]); }
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "t {0} scene {1} blend {2:0.00} bodies {3} swoop {4:0.00} bg {5:0.000} {6:0.000} {7:0.000} glow {8:0.00} size {9:0.000}",
                sec, scene, blend, n, swoop, palette[6], palette[7], palette[8], glow / n, size / n));
        }
    }
}
