/*
 * A body the plugin can navigate to: a star, a planet or a hive, held by its astro id with the
 * position and velocity last read from the galaxy's astro table. The From* factories copy what
 * the body tells about itself (name, radius, the body it orbits, its star system) and read its
 * position once; Refresh reads it again and clears valid once the body is gone, for instance
 * after a return to the title screen.
 */
namespace EveNavD.Core
{
    public sealed class NavTarget
    {
        public string name;
        public bool valid;
        public int astroId;
        // Universe position and velocity (units per second).
        public VectorLF3 pos;
        public VectorLF3 vel;
        // The radius the picker tests and ranges are measured from.
        public double radius;
        // Astro id of the body this one orbits, 0 for a star.
        public int orbitCenterId;
        // Index of its star system in the galaxy's stars, -1 where it has none.
        public int starIndex = -1;

        public static NavTarget FromStar(StarData star)
        {
            if (star == null) return null;
            return Make(star.displayName, star.id, star.viewRadius, 0, star.index);
        }

        public static NavTarget FromPlanet(PlanetData planet)
        {
            if (planet == null) return null;
            // A moon circles its planet, a planet its star.
            int center = planet.orbitAroundPlanet != null ? planet.orbitAroundPlanet.id
                : (planet.star != null ? planet.star.id : 0);
            return Make(planet.displayName, planet.id, planet.realRadius, center,
                planet.star != null ? planet.star.index : -1);
        }

        public static NavTarget FromHive(HiveSystem hive)
        {
            if (hive == null) return null;
            // A hive has no surface, so its ranges count from its centre.
            StarData star = hive.starData;
            return Make(hive.displayName, hive.hiveAstroId, 0d, star != null ? star.id : 0,
                star != null ? star.index : -1);
        }

        private static NavTarget Make(string name, int astroId, double radius, int orbitCenterId, int starIndex)
        {
            var t = new NavTarget
            {
                name = name,
                valid = true,
                astroId = astroId,
                radius = radius,
                orbitCenterId = orbitCenterId,
                starIndex = starIndex
            };
            t.Refresh();
            return t;
        }

        public void Refresh()
        {
            GameData data = GameMain.data;
            AstroData[] astros = data != null && data.galaxy != null ? data.galaxy.astrosData : null;
            if (astros == null || astroId <= 0 || astroId >= astros.Length || astros[astroId].id != astroId)
            {
                valid = false;
                return;
            }
            pos = astros[astroId].uPos;
            // One tick ahead, times 60 ticks a second.
            vel = (astros[astroId].uPosNext - astros[astroId].uPos) * 60.0;
        }

        public double SurfaceDistance(VectorLF3 p) => (p - pos).magnitude - radius;
    }
}
