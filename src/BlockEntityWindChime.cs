/*
 * Gives a wind chime block entity a client-side animator built from the block's own shape and
 * hands it to WindChimeWindPatch, which sways the chime elements each frame. Initialize makes sure
 * an animatable behavior exists. OnTesselation builds or rebuilds the animator when needed and
 * starts the idle animation once per animator.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace ImmersiveLanterns
{
    public class BlockEntityWindChime : BlockEntity
    {
        /// <summary>
        /// Holds the key of the current animator and whether idle has been started on it, so
        /// tesselation can tell when to rebuild or restart.
        /// </summary>
        private readonly AnimState st = new AnimState();

        private sealed class AnimState
        {
            public bool Started;
            public string Key = "";
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // Animation runs only on the client, so the server never gets the behavior added here.
            if (api.Side != EnumAppSide.Client) return;

            var beh = GetBehavior<BEBehaviorAnimatable>();
            // If the block definition attached no animatable behavior, one is created with empty
            // properties, added, and initialized by hand.
            if (beh == null)
            {
                beh = new BEBehaviorAnimatable(this)
                {
                    properties = new JsonObject(new JObject())
                };
                Behaviors.Add(beh);
                beh.Initialize(api, beh.properties);
            }
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            // Every early exit returns false; true is returned only once the animator is set up
            // and idle is running.
            if (Api?.Side != EnumAppSide.Client) return false;

            var block = Block;
            var beh = GetBehavior<BEBehaviorAnimatable>();
            var animUtil = beh?.animUtil;
            if (block == null || animUtil == null) return false;

            var capi = (ICoreClientAPI)Api;

            var shapeLoc = block.Shape?.Base?.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json");
            if (shapeLoc == null) return false;

            var shape = Shape.TryGet(capi, shapeLoc);
            if (shape == null) return false;

            var typeKey = block.Code?.Path ?? "windchime";
            // The key combines block code and position, e.g. path "windchime" at 10,64,-3 gives
            // "windchime-windchime-pos10_64_-3".
            var key = $"windchime-{typeKey}-pos{Pos.X}_{Pos.Y}_{Pos.Z}";

            // Rebuilds when the animator or renderer is missing or the key changed, and clears
            // Started so idle is started again on the new animator.
            bool needInit = animUtil.animator == null || animUtil.renderer == null || st.Key != key;
            if (needInit)
            {
                var tex = tesselator.GetTextureSource(block, 0, false);
                var bs = block.Shape;
                var shapeRot = new Vec3f(bs.rotateX, bs.rotateY, bs.rotateZ);

                animUtil.InitializeAnimator(key, shape, tex, shapeRot);

                // Maps the new animator to this entity so the patch's per-frame prefix can find
                // it.
                WindChimeWindPatch.Register(animUtil.animator, this);

                st.Key = key;
                st.Started = false;
            }

            if (!st.Started)
            {
                animUtil.StartAnimation(new AnimationMetaData
                {
                    Animation = "idle",
                    Code = "idle",
                    AnimationSpeed = 1f,
                    EaseInSpeed = 1,
                    EaseOutSpeed = 1
                });

                if (animUtil.renderer != null)
                    animUtil.renderer.ShouldRender = true;

                st.Started = true;
            }

            return true;
        }
    }
}
