/*
 * Drives the held-lantern animation through whole client frames. The mod's
 * LanternItemAnchorController replaces the head controller of both the first- and third-person
 * animation managers. It moves hand and arm poses in response to walking, wind, mouse motion and
 * immersive first-person mode, and it starts a swing sound. The helpers read poses from the
 * first-person manager's animator. Later tests check when the controller is installed, that it
 * survives frames, that a shape reload builds a new one, and that a shape without hand attachment
 * points gives a single warning.
 */
using System.Linq;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace ImmersiveLanterns.Tests
{
    public class HeldLanternTests
    {
        /// <summary>
        /// The cached pose of the named attachment point on the first-person manager's animator.
        /// </summary>
        private static ElementPose Hand(EntityPlayer plr, string code) => plr.AnimManager.Animator.GetAttachmentPointPose(code).CachedPose;

        private static ElementPose Arm(EntityPlayer plr, string name) => plr.AnimManager.Animator.GetPosebyName(name);

        [Fact]
        public void LanternInHandSwaysFromWalkingOnBothManagersAndPlaysASwingSound()
        {
            using var host = new Host();
            var plr = host.Client.EnterWorld();
            Assert.IsType<LanternItemAnchorController>(((AnimationManager)plr.AnimManager).HeadController);
            Assert.IsType<LanternItemAnchorController>(plr.TpAnimManager.HeadController);
            plr.RightHandItemSlot.Itemstack = new ItemStack(host.Block("lantern-up"));

            // A motion of 0.06 along Z stands for walking, and 20 frames at 1/60 s let the sway
            // build.
            plr.Pos.Motion.Z = 0.06;
            host.Client.Frames(20);

            Assert.True(Hand(plr, "RightHand").degOffZ > 5);
            // Only the hand that holds the lantern sways; the empty left hand keeps its roll and
            // yaw at 0.
            Assert.Equal(0f, Hand(plr, "LeftHand").degOffZ);
            Assert.Equal(0f, Hand(plr, "LeftHand").degOffY);
            Assert.True(plr.TpAnimManager.Animator.GetAttachmentPointPose("RightHand").CachedPose.degOffZ > 5);
            var sound = host.World.Sounds.First();
            Assert.Contains(sound.Params.Location.Path, new[] { "sounds/swing1", "sounds/swing2" });
            // The first three log entries show the sound starting at volume 0 and then fading up
            // to 0.2 over 0.06 s.
            Assert.Equal(new[] { "volume 0", "start", "fade to 0.2 in 0.06s" }, sound.Log.Take(3));
        }

        [Fact]
        public void WindSwaysTheHeldLanternOnlyOutdoors()
        {
            using var host = new Host();
            var plr = host.Client.EnterWorld();
            plr.Pos.Y = 4;
            plr.RightHandItemSlot.Itemstack = new ItemStack(host.Block("lantern-up"));
            // Wind of 0.6 on X and Z, with the player at Y 4 and nothing above, pushes the yaw
            // past -15 within 30 frames.
            host.World.Wind = new Vec3d(0.6, 0, 0.6);
            host.Client.Frames(30);
            // The right hand's yaw rests at -10 without wind.
            Assert.True(Hand(plr, "RightHand").degOffY < -15);

            // A plank block at Y 8 covers the player; after 120 frames the yaw is back within 0.5
            // of its windless -10.
            host.World.PlaceBlock("planks-oak", new BlockPos(0, 8, 0));
            host.Client.Frames(120);
            Assert.InRange(Hand(plr, "RightHand").degOffY, -10.5f, -9.5f);
        }

        [Fact]
        public void ArmTiltsTowardMouseMotion_EasesBack_LowersInImmersiveFirstPerson_SnapsAtCentre()
        {
            using var host = new Host();
            var plr = host.Client.EnterWorld();
            var input = host.Client.Input;
            plr.RightHandItemSlot.Itemstack = new ItemStack(host.Block("torch-basic-lit-up"));

            // Ten frames each turn the mouse yaw by 0.03, 0.3 in all, which tilts the right upper
            // arm by more than 2 degrees while the left arm stays at 0.
            for (int i = 0; i < 10; i++) { input.MouseYaw += 0.03f; host.Client.Frame(1 / 60f); }
            float tilted = Arm(plr, "UpperArmR").degOffY;
            Assert.True(tilted > 2);
            Assert.Equal(0f, Arm(plr, "UpperArmL").degOffY);
            // Thirty frames without mouse motion ease the tilt back toward 0 by at least half a
            // degree, without reaching 0.
            host.Client.Frames(30);
            Assert.InRange(Arm(plr, "UpperArmR").degOffY, 0.1f, tilted - 0.5f);

            // Immersive first-person mode lowers the arm to a roll of -30 degrees after one frame,
            // checked to three decimals.
            host.World.Player.ImmersiveFpMode = true;
            host.Client.Frame(1 / 60f);
            Assert.Equal(-30f, Arm(plr, "UpperArmR").degOffZ, 3);

            host.World.Player.ImmersiveFpMode = false;
            // Setting the mouse yaw equal to the body yaw puts it at the centre, where one frame
            // snaps both angles to exactly 0.
            input.MouseYaw = plr.BodyYaw;
            host.Client.Frame(1 / 60f);
            Assert.Equal(0f, Arm(plr, "UpperArmR").degOffY);
            Assert.Equal(0f, Arm(plr, "UpperArmR").degOffZ);
        }

        /// <summary>
        /// A shape with only the right upper arm element and no hand attachment points, so the
        /// controller finds no hand pose.
        /// </summary>
        private static readonly Shape NoHands = new Shape { Elements = new[] { new ShapeElement { Name = "UpperArmR" } } };

        [Fact]
        public void ControllerIsSkippedWithoutAHandPose_InstalledByTheRetry_NotReplaced_AndInstalledAgainAfterReload()
        {
            using var host = new Host();
            var client = host.Client;
            var plr = client.EnterWorld(withShape: false);
            // Sixty frames on NoHands leave the third-person manager without the anchor
            // controller.
            client.LoadPlayerShape(NoHands);
            client.Frames(60);
            Assert.IsNotType<LanternItemAnchorController>(plr.TpAnimManager.HeadController);

            // Loading the full player shape builds new managers with the default head controller.
            // Within 20 frames the mod's retry installs the anchor controller, and 60 more frames
            // keep that same instance.
            client.LoadPlayerShape();
            client.Frames(20);
            var installed = plr.TpAnimManager.HeadController;
            Assert.IsType<LanternItemAnchorController>(installed);
            client.Frames(60);
            Assert.Same(installed, plr.TpAnimManager.HeadController);

            // ReloadShapes rebuilds the managers and fires the event, and a new anchor controller
            // is in place before any frame runs.
            client.ReloadShapes();
            Assert.IsType<LanternItemAnchorController>(plr.TpAnimManager.HeadController);
            Assert.NotSame(installed, plr.TpAnimManager.HeadController);
        }

        [Fact]
        public void WithoutAHandPoseTheControllerWarnsOnce()
        {
            using var host = new Host();
            var plr = host.Client.EnterWorld(withShape: false);
            // The controller is built directly on a manager for NoHands, so two frames can show
            // that the warning is logged once and not once per frame.
            var am = new PlayerAnimationManager(new ClientAnimator(NoHands));
            var controller = new LanternItemAnchorController(am, plr, NoHands);

            controller.OnFrame(1 / 60f);
            controller.OnFrame(1 / 60f);

            Assert.Single(host.Client.Logger.Lines, l => l.StartsWith("[Warning]"));
        }
    }
}
