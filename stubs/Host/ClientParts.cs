// Stand-in for the game client's parts: the world with its blocks, block entities, rain map, wind and
// sounds; the player; events, tick listeners and main-thread tasks; hotkeys and the mouse; windows;
// the logger; and the tesselator's texture sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GameHost
{
    /// <summary>
    /// Imitates the client's world and services for a host that calls them directly. The world
    /// keeps blocks and block entities by position. It creates block entities through the client
    /// when a block is placed, collects dirty positions for Tesselate to hand to each entity's
    /// OnTesselation, and records loaded and failed sounds. The event part runs interval tick
    /// listeners and queued tasks when the host asks, and fires the three events itself. Input,
    /// windows, logging, texture sources and sounds keep what they are given so the host can
    /// inspect it.
    /// </summary>
    public class ClientWorld : IClientWorldAccessor, IBlockAccessor
    {
        private readonly GameClient client;
        private readonly Dictionary<string, Block> blocksByCode = new Dictionary<string, Block>();
        private readonly Dictionary<(int X, int Y, int Z), Block> blocks = new Dictionary<(int, int, int), Block>();
        private readonly Dictionary<(int X, int Y, int Z), BlockEntity> blockEntities = new Dictionary<(int, int, int), BlockEntity>();
        private readonly HashSet<(int X, int Y, int Z)> dirty = new HashSet<(int, int, int)>();

        /// <summary>The wind everywhere, as the host sets it.</summary>
        public Vec3d Wind = new Vec3d(0, 0, 0);
        /// <summary>Every sound that loaded, in order.</summary>
        public readonly List<LoadedSound> Sounds = new List<LoadedSound>();
        /// <summary>The clock's time of each sound that could not be loaded.</summary>
        public readonly List<long> FailedSoundLoads = new List<long>();
        public ClientPlayer Player;

        public ClientWorld(GameClient client)
        {
            this.client = client;
            // The game's own blocks that the scenes use.
            RegisterBlock(new BlockLantern { Code = new AssetLocation("lantern-up"), EntityClass = "Lantern", LightHsv = new byte[] { 8, 5, 14 } });
            RegisterBlock(new BlockLantern { Code = new AssetLocation("lantern-wall"), EntityClass = "Lantern", LightHsv = new byte[] { 8, 5, 14 }, Shape = new CompositeShape { Base = new AssetLocation("block/lantern/wall") } });
            RegisterBlock(new BlockLantern { Code = new AssetLocation("lantern-ceiling"), EntityClass = "Lantern", LightHsv = new byte[] { 8, 5, 14 }, Shape = new CompositeShape { Base = new AssetLocation("block/lantern/ceiling") } });
            RegisterBlock(new BlockTorch { Code = new AssetLocation("torch-basic-lit-up"), LightHsv = new byte[] { 4, 2, 14 } });
            RegisterBlock(new Block { Code = new AssetLocation("glass-quartz") });
            RegisterBlock(new Block { Code = new AssetLocation("planks-oak") });
        }

        /// <summary>
        /// Seeded with 1, so runs repeat the same random sequence, unlike the game's world random.
        /// </summary>
        public Random Rand { get; } = new Random(1);
        public IBlockAccessor BlockAccessor => this;
        IClientPlayer IClientWorldAccessor.Player => Player;
        public IEnumerable<BlockEntity> BlockEntities => blockEntities.Values;

        private static (int, int, int) Key(BlockPos pos) => (pos.X, pos.Y, pos.Z);

        public void RegisterBlock(Block block) => blocksByCode[block.Code.ToString()] = block;

        public Block GetBlock(AssetLocation blockCode) => blocksByCode.TryGetValue(blockCode.ToString(), out var b) ? b : null;

        public Block GetBlock(BlockPos pos) => blocks.TryGetValue(Key(pos), out var b) ? b : null;

        public BlockEntity GetBlockEntity(BlockPos position) => blockEntities.TryGetValue(Key(position), out var be) ? be : null;

        /// <summary>
        /// Places the registered block of that code. Where the block names an entity class, its block
        /// entity is created through the class registry and initialized. The block is marked for
        /// tesselation and its chunk reported dirty.
        /// </summary>
        public BlockEntity PlaceBlock(string code, BlockPos pos)
        {
            var block = GetBlock(new AssetLocation(code)) ?? throw new ArgumentException("No block " + code);
            blocks[Key(pos)] = block;
            BlockEntity be = null;
            if (block.EntityClass != null)
            {
                be = client.CreateBlockEntity(block.EntityClass);
                be.Api = client;
                be.Pos = pos.Copy();
                be.Block = block;
                blockEntities[Key(pos)] = be;
                be.Initialize(client);
            }
            MarkBlockDirty(pos);
            // The chunk argument reaches handlers as null here; the game passes the chunk itself.
            client.Event.FireChunkDirty(new Vec3i(pos.X >> 5, pos.Y >> 5, pos.Z >> 5));
            return be;
        }

        public void MarkBlockDirty(BlockPos pos) => dirty.Add(Key(pos));

        internal void Tesselate(Tesselator tesselator)
        {
            var due = dirty.ToList();
            dirty.Clear();
            foreach (var key in due)
            {
                if (blockEntities.TryGetValue(key, out var be)) be.OnTesselation(tesselator, tesselator);
            }
        }

        /// <summary>The height of the highest placed block in the column, 0 where there is none.</summary>
        public int GetRainMapHeightAt(int x, int z)
            => blocks.Keys.Where(k => k.X == x && k.Z == z).Select(k => k.Y).DefaultIfEmpty(0).Max();

        public Vec3d GetWindSpeedAt(Vec3d pos) => new Vec3d(Wind.X, Wind.Y, Wind.Z);

        /// <summary>A sound whose file sounds/NAME.ogg lies in its domain's assets, else null.</summary>
        public ILoadedSound LoadSound(SoundParams param)
        {
            var file = client.AssetFile(param.Location.CopyWithPathPrefixAndAppendixOnce("sounds/", ".ogg"));
            if (!File.Exists(file))
            {
                FailedSoundLoads.Add(client.InWorldEllapsedMilliseconds);
                return null;
            }
            var sound = new LoadedSound(param, client.InWorldEllapsedMilliseconds);
            Sounds.Add(sound);
            return sound;
        }
    }

    public class ClientPlayer : IClientPlayer
    {
        public EntityPlayer Entity { get; set; }
        public bool ImmersiveFpMode { get; set; }
    }

    public class ClientEvents : IClientEventAPI
    {
        private sealed class Listener
        {
            public Action<float> Handler;
            public int IntervalMs;
            public long LastMs;
        }

        private readonly GameClient client;
        private readonly Dictionary<long, Listener> listeners = new Dictionary<long, Listener>();
        private readonly Queue<Action> tasks = new Queue<Action>();
        private long nextListenerId = 1;

        public ClientEvents(GameClient client) { this.client = client; }

        public event Action LevelFinalize;
        public event Action ReloadShapes;
        public event ChunkDirtyDelegate ChunkDirty;

        public int ListenerCount => listeners.Count;
        public bool HasHandlers => LevelFinalize != null || ReloadShapes != null || ChunkDirty != null;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            listeners[nextListenerId] = new Listener { Handler = onGameTick, IntervalMs = millisecondInterval, LastMs = client.InWorldEllapsedMilliseconds };
            return nextListenerId++;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);

        /// <summary>
        /// The code argument is ignored; tasks run in the order queued.
        /// </summary>
        public void EnqueueMainThreadTask(Action action, string code) => tasks.Enqueue(action);

        internal void RunTickListeners()
        {
            long now = client.InWorldEllapsedMilliseconds;
            foreach (var (id, l) in listeners.ToList())
            {
                if (!listeners.ContainsKey(id) || now - l.LastMs < l.IntervalMs) continue;
                float dt = (now - l.LastMs) / 1000f;
                l.LastMs = now;
                l.Handler(dt);
            }
        }

        /// <summary>Runs the tasks queued before this call; tasks that they queue wait for the next frame.</summary>
        internal void RunMainThreadTasks()
        {
            for (int n = tasks.Count; n > 0; n--) tasks.Dequeue()();
        }

        public void FireLevelFinalize() => LevelFinalize?.Invoke();

        public void FireReloadShapes() => ReloadShapes?.Invoke();

        public void FireChunkDirty(Vec3i chunkCoord) => ChunkDirty?.Invoke(chunkCoord, null, EnumChunkDirtyReason.MarkedDirty);
    }

    public class ClientInput : IInputAPI
    {
        public readonly Dictionary<string, (GlKeys Key, string Name)> HotKeys = new Dictionary<string, (GlKeys, string)>();
        private readonly Dictionary<string, Func<KeyCombination, bool>> handlers = new Dictionary<string, Func<KeyCombination, bool>>();

        public float MouseYaw { get; set; }
        public float MousePitch { get; set; }
        public bool MouseGrabbed { get; set; } = true;

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type) => HotKeys[hotkeyCode] = (key, name);

        public void SetHotKeyHandler(string hotkeyCode, Func<KeyCombination, bool> handler) => handlers[hotkeyCode] = handler;

        /// <summary>A key press reaches the handler of every hotkey on that key; true when one handled it.</summary>
        public bool Press(GlKeys key)
        {
            bool handled = false;
            foreach (var (code, hotkey) in HotKeys)
            {
                if (hotkey.Key == key && handlers.TryGetValue(code, out var handler)) handled |= handler(new KeyCombination { KeyCode = (int)key });
            }
            return handled;
        }
    }

    public class ClientGui : IGuiAPI
    {
        public readonly List<GuiDialog> Dialogs = new List<GuiDialog>();

        /// <summary>
        /// The dialog name and bounds are ignored, and each call returns a new empty composer.
        /// </summary>
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer();

        public void RegisterDialog(params GuiDialog[] dialogs) => Dialogs.AddRange(dialogs);

        public GuiDialogGeneric OpenDialog => Dialogs.OfType<GuiDialogGeneric>().FirstOrDefault(d => d.IsOpened());

        private IEnumerable<GuiElement> Shown => OpenDialog?.SingleComposer?.Elements ?? Enumerable.Empty<GuiElement>();

        /// <summary>Clicks the open window's button with that text; false where there is none.</summary>
        public bool Click(string buttonText)
            => Shown.FirstOrDefault(e => e.Kind == "button" && e.Text == buttonText)?.OnClick() ?? false;

        /// <summary>Moves the open window's slider of that key to the value, which its handler gets.</summary>
        public bool Slide(string key, int value)
        {
            if (Slider(key) is not GuiElementSlider slider) return false;
            slider.Value = value;
            return slider.OnNewValue(value);
        }

        public GuiElementSlider Slider(string key) => Shown.OfType<GuiElementSlider>().FirstOrDefault(s => s.Key == key);

        public void CloseByTitleBar() => Shown.First(e => e.Kind == "title").OnClose();

        /// <summary>What the open window shows, one element a line.</summary>
        public IEnumerable<string> Describe() => Shown.Select(e => e.ToString());
    }

    public class HostLogger : ILogger
    {
        public readonly List<string> Lines = new List<string>();

        public void Warning(string message) => Log("Warning", message);

        public void Notification(string message) => Log("Notification", message);

        private void Log(string level, string message)
        {
            Lines.Add($"[{level}] {message}");
            Console.WriteLine($"[{level}] {message}");
        }
    }

    public class Tesselator : ITesselatorAPI, ITerrainMeshPool
    {
        /// <summary>
        /// altTextureNumber and returnNullWhenMissing are ignored, so every code resolves and null
        /// is never returned.
        /// </summary>
        public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false)
            => new BlockTextures(block?.Code?.Path ?? "unknown");

        /// <summary>Answers any texture code with a position that names the block and the code.</summary>
        private sealed class BlockTextures : ITexPositionSource
        {
            private readonly string blockCode;

            public BlockTextures(string blockCode) { this.blockCode = blockCode; }

            /// <summary>
            /// A fixed 2048 by 2048 size, whatever the textures.
            /// </summary>
            public Size2i AtlasSize => new Size2i { Width = 2048, Height = 2048 };

            public TextureAtlasPosition this[string textureCode] => new TextureAtlasPosition { Texture = blockCode + "/" + textureCode };
        }
    }

    /// <summary>A sound that keeps what was done to it; fades end at once.</summary>
    public class LoadedSound : ILoadedSound
    {
        public readonly SoundParams Params;
        public readonly long LoadedAtMs;
        public readonly List<string> Log = new List<string>();
        public float Volume;

        public LoadedSound(SoundParams param, long loadedAtMs) { Params = param; LoadedAtMs = loadedAtMs; Volume = param.Volume; }

        public bool IsDisposed { get; private set; }

        public void Start() => Log.Add("start");

        public void Stop() => Log.Add("stop");

        public void Dispose() { IsDisposed = true; Log.Add("dispose"); }

        public void SetVolume(float val) { Volume = val; Log.Add($"volume {val:0.##}"); }

        public void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded)
        {
            Volume = (float)newVolume;
            Log.Add($"fade to {newVolume:0.##} in {duration:0.##}s");
            onFaded?.Invoke(this);
        }

        public void FadeOut(float duration, Action<ILoadedSound> onFadedOut)
        {
            Volume = 0;
            Log.Add($"fade out in {duration:0.##}s");
            onFadedOut?.Invoke(this);
        }

        public override string ToString() => $"{Params.Location.Path} at pitch {Params.Pitch:0.00}: {string.Join(", ", Log)}";
    }
}
