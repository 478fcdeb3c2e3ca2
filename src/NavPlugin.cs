/*
 * Plugin entry point for the navigation add-on. Awake binds config and wires delegates into the
 * overview and UI layers, then applies two Harmony patches. The sail-tick prefix lets EveNav steer
 * the ship before the game's own movement tick, but only while navigation is active. The input
 * postfix swallows the mouse wheel over the overview and marks input as GUI-owned while the Nav
 * menu is open. Unity's Update and OnGUI forward to NavUI, with exceptions logged instead of
 * propagated.
 */
using BepInEx;
using EveNavD.Core;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace EveNavD.Nav
{
    // ==========================  PLUGIN  ==========================

    [BepInPlugin(Guid, "EVE-NAV-D Navigation", Version)]
    [BepInDependency("com.prilavel.eve-nav-d", BepInDependency.DependencyFlags.HardDependency)]
    public class NavPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.prilavel.eve-nav-d.nav";
        public const string Version = "1.0.0";

        private Harmony _harmony;

        private void Awake()
        {
            // Registered first so that the patch-failure path below can already log.
            Log.Add(Logger);
            NavCfg.Bind(Config);
            // The wrapper turns any exception from NavUI.MenuOpen into "closed", so pointer checks
            // never throw.
            Ui.PointerBlock = IsMenuOpen;
            OverviewApi.RowContextMenu = OnRowMenu;
            OverviewApi.AfterPanelDraw = NavUI.DrawAfterOverview; // ▶ row button sits over the panel → draw above it
            OverviewApi.ActiveTargetAstroId = ActiveAstroId;      // gold highlight = the current target
            // A patch failure is only logged. The UI delegates set above stay wired, but the ship
            // is never driven.
            try
            {
                _harmony = new Harmony(Guid);
                // Patch the two hook classes explicitly.
                _harmony.PatchAll(typeof(Patch_SailGameTick));
                _harmony.PatchAll(typeof(Patch_InputStates));
                Logger.LogInfo("EVE-NAV-D Navigation loaded.");
            }
            catch (Exception ex)
            {
                Log.Error("Failed to apply navigation Harmony patches: " + ex);
            }
        }

        private static bool IsMenuOpen()
        {
            try { return NavUI.MenuOpen; } catch { return false; }
        }

        // Overview right-click delegate → open the Nav context menu at the given point.
        private static void OnRowMenu(NavTarget target, Vector2 guiPoint)
        {
            NavUI.OpenForTarget(target, guiPoint);
        }

        // The overview's gold-highlight provider: the object under navigation (0 = none) so the
        // overview can mark the current target.
        private static int ActiveAstroId()
        {
            NavTarget t = EveNav.Target;
            // Returns 0 when navigation is inactive, there is no target, or the target is invalid.
            return EveNav.Active && t != null && t.valid ? t.astroId : 0;
        }

        // Per-frame UI update, run once per frame outside OnGUI.
        private void Update()
        {
            try { NavUI.Update(); }
            catch (Exception ex) { Log.Error("NavUI.Update failed: " + ex); }
        }

        // Draw the navigation UI on the Repaint pass only.
        private void OnGUI()
        {
            // Layout and input events return early, so NavUI.Draw runs once per frame on Repaint.
            try { if (Event.current != null && Event.current.type != EventType.Repaint) return; NavUI.Draw(); }
            catch (Exception ex) { Log.Error("NavUI.OnGUI failed: " + ex); }
        }

        private void OnDestroy()
        {
            // Exceptions during shutdown are swallowed so teardown continues.
            if (_harmony != null) { try { _harmony.UnpatchSelf(); } catch { } }
        }

        // ==========================  HARMONY PATCHES  ==========================

        // Drive the ship before the game's sail controller runs its GameTick.
        [HarmonyPatch(typeof(PlayerMove_Sail), "GameTick")]
        internal static class Patch_SailGameTick
        {
            private static bool _logged;
            /// <summary>
            /// Returns void, so the original GameTick always runs after EveNav.Tick has acted on
            /// the same instance.
            /// </summary>
            private static void Prefix(PlayerMove_Sail __instance)
            {
                if (!_logged) { _logged = true; Log.Info("Sail tick hook is active."); }
                if (!EveNav.Active) return;
                EveNav.Tick(__instance);
            }
        }

        // While the overview panel is visible and under the cursor, zero the mouse wheel through its
        // backing field; while the Nav menu is open, mark input as taken by the GUI so clicks don't
        // reach the game. A missing field leaves the patch inert.
        [HarmonyPatch(typeof(VFInput), "UpdateGameStates")]
        internal static class Patch_InputStates
        {
            private static FieldInfo _mouseWheelField;

            private static void Postfix()
            {
                try
                {
                    if (OverviewApi.IsVisible && OverviewApi.BlocksPointer(Ui.MouseToVirtual(Ui.CurrentScale())))
                    {
                        // A failed lookup stores null again, so it is retried on each later call.
                        FieldInfo f = _mouseWheelField ?? (_mouseWheelField =
                            AccessTools.Field(typeof(VFInput), "<mouseWheel>k__BackingField"));
                        // The target is null because the backing field is static.
                        if (f != null) f.SetValue(null, 0f);
                    }
                }
                catch { }

                // This check comes after the wheel block, so wheel suppression applies whether or
                // not the menu is open.
                if (!IsMenuOpen()) return;
                // As a postfix, these flags override whatever UpdateGameStates just computed for
                // this frame.
                try { VFInput.onGUI = true; VFInput.onGUIOperate = true; }
                catch { }
            }
        }
    }
}
