// Stand-in for the game's API: the game's own lantern and torch blocks, the lantern block entity, the
// animatable behaviour with its animation util, and the room registry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockTorch : Block
    {
    }

    public class BlockLantern : Block
    {
        /// <summary>The lantern's own light, without the base method.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }

    public class BELantern : BlockEntity
    {
        public string material = "copper";
        public string lining = "plain";
        public string glass = "quartz";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ICoreAPI api) => base.Initialize(api);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => false;
    }

    public class BEBehaviorAnimatable : BlockEntityBehavior
    {
        public BlockEntityAnimationUtil animUtil;

        public BEBehaviorAnimatable(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            animUtil = new BlockEntityAnimationUtil(api, Blockentity);
        }
    }

    public class BlockEntityAnimationUtil
    {
        protected BlockEntity be;
        public ClientAnimator animator;
        public BEAnimatableRenderer renderer;

        public BlockEntityAnimationUtil(ICoreAPI api, BlockEntity be) { this.be = be; }

        /// <summary>Builds the animator for the shape and a renderer that holds the shape's textures, looked up in texSource.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void InitializeAnimator(string cacheDictKey, Shape shape, ITexPositionSource texSource, Vec3f rotationDeg)
        {
            animator = new ClientAnimator(shape);
            renderer = new BEAnimatableRenderer();
            foreach (var code in shape.Textures.Keys) renderer.Textures[code] = texSource[code];
        }

        public bool StartAnimation(AnimationMetaData meta) => animator != null && animator.StartAnimation(meta);
    }

    public class BEAnimatableRenderer
    {
        /// <summary>While true, the host runs the animator every frame.</summary>
        public bool ShouldRender;
        public readonly SortedDictionary<string, TextureAtlasPosition> Textures = new SortedDictionary<string, TextureAtlasPosition>();
    }

    public class Room
    {
        public int ExitCount;
    }

    /// <summary>The host declares rooms as boxes of blocks, each with its exit count.</summary>
    public class RoomRegistry : ModSystem
    {
        private readonly List<(BlockPos Min, BlockPos Max, Room Room)> rooms = new List<(BlockPos, BlockPos, Room)>();

        public void DeclareRoom(BlockPos min, BlockPos max, int exitCount) => rooms.Add((min, max, new Room { ExitCount = exitCount }));

        public Room GetRoomForPosition(BlockPos pos)
        {
            foreach (var (min, max, room) in rooms)
            {
                if (pos.X >= min.X && pos.X <= max.X && pos.Y >= min.Y && pos.Y <= max.Y && pos.Z >= min.Z && pos.Z <= max.Z) return room;
            }
            return null;
        }
    }
}
