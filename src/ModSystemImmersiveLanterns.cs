/*
 * Client-side entry point that installs Harmony patches, keeps a lantern-holding controller
 * attached to the local player's animation managers, and makes light sources pulse.
 * StartClientSide publishes the API through ClientCapi, loads saved flicker settings, and applies
 * every Harmony-annotated class in the assembly. It then wires level, tick, shape-reload and chunk
 * events and patches GetLightHsv by hand. Dispose detaches those handlers and removes this mod's
 * patches. The nested FlickerGetLightHsvPatch scales each light's brightness byte by a sine wave
 * whose period is redrawn at random, with one range for lanterns and one for everything else.
 */
using HarmonyLib;
using System;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ImmersiveLanterns
{
    public class ModSystemImmersiveLanterns : ModSystem
    {
        private ICoreClientAPI capi;
        private Harmony harmony;
        /// <summary>
        /// -1 marks no listener registered, so Dispose knows whether to unregister.
        /// </summary>
        private long retryTickListenerId = -1L;
        /// <summary>
        /// Guards SetupFlickerPatching against patching GetLightHsv twice.
        /// </summary>
        private bool flickerPatched = false;
        /// <summary>
        /// Kept in a field so the same delegate can be removed in Dispose.
        /// </summary>
        private Action reloadShapesHandler;
        /// <summary>
        /// UnpatchAll in Dispose removes only patches made under this id.
        /// </summary>
        private static readonly string HarmonyId = "immersivelanterns.wallsway.v1";
 
        internal static ICoreClientAPI ClientCapi { get; private set; }
 
        public override void StartClientSide(ICoreClientAPI api)
        {
            this.capi = api;
            // Must be set before ApplySavedFlickerSettings, whose resample calls return early
            // while ClientCapi is null.
            ClientCapi = api;
            ApplySavedFlickerSettings(api);
 
            harmony = new Harmony(HarmonyId);
            harmony.PatchAll(typeof(ModSystemImmersiveLanterns).Assembly);
 
            capi.Event.LevelFinalize += OnLevelFinalize;
 
            // Retries every 250 ms, because the player entity or its animator may not exist yet
            // when the level finalizes; Install is a no-op once the controller is in place.
            retryTickListenerId = capi.Event.RegisterGameTickListener(_ => TryInstallController(capi.World.Player?.Entity), 250);
            // A shape reload can rebuild the animation managers, so the controller is reinstalled
            // afterwards.
            reloadShapesHandler = () => TryInstallController(capi.World.Player?.Entity);
            capi.Event.ReloadShapes += reloadShapesHandler;
            capi.Event.ChunkDirty += LanternWallWindPatch.OnChunkDirty;
 
            SetupFlickerPatching();
        }
 
        public override void StartServerSide(ICoreServerAPI sapi)
        {
        }
 
        public override void Dispose()
        {
            if (capi != null)
            {
                capi.Event.LevelFinalize -= OnLevelFinalize;
                if (retryTickListenerId >= 0)
                {
                    capi.Event.UnregisterGameTickListener(retryTickListenerId);
                    retryTickListenerId = -1;
                }
                if (reloadShapesHandler != null)
                {
                    capi.Event.ReloadShapes -= reloadShapesHandler;
                    reloadShapesHandler = null;
                }
                capi.Event.ChunkDirty -= LanternWallWindPatch.OnChunkDirty;
            }
            if (harmony != null)
            {
                // Exceptions from unpatching are swallowed so shutdown continues and the remaining
                // cleanup still runs.
                try { harmony.UnpatchAll(HarmonyId); } catch { }
                harmony = null;
            }
            FlickeringLightsConfigDialog.Reset();
        }
 
        private void OnLevelFinalize()
        {
            TryInstallController(capi.World.Player?.Entity);
        }
 
        /// <summary>
        /// Called from level finalize, the tick listener and shape reloads; any exception is
        /// swallowed, so a failed attempt simply retries on the next tick.
        /// </summary>
        private void TryInstallController(EntityPlayer plr)
        {
            try
            {
                if (plr == null) return;
                void Install(AnimationManager am)
                {
                    // Both checks keep installation idempotent and wait until the animator exists.
                    if (am == null || am.Animator == null) return;
                    if (am.HeadController is LanternItemAnchorController) return;
                    var shape = plr.Properties?.Client?.LoadedShapeForEntity;
                    if (shape == null) return;
                    // Installs only when the skeleton has at least one of a RightHand or LeftHand
                    // attachment point or an ItemAnchor pose.
                    if (am.Animator.GetAttachmentPointPose("RightHand") == null
                        && am.Animator.GetAttachmentPointPose("LeftHand") == null
                        && am.Animator.GetPosebyName("ItemAnchor", StringComparison.InvariantCultureIgnoreCase) == null)
                        return;
                    am.HeadController = new LanternItemAnchorController(am, plr, shape);
                }
 
                // Covers both the first-person manager, when it is a PlayerAnimationManager, and
                // the third-person one.
                Install(plr.AnimManager as PlayerAnimationManager);
                Install(plr.TpAnimManager);
            }
            catch { }
        }
 
        private void SetupFlickerPatching()
        {
            if (flickerPatched || capi == null || harmony == null) return;
            new FlickeringLightsInputHandler(capi);

            // Resolved by exact signature, so the postfix receives the same parameters as the
            // patched method.
            var getLightHsvMethod = AccessTools.Method(typeof(CollectibleObject), "GetLightHsv", new Type[] { typeof(IBlockAccessor), typeof(BlockPos), typeof(ItemStack) });
            var postfix = new HarmonyMethod(typeof(FlickerGetLightHsvPatch), nameof(FlickerGetLightHsvPatch.Postfix));

            harmony.Patch(getLightHsvMethod, postfix: postfix);

            var blockLanternType = typeof(BlockLantern);
            // Patched separately because a postfix on the base method only runs where the base
            // method itself executes.
            var mGetLightHsv = AccessTools.Method(blockLanternType, "GetLightHsv", new Type[] { typeof(IBlockAccessor), typeof(BlockPos), typeof(ItemStack) });
            if (mGetLightHsv != null)
                harmony.Patch(mGetLightHsv, postfix: postfix);

            flickerPatched = true;
        }
 
        private void ApplySavedFlickerSettings(ICoreClientAPI api)
        {
            FlickerGetLightHsvPatch.TorchMinFactor = api.Settings.Float.Get("flickeringlights-torchMinFactor", FlickerGetLightHsvPatch.TorchMinFactor);
            FlickerGetLightHsvPatch.TorchMaxFactor = api.Settings.Float.Get("flickeringlights-torchMaxFactor", FlickerGetLightHsvPatch.TorchMaxFactor);
            // Cycle bounds are stored as doubles but saved as floats here; the lantern cycle keys
            // below are read as ints, which truncates fractional milliseconds.
            FlickerGetLightHsvPatch.TorchCycleMinMs = api.Settings.Float.Get("flickeringlights-torchCycleMinMs", (float)FlickerGetLightHsvPatch.TorchCycleMinMs);
            FlickerGetLightHsvPatch.TorchCycleMaxMs = api.Settings.Float.Get("flickeringlights-torchCycleMaxMs", (float)FlickerGetLightHsvPatch.TorchCycleMaxMs);
            FlickerGetLightHsvPatch.LanternMinFactor = api.Settings.Float.Get("flickeringlights-lanternMinFactor", FlickerGetLightHsvPatch.LanternMinFactor);
            FlickerGetLightHsvPatch.LanternMaxFactor = api.Settings.Float.Get("flickeringlights-lanternMaxFactor", FlickerGetLightHsvPatch.LanternMaxFactor);
            FlickerGetLightHsvPatch.LanternCycleMinMs = api.Settings.Int.Get("flickeringlights-cycleMinMs", (int)FlickerGetLightHsvPatch.LanternCycleMinMs);
            FlickerGetLightHsvPatch.LanternCycleMaxMs = api.Settings.Int.Get("flickeringlights-cycleMaxMs", (int)FlickerGetLightHsvPatch.LanternCycleMaxMs);
            // Redraws both periods so the loaded bounds take effect at once instead of after the
            // current cycle.
            FlickerGetLightHsvPatch.ForceResampleTorchCycle();
            FlickerGetLightHsvPatch.ForceResampleLanternCycle();
        }

        public static class FlickerGetLightHsvPatch
        {
            /// <summary>
            /// One generator and one set of timing fields serve every light, so all lanterns share
            /// one phase, as do all torches.
            /// </summary>
            private static readonly System.Random _rnd = new System.Random();

            public static float TorchMinFactor = 0.75f;
            public static float TorchMaxFactor = 1.0f;
            public static double TorchCycleMinMs = 100;
            public static double TorchCycleMaxMs = 300;

            /// <summary>
            /// Static initializers run in textual order, so _rnd and the torch bounds above are
            /// already set here. Because the next shuffle time starts at 0, the first Postfix call
            /// redraws the period anyway.
            /// </summary>
            private static double _torchCycleMs = RandomTorchCycle();
            private static double _nextTorchShuffleMs = 0;

            /// <summary>
            /// Uniform in [min, max); with the defaults this is 100 to 300 ms.
            /// </summary>
            private static double RandomTorchCycle()
                => TorchCycleMinMs + _rnd.NextDouble() * (TorchCycleMaxMs - TorchCycleMinMs);

            public static float LanternMinFactor = 0.75f;
            public static float LanternMaxFactor = 1.0f;
            public static double LanternCycleMinMs = 500;
            public static double LanternCycleMaxMs = 1000;

            private static double _lanternCycleMs = RandomLanternCycle();
            private static double _nextLanternShuffleMs = 0;

            private static double RandomLanternCycle()
                => LanternCycleMinMs + _rnd.NextDouble() * (LanternCycleMaxMs - LanternCycleMinMs);

            public static void ForceResampleTorchCycle()
            {
                var capi = ModSystemImmersiveLanterns.ClientCapi;
                if (capi == null) return;
                _torchCycleMs = RandomTorchCycle();
                // Schedules the next redraw one full period from now.
                _nextTorchShuffleMs = capi.InWorldEllapsedMilliseconds + _torchCycleMs;
            }

            public static void ForceResampleLanternCycle()
            {
                var capi = ModSystemImmersiveLanterns.ClientCapi;
                if (capi == null) return;
                _lanternCycleMs = RandomLanternCycle();
                _nextLanternShuffleMs = capi.InWorldEllapsedMilliseconds + _lanternCycleMs;
            }

            public static void Postfix(ref byte[] __result, IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack)
            {
                // Expects hue, saturation and value in the first three bytes; anything shorter is
                // left untouched.
                if (__result == null || __result.Length < 3) return;

                byte h = __result[0];
                byte s = __result[1];
                int v = __result[2];

                bool isLantern = false;

                // Evaluate stack if present (Held item)
                string stackCode = stack?.Collectible?.Code?.Path?.ToLowerInvariant();
                // A held stack decides first. If there is no stack code, or it doesn't match, the
                // block at pos is checked instead, and a lookup failure leaves the light on the
                // torch curve.
                if (stackCode != null && (stackCode.Contains("lantern") || stackCode.Contains("candle") || stackCode.Contains("lamp")))
                {
                    isLantern = true;
                }
                else
                {
                    // Evaluate block if present (Placed item)
                    try
                    {
                        Block block = blockAccessor.GetBlock(pos);
                        string blockCode = block?.Code?.Path?.ToLowerInvariant();
                        if (blockCode != null && (blockCode.Contains("lantern") || blockCode.Contains("candle") || blockCode.Contains("lamp")))
                        {
                            isLantern = true;
                        }
                    }
                    catch { }
                }

                var capi = ModSystemImmersiveLanterns.ClientCapi;
                if (capi == null) return;

                double ms = capi.InWorldEllapsedMilliseconds;
                float factor;

                if (isLantern)
                {
                    // The period is redrawn only after it has elapsed, so the phase restarts from
                    // a new cycle length at each shuffle.
                    if (ms >= _nextLanternShuffleMs)
                    {
                        _lanternCycleMs = RandomLanternCycle();
                        _nextLanternShuffleMs = ms + _lanternCycleMs;
                    }
                    double t = (ms % _lanternCycleMs) / _lanternCycleMs;
                    // Maps sin into 0..1 and then into min..max. For example, with a cycle of 800
                    // ms at ms 1000, t is 0.25, sin is 1 and the factor is 1.0; at t 0.75 sin is
                    // -1 and the factor is 0.75.
                    factor = LanternMinFactor + (LanternMaxFactor - LanternMinFactor) * (0.5f * (float)(Math.Sin(t * 2.0 * Math.PI) + 1.0));
                }
                else
                {
                    if (ms >= _nextTorchShuffleMs)
                    {
                        _torchCycleMs = RandomTorchCycle();
                        _nextTorchShuffleMs = ms + _torchCycleMs;
                    }
                    double t = (ms % _torchCycleMs) / _torchCycleMs;
                    factor = TorchMinFactor + (TorchMaxFactor - TorchMinFactor) * (0.5f * (float)(Math.Sin(t * 2.0 * Math.PI) + 1.0));
                }

                // Truncates toward zero: V 14 times 0.75 gives 10. The clamp then caps the result,
                // so V 20 at factor 1.0 becomes 15.
                int newV = (int)(v * factor);
                newV = Math.Clamp(newV, 0, 15);

                // A new array is returned rather than writing into __result, so the array the
                // original method returned is never altered.
                __result = new byte[] { h, s, (byte)newV };
            }
        }
    }
}
