/*
 * Places a wind chime, runs frames and reads the poses of its five chime elements to check their
 * motion in wind and in calm air. In wind the block keeps only its idle animation while each chime
 * tilts on its own. In calm air the chimes stay near rest but slowly turn.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace ImmersiveLanterns.Tests
{
    public class WindChimeTests
    {
        /// <summary>
        /// Collects the poses named chime1 to chime5, in that order.
        /// </summary>
        private static ElementPose[] Chimes(BlockEntity be)
        {
            var animator = be.GetBehavior<BEBehaviorAnimatable>().animUtil.animator;
            return Enumerable.Range(1, 5).Select(i => animator.GetPosebyName("chime" + i)).ToArray();
        }

        [Fact]
        public void PlacedWindChimeStartsIdleAndEachChimeSwaysOnItsOwnInTheWind()
        {
            using var host = new Host();
            host.World.Wind = new Vec3d(0.6, 0, 0.3);
            var chime = host.World.PlaceBlock("immersivelanterns:windchime", new BlockPos(1, 5, 1));
            Assert.IsType<BlockEntityWindChime>(chime);
            host.Client.Frames(90);

            Assert.Equal(new[] { "idle" }, chime.GetBehavior<BEBehaviorAnimatable>().animUtil.animator.ActiveAnimationCodes);
            var poses = Chimes(chime);
            Assert.All(poses, p => Assert.True(Math.Abs(p.degOffZ) > 3));
            // All five X offsets being different shows that the chimes are not driven by one
            // shared value.
            Assert.Equal(5, poses.Select(p => p.degOffX).Distinct().Count());
        }

        [Fact]
        public void CalmChimesOnlyJitterAndSwingYawSlowly()
        {
            using var host = new Host();
            var chime = host.World.PlaceBlock("immersivelanterns:windchime", new BlockPos(1, 5, 1));
            host.Client.Frames(30);
            // Yaw is sampled after 30 frames and again after 90 more; the arrays must differ,
            // showing the chimes keep turning in calm air.
            var first = Chimes(chime).Select(p => p.degOffY).ToArray();
            host.Client.Frames(90);

            Assert.All(Chimes(chime), p =>
            {
                Assert.InRange(p.degOffX, -3.5f, 3.5f);
                Assert.InRange(p.degOffZ, -3.5f, 3.5f);
                // The yaw range is twice the tilt range, so calm chimes may turn further than they
                // tip.
                Assert.InRange(p.degOffY, -7f, 7f);
            });
            Assert.NotEqual(first, Chimes(chime).Select(p => p.degOffY).ToArray());
        }
    }
}
