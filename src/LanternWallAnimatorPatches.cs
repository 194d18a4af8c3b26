/*
 * Turns wall and ceiling lanterns on the client into animated block entities that play the
 * lanternwalltilt animation. A postfix on lantern initialization makes sure each lantern carries
 * an animatable behavior, and two prefixes on tessellation then replace the static mesh with an
 * animator. The first tessellation of a lantern queues one main-thread task. That task loads the
 * lantern's shape, builds a texture source from its material, lining and glass, initializes the
 * animator, hands it to LanternWallWindPatch and starts the animation. Per-lantern progress is
 * kept in a weak table, so entries go away with the block entity.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveLanterns
{
    [HarmonyPatch]
    internal static class LanternWallAnimatorPatches
    {
        /// <summary>
        /// Started gates the one-time scheduling of the init task; Key records which animator key
        /// was last initialized, so a changed key forces re-initialization.
        /// </summary>
        private sealed class AnimState { public bool Started; public string Key = ""; }
        /// <summary>
        /// Keyed weakly by block entity, so state is dropped when the lantern is collected. Both
        /// tessellation prefixes share it, so a lantern schedules its init task at most once,
        /// whichever prefix reaches it first.
        /// </summary>
        private static readonly ConditionalWeakTable<BELantern, AnimState> State = new();

        /// <summary>
        /// Runs after BELantern.Initialize, so the lantern's own behaviors are already initialized;
        /// a behavior added here must be initialized by hand.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BELantern), nameof(BELantern.Initialize))]
        private static void EnsureAnimBehavior(BELantern __instance, ICoreAPI api)
        {
            // Animation is purely visual, so the server keeps vanilla lanterns.
            if (api.Side != EnumAppSide.Client) return;
            // Skips lanterns whose block JSON already declares the behavior, which also avoids
            // adding it twice on re-initialization.
            if (__instance.GetBehavior<BEBehaviorAnimatable>() != null) return;
            var beha = new BEBehaviorAnimatable(__instance)
            {
                properties = new JsonObject(new JObject())
            };
            __instance.Behaviors.Add(beha);
            // Initialize sets up animUtil, which the tessellation prefixes require; without it
            // they fall back to vanilla rendering.
            beha.Initialize(api, beha.properties);
        }

        /// <summary>
        /// Covers both wall and ceiling shapes; anything else, or a lantern without animUtil,
        /// returns true and tessellates normally.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BELantern), nameof(BELantern.OnTesselation))]
        private static bool AnimateWall(BELantern __instance, ITerrainMeshPool mesher, ITesselatorAPI tesselator, ref bool __result)
        {
            if (__instance.Api == null || __instance.Api.Side != EnumAppSide.Client) return true;
            string basePath = __instance.Block?.Shape?.Base?.Path ?? "";
            if (!basePath.Contains("lantern/wall") && !basePath.Contains("lantern/ceiling")) return true;

            var beha = __instance.GetBehavior<BEBehaviorAnimatable>();
            var animUtil = beha?.animUtil;
            if (animUtil == null) return true;

            var capi = (ICoreClientAPI)__instance.Api;
            // Returns the existing state for this lantern or creates a fresh one with Started
            // false and an empty Key.
            var st = State.GetOrCreateValue(__instance);

            // Unique per variant and position. For example, material brass, lining plain, glass
            // quartz at 10,64,-3 gives "lantern-wall-brass-plain-quartz-pos10_64_-3".
            string key = $"lantern-wall-{__instance.material}-{__instance.lining}-{__instance.glass}-pos{__instance.Pos.X}_{__instance.Pos.Y}_{__instance.Pos.Z}";

            // Only the first tessellation schedules work; later calls, including those caused by
            // MarkBlockDirty below, just suppress the static mesh.
            if (!st.Started)
            {
                st.Started = true;
                var pos = __instance.Pos.Copy();

                // Deferred to the main thread, where the block entity is looked up again by a
                // copied position. The lantern may be gone or replaced by then, and each check
                // below quietly aborts in that case.
                capi.Event.EnqueueMainThreadTask(() =>
                {
                    if (capi.World.BlockAccessor.GetBlockEntity(pos) is not BELantern lant) return;

                    string br = lant.Block?.Shape?.Base?.Path ?? "";
                    if (!br.Contains("lantern/wall") && !br.Contains("lantern/ceiling")) return;

                    var beBeh = lant.GetBehavior<BEBehaviorAnimatable>();
                    var util  = beBeh?.animUtil;
                    if (util == null) return;

                    var animLoc = lant.Block.Shape.Base
                        .CopyWithPathPrefixAndAppendixOnce("shapes/", ".json");
                    var shape = Shape.TryGet(capi, animLoc);
                    if (shape == null) return;

                    var block = (BlockLantern)lant.Block;
                    var texSrc = new LanternTexSource(capi, tesselator, block,
                                                      lant.material, lant.lining, lant.glass);
                    var rotOrigin = new Vec3f(lant.Block.Shape.rotateX,
                                              lant.Block.Shape.rotateY,
                                              lant.Block.Shape.rotateZ);

                    // The key compared here is the one captured when the task was queued, so a
                    // lantern that already has an animator under the same key keeps it.
                    if (util.animator == null || util.renderer == null || st.Key != key)
                    {
                        util.InitializeAnimator(key, shape, texSrc, rotOrigin);
                        LanternWallWindPatch.Register(util.animator, lant);
                        st.Key = key;
                    }

                    util.StartAnimation(new AnimationMetaData
                    {
                        Animation = "lanternwalltilt", Code = "lanternwalltilt",
                        AnimationSpeed = 1f, EaseInSpeed = 1f, EaseOutSpeed = 1f
                    });
                    // The renderer only draws once ShouldRender is set, and marking the block
                    // dirty makes the chunk retessellate with the static mesh skipped.
                    if (util.renderer != null) util.renderer.ShouldRender = true;
                    capi.World.BlockAccessor.MarkBlockDirty(pos);
                }, "immLanterns-WallInit");
            }

            // Returning true from OnTesselation tells the tesselator to skip the block's default
            // mesh, and returning false from the prefix skips the vanilla method, so only the
            // animator draws the lantern.
            __result = true;
            return false;
        }

        /// <summary>
        /// Same flow as AnimateWall, restricted to ceiling shapes, with its own key prefix and task
        /// name. Because the state table is shared, a ceiling lantern already started by
        /// AnimateWall is not scheduled again.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BELantern), nameof(BELantern.OnTesselation))]
        private static bool AnimateCeiling(BELantern __instance, ITerrainMeshPool mesher, ITesselatorAPI tesselator, ref bool __result)
        {
            if (__instance.Api == null || __instance.Api.Side != EnumAppSide.Client) return true;
            string basePath = __instance.Block?.Shape?.Base?.Path ?? "";
            if (!basePath.Contains("lantern/ceiling")) return true;

            var beha = __instance.GetBehavior<BEBehaviorAnimatable>();
            var animUtil = beha?.animUtil;
            if (animUtil == null) return true;

            var capi = (ICoreClientAPI)__instance.Api;
            var st = State.GetOrCreateValue(__instance);

            string key = $"lantern-ceiling-{__instance.material}-{__instance.lining}-{__instance.glass}-pos{__instance.Pos.X}_{__instance.Pos.Y}_{__instance.Pos.Z}";

            if (!st.Started)
            {
                st.Started = true;
                var pos = __instance.Pos.Copy();

                capi.Event.EnqueueMainThreadTask(() =>
                {
                    if (capi.World.BlockAccessor.GetBlockEntity(pos) is not BELantern lant) return;

                    string br = lant.Block?.Shape?.Base?.Path ?? "";
                    if (!br.Contains("lantern/ceiling")) return;

                    var beBeh = lant.GetBehavior<BEBehaviorAnimatable>();
                    var util  = beBeh?.animUtil;
                    if (util == null) return;

                    var animLoc = lant.Block.Shape.Base
                        .CopyWithPathPrefixAndAppendixOnce("shapes/", ".json");
                    var shape = Shape.TryGet(capi, animLoc);
                    if (shape == null) return;

                    var block = (BlockLantern)lant.Block;
                    var texSrc = new LanternTexSource(capi, tesselator, block,
                                                      lant.material, lant.lining, lant.glass);
                    var rotOrigin = new Vec3f(lant.Block.Shape.rotateX,
                                              lant.Block.Shape.rotateY,
                                              lant.Block.Shape.rotateZ);

                    if (util.animator == null || util.renderer == null || st.Key != key)
                    {
                        util.InitializeAnimator(key, shape, texSrc, rotOrigin);
                        LanternWallWindPatch.Register(util.animator, lant);
                        st.Key = key;
                    }

                    util.StartAnimation(new AnimationMetaData
                    {
                        Animation = "lanternwalltilt", Code = "lanternwalltilt",
                        AnimationSpeed = 1f, EaseInSpeed = 1f, EaseOutSpeed = 1f
                    });
                    if (util.renderer != null) util.renderer.ShouldRender = true;
                    capi.World.BlockAccessor.MarkBlockDirty(pos);
                }, "immLanterns-CeilInit");
            }

            __result = true;
            return false;
        }

        /// <summary>
        /// Maps the shape's texture codes onto the lantern's variant textures, drawing glass
        /// textures from the matching glass block.
        /// </summary>
        private sealed class LanternTexSource : ITexPositionSource
        {
            private readonly ITexPositionSource blockSource;
            private readonly ITexPositionSource glassSource;
            private readonly string mat, lining;

            public LanternTexSource(ICoreClientAPI capi, ITesselatorAPI tesselator,
                                    BlockLantern block, string material, string lining, string glass)
            {
                blockSource = tesselator.GetTextureSource(block);
                // A null glass falls back to the quartz glass block; the animator reads that
                // block's "material" texture for the glass faces.
                glassSource = tesselator.GetTextureSource(capi.World.GetBlock(new AssetLocation("glass-" + (glass ?? "quartz"))));
                mat     = string.IsNullOrEmpty(material) ? "copper" : material;
                this.lining = string.IsNullOrEmpty(lining) ? "plain" : lining;
            }

            public Size2i AtlasSize => blockSource.AtlasSize;

            /// <summary>
            /// For example, material "" and lining "plain" resolve to copper, so "lining" and
            /// "material" both use the copper texture, and "material-deco" uses "deco-copper";
            /// unknown codes pass through to the lantern block's own source.
            /// </summary>
            public TextureAtlasPosition this[string textureCode] => textureCode switch
            {
                "material"      => blockSource[mat],
                "material-deco" => blockSource["deco-" + mat],
                "lining"        => blockSource[lining == "plain" ? mat : lining],
                "glass"         => glassSource["material"],
                _               => blockSource[textureCode]
            };
        }
    }
}
