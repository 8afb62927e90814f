/*
 * Computes every body's pose for an ocean animation. A timeline cycles through three scenes: lanes
 * drifting across the screen, rings orbiting a central body, and a grid with a jellyfish drawn
 * into it whose bodies swoop onto a squid loop that morphs into a manta. Each scene method writes
 * its poses into one of two buffers. Evaluate writes the current scene into `a` and, during a
 * cross-fade, the next scene into `b`, then blends them back into `a` with a staggered delay per
 * body. Finish then adds wobble, occasional full turns and a per-kind animation value. The `Kind`
 * array grows together with the pose buffers, so each body index keeps one kind from frame to
 * frame.
 */
using System;

namespace OceanSaver
{
    // Animation logic: scene timeline, palette, swarm motion, jellyfish
    // structure, centerpiece.
    internal class Choreo
    {
        public const float CAM_D = 3.0f;
        /// <summary>
        /// Must match the lengths of KSIZE and KWEIGHT, because PickKind walks KWEIGHT with this
        /// bound and KindSize indexes KSIZE.
        /// </summary>
        public const int KINDS = 10;

        // per-kind size and spawn weight
        static readonly float[] KSIZE = new float[]
        { 1.05f, 1.25f, 0.9f, 0.75f, 1.05f, 0.8f, 0.7f, 0.8f, 0.95f, 0.75f };
        /// <summary>
        /// The weights sum to 1.00, so a hash in [0,1) lands on exactly one kind through the
        /// cumulative walk in PickKind.
        /// </summary>
        static readonly float[] KWEIGHT = new float[]
        { 0.15f, 0.07f, 0.07f, 0.11f, 0.07f, 0.09f, 0.08f, 0.07f, 0.11f, 0.18f };

        // ---- scene timeline ----
        const float TRANS = 4.5f;     // palette/scene cross-fade length (s)
        /// <summary>
        /// Period of Beat, so every body's pulse repeats on this barline, shifted only by the delay
        /// its caller passes in.
        /// </summary>
        public const float BAR = 4.0f;    // heartbeat barline (s)
        public float Aspect;
        readonly float dens;                 // density multiplier
        readonly float sceneLen;             // scene change interval (s)

        /// <summary>
        /// Indexed by body and kept across growth: Ensure fills only the new slots, so existing
        /// bodies never change kind.
        /// </summary>
        public int[] Kind = new int[0];      // kind per body, stable

        // the poses of the outgoing and incoming scenes
        Pose[] a = new Pose[0];
        Pose[] b = new Pose[0];

        // ---- cached curves: built once, sampled closed-form ----
        const float CYC = 19.0f;      // Giant Squid cycle (s)
        /// <summary>
        /// Static and built at most once by BuildCurves, so every instance shares one outline; Loop
        /// samples it and needs the constructor to have run first.
        /// </summary>
        static Curve mantaShape;

        public Choreo(float aspect, Settings st)
        {
            Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds;
            BuildCurves();
        }

        // ---------- helpers ----------
        static float Hash(int i, int salt)
        {
            // Returns the fractional part of a scaled sine, a value in [0,1) that is the same for
            // every call with the same (i, salt); different salts give unrelated streams for one
            // index.
            double s = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(s - Math.Floor(s));
        }
        static float Smooth(float x)
        {
            x = Math.Max(0.0f, Math.Min(1.0f, x));
            // Clamped smoothstep: for example 0.5 maps to 0.25·2 = 0.5, and the slope is zero at
            // both ends so blends start and stop gently.
            return x * x * (3.0f - 2.0f * x);
        }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Keeps the result in [0,m) even for negative x, e.g. Mod(-1, 4) = 3, whereas `%` alone
        /// would give -1.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

        // one decaying pulse: fast attack, exponential tail
        static float Env(float x) { return x < 0 ? 0 : Smooth(x / 0.04f) * (float)Math.Exp(-x / 0.2f); }
        /// <summary>
        /// Zero before x = 0, rises over 0.6 s, then decays with a 1.1 s time constant; this is the
        /// pulse Beat uses.
        /// </summary>
        static float Env2(float x) { return x < 0 ? 0 : Smooth(x / 0.6f) * (float)Math.Exp(-x / 1.1f); }

        // world heartbeat: two pulses on every 4 s barline
        public static float Beat(float t) { float b = Mod(t, BAR); return 0.9f * Env2(b) + 0.4f * Env2(b - 1.6f); }

        // weighted pick of a kind
        static int PickKind(float h)
        {
            float acc = 0;
            // Cumulative walk: for h = 0.2 the sum reaches 0.15 (no match), then 0.22 > 0.2, so
            // kind 1 is returned.
            for (int k = 0; k < KINDS; k++) { acc += KWEIGHT[k]; if (h < acc) return k; }
            // Fallback for h at or above the last rounded cumulative sum.
            return KINDS - 1;
        }
        /// <summary>
        /// Together with Upright, these two sets cover all ten kinds, and no kind is in both.
        /// </summary>
        static bool Facing(int k) { return k == 1 || k == 2 || k == 4 || k == 5 || k == 6 || k == 8 || k == 9; }
        static bool Upright(int k) { return k == 0 || k == 3 || k == 7; }

        void Ensure(int n)
        {
            if (a.Length >= n) return;
            // Doubling keeps repeated growth cheap; the new capacity is always at least n, and
            // `a`, `b` and `Kind` stay the same length.
            int c = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, c); Array.Resize(ref b, c);
            int old = Kind.Length;
            Array.Resize(ref Kind, c);
            // A kind comes from a hash of the body index, so body i gets the same kind no matter
            // when the arrays grow.
            for (int i = old; i < c; i++) Kind[i] = PickKind(Hash(i, 1));
            Kind[0] = 0;                         // body 0 is always kind 0
        }

        // scene index (cycling 0..2), time into it, and cross-fade weight near its end
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            float s = sceneLen;
            double sf = t / s;
            // Example with sceneLen = 30: t = 88 gives sf ≈ 2.93, scene 2, local 28. Since 28 >
            // 25.5, blend = Smooth(2.5/4.5) ≈ 0.58.
            scene = (int)Math.Floor(sf) % 3;
            local = (float)(t - Math.Floor(sf) * s);
            blend = local > s - TRANS ? Smooth((local - (s - TRANS)) / TRANS) : 0;
        }

        // blended palette of the current and the next scene
        public float[] Palette(double t)
        {
            int scene; float local, blend;
            Timeline(t, out scene, out local, out blend);
            float[][] P = new float[][]
            {
                new float[]{ 0.05f, 0.85f, 1.00f, 0.85f, 0.15f, 1.00f, 0.000f, 0.006f, 0.022f },
                new float[]{ 0.15f, 1.00f, 0.60f, 0.10f, 0.40f, 1.00f, 0.000f, 0.010f, 0.020f },
                new float[]{ 0.55f, 0.35f, 1.00f, 0.05f, 0.95f, 0.85f, 0.004f, 0.004f, 0.026f },
            };
            // The next scene's palette is the target of the fade, so the palette changes together
            // with the pose cross-fade.
            float[] A = P[scene], B = P[(scene + 1) % 3];
            float[] o = new float[9];
            // Plain linear mix of each of the nine components by the same blend weight that
            // Timeline reports.
            for (int k = 0; k < 9; k++) o[k] = A[k] + (B[k] - A[k]) * blend;
            return o;
        }

        // ================= centerpiece shape tables =================
        // the manta's outline as a closed curve, symmetric about x=0
        static void BuildCurves()
        {
            // The curve is static, so later constructions reuse the outline built by the first
            // one.
            if (mantaShape != null) return;
            // The floats are consumed as 23 consecutive x,y pairs that trace the outline, with the
            // right half first and the mirrored left half after.
            mantaShape = new Curve(new float[]
            {
                0.00f, 0.55f, 0.20f, 0.52f, 0.32f, 0.70f, 0.36f, 0.55f, 0.55f, 0.30f,
                1.05f, 0.10f, 1.55f, -0.05f, 1.20f, -0.12f, 0.70f, -0.25f, 0.35f, -0.45f,
                0.12f, -0.55f, 0.04f, -1.00f, -0.04f, -1.00f, -0.12f, -0.55f, -0.35f, -0.45f,
                -0.70f, -0.25f, -1.20f, -0.12f, -1.55f, -0.05f, -1.05f, 0.10f, -0.55f, 0.30f,
                -0.36f, 0.55f, -0.32f, 0.70f, -0.20f, 0.52f,
            }, 0.8f, 0.05f);
        }

        // bell-jelly structure drawn into the grid:
        // 0 none, 1 bell, 2 tentacle
        static int JellyCell(V3 g, float t)
        {
            // Code 1 is the upper half-disc of radius 0.85 around the origin; its lowest strip,
            // below y = 0.18, is marked 2 so the rim reads as tentacle.
            if (g.Y > 0 && g.X / 0.85f * (g.X / 0.85f) + g.Y / 0.85f * (g.Y / 0.85f) < 1)
                return g.Y < 0.18f ? 2 : 1;
            for (int i = 0; i < 5; i++)
            {
                // Five strips, 0.3 apart from x = -0.6 to 0.6 and each 0.2 wide, sway with height
                // and time between y = -0.95 and 0.
                float tx = -0.6f + 0.3f * i + 0.1f * Sin(g.Y * 5 + i + 0.6 * t);
                if (Math.Abs(g.X - tx) < 0.1f && g.Y > -0.95f && g.Y < 0) return 2;
            }
            return 0;
        }

        // ---------- SCENE: deep current ----------
        // lane flow; facing from kind
        int SceneLanes(bool toB, float t)
        {
            float asp = Aspect;
            float dl = 0.27f * dens;                    // lane spacing
            float ds = 0.36f * dens;                    // body spacing
            // Enough lanes to cover 2.3 units of height starting at y = -1.15; with dens = 1,
            // ceil(2.3/0.27) + 1 = 10 lanes.
            int lanes = (int)Math.Ceiling(2.3f / dl) + 1;
            // The span is 0.9 wider than the screen, so bodies wrap around off-screen.
            float span = 2 * asp + 0.9f;
            int slots = (int)Math.Ceiling(span / ds);
            int N = lanes * slots;
            Ensure(N);
            Pose[] outp = toB ? b : a;
            V3 wake = new V3(0.65f * asp * Sin(0.060 * t + 1), 0.45f * Sin(0.080 * t), 0);
            const float OM = 0.28559935f;               // phase rate of the surge
            // `p` is the integral of a speed 1 + 0.6(1 − cos(OM·t)), so travel surges between 1×
            // and 2.2× with a period of about 22 s. `breath` peaks at the fastest point.
            float p = t + 0.6f * (t - Sin(OM * t) / OM);
            float breath = 0.5f - 0.5f * Cos(OM * t);
            for (int l = 0; l < lanes; l++)
            {
                float ly = -1.15f + l * dl;
                // Lanes alternate direction; `dir` also drives the facing flip and the pitch sign
                // below.
                float dir = (l % 2 == 0) ? 1.0f : -1.0f;
                float sp = (0.060f + 0.030f * Hash(l, 3)) * dir;
                float h = span / slots;
                float cy = 0.18f * Sin(l * 2.1) - 0.08f;
                for (int i = 0; i < slots; i++)
                {
                    int q = l * slots + i;
                    int kd = Kind[q];
                    // Each lane gets a hashed offset; the wrapped position is centred so x runs
                    // from −span/2 to span/2.
                    float x = Mod(i * h + p * sp + Hash(l, 5) * span, span) - span / 2;
                    float ph = x * 1.4f + l * 1.3f + t * 0.080f;
                    float y = ly + 0.080f * Sin(ph) + 0.030f * Sin(x * 2.7 - l);
                    float pitch = 0.110f * Cos(ph);
                    float bob = Upright(kd) ? 0.05f * Sin(t * 0.9 + q * 1.7) : 0.02f * Sin(t * 0.7 + q);
                    V3 pos = new V3(x, y + bob, cy + 0.1f * Sin(t * 0.3 + q));
                    // The beat is delayed by distance from a slowly wandering `wake` point, so the
                    // pulse spreads outward from it.
                    float beat = Beat(t - (pos - wake).Len * 0.6f);
                    pos = pos + new V3(0, 0, 0.06f * beat + 0.05f * breath);  // depth tide
                    Q rot;
                    // Facing kinds pitch with the slope of the lane wave and turn π about y when
                    // moving left, so they face their direction of travel.
                    if (Facing(kd))                     // respect the kind's facing
                        rot = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(pitch) * 1.4f * dir)
                            * (dir < 0 ? Q.Axis(new V3(0, 1, 0), (float)Math.PI) : Q.Id)
                            * Q.Axis(new V3(0, 1, 0), 0.30f * Sin(t * 0.17 + q) * dir)
                            * Q.Axis(new V3(1, 0, 0), 0.20f * Sin(t * 0.30 + q));
                    else rot = Q.Axis(new V3(0, 0, 1), 0.10f * Sin(t * 0.5 + q))
                            * Q.Axis(new V3(0, 1, 0), 0.50f * Sin(t * 0.2 + q));
                    outp[q].P = pos; outp[q].R = rot;
                    // Size scales with 1/dens, so fewer, sparser bodies are drawn larger.
                    outp[q].S = (0.105f / dens) * (1 + 0.05f * beat) * (0.85f + 0.3f * Hash(q, 9));
                    outp[q].Glow = 1.20f * beat + 0.30f * breath; outp[q].Calm = Facing(kd) || Upright(kd) ? 0.8f : 0.5f;
                }
            }
            return N;
        }

        // ---------- SCENE: jellyfish nursery ----------
        // rings orbiting a large central body
        int SceneVortex(bool toB, float t)
        {
            float asp = Aspect;
            // With dens = 1 each ring holds 14 bodies, and never fewer than 8; nine rings plus the
            // central body 0 give N = 127.
            int perRing = Math.Max(8, (int)Math.Round(14 / dens));
            int N = 1 + 9 * perRing;
            Ensure(N);
            Pose[] outp = toB ? b : a;
            float beat = Beat(t);
            // Body 0 is the central body. Ensure always makes it kind 0, and Finish holds it fully
            // steady.
            outp[0].P = new V3(0.05f * Sin(t * 0.13), 0.080f + 0.06f * Sin(t * 0.25), 0);
            outp[0].R = Q.Axis(new V3(0, 1, 0), t * 0.1f) * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * 0.3));
            outp[0].S = 0.5f * (1 + 0.04f * beat); outp[0].Glow = 0.5f + 1.5f * beat; outp[0].Calm = 1;
            for (int k = 0; k < 9; k++)
            {
                // The nine rings are spaced evenly from y = -1.1 to 1.1.
                float fy = -1.1f + 2.2f * k / 8;
                // Outer rings are wider, and the width is capped by the aspect ratio so rings fit
                // narrow screens.
                float R = (0.75f + 0.45f * Math.Abs(fy) + 0.25f * Sin(t * 0.30 + k)) * Math.Min(1.25f, asp / 1.4f) * (1 + 0.05f * beat);
                // Outer rings turn more slowly, and every other ring turns at 0.85 of the speed.
                float w = 0.22f * (1.3f - 0.4f * Math.Abs(fy)) * (k % 2 == 0 ? 1 : 0.85f);
                for (int o = 0; o < perRing; o++)
                {
                    int q = 1 + k * perRing + o;
                    int kd = Kind[q];
                    float th = (float)o / perRing * 2 * (float)Math.PI + w * t + k * 0.7f;
                    V3 pos = new V3(R * Cos(th), fy + 0.080f * Sin(th * 2 + t * 0.5), 0.75f * R * Sin(th) - 0.30f);
                    // Derivative of the elliptical path with respect to `th`; facing kinds yaw
                    // along it to face their motion.
                    V3 d = new V3(-Sin(th), 0, 0.75f * Cos(th));
                    outp[q].P = pos;
                    // Rings farther from y = 0 pulse later.
                    float beat2 = Beat(t - 0.25f * Math.Abs(fy));
                    if (Facing(kd)) outp[q].R = Q.Axis(new V3(0, 1, 0), (float)Math.Atan2(-d.Z, d.X)) * Q.Axis(new V3(1, 0, 0), -0.25f);
                    else outp[q].R = Q.Axis(new V3(0, 1, 0), th) * Q.Axis(new V3(0, 0, 1), 0.15f * Sin(t * 0.5 + q));
                    outp[q].S = (0.1f / dens) * (0.85f + 0.3f * Hash(q, 9));
                    outp[q].Glow = 0.30f + beat2; outp[q].Calm = 0.75f;
                }
            }
            return N;
        }

        // ---------- SCENE: the giant squid ----------

        // rotate a vector by a Q  (q · (0,v,0) · conj q, expanded)
        public static V3 Rot(Q q, V3 v)
        {
            // Standard expansion v + w·t + u×t with t = 2·(u×v); it assumes `q` has unit length.
            V3 u = new V3(q.X, q.Y, q.Z);
            V3 t = V3.Cross(u, v) * 2.0f;
            return v + t * q.W + V3.Cross(u, t);
        }

        // a closed loop, the squid figure morphing into the manta outline
        static V3 Loop(float th, float morph, float t)
        {
            float sn = Sin(th), cs = Cos(th);
            V3 sq = new V3(1.55f * cs, 0.62f * sn * (1 + 0.2f * Sin(2 * th + t * 0.6))
                                     + 0.10f * Sin(3 * th - t * 0.8), 0.42f * Sin(2 * th)
                                     + 0.15f * Cos(3 * th + t * 0.5));
            // Maps th in [0, 2π) to the curve parameter in [0, 1).
            V3 mn = mantaShape.At(th / (2 * (float)Math.PI));
            V3 ma = new V3(mn.X, mn.Y, 0.12f * Sin(3 * th));
            V3 m = V3.Lerp(sq, ma, morph);
            // The sway tilts fade as the morph approaches the manta, while a flapping roll about x
            // grows with it.
            return Rot(Q.Axis(new V3(0.30f, 1, 0.10f), 0.30f * Sin(t * 0.17) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.20f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.30f * Sin(t * 0.8) * morph), m);
        }

        static float Morph(float c)                     // 0 squid, 1 manta
        {
            // Within the 19 s cycle: squid until 8 s, a 2.5 s morph, then manta until the cycle
            // restarts.
            if (c < 8.0f) return 0;
            if (c < 10.5f) return Smooth((c - 8.0f) / 2.5f);
            return 1;
        }

        // how far the swarm has swooped into the squid within the cycle
        public float SwoopAmount(float lt)
        {
            // Zero until 2.5 s, rises over 3 s, holds until 13.5 s, falls by 16.5 s, then stays
            // zero for the rest of the 19 s cycle.
            float c = Mod(lt, CYC);
            if (c < 2.5f) return 0;
            if (c < 5.5f) return Smooth((c - 2.5f) / 3.0f);
            if (c < 13.5f) return 1;
            if (c < 16.5f) return 1 - Smooth((c - 13.5f) / 3.0f);
            return 0;
        }

        // a grid of bodies filling the screen with a jelly drawn into it;
        // during the cycle they dart out onto the squid's loop and back home
        int SceneQuilt(bool toB, float t, float lt)
        {
            float asp = Aspect;
            float half = 1.0f;
            float cell = 0.235f * dens;
            // The grid covers the full screen. For dens = 1 and aspect 16/9 it gives nx =
            // ceil(15.13) = 16, ny = ceil(8.51) = 9, so N = 144.
            int nx = (int)Math.Ceiling(2 * asp / cell);
            int ny = (int)Math.Ceiling(2 * half / cell);
            int N = nx * ny;
            Ensure(N);
            Pose[] o = toB ? b : a;
            // Ceiling of N/3, so every loop position `i/3` gets a slot on each of the three
            // strands.
            int perStrand = (N + 2) / 3;
            float lt2 = Mod(lt, CYC), m = Morph(lt2);
            // Half the screen diagonal, so `rho` runs from 0 at the centre to about 1 at the
            // corners.
            float R = (float)Math.Sqrt(asp * asp + half * half);
            for (int i = 0; i < N; i++)
            {
                int cxi = i % nx, cyi = i / nx;
                V3 homeV = new V3((cxi - (nx - 1) * 0.5f) * cell,
                                  (cyi - (ny - 1) * 0.5f) * cell, 0);
                float rho = homeV.Len / R;              // 0 centre … 1 corner
                int jc = JellyCell(homeV, t);
                bool jelly = jc > 0;
                bool facing = !jelly && Hash(i, 61) > 0.86f;   // ~14% flash
                float beat = Beat(t - homeV.Len * 0.60f);      // ripple out from the centre
                float u = (homeV.X + asp) / (2 * asp);
                double phS = u * 6.0 - t * 1.0 + homeV.Y * 1.7;
                float sS = Sin(phS), cS = Cos(phS);
                // The fourth power sharpens the sine into short flashes.
                float flash = facing ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0;
                int kd = Kind[i];
                o[i].P = homeV + new V3(0, 0.020f * sS,
                                       (jelly ? 0.12f : 0)
                                       + 0.08f * sS + 0.05f * beat);
                o[i].R = Q.Axis(new V3(0, 1, 0), -0.30f * cS + (Facing(kd) ? 0.35f : 0))
                        * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * 0.5 + i));
                o[i].S = (0.105f / dens) * (jelly ? (1.04f + 0.08f * beat) : (0.92f + 0.12f * flash));
                o[i].Glow = jelly ? (0.45f + 0.50f * beat) : (0.15f + 0.9f * flash);
                // Tint holds an even base, 2× the code (tentacle 2, bell 1, flash 4, other 3),
                // plus 0.85. For a bell, 2.85; TintScale keeps the base 2 and scales the 0.85.
                o[i].Tint = 2 * (jc == 2 ? 2f : jc == 1 ? 1f : facing ? 4f : 3f) + 0.85f;
                int strand = i % 3;                     // three strands along the loop
                float th = (float)((i / 3) / (float)perStrand * 2f * Math.PI + t * 0.16f);
                // Tangent by a 0.01-rad forward difference along the loop; `side` and `up` then
                // form a frame around it.
                V3 q = Loop(th, m, t), tg = Loop(th + 0.01f, m, t) - q;
                V3 dr = tg.Norm;
                V3 side = V3.Cross(dr, new V3(0, 0, 1)).Norm;
                V3 up = V3.Cross(dr, side);
                if (strand < 2)                         // two bright tentacles wiggle
                {
                    float ph = th * 6 + t * 0.8f + strand * 3.14159f;
                    // Tentacle wiggle shrinks from 0.18 to 0.03 as the manta forms.
                    q = q + (side * Cos(ph) + up * Sin(ph)) * (0.18f - 0.15f * m);
                }
                V3 sqPos = new V3(q.X * 1.05f, q.Y, q.Z - 0.15f);
                Q sq;
                if (Facing(kd))
                {
                    // Pitch is clamped to ±0.6 rad, and the body flips when moving toward −x.
                    float pit = Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(dr.Y, Math.Abs(dr.X))));
                    sq = Q.Axis(new V3(0, 0, 1), dr.X < 0 ? -pit : pit)
                        * Q.Axis(new V3(0, 1, 0), dr.X < 0 ? (float)Math.PI : 0);
                }
                else
                    sq = Q.Axis(new V3(0, 0, 1), -0.2f * (float)Math.Atan2(dr.Y, dr.X) * (1 - m))
                       * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(th * 2 + t * 0.4))
                       * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + i));

                float e;                                 // dart out, hold, dart back
                // Outbound, centre bodies leave at 2.5 s and corners up to 1.4 s later; the return
                // is staggered by a per-body hash instead. Both branches give 1 at 13.5 s, so
                // there is no jump.
                if (lt2 < 2.5f) e = 0;
                else if (lt2 < 13.5f) e = Smooth((lt2 - 2.5f - 1.4f * rho) / 1.6f);
                else e = 1 - Smooth((lt2 - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);
                bool tent = strand < 2;
                // The sin(π·e) term lifts bodies toward +z mid-flight, peaking at e = 0.5.
                o[i].P = V3.Lerp(o[i].P, sqPos, e) + new V3(0, 0, 0.6f * Sin(Math.PI * e));
                o[i].R = Q.Slerp(o[i].R, sq, e);
                // Size moves toward the loop size: larger on the two tentacle strands, shrinking
                // by 28% at full manta.
                o[i].S = o[i].S + ((tent ? 0.12f : 0.105f) * (1 - 0.28f * m) / dens - o[i].S) * e;
                o[i].Glow = o[i].Glow + ((0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4 - t * 1.6 + strand), 4)) - o[i].Glow) * e;
                o[i].Calm = 0.5f;
                // The tint's remainder fades as a body leaves the grid; on the loop only the even
                // base remains.
                o[i].Tint = TintScale(o[i].Tint, 1 - e);
            }
            return N;
        }

        // keeps the tint's even base and scales the remainder by s
        public static float TintScale(float w, float s)
        {
            float bl = (float)Math.Floor(w / 2);
            // A weight below 2 has no base and returns 0, so the zero tint Scene sets stays zero.
            return bl > 0 ? bl * 2 + (w - bl * 2) * Math.Max(0, Math.Min(1, s)) : 0;
        }

        // scene 0 = current, 1 = nursery, 2 = giant squid
        int Scene(int id, bool toB, float t, float lt)
        {
            Pose[] ps = toB ? b : a;
            // Only SceneQuilt writes Tint, so the whole buffer is zeroed first to keep the other
            // scenes from showing leftover tints.
            for (int i = 0; i < ps.Length; i++) ps[i].Tint = 0;
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneVortex(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        // ---------- composite: blend two scenes then animate ----------
        // returns N; the blended poses + animation alpha are left in a[0..N-1]
        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int scene; float local, blend;
            Timeline(time, out scene, out local, out blend);
            float tR = (float)time;
            int r2 = (scene + 1) % 3;
            // The squid cycle starts while the squid scene fades in. `lt2` runs from 0 to TRANS
            // over the previous scene's last TRANS seconds, and `lt` = local + TRANS carries on
            // from there.
            float lt = scene == 2 ? local + TRANS : 0;
            float lt2 = r2 == 2 ? Math.Max(0, local - (sceneLen - TRANS)) : 0;
            int n1 = Scene(scene, false, tR, lt);
            // The swoop fades out with the outgoing squid scene or in with the incoming one.
            swoop = scene == 2 ? SwoopAmount(lt) * (1 - blend) : r2 == 2 ? SwoopAmount(lt2) * blend : 0;
            // Outside a cross-fade only buffer `a` is computed and returned.
            if (blend <= 0) { Finish(n1, tR); outp = a; return n1; }
            int n2 = Scene(r2, true, tR, lt2);
            // Scenes have different body counts. A body missing from one side takes its pose from
            // the other buffer but with size 0, so it grows from or shrinks to nothing.
            int N = Math.Max(n1, n2);
            Ensure(N);
            for (int i = 0; i < N; i++)
            {
                Pose p = i < n1 ? a[i] : b[i];
                Pose q = i < n2 ? b[i] : a[i];
                float s1 = i < n1 ? p.S : 0, s2 = i < n2 ? q.S : 0;
                // A per-body hash delays the start by up to 0.35 of the blend. With hash 0 a body
                // finishes at blend 0.65; with hash 1 it starts at 0.35 and finishes at 1.
                float e = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);   // staggered arrival
                // `w` peaks mid-transit, giving the lift, depth bump and glow surge.
                float w = (float)Math.Sin(Math.PI * e);
                a[i].P = V3.Lerp(p.P, q.P, e) + new V3(0, 0.16f * w * w, 0.5f * w);
                a[i].R = Q.Slerp(p.R, q.R, e);
                a[i].S = s1 + (s2 - s1) * e;
                a[i].Glow = p.Glow + (q.Glow - p.Glow) * e + 0.6f * w * w;   // bright dive through
                a[i].Calm = p.Calm + (q.Calm - p.Calm) * e;
                float c1 = i < n1 ? p.Tint : 0, c2 = i < n2 ? q.Tint : 0;
                // Tint hands over at e = 0.5: the outgoing remainder fades to zero, then the
                // incoming remainder grows.
                a[i].Tint = e < 0.5f ? TintScale(c1, 1 - 2 * e) : TintScale(c2, 2 * e - 1);
            }
            Finish(N, tR);
            outp = a;
            return N;
        }

        // sum of tilts at incommensurate rates, plus a rare full turn
        static Q Spin(int i, float t)
        {
            // Three small tilts, each at its own hashed rate, so bodies wobble out of step.
            Q r = Q.Axis(new V3(0, 1, 0), 0.32f * Sin(t * (0.4 + 0.3 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0, 0, 1), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            // Each body's period lies between 12 and 22 s, with a hashed phase offset `C`.
            float period = 12 + 10 * Hash(i, 26);
            float C = t / period + Hash(i, 27) * 7;
            int slot = (int)Math.Floor(C);                        // re-hashed each period
            float lt = C - slot;
            // Each period slot re-hashes, so whether a turn happens, its length and its direction
            // are rolled anew every period.
            int h = slot * 7919 + i * 31;
            // ~30% of periods take one full turn, either way
            float dur = (3.0f + 1.5f * Hash(h, 28)) / period;
            if (Hash(h, 29) < 0.30f && lt < dur)
            {
                // Cosine ease from 0 to 1 over the turn, so it starts and ends at rest.
                float s = 0.5f - 0.5f * Cos(Math.PI * lt / dur);
                r = r * Q.Axis(new V3(0, 1, 0), s * 2 * (float)Math.PI * (Hash(h, 34) < 0.5f ? -1 : 1));
            }
            return r;
        }

        void Finish(int n, float t)
        {
            for (int i = 0; i < n; i++)
            {
                int kd = Kind[i];
                // `k` sets how much of Spin is suppressed: 1 removes it and 0.3 keeps most of it.
                // Upright and facing kinds are held to at least 0.75.
                float k = Math.Max(a[i].Calm, 0.3f);
                if (Upright(kd) || Facing(kd)) k = Math.Max(k, 0.75f);
                if (i == 0 && kd == 0) k = 1;
                // Multiplied on the right, so the wobble is applied in the body's own frame.
                a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, k);
                // Kind 3 also gets a continuous yaw with a hashed starting angle.
                if (kd == 3) a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), t * 0.4f + Hash(i, 56) * 6.28f);   // propeller spin
                // per-body flash phase
                float ph = Hash(i, 61) * 6.28f;
                // Every branch gives A in [−1, 1]. For kind 0, squaring keeps it low most of the
                // time with brief highs; kinds 1, 4, 8 and 9 use sines at rising rates; all other
                // kinds get 0.
                if (kd == 0) a[i].A = (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + ph), 2) * 2 - 1;
                else if (kd == 1) a[i].A = Sin(t * 1.1 + ph);
                else if (kd == 4) a[i].A = Sin(t * 1.3 + ph);
                else if (kd == 8) a[i].A = Sin(t * 2.0 + ph);
                else if (kd == 9) a[i].A = Sin(t * 4.5 + ph);
                else a[i].A = 0;
            }
        }

        /// <summary>
        /// Plain lookup; k must be in 0..KINDS−1.
        /// </summary>
        public float KindSize(int k) { return KSIZE[k]; }
    }
}
