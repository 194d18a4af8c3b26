// Plays the game's part for the mod: starts a client on the built mod, builds a small scene, runs
// frames while the player walks, jumps and turns, uses the settings window, and prints what each job
// produced. Then it shuts the mod down.
// Start: dotnet run --project example
using System;
using System.Linq;
using GameHost;
using ImmersiveLanterns;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

// Drives the built mod through the host's GameClient and prints what comes out. The scene is a
// wall lantern outdoors, a ceiling lantern inside a declared room, a placed torch, and a lantern
// and torch in the player's hands. Each section reads results back from a different place: light
// bytes from GetLightHsv, poses from the animators, animation codes and textures from the block
// entities, loaded sounds from the world, and sliders and saved values from the GUI and settings
// stores. The sections run in the order 1, 2, 4, 5, 6, 7, 3, 8, on one world whose clock and state
// carry over from section to section.
var settings = new ClientSettings();
// A value saved by an earlier session: lanterns dim to half at the low point of their pulse.
settings.Float.Set("flickeringlights-lanternMinFactor", 0.5f, true);

var client = new GameClient(settings);
client.LoadMod(typeof(ModSystemImmersiveLanterns).Assembly);

var plr = client.EnterWorld();
// The player stands at (10.5, 4, 12.5), a few blocks from the wall lantern and the torch.
plr.Pos.X = 10.5; plr.Pos.Y = 4; plr.Pos.Z = 12.5;
var world = client.World;
var ba = world.BlockAccessor;

var wallPos = new BlockPos(10, 6, 10);
// This position lies inside the room box declared below (27..33, 3..8, 27..33, bounds inclusive),
// so a room lookup finds a room here; the wall lantern at (10, 6, 10) lies outside every declared
// room.
var ceilingPos = new BlockPos(30, 6, 30);
var chimePos = new BlockPos(12, 6, 10);
var torchPos = new BlockPos(14, 4, 10);
// PlaceBlock returns the block entity created for the block's entity class "Lantern". The cast
// throws if the class registered under that name is not a BELantern.
var wall = (BELantern)world.PlaceBlock("lantern-wall", wallPos);
wall.material = "brass"; wall.glass = "quartz";
world.PlaceBlock("lantern-ceiling", ceilingPos);
// The room has an exit count of 0, which is why the lantern in it is labelled "in a closed room"
// further down.
client.Rooms.DeclareRoom(new BlockPos(27, 3, 27), new BlockPos(33, 8, 33), 0);
// The torch block names no entity class, so PlaceBlock returns null here and the result is not
// kept.
world.PlaceBlock("torch-basic-lit-up", torchPos);

// "lantern-up" has no shape in the host's registry and is used only as a held item.
var lantern = world.GetBlock(new AssetLocation("lantern-up"));
var torch = world.GetBlock(new AssetLocation("torch-basic-lit-up"));
plr.RightHandItemSlot.Itemstack = new ItemStack(lantern);
plr.LeftHandItemSlot.Itemstack = new ItemStack(torch);
world.Wind = new Vec3d(0.6, 0, 0.3);

// Takes the third byte of the HSV array, which is the light level; the host registers both
// lanterns and the torch with 14. A held item is queried with a null position and its stack; a
// placed block is queried with its position and a null stack.
string Light(CollectibleObject c, BlockPos pos, ItemStack stack) => c.GetLightHsv(ba, pos, stack)[2].ToString();
string Pose(ElementPose p) => $"Y {p.degOffY,6:0.0} Z {p.degOffZ,6:0.0} X {p.degOffX,6:0.0}";
// Gives null, rather than throwing, when the block entity has no animatable behaviour or the
// behaviour has no animation util yet.
AnimatorBase Animator(BlockEntity be) => be.GetBehavior<BEBehaviorAnimatable>()?.animUtil?.animator;

Console.WriteLine("== 1. Flicker and 2. saved settings: light value byte (base 14) over time");
Console.WriteLine("   ms     held lantern  wall lantern  torch block  held torch");
for (int i = 0; i < 8; i++)
{
    client.Frames(6);
    Console.WriteLine($"   {client.InWorldEllapsedMilliseconds,5}  {Light(lantern, null, plr.RightHandItemSlot.Itemstack),12}  {Light(lantern, wallPos, null),12}  {Light(torch, torchPos, null),11}  {Light(torch, null, plr.LeftHandItemSlot.Itemstack),10}");
}

Console.WriteLine("\n== 4. Held lantern sway and 5. arm tilt (first-person animation manager)");
// The cast throws if the first-person manager is an IAnimationManager of some other class.
var fp = (AnimationManager)plr.AnimManager;
// Prints runtime type names, so any subclass installed in place of the plain PlayerHeadController
// shows up here.
Console.WriteLine($"   head controllers: first person {fp.HeadController.GetType().Name}, third person {plr.TpAnimManager.HeadController.GetType().Name}");
void Report(string what)
{
    // GetAttachmentPointPose returns null for a code the shape lacks, and reading CachedPose then
    // throws, so the player shape must have RightHand and LeftHand points. Each pose shown is that
    // of the element holding the point.
    Console.WriteLine($"   {what,-22} right hand {Pose(fp.Animator.GetAttachmentPointPose("RightHand").CachedPose)} | left hand {Pose(fp.Animator.GetAttachmentPointPose("LeftHand").CachedPose)}");
    Console.WriteLine($"   {"",-22} right arm  {Pose(fp.Animator.GetPosebyName("UpperArmR"))} | left arm  {Pose(fp.Animator.GetPosebyName("UpperArmL"))}");
}
// Forward motion is set again before each of the 30 frames of 1/60 s, which makes half a second of
// walking.
for (int i = 0; i < 30; i++) { plr.Pos.Motion.Z = 0.06; client.Frame(1 / 60f); }
Report("walking forward");
plr.OnGround = false;
// With OnGround false, the player rises at 0.15 for 10 frames and then falls at -0.15 for 10
// frames.
for (int i = 0; i < 20; i++) { plr.Pos.Motion.Y = i < 10 ? 0.15 : -0.15; client.Frame(1 / 60f); }
plr.OnGround = true; plr.Pos.Motion.Y = 0;
Report("jumping and falling");
plr.Pos.Motion.Z = 0;
// Over 20 frames this adds 0.6 to the mouse yaw and 0.2 to the pitch.
for (int i = 0; i < 20; i++) { client.Input.MouseYaw += 0.03f; client.Input.MousePitch += 0.01f; client.Frame(1 / 60f); }
Report("turning the mouse");
world.Player.ImmersiveFpMode = true;
client.Frames(10);
Report("immersive first person");
world.Player.ImmersiveFpMode = false;
// Setting the view yaw equal to the body yaw and the pitch to 0 lines the view up with the body
// again.
client.Input.MouseYaw = plr.BodyYaw; client.Input.MousePitch = 0;
client.Frames(2);
Report("view back at centre");
// Sounds with a relative position are counted as the held lantern's sounds. Each one prints as its
// path, its pitch and the log of what was done to it.
Console.WriteLine("   held lantern sounds: " + string.Join("; ", world.Sounds.Where(s => s.Params.RelativePosition).Take(3)) + $" ({world.Sounds.Count(s => s.Params.RelativePosition)} in all)");

Console.WriteLine("\n== 6. Wall and ceiling lanterns (Base1 pose), wind (0.6, 0, 0.3)");
foreach (var (pos, where) in new[] { (wallPos, "outdoors"), (ceilingPos, "in a closed room") })
{
    var be = world.GetBlockEntity(pos);
    var util = be.GetBehavior<BEBehaviorAnimatable>().animUtil;
    // ActiveAnimationCodes holds only codes that the shape declares, because StartAnimation
    // refuses any others. Texture values come from the host's tesselator as "blockpath/code".
    Console.WriteLine($"   {be.Block.Code.Path} {where}: animations [{string.Join(", ", util.animator.ActiveAnimationCodes)}], textures {string.Join(", ", util.renderer.Textures.Select(t => t.Key + "=" + t.Value))}");
    for (int i = 0; i < 3; i++)
    {
        client.Frames(40);
        // GetPosebyName returns null when no element is named Base1, and Pose then throws.
        Console.WriteLine($"     {client.InWorldEllapsedMilliseconds,6} ms  Base1 {Pose(Animator(be).GetPosebyName("Base1"))}");
    }
}
// Sounds without a relative position are the ones placed in the world, which here means the
// lanterns' sounds.
Console.WriteLine("   wall lantern sounds: " + string.Join("; ", world.Sounds.Where(s => !s.Params.RelativePosition).Take(3)) + $" ({world.Sounds.Count(s => !s.Params.RelativePosition)} in all)");

Console.WriteLine("\n== 7. Wind chime (chime poses)");
// The wind is cleared before the chime is placed, so the chime starts in still air.
world.Wind = new Vec3d(0, 0, 0);
// PlaceBlock throws ArgumentException unless a block with this domain-prefixed code has been
// registered.
var chime = world.PlaceBlock("immersivelanterns:windchime", chimePos);
client.Frames(2);
Console.WriteLine($"   {chime.GetType().Name}: animations [{string.Join(", ", Animator(chime).ActiveAnimationCodes)}]");
// Runs 120 frames in still air and then 120 in wind (0.6, 0, 0.3), reading the five chime element
// poses after each.
foreach (var wind in new[] { new Vec3d(0, 0, 0), new Vec3d(0.6, 0, 0.3) })
{
    world.Wind = wind;
    client.Frames(120);
    Console.WriteLine($"   wind ({wind.X}, {wind.Z}):");
    for (int i = 1; i <= 5; i++) Console.WriteLine($"     chime{i} {Pose(Animator(chime).GetPosebyName("chime" + i))}");
}

Console.WriteLine("\n== 3. Settings window");
Console.WriteLine($"   hotkeys: {string.Join(", ", client.Input.HotKeys.Select(h => $"{h.Value.Key} = {h.Value.Name}"))}");
client.Input.Press(GlKeys.L);
client.Input.Press(GlKeys.L); // held down: no second toggle within a second
// OpenDialog is the first registered GuiDialogGeneric whose IsOpened is true, or null when none is
// open.
Console.WriteLine($"   after pressing L: open \"{client.Gui.OpenDialog?.DialogTitle}\"");
Console.WriteLine("   shows: " + string.Join(" | ", client.Gui.Describe()));
// Slide sets the slider's value and passes it to the slider's handler; it returns false when the
// open window has no slider with that key.
client.Gui.Slide("torchMin", 40);
Console.WriteLine($"   torchMin slider to 40%: torch min factor {ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor}");
client.Gui.Click("Sway");
client.Gui.Slide("iyMin", 70);
// Each slider prints as key=value with its unit, followed by its range and step.
Console.WriteLine($"   Sway tab, iyMin to 70: {client.Gui.Slider("iyMin")}, {client.Gui.Slider("iyMax")}");
client.Gui.Click("Defaults");
Console.WriteLine($"   Defaults: {client.Gui.Slider("iyMin")}, {client.Gui.Slider("iyMax")}");
client.Gui.Click("Close");
Console.WriteLine($"   Close: open window {(client.Gui.OpenDialog == null ? "none" : client.Gui.OpenDialog.DialogTitle)}");
Console.WriteLine("   saved settings:");
// The casts expose the SortedDictionary behind each store, so the keys print in sorted order.
foreach (var (k, v) in ((ClientSettings.Store<float>)settings.Float).Values) Console.WriteLine($"     {k} = {v}");
foreach (var (k, v) in ((ClientSettings.Store<int>)settings.Int).Values) Console.WriteLine($"     {k} = {v}");

Console.WriteLine("\n== 8. Shutdown");
client.Shutdown();
// Select is lazy: the frames run only when string.Join on the next line enumerates this, giving
// six rows of 6 frames each.
var after = Enumerable.Range(0, 6).Select(_ => { client.Frames(6); return Light(lantern, wallPos, null) + "/" + Light(torch, torchPos, null); });
Console.WriteLine($"   light (wall lantern/torch) after shutdown: {string.Join(" ", after)}");
// The counts show whether the mod unregistered its tick listeners and event handlers and closed
// its window on shutdown.
Console.WriteLine($"   tick listeners left: {client.Event.ListenerCount}, event handlers left: {client.Event.HasHandlers}, window: {client.Gui.OpenDialog?.DialogTitle ?? "none"}");
