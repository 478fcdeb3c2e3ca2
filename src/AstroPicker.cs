/*
 * Finds which star or planet a right-click lands on. Pick walks every star and then that star's
 * planets. For each body, Consider projects it through Project and ProjectUPos, which hand off to
 * Ui. It then tests the mouse against a ring around the projected centre and, when enabled,
 * against a name plate from NameRect, and keeps the lowest-scoring hit. The only state passed
 * along is the running best target and its score, by reference, and nothing is cached between
 * calls, so each pick reads the current galaxy, camera and config.
 */
using UnityEngine;
using EveNavD.Core;

namespace EveNavD.Nav
{
    // Screen-space picking for right-click actions on stars and planets.
    // Each body gets a minimum hit ring, and optionally a hit rectangle for its name text drawn to the right of it.
    internal static class AstroPicker
    {
        /// <summary>
        /// A body that projects to a few pixels still gets a 13 px radius, with PickPadding added
        /// on top, so with the default 4 px padding a tiny planet is hit anywhere within 17 px of
        /// its centre.
        /// </summary>
        public const float RingMinPx = 13f;        // minimum ring radius for hit testing

        public const float NameHeightPx = 18f;     // height of the name plate hit rectangle
        public const float NameGapPx = 5f;
        public const float NameFontPx = 14f;

        // Nearest clickable body to the GUI mouse position that has a valid id. Returns null when nothing is hit.
        public static NavTarget Pick(Vector2 guiMouse)
        {
            var data = GameMain.data;
            if (data == null || data.galaxy == null) return null;
            var cam = GameCamera.main;
            if (cam == null) return null;
            float screenH = Screen.height;
            // Tangent of half the vertical field of view, used for projection; a field of view at
            // or near zero would make it vanish, so picking returns null then.
            float halfFovTan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (halfFovTan <= 0.0001f) return null;

            float pad = Mathf.Max(0f, NavCfg.PickPadding.Value);
            bool useName = NavCfg.PickNameText.Value;
            NavTarget best = null;
            float bestScore = float.MaxValue;

            var g = data.galaxy;
            if (g.stars == null) return null;
            // Stars are visited before their own planets, and Consider only accepts a strictly
            // lower score, so on a tie the body met first is kept.
            for (int si = 0; si < g.stars.Length; si++)
            {
                var star = g.stars[si];
                if (star == null) continue;
                Consider(true, star, null, star.id, star.displayName, star.viewRadius, guiMouse, cam, halfFovTan, screenH, pad, useName, ref best, ref bestScore);
                if (star.planets == null) continue;
                for (int pi = 0; pi < star.planets.Length; pi++)
                {
                    var planet = star.planets[pi];
                    if (planet == null) continue;
                    Consider(false, star, planet, planet.id, planet.displayName, planet.realRadius, guiMouse, cam, halfFovTan, screenH, pad, useName, ref best, ref bestScore);
                }
            }
            return best;
        }

        // A ring hit scores the projected radius; a hit on the name plate only scores 1_000_000 plus that radius,
        // so a ring hit wins over a name plate. Among equal kinds the smaller projected body wins.
        private static void Consider(bool isStar, StarData star, PlanetData planet, int astroId, string name,
            double uRadius, Vector2 guiMouse, Camera cam, float halfFovTan, float screenH, float pad,
            bool useName, ref NavTarget best, ref float bestScore)
        {
            if (astroId <= 0) return;
            if (!Project(astroId, uRadius, cam, halfFovTan, screenH, out Vector2 c, out float pr)) return;
            // The raised radius is used for the circle test and the name plate offset, while the
            // score below uses the raw projected radius pr.
            float ringPx = Mathf.Max(pr, RingMinPx);
            float dx = c.x - guiMouse.x;
            float dy = c.y - guiMouse.y;
            float rr = ringPx + pad;
            bool inRing = dx * dx + dy * dy <= rr * rr;
            bool inName = false;
            // The name plate is tested only after a ring miss, so a point inside both counts as a
            // ring hit.
            if (!inRing && useName)
            {
                inName = NameRect(c, ringPx, name).Contains(guiMouse);
            }
            if (!inRing && !inName) return;

            float score = inRing ? pr : 1_000_000f + pr;
            // Checked before the NavTarget is built, so a worse hit allocates nothing.
            if (score >= bestScore) return;
            var t = isStar ? NavTarget.FromStar(star) : NavTarget.FromPlanet(planet);
            if (t == null || !t.valid) return;
            // Example: a body with an empty display name and id 205 is offered as "#205".
            if (string.IsNullOrEmpty(t.name)) t.name = "#" + astroId;
            bestScore = score;
            best = t;
        }

        // Hit rectangle of the name text: starts right of the ring plus a gap, centred vertically on the body.
        public static Rect NameRect(Vector2 centre, float ringPx, string name)
        {
            float width = EstimateTextWidth(name, NameFontPx) + 8f;
            // Example: a centre of (100, 200) with a 13 px ring gives a rectangle from x = 118 and
            // y = 191, 18 px tall, which is 9 px above and below the centre.
            float x = centre.x + ringPx + NameGapPx;
            float y = centre.y - 9f;
            return new Rect(x, y, width, NameHeightPx);
        }

        // Estimated rendered width of a text.
        public static float EstimateTextWidth(string s, float fontSize) => Ui.EstimateTextWidth(s, fontSize);

        // Projects an astro to GUI coordinates and back-projects its apparent radius in pixels.
        public static bool Project(int astroId, double uRadius, Camera cam, float halfFovTan, float screenH,
            out Vector2 guiPoint, out float pixRadius)
        {
            guiPoint = Vector2.zero;
            pixRadius = 0f;
            var data = GameMain.data;
            if (data == null || data.galaxy == null) return false;
            var astros = data.galaxy.astrosData;
            // Ids index astrosData; a zero, negative or out-of-range id returns false with a zero
            // point and radius.
            if (astros == null || astroId <= 0 || astroId >= astros.Length) return false;
            return ProjectUPos(astros[astroId].uPos, uRadius, cam, halfFovTan, screenH, out guiPoint, out pixRadius);
        }

        // Projects a raw galaxy-space uPos to GUI coordinates.
        public static bool ProjectUPos(VectorLF3 upos, double uRadius, Camera cam, float halfFovTan, float screenH,
            out Vector2 guiPoint, out float pixRadius)
            => Ui.ProjectUPos(upos, uRadius, cam, halfFovTan, screenH, out guiPoint, out pixRadius);
    }
}
