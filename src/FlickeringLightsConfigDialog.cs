/*
 * Provides the in-game settings window for the flicker and sway effects. It keeps one shared
 * dialog instance, and when that instance is built it loads stored client settings into the static
 * tuning fields of FlickerGetLightHsvPatch and LanternWallWindPatch. Each slider writes its
 * changes straight back to those fields and to the settings store. The window has two pages, and
 * switching pages rebuilds the whole composer, so only one page's sliders exist at a time.
 * RefreshControls pushes the current field values into whichever sliders exist; composing and both
 * Defaults buttons rely on it. ToggleDialog creates the instance on first use, and Reset drops it
 * so the next toggle builds a fresh one.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ImmersiveLanterns
{
    /// <summary>
    /// Settings window whose sliders edit static fields shared with the light and sway patches.
    /// Those fields, not the dialog, hold the live values, so closing or rebuilding the window does
    /// not lose any setting.
    /// </summary>
    internal class FlickeringLightsConfigDialog : GuiDialogGeneric
    {
        /// <summary>
        /// The one dialog kept between toggles. It is null until ToggleDialog first runs, and null
        /// again after Reset.
        /// </summary>
        private static FlickeringLightsConfigDialog instance;
        /// <summary>
        /// Settings keys for the flicker values. The torch cycle keys are read and written through
        /// the Float store, while CycleMinKey and CycleMaxKey go through the Int store. Each key
        /// must always be read from the same store it is written to.
        /// </summary>
        private const string TorchMinKey = "flickeringlights-torchMinFactor";
        private const string TorchMaxKey = "flickeringlights-torchMaxFactor";
        private const string TorchCycleMinKey = "flickeringlights-torchCycleMinMs";
        private const string TorchCycleMaxKey = "flickeringlights-torchCycleMaxMs";
        private const string LanternMinKey = "flickeringlights-lanternMinFactor";
        private const string LanternMaxKey = "flickeringlights-lanternMaxFactor";
        private const string CycleMinKey = "flickeringlights-cycleMinMs";
        private const string CycleMaxKey = "flickeringlights-cycleMaxMs";

        /// <summary>
        /// Settings keys for the sway values. All ten are read and written through the Float store.
        /// </summary>
        private const string SwayIndoorHzKey = "lanternsway-indoorYawHz";
        private const string SwayIndoorDampKey = "lanternsway-indoorYawDamp";
        private const string SwayIndoorAmpMinKey = "lanternsway-indoorYawAmpMin";
        private const string SwayIndoorAmpMaxKey = "lanternsway-indoorYawAmpMax";
        private const string SwayWindYawScaleKey = "lanternsway-windYawScale";
        private const string SwayMaxYawKey = "lanternsway-maxYaw";
        private const string SwayCalmMinKey = "lanternsway-calmOutYawAmpMin";
        private const string SwayCalmMaxKey = "lanternsway-calmOutYawAmpMax";
        private const string SwayMaxPitchKey = "lanternsway-maxPitchDeg";
        private const string SwayMaxSideKey = "lanternsway-maxSideDeg";

        /// <summary>
        /// Sway fallbacks, used both for missing keys in LoadSettings and by ResetSwayDefaults, so
        /// changing one here changes both. The degree values lie inside the slider ranges set in
        /// RefreshControls. The two rates appear as 1 on their sliders' ×0.01 scale.
        /// </summary>
        private const float DEF_IndoorYawHz = 0.01f;
        private const float DEF_IndoorYawDamp = 0.01f;
        private const float DEF_IndoorAmpMinDeg = 30f;
        private const float DEF_IndoorAmpMaxDeg = 60f;
        private const float DEF_WindYawScale = 15f;
        private const float DEF_MaxYawDeg = 360f;
        private const float DEF_CalmOutMinDeg = 5f;
        private const float DEF_CalmOutMaxDeg = 25f;
        private const float DEF_MaxPitchDeg = 50f;
        private const float DEF_MaxSideDeg = 50f;

        /// <summary>
        /// Selects which page ComposeDialog builds. It survives every rebuild and, because the
        /// instance is reused, also survives closing and reopening the window.
        /// </summary>
        private Page currentPage = Page.Flicker;

        /// <summary>
        /// Settings are loaded before composing because RefreshControls, at the end of
        /// ComposeDialog, copies the static fields into the new sliders.
        /// </summary>
        private FlickeringLightsConfigDialog(ICoreClientAPI capi) : base("Immersive Lanterns settings", capi)
        {
            LoadSettings();
            ComposeDialog();
        }

        /// <summary>
        /// Copies stored settings into the patch fields. For flicker values the fallback is the
        /// field's own current value, so a missing key leaves that field unchanged. For sway values
        /// the fallback is a DEF constant, so a missing key overwrites whatever the field held
        /// before. Cycle values are cast to float or int to match the store they are kept in.
        /// </summary>
        private void LoadSettings()
        {
            // Flicker Settings
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor = capi.Settings.Float.Get(TorchMinKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor);
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMaxFactor = capi.Settings.Float.Get(TorchMaxKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMaxFactor);
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMinMs = capi.Settings.Float.Get(TorchCycleMinKey, (float)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMinMs);
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMaxMs = capi.Settings.Float.Get(TorchCycleMaxKey, (float)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMaxMs);
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMinFactor = capi.Settings.Float.Get(LanternMinKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMinFactor);
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMaxFactor = capi.Settings.Float.Get(LanternMaxKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMaxFactor);
            // Lantern cycle lengths use the Int store, unlike the torch cycle lengths above; the
            // saving code and ResetFlickerDefaults follow the same split.
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMinMs = capi.Settings.Int.Get(CycleMinKey, (int)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMinMs);
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMaxMs = capi.Settings.Int.Get(CycleMaxKey, (int)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMaxMs);
            // Sway Settings
            LanternWallWindPatch.IndoorYawHz = capi.Settings.Float.Get(SwayIndoorHzKey, DEF_IndoorYawHz);
            LanternWallWindPatch.IndoorYawDamping = capi.Settings.Float.Get(SwayIndoorDampKey, DEF_IndoorYawDamp);
            LanternWallWindPatch.IndoorYawAmpMin = capi.Settings.Float.Get(SwayIndoorAmpMinKey, DEF_IndoorAmpMinDeg);
            LanternWallWindPatch.IndoorYawAmpMax = capi.Settings.Float.Get(SwayIndoorAmpMaxKey, DEF_IndoorAmpMaxDeg);
            LanternWallWindPatch.WindYawScale = capi.Settings.Float.Get(SwayWindYawScaleKey, DEF_WindYawScale);
            LanternWallWindPatch.MaxYaw = capi.Settings.Float.Get(SwayMaxYawKey, DEF_MaxYawDeg);
            LanternWallWindPatch.CalmOutYawAmpMin = capi.Settings.Float.Get(SwayCalmMinKey, DEF_CalmOutMinDeg);
            LanternWallWindPatch.CalmOutYawAmpMax = capi.Settings.Float.Get(SwayCalmMaxKey, DEF_CalmOutMaxDeg);
            LanternWallWindPatch.MaxPitch = capi.Settings.Float.Get(SwayMaxPitchKey, DEF_MaxPitchDeg);
            LanternWallWindPatch.MaxSide = capi.Settings.Float.Get(SwayMaxSideKey, DEF_MaxSideDeg);
        }

        /// <summary>
        /// Builds the complete window for currentPage and installs it as SingleComposer. It runs
        /// again on every tab switch, each time creating a new composer under the same key. Slider
        /// positions are therefore not carried over from the old composer; RefreshControls restores
        /// them from the static fields.
        /// </summary>
        private void ComposeDialog()
        {
            // A 300 by 540 box centred on screen. Rows below sit 45 pixels apart, with each label
            // 20 pixels above its slider, and the Defaults and Close buttons at y 505 form the
            // bottom row.
            ElementBounds dialogBounds = ElementBounds.Fixed(0, 0, 300, 540).WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bgBounds = dialogBounds.FlatCopy();

            // Layers are added in order: shaded backdrop, dialog background, then the title bar,
            // whose close icon calls OnTitleBarClose.
            var composer = capi.Gui.CreateCompo("flickeringlights-config", dialogBounds)
                .AddShadedDialogBG(ElementBounds.Fill, true, 5, 0.75f)
                .AddDialogBG(bgBounds, true)
                .AddDialogTitleBar(DialogTitle, OnTitleBarClose);

            CairoFont textFont = CairoFont.WhiteSmallText();
            CairoFont headerFont = CairoFont.WhiteDetailText().WithFontSize(16);

            // --- Tab Buttons ---
            composer.AddSmallButton("Flicker", () => { if (currentPage != Page.Flicker) { currentPage = Page.Flicker; Recompose(); } return true; }, ElementBounds.Fixed(10, 35, 135, 20), EnumButtonStyle.Normal);
            composer.AddSmallButton("Sway", () => { if (currentPage != Page.Sway) { currentPage = Page.Sway; Recompose(); } return true; }, ElementBounds.Fixed(155, 35, 135, 20), EnumButtonStyle.Normal);

            if (currentPage == Page.Flicker)
            {
                // --- TORCH ---
                composer.AddStaticText("TORCH", headerFont, ElementBounds.Fixed(120, 65, 280, 20));
                
                // The brightness slider works in whole percent and the handler divides by 100, so
                // a slider value of 75 stores a factor of 0.75. RefreshControls multiplies by 100
                // to set the slider back.
                var torchMinBounds = ElementBounds.Fixed(10, 110, 280, 20);
                composer.AddStaticText("Min Brightness (%)", textFont, ElementBounds.Fixed(15, 90, 280, 15));
                composer.AddSlider(v => { 
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor = v/100f;
                    capi.Settings.Float.Set(TorchMinKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor, true);
                    return true; 
                }, torchMinBounds, "torchMin");
                // The hover text uses the slider's own bounds, so it shows while the pointer is
                // over that slider.
                composer.AddHoverText("Lowest torch brightness.", textFont, 260, torchMinBounds);

                // Same percent scale as the minimum slider. Nothing here keeps the maximum above
                // the minimum.
                var torchMaxBounds = ElementBounds.Fixed(10, 155, 280, 20);
                composer.AddStaticText("Max Brightness (%)", textFont, ElementBounds.Fixed(15, 135, 280, 15));
                composer.AddSlider(v => { 
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMaxFactor = v/100f;
                    capi.Settings.Float.Set(TorchMaxKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMaxFactor, true);
                    return true; 
                }, torchMaxBounds, "torchMax");
                composer.AddHoverText("Highest torch brightness.", textFont, 260, torchMaxBounds);

                var torchCycleMinBounds = ElementBounds.Fixed(10, 200, 280, 20);
                composer.AddStaticText("Cycle Min (ms)", textFont, ElementBounds.Fixed(15, 180, 280, 15));
                // A cycle length is stored as the slider's whole-millisecond value, with no
                // scaling. It is saved through the Float store, matching LoadSettings. Unlike the
                // brightness sliders, both cycle sliders call ForceResampleTorchCycle after
                // saving.
                composer.AddSlider(v => { 
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMinMs = v;
                    capi.Settings.Float.Set(TorchCycleMinKey, v, true);
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.ForceResampleTorchCycle();
                    return true; 
                }, torchCycleMinBounds, "torchCycleMin");
                composer.AddHoverText("Shortest torch flicker.", textFont, 260, torchCycleMinBounds);

                var torchCycleMaxBounds = ElementBounds.Fixed(10, 245, 280, 20);
                composer.AddStaticText("Cycle Max (ms)", textFont, ElementBounds.Fixed(15, 225, 280, 15));
                // The maximum cycle slider uses a coarser range than the minimum (100 to 1000 in
                // steps of 50, set in RefreshControls). It triggers the same resample.
                composer.AddSlider(v => { 
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMaxMs = v;
                    capi.Settings.Float.Set(TorchCycleMaxKey, v, true);
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.ForceResampleTorchCycle();
                    return true; 
                }, torchCycleMaxBounds, "torchCycleMax");
                composer.AddHoverText("Longest torch flicker.", textFont, 260, torchCycleMaxBounds);

                // --- LANTERN ---
                composer.AddStaticText("LANTERN", headerFont, ElementBounds.Fixed(110, 290, 280, 20));

                var lanternMinBounds = ElementBounds.Fixed(10, 335, 280, 20);
                composer.AddStaticText("Min Brightness (%)", textFont, ElementBounds.Fixed(15, 315, 280, 15));
                // Lantern brightness uses the same percent-to-factor scale as the torch sliders,
                // so 90 becomes 0.9.
                composer.AddSlider(v => { 
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMinFactor = v/100f;
                    capi.Settings.Float.Set(LanternMinKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMinFactor, true);
                    return true; 
                }, lanternMinBounds, "lanternMin");
                composer.AddHoverText("Lowest smooth light brightness.", textFont, 260, lanternMinBounds);

                var lanternMaxBounds = ElementBounds.Fixed(10, 380, 280, 20);
                composer.AddStaticText("Max Brightness (%)", textFont, ElementBounds.Fixed(15, 360, 280, 15));
                composer.AddSlider(v => { 
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMaxFactor = v/100f;
                    capi.Settings.Float.Set(LanternMaxKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMaxFactor, true);
                    return true; 
                }, lanternMaxBounds, "lanternMax");
                composer.AddHoverText("Highest smooth light brightness.", textFont, 260, lanternMaxBounds);

                var lanternCycleMinBounds = ElementBounds.Fixed(10, 425, 280, 20);
                composer.AddStaticText("Cycle Min (ms)", textFont, ElementBounds.Fixed(15, 405, 280, 15));
                // Lantern cycle bounds go through the Int store, matching LoadSettings and
                // ResetFlickerDefaults, and trigger the lantern resample instead of the torch one.
                composer.AddSlider(v => { 
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMinMs = v;
                    capi.Settings.Int.Set(CycleMinKey, v, true);
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.ForceResampleLanternCycle();
                    return true; 
                }, lanternCycleMinBounds, "cycleMin");
                composer.AddHoverText("Shortest smooth light flicker.", textFont, 260, lanternCycleMinBounds);

                var lanternCycleMaxBounds = ElementBounds.Fixed(10, 470, 280, 20);
                composer.AddStaticText("Cycle Max (ms)", textFont, ElementBounds.Fixed(15, 450, 280, 15));
                // The slider spans 100 to 5000 ms in steps of 100, a wider range than the minimum
                // slider's 100 to 2000.
                composer.AddSlider(v => { 
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMaxMs = v;
                    capi.Settings.Int.Set(CycleMaxKey, v, true);
                    ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.ForceResampleLanternCycle();
                    return true; 
                }, lanternCycleMaxBounds, "cycleMax");
                composer.AddHoverText("Longest smooth light flicker.", textFont, 260, lanternCycleMaxBounds);

                // --- Buttons ---
                composer.AddSmallButton("Defaults", () => { ResetFlickerDefaults(); RefreshControls(); return true; }, ElementBounds.Fixed(10, 505, 80, 20), EnumButtonStyle.Normal);
                // Closes the window; the instance and currentPage stay in place for the next
                // toggle.
                composer.AddSmallButton("Close", OnClose, ElementBounds.Fixed(190, 505, 100, 20), EnumButtonStyle.Normal);
            }
            else
            {
                // --- SWAY PAGE ---
                composer.AddStaticText("SWAY", headerFont, ElementBounds.Fixed(130, 65, 280, 20));

                // The slider runs 0 to 50 with a ×0.01 unit, and the handler divides by 100. A
                // slider value of 25 becomes an IndoorYawHz of 0.25, and the default 0.01 shows as
                // 1.
                var iyHzBounds = ElementBounds.Fixed(10, 110, 280, 20);
                composer.AddStaticText("Indoor turn speed", textFont, ElementBounds.Fixed(15, 90, 280, 15));
                composer.AddSlider(v => { LanternWallWindPatch.IndoorYawHz = v/100f;
                    capi.Settings.Float.Set(SwayIndoorHzKey, LanternWallWindPatch.IndoorYawHz, true); return true; }, iyHzBounds, "iyHz");
                composer.AddHoverText("How quickly lanterns rotate indoors.", textFont, 260, iyHzBounds);

                var iyDampBounds = ElementBounds.Fixed(10, 155, 280, 20);
                composer.AddStaticText("Indoor settle speed", textFont, ElementBounds.Fixed(15, 135, 280, 15));
                // Same ×0.01 scale over 0 to 100, so the damping ranges from 0 to 1.
                composer.AddSlider(v => { LanternWallWindPatch.IndoorYawDamping = v/100f;
                    capi.Settings.Float.Set(SwayIndoorDampKey, LanternWallWindPatch.IndoorYawDamping, true); return true; }, iyDampBounds, "iyDamp");
                composer.AddHoverText("How fast indoor turning eases to a stop.", textFont, 260, iyDampBounds);

                var iyMinBounds = ElementBounds.Fixed(10, 200, 280, 20);
                composer.AddStaticText("Indoor turn min", textFont, ElementBounds.Fixed(15, 180, 280, 15));
                // The indoor minimum and maximum are kept in order. Raising the minimum above the
                // maximum drags the maximum up with it, moves the iyMax slider and saves it. With
                // minimum 30 and maximum 60, moving the minimum to 75 leaves both at 75. The 0 to
                // 90 range passed here must stay the same as in RefreshControls, or the two calls
                // would set different ranges on one slider.
                composer.AddSlider(v => { LanternWallWindPatch.IndoorYawAmpMin = v;
                    if (LanternWallWindPatch.IndoorYawAmpMin > LanternWallWindPatch.IndoorYawAmpMax) {
                        LanternWallWindPatch.IndoorYawAmpMax = LanternWallWindPatch.IndoorYawAmpMin;
                        (SingleComposer.GetElement("iyMax") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.IndoorYawAmpMax, 0, 90, 1, "\u00b0");
                        capi.Settings.Float.Set(SwayIndoorAmpMaxKey, LanternWallWindPatch.IndoorYawAmpMax, true);
                    }
                    capi.Settings.Float.Set(SwayIndoorAmpMinKey, LanternWallWindPatch.IndoorYawAmpMin, true);
                    return true; }, iyMinBounds, "iyMin");
                composer.AddHoverText("Smallest indoor left/right turn.", textFont, 260, iyMinBounds);

                var iyMaxBounds = ElementBounds.Fixed(10, 245, 280, 20);
                composer.AddStaticText("Indoor turn max", textFont, ElementBounds.Fixed(15, 225, 280, 15));
                // Mirror of the minimum handler: lowering the maximum below the minimum pulls the
                // minimum down to it. With minimum 30, dragging the maximum to 20 sets both to 20
                // and moves the iyMin slider.
                composer.AddSlider(v => { LanternWallWindPatch.IndoorYawAmpMax = v;
                    if (LanternWallWindPatch.IndoorYawAmpMax < LanternWallWindPatch.IndoorYawAmpMin) {
                        LanternWallWindPatch.IndoorYawAmpMin = LanternWallWindPatch.IndoorYawAmpMax;
                        (SingleComposer.GetElement("iyMin") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.IndoorYawAmpMin, 0, 90, 1, "\u00b0");
                        capi.Settings.Float.Set(SwayIndoorAmpMinKey, LanternWallWindPatch.IndoorYawAmpMin, true);
                    }
                    capi.Settings.Float.Set(SwayIndoorAmpMaxKey, LanternWallWindPatch.IndoorYawAmpMax, true);
                    return true; }, iyMaxBounds, "iyMax");
                composer.AddHoverText("Largest indoor left/right turn.", textFont, 260, iyMaxBounds);

                // From here on, two half-width sliders share a row, at x 10 and x 160, each 130
                // pixels wide.
                composer.AddStaticText("Outdoor strength", textFont, ElementBounds.Fixed(15, 270, 160, 15));
                // Wind yaw scale is stored as the raw slider value, from 0 to 60, with no scaling.
                composer.AddSlider(v => { LanternWallWindPatch.WindYawScale = v;
                    capi.Settings.Float.Set(SwayWindYawScaleKey, LanternWallWindPatch.WindYawScale, true); return true; }, ElementBounds.Fixed(10, 290, 130, 20), "wyScale");
                composer.AddHoverText("How strongly wind twists lanterns outside.", textFont, 260, ElementBounds.Fixed(10, 290, 130, 20));

                composer.AddStaticText("Max turn limit", textFont, ElementBounds.Fixed(165, 270, 120, 15));
                // The turn limit is stored in degrees, from 30 to 360 in steps of 5. The default
                // 360 sits at the top of the slider.
                composer.AddSlider(v => { LanternWallWindPatch.MaxYaw = v;
                    capi.Settings.Float.Set(SwayMaxYawKey, LanternWallWindPatch.MaxYaw, true); return true; }, ElementBounds.Fixed(160, 290, 130, 20), "maxYaw");
                composer.AddHoverText("Hard limit for how far it can turn.", textFont, 260, ElementBounds.Fixed(160, 290, 130, 20));

                composer.AddStaticText("Max forward tilt", textFont, ElementBounds.Fixed(15, 315, 120, 15));
                // Tilt limits save the slider value directly, the same number as the field, from 0
                // to 90 degrees.
                composer.AddSlider(v => { LanternWallWindPatch.MaxPitch = v;
                    capi.Settings.Float.Set(SwayMaxPitchKey, v, true); return true; }, ElementBounds.Fixed(10, 335, 130, 20), "maxPitch");
                composer.AddHoverText("Caps how far it leans forward/back.", textFont, 260, ElementBounds.Fixed(10, 335, 130, 20));

                composer.AddStaticText("Max side tilt", textFont, ElementBounds.Fixed(165, 315, 120, 15));
                composer.AddSlider(v => { LanternWallWindPatch.MaxSide = v;
                    capi.Settings.Float.Set(SwayMaxSideKey, v, true); return true; }, ElementBounds.Fixed(160, 335, 130, 20), "maxSide");
                composer.AddHoverText("Caps how far it leans left/right.", textFont, 260, ElementBounds.Fixed(160, 335, 130, 20));

                var coMinBounds = ElementBounds.Fixed(10, 380, 280, 20);
                composer.AddStaticText("Outdoor calm min", textFont, ElementBounds.Fixed(15, 360, 280, 15));
                // The calm outdoor minimum and maximum are kept ordered the same way as the indoor
                // pair, but over 0 to 60 degrees. With maximum 25, moving the minimum to 40 raises
                // the maximum to 40 and moves the coMax slider.
                composer.AddSlider(v => { LanternWallWindPatch.CalmOutYawAmpMin = v;
                    if (LanternWallWindPatch.CalmOutYawAmpMin > LanternWallWindPatch.CalmOutYawAmpMax) {
                        LanternWallWindPatch.CalmOutYawAmpMax = LanternWallWindPatch.CalmOutYawAmpMin;
                        (SingleComposer.GetElement("coMax") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.CalmOutYawAmpMax, 0, 60, 1, "\u00b0");
                        capi.Settings.Float.Set(SwayCalmMaxKey, LanternWallWindPatch.CalmOutYawAmpMax, true);
                    }
                    capi.Settings.Float.Set(SwayCalmMinKey, LanternWallWindPatch.CalmOutYawAmpMin, true);
                    return true; }, coMinBounds, "coMin");
                composer.AddHoverText("Smallest outside turn on calm days.", textFont, 260, coMinBounds);

                var coMaxBounds = ElementBounds.Fixed(10, 425, 280, 20);
                composer.AddStaticText("Outdoor calm max", textFont, ElementBounds.Fixed(15, 405, 280, 15));
                // Lowering the calm maximum below the minimum pulls the minimum down, moves the
                // coMin slider and saves both.
                composer.AddSlider(v => { LanternWallWindPatch.CalmOutYawAmpMax = v;
                    if (LanternWallWindPatch.CalmOutYawAmpMax < LanternWallWindPatch.CalmOutYawAmpMin) {
                        LanternWallWindPatch.CalmOutYawAmpMin = LanternWallWindPatch.CalmOutYawAmpMax;
                        (SingleComposer.GetElement("coMin") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.CalmOutYawAmpMin, 0, 60, 1, "\u00b0");
                        capi.Settings.Float.Set(SwayCalmMinKey, LanternWallWindPatch.CalmOutYawAmpMin, true);
                    }
                    capi.Settings.Float.Set(SwayCalmMaxKey, LanternWallWindPatch.CalmOutYawAmpMax, true);
                    return true; }, coMaxBounds, "coMax");
                composer.AddHoverText("Largest outside turn on calm days.", textFont, 260, coMaxBounds);

                // --- Buttons ---
                composer.AddSmallButton("Defaults", () => { ResetSwayDefaults(); RefreshControls(); return true; }, ElementBounds.Fixed(10, 505, 80, 20), EnumButtonStyle.Normal);
                composer.AddSmallButton("Close", OnClose, ElementBounds.Fixed(190, 505, 100, 20), EnumButtonStyle.Normal);
            }

            // Order matters here. The composer is composed, then installed as SingleComposer,
            // because RefreshControls looks sliders up through SingleComposer. Only after
            // SetValues has run on them is ReCompose called.
            composer.Compose();
            SingleComposer = composer;
            RefreshControls();
            SingleComposer.ReCompose();
        }

        /// <summary>
        /// Rebuilds the window from the current static fields without reloading settings, so values
        /// changed since opening are kept.
        /// </summary>
        private void Recompose()
        {
            ComposeDialog();
        }

        /// <summary>
        /// The title bar close icon and the Close button both go through TryClose. The button form
        /// returns true because button handlers must return a bool.
        /// </summary>
        private void OnTitleBarClose() => TryClose();
        private bool OnClose() { TryClose(); return true; }

        /// <summary>
        /// The flicker defaults are literals written here; LoadSettings does not use them. The
        /// fields are set first and then saved, with each key in its usual store. Both cycles are
        /// then resampled, as the cycle sliders do.
        /// </summary>
        private void ResetFlickerDefaults()
        {
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor = 0.75f;
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMaxFactor = 1.0f;
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMinMs = 100;
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMaxMs = 300;
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMinFactor = 0.75f;
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMaxFactor = 1.0f;
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMinMs = 500;
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMaxMs = 1000;
            capi.Settings.Float.Set(TorchMinKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor, true);
            capi.Settings.Float.Set(TorchMaxKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMaxFactor, true);
            capi.Settings.Float.Set(TorchCycleMinKey, (float)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMinMs, true);
            capi.Settings.Float.Set(TorchCycleMaxKey, (float)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMaxMs, true);
            capi.Settings.Float.Set(LanternMinKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMinFactor, true);
            capi.Settings.Float.Set(LanternMaxKey, ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMaxFactor, true);
            capi.Settings.Int.Set(CycleMinKey, (int)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMinMs, true);
            capi.Settings.Int.Set(CycleMaxKey, (int)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMaxMs, true);
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.ForceResampleTorchCycle();
            ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.ForceResampleLanternCycle();
        }

        /// <summary>
        /// Sets the sway fields from the same DEF constants that LoadSettings falls back to, then
        /// saves all ten under their keys.
        /// </summary>
        private void ResetSwayDefaults()
        {
            LanternWallWindPatch.IndoorYawHz = DEF_IndoorYawHz;
            LanternWallWindPatch.IndoorYawDamping = DEF_IndoorYawDamp;
            LanternWallWindPatch.IndoorYawAmpMin = DEF_IndoorAmpMinDeg;
            LanternWallWindPatch.IndoorYawAmpMax = DEF_IndoorAmpMaxDeg;
            LanternWallWindPatch.WindYawScale = DEF_WindYawScale;
            LanternWallWindPatch.MaxYaw = DEF_MaxYawDeg;
            LanternWallWindPatch.CalmOutYawAmpMin = DEF_CalmOutMinDeg;
            LanternWallWindPatch.CalmOutYawAmpMax = DEF_CalmOutMaxDeg;
            LanternWallWindPatch.MaxPitch = DEF_MaxPitchDeg;
            LanternWallWindPatch.MaxSide = DEF_MaxSideDeg;
            capi.Settings.Float.Set(SwayIndoorHzKey, LanternWallWindPatch.IndoorYawHz, true);
            capi.Settings.Float.Set(SwayIndoorDampKey, LanternWallWindPatch.IndoorYawDamping, true);
            capi.Settings.Float.Set(SwayIndoorAmpMinKey, LanternWallWindPatch.IndoorYawAmpMin, true);
            capi.Settings.Float.Set(SwayIndoorAmpMaxKey, LanternWallWindPatch.IndoorYawAmpMax, true);
            capi.Settings.Float.Set(SwayWindYawScaleKey, LanternWallWindPatch.WindYawScale, true);
            capi.Settings.Float.Set(SwayMaxYawKey, LanternWallWindPatch.MaxYaw, true);
            capi.Settings.Float.Set(SwayCalmMinKey, LanternWallWindPatch.CalmOutYawAmpMin, true);
            capi.Settings.Float.Set(SwayCalmMaxKey, LanternWallWindPatch.CalmOutYawAmpMax, true);
            capi.Settings.Float.Set(SwayMaxPitchKey, LanternWallWindPatch.MaxPitch, true);
            capi.Settings.Float.Set(SwayMaxSideKey, LanternWallWindPatch.MaxSide, true);
        }

        /// <summary>
        /// Copies the static fields into every slider that has a known id. Sliders for the page not
        /// currently built are not found, and the null-conditional call skips them, so this works
        /// on either page. Each SetValues call also fixes the slider's range, step and unit.
        /// Factors are multiplied by 100 and truncated, so a factor of 0.755 shows as 75.
        /// </summary>
        private void RefreshControls()
        {
            (SingleComposer.GetElement("torchMin") as GuiElementSlider)?.SetValues((int)(ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMinFactor*100), 0, 100, 1, "%");
            (SingleComposer.GetElement("torchMax") as GuiElementSlider)?.SetValues((int)(ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchMaxFactor*100), 0, 100, 1, "%");
            (SingleComposer.GetElement("torchCycleMin") as GuiElementSlider)?.SetValues((int)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMinMs, 50, 500, 10, "ms");
            (SingleComposer.GetElement("torchCycleMax") as GuiElementSlider)?.SetValues((int)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.TorchCycleMaxMs, 100, 1000, 50, "ms");
            (SingleComposer.GetElement("lanternMin") as GuiElementSlider)?.SetValues((int)(ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMinFactor*100), 0, 100, 1, "%");
            (SingleComposer.GetElement("lanternMax") as GuiElementSlider)?.SetValues((int)(ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternMaxFactor*100), 0, 100, 1, "%");
            (SingleComposer.GetElement("cycleMin") as GuiElementSlider)?.SetValues((int)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMinMs, 100, 2000, 50, "ms");
            (SingleComposer.GetElement("cycleMax") as GuiElementSlider)?.SetValues((int)ModSystemImmersiveLanterns.FlickerGetLightHsvPatch.LanternCycleMaxMs, 100, 5000, 100, "ms");
            // Sway Controls
            (SingleComposer.GetElement("iyHz") as GuiElementSlider)?.SetValues((int)(LanternWallWindPatch.IndoorYawHz * 100f), 0, 50, 1, "×0.01");
            (SingleComposer.GetElement("iyDamp") as GuiElementSlider)?.SetValues((int)(LanternWallWindPatch.IndoorYawDamping * 100f), 0, 100, 1, "×0.01");
            (SingleComposer.GetElement("iyMin") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.IndoorYawAmpMin, 0, 90, 1, "°");
            (SingleComposer.GetElement("iyMax") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.IndoorYawAmpMax, 0, 90, 1, "°");
            (SingleComposer.GetElement("wyScale") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.WindYawScale, 0, 60, 1, "");
            (SingleComposer.GetElement("maxYaw") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.MaxYaw, 30, 360, 5, "°");
            (SingleComposer.GetElement("maxPitch") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.MaxPitch, 0, 90, 1, "°");
            (SingleComposer.GetElement("maxSide") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.MaxSide, 0, 90, 1, "°");
            (SingleComposer.GetElement("coMin") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.CalmOutYawAmpMin, 0, 60, 1, "°");
            (SingleComposer.GetElement("coMax") as GuiElementSlider)?.SetValues((int)LanternWallWindPatch.CalmOutYawAmpMax, 0, 60, 1, "°");
        }

        /// <summary>
        /// Opens or closes the shared dialog, and does nothing while
        /// ModSystemImmersiveLanterns.ClientCapi is null. On first use it builds the dialog, which
        /// loads settings, and registers it with the GUI before toggling.
        /// </summary>
        public static void ToggleDialog()
        {
            ICoreClientAPI capi = ModSystemImmersiveLanterns.ClientCapi;
            if (capi == null) return;
            if (instance == null) { instance = new FlickeringLightsConfigDialog(capi); capi.Gui.RegisterDialog(instance); }
            instance.Toggle();
        }

        /// <summary>
        /// Closes the dialog if it is open and drops it. The next ToggleDialog then builds a new
        /// instance, rereads settings and starts on the Flicker page.
        /// </summary>
        public static void Reset()
        {
            if (instance != null) { if (instance.IsOpened()) instance.TryClose(); instance = null; }
        }

        /// <summary>
        /// The two tabs of the window. Flicker is the starting page.
        /// </summary>
        private enum Page { Flicker, Sway }
    }
}
