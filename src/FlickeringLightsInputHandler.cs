/*
 * Registers the L hotkey for the Immersive Lanterns settings dialog and toggles that dialog when
 * it fires, ignoring presses that arrive within a second of the last toggle.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ImmersiveLanterns
{
    public class FlickeringLightsInputHandler
    {
        private readonly ICoreClientAPI capi;

        // Cooldown to prevent rapid toggling (seconds)
        private const double ToggleCooldownSeconds = 1.0;

        private const string HOTKEY = "flickeringlights-config-toggle";
        private const GlKeys HOTKEY_KEY = GlKeys.L;

        /// <summary>
        /// Wall-clock time of the last accepted toggle; MinValue lets the first press through.
        /// </summary>
        private DateTime lastToggleTime = DateTime.MinValue;

        public FlickeringLightsInputHandler(ICoreClientAPI api)
        {
            capi = api;

            capi.Input.RegisterHotKey(HOTKEY, "Immersive Lanterns settings", HOTKEY_KEY, HotkeyType.CharacterControls);
            capi.Input.SetHotKeyHandler(HOTKEY, OnHotKey);
        }

        private bool OnHotKey(KeyCombination key)
        {
            // Cooldown: ignore extra presses while key is held down
            DateTime now = DateTime.Now;
            if ((now - lastToggleTime).TotalSeconds < ToggleCooldownSeconds)
            {
                return true; // handled, but do nothing
            }

            // The timestamp only moves on an accepted toggle, so repeated presses re-toggle at
            // most once per second.
            lastToggleTime = now;
            FlickeringLightsConfigDialog.ToggleDialog();
            return true;
        }
    }
}
