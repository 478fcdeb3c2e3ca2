/*
 * The plugin's shared log. Plugins register their loader log source with Add; Info and Error
 * then write each line to every registered sink, so code without a plugin instance at hand (the
 * autopilot, the menu) still logs where the loader shows it.
 */
using System.Collections.Generic;
using BepInEx.Logging;

namespace EveNavD.Core
{
    public static class Log
    {
        private static readonly List<ManualLogSource> _sinks = new List<ManualLogSource>();

        public static void Add(ManualLogSource sink)
        {
            // A sink registered twice would print every line twice.
            if (sink != null && !_sinks.Contains(sink)) _sinks.Add(sink);
        }

        public static void Info(string message)
        {
            foreach (ManualLogSource sink in _sinks) sink.LogInfo(message);
        }

        public static void Error(string message)
        {
            foreach (ManualLogSource sink in _sinks) sink.LogError(message);
        }
    }
}
