/*
 * Lets other plugins add rows to the navigation menu. AddMenuItem registers a NavMenuItem under
 * its unique Key, Find looks one up, and the menu reads Items in registration order. It also
 * exposes whether the menu is open and a way to cancel navigation.
 */
using System;
using System.Collections.Generic;
using EveNavD.Core;

namespace EveNavD.Nav
{
    // A row offered in the navigation menu.
    public sealed class NavMenuItem
    {
        public string Key;                                 // unique caller id, e.g. "MyMod.WarpHereShip"
        public Func<string> Label;                         // menu text
        public Func<NavTarget, bool> Visible;              // null = always visible
        public Func<NavTarget, bool> Enabled;              // null = enabled
        public Action<NavTarget> Invoke;                   // receives the current target
    }

    // Public extension point. Other plugins may add rows to the navigation menu.
    public static class NavApi
    {
        private static readonly List<NavMenuItem> _items = new List<NavMenuItem>();

        // Re-adding the same Key is ignored.
        public static void AddMenuItem(NavMenuItem item)
        {
            // Items without a Key are dropped, and for a repeated Key the first registration
            // stays.
            if (item == null || string.IsNullOrEmpty(item.Key)) return;
            if (Find(item.Key) != null) return;
            _items.Add(item);
        }

        internal static NavMenuItem Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Linear scan with ordinal string comparison.
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Key == key) return _items[i];
            return null;
        }

        /// <summary>
        /// Returns the list itself, not a copy.
        /// </summary>
        internal static IList<NavMenuItem> Items => _items;

        public static bool IsMenuOpen => NavUI.MenuOpen;
        public static void CancelNavigation() => EveNav.Cancel();
    }
}
