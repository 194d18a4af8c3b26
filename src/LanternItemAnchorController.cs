/*
 * Sways the item-anchor poses of whichever hand holds a lantern, driven by the player's motion,
 * outdoor wind and mouse turns, and plays a swing sound on sharp movement. OnFrame builds one
 * pitch target and one side target in degrees from these sources. It then advances a damped spring
 * per hand toward them, with an empty hand's spring heading back to zero, and writes the spring
 * angles onto the hand poses. Mouse yaw, wind gusts and a small random jitter spring are shared
 * between hands. The base head controller runs first, and ArmLookController runs last each frame.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveLanterns
{
    public class LanternItemAnchorController : PlayerHeadController
    {
        private readonly ICoreClientAPI capi;
        /// <summary>
        /// Drives the upper-arm bones; called last in OnFrame, after the hand poses are written.
        /// </summary>
        private readonly ArmLookController armLook;

        /// <summary>
        /// Resolved once in the constructor; a null pose means that hand is never posed.
        /// </summary>
        private readonly ElementPose poseRight;
        private readonly ElementPose poseLeft;

        // Per-hand motion state
        private float pitchDegR, sideDegR, pitchVelR, sideVelR;
        private float pitchDegL, sideDegL, pitchVelL, sideVelL;

        // Mouse look state (shared)
        private float lastMouseYaw;
        /// <summary>
        /// Cleared whenever the mouse is released or no lantern is held, so the first frame after
        /// that measures zero turn.
        /// </summary>
        private bool haveLastMouseYaw;

        // SFX state
        private float swingCooldown;
        /// <summary>
        /// Whether the lantern was moving or turning last frame; the drop from true to false sets
        /// armSwing to request one sound.
        /// </summary>
        private bool wasActiveLastFrame;
        private bool armSwing;
        private ILoadedSound activeSwing;

        private bool warned;

        /// <summary>
        /// Degrees of target per unit of local velocity: a forward speed of 0.05 gives -15° of
        /// pitch on the ground and -9° in the air after AirMoveMultiplier.
        /// </summary>
        private const float PitchScaleForward = 300f;
        private const float SideScaleStrafe = 300f;
        private const float LookYawScale = 3f;
        private const float MaxPitch = 360f;
        private const float MaxSide = 360f;
        private const double MinSpeed = 0.01;
        private const float AirMoveMultiplier = 0.6f;

        private const float AirVerticalPitchScale = 80f;

        /// <summary>
        /// Walking bob amplitude is 25% of the inertia angle, capped at 10°; its frequency rises
        /// with speed from 1.2 Hz up to 3 Hz.
        /// </summary>
        private const float MoveOscAmpPct = 0.25f;
        private const float MoveOscMaxDeg = 10f;
        private const float MoveHzMin = 1.2f;
        private const float MoveHzMax = 3.0f;
        private const float MoveHzPerSpeed = 1.5f;
        private float movePhase;

        // Wind
        private const float WindPitchScale = 60f;
        /// <summary>
        /// After WindIntensity, the effective factors are 21° per unit of sideways wind and 18° per
        /// unit of forward wind.
        /// </summary>
        private const float WindSideScale = 70f;
        private const float WindIntensity = 0.30f;
        private const double MinWind = 0.02;

        // Fast gusts + micro jitter when wind active
        private const float GustHz1 = 0.30f;
        /// <summary>
        /// Two slow sines mixed 70/30 make a gust factor that swings between 0.35 and 1 times the
        /// wind.
        /// </summary>
        private const float GustHz2 = 0.15f;
        private const float GustMix1 = 0.70f;
        private const float GustMix2 = 0.30f;
        private const float GustMinScale = 0.35f;
        private float gustPhase1, gustPhase2;

        /// <summary>
        /// Main hand spring at 2 Hz with damping ratio 0.25, so it overshoots and swings a few
        /// times before settling.
        /// </summary>
        private const float SwingHz = 2.0f;
        private const float SwingDamping = 0.25f;

        /// <summary>
        /// Jitter spring that picks a new random target every 0.10–0.20 s, sized at 35% of the wind
        /// angle up to 12°.
        /// </summary>
        private const float MicroHz = 2.0f;
        private const float MicroDamping = 0.55f;
        private const float MicroRetargetMin = 0.10f;
        private const float MicroRetargetMax = 0.20f;
        private const float MicroPct = 0.35f;
        private const float MicroMaxDeg = 12f;

        /// <summary>
        /// Jitter state shared by both hands, added to the targets only while wind is acting.
        /// </summary>
        private float microSide, microPitch, microSideVel, microPitchVel;
        private float microSideTgt, microPitchTgt, microRetargetLeft;

        // SFX tuning
        private const float SoundAngleDeltaDeg = 5f;
        /// <summary>
        /// A sound fires when a hand's angles change by 5° in one frame or its spring speeds sum to
        /// 50°/s, and no sooner than 0.12 s after the last one.
        /// </summary>
        private const float SoundVelDeltaDegS = 50f;
        private const float MinSoundIntervalSec = 0.12f;
        private const float FadeOutSec = 0.08f;
        private const float FadeInSec = 0.06f;
        private const float TargetVolume = 0.20f;

        public LanternItemAnchorController(IAnimationManager animator, EntityPlayer entity, Shape s) : base(animator, entity, s)
        {
            capi = entity.Api as ICoreClientAPI;

            // Resolve TrueMotion bones robustly: prefer hand attachment poses, fallback to aliases.
            var rAP = animator.Animator.GetAttachmentPointPose("RightHand");
            // Attachment-point poses come first; the named ItemAnchor/ItemAnchorL elements are
            // used only when a hand attachment point or its cached pose is missing.
            var lAP = animator.Animator.GetAttachmentPointPose("LeftHand");
            var pr = rAP?.CachedPose;
            if (pr == null) pr = animator.Animator.GetPosebyName("ItemAnchor", StringComparison.InvariantCultureIgnoreCase);
            poseRight = pr;
            var pl = lAP?.CachedPose;
            if (pl == null) pl = animator.Animator.GetPosebyName("ItemAnchorL", StringComparison.InvariantCultureIgnoreCase);
            poseLeft = pl;

            var shape = entity.Properties?.Client?.LoadedShapeForEntity;
            // The shape is passed on, but ArmLookController looks up its bones from the animator.
            armLook = new ArmLookController(animator, entity, shape);

            var rand = capi?.World?.Rand;
            // Random starting phases keep gust cycles of separate controllers out of step; without
            // a world RNG both start at zero and the first retarget waits MicroRetargetMin.
            gustPhase1 = (float)((rand?.NextDouble() ?? 0) * Math.PI * 2.0);
            gustPhase2 = (float)((rand?.NextDouble() ?? 0) * Math.PI * 2.0);
            microRetargetLeft = GameMath.Lerp(MicroRetargetMin, MicroRetargetMax, (float)(rand?.NextDouble() ?? 0));
        }

        public override void OnFrame(float dt)
        {
            // Base head control runs first; the rest only adds offsets on the hand poses.
            base.OnFrame(dt);

            // With no hand pose to drive, it warns once and then skips every frame.
            if (poseRight == null && poseLeft == null)
            {
                if (!warned)
                {
                    capi?.Logger.Warning("[ImmersiveLanterns] No ItemAnchor / ItemAnchorL (or hand AP) found.");
                    warned = true;
                }
                return;
            }

            // Counts down toward the next allowed swing sound, never going below zero.
            swingCooldown = GameMath.Max(0f, swingCooldown - dt);

            var e = entity;

            bool rightActive = IsLantern(e?.RightHandItemSlot?.Itemstack);
            bool leftActive  = IsLantern(e?.LeftHandItemSlot?.Itemstack);

            // Motion is rotated by body yaw into forward and lateral parts; with yaw 0, forward is
            // the Z motion and lateral is the X motion.
            var vel = e!.Pos.Motion;
            float yawRad = e.BodyYaw;
            double cosY = Math.Cos(yawRad), sinY = Math.Sin(yawRad);
            double speedLocalL = (cosY * vel.X - sinY * vel.Z);
            double speedLocalF = (sinY * vel.X + cosY * vel.Z);

            // Moving means either local component exceeds 0.01; vertical motion alone does not
            // count.
            bool movingNow = Math.Abs(speedLocalF) > MinSpeed || Math.Abs(speedLocalL) > MinSpeed;

            float pitchTarget = 0f, sideTarget = 0f, movePitch = 0f, moveSide = 0f;

            // Inertia
            if ((rightActive || leftActive) && movingNow)
            {
                // Inertia leans the lantern against the movement: forward speed gives negative
                // pitch and lateral speed gives a side angle, both scaled by 0.6 in the air.
                float inertiaScale = e.OnGround ? 1f : AirMoveMultiplier;
                movePitch = GameMath.Clamp((float)(-speedLocalF * PitchScaleForward * inertiaScale), -MaxPitch, MaxPitch);
                moveSide = GameMath.Clamp((float)(speedLocalL * SideScaleStrafe * inertiaScale), -MaxSide, MaxSide);
                pitchTarget += movePitch;
                sideTarget += moveSide;

                if (!e.OnGround)
                {
                    // Airborne vertical speed adds pitch too: falling at 0.1 adds +8°.
                    double vy = e.Pos.Motion.Y;
                    if (Math.Abs(vy) > MinSpeed)
                        pitchTarget += GameMath.Clamp((float)(-vy * AirVerticalPitchScale), -MaxPitch, MaxPitch);
                }

                // "Feet" oscillation
                float speed = (float)Math.Sqrt(speedLocalL * speedLocalL + speedLocalF * speedLocalF);
                // Speed 0.05 gives 1.2 + 0.075 = 1.275 Hz; dt is capped at 0.25 s so one long
                // frame cannot jump the phase far.
                float moveHz = GameMath.Clamp(MoveHzMin + speed * MoveHzPerSpeed, MoveHzMin, MoveHzMax);
                float dtSafe = GameMath.Clamp(dt, 0f, 0.25f);
                movePhase += (float)(Math.PI * 2.0) * moveHz * dtSafe;
                float sin = GameMath.Sin(movePhase);

                // With movePitch at -15° the bob is 3.75°; the side bob uses the same phase at 80%
                // strength.
                float oscPitchDeg = GameMath.Min(MoveOscMaxDeg, Math.Abs(movePitch) * MoveOscAmpPct);
                float oscSideDeg  = GameMath.Min(MoveOscMaxDeg, Math.Abs(moveSide ) * MoveOscAmpPct);

                pitchTarget += oscPitchDeg * sin;
                sideTarget  += oscSideDeg  * sin * 0.8f;
            }

            // We are ALWAYS apply micro jitter when lantern is out
            if ((rightActive || leftActive))
            {
                // Without a client API, wind and jitter are skipped entirely.
                if (capi != null)
                {
                    var p = entity!.Pos;
                    int ix = (int)p.X, iz = (int)p.Z;
                    int rainY = capi.World.BlockAccessor.GetRainMapHeightAt(ix, iz);
                    // The entity counts as outdoors when the rain map height of its column is at
                    // or below its Y.
                    bool outdoors = rainY <= p.Y;

                    if (outdoors)
                    {
                        float dts = GameMath.Clamp(dt, 0f, 0.25f);
                        gustPhase1 += (float)(Math.PI * 2.0 * GustHz1) * dts;
                        gustPhase2 += (float)(Math.PI * 2.0 * GustHz2) * dts;

                        float gustMix = GustMix1 * GameMath.Sin(gustPhase1) + GustMix2 * GameMath.Sin(gustPhase2);
                        // gustMix spans -1 to 1 and is mapped linearly onto 0.35–1; a mix of 0
                        // gives 0.675.
                        float gust = GustMinScale + (1f - GustMinScale) * (0.5f + 0.5f * gustMix);

                        var wind = capi.World.BlockAccessor.GetWindSpeedAt(p.XYZ);
                        double wL = wind.X, wF = wind.Z;
                        // Wind is rotated into the player's frame the same way as motion, then
                        // scaled by the gust factor.
                        double localL = cosY * wL - sinY * wF;
                        double localF = sinY * wL + cosY * wF;
                        localL *= gust; localF *= gust;

                        float windPitchDeg = 0f, windSideDeg = 0f;
                        // Components under 0.02 after gusting are ignored; a lateral wind of 0.5
                        // gives -10.5° of side angle, and a forward wind of 0.5 gives +9° of
                        // pitch.
                        if (Math.Abs(localL) >= MinWind)
                            windSideDeg = GameMath.Clamp((float)(-localL * WindSideScale * WindIntensity), -MaxSide, MaxSide);
                        if (Math.Abs(localF) >= MinWind)
                            windPitchDeg = GameMath.Clamp((float)(localF * WindPitchScale * WindIntensity), -MaxPitch, MaxPitch);

                        sideTarget += windSideDeg;
                        pitchTarget += windPitchDeg;

                        // Jitter retargets only while some wind angle is nonzero: a wind pitch of
                        // 20° gives a jitter pitch target of ±7°, and side works the same way with
                        // its own random sign.
                        if (Math.Abs(windPitchDeg) > 0.001f || Math.Abs(windSideDeg) > 0.001f)
                        {
                            microRetargetLeft -= dts;
                            if (microRetargetLeft <= 0f)
                            {
                                var rngW = capi!.World.Rand;
                                microRetargetLeft = GameMath.Lerp(MicroRetargetMin, MicroRetargetMax, (float)rngW.NextDouble());
                                float maxPitch = GameMath.Min(MicroMaxDeg, Math.Abs(windPitchDeg) * MicroPct);
                                float maxSide = GameMath.Min(MicroMaxDeg, Math.Abs(windSideDeg) * MicroPct);

                                int signSide = rngW.NextDouble() < 0.5 ? -1 : 1;
                                int signPitch = rngW.NextDouble() < 0.5 ? -1 : 1;
                                microSideTgt = signSide * maxSide;
                                microPitchTgt = signPitch * maxPitch;
                            }

                            // Fast damped micro spring
                            StepSpringFast(dts, MicroHz, MicroDamping, microPitchTgt, microSideTgt, ref microPitch, ref microPitchVel, ref microSide, ref microSideVel);

                            sideTarget += microSide;
                            pitchTarget += microPitch;
                        }
                        else
                        {
                            // With wind below the threshold, the jitter spring relaxes to zero but
                            // is not added to the targets.
                            StepSpringFast(dts, MicroHz, MicroDamping, 0f, 0f, ref microPitch, ref microPitchVel, ref microSide, ref microSideVel);
                        }
                    }
                    else
                    {
                        // Indoors still apply a tiny micro spring so it doesn't freeze completely
                        float dts = GameMath.Clamp(dt, 0f, 0.25f);
                        // As with calm wind, the jitter here relaxes toward zero without feeding
                        // the targets.
                        StepSpringFast(dts, MicroHz, MicroDamping, 0f, 0f, ref microPitch, ref microPitchVel, ref microSide, ref microSideVel);
                    }
                }
            }

            // Mouse look (only when grabbed and any light active). Note, we are inverting yaw on both hands here, as it usually feels more natural if light moves in opposite direction from player.
            bool mouseBumpedSwing = false;
            // Only this frame's yaw change is used, so a turn acts as a brief push: 5° of turn
            // adds 15° to the side target for that frame, and the spring carries it on.
            if ((rightActive || leftActive) && capi?.Input.MouseGrabbed == true)
            {
                float yaw = capi.Input.MouseYaw;
                if (!haveLastMouseYaw)
                {
                    lastMouseYaw = yaw;
                    haveLastMouseYaw = true;
                }

                float deltaYawRad = GameMath.AngleRadDistance(lastMouseYaw, yaw);
                lastMouseYaw = yaw;

                float yawDeltaDeg = deltaYawRad * GameMath.RAD2DEG;
                // Turns above 0.1° count as activity for swing detection.
                if (Math.Abs(yawDeltaDeg) > 0.1f) mouseBumpedSwing = true;

                sideTarget += GameMath.Clamp(yawDeltaDeg * LookYawScale, -MaxSide, MaxSide);
            }
            else
            {
                // Resetting here keeps a stale stored yaw from turning into a jolt when the mouse
                // is grabbed again.
                haveLastMouseYaw = false;
            }

            // Swing detection triggers on start/stop via "movingNow" and mouse deltas
            bool anyActiveNow = (rightActive || leftActive) && (movingNow || mouseBumpedSwing);
            // armSwing stays set until a sound actually plays, so a stop during the cooldown still
            // sounds once it ends.
            if (!anyActiveNow && wasActiveLastFrame)
                armSwing = true;
            wasActiveLastFrame = anyActiveNow;

            // Save old states for delta detection
            float oldPitchR = pitchDegR, oldPitchL = pitchDegL;
            float oldSideR = sideDegR, oldSideL = sideDegL;

            // Step springs per-hand using target based on activity; gated by which hand is active
            StepSpring(dt,
                rightActive ? pitchTarget : 0f,
                rightActive ? sideTarget  : 0f,
                ref pitchDegR, ref pitchVelR, ref sideDegR, ref sideVelR);

            // Both hands share one target; an inactive hand is driven to zero so it settles back
            // instead of freezing at its last angle.
            StepSpring(dt,
                leftActive ? pitchTarget : 0f,
                leftActive ? sideTarget  : 0f,
                ref pitchDegL, ref pitchVelL, ref sideDegL, ref sideVelL);

            // Compute aggregated deltas/velocities for sound (union of both hands)
            float dAngR = Math.Abs(pitchDegR - oldPitchR) + Math.Abs(sideDegR - oldSideR);
            // Per-frame angle change and spring speed, each summed over pitch and side, taking the
            // larger hand.
            float dAngL = Math.Abs(pitchDegL - oldPitchL) + Math.Abs(sideDegL - oldSideL);
            float dAngMax = (dAngR > dAngL ? dAngR : dAngL);

            float velR = Math.Abs(pitchVelR) + Math.Abs(sideVelR);
            float velL = Math.Abs(pitchVelL) + Math.Abs(sideVelL);
            float velMax = (velR > velL ? velR : velL);

            // Trigger a single one-shot on movement bursts or on stop-start
            if (swingCooldown <= 0f && (armSwing || dAngMax >= SoundAngleDeltaDeg || velMax >= SoundVelDeltaDegS))
            {
                PlaySwingOneShotFaded();
                swingCooldown = MinSoundIntervalSec;
                armSwing = false; // consume any stop-start request
            }

            // Apply to pose channels (extra; anim may or may not drive these)
            float extraRotZ = (capi?.World.Player?.ImmersiveFpMode ?? false) ? 15f : 0f;

            // A lantern hand gets a fixed yaw offset of -10° on the right and +10° on the left,
            // plus 15° on Z in immersive first person; spring pitch is negated onto Z.
            float yawOffR = rightActive ? -10f : 0f;
            float yawOffL = leftActive ? 10f : 0f;

            if (poseRight != null)
            {
                poseRight.degOffX = 0f;
                poseRight.degOffY = sideDegR + yawOffR;
                poseRight.degOffZ = -pitchDegR + (rightActive ? extraRotZ : 0f);
            }
            if (poseLeft != null)
            {
                poseLeft.degOffX = 0f;
                poseLeft.degOffY = sideDegL + yawOffL;
                poseLeft.degOffZ = -pitchDegL + (leftActive ? extraRotZ : 0f);
            }

            // Arm look uses its own light check, which also counts torches.
            armLook?.OnFrame(dt);
        }

        /// <summary>
        /// Does one semi-implicit Euler step: velocity is updated from the spring and damping force
        /// first, then position moves with the new velocity. Here ω = 2π·2 ≈ 12.57, so stiffness is
        /// about 158 and damping about 6.28. It receives the raw frame dt.
        /// </summary>
        private static void StepSpring(float dt, float pitchTarget, float sideTarget,
                                       ref float pitchDeg, ref float pitchVel,
                                       ref float sideDeg, ref float sideVel)
        {
            // Normal spring (used by movement/mouse/wind)
            float w = (float)(2.0 * Math.PI) * SwingHz;
            float k = w * w;
            float c = 2f * SwingDamping * w;

            float pitchErr = pitchTarget - pitchDeg;
            float pitchAcc = k * pitchErr - c * pitchVel;
            pitchVel += pitchAcc * dt;
            pitchDeg += pitchVel * dt;

            float sideErr = sideTarget - sideDeg;
            float sideAcc = k * sideErr - c * sideVel;
            sideVel += sideAcc * dt;
            sideDeg += sideVel * dt;
        }

        /// <summary>
        /// Does the same step as StepSpring with frequency and damping passed in; the jitter uses 2
        /// Hz at damping ratio 0.55, so it overshoots less than the main spring.
        /// </summary>
        private static void StepSpringFast(float dt, float hz, float damping, float tgtPitch, float tgtSide,
                                           ref float pitchDeg, ref float pitchVel, ref float sideDeg, ref float sideVel)
        {
            float w = (float)(2.0 * Math.PI * hz);
            float k = w * w;
            float c = 2f * damping * w;

            float pe = tgtPitch - pitchDeg;
            float pa = k * pe - c * pitchVel;
            pitchVel += pa * dt;
            pitchDeg += pitchVel * dt;

            float se = tgtSide - sideDeg;
            float sa = k * se - c * sideVel;
            sideVel += sa * dt;
            sideDeg += sideVel * dt;
        }

        /// <summary>
        /// Fades any still-live previous swing out over 0.08 s, then stops and disposes it in the
        /// fade callback, swallowing errors from that cleanup; the new sound then takes its place
        /// in activeSwing.
        /// </summary>
        private void PlaySwingOneShotFaded()
        {
            if (capi == null) return;

            // Active fade previous if still alive, we do this check so sounds won't play almost simultaneously.
            var prev = activeSwing;
            if (prev != null && !prev.IsDisposed)
            {
                prev.FadeOut(FadeOutSec, s =>
                {
                    try { if (!s.IsDisposed) { s.Stop(); s.Dispose(); } } catch { }
                });
                activeSwing = null;
            }

            var rng = capi.World.Rand;
            // Picks one of two swing sounds at random, with pitch between 0.95 and 1.10.
            var which = (rng.NextDouble() < 0.5) ? "swing1" : "swing2";
            float pitch = 0.95f + (float)rng.NextDouble() * 0.15f; // slight variation

            // Played relative to the listener at volume 0.2, with a range of 10, and disposed when
            // finished.
            var pSwing = new SoundParams(new AssetLocation("immersivelanterns", "sounds/" + which))
            {
                RelativePosition = true,
                ShouldLoop = false,
                DisposeOnFinish = true,
                Volume = TargetVolume,
                Pitch = pitch,
                ReferenceDistance = 2f,
                Range = 10f,
                SoundType = EnumSoundType.Sound
            };

            var s = capi.World.LoadSound(pSwing);
            // If loading fails nothing plays, and activeSwing stays null if a fade-out cleared it
            // above.
            if (s == null) return;
            activeSwing = s;

            // Starts at zero volume and fades up to TargetVolume over 0.06 s.
            s.SetVolume(0f);
            s.Start();
            s.FadeTo(TargetVolume, FadeInSec, _ => { });
        }

        /// <summary>
        /// Counts only lanterns, as a lantern block or an item with isLantern; unlike
        /// ArmLookController's check, torches are not counted here.
        /// </summary>
        private static bool IsLantern(ItemStack stack)
        {
            if (stack == null) return false;
            if (stack.Collectible is BlockLantern) return true;
            var attrs = stack.ItemAttributes;
            if (attrs != null && attrs.IsTrue("isLantern")) return true;
            return false;
        }
    }
}
