/*
 * Loads the mod under BepInEx: it binds its settings, applies every Harmony patch in the assembly,
 * and each frame opens, closes or toggles the Unlock Tree window from the keyboard. The three
 * small patches at the end make the game see Ui.Typing as chat or text-input focus, and they hold
 * back the game's menu while the window is open or has just closed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnlockTree
{
    [BepInPlugin(Guid, "Unlock Tree", Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "ixravex.unlocktree";
        public const string Version = "0.2.2";

        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<Vector2> ButtonOffset;

        internal static ConfigEntry<bool> DevMode;
        Harmony _harmony;

        void Awake()
        {
            // Instance and Log are set before anything else, because other classes log through
            // Plugin.Log.
            Instance = this; Log = Logger;
            ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F7), "Open / close the Unlock Tree window");
            DevMode = Config.Bind("Dev", "DevMode", false, "Show the Arrange tool: lay out every node of every page by hand. The layout is saved to unlocktree.layout.json in this folder; deploy.sh ships it inside the mod");
            ButtonOffset = Config.Bind("General", "InventoryButtonOffset", Vector2.zero, "Move the inventory button if it overlaps another mod's button");

            _harmony = new Harmony(Guid);
            // Passing the assembly registers every [HarmonyPatch] class in it, including the three
            // patches below.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("Unlock Tree loaded");
        }
        void OnDestroy()
        {
            // UnpatchSelf removes only the patches made under this Guid. The null check covers a
            // Harmony instance that was never created.
            _harmony?.UnpatchSelf();
            SagaWindow.Close();
            SagaWindow.Destroy();
            InventoryButton.Destroy();
        }

        void Update()
        {
            // With no local player, such as in the main menu or while loading, the window is
            // forced shut every frame and no keys are handled.
            if (Player.m_localPlayer == null) { SagaWindow.Close(); return; }

            // The toggle key is ignored while the console, chat or text input has focus.
            // TextInput.IsVisible is patched to include Ui.Typing, so this check also covers
            // Ui.Typing. The return keeps the same frame from also reaching the Escape check.
            if (ToggleKey.Value.IsDown() && !Console.IsVisible()
                && !(Chat.instance && Chat.instance.HasFocus()) && !TextInput.IsVisible())
            { SagaWindow.Toggle(); return; }
            if (SagaWindow.IsOpen && Input.GetKeyDown(KeyCode.Escape) && !Ui.ConsumeEscape())
                SagaWindow.Close();
        }
        void LateUpdate()
        {
            // LateUpdate runs after every Update, so during the next frame's Update WasTyping
            // still holds this frame's Typing value.
            Ui.WasTyping = Ui.Typing;
        }
    }

    /// <summary>
    /// Each postfix ORs Ui.Typing into the game's answer, so any game code that asks these methods
    /// sees text entry in progress.
    /// </summary>
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    static class TypingIsTextInput { static void Postfix(ref bool __result) => __result = __result || Ui.Typing; }
    [HarmonyPatch(typeof(Chat), "HasFocus")]
    static class TypingIsChatFocus { static void Postfix(ref bool __result) => __result = __result || Ui.Typing; }
    /// <summary>
    /// Returning false skips the game's Menu.Update. It runs normally only when the window is shut
    /// and was not closed this frame, so the Escape press that closed the window does not also
    /// reach the menu.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    static class KeepMenuClosed { static bool Prefix() => !SagaWindow.IsOpen && !SagaWindow.ClosedThisFrame; }
}
