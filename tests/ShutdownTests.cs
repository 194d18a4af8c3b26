/*
 * Checks that disposing a Host tears the mod down. Event listeners, the open dialog and the
 * Harmony patches owned by the wall-sway id are all gone, and the lantern light stops flickering.
 * A second Host then builds a new window rather than reusing the old one.
 */
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Xunit;

namespace ImmersiveLanterns.Tests
{
    public class ShutdownTests
    {
        [Fact]
        public void DisposeDetachesEverythingRemovesThePatchesAndDropsTheWindow()
        {
            // The Host is disposed by hand, not through using, so the client can still be
            // inspected after shutdown.
            var host = new Host();
            var client = host.Client;
            client.EnterWorld();
            var pos = new BlockPos(1, 1, 1);
            client.World.PlaceBlock("lantern-up", pos);
            client.Input.Press(GlKeys.L);
            var window = client.Gui.OpenDialog;

            host.Dispose();

            Assert.Equal(0, client.Event.ListenerCount);
            Assert.False(client.Event.HasHandlers);
            Assert.Null(client.Gui.OpenDialog);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("immersivelanterns.wallsway.v1"));
            // Select is lazy, so the frames run while Assert.All enumerates; every one of the 30
            // frames must return the same unflickered brightness.
            var lights = Enumerable.Range(0, 30).Select(_ =>
            {
                client.Frame(1 / 60f);
                return host.Block("lantern-up").GetLightHsv(client.World.BlockAccessor, pos, null)[2];
            });
            Assert.All(lights, v => Assert.Equal(14, v));

            using var next = new Host();
            next.Client.Input.Press(GlKeys.L);
            Assert.NotNull(next.Client.Gui.OpenDialog);
            Assert.NotSame(window, next.Client.Gui.OpenDialog);
        }
    }
}
