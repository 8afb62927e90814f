/*
 * Drives Choreo with 16:9 settings and checks the scene cycle, each scene's body count, the
 * palette, scene 2's swoop, the size cross-fades, and how DensityScale and SceneSeconds change
 * counts and timing.
 */
using System;
using Xunit;

namespace OceanSaver
{
    // the timeline, the three scenes and the cross-fades, through Choreo as the start drives it
    public class ChoreoTests
    {
        /// <summary>
        /// Default settings give 30 s scenes at density 1, which every count and time below
        /// assumes.
        /// </summary>
        static Choreo Make() { return new Choreo(16f / 9f, new Settings()); }

        static int Count(Choreo ch, double t) { Pose[] p; float sw; return ch.Evaluate(t, out p, out sw); }

        [Fact]
        public void TimelineAndPalette()
        {
            Choreo ch = Make();
            int scene; float local, blend;
            // 25.4 s is still before scene 0's fade, so blend is exactly 0; it nears 1 just before
            // 30 s.
            ch.Timeline(25.4, out scene, out local, out blend);
            Assert.Equal(0, scene); Assert.Equal(0f, blend);
            ch.Timeline(29.9999, out scene, out local, out blend);
            Assert.Equal(0, scene); Assert.True(blend > 0.999f);
            ch.Timeline(45, out scene, out local, out blend);
            Assert.Equal(1, scene); Assert.Equal(15f, local, 3);
            ch.Timeline(75, out scene, out local, out blend);
            Assert.Equal(2, scene);
            // Three scenes of 30 s repeat every 90 s: 95 s is 5 s into scene 0 again.
            ch.Timeline(95, out scene, out local, out blend);
            Assert.Equal(0, scene);
            // Mid-scene the nine palette values are scene 1's own; by the end of the fade the
            // first and last have moved to other values.
            float[] mid = ch.Palette(40), end = ch.Palette(59.9999);
            Assert.Equal(new float[] { 0.15f, 1.00f, 0.60f, 0.10f, 0.40f, 1.00f, 0.000f, 0.010f, 0.020f }, mid);
            Assert.Equal(0.55f, end[0], 3); Assert.Equal(0.026f, end[8], 3);
        }

        [Fact]
        public void DeepCurrentIsLanesBySlots()
        {
            Assert.Equal(10 * 13, Count(Make(), 10));
        }

        [Fact]
        public void NurseryRingsAroundLargeCentralBody()
        {
            Choreo ch = Make();
            Pose[] p; float sw;
            // One central body plus 9 rings of 14 makes 127.
            Assert.Equal(1 + 9 * 14, ch.Evaluate(40, out p, out sw));
            Assert.Equal(0, ch.Kind[0]);
            Assert.InRange(p[0].S, 0.49f, 0.53f);
            Assert.True(p[0].P.Len < 0.2f);
            Assert.True(p[1].S < 0.2f);
        }

        [Fact]
        public void SquidDartsOutAndHome()
        {
            Choreo ch = Make();
            Pose[] p; float sw;
            // local 15.5 is 1 s into the squid cycle: every body at its home in the grid
            Assert.Equal(16 * 9, ch.Evaluate(75.5, out p, out sw));
            Assert.Equal(0f, sw);
            for (int i = 0; i < 144; i++)
            {
                // 16 columns 0.235 apart, centred on 0: column 0 sits at -1.7625, column 15 at
                // 1.7625.
                Assert.Equal((i % 16 - 7.5f) * 0.235f, p[i].P.X, 4);
                Assert.True(p[i].Tint >= 2);
            }
            // local 5.5 is mid-cycle: the whole swarm is out on the loop
            ch.Evaluate(65.5, out p, out sw);
            Assert.Equal(1f, sw);
            float away = 0;
            for (int i = 0; i < 144; i++) away += Math.Abs(p[i].P.X - (i % 16 - 7.5f) * 0.235f);
            Assert.True(away / 144 > 0.2f);
            // The swoop is 0 at local 2.5, half at 4 and gone again by 16.5.
            Assert.Equal(0f, ch.SwoopAmount(2.5f));
            Assert.Equal(0.5f, ch.SwoopAmount(4f), 3);
            Assert.Equal(0f, ch.SwoopAmount(16.5f));
            // back in the current, no tint is left over
            ch.Evaluate(100, out p, out sw);
            for (int i = 0; i < 144; i++) Assert.Equal(0f, p[i].Tint);
        }

        [Fact]
        public void CrossFadeTakesLargerCountAndFadesSizes()
        {
            Choreo ch = Make();
            Pose[] p; float sw;
            // into the squid: bodies past the nursery's 127 grow from nothing
            Assert.Equal(144, ch.Evaluate(55.51, out p, out sw));
            Assert.True(p[140].S < 1e-3f);
            Assert.True(ch.Evaluate(59.9999, out p, out sw) == 144 && p[140].S > 0.05f);
            // the squid's swoop, already under way in the fade, carries on across the switch
            float late = sw;
            ch.Evaluate(60.0001, out p, out sw);
            Assert.True(late > 0.7f && Math.Abs(sw - late) < 0.01f);
            // into the nursery: bodies past its 127 shrink to nothing
            Assert.Equal(130, ch.Evaluate(29.9999, out p, out sw));
            Assert.True(p[128].S < 1e-3f);
        }

        [Fact]
        public void KindsAndSettings()
        {
            Choreo ch = Make();
            Count(ch, 10);
            // A copy, so later calls cannot change what is compared against.
            int[] before = (int[])ch.Kind.Clone();
            Count(ch, 65);
            // The kinds grow to hold 144 bodies while the first 130 keep the kinds the current
            // gave them.
            Assert.True(ch.Kind.Length >= 144);
            for (int i = 0; i < 130; i++) Assert.Equal(before[i], ch.Kind[i]);
            Assert.Equal(0, ch.Kind[0]);
            Assert.Contains(9, before);

            Settings st = new Settings();
            st.DensityScale = 2; st.SceneSeconds = 10;
            Choreo wide = new Choreo(16f / 9f, st);
            // Density 2 cuts the current from 10 × 13 to 6 × 7 bodies.
            Assert.Equal(6 * 7, Count(wide, 1));
            int scene; float local, blend;
            // With 10 s scenes, 15 s is already in scene 1.
            wide.Timeline(15, out scene, out local, out blend);
            Assert.Equal(1, scene);
        }

        [Fact]
        public void TintScaleKeepsEvenBase()
        {
            // Scale 0 drops the fraction, leaving the even base 2; scale 0.5 keeps base 4 and
            // halves 0.85 to 0.425, giving 4.425.
            Assert.Equal(2f, Choreo.TintScale(2.85f, 0), 5);
            Assert.Equal(4.425f, Choreo.TintScale(4.85f, 0.5f), 5);
            Assert.Equal(2.85f, Choreo.TintScale(2.85f, 3), 5);
            Assert.Equal(0f, Choreo.TintScale(1.5f, 1));
        }
    }
}
