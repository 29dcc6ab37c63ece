/*
 * The periodic half of OfficerSensor: Tick calls Refresh at most every two seconds, and Refresh
 * observes again every known officer who is still alive in the scene.
 */
using Il2CppScheduleOne.Police;

namespace Schedule1Opps
{
    internal sealed partial class OfficerSensor
    {
        /// <summary>
        /// The quiet periodic re-observation of known officers. An officer destroyed with his scene
        /// compares equal to null and a dead one has nothing new to report, so both are skipped; a
        /// failed read counts as gone. Observe catches its own failures and logs them only in
        /// debug mode.
        /// </summary>
        void Refresh(int day)
        {
            foreach (PoliceOfficer officer in _known.Values)
            {
                bool alive;
                try { alive = officer != null && (officer.Health == null || !officer.Health.IsDead); }
                catch { alive = false; }
                if (alive)
                {
                    Observe(officer, day, quiet: true);
                }
            }
        }
    }
}
