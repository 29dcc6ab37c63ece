/*
 * Registers the mod's preferences and turns their stored text and numbers into the typed values
 * the rest of the mod reads. Create builds the category and every entry once. After that the
 * public entries are read through .Value on each call, so a change to the file takes effect the
 * next time a value is read. BuildBalance passes the difficulty, opp cap and visit ceiling to the
 * engine as a BalanceConfig. The key helpers parse the hotkey and the two bribe keys, falling back
 * to fixed keys when the text is blank or not a KeyCode name.
 */
using MelonLoader;
using UnityEngine;
using Schedule1Opps.Core;

namespace Schedule1Opps
{
    /// <summary>
    /// Player-editable knobs, written to MelonPreferences.cfg on first launch.
    /// </summary>
    internal sealed class ModSettings
    {
        /// <summary>
        /// Set only by Create; every entry below is created from this category, so an instance made
        /// any other way has null entries.
        /// </summary>
        MelonPreferences_Category _category;

        /// <summary>
        /// Each entry is read live through .Value rather than copied into a field, which keeps
        /// callers in step with the preferences file.
        /// </summary>
        public MelonPreferences_Entry<bool> Enabled;
        public MelonPreferences_Entry<string> Hotkey;
        // Scales how often victims call the police after a kill or knockout.
        public MelonPreferences_Entry<float> PolicePressure;
        // Cops with a real grudge walk up, speak and search instead of only showing up on screen.
        public MelonPreferences_Entry<bool> PoliceSearches;
        // While an opp is arresting you, they may offer to take a cut instead
        // of making the arrest, at some chance, and someone who is already an
        // opp asks more often.
        public MelonPreferences_Entry<bool> CopBribes;
        public MelonPreferences_Entry<float> BribeChance;          // percent
        /// <summary>
        /// The two bribe keys are kept as text and only become KeyCodes through AcceptKey and
        /// DeclineKey, which also settle a clash between them.
        /// </summary>
        public MelonPreferences_Entry<string> BribeAcceptKey;
        public MelonPreferences_Entry<string> BribeDeclineKey;
        /// <summary>
        /// The robbery entries are stored as entered. The ranges given in their descriptions are
        /// not enforced here.
        /// </summary>
        public MelonPreferences_Entry<bool> RobberyEnabled;
        public MelonPreferences_Entry<float> RobberyHoldSeconds;
        public MelonPreferences_Entry<float> RobberyRange;          // metres
        public MelonPreferences_Entry<float> RobberyCashFraction;   // 0..1
        public MelonPreferences_Entry<float> RobberyCashCap;        // dollars
        public MelonPreferences_Entry<bool> RobberyOncePerDay;


        /// <summary>
        /// Difficulty, MaxOpps and DemandRelationshipCeiling reach the engine only through
        /// BuildBalance. The other entries are read directly by their users.
        /// </summary>
        public MelonPreferences_Entry<float> Difficulty;
        public MelonPreferences_Entry<int> MaxOpps;
        public MelonPreferences_Entry<bool> Notifications;
        public MelonPreferences_Entry<bool> HostOnly;
        public MelonPreferences_Entry<bool> ShowWatching;
        public MelonPreferences_Entry<bool> OppsCarryWeapons;
        public MelonPreferences_Entry<bool> PersonalDemands;
        public MelonPreferences_Entry<float> DemandRelationshipCeiling;
        public MelonPreferences_Entry<bool> DebugLogging;

        /// <summary>
        /// The second argument of each CreateEntry is the default written on first launch; after
        /// that, .Value returns whatever the file holds.
        /// </summary>
        public static ModSettings Create()
        {
            var s = new ModSettings();
            // The identifier names the section in MelonPreferences.cfg, so renaming it would leave
            // previously saved values under the old section.
            s._category = MelonPreferences.CreateCategory("Schedule1Opps", "Schedule 1 Opps");
            s.Enabled = s._category.CreateEntry("Enabled", true,
                "Enable Schedule 1 Opps", "Turns the whole ledger off without uninstalling it.");
            s.Hotkey = s._category.CreateEntry("Hotkey", "F7",
                "Ledger hotkey",
                "Unity KeyCode used to open the opps ledger (F7, F8, F9, Insert, ...).");
            s.PolicePressure = s._category.CreateEntry("PolicePressure", 2.0f,
                "Police pressure",
                "Multiplier on the victim's call-police chance after a player kill or knockout. Kills are weighted 25% higher and knockouts 25% lower, capped at 95%. Set 0 to disable the extra reports; values above 5 are treated as 5.");
            s.PoliceSearches = s._category.CreateEntry("PoliceSearches", true,
                "Cops walk up and search",
                "An officer with a real grudge walks up, speaks, then uses the game's body search. Contraband found in the search can make him name a bribe price.");
            s.CopBribes = s._category.CreateEntry("CopBribes", true,
                "Cops offer bribes",
                "While an officer is arresting you, he may name a price instead of closing the cuffs. Paying it ends the pursuit and clears the crime; refusing or letting it time out hands you back to the normal arrest. The officer becomes a ledger record either way.");
            s.BribeChance = s._category.CreateEntry("BribeChance", 35f,
                "Bribe chance (%)",
                "Chance that an arresting officer offers a bribe instead of finishing the arrest. An officer who is already an opp asks more often. Clamped to 0-100.");
            s.BribeAcceptKey = s._category.CreateEntry("BribeAcceptKey", "Y",
                "Bribe accept key",
                "Unity KeyCode that pays the bribe while the offer is on screen (default Y).");
            s.BribeDeclineKey = s._category.CreateEntry("BribeDeclineKey", "N",
                "Bribe refuse key",
                "Unity KeyCode that refuses the bribe and takes the arrest (default N).");
            s.RobberyEnabled = s._category.CreateEntry("RobberyEnabled", true,
                "Robbery at gunpoint",
                "Keep a loaded firearm aimed at an NPC long enough to take their cash. The transfer, the grudge and the police report are real; host only.");
            s.RobberyHoldSeconds = s._category.CreateEntry("RobberyHoldSeconds", 1.25f,
                "Gunpoint hold time",
                "Seconds you must keep a loaded firearm aimed at an NPC before the robbery fires. Clamped to 0.25-5. Let go or look away and the hold resets.");
            s.RobberyRange = s._category.CreateEntry("RobberyRange", 3.5f,
                "Robbery range",
                "How far the gunpoint aim reaches, in metres. Clamped to 0.5-20.");
            s.RobberyCashFraction = s._category.CreateEntry("RobberyCashFraction", 0.75f,
                "Robbery cash fraction",
                "Fraction of the cash they carry that a robbery takes. Clamped to 0.05-1.");
            s.RobberyCashCap = s._category.CreateEntry("RobberyCashCap", 2000f,
                "Robbery cash cap",
                "Most cash a single gunpoint robbery can take. At least $5.");
            s.RobberyOncePerDay = s._category.CreateEntry("RobberyOncePerDay", true,
                "One robbery per NPC per day",
                "When on, the same NPC can only be robbed once per in-game day.");
            s.Difficulty = s._category.CreateEntry("Difficulty", 1.0f,
                "Difficulty",
                "Scales grudge severity and tribute demands. 0.5 = forgiving, 2 = brutal.");
            s.MaxOpps = s._category.CreateEntry("MaxOpps", 4,
                "Maximum active opps",
                "How many customers may be active opps at once. Others keep watching.");
            s.PersonalDemands = s._category.CreateEntry("PersonalDemands", true,
                "NPCs walk up to collect",
                "Active opps travel to you and demand payment in person. The ledger opens when they arrive instead of popping up remotely. Turn this off for the old ledger-only flow.");
            s.DemandRelationshipCeiling = s._category.CreateEntry("DemandRelationshipCeiling", 0.45f,
                "Visit relationship ceiling",
                "Only an opp whose relationship is at or below this value will come to collect. 0.45 means they must already dislike you; 0.5 is neutral. Clamped to 0-1.");
            s.Notifications = s._category.CreateEntry("Notifications", true,
                "Show in-game notifications",
                "Show a toast when someone is born, escalates or comes back.");
            s.HostOnly = s._category.CreateEntry("HostOnly", true,
                "Host-only effects",
                "Only the lobby host changes money and relationships. Recommended for co-op.");
            s.ShowWatching = s._category.CreateEntry("ShowWatching", true,
                "Show the watched list",
                "Show customers who are close to becoming opps, so you can fix it early.");
            s.OppsCarryWeapons = s._category.CreateEntry("OppsCarryWeapons", true,
                "Opps carry weapons",
                "Active opps carry a weapon chosen from every registered equippable item, including weapons added by other mods. The host equips it in the NPC's hand and gives its combat behaviour the matching default weapon.");
            s.DebugLogging = s._category.CreateEntry("DebugLogging", false,
                "Verbose logging",
                "Log every observation, effect and save for troubleshooting.");
            return s;
        }

        /// <summary>Currently configured thresholds and balance knobs as an engine config.</summary>
        public BalanceConfig BuildBalance()
        {
            // A fresh config is built on every call, so edits to these three entries are picked
            // up. Fields not set here keep BalanceConfig's own values, and the result is returned
            // through Sanitize.
            return new BalanceConfig
            {
                DifficultyScale = Difficulty.Value,
                MaxActiveOpps = MaxOpps.Value,
                DemandRelationshipCeiling = DemandRelationshipCeiling.Value,
            }.Sanitize();
        }

        public KeyCode AcceptKey()
        {
            // A blank or unrecognised entry gives Y. For example, "Yes" is not a KeyCode name, so
            // it falls back to Y.
            return ParseKey(BribeAcceptKey.Value, KeyCode.Y);
        }

        public KeyCode DeclineKey()
        {
            var key = ParseKey(BribeDeclineKey.Value, KeyCode.N);
            // If both keys resolve to the same KeyCode, only accept keeps it, so one press can
            // never both pay and refuse. For example, with both set to "Y", DeclineKey returns
            // None and DeclineKeyText shows "-".
            return key == AcceptKey() ? KeyCode.None : key;
        }

        public string AcceptKeyText()
        {
            var key = AcceptKey();
            // None is shown as "-". Other keys show their enum name in capitals; for example,
            // "return" parses to Return and displays as "RETURN".
            return key == KeyCode.None ? "-" : key.ToString().ToUpperInvariant();
        }

        public string DeclineKeyText()
        {
            var key = DeclineKey();
            return key == KeyCode.None ? "-" : key.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Parsing trims the text and ignores case, so " f8 " gives F8. Enum.TryParse also accepts
        /// a numeric string as the underlying value, and the text "None" yields KeyCode.None rather
        /// than the fallback.
        /// </summary>
        static KeyCode ParseKey(string value, KeyCode fallback)
        {
            return !string.IsNullOrEmpty(value)
                && System.Enum.TryParse(value.Trim(), true, out KeyCode key)
                ? key
                : fallback;
        }

        public KeyCode ToggleKey()
        {
            // Uses the same parsing rule as ParseKey, with F7 when the hotkey is blank or
            // unrecognised.
            return ParseKey(Hotkey.Value, KeyCode.F7);
        }
    }
}
