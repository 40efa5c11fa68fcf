/*
 * Entry point loaded by BepInEx: it binds the hotkey, the two after-match options and the Gold
 * Share options, applies the Harmony patches, then drives the other components every frame. Update
 * runs AutoRejoinManager and GoldShare on every frame, and only while on the main menu does it keep
 * the menu button in place and watch the hotkey. OnGUI draws the browser window, the rejoin banner
 * and the Gold Share panel. Instance and LogSource are static so other classes can reach the plugin
 * and its logger.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LobbyBrowser
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.lobbybrowser.muck";
        public const string PluginName = "LobbyBrowser";
        public const string PluginVersion = "1.2.0";

        internal static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource LogSource { get; private set; }
        internal static ConfigEntry<KeyCode> ToggleKey { get; private set; }
        internal static ConfigEntry<bool> AutoRejoinHostAfterGame { get; private set; }
        internal static ConfigEntry<bool> AutoRehostAfterGame { get; private set; }
        internal static ConfigEntry<KeyCode> GoldShareKey { get; private set; }
        internal static ConfigEntry<bool> GoldShareAnnounce { get; private set; }

        private void Awake()
        {
            Instance = this;
            LogSource = Logger;

            // Config.Bind reads the saved value from the plugin's config file, or writes the
            // default when the entry is missing.
            ToggleKey = Config.Bind(
                "General",
                "ToggleKey",
                KeyCode.F7,
                "Hotkey to open/close the Lobby Browser on the main menu.");

            AutoRejoinHostAfterGame = Config.Bind(
                "AutoRejoin",
                "AutoRejoinHostAfterGame",
                true,
                "When returning to the main menu after a multiplayer game as a client, " +
                "automatically rejoin your previous host's lobby.");

            AutoRehostAfterGame = Config.Bind(
                "AutoRejoin",
                "AutoRehostAfterGame",
                true,
                "When returning to the main menu after a multiplayer game as the host, " +
                "automatically open a new lobby for your friends.");

            GoldShareKey = Config.Bind(
                "GoldShare",
                "GoldShareKey",
                KeyCode.G,
                "Hotkey to open/close the Gold Share panel in a match (None turns it off).");

            GoldShareAnnounce = Config.Bind(
                "GoldShare",
                "GoldShareAnnounce",
                false,
                "Announce gold you give in the chat.");

            new Harmony(PluginGuid).PatchAll();

            LogSource.LogInfo($"{PluginName} v{PluginVersion} loaded. Press {ToggleKey.Value} on the main menu to open Lobby Browser.");
        }

        private void Update()
        {
            // Called before the main-menu check, so it also runs on every other screen.
            AutoRejoinManager.Update();
            GoldShare.OnUpdate();

            if (LobbyBrowserUI.IsOnMainMenu())
            {
                // Called on every frame spent on the main menu, not just once.
                MenuButtonInjector.EnsureButton(LobbyBrowserUI.GetMenuUI());

                if (Input.GetKeyDown(ToggleKey.Value))
                {
                    LobbyBrowserUI.Toggle();
                }
            }
        }

        private void OnGUI()
        {
            // Within one OnGUI pass, later calls paint over earlier ones, so the banner appears
            // above the browser window.
            LobbyBrowserUI.Draw();
            AutoRejoinManager.DrawBanner();
            GoldShare.Draw();
        }
    }
}
