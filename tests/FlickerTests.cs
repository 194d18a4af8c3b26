using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace ImmersiveLanterns.Tests
{
    public class FlickerTests
    {
        private static List<byte[]> Sample(Host host, Block block, BlockPos pos, ItemStack stack, int frames = 90)
        {
            var samples = new List<byte[]>();
            for (int i = 0; i < frames; i++)
            {
                host.Client.Frame(1 / 60f);
                samples.Add(block.GetLightHsv(host.World.BlockAccessor, pos, stack));
            }
            return samples;
        }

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
                var samples = Sample(host, block, pos, null);
                var values = samples.Select(s => (int)s[2]).ToList();
                Assert.True(values.Distinct().Count() > 1, block.Code.Path + " does not flicker");
                Assert.InRange(values.Min(), 10, 13); // 14 x 0.75 = 10.5, truncated
                Assert.InRange(values.Max(), 13, 14);
                Assert.All(samples, s => Assert.Equal(block.LightHsv.Take(2), s.Take(2)));
            }
        }
    }
}
