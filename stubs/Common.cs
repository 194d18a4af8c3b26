// Stand-in for the game's API: mod systems, the core API, blocks, items, block entities and sounds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Imitates the game's common API: mod systems, the core API, assets, collectibles, blocks,
    /// item stacks, block entities with behaviours, and sound and animation parameters. Interfaces
    /// such as ICoreAPI and IBlockAccessor carry only a handful of the game's members. Classes are
    /// plain fields with little behaviour, and GetLightHsv returns the stored LightHsv bytes.
    /// </summary>
    public enum EnumAppSide { Server, Client, Universal }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IModLoader ModLoader { get; }
        ILogger Logger { get; }
        void RegisterBlockEntityClass(string className, Type blockentity);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface ILogger
    {
        void Warning(string message);
    }

    public interface IWorldAccessor
    {
        Random Rand { get; }
        IBlockAccessor BlockAccessor { get; }
        Block GetBlock(AssetLocation blockCode);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);
        void MarkBlockDirty(BlockPos pos);
        int GetRainMapHeightAt(int x, int z);
        Vec3d GetWindSpeedAt(Vec3d pos);
    }

    public interface IWorldChunk
    {
    }

    public enum EnumChunkDirtyReason { MarkedDirty }

    public class AssetLocation
    {
        public string Domain;
        public string Path;

        /// <summary>"domain:path", or a bare path in the game's domain.</summary>
        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath.IndexOf(':');
            Domain = i < 0 ? "game" : domainAndPath.Substring(0, i);
            Path = domainAndPath.Substring(i + 1);
        }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public AssetLocation CopyWithPathPrefixAndAppendixOnce(string prefix, string appendix)
            => new AssetLocation(Domain, (Path.StartsWith(prefix) ? "" : prefix) + Path + (Path.EndsWith(appendix) ? "" : appendix));

        public override string ToString() => Domain + ":" + Path;
    }

    public class CollectibleObject
    {
        public AssetLocation Code;
        public byte[] LightHsv = new byte[3];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }

    public class Block : CollectibleObject
    {
        /// <summary>Class name of the block entity that placing this block creates, if any.</summary>
        public string EntityClass;
        public CompositeShape Shape;
    }

    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX, rotateY, rotateZ;
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public JsonObject ItemAttributes;

        public ItemStack(CollectibleObject collectible) { Collectible = collectible; }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();

        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

        public virtual void Initialize(ICoreAPI api) { Api = api; }

        /// <summary>Returns true when the block entity drew the block itself, false for the default mesh.</summary>
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => false;
    }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public JsonObject properties;

        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

        public virtual void Initialize(ICoreAPI api, JsonObject properties) { }
    }

    public enum EnumSoundType { Sound }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool RelativePosition, ShouldLoop, DisposeOnFinish;
        public float Volume = 1f, Pitch = 1f, ReferenceDistance = 3f, Range = 32f;
        public EnumSoundType SoundType;
        public Vec3f Position;

        public SoundParams(AssetLocation location) { Location = location; }
    }

    public class AnimationMetaData
    {
        public string Animation, Code;
        public float AnimationSpeed = 1f, EaseInSpeed = 1f, EaseOutSpeed = 1f;
    }
}
