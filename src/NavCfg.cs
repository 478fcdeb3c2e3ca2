/*
 * Holds the plugin's BepInEx configuration entries. Bind registers each under its section and key
 * with a default and description, which loads the stored value or writes the default. Every field
 * is null until Bind runs, so it must run before any setting is read. The autopilot and picker
 * read .Value on each use, so a changed setting applies on the next tick or pick.
 */
using BepInEx.Configuration;

namespace EveNavD.Nav
{
    internal static class NavCfg
    {
        /// <summary>
        /// Raised to at least 0.05 by the autopilot before it multiplies the mecha's max sail
        /// speed.
        /// </summary>
        public static ConfigEntry<float> SpeedFactor;
        /// <summary>
        /// Raised to at least 0.1; multiplied by the speed limit, it gives the per-second
        /// acceleration budget.
        /// </summary>
        public static ConfigEntry<float> AccelRatio;
        public static ConfigEntry<float> OrbitSpeedFactor;
        public static ConfigEntry<float> AlignDrift;
        public static ConfigEntry<float> ApproachAlignDeg;
        public static ConfigEntry<bool> SteeringOnly;
        /// <summary>
        /// Raised to at least 0 before being passed to UseSailEnergy.
        /// </summary>
        public static ConfigEntry<float> EnergyScale;

        /// <summary>
        /// ShouldWarp raises values under 200 to 200, and the stop distance never exceeds 500 plus
        /// 0.1 times the current warp speed.
        /// </summary>
        public static ConfigEntry<float> WarpDropDistance;
        public static ConfigEntry<bool> AllowEmptySystem;

        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<bool> ShowFlightPath;
        /// <summary>
        /// The picker treats negative padding as 0.
        /// </summary>
        public static ConfigEntry<float> PickPadding;
        /// <summary>
        /// When off, only the ring around a body counts as a hit.
        /// </summary>
        public static ConfigEntry<bool> PickNameText;
        public static ConfigEntry<bool> DebugRegions;

        public static void Bind(ConfigFile cfg)
        {
            SpeedFactor = cfg.Bind("Navigation", "SpeedFactor", 1.0f,
                "Fraction of the mecha's max sail speed the autopilot is allowed to use.");
            AccelRatio = cfg.Bind("Navigation", "AccelRatio", 0.6f,
                "Acceleration budget as a multiple of max sail speed per second (0.6 = 1.7 s from rest to full speed).");
            OrbitSpeedFactor = cfg.Bind("Navigation", "OrbitSpeedFactor", 0.5f,
                "Fraction of max sail speed used on the tangential leg of an orbit. " +
                "Capped automatically by the acceleration budget so the circle cannot degrade into a wider one.");
            AlignDrift = cfg.Bind("Navigation", "AlignDrift", 1.0f,
                "Forward drift (u/s) used by 'Align to' to keep the nose on the target while holding station.");
            ApproachAlignDeg = cfg.Bind("Navigation", "ApproachAlignDeg", 12.0f,
                "Approach first turns the travel direction onto the target and only opens the throttle once it is within this many degrees (0 = accelerate immediately).");
            SteeringOnly = cfg.Bind("Navigation", "SteeringOnly", false,
                "Orbit / Keep at range only steer and keep the hull's current speed (player controls the throttle with Shift/S). " +
                "Off by default: the radius / distance is then held exactly.");
            EnergyScale = cfg.Bind("Navigation", "EnergyScale", 0.36f,
                "Energy cost multiplier for autopilot thrust. Vanilla sail thrust uses 0.36.");
            AllowEmptySystem = cfg.Bind("Warp", "AllowEmptySystem", false,
                "Also offer warp for other star systems that have no interstellar logistics station and no orbital collector. " +
                "Off by default: the warp entry is hidden for empty systems.");
            WarpDropDistance = cfg.Bind("Warp", "WarpDropDistance", 4000.0f,
                "Surface distance at which warp is released as the ship arrives (mirrors the vanilla 500 + warpSpeed * 0.1 rule, capped here).");
            ShowFlightPath = cfg.Bind("UI", "ShowFlightPath", false,
                "Draw the flight-path overlay: a line along the hull's velocity and the target orbit ring while orbiting / keeping range. " +
                "Also toggled by the checkbox at the bottom of the HUD.");
            ShowHud = cfg.Bind("UI", "ShowHud", true,
                "Draw the navigation HUD, the target marker and the sail hint.");
            PickPadding = cfg.Bind("Picking", "Padding", 4.0f,
                "Extra pixels added around a body's ring when right-click picking.");
            PickNameText = cfg.Bind("Picking", "NameTextClickable", true,
                "Also treat the body's name plate (right of the body) as part of the click target.");
            DebugRegions = cfg.Bind("Picking", "DebugRegions", false,
                "Draw the computed pick geometry (ring + name plate) near the cursor, for tuning.");
        }
    }
}
