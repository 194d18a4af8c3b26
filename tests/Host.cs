using System;
using System.Linq;
using System.Reflection;
using GameHost;
using ImmersiveLanterns;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Xunit;

// The mod keeps static state and patches the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImmersiveLanterns.Tests
{
    /// <summary>A client with the mod started, as the game starts it; disposing shuts it down.</summary>
    internal sealed class Host : IDisposable
    {
        private static readonly Assembly Mod = typeof(ModSystemImmersiveLanterns).Assembly;

        // The tuning statics as the mod starts them, put back before each client.
        private static readonly (FieldInfo Field, object Value)[] Tuning =
            new[] { typeof(ModSystemImmersiveLanterns.FlickerGetLightHsvPatch), Mod.GetType("ImmersiveLanterns.LanternWallWindPatch") }
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .Select(f => (f, f.GetValue(null))).ToArray();

        // Each client's clock starts after every earlier one, as the mod's sound throttle is static.
        private static long clock;

        public readonly GameClient Client;

        public Host(ClientSettings settings = null, string assetsRoot = null)
        {
            foreach (var (field, value) in Tuning) field.SetValue(null, value);
            clock += 100_000_000;
            Client = new GameClient(settings, assetsRoot, clock);
            Client.LoadMod(Mod);
        }

        public ClientWorld World => Client.World;

        public Block Block(string code) => World.GetBlock(new AssetLocation(code));

        public void Dispose() => Client.Shutdown();
    }
}
