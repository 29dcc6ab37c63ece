/*
 * The hold that the HoldArrest prefix asks about: while a bribe offer is open for a player, the
 * game's Arrest_Server is skipped for that player.
 */
using System;
using UnityEngine;

namespace Schedule1Opps
{
    internal static partial class PoliceBribe
    {
        /// <summary>
        /// True while an offer is open for this player, matched by native pointer so any wrapper of
        /// the same player counts. Past the hard deadline the hold lapses even if no Tick has run
        /// to clear the offer, so a stalled offer never blocks the arrest for good.
        /// </summary>
        private static bool IsHeld(global::Il2CppScheduleOne.PlayerScripts.Player player)
        {
            return _offering && player != null && _playerPointer != IntPtr.Zero
                && player.Pointer == _playerPointer
                && (_hardDeadline <= 0f || Time.unscaledTime <= _hardDeadline);
        }
    }
}
