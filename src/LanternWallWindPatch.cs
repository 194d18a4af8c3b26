using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveLanterns
{
    [HarmonyPatch]
    internal static class LanternWallWindPatch
    {
        private static readonly ConditionalWeakTable<AnimatorBase, BELantern> AnimToLantern = new ConditionalWeakTable<AnimatorBase, BELantern>();
        private static readonly ConditionalWeakTable<BELantern, SwingState> States = new ConditionalWeakTable<BELantern, SwingState>();

        // Room tuning
        // Frequency of the indoor side-to-side yaw swing
        public static float IndoorYawHz = 0.01f;
        // How much the indoor lantern slows down as it approaches its target yaw
        public static float IndoorYawDamping = 0.01f;
        // The minimum and maximum amplitude of the indoor swing in degrees
        public static float IndoorYawAmpMin = 30f;
        public static float IndoorYawAmpMax = 60f;
        /// <summary>
        /// Only rooms with at most this many exits count as indoors. The default 0 means fully
        /// closed rooms only.
        /// </summary>
        public static int RoomExitMax = 0;

        // Wind tuning
        // The maximum yaw in degrees
        public static float MaxYaw = 360f;
        // Slightly increases or decreases the yaw speed of the lantern
        public static float WindYawScale = 15f;
        public static float MaxPitch = 50f;
        public static float MaxSide = 50f;
        // The minimum and maximum yaw amplitude of the calm outdoor swing in degrees
        public static float CalmOutYawAmpMin = 5f;
        public static float CalmOutYawAmpMax = 25f;

        // ---- Tuning constants ----
        private const float WindPitchScale = 60f;
        private const float WindSideScale = 70f;
        private const float WindIntensity = 0.30f;
        private const double MinWind = 0.02;
        private const float GustHz1 = 0.30f;
        private const float GustHz2 = 0.15f;
        private const float GustMix1 = 0.70f;
        private const float GustMix2 = 0.30f;
        private const float GustMinScale = 0.35f;

        private const float SwingHz = 2f;
        private const float SwingDamping = 0.25f;

        private const float MicroHz = 2f;
        private const float MicroDamping = 0.55f;
        private const float MicroRetargetMin = 0.1f;
        private const float MicroRetargetMax = 0.2f;
        private const float MicroPct = 0.35f;
        private const float MicroMaxDeg = 12f;

        private const float SoundAngleDeltaDeg = 5f;
        private const float SoundVelDeltaDegS = 25f;
        private const float MinSoundIntervalSec = 0.5f;   // per-lantern throttle
        
        // Global rate limit for swing sounds across ALL lanterns
        private const double GlobalSwingSoundMinIntervalMs = 250; // global throttle for *any* swing sound start

        // Backoff if starting a sound fails, with a max wait time
        private const double GlobalSwingSoundBackoffMaxMs = 30000; // 30 seconds max wait time

        // Maximum distance for hearing swing sounds
        private const double GlobalSwingSoundMaxDistance = 10.0; // blocks

        private static double NextGlobalSwingSoundMs = 0;
        private static int GlobalSwingSoundFailStreak = 0;

        private static float ClampDt(float dt)
        {
            // Caps the step at 0.25 s and floors it at 0. A long frame therefore cannot make the
            // explicit spring integration overshoot wildly, and a negative dt cannot run it
            // backwards.
            return GameMath.Clamp(dt, 0f, 0.25f);
        }

        // EVENT-DRIVEN: invalidate on ANY chunk dirty event (block/entity/light changes), not a timer
        private static int IndoorsCacheRevision = 1;

        internal static void OnChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason)
        {
            IndoorsCacheRevision++;
            // Revision 0 is never used as a live value. A fresh SwingState starts with
            // IndoorsCacheRev 0, so its first check always misses the cache and computes the real
            // result.
            if (IndoorsCacheRevision == 0) IndoorsCacheRevision = 1; // handle wrap
        }

        private static bool IsIndoorsCached(BELantern be, SwingState s)
        {
            int rev = IndoorsCacheRevision;
            // Every lantern keeps its cached answer until any chunk-dirty event bumps the shared
            // revision. After that, each lantern recomputes once, on its next frame.
            if (s.IndoorsCacheRev == rev) return s.IndoorsCached;

            s.IndoorsCacheRev = rev;
            s.IndoorsCached = IsIndoors(be);
            return s.IndoorsCached;
        }

        // Map wall and ceiling lantern animators to their block entity (the block entity field is read via reflection).
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BlockEntityAnimationUtil), nameof(BlockEntityAnimationUtil.InitializeAnimator), typeof(string), typeof(Shape), typeof(ITexPositionSource), typeof(Vec3f))]
        private static void MapAnimator(BlockEntityAnimationUtil __instance)
        {
            try
            {
                FieldInfo? beField = AccessTools.Field(typeof(BlockEntityAnimationUtil), "be");
                BlockEntity? baseBe = beField?.GetValue(__instance) as BlockEntity;
                if (baseBe is BELantern lanternBe)
                {
                    string path = lanternBe.Block?.Shape?.Base?.Path ?? "";
                    // Only wall and ceiling lantern shapes are mapped. Other lanterns never reach
                    // the swing prefix.
                    if (path.Contains("lantern/wall") || path.Contains("lantern/ceiling"))
                    {
                        // Use the instance's animator.
                        AnimatorBase? animator = __instance.animator;
                        if (animator != null)
                        {
                            // ConditionalWeakTable.Add throws on an existing key, so any earlier
                            // mapping is removed first. Entries disappear when the animator is
                            // collected.
                            AnimToLantern.Remove(animator);
                            AnimToLantern.Add(animator, lanternBe);
                        }
                    }
                }
            }
            catch
            {
                // ignore reflection failures
            }
        }

        // Manually map an animator to its lantern.
        public static void Register(AnimatorBase animator, BELantern be)
        {
            if (animator == null || be == null) return;
            try
            {
                // Same remove-before-add rule as in MapAnimator, so re-registering an animator
                // replaces its lantern instead of throwing.
                if (AnimToLantern.TryGetValue(animator, out _)) AnimToLantern.Remove(animator);
            }
            catch { }

            AnimToLantern.Add(animator, be);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ClientAnimator), nameof(ClientAnimator.calculateMatrices), typeof(float))]
        private static void BeforeClientCalculateMatrices(ClientAnimator __instance, float dt)
        {
            AnimatorBase inst = __instance;

            // Only animators mapped to a lantern are changed. All other ClientAnimator calls pass
            // through untouched.
            if (!AnimToLantern.TryGetValue(inst, out BELantern? beMaybe)) return;
            BELantern be = beMaybe!;

            // The "Base1" pose is looked up case-insensitively. Shapes without it are left
            // unanimated.
            ElementPose? basePose = inst.GetPosebyName("Base1", StringComparison.InvariantCultureIgnoreCase);
            if (basePose == null) return;

            ICoreClientAPI? capi = be.Api as ICoreClientAPI;
            if (capi == null) return;

            // One SwingState per lantern, created with all fields zero and dropped with the
            // lantern.
            SwingState s = States.GetOrCreateValue(be);

            // Room modifier: if indoors, suppress environmental wind swings and use a gentle
            // constrained yaw swing around straight-down.
            if (IsIndoorsCached(be, s))
            {
                // YawAmp of 0 marks indoor state that has not been started yet. The first
                // amplitude is 30–60 degrees with a random sign.
                if (s.YawAmp == 0f)
                {
                    Random rng = capi.World.Rand;
                    s.YawAmp = GameMath.Lerp(IndoorYawAmpMin, IndoorYawAmpMax, (float)rng.NextDouble()) * (rng.NextDouble() < 0.5 ? -1f : 1f);
                    s.YawTarget = s.YawAmp;
                }

                float inDt = ClampDt(dt);
                if (inDt > 0f)
                {
                    // If we're close to target (or just crossed it), retarget to the opposite extreme.
                    if ((s.YawTarget > 0f && s.YawVel > 0f && s.YawDeg >= s.YawTarget) || (s.YawTarget < 0f && s.YawVel < 0f && s.YawDeg <= s.YawTarget) || Math.Abs(s.YawDeg - s.YawTarget) < 3f)
                    {
                        Random rng = capi.World.Rand;
                        float mag = GameMath.Lerp(IndoorYawAmpMin, IndoorYawAmpMax, (float)rng.NextDouble());
                        s.YawTarget = (s.YawTarget > 0f) ? -mag : mag;
                        s.YawAmp = s.YawTarget;
                    }

                    float pitch = 0f;
                    float side = 0f;
                    StepSpring(inDt, IndoorYawHz, IndoorYawDamping, s.YawTarget, 0f, ref s.YawDeg, ref s.YawVel, ref pitch, ref side);
                }

                basePose.degOffY = s.YawDeg;
                basePose.degOffX = 0f;
                basePose.degOffZ = 0f;
                return;
            }

            float outDt = ClampDt(dt);
            // With zero dt (for example a paused frame), the last state is re-applied without
            // stepping, so the pose holds instead of resetting.
            if (outDt <= 0f)
            {
                basePose.degOffX = GameMath.Clamp(s.PitchDeg, -MaxPitch, MaxPitch);
                basePose.degOffZ = GameMath.Clamp(s.SideDeg, -MaxSide, MaxSide);
                basePose.degOffY = GameMath.Clamp(s.YawDeg, -MaxYaw, MaxYaw);
                return;
            }

            // Sound cooldown
            s.SoundCooldown = Math.Max(0f, s.SoundCooldown - outDt);

            // Wind vector in world space -> local space
            double windX = 0, windZ = 0;

            // Read world wind and rotate into lantern local
            float? rotY = be.Block?.Shape?.rotateY;
            // A missing block or shape leaves rotY null, so the null-coalescing fallback treats
            // the lantern as unrotated (0 radians).
            float rotRad = rotY * GameMath.DEG2RAD ?? 0;
            double cos = Math.Cos(rotRad), sin = Math.Sin(rotRad);

            Vec3d wind = capi.World.BlockAccessor.GetWindSpeedAt(be.Pos.ToVec3d());
            windX = wind.X; windZ = wind.Z;

            // Better gust model: two-sine mix mapped to a positive envelope.
            // Keeps gusts random-feeling but avoids "flatten out / double up" artifacts.
            s.Gust1 += (float)(2.0 * Math.PI * GustHz1 * outDt); // hz1
            s.Gust2 += (float)(2.0 * Math.PI * GustHz2 * outDt); // hz2
            float gusts = GustMix1 * (float)Math.Sin(s.Gust1) + GustMix2 * (float)Math.Sin(s.Gust2);
            // The two sines mix to a value in [-1, 1], which maps to an envelope in [0.35, 1].
            // Example: gusts 0 gives 0.35 + 0.65 * 0.5 = 0.675. Wind is never scaled fully to
            // zero.
            float env = GustMinScale + (1f - GustMinScale) * (0.5f + 0.5f * gusts);

            // project to local basis
            double localX = (cos * windX + sin * windZ);
            double localZ = (-sin * windX + cos * windZ);

            // apply gust envelope
            double lx = localX * env;
            double lz = localZ * env;

            float targetSide = 0f, targetPitch = 0f;
            // Components below MinWind count as no wind on that axis, so tiny wind values do not
            // leave a permanent small tilt.
            if (Math.Abs(lx) >= MinWind) targetSide = GameMath.Clamp((float)(lx * WindSideScale * WindIntensity), -MaxSide, MaxSide);
            if (Math.Abs(lz) >= MinWind) targetPitch = GameMath.Clamp((float)(lz * WindPitchScale * WindIntensity), -MaxPitch, MaxPitch);

            // Wind yaw separate from target yaw
            float windYawDeg = 0f;
            if (Math.Abs(lx) >= MinWind || Math.Abs(lz) >= MinWind)
            {
                double mag = Math.Sqrt(lx * lx + lz * lz);
                // windYawDeg is mag * 15 * 0.3 = mag * 4.5 with the default scales. It is
                // non-negative, and the sign comes from YawTarget.
                windYawDeg = GameMath.Clamp((float)(mag * WindYawScale * WindIntensity), 0f, MaxYaw);
            }

            // With default scales, calm means a local gusted wind magnitude of about 0.11 or less
            // (0.5 / 4.5), which includes the MinWind dead zone.
            bool isCalm = (windYawDeg <= 0.5f);

            // Outdoors behaviour:
            // - If calmed down: settle the yaw target into a small random swing and NEVER return to straight-down.
            // - If wind is present: compute a wind-driven target yaw that is stronger with wind, but smooth and persistent.
            //   (Avoids "plateau" periods where the target briefly becomes 0.)
            if (isCalm)
            {
                float absYawTarget = Math.Abs(s.YawTarget);
                // A target smaller than the calm minimum, including 0 right after wind, means calm
                // has just been entered. The new magnitude is at least the current yaw, so
                // entering calm does not pull the lantern inward.
                if (absYawTarget < CalmOutYawAmpMin)
                {
                    // When entering calm stabilisation, pick a target in the calm amplitude range.
                    // The sign is fixed per lantern position, and the target never approaches 0.
                    Random rng = capi.World.Rand;
                    float curMag = Math.Max(Math.Abs(s.YawDeg), CalmOutYawAmpMin);
                    float newMag = GameMath.Lerp(CalmOutYawAmpMin, CalmOutYawAmpMax, (float)rng.NextDouble());
                    float mag = Math.Max(curMag, newMag);

                    // Position hash with wrapping int multiplication. It gives each block position
                    // a fixed calm-swing direction, so the same lantern always settles to the same
                    // side.
                    int h = be.Pos.X * 73856093 ^ be.Pos.Y * 19349663 ^ be.Pos.Z * 83492791;
                    float sign = ((h & 1) == 0) ? -1f : 1f;
                    s.YawTarget = sign * mag;
                    s.YawAmp = s.YawTarget;
                }
                else
                {
                    // Already calm-settled: occasional random retarget, but never close to 0.
                    if ((s.YawTarget > 0f && s.YawVel > 0f && s.YawDeg >= s.YawTarget) || (s.YawTarget < 0f && s.YawVel < 0f && s.YawDeg <= s.YawTarget) || Math.Abs(s.YawDeg - s.YawTarget) < 3f)
                    {
                        Random rng = capi.World.Rand;
                        float mag = GameMath.Lerp(CalmOutYawAmpMin, CalmOutYawAmpMax, (float)rng.NextDouble());
                        s.YawTarget = (s.YawTarget > 0f) ? -mag : mag;
                        s.YawAmp = s.YawTarget;
                    }
                }
            }
            else
            {
                // Wind-driven persistent target: do NOT go through 0.
                // Flip only when we've clearly reached the current extreme, and keep extremes "lively" relative to wind.
                if (s.YawTarget == 0f)
                {
                    // Same position hash as the calm branch, so the first wind-driven extreme
                    // starts on the same side as that lantern's calm swing.
                    int h = be.Pos.X * 73856093 ^ be.Pos.Y * 19349663 ^ be.Pos.Z * 83492791;
                    float sign = ((h & 1) == 0) ? -1f : 1f;
                    s.YawTarget = sign * windYawDeg;
                }
                else if (Math.Abs(s.YawDeg - s.YawTarget) < 1f)
                {
                    // Reached extreme-ish; flip the target sign but keep magnitude tied to current wind.
                    s.YawTarget = (s.YawTarget > 0f) ? -windYawDeg : windYawDeg;
                }
                else
                {
                    // While swinging between extremes, smoothly track wind strength changes without ever collapsing.
                    // Keep the current extreme direction and scale its magnitude toward the wind value.
                    float dir = (s.YawTarget >= 0f) ? 1f : -1f;
                    // The magnitude is kept at least 90% of the current yaw, capped at
                    // CalmOutYawAmpMax. A sudden drop in wind therefore shrinks the target
                    // gradually instead of snapping it toward 0.
                    float currentMag = Math.Min(Math.Abs(s.YawDeg), CalmOutYawAmpMax);
                    float desiredMag = Math.Max(windYawDeg, currentMag * 0.90f);
                    s.YawTarget = dir * desiredMag;
                }
            }

            // Microjitter is retargeted only while there is pitch or side wind. Its size is 35% of
            // the wind tilt, capped at 12 degrees.
            if (Math.Abs(targetSide) > 0.001f || Math.Abs(targetPitch) > 0.001f)
            {
                // retarget microjitter
                s.MicroTargetTimer -= outDt;
                if (s.MicroTargetTimer <= 0f)
                {
                    Random rng = capi.World.Rand;
                    s.MicroTargetTimer = GameMath.Lerp(MicroRetargetMin, MicroRetargetMax, (float)rng.NextDouble());
                    float mside = GameMath.Min(MicroMaxDeg, Math.Abs(targetSide) * MicroPct);
                    float mpitch = GameMath.Min(MicroMaxDeg, Math.Abs(targetPitch) * MicroPct);
                    s.MicroSideTgt = (rng.NextDouble() < 0.5 ? -1f : 1f) * mside;
                    s.MicroPitchTgt = (rng.NextDouble() < 0.5 ? -1f : 1f) * mpitch;
                }

                // microjitter spring
                StepSpring(outDt, MicroHz, MicroDamping, s.MicroPitchTgt, s.MicroSideTgt, ref s.MicroPitchDeg, ref s.MicroPitchVel, ref s.MicroSideDeg, ref s.MicroSideVel);

                targetSide += s.MicroSideDeg;
                targetPitch += s.MicroPitchDeg;
            }
            else
            {
                // Decay micro to zero while keeping oscillator state
                StepSpring(outDt, MicroHz, MicroDamping, 0f, 0f, ref s.MicroPitchDeg, ref s.MicroPitchVel, ref s.MicroSideDeg, ref s.MicroSideVel);
            }

            // Yaw spring: when calm use the room swing params, when windy use the normal swing params
            float unusedPitch = 0f;
            float unusedSide = 0f;
            // Calm outdoor yaw uses the slow indoor spring parameters, while windy yaw uses the
            // faster main swing parameters.
            float activeYawHz = isCalm ? IndoorYawHz : SwingHz;
            float activeYawDamping = isCalm ? IndoorYawDamping : SwingDamping;
            StepSpring(outDt, activeYawHz, activeYawDamping, s.YawTarget, 0f, ref s.YawDeg, ref s.YawVel, ref unusedPitch, ref unusedSide);

            // main lantern spring swing (pitch/side)
            StepSpring(outDt, SwingHz, SwingDamping, targetPitch, targetSide, ref s.PitchDeg, ref s.PitchVel, ref s.SideDeg, ref s.SideVel);

            // Sound playback
            if (!isCalm && s.SoundCooldown <= 0)
            {
                // The Last values are refreshed every frame below, so this is the per-frame change
                // in pitch plus side.
                float deltaAngle = (Math.Abs(s.PitchDeg - s.LastPitchDeg) + Math.Abs(s.SideDeg - s.LastSideDeg));
                float velMag = (Math.Abs(s.PitchVel) + Math.Abs(s.SideVel));

                if (deltaAngle >= SoundAngleDeltaDeg || velMag >= SoundVelDeltaDegS)
                {
                    PlaySwingSoundOneShot(capi, be);
                    s.SoundCooldown = MinSoundIntervalSec;
                }
            }

            // Updated on every frame, not only when a sound plays, so the next delta measures one
            // frame of motion.
            s.LastPitchDeg = s.PitchDeg;
            s.LastSideDeg = s.SideDeg;

            basePose.degOffX = GameMath.Clamp(s.PitchDeg, -MaxPitch, MaxPitch);
            basePose.degOffZ = GameMath.Clamp(s.SideDeg, -MaxSide, MaxSide);
            basePose.degOffY = GameMath.Clamp(s.YawDeg, -MaxYaw, MaxYaw);
        }

        /// <summary>
        /// One step of a damped spring on two independent axes. Velocity is updated before
        /// position, so the position uses the new velocity. Example at hz 2 and damping 0.25: omega
        /// ≈ 12.57, k ≈ 158, c ≈ 6.28.
        /// </summary>
        private static void StepSpring(float dt, float hz, float damping,
                                       float tgtPitch, float tgtSide,
                                       ref float pitchDeg, ref float pitchVel,
                                       ref float sideDeg, ref float sideVel)
        {
            float omega = (float)(2 * System.Math.PI) * hz; // angular frequency
            float k = omega * omega;        // stiffness-ish
            float c = 2 * damping * omega;  // damping

            // pitch axis
            float tPitch = tgtPitch - pitchDeg;
            float aPitch = k * tPitch - c * pitchVel;
            pitchVel += aPitch * dt;
            pitchDeg += pitchVel * dt;

            // side axis
            float tSide = tgtSide - sideDeg;
            float aSide = k * tSide - c * sideVel;
            sideVel += aSide * dt;
            sideDeg += sideVel * dt;
        }

        private static bool IsIndoors(BELantern be)
        {
            try
            {
                RoomRegistry? reg = be.Api?.ModLoader?.GetModSystem<RoomRegistry>(true);
                Room? room = reg?.GetRoomForPosition(be.Pos);
                // No room at the position, or any failure in the lookup, means outdoors.
                if (room == null) return false;

                // Treat as indoors if room has at most RoomExitMax exits
                return room.ExitCount <= RoomExitMax;
            }
            catch
            {
                return false;
            }
        }

        // Only lanterns close enough to the player play a sound.
        private static bool IsCloseEnoughToHearSwing(ICoreClientAPI capi, BELantern bel)
        {
            try
            {
                EntityPlayer? plr = capi.World.Player?.Entity;
                EntityPos? p = plr?.Pos;
                if (p == null) return false;

                double dx = (bel.Pos.X + 0.5) - p.X;
                double dy = (bel.Pos.Y + 0.5) - p.Y;
                double dz = (bel.Pos.Z + 0.5) - p.Z;
                
                // Direct distance check using squared distances for efficiency
                // Compared squared, so 10 blocks means a squared distance of at most 100.
                return (dx * dx + dy * dy + dz * dz) <= (GlobalSwingSoundMaxDistance * GlobalSwingSoundMaxDistance);
            }
            catch
            {
                return false;
            }
        }

        // One-shot swing sound, rate-limited globally across lanterns.
        private static void PlaySwingSoundOneShot(ICoreClientAPI capi, BELantern bel)
        {
            try
            {
                double now = capi.InWorldEllapsedMilliseconds;
                
                // Global throttle (hard limit)
                if (now < NextGlobalSwingSoundMs) return;
                
                // Only play for lanterns within hearing distance
                if (!IsCloseEnoughToHearSwing(capi, bel)) return;
                // Mark the global "next allowed" timestamp immediately to reduce spam attempts
                NextGlobalSwingSoundMs = now + GlobalSwingSoundMinIntervalMs; // global rate

                Random rng = capi.World.Rand;
                string soundName = rng.NextDouble() < 0.5 ? "swing1" : "swing2";

                // Random pitch in [0.95, 1.10) so that repeated swings do not sound identical.
                float pitch = 0.95f + (float)rng.NextDouble() * 0.15f;

                var sp = new SoundParams(
                    new AssetLocation("immersivelanterns", "sounds/" + soundName)
                )
                {
                    RelativePosition = false,
                    ShouldLoop = false,
                    DisposeOnFinish = true,
                    Volume = 1.0f,
                    Pitch = pitch,
                    ReferenceDistance = 2.0f,
                    Range = 8f,
                    SoundType = EnumSoundType.Sound,
                    Position = new Vec3f(
                        bel.Pos.X + 0.5f,
                        bel.Pos.Y + 0.5f,
                        bel.Pos.Z + 0.5f
                    )
                };

                // A null sound is treated as a load failure and triggers the backoff. The backoff
                // streak resets only after a successful load.
                var sound = capi.World.LoadSound(sp);
                if (sound == null)
                {
                    // The fail streak is capped at 8. The wait doubles per failure: 500 ms, 1000
                    // ms, and so on. At 8 the 64000 ms result is clipped to the 30000 ms maximum.
                    GlobalSwingSoundFailStreak = Math.Min(GlobalSwingSoundFailStreak + 1, 8);
                    double wait = Math.Min(
                        GlobalSwingSoundBackoffMaxMs,
                        GlobalSwingSoundMinIntervalMs * (1 << GlobalSwingSoundFailStreak)
                    );
                    NextGlobalSwingSoundMs = now + wait;
                    return;
                }

                GlobalSwingSoundFailStreak = 0;
                sound.Start();
            }
            catch
            {
                // ignore sound errors
            }
        }

        // Per-lantern swing state
        private sealed class SwingState
        {
            // gust envelope (time-varying) to avoid repetitive/metronomic wind response
            public float Gust1;
            public float Gust2;
            // microjitter
            public float MicroSideDeg;
            public float MicroPitchDeg;
            public float MicroSideVel;
            public float MicroPitchVel;
            public float MicroTargetTimer;
            public float MicroSideTgt;
            public float MicroPitchTgt;

            // main lantern swing
            public float PitchDeg;
            public float SideDeg;
            public float PitchVel;
            public float SideVel;

            public float YawDeg;
            public float YawVel;
            public float YawTarget;
            public float YawAmp;

            public float LastPitchDeg;
            public float LastSideDeg;

            public float SoundCooldown;

            // cached indoors/outdoors result, invalidated on chunk-dirty events (event-driven)
            public int IndoorsCacheRev;
            public bool IndoorsCached;
        }
    }
}
