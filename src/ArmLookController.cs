/*
 * Turns mouse-look movement into small yaw and pitch offsets on the upper arm bones while the
 * player holds a lantern or torch. Each frame, OnFrame measures how far the mouse yaw and pitch
 * moved since the previous frame. It adds a scaled share of that to each light-holding arm, eases
 * yaw back when the mouse is still, and zeroes both near the body's centre line. Apply then writes
 * the clamped values onto the two arm poses. LanternItemAnchorController creates one and calls
 * OnFrame at the end of its own frame.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveLanterns
{
    public class ArmLookController
    {
        private readonly ICoreClientAPI capi;
        private readonly EntityPlayer plr;

        /// <summary>
        /// Pose handles for the upper arm bones; either may be null when the shape lacks that
        /// element, and Apply skips a null one.
        /// </summary>
        private readonly ElementPose upperArmR;
        private readonly ElementPose upperArmL;

        /// <summary>
        /// Accumulated arm offsets in degrees, yaw kept within ±MaxYaw and pitch within ±MaxPitch.
        /// </summary>
        private float armYawR, armPitchR;
        private float armYawL, armPitchL;

        /// <summary>
        /// Mouse angles seen last frame; haveLast is false until the first light-holding frame, so
        /// that frame measures a zero delta instead of a jump from stale values.
        /// </summary>
        private float lastYaw;
        private float lastPitch;
        private bool haveLast;

        /// <summary>
        /// Share of mouse motion passed to the arms: 10° of mouse yaw adds 2° of arm yaw, and 10°
        /// of pitch adds 3°.
        /// </summary>
        private const float YawAccumScale = 0.2f;
        private const float PitchAccumScale = 0.3f;
        private const float MaxYaw = 20f;
        private const float MaxPitch = 30f;

        private const float CenterYawDead = 2f;
        private const float CenterPitchDead = 2f;
        private const float YawEaseHz = 1.5f;
        private const float ImmersiveFpExtraPitch = 30f;

        public ArmLookController(IAnimationManager animator, EntityPlayer entity, Shape s = null)
        {
            capi = (ICoreClientAPI)entity.Api;
            plr = entity;

            upperArmR = animator.Animator.GetPosebyName("UpperArmR", StringComparison.InvariantCultureIgnoreCase);
            upperArmL = animator.Animator.GetPosebyName("UpperArmL", StringComparison.InvariantCultureIgnoreCase);
        }

        public void OnFrame(float dt)
        {
            // Nothing to pose when neither bone was found.
            if (upperArmR == null && upperArmL == null) return;

            bool rl = IsLight(plr.RightHandItemSlot?.Itemstack);
            bool ll = IsLight(plr.LeftHandItemSlot?.Itemstack);

            // With no light in either hand, the offsets reset and Apply writes zeros so the arms
            // return to rest; clearing haveLast makes the next light-holding frame start fresh.
            if (!rl && !ll)
            {
                armPitchR = armYawR = 0f;
                armPitchL = armYawL = 0f;
                haveLast = false;
                Apply();
                return;
            }

            float yaw = capi.Input.MouseYaw;
            float pitch = capi.Input.MousePitch;

            if (!haveLast)
            {
                lastYaw = yaw;
                lastPitch = pitch;
                haveLast = true;
            }

            // AngleRadDistance takes the short way around, so crossing the wrap point gives a
            // small delta rather than nearly a full turn; pitch has no wrap and is a plain
            // difference.
            float deltaYawDeg = GameMath.AngleRadDistance(lastYaw, yaw) * GameMath.RAD2DEG;
            float deltaPitchDeg = (pitch - lastPitch) * GameMath.RAD2DEG;
            lastYaw = yaw;
            lastPitch = pitch;

            if (rl)
            {
                armPitchR = GameMath.Clamp(armPitchR + deltaPitchDeg * PitchAccumScale, -MaxPitch, MaxPitch);
                // Yaw only accumulates while the mouse turns by more than 0.01°; otherwise it
                // decays toward zero by dt×1.5 of its value per frame, about 2.4% at 60 fps.
                if (Math.Abs(deltaYawDeg) > 0.01f)
                    armYawR = GameMath.Clamp(armYawR + deltaYawDeg * YawAccumScale, -MaxYaw, MaxYaw);   
                else
                    armYawR = GameMath.Lerp(armYawR, 0, dt * YawEaseHz);
            }
            if (ll)
            {
                armPitchL = GameMath.Clamp(armPitchL + deltaPitchDeg * PitchAccumScale, -MaxPitch, MaxPitch);
                if (Math.Abs(deltaYawDeg)> 0.01f)
                    armYawL = GameMath.Clamp(armYawL + deltaYawDeg * YawAccumScale, -MaxYaw, MaxYaw);
                else
                    armYawL = GameMath.Lerp(armYawL, 0, dt * YawEaseHz);
            }

            // Center snapping
            float horizAngleDeg = GameMath.AngleRadDistance(plr.BodyYaw, yaw) * GameMath.RAD2DEG;
            float vertAngleDeg = pitch * GameMath.RAD2DEG;
            // Near centre means looking within 2° of the body yaw and within 2° of zero pitch; the
            // light-holding arms then snap straight to neutral.
            bool nearCenter = Math.Abs(horizAngleDeg) < CenterYawDead && Math.Abs(vertAngleDeg) < CenterPitchDead;
            if (nearCenter)
            {
                if (rl) { armYawR = 0f; armPitchR = 0f; }
                if (ll) { armYawL = 0f; armPitchL = 0f; }
            }

            Apply();
        }

        private void Apply()
        {
            bool fp = capi?.World.Player?.ImmersiveFpMode ?? false;
            bool rl = IsLight(plr.RightHandItemSlot?.Itemstack);
            bool ll = IsLight(plr.LeftHandItemSlot?.Itemstack);

            // In immersive first person a light-holding arm is shifted by -30° of pitch, and the
            // clamp range widens by the same 30° so the shift keeps the full ±30° travel:
            // armPitchR of -30 gives -60, and +30 gives 0.
            float extraRight = fp && rl ? -ImmersiveFpExtraPitch : 0f;
            float extraLeft = fp && ll ? -ImmersiveFpExtraPitch : 0f;

            float pitchRClamped = GameMath.Clamp(extraRight + armPitchR, -MaxPitch - Math.Abs(extraRight), MaxPitch + Math.Abs(extraRight));
            float pitchLClamped = GameMath.Clamp(extraLeft + armPitchL, -MaxPitch - Math.Abs(extraLeft), MaxPitch + Math.Abs(extraLeft));

            if (upperArmR != null)
            {
                upperArmR.degOffY = armYawR;
                upperArmR.degOffZ = pitchRClamped;
            }

            if (upperArmL != null)
            {
                upperArmL.degOffY = armYawL;
                upperArmL.degOffZ = pitchLClamped;
            }
        }

        /// <summary>
        /// Counts lantern and torch blocks, or any stack whose item attributes set isLantern or
        /// isTorch, as a light; a null stack is not.
        /// </summary>
        private static bool IsLight(ItemStack stack)
        {
            if (stack == null) return false;
            if (stack.Collectible is BlockLantern) return true;
            if (stack.Collectible is BlockTorch) return true;

            var attrs = stack.ItemAttributes;
            if (attrs != null && (attrs.IsTrue("isLantern") || attrs.IsTrue("isTorch")))
                return true;

            return false;
        }
    }
}
