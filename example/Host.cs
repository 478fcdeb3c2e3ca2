/*
 * Plays the host's part for the plugin, with the stand-ins only: builds a small game (two star
 * systems, the player sailing near a planet, a camera on the target), starts the plugin as the
 * loader does, runs frames as the engine does at 60 a second, and acts as the player through
 * Input and Cursor, finding menu rows by the labels that the painting stand-in kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EveNavD.Nav;
using UnityEngine;

namespace EveNavD.Example
{
    public class Host
    {
        public const float Dt = 1f / 60f;

        // One plugin for the process, as the loader makes one; each Start is a fresh Awake.
        private static NavPlugin _plugin;
        private long _tick;
        // Astro id to universe position, gathered while the bodies are made.
        private readonly Dictionary<int, VectorLF3> _bodies = new Dictionary<int, VectorLF3>();

        public Player Player;
        public PlayerMove_Sail Sail;
        public Camera Camera;
        public StarData Home, Far;
        public PlanetData Near, Second, FarPlanet;
        // The universe position the camera looks at.
        public VectorLF3 LookAt;

        public Host()
        {
            Home = Star(100, 0, "Alpha", new VectorLF3(0, 0, 0));
            Near = Planet(Home, 101, "Alpha I", new VectorLF3(200000, 0, 0), 200f);
            Second = Planet(Home, 102, "Alpha II", new VectorLF3(-300000, 0, 50000), 180f);
            Far = Star(200, 1, "Beta", new VectorLF3(0, 0, 1200000));
            FarPlanet = Planet(Far, 201, "Beta I", new VectorLF3(60000, 0, 1200000), 200f);
            var astros = new AstroData[300];
            foreach (var body in _bodies) astros[body.Key] = new AstroData { id = body.Key, uPos = body.Value, uPosNext = body.Value };
            GameMain.data = new GameData
            {
                galaxy = new GalaxyData { stars = new[] { Home, Far }, astrosData = astros },
                // The second system's interstellar station, in a factory that isn't loaded.
                galacticTransport = new GalacticTransport
                {
                    stationPool = new[] { null, new StationComponent { id = 1, planetId = FarPlanet.id, isStellar = true } },
                    stationCursor = 2
                }
            };
            Player = new Player { sailing = true, uPosition = Pos(Near) + new VectorLF3(0, 0, -12000), uVelocity = new VectorLF3(200, 0, 0) };
            Player.mecha = new Mecha
            {
                maxSailSpeed = 2000f, coreEnergy = 5e9, thrusterLevel = 3, warpStartPowerPerSpeed = 50,
                warperCount = 5, autoReplenishWarper = true
            };
            Sail = new PlayerMove_Sail { player = Player, maxWarpSpeed = 80000 };
            GameMain.mainPlayer = Player;
            GameMain.isRunning = true;
            GameMain.isPaused = false;
            GameMain.localStar = Home;
            GameMain.localPlanet = null;
            GameCamera.main = Camera = new Camera();
            UIRoot.instance = new UIRoot { uiGame = new UIGame { starmap = new UIStarmap() } };
            VFInput.inFullscreenGUI = false;
            UIRealtimeTip.lastText = null;
            Cursor.lockState = CursorLockMode.Locked;
            LookAt = Pos(Near);
            Follow();
        }

        private StarData Star(int id, int index, string name, VectorLF3 pos)
        {
            _bodies[id] = pos;
            return new StarData { id = id, index = index, displayName = name, viewRadius = 2000f, planets = new PlanetData[0] };
        }

        private PlanetData Planet(StarData star, int id, string name, VectorLF3 pos, float radius)
        {
            _bodies[id] = pos;
            var p = new PlanetData { id = id, displayName = name, realRadius = radius, star = star };
            star.planets = star.planets.Concat(new[] { p }).ToArray();
            return p;
        }

        public VectorLF3 Pos(PlanetData p) => GameMain.data.galaxy.astrosData[p.id].uPos;

        // ---------------- the loader and the engine ----------------

        public void Start()
        {
            _plugin = _plugin ?? new NavPlugin();
            Message("Awake");
        }

        // Back to the title screen, then the plugin is destroyed.
        public void Stop()
        {
            GameMain.data = null;
            Frame();
            Message("OnDestroy");
        }

        // Unity calls a plugin's Awake, Update, OnGUI and OnDestroy by name.
        public static void Message(string name)
            => typeof(NavPlugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);

        // One frame: input, the game's input states (then what the game's own UI adds to them),
        // Update, the sail tick, the camera, OnGUI.
        public void Frame(Action input = null, Action states = null)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = Dt;
            Time.unscaledTime += Dt;
            Input.NewFrame();
            input?.Invoke();
            VFInput.UpdateGameStates();
            states?.Invoke();
            Message("Update");
            if (GameMain.data != null) { Sail.GameTick(++_tick); Follow(); }
            Event.current = new Event { type = EventType.Repaint };
            Message("OnGUI");
        }

        public void Fly(float seconds, Action<int> everySecond = null)
        {
            int frames = (int)Math.Round(seconds * 60f);
            for (int i = 1; i <= frames; i++)
            {
                Frame();
                if (i % 60 == 0) everySecond?.Invoke(i / 60);
            }
        }

        // The floating origin follows the player; the camera sits a little behind and above it,
        // looking at LookAt.
        private void Follow()
        {
            GameMain.data.relativePos = Player.uPosition;
            Vector3 ahead = (Vector3)(LookAt - Player.uPosition).normalized;
            Camera.transform.position = new Vector3(0f, 12f, 0f) - ahead * 40f;
            Camera.transform.rotation = Quaternion.FromToRotation(Vector3.forward, (Vector3)(LookAt - Player.uPosition) - Camera.transform.position);
        }

        // Where a universe position shows on screen, in the engine's screen pixels (y up).
        public Vector3 ScreenOf(VectorLF3 upos)
            => Camera.WorldToScreenPoint((Vector3)Maths.QInvRotateLF(GameMain.data.relativeRot, upos - GameMain.data.relativePos));

        // ---------------- the player ----------------

        public void FreeCursor() => Cursor.lockState = CursorLockMode.None;

        public void RightClick(Vector3 screen, float held = 0.1f)
        {
            Frame(() => { Input.mousePosition = screen; Input.buttonsDown.Add(1); });
            if (held > Dt) Fly(held - Dt);
            Frame(() => Input.buttonsUp.Add(1));
        }

        public IEnumerable<Painted> Labels => GUI.painted.Where(p => p.text != null).ToList();

        // In the next frame, points at the centre of the label painted with this text and acts
        // there; false when no such label was painted.
        public bool At(string label, Action act)
        {
            Painted[] found = Labels.Where(p => p.text == label).ToArray();
            if (found.Length == 0) return false;
            Vector2 c = found[0].rect.center;
            Frame(() => { Input.mousePosition = new Vector3(c.x, Screen.height - c.y, 0f); act(); });
            return true;
        }

        public bool Click(string label) => At(label, () => Input.buttonsDown.Add(0));

        public void Press(KeyCode key) => Frame(() => Input.keysDown.Add(key));

        public void Type(string digits)
        {
            foreach (char c in digits) Press(KeyCode.Alpha0 + (c - '0'));
        }

        // Frees the cursor, right-clicks the body, picks the command's row, then the range's
        // preset row, or types the range into Custom... when no preset has it.
        public bool Command(PlanetData body, string row, double range = 0)
        {
            FreeCursor();
            RightClick(ScreenOf(Pos(body)));
            if (!Click(row)) return false;
            if (range <= 0 || Click(EveNavD.Core.Ui.FmtPreset(range))) return true;
            if (!Click("Custom...")) return false;
            Type(((long)Math.Round(range)).ToString());
            Press(KeyCode.Return);
            return true;
        }
    }
}
