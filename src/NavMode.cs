/*
 * Gives each autopilot steering state a name, held as one value.
 */
namespace EveNavD.Nav
{
    internal enum NavMode
    {
        /// <summary>
        /// First member, so it is zero and the default value.
        /// </summary>
        None,
        Approach,
        Orbit,
        KeepRange,
        Align,
        Stop
    }
}
