/*
 * Checks the flicker the mod applies through Block.GetLightHsv: over frames, the value byte of a
 * placed lantern or torch moves between its min and max factors times the base of 14, while hue
 * and saturation pass through. Settings with equal min and max factors make the value exact, so
 * the factor each block kind gets and the clamp to 15 can be checked. Every test builds its own
 * Host, which resets the mod's tuning statics first.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;

namespace ImmersiveLanterns.Tests
{
    public class FlickerTests
    {
        [Fact]
        public void LanternAndTorchLightPulseBetweenTheirFactors()
        {
            using var host = new Host();
            var lanternPos = new BlockPos(1, 1, 1);
            var torchPos = new BlockPos(3, 1, 1);
            host.World.PlaceBlock("lantern-up", lanternPos);
            host.World.PlaceBlock("torch-basic-lit-up", torchPos);

            foreach (var (block, pos) in new[] { (host.Block("lantern-up"), lanternPos), (host.Block("torch-basic-lit-up"), torchPos) })
            {
                var samples = new List<byte[]>();
                // 90 frames of 1/60 s give 1.5 s of game clock, with one sample taken after each
                // frame and no held stack.
                for (int i = 0; i < 90; i++)
                {
                    host.Client.Frame(1 / 60f);
                    samples.Add(block.GetLightHsv(host.World.BlockAccessor, pos, null));
                }
                var values = samples.Select(s => (int)s[2]).ToList();
                // At least two distinct values across the 90 samples show that the light moves at
                // all.
                Assert.True(values.Distinct().Count() > 1, block.Code.Path + " does not flicker");
                Assert.InRange(values.Min(), 10, 13); // 14 x 0.75 = 10.5, truncated
                Assert.InRange(values.Max(), 13, 14);
                // Only the value byte may change: the first two bytes, hue and saturation, must
                // equal the block's own LightHsv in every sample.
                Assert.All(samples, s => Assert.Equal(block.LightHsv.Take(2), s.Take(2)));
            }
        }

        /// <summary>
        /// Sets each kind's min and max factor to the same number, so the flicker has no range and
        /// every frame gives the same value; the client starts from these stores.
        /// </summary>
        private static ClientSettings Factors(float lantern, float torch)
        {
            var settings = new ClientSettings();
            foreach (var (kind, factor) in new[] { ("lantern", lantern), ("torch", torch) })
            {
                settings.Float.Set($"flickeringlights-{kind}MinFactor", factor, true);
                settings.Float.Set($"flickeringlights-{kind}MaxFactor", factor, true);
            }
            return settings;
        }

        [Fact]
        public void HeldStackComesBeforeTheBlock_LanternCandleAndLampAgainstTorch()
        {
            // Lantern factors give 14 x 0.5 = 7, torch factors 14 x 1 = 14.
            using var host = new Host(Factors(0.5f, 1f));
            var world = host.World;
            foreach (var code in new[] { "candle", "oillamp-up" })
                world.RegisterBlock(new Block { Code = new AssetLocation(code), LightHsv = new byte[] { 1, 2, 14 } });
            var lanternPos = new BlockPos(1, 1, 1);
            var torchPos = new BlockPos(2, 1, 1);
            var candlePos = new BlockPos(3, 1, 1);
            var lampPos = new BlockPos(4, 1, 1);
            world.PlaceBlock("lantern-up", lanternPos);
            world.PlaceBlock("torch-basic-lit-up", torchPos);
            world.PlaceBlock("candle", candlePos);
            world.PlaceBlock("oillamp-up", lampPos);
            host.Client.Frame(1 / 60f);
            var lantern = host.Block("lantern-up");
            var torch = host.Block("torch-basic-lit-up");
            // Reads only the value byte; a null held block means no ItemStack is passed.
            byte Value(Block b, BlockPos pos, CollectibleObject held) => b.GetLightHsv(world.BlockAccessor, pos, held == null ? null : new ItemStack(held))[2];

            // A lantern held at the torch's position still gives the lantern's 14 x 0.5 = 7.
            Assert.Equal(7, Value(lantern, torchPos, lantern));
            // A torch queried at the lantern's position with a torch held also gives 7, while at
            // its own position it gives the torch's 14.
            Assert.Equal(7, Value(torch, lanternPos, torch));
            Assert.Equal(14, Value(torch, torchPos, torch));
            // With neither a position nor a stack, the torch keeps its own factor: 14 x 1 = 14.
            Assert.Equal(14, Value(torch, null, null));
            // Candle and oil lamp, registered with base value 14 and queried with nothing held,
            // take the lantern factor: 14 x 0.5 = 7.
            Assert.Equal(7, Value(host.Block("candle"), candlePos, null));
            Assert.Equal(7, Value(host.Block("oillamp-up"), lampPos, null));
        }

        [Fact]
        public void ValueIsClampedTo15AndHueAndSaturationPassThrough()
        {
            using var host = new Host(Factors(2f, 2f));
            var pos = new BlockPos(1, 1, 1);
            host.World.PlaceBlock("lantern-up", pos);
            host.Client.Frame(1 / 60f);

            // With both factors set to 2, the value 14 x 2 = 28 is clamped to 15, and hue 8 and
            // saturation 5 come back unchanged.
            Assert.Equal(new byte[] { 8, 5, 15 }, host.Block("lantern-up").GetLightHsv(host.World.BlockAccessor, pos, null));
        }
    }
}
