/*
 * The liveness test OppsDraw runs before it draws with a texture or reuses its cached one.
 */
using UnityEngine;

namespace Schedule1Opps
{
    internal static partial class OppsDraw
    {
        /// <summary>
        /// Unity's comparison treats a destroyed texture as null, so a texture freed by the engine
        /// or lost with a scene reads as not alive, the same as a missing one.
        /// </summary>
        static bool IsAlive(Texture2D texture)
        {
            return texture != null;
        }
    }
}
