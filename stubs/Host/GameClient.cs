// Stand-in for the game client, the host of the mod: it loads a mod's ModSystems, keeps the world, the
// player, input, settings, windows and sounds, and runs frames. Nothing renders, nothing moves by
// physics, and no asset is loaded beyond block type and shape JSON and finding a sound's file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace GameHost
{
    public class GameClient : ICoreClientAPI, IModLoader
    {
        public static readonly AssetLocation PlayerShape = new AssetLocation("game", "shapes/entity/player.json");

        /// <summary>Folder of asset domains: ASSETS/domain/path.</summary>
        public readonly string AssetsRoot;
        public readonly ClientWorld World;
        public readonly ClientEvents Event;
        public readonly ClientInput Input = new ClientInput();
        public readonly ClientGui Gui = new ClientGui();
        public readonly ClientSettings Settings;
        public readonly HostLogger Logger = new HostLogger();
        public readonly RoomRegistry Rooms = new RoomRegistry();
        public readonly List<ModSystem> Systems = new List<ModSystem>();
        public readonly Tesselator Tesselator = new Tesselator();

        private readonly Dictionary<string, Type> blockEntityClasses = new Dictionary<string, Type> { ["Lantern"] = typeof(BELantern) };
        private double elapsedMs;

        /// <param name="settings">The stores to start from, such as another client's; else empty ones.</param>
        /// <param name="startMs">The clock's start.</param>
        public GameClient(ClientSettings settings = null, string assetsRoot = null, long startMs = 0)
        {
            Settings = settings ?? new ClientSettings();
            AssetsRoot = assetsRoot ?? Path.Combine(AppContext.BaseDirectory, "assets");
            elapsedMs = startMs;
            World = new ClientWorld(this);
            Event = new ClientEvents(this);
            Systems.Add(Rooms);
        }

        public EnumAppSide Side => EnumAppSide.Client;
        public IModLoader ModLoader => this;
        public long InWorldEllapsedMilliseconds => (long)elapsedMs;
        IClientWorldAccessor ICoreClientAPI.World => World;
        IClientEventAPI ICoreClientAPI.Event => Event;
        IInputAPI ICoreClientAPI.Input => Input;
        ISettings ICoreClientAPI.Settings => Settings;
        IGuiAPI ICoreClientAPI.Gui => Gui;
        ILogger ICoreAPI.Logger => Logger;

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => Systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));

        public void RegisterBlockEntityClass(string className, Type blockentity) => blockEntityClasses[className] = blockentity;

        internal BlockEntity CreateBlockEntity(string className) => (BlockEntity)Activator.CreateInstance(blockEntityClasses[className]);

        public string AssetFile(AssetLocation location) => Path.Combine(AssetsRoot, location.Domain, location.Path);

        /// <summary>
        /// Loads the code mod built into the assembly, whose modinfo.json and assets lie beside it: makes a
        /// block from each assets/domain/blocktypes/*.json, creates every ModSystem in the assembly, calls
        /// Start on each, then StartClientSide on each.
        /// </summary>
        public void LoadMod(Assembly mod)
        {
            var dir = Path.GetDirectoryName(mod.Location);
            var info = JObject.Parse(File.ReadAllText(Path.Combine(dir, "modinfo.json")));
            foreach (var domain in Directory.GetDirectories(Path.Combine(dir, "assets")))
            {
                var blocktypes = Path.Combine(domain, "blocktypes");
                if (!Directory.Exists(blocktypes)) continue;
                foreach (var file in Directory.GetFiles(blocktypes, "*.json"))
                {
                    var type = JObject.Parse(File.ReadAllText(file));
                    var shape = (string)type["shape"]?["base"];
                    World.RegisterBlock(new Block
                    {
                        Code = new AssetLocation(Path.GetFileName(domain), (string)type["code"]),
                        EntityClass = (string)type["entityClass"],
                        Shape = shape == null ? null : new CompositeShape { Base = new AssetLocation(shape) }
                    });
                }
            }
            var systems = mod.GetTypes()
                .Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (ModSystem)Activator.CreateInstance(t)).ToList();
            Systems.AddRange(systems);
            foreach (var system in systems) system.Start(this);
            foreach (var system in systems) system.StartClientSide(this);
            Logger.Notification($"Loaded {info["type"]} mod {info["modid"]} with {systems.Count} mod systems");
        }

        /// <summary>Shuts down: disposes every mod system.</summary>
        public void Shutdown()
        {
            foreach (var system in Systems) system.Dispose();
        }

        /// <summary>Joins the world: the player appears, with or without its shape, then the level is finalized.</summary>
        public EntityPlayer EnterWorld(bool withShape = true)
        {
            var plr = new EntityPlayer { Api = this };
            World.Player = new ClientPlayer { Entity = plr };
            if (withShape) LoadPlayerShape();
            Event.FireLevelFinalize();
            return plr;
        }

        /// <summary>Gives the player its shape, by default the game's player shape, and builds both animation managers from it.</summary>
        public void LoadPlayerShape(Shape shape = null)
        {
            var plr = World.Player.Entity;
            shape ??= Shape.TryGet(this, PlayerShape);
            plr.Properties.Client.LoadedShapeForEntity = shape;
            plr.AnimManager = NewAnimManager(plr, shape);
            plr.TpAnimManager = NewAnimManager(plr, shape);
        }

        private static PlayerAnimationManager NewAnimManager(EntityPlayer plr, Shape shape)
        {
            var am = new PlayerAnimationManager(new ClientAnimator(shape));
            am.HeadController = new PlayerHeadController(am, plr, shape);
            return am;
        }

        /// <summary>Reloads shapes: the player's animation managers are built anew, then the event fires.</summary>
        public void ReloadShapes()
        {
            LoadPlayerShape();
            Event.FireReloadShapes();
        }

        /// <summary>
        /// One frame: the clock advances, due tick listeners and queued main-thread tasks run, block
        /// entities marked dirty are tesselated, then the player's animation managers and every
        /// rendered block entity animator run.
        /// </summary>
        public void Frame(float dt)
        {
            elapsedMs += dt * 1000.0;
            Event.RunTickListeners();
            Event.RunMainThreadTasks();
            World.Tesselate(Tesselator);

            var plr = World.Player?.Entity;
            foreach (var am in new[] { plr?.AnimManager as AnimationManager, plr?.TpAnimManager })
            {
                am?.HeadController?.OnFrame(dt);
                (am?.Animator as ClientAnimator)?.OnFrame(dt);
            }
            foreach (var be in World.BlockEntities.ToList())
            {
                var util = be.GetBehavior<BEBehaviorAnimatable>()?.animUtil;
                if (util?.renderer?.ShouldRender == true) util.animator?.OnFrame(dt);
            }
        }

        public void Frames(int count, float dt = 1 / 60f)
        {
            for (int i = 0; i < count; i++) Frame(dt);
        }
    }
}
