/*
 * Base of the tests: each test gets the example's small game and a freshly started plugin, the
 * plugin's log captured, and on its end the game goes back to the title screen, the plugin is
 * destroyed and the static state that a test can change is put back. The plugin's state is
 * static, so the tests run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EveNavD.Core;
using EveNavD.Example;
using EveNavD.Nav;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EveNavD.Tests
{
    public abstract class PluginTest : IDisposable
    {
        protected readonly Host Host;
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        protected PluginTest()
        {
            Console.SetOut(_log);
            // What the plugin remembers for the whole run: first-time log lines and timers.
            SetStatic(typeof(NavPlugin).GetNestedType("Patch_SailGameTick", BindingFlags.NonPublic), "_logged", false);
            ((HashSet<string>)typeof(EveNav).GetField("_loggedCancels", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            SetStatic(typeof(EveNav), "_warpCooldown", 0);
            SetStatic(typeof(EveNav), "_orbitPlaneTarget", -1);
            SetStatic(typeof(NavUI), "_loggedGateAstro", -1);
            SetStatic(typeof(NavUI), "_sailHintTime", 0f);
            SetStatic(typeof(NavUI), "_warnedLockedAt", -10f);
            EveNav.ApproachRange = 600d;
            EveNav.OrbitRange = 1500d;
            EveNav.KeepRange = 2500d;
            Host = new Host();
            Host.Start();
        }

        public void Dispose()
        {
            Host.Stop();
            NavApi.Items.Clear();
            OverviewApi.IsVisible = false;
            OverviewApi.DrawnFrame = -1;
            Cursor.lockState = CursorLockMode.Locked;
            Console.SetOut(_console);
        }

        private static void SetStatic(Type type, string field, object value)
            => type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        protected string Log => _log.ToString();
        protected Player Player => Host.Player;
        protected List<string> Labels => Host.Labels.Select(p => p.text).ToList();
        protected IEnumerable<Painted> Fills(Color c) => GUI.painted.Where(p => p.text == null && Same(p.color, c));

        private static bool Same(Color a, Color b)
            => Math.Abs(a.r - b.r) < 1e-4 && Math.Abs(a.g - b.g) < 1e-4 && Math.Abs(a.b - b.b) < 1e-4 && Math.Abs(a.a - b.a) < 1e-4;

        // Opens the space menu on a body with the cursor freed.
        protected void OpenOn(PlanetData body)
        {
            Host.FreeCursor();
            Host.RightClick(Host.ScreenOf(Host.Pos(body)));
        }

        private protected void Issue(NavMode mode, PlanetData body, bool warp = false)
            => EveNav.Issue(mode, NavTarget.FromPlanet(body), warp);

        protected double Surface(PlanetData body) => (Player.uPosition - Host.Pos(body)).magnitude - body.realRadius;

        protected static VectorLF3 V(double x, double y, double z) => new VectorLF3(x, y, z);
    }
}
