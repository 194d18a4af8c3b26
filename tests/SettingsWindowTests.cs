/*
 * Drives the settings window through a simulated client: a hotkey press opens it, and named
 * sliders and buttons are then moved or clicked. Each step is checked against both the live patch
 * values and the values saved in ClientSettings. Flicker sliders show percentages that map to
 * factors divided by 100, so torchMin 40 gives 0.4 and the default 75 gives 0.75. Sway sliders
 * show the saved degrees unchanged. Each test builds its own Host and disposes it through using,
 * so no window or saved value carries into the next test.
 */
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;

namespace ImmersiveLanterns.Tests
{
    public class SettingsWindowTests
    {
        private const string Title = "Immersive Lanterns settings";

        [Fact]
        public void SavedSettingsApplyAtStartAndTheWindowLoadsThemWhenFirstMade()
        {
            // Values are saved before the Host exists, so this checks that they are applied when
            // the mod starts, not only when the window opens.
            var settings = new ClientSettings();
            // Setting the lantern's min and max factor to the same value leaves the flicker no
            // range, so a single frame gives a fixed brightness to compare against.
            settings.Float.Set("flickeringlights-lanternMinFactor", 0.5f, true);
            settings.Float.Set("flickeringlights-lanternMaxFactor", 0.5f, true);
            settings.Int.Set("flickeringlights-cycleMinMs", 650, true);
            settings.Float.Set("lanternsway-indoorYawAmpMin", 40f, true);
            using var host = new Host(settings);
            var pos = new BlockPos(1, 1, 1);
            host.World.PlaceBlock("lantern-up", pos);
            // One frame lets the flicker patch act once on the placed lantern before its light is
            // read.
            host.Client.Frame(1 / 60f);

            Assert.Equal(7, host.Block("lantern-up").GetLightHsv(host.World.BlockAccessor, pos, null)[2]);
            // The window is first created here, and its sliders must show the values saved earlier
            // rather than the defaults.
            host.Client.Input.Press(GlKeys.L);
            Assert.Equal(650, host.Client.Gui.Slider("cycleMin").Value);
            // Sway sliders exist only on their own tab, so the tab must be switched before iyMin
            // can be found.
            host.Client.Gui.Click("Sway");
            Assert.Equal(40, host.Client.Gui.Slider("iyMin").Value);
        }

        [Fact]
        public void HotkeyOpensTheWindow_SlidersSetAndSave_TabsSwitch_CloseAndTitleBarClose()
        {
            using var host = new Host();
            var gui = host.Client.Gui;
            Assert.Null(gui.OpenDialog);

            // Press returns true when the hotkey is handled.
            Assert.True(host.Client.Input.Press(GlKeys.L));
            Assert.Equal(Title, gui.OpenDialog?.DialogTitle);
            Assert.Contains("TORCH", gui.Describe());
            gui.Slide("torchMin", 40);
            Assert.Equal(0.4f, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor);
            Assert.Equal(0.4f, host.Client.Settings.Float.Get("flickeringlights-torchMinFactor"));

            gui.Click("Sway");
            Assert.Contains("SWAY", gui.Describe());
            // After the tab switch the torch slider is no longer found, so only the active page's
            // sliders exist.
            Assert.Null(gui.Slider("torchMin"));
            gui.Slide("maxYaw", 90);
            Assert.Equal(90f, host.Client.Settings.Float.Get("lanternsway-maxYaw"));

            gui.Click("Close");
            Assert.Null(gui.OpenDialog);
            // Reopening the first registered dialog checks that closing by the title bar also
            // clears OpenDialog, not just the Close button.
            gui.Dialogs[0].TryOpen();
            gui.CloseByTitleBar();
            Assert.Null(gui.OpenDialog);
        }

        [Fact]
        public void HotkeyTogglesOnceASecondHoweverLongItIsHeld()
        {
            using var host = new Host();
            var input = host.Client.Input;

            // Both presses report handled, but the second falls within one second of the first and
            // is swallowed, so the dialog stays open instead of toggling shut.
            Assert.True(input.Press(GlKeys.L));
            Assert.True(input.Press(GlKeys.L));
            Assert.NotNull(host.Client.Gui.OpenDialog);
            // The wait is real time, not simulated frames, and 1100 ms clears the one-second limit
            // so the next press closes the window.
            Thread.Sleep(1100);
            input.Press(GlKeys.L);
            Assert.Null(host.Client.Gui.OpenDialog);
        }

        [Fact]
        public void SwayMinMaxPairsStayOrderedAndTheOtherSliderIsMovedAndSaved()
        {
            using var host = new Host();
            var gui = host.Client.Gui;
            var saved = host.Client.Settings.Float;
            host.Client.Input.Press(GlKeys.L);
            gui.Click("Sway");

            // Each row starts from the state the previous row left: iyMin 70 pushes iyMax up to
            // 70, then iyMax 20 pulls iyMin down to 20; likewise coMin 50 lifts coMax and coMax 3
            // drops coMin to 3.
            foreach (var (moved, value, other, otherKey) in new[]
            {
                ("iyMin", 70, "iyMax", "lanternsway-indoorYawAmpMax"),
                ("iyMax", 20, "iyMin", "lanternsway-indoorYawAmpMin"),
                ("coMin", 50, "coMax", "lanternsway-calmOutYawAmpMax"),
                ("coMax", 3, "coMin", "lanternsway-calmOutYawAmpMin"),
            })
            {
                gui.Slide(moved, value);
                Assert.Equal(value, gui.Slider(other).Value);
                // The partner value that was moved must also be written to settings, not only
                // shown on its slider.
                Assert.Equal(value, saved.Get(otherKey));
            }
        }

        [Fact]
        public void DefaultsResetThatPagesValuesAndSliders()
        {
            using var host = new Host();
            var gui = host.Client.Gui;
            var saved = host.Client.Settings.Float;
            host.Client.Input.Press(GlKeys.L);

            // 40 differs from the default, so the reset is observable.
            gui.Slide("torchMin", 40);
            gui.Click("Defaults");
            Assert.Equal(75, gui.Slider("torchMin").Value);
            Assert.Equal(0.75f, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor);
            Assert.Equal(0.75f, saved.Get("flickeringlights-torchMinFactor"));

            gui.Click("Sway");
            // Sliding iyMin to 70 also pushes iyMax to 70, so the checks below show that Defaults
            // restores the pushed partner both on its slider and in saved settings.
            gui.Slide("iyMin", 70);
            gui.Click("Defaults");
            Assert.Equal(30, gui.Slider("iyMin").Value);
            Assert.Equal(60, gui.Slider("iyMax").Value);
            Assert.Equal(60f, saved.Get("lanternsway-indoorYawAmpMax"));
        }
    }
}
