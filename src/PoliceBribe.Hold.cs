/*
 * The hold that the HoldArrest prefix asks about: while a bribe offer is open for a player, the
 * game's Arrest_Server is skipped for that player.
 */
using System;

namespace Schedule1Opps
{
    internal static partial class PoliceBribe
    {
        /// <summary>
        /// True while an offer is open for this player, matched by native pointer so any wrapper of
        /// the same player counts.
        /// </summary>
        private static bool IsHeld(global::Il2CppScheduleOne.PlayerScripts.Player player)
        {
            return _offering && player != null && _playerPointer != IntPtr.Zero
                && player.Pointer == _playerPointer;
        }
    }
}
