/*
 * Places wall, ceiling and room-enclosed lanterns in a simulated world, advances frames and reads
 * the Base1 element's pose to check how the lanterns swing in wind, in calm and indoors.
 * Closed-room and calm lanterns may only turn around the yaw axis, while wind adds a tilt around
 * Z. One test reads the swing patch's private per-lantern state by reflection to watch yaw targets
 * flip. The sound tests count played and failed swing sounds to check the distance limit, the
 * global spacing and the retry back-off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace ImmersiveLanterns.Tests
{
    public class WallLanternTests
    {
        /// <summary>
        /// Horizontal wind vector used wherever a test needs the lanterns to swing.
        /// </summary>
        private static readonly Vec3d Windy = new Vec3d(0.6, 0, 0.3);

        /// <summary>
        /// Returns null when the block entity has no animatable behavior, which makes Base1 throw
        /// instead of failing an assertion.
        /// </summary>
        private static BlockEntityAnimationUtil Util(BlockEntity be) => be.GetBehavior<BEBehaviorAnimatable>()?.animUtil;

        private static ElementPose Base1(BlockEntity be) => Util(be).animator.GetPosebyName("Base1");

        [Fact]
        public void WallAndCeilingLanternsBuildTheirAnimatorAndSwingInTheWind()
        {
            using var host = new Host();
            host.World.Wind = Windy;
            // The material is set before any frame runs, and the texture checks below expect it in
            // every brass-based slot.
            var wall = (BELantern)host.World.PlaceBlock("lantern-wall", new BlockPos(1, 5, 1));
            wall.material = "brass";
            var ceiling = host.World.PlaceBlock("lantern-ceiling", new BlockPos(3, 5, 1));
            // Two frames are enough for both lanterns to have an animator and renderer in place;
            // the swing itself is checked only after 60 more.
            host.Client.Frames(2);

            foreach (var be in new BlockEntity[] { wall, ceiling })
            {
                // Ceiling lanterns run the same single wall-tilt animation code as wall lanterns.
                Assert.Equal(new[] { "lanternwalltilt" }, Util(be).animator.ActiveAnimationCodes);
                Assert.True(Util(be).renderer.ShouldRender);
            }
            Assert.Equal("lantern-wall/brass", Util(wall).renderer.Textures["material"].Texture);
            Assert.Equal("lantern-wall/deco-brass", Util(wall).renderer.Textures["material-deco"].Texture);
            Assert.Equal("lantern-wall/brass", Util(wall).renderer.Textures["lining"].Texture);
            Assert.Equal("glass-quartz/material", Util(wall).renderer.Textures["glass"].Texture);

            host.Client.Frames(60);
            Assert.All(new[] { wall, ceiling }, be => Assert.True(Math.Abs(Base1(be).degOffZ) > 3));
        }

        [Fact]
        public void ClosedRoomTurnsSlowlyOnly_CalmOutdoorsSwingsYaw_WindTilts()
        {
            using var host = new Host();
            var world = host.World;
            var closed = world.PlaceBlock("lantern-wall", new BlockPos(1, 5, 1));
            var open = world.PlaceBlock("lantern-wall", new BlockPos(10, 5, 1));
            // The two rooms differ only in the last argument. The checks below expect the lantern
            // at x=1 to be held still apart from a small yaw, and the one at x=10 to tilt like an
            // outdoor lantern.
            host.Client.Rooms.DeclareRoom(new BlockPos(0, 4, 0), new BlockPos(2, 7, 2), 0);
            host.Client.Rooms.DeclareRoom(new BlockPos(9, 4, 0), new BlockPos(11, 7, 2), 1);
            // This lantern sits outside both declared rooms, and no wind is set yet, so it shows
            // the calm outdoor behavior.
            var calm = world.PlaceBlock("lantern-wall", new BlockPos(20, 5, 1));
            host.Client.Frames(120);

            // In calm air both tilt offsets must be exactly zero, while the yaw must have moved
            // but stay within 25 degrees.
            Assert.Equal((0f, 0f), (Base1(calm).degOffX, Base1(calm).degOffZ));
            Assert.InRange(Math.Abs(Base1(calm).degOffY), 0.01f, 25f);

            world.Wind = Windy;
            host.Client.Frames(60);
            Assert.Equal((0f, 0f), (Base1(closed).degOffX, Base1(closed).degOffZ));
            // Even in wind the closed-room lantern keeps zero tilt and turns at most 5 degrees.
            Assert.InRange(Math.Abs(Base1(closed).degOffY), 0.01f, 5f);
            Assert.True(Math.Abs(Base1(open).degOffZ) > 3);
            Assert.True(Math.Abs(Base1(calm).degOffZ) > 3);
        }

        // The lantern's swing state as the patch keeps it.
        private static float YawTarget(BlockEntity be)
        {
            // The mod's assembly is found through BlockEntityWindChime, a type it defines, so the
            // internal patch class can be looked up by name.
            var patch = typeof(BlockEntityWindChime).Assembly.GetType("ImmersiveLanterns.LanternWallWindPatch");
            object states = patch.GetField("States", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // TryGetValue's out parameter comes back in args[1]; if the lantern has no state entry
            // it stays null and the field read throws.
            var args = new object[] { be, null };
            states.GetType().GetMethod("TryGetValue").Invoke(states, args);
            return (float)args[1].GetType().GetField("YawTarget").GetValue(args[1]);
        }

        [Fact]
        public void ReachedYawTargetFlipsOnceAndHolds_InAClosedRoomAndInCalm()
        {
            using var host = new Host();
            var closed = host.World.PlaceBlock("lantern-wall", new BlockPos(1, 5, 1));
            host.Client.Rooms.DeclareRoom(new BlockPos(0, 4, 0), new BlockPos(2, 7, 2), 0);
            var calm = host.World.PlaceBlock("lantern-wall", new BlockPos(20, 5, 1));
            // Three frames let both lanterns register their swing state before the first yaw
            // target is read.
            host.Client.Frames(3);

            var lanterns = new[] { closed, calm };
            var flips = lanterns.Select(_ => new List<int>()).ToArray();
            var last = lanterns.Select(YawTarget).ToArray();
            // 400 steps of 0.25 s simulate 100 s of swinging.
            for (int frame = 0; frame < 400; frame++)
            {
                host.Client.Frame(0.25f);
                for (int i = 0; i < lanterns.Length; i++)
                {
                    float target = YawTarget(lanterns[i]);
                    // Math.Sign returns 0 for zero, so a target landing exactly on zero also
                    // counts as a change.
                    if (Math.Sign(target) != Math.Sign(last[i])) flips[i].Add(frame);
                    last[i] = target;
                }
            }
            Assert.All(flips, f =>
            {
                Assert.NotEmpty(f);
                // Each lantern must flip at least once, and consecutive flips must be more than 4
                // frames (over one second) apart. So a reached target flips once and then holds
                // rather than toggling every frame.
                Assert.All(f.Zip(f.Skip(1), (a, b) => b - a), gap => Assert.True(gap > 4, gap + " frames"));
            });
        }

        [Fact]
        public void ChunkChangeRefreshesTheIndoorAnswer()
        {
            using var host = new Host();
            host.World.Wind = Windy;
            var lantern = host.World.PlaceBlock("lantern-wall", new BlockPos(1, 5, 1));
            host.Client.Frames(30);
            // Declaring the room does not by itself change the lantern's answer: after 30 more
            // frames it still tilts.
            host.Client.Rooms.DeclareRoom(new BlockPos(0, 4, 0), new BlockPos(2, 7, 2), 0);
            host.Client.Frames(30);
            Assert.NotEqual(0f, Base1(lantern).degOffZ);

            // Placing a block in the same chunk makes the lantern re-evaluate; one frame later its
            // tilt is zero, as for a closed room.
            host.World.PlaceBlock("planks-oak", new BlockPos(1, 8, 1));
            host.Client.Frames(1);
            Assert.Equal(0f, Base1(lantern).degOffZ);
        }

        [Fact]
        public void SwingSoundsPlayOnlyWithinTenBlocksOfThePlayer()
        {
            using var host = new Host();
            var plr = host.Client.EnterWorld();
            host.World.Wind = new Vec3d(1.5, 0, 1.5);
            host.World.PlaceBlock("lantern-wall", new BlockPos(0, 5, 0));
            // 10.5 blocks from the lantern's centre (0.5, 5.5, 0.5), then 9.5 blocks.
            plr.Pos.X = 11; plr.Pos.Y = 5.5; plr.Pos.Z = 0.5;
            host.Client.Frames(180);
            Assert.Empty(host.World.Sounds);

            plr.Pos.X = 10;
            host.Client.Frames(180);
            // At 9.5 blocks at least one swing sound plays, positioned at the lantern's centre and
            // started.
            Assert.NotEmpty(host.World.Sounds);
            var sound = host.World.Sounds[0];
            Assert.Equal((0.5f, 5.5f, 0.5f), (sound.Params.Position.X, sound.Params.Position.Y, sound.Params.Position.Z));
            Assert.Contains("start", sound.Log);
        }

        [Fact]
        public void OneSwingSoundAtATimeAcrossAllLanterns()
        {
            using var host = new Host();
            host.Client.EnterWorld();
            host.World.Wind = new Vec3d(1.5, 0, 1.5);
            // Four adjacent lanterns in the same wind would each be free to start a sound in the
            // same frame if there were no shared spacing.
            for (int x = 0; x < 4; x++) host.World.PlaceBlock("lantern-wall", new BlockPos(x, 1, 2));
            host.Client.Frames(300);

            var starts = host.World.Sounds.Select(s => s.LoadedAtMs).ToList();
            Assert.True(starts.Count > 5);
            // Sounds are ordered by load time, and each consecutive pair must be at least 250 ms
            // apart across all lanterns.
            Assert.All(starts.Zip(starts.Skip(1), (a, b) => b - a), gap => Assert.True(gap >= 250, gap + " ms"));
        }

        [Fact]
        public void SwingSoundsBackOffWhileTheyFailToLoad()
        {
            // Assets without the mod's sounds.
            string assets = Path.Combine(Path.GetTempPath(), "immersivelanterns-nosounds");
            // Only the game domain is copied, and File.Copy overwrites, so later runs can reuse
            // the folder.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "assets", "game"), "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(assets, "game", Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "assets", "game"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
            using var host = new Host(assetsRoot: assets);
            host.Client.EnterWorld();
            host.World.Wind = new Vec3d(1.5, 0, 1.5);
            host.World.PlaceBlock("lantern-wall", new BlockPos(0, 1, 2));
            host.Client.Frames(60 * 10);

            var fails = host.World.FailedSoundLoads;
            // Over 600 frames the load must fail between 3 and 6 times, neither retrying every
            // frame nor giving up at once.
            Assert.InRange(fails.Count, 3, 6);
            // The required gap doubles with each failure: 250 << 1 is 500 ms, then 1000 ms, then
            // 2000 ms.
            for (int i = 1; i < fails.Count; i++) Assert.True(fails[i] - fails[i - 1] >= 250 << i, $"gap {i}: {fails[i] - fails[i - 1]} ms");
        }
    }
}
