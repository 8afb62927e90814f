using System.Diagnostics;
using System.Threading;

namespace OceanSaver
{
    // the start: runs the frames on the wall clock until stopped
    internal static class Program
    {
        static void Main()
        {
            Renderer r = new Renderer(1920, 1080);
            Settings st = new Settings();
            Choreo ch = new Choreo(r.Aspect, st);
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                double t = sw.Elapsed.TotalSeconds;
                Pose[] poses; float swoop;
                int n = ch.Evaluate(t, out poses, out swoop);
                r.Draw(ch, t, poses, n, ch.Palette(t), swoop);
                Thread.Sleep(16);                // some 60 frames a second
            }
        }
    }
}
