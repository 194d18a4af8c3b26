/*
 * Drives procedural wind sway for wind chime models by patching the game's animator with Harmony.
 * Each chime's animator is mapped to its block entity, and a prefix on
 * ClientAnimator.calculateMatrices looks that mapping up, advances per-entity spring and
 * oscillator state kept in a weak table, and writes pitch, side and yaw offsets into the poses
 * named chime1 to chime5. Local wind is the world wind at the block rotated by the block's Y
 * rotation and scaled by two slow gust waves. Calm and windy air take separate yaw paths, and
 * per-chime random parameters are seeded from the block position so neighbouring chimes move
 * differently.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveLanterns
{
    [HarmonyPatch]
    internal static class WindChimeWindPatch
    {
        /// <summary>
        /// Weak keys let an animator and its mapping be collected together once the animator is no
        /// longer referenced elsewhere.
        /// </summary>
        private static readonly ConditionalWeakTable<AnimatorBase, BlockEntityWindChime> AnimToChime = new();

        private const float WindPitchScale = 60f;
        private const float WindSideScale  = 70f;
        private const float WindIntensity  = 0.30f;
        private const double MinWind       = 0.02;

        private const float GustHz1      = 0.30f;
        private const float GustHz2      = 0.15f;
        private const float GustMix1     = 0.70f;
        private const float GustMix2     = 0.30f;
        private const float GustMinScale = 0.35f;

        private const float SwingHz      = 2.00f;
        private const float SwingDamping = 0.25f;

        private const float MicroAmpMax = 8.0f;
        private const float MicroAmpMin = 2.0f;
        private const float MicroHzMin  = 1.2f;
        private const float MicroHzMax  = 2.5f;

        private const float EnvScale      = 1.25f;
        private const float EnvPow        = 1.2f;
        private const float BaseJitterDeg = 0.03f;

        private const float CalmPhaseScaleMin = 0.05f;
        private const float EnvCutoff         = 0.05f;

        private const float DeadAngleDeg = 0.25f;
        private const float DeadVelDegs  = 1.0f;

        private const float CalmYawMinDeg = 2.5f;
        private const float CalmYawMaxDeg = 2.5f;
        private const float CalmYawHz     = 0.10f;
        private const float CalmYawDamping = 0.10f;

        private const float WindYawScale = 25f;
        private const float MaxWindYawDeg = 30f;
        private const float YawFlipEpsDeg = 1.0f;
        private const float YawAmpChaseLerp = 0.05f;

        private const float WindyYawJitterDeg = 3f;
        private const float WindyYawJitterRate = 0.8f;

        private const float MaxPitch = 50f;
        private const float MaxSide  = 50f;

        private const float MaxYaw = 360f;

        /// <summary>
        /// Per-entity motion state: spring angles and velocities in degrees, gust phases, yaw
        /// spring state, and five-slot arrays of per-chime parameters filled once when Seeded is
        /// false.
        /// </summary>
        private sealed class State
        {
            public float PitchDeg;
            public float SideDeg;
            public float PitchVel;
            public float SideVel;

            public float Gust1;
            public float Gust2;

            public bool  Seeded;

            public float YawDeg;
            public float YawVel;
            public float YawTarget;

            public float YawAmp;

            public readonly float[] Phase   = new float[5];
            public readonly float[] Speed   = new float[5];
            public readonly float[] AmpX    = new float[5];
            public readonly float[] AmpZ    = new float[5];

            public readonly float[] YawMul  = new float[5];

            // calm-jitter per-chime params
            public readonly float[] CalmRateMul   = new float[5];
            public readonly float[] CalmYawMul    = new float[5];
            public readonly float[] CalmYawPhase  = new float[5];
            public readonly float[] CalmXMul      = new float[5];
            public readonly float[] CalmXPhase    = new float[5];
            public readonly float[] CalmZMul      = new float[5];
            public readonly float[] CalmZPhase    = new float[5];
        }

        /// <summary>
        /// GetOrCreateValue yields a fresh default State for an entity seen for the first time,
        /// which then gets seeded on that frame.
        /// </summary>
        private static readonly ConditionalWeakTable<BlockEntityWindChime, State> States = new();

        /// <summary>
        /// Limits a step to 0.25 s so a long frame stall cannot push the explicit spring
        /// integration into a huge jump.
        /// </summary>
        private static float ClampDt(float dt) => GameMath.Clamp(dt, 0f, 0.25f);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BlockEntityAnimationUtil), "InitializeAnimator", new Type[] { typeof(string), typeof(Shape), typeof(ITexPositionSource), typeof(Vec3f) })]
        private static void MapAnimator(BlockEntityAnimationUtil __instance)
        {
            try
            {
                var beField = AccessTools.Field(typeof(BlockEntityAnimationUtil), "be");
                var be = beField?.GetValue(__instance) as BlockEntity;
                if (be is BlockEntityWindChime chime && __instance.animator != null)
                {
                    // ConditionalWeakTable.Add throws on an existing key, so a stale mapping is
                    // removed first.
                    try { if (AnimToChime.TryGetValue(__instance.animator, out _)) AnimToChime.Remove(__instance.animator); } catch { }
                    AnimToChime.Add(__instance.animator, chime);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps an animator directly, doing the same remove-then-add as the postfix; null arguments
        /// are ignored.
        /// </summary>
        public static void Register(AnimatorBase animator, BlockEntityWindChime be)
        {
            if (animator == null || be == null) return;
            try { if (AnimToChime.TryGetValue(animator, out _)) AnimToChime.Remove(animator); } catch {}
            AnimToChime.Add(animator, be);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ClientAnimator), "calculateMatrices", new Type[] { typeof(float) })]
        private static void BeforeCalculateMatrices(ClientAnimator __instance, float dt)
        {
            AnimatorBase animator = __instance;
            // Animators not mapped to a chime return at once, leaving every other model untouched.
            if (!AnimToChime.TryGetValue(animator, out var be)) return;

            var capi = be.Api as ICoreClientAPI;
            if (capi == null) return;

            string[] names = { "chime1", "chime2", "chime3", "chime4", "chime5" };
            var poses = new ElementPose[names.Length];
            bool any = false;
            for (int i = 0; i < names.Length; i++)
            {
                // Name lookup ignores case; chimes missing from the shape stay null and are
                // skipped, and if none exist the prefix returns.
                var p = animator.GetPosebyName(names[i], StringComparison.InvariantCultureIgnoreCase);
                poses[i] = p;
                any |= (p != null);
            }
            if (!any) return;

            float fdt = ClampDt(dt);

            var st = States.GetOrCreateValue(be);

            if (!st.Seeded)
            {
                // Seeding from position makes the per-chime parameters repeat for the same block
                // position.
                int seed = (be.Pos.X * 73471) ^ (be.Pos.Y * 31337) ^ (be.Pos.Z * 101111);
                var rnd = new Random(seed);
                for (int i = 0; i < names.Length; i++)
                {
                    st.Phase[i] = (float)(rnd.NextDouble() * Math.PI * 2.0);
                    st.Speed[i] = GameMath.Lerp(MicroHzMin, MicroHzMax, (float)rnd.NextDouble());
                    st.AmpX[i]  = GameMath.Lerp(MicroAmpMin, MicroAmpMax, (float)rnd.NextDouble());
                    st.AmpZ[i]  = GameMath.Lerp(MicroAmpMin, MicroAmpMax, (float)rnd.NextDouble());

                    st.YawMul[i] = GameMath.Lerp(0.85f, 1.15f, (float)rnd.NextDouble());

                    // per-chime calm-jitter params
                    st.CalmRateMul[i]  = GameMath.Lerp(0.8f, 1.2f, (float)rnd.NextDouble());
                    st.CalmYawMul[i]   = GameMath.Lerp(0.7f, 1.3f, (float)rnd.NextDouble());
                    st.CalmYawPhase[i] = (float)(rnd.NextDouble() * Math.PI * 2.0);
                    st.CalmXMul[i]     = GameMath.Lerp(0.7f, 1.3f, (float)rnd.NextDouble());
                    st.CalmXPhase[i]   = (float)(rnd.NextDouble() * Math.PI * 2.0);
                    st.CalmZMul[i]     = GameMath.Lerp(0.7f, 1.3f, (float)rnd.NextDouble());
                    st.CalmZPhase[i]   = (float)(rnd.NextDouble() * Math.PI * 2.0);
                }
                st.Seeded = true;
            }

            // The block's Y rotation in degrees; for 90 the cosine is 0 and sine 1, so local X
            // becomes world Z and local Z becomes minus world X.
            var rm = be.Block?.Shape?.rotateY ?? 0f;
            double theta = rm * (Math.PI / 180.0);
            double cosT = Math.Cos(theta), sinT = Math.Sin(theta);

            st.Gust1 += (GustHz1 * 2f * (float)Math.PI) * fdt;
            st.Gust2 += (GustHz2 * 2f * (float)Math.PI) * fdt;

            float gustMix = GustMix1 * GameMath.Sin(st.Gust1) + GustMix2 * GameMath.Sin(st.Gust2);
            // With mixes 0.7 and 0.3, gustMix stays within -1..1, so gustScale stays within
            // 0.35..1; gustMix 0 gives 0.675.
            float gustScale = GustMinScale + (1f - GustMinScale) * (0.5f + 0.5f * gustMix);

            var wind = capi.World.BlockAccessor.GetWindSpeedAt(be.Pos.ToVec3d());
            double windX = wind.X;
            double windZ = wind.Z;

            double localWindX = +cosT * windX + sinT * windZ;
            double localWindZ = -sinT * windX + cosT * windZ;

            double windXGusted = localWindX * gustScale;
            double windZGusted = localWindZ * gustScale;

            float tgtSide = 0f, tgtPitch = 0f;
            // Wind below 0.02 on an axis leaves that target at zero. Side uses 70 times 0.3, so a
            // gusted 0.5 gives 10.5 degrees; pitch uses 60 times 0.3, so 0.5 gives 9; both are
            // clamped to 50.
            if (Math.Abs(windXGusted) >= MinWind)
                tgtSide = GameMath.Clamp((float)(windXGusted * WindSideScale * WindIntensity), -MaxSide, MaxSide);
            if (Math.Abs(windZGusted) >= MinWind)
                tgtPitch = GameMath.Clamp((float)(windZGusted * WindPitchScale * WindIntensity), -MaxPitch, MaxPitch);

            StepSpring(fdt, SwingHz, SwingDamping, tgtPitch, tgtSide, ref st.PitchDeg, ref st.PitchVel, ref st.SideDeg, ref st.SideVel);

            // With no wind target, tiny residual motion below 0.25 degrees and 1 degree per second
            // is snapped to rest so the spring does not creep forever.
            if (tgtPitch == 0f && tgtSide == 0f)
            {
                if (Math.Abs(st.PitchDeg) < DeadAngleDeg && Math.Abs(st.PitchVel) < DeadVelDegs)
                {
                    st.PitchDeg = 0f;
                    st.PitchVel = 0f;
                }
                if (Math.Abs(st.SideDeg) < DeadAngleDeg && Math.Abs(st.SideVel) < DeadVelDegs)
                {
                    st.SideDeg  = 0f;
                    st.SideVel  = 0f;
                }
            }

            float rawMag = (float)Math.Sqrt(windXGusted * windXGusted + windZGusted * windZGusted) * EnvScale;
            // Magnitude times 1.25, clamped to 0..1 and raised to 1.2: a gusted magnitude of 0.4
            // gives 0.5, then about 0.435.
            float calmScale = GameMath.Clamp((float)Math.Pow(GameMath.Clamp(rawMag, 0f, 1f), EnvPow), 0f, 1f);

            float phaseScale = GameMath.Lerp(CalmPhaseScaleMin, 1f, calmScale);
            // Below 0.05 the wind-driven jitter is turned off and the micro-oscillators advance at
            // only 5% speed.
            if (calmScale < EnvCutoff) { calmScale = 0f; phaseScale = CalmPhaseScaleMin; }

            float windMag = GameMath.Sqrt((float)(windXGusted * windXGusted + windZGusted * windZGusted));
            // Yaw amplitude is magnitude times 25 times 0.3, capped at 30 degrees, so yaw counts
            // as windy above about 0.067 magnitude.
            float yawAmplitude = GameMath.Clamp(windMag * WindYawScale * WindIntensity, 0f, MaxWindYawDeg);

            bool windyYaw = yawAmplitude > 0.5f;

            int yawSeed = (be.Pos.X * 73856093) ^ (be.Pos.Y * 19349663) ^ (be.Pos.Z * 83492791);
            // The hash's lowest bit picks the initial yaw direction per position.
            float startSign = ((yawSeed & 1) == 0) ? -1f : +1f;

            if (!windyYaw)
            {
                // YawAmp starts at zero, so this seeds the first calm target; the min and max are
                // both 2.5, so the amplitude is 2.5.
                if (st.YawAmp == 0f)
                {
                    var rng = capi.World.Rand;
                    float amp = GameMath.Lerp(CalmYawMinDeg, CalmYawMaxDeg, (float)rng.NextDouble());
                    st.YawAmp    = startSign * amp;
                    st.YawTarget = st.YawAmp;
                }

                bool yawAtLimitPlus = (st.YawTarget > 0f && st.YawVel > 0f && st.YawDeg >= st.YawTarget);
                bool yawAtLimitMinus= (st.YawTarget < 0f && st.YawVel < 0f && st.YawDeg <= st.YawTarget);
                bool nearTarget     = Math.Abs(st.YawDeg - st.YawTarget) < YawFlipEpsDeg;

                // The target flips sign when yaw passes it while still moving toward it, or comes
                // within 1 degree of it, giving a slow back-and-forth.
                if (yawAtLimitPlus || yawAtLimitMinus || nearTarget)
                {
                    var rng = capi.World.Rand;
                    float amp = GameMath.Lerp(CalmYawMinDeg, CalmYawMaxDeg, (float)rng.NextDouble());
                    st.YawTarget = (st.YawTarget > 0f ? -amp : +amp);
                    st.YawAmp    = st.YawTarget;
                }

                float dumpPitch = 0f, dumpSide = 0f;
                // Reuses the two-channel spring for yaw alone at 0.1 Hz; the second channel starts
                // at zero with a zero target and its result is thrown away.
                StepSpring(
                    fdt,
                    CalmYawHz, CalmYawDamping,
                    st.YawTarget, 0f,
                    ref st.YawDeg, ref st.YawVel,
                    ref dumpPitch, ref dumpSide
                );
            }
            else
            {
                float ampY = GameMath.Clamp(yawAmplitude, 0f, MaxWindYawDeg);

                // A zero target means yaw has not started, so it begins toward the position-chosen
                // sign.
                if (st.YawTarget == 0f)
                {
                    st.YawTarget = startSign * ampY;
                    st.YawAmp    = st.YawTarget;
                }
                else
                {
                    if (Math.Abs(st.YawDeg - st.YawTarget) < YawFlipEpsDeg)
                    {
                        // Within 1 degree of the target, yaw reverses to the current wind
                        // amplitude on the other side.
                        st.YawTarget = (st.YawTarget > 0f ? -ampY : +ampY);
                        st.YawAmp    = st.YawTarget;
                    }
                    else
                    {
                        float prevAbs  = Math.Abs(st.YawTarget);
                        // Otherwise the target's size moves 5% of the way toward the wind
                        // amplitude each frame, keeping its sign: 10 toward 20 becomes 10.5.
                        float desired  = GameMath.Lerp(prevAbs, ampY, YawAmpChaseLerp);
                        st.YawTarget   = Math.Sign(st.YawTarget) * desired;
                        st.YawAmp      = st.YawTarget;
                    }
                }

                float dumpPitch = 0f, dumpSide = 0f;
                // Windy yaw uses the faster 2 Hz swing spring instead of the slow calm one.
                StepSpring(
                    fdt,
                    SwingHz, SwingDamping,
                    st.YawTarget, 0f,
                    ref st.YawDeg, ref st.YawVel,
                    ref dumpPitch, ref dumpSide
                );
            }

            // Gust2 advances at 0.15 Hz in radians, so two thirds of it advances at 0.1 Hz and
            // drives the calm sway below.
            float t = st.Gust2 * (2f / 3f);

            for (int i = 0; i < names.Length; i++)
            {
                var pose = poses[i];
                if (pose == null) continue;

                // Each chime's oscillator speed scales with phaseScale, so in calm air it drifts
                // at 5% of its 1.2..2.5 Hz rate.
                st.Phase[i] += (st.Speed[i] * 2f * (float)Math.PI) * fdt * phaseScale;

                // Jitter amplitude is 0.03 degrees plus up to 2..8 degrees scaled by wind; sine on
                // pitch and cosine on side trace an ellipse, offset per chime by 0.35 radians.
                float jAmpX = BaseJitterDeg + calmScale * st.AmpX[i];
                float jAmpZ = BaseJitterDeg + calmScale * st.AmpZ[i];

                float phase = st.Phase[i] + i * 0.35f;
                float jx = jAmpX * GameMath.Sin(phase);
                float jz = jAmpZ * GameMath.Cos(phase);

                float pitch = GameMath.Clamp(st.PitchDeg + jx, -MaxPitch, MaxPitch);
                float side  = GameMath.Clamp(st.SideDeg + jz, -MaxSide,  MaxSide);

                // A 0.85..1.15 multiplier spreads the chimes' shared yaw so they do not turn in
                // lockstep.
                float yaw = st.YawDeg * st.YawMul[i];

                if (!windyYaw)
                {
                    float baseMag = Math.Abs(st.YawTarget);
                    // The clamp bounds are both 2.5, so calm sway always has a 2.5 degree base
                    // before the per-chime 0.7..1.3 multipliers.
                    float amp     = GameMath.Clamp(baseMag, CalmYawMinDeg, CalmYawMaxDeg);
                    float rate    = t * st.CalmRateMul[i];
                    float yawJ    = amp * st.CalmYawMul[i] * GameMath.Sin(rate + st.CalmYawPhase[i]);
                    float xJ      = amp * st.CalmXMul[i]   * GameMath.Sin(rate + st.CalmXPhase[i]);
                    float zJ      = amp * st.CalmZMul[i]   * GameMath.Cos(rate + st.CalmZPhase[i]);

                    yaw   = GameMath.Clamp(yaw   + yawJ,      -MaxYaw, MaxYaw);
                    pitch = GameMath.Clamp(pitch + xJ,       -MaxPitch, MaxPitch);
                    side  = GameMath.Clamp(side  + zJ,       -MaxSide,  MaxSide);
                }

                // In windy air each chime adds up to 3 degrees of yaw flutter tied to its own
                // oscillator phase.
                float jitterWind = WindyYawJitterDeg * GameMath.Sin(st.Phase[i] * WindyYawJitterRate + i * 0.41f);
                float finalYaw   = GameMath.Clamp(yaw + (windyYaw ? jitterWind : 0f), -MaxYaw, MaxYaw);

                // The offsets are written before calculateMatrices runs, so this frame's matrices
                // are computed with them.
                pose.degOffX = pitch;
                pose.degOffZ = side;
                pose.degOffY = finalYaw;
            }
        }

        /// <summary>
        /// Damped spring per channel with stiffness omega squared and damping 2 times ratio times
        /// omega, integrated by updating velocity before angle; at 2 Hz and 0.25, k is about 157.9
        /// and c about 6.28.
        /// </summary>
        private static void StepSpring(float dt, float hz, float damping, float tgtPitch, float tgtSide, ref float pitchDeg, ref float pitchVel, ref float sideDeg, ref float sideVel)
        {
            float omega = 2f * (float)Math.PI * hz;
            float k = omega * omega;
            float c = 2f * damping * omega;

            float xP = tgtPitch - pitchDeg;
            float aP = k * xP - c * pitchVel;
            pitchVel += aP * dt;
            pitchDeg += pitchVel * dt;

            float xS = tgtSide - sideDeg;
            float aS = k * xS - c * sideVel;
            sideVel += aS * dt;
            sideDeg += sideVel * dt;
        }
    }
}
