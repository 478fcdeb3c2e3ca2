/*
 * What the orbital overview panel and the navigation plugin share. The panel sets its state
 * (IsVisible, its rect, the frame it last drew) and calls the hooks that the navigation plugin
 * fills: a row's context menu, drawing after the panel, and the astro id to highlight. The panel
 * itself is not part of this project.
 */
using System;
using UnityEngine;

namespace EveNavD.Core
{
    public static class OverviewApi
    {
        // Right click on a panel row: the row's body and the click in GUI pixels.
        public static Action<NavTarget, Vector2> RowContextMenu;
        // Called after the panel has drawn, with the UI scale it drew at.
        public static Action<float> AfterPanelDraw;
        // Astro id of the row to highlight, 0 for none.
        public static Func<int> ActiveTargetAstroId;

        public static bool IsVisible;
        // The panel's rect in virtual units.
        public static Rect PanelRect;
        // Time.frameCount of the panel's last draw, -1 before it has drawn.
        public static int DrawnFrame = -1;

        public static bool BlocksPointer(Vector2 virtualPoint) => IsVisible && PanelRect.Contains(virtualPoint);
    }
}
