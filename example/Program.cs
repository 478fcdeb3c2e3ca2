/*
 * Starts the plugin in a small game and flies one command from its menu, as a player would:
 *   dotnet run --project example -- [approach|orbit|keep|align|warp|stop] [range m] [seconds] [near|far]
 * Defaults: approach 2000 20 near. Prints the plugin's log as it comes, once a second the mode,
 * the distance to the target's surface, the relative speed and how far the travel points off the
 * target, and at the end the lines that the HUD painted. Stop first approaches for a few
 * seconds, then stops from the menu that a right click on empty space opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EveNavD.Core;
using EveNavD.Nav;
using UnityEngine;

namespace EveNavD.Example
{
    public static class Program
    {
        private static readonly Dictionary<string, string> Rows = new Dictionary<string, string>
        {
            { "approach", "Approach" }, { "orbit", "Orbit" }, { "keep", "Keep at range" },
            { "align", "Align to" }, { "warp", "Warp to" }, { "stop", "Stop" }
        };

        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "approach";
            double range = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 2000;
            float seconds = args.Length > 2 ? float.Parse(args[2], CultureInfo.InvariantCulture) : 20f;
            string which = args.Length > 3 ? args[3] : "near";
            if (!Rows.ContainsKey(command) || (which != "near" && which != "far"))
            {
                Console.WriteLine("usage: [approach|orbit|keep|align|warp|stop] [range m] [seconds] [near|far]");
                return 2;
            }

            var host = new Host();
            PlanetData target = which == "far" ? host.FarPlanet : host.Near;
            host.LookAt = host.Pos(target);
            host.Start();
            host.Frame();
            Report(host, target, 0);

            bool ranged = command == "approach" || command == "orbit" || command == "keep";
            string row = command == "stop" ? "Approach" : Rows[command];
            Console.WriteLine("> right click on " + target.displayName + ", then " + row + (ranged ? " at " + Ui.FmtDist(range) : ""));
            bool ok = host.Command(target, row, command == "stop" ? 2000 : (ranged ? range : 0));
            if (ok && command == "stop")
            {
                host.Fly(3f, s => Report(host, target, s));
                Console.WriteLine("> right click on empty space, then Stop");
                host.RightClick(new Vector3(150f, 150f, 0f));
                ok = host.Click("Stop");
            }
            if (!ok)
            {
                Console.WriteLine("the menu showed no such row; painted: " + string.Join(" | ", LabelTexts(host)));
                return 1;
            }

            host.Fly(seconds, s => Report(host, target, s));
            Console.WriteLine("HUD: " + string.Join(" | ", LabelTexts(host)));
            return 0;
        }

        private static IEnumerable<string> LabelTexts(Host host)
        {
            foreach (Painted label in host.Labels) yield return label.text;
        }

        private static void Report(Host host, PlanetData target, int second)
        {
            Player p = host.Player;
            VectorLF3 to = host.Pos(target) - p.uPosition;
            // The bodies stand still, so the speed relative to the target is the ship's own.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "t={0,3}s  mode={1,-9} dist={2,10}  rel={3,10}  heading {4,3:0}° off{5}",
                second, EveNav.Mode, Ui.FmtDist(to.magnitude - target.realRadius), Ui.FmtSpeed(p.uVelocity.magnitude),
                VectorLF3.AngleDEG(p.uVelocity, to),
                p.warping ? "  WARP " + Ui.FmtSpeed(host.Sail.currentWarpSpeed) : ""));
        }
    }
}
