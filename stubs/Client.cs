// Stand-in for the game's API: the client API, its events, input, world, sounds, tesselation and the
// settings window's GUI elements, which keep what they are given.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Imitates the game's client API surface: the client API, the world, player, events, input,
    /// sounds, tesselation and settings-window parts. Interfaces carry only the members listed; the
    /// GUI classes keep what they are handed in lists and fields, so the host can read them back.
    /// </summary>
    public interface ICoreClientAPI : ICoreAPI
    {
        IClientWorldAccessor World { get; }
        IClientEventAPI Event { get; }
        IInputAPI Input { get; }
        ISettings Settings { get; }
        IGuiAPI Gui { get; }
        long InWorldEllapsedMilliseconds { get; }
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        /// <summary>The sound, or null where its file cannot be found.</summary>
        ILoadedSound LoadSound(SoundParams param);
    }

    public interface IClientPlayer
    {
        EntityPlayer Entity { get; }
        bool ImmersiveFpMode { get; }
    }

    public delegate void ChunkDirtyDelegate(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason);

    public interface IClientEventAPI
    {
        event Action LevelFinalize;
        event Action ReloadShapes;
        event ChunkDirtyDelegate ChunkDirty;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void UnregisterGameTickListener(long listenerId);
        void EnqueueMainThreadTask(Action action, string code);
    }

    public enum GlKeys { L = 94 }

    public enum HotkeyType { CharacterControls }

    public class KeyCombination
    {
        public int KeyCode;
    }

    public interface IInputAPI
    {
        float MouseYaw { get; }
        float MousePitch { get; }
        bool MouseGrabbed { get; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type);
        void SetHotKeyHandler(string hotkeyCode, Func<KeyCombination, bool> handler);
    }

    public interface ILoadedSound
    {
        bool IsDisposed { get; }
        void Start();
        void Stop();
        void Dispose();
        void SetVolume(float val);
        void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded);
        void FadeOut(float duration, Action<ILoadedSound> onFadedOut);
    }

    public interface ITerrainMeshPool
    {
    }

    public interface ITesselatorAPI
    {
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
    }

    public interface ITexPositionSource
    {
        Size2i AtlasSize { get; }
        TextureAtlasPosition this[string textureCode] { get; }
    }

    public class TextureAtlasPosition
    {
        /// <summary>The texture that this position holds in the atlas.</summary>
        public string Texture;

        public override string ToString() => Texture;
    }

    public interface IGuiAPI
    {
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void RegisterDialog(params GuiDialog[] dialogs);
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        private bool opened;

        public GuiComposer SingleComposer { get; set; }

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public bool IsOpened() => opened;

        public virtual bool TryOpen() { opened = true; return true; }

        public virtual bool TryClose() { opened = false; return true; }

        public void Toggle()
        {
            if (opened) TryClose(); else TryOpen();
        }
    }

    public abstract class GuiDialogGeneric : GuiDialog
    {
        public string DialogTitle;

        protected GuiDialogGeneric(string dialogTitle, ICoreClientAPI capi) : base(capi) { DialogTitle = dialogTitle; }
    }

    public enum EnumDialogArea { CenterMiddle }

    public enum EnumButtonStyle { Normal }

    /// <summary>Where an element lies; nothing is laid out here.</summary>
    public class ElementBounds
    {
        public static ElementBounds Fill => new ElementBounds();

        public static ElementBounds Fixed(double x, double y, double width, double height) => new ElementBounds();

        public ElementBounds WithAlignment(EnumDialogArea area) => this;

        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
    }

    /// <summary>A font; nothing is drawn here.</summary>
    public class CairoFont
    {
        public static CairoFont WhiteSmallText() => new CairoFont();

        public static CairoFont WhiteDetailText() => new CairoFont();

        public CairoFont WithFontSize(float fontSize) => this;
    }

    /// <summary>One element of a window: a text, a hover text, a title bar or a button.</summary>
    public class GuiElement
    {
        public string Kind, Text, Key;
        public Func<bool> OnClick;
        public Action OnClose;

        public override string ToString() => Kind == "button" ? "[" + Text + "]" : Kind == "hover" ? "(" + Text + ")" : Text;
    }

    public class GuiElementSlider : GuiElement
    {
        public Func<int, bool> OnNewValue;
        public int Value, Min, Max, Step;
        public string Unit = "";

        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
        {
            Value = currentValue; Min = minValue; Max = maxValue; Step = step; Unit = unit;
        }

        public override string ToString() => $"{Key}={Value}{Unit} ({Min}..{Max} by {Step})";
    }

    public class GuiComposer
    {
        public readonly List<GuiElement> Elements = new List<GuiElement>();
        public bool Composed;

        private GuiComposer Add(GuiElement element) { Elements.Add(element); return this; }

        /// <summary>
        /// Unlike the game's composer, which adds a background element, the two background methods
        /// here add nothing, so Describe never lists a background.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => this;

        public GuiComposer AddDialogBG(ElementBounds bounds, bool withTitleBar = true) => this;

        public GuiComposer AddDialogTitleBar(string text, Action onClose = null)
            => Add(new GuiElement { Kind = "title", Text = text, OnClose = onClose });

        public GuiComposer AddSmallButton(string text, Func<bool> onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => Add(new GuiElement { Kind = "button", Text = text, OnClick = onClick, Key = key });

        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds)
            => Add(new GuiElement { Kind = "text", Text = text });

        public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds)
            => Add(new GuiElement { Kind = "hover", Text = text });

        public GuiComposer AddSlider(Func<int, bool> onNewSliderValue, ElementBounds bounds, string key = null)
            => Add(new GuiElementSlider { Kind = "slider", OnNewValue = onNewSliderValue, Key = key });

        /// <summary>
        /// Here Compose and ReCompose only set Composed; the game's composer also builds the
        /// elements' bounds and graphics.
        /// </summary>
        public GuiComposer Compose() { Composed = true; return this; }

        public void ReCompose() => Composed = true;

        public GuiElement GetElement(string key) => Elements.FirstOrDefault(e => e.Key == key);
    }
}
