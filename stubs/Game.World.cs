/*
 * Stand-in for the game's world data as the plugin reads it: GameMain and GameData, the galaxy
 * with its stars, planets, hives and astro table, factories with their logistics stations, the
 * galactic station pool, the camera, the starmap with its three hover objects, the language
 * switch and the on-screen tip. Plain data in the global namespace, as in the game's assembly;
 * the host's side builds the world and the plugin reads it. No planet moves.
 */
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static Player mainPlayer;
    public static bool isRunning;
    public static bool isPaused;
    public static PlanetData localPlanet;
    public static StarData localStar;
}

public class GameData
{
    public GalaxyData galaxy;
    public GalacticTransport galacticTransport;
    // The floating origin: universe positions are drawn relative to relativePos, turned by the
    // inverse of relativeRot.
    public VectorLF3 relativePos;
    public Quaternion relativeRot = Quaternion.identity;
}

public class GalaxyData
{
    public StarData[] stars;
    // Indexed by astro id; an unused slot has id 0.
    public AstroData[] astrosData;
}

// A struct in the game too: entries are read without a null check.
public struct AstroData
{
    public int id;
    public VectorLF3 uPos;
    // Where the body will be one tick later.
    public VectorLF3 uPosNext;
}

public class StarData
{
    public int id;
    public int index;
    public string displayName;
    public float viewRadius;
    public PlanetData[] planets;
}

public class PlanetData
{
    public int id;
    public string displayName;
    public float realRadius;
    public StarData star;
    // Set for a moon: the planet it circles.
    public PlanetData orbitAroundPlanet;
    // Set while the planet's factory is loaded.
    public PlanetFactory factory;
}

public class HiveSystem
{
    public int hiveAstroId;
    public string displayName;
    public StarData starData;
}

public class PlanetFactory
{
    public PlanetTransport transport;
}

public class PlanetTransport
{
    // Slot 0 is unused; slots below stationCursor have been handed out.
    public StationComponent[] stationPool;
    public int stationCursor;
}

public class GalacticTransport
{
    public StationComponent[] stationPool;
    public int stationCursor;
}

public class StationComponent
{
    public int id;
    public int planetId;
    public bool isStellar;
    public bool isCollector;
}

public static class GameCamera
{
    public static Camera main;
}

public class UIRoot
{
    public static UIRoot instance;
    public UIGame uiGame;
}

public class UIGame
{
    public UIStarmap starmap;
}

public class UIStarmap
{
    public bool active;
    public UIStarmapPlanet mouseHoverPlanet;
    public UIStarmapHive mouseHoverHive;
    public UIStarmapStar mouseHoverStar;
}

public class UIStarmapPlanet
{
    public PlanetData planet;
}

public class UIStarmapHive
{
    public HiveSystem hive;
}

public class UIStarmapStar
{
    public StarData star;
}

public static class Localization
{
    // True while the game runs in Chinese.
    public static bool isZHCN;
}

public static class UIRealtimeTip
{
    // Host side: the last text the game was asked to pop up.
    public static string lastText;

    public static void Popup(string text) { lastText = text; }
}
