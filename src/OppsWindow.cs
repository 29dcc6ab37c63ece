/*
 * Draws an immediate-mode overlay on every GUI pass from the engine's live state. Bind supplies
 * the engine, settings and host callbacks. Draw then shows one screen, checked in this order: a
 * result dialog, a pending encounter dialog, or the tabbed ledger. Buttons never change game state
 * themselves; they call the bound resolve, gift and cut delegates. The class keeps only UI state:
 * the selected tab, the scroll offset, a two-click cut confirmation, a timed message and the
 * result on show. Styles and solid-colour textures are built on the first draw and rebuilt only
 * when the screen-height scale changes.
 */
using System;
using System.Collections.Generic;
using Schedule1Opps.Core;
using UnityEngine;

namespace Schedule1Opps
{
    // The player's ledger. Everything in the UI is derived from engine state at
    // draw time, using Unity's immediate-mode GUI.
    internal sealed class OppsWindow
    {
        /// <summary>
        /// Set only by Bind. While it is null, Draw returns at once and nothing is drawn, so Bind
        /// must run before the window can show anything.
        /// </summary>
        private OppsEngine _engine;
        private ModSettings _settings;
        /// <summary>
        /// Returns the player's current cash, used only to enable gift buttons. When it is null,
        /// cash counts as zero, so only a gift amount of zero stays clickable.
        /// </summary>
        private Func<float> _cash;
        /// <summary>
        /// Called with the chosen option's kind when an encounter button is pressed. The engine
        /// decides what that does.
        /// </summary>
        private Action<ResolutionKind> _resolve;
        /// <summary>
        /// Called with a record id and a gift amount. Each press fires it once; nothing here
        /// deducts cash.
        /// </summary>
        private Action<string, float> _gift;
        private Action<string> _cut;

        public bool Visible;
        /// <summary>
        /// Selected tab: 0 opps, 1 watched, 2 mechanics. Any other value falls through to the log
        /// tab.
        /// </summary>
        private int _tab;
        /// <summary>
        /// One scroll offset shared by all tabs. DrawTabs sets it back to zero on every tab click,
        /// so a new tab opens at its top.
        /// </summary>
        private Vector2 _scroll;

        private bool _stylesReady;
        /// <summary>
        /// Starts at -1 so it can never match a real scale, which lies between 0.8 and 1.4.
        /// Together with _stylesReady being false, this forces the first EnsureStyles call to build
        /// everything.
        /// </summary>
        private float _styleScale = -1f;
        /// <summary>
        /// Font sizes in these styles depend on scale, so EnsureStyles recreates them whenever the
        /// scale changes.
        /// </summary>
        private GUIStyle _title, _subTitle, _body, _small, _button, _card, _modalTitle, _tabOn, _tabOff;
        /// <summary>
        /// One-pixel textures stretched by GUI.DrawTexture. They are created once and kept for the
        /// life of the window.
        /// </summary>
        private Texture2D _bg, _cardBg, _buttonBg, _buttonHover, _barBg, _barFill, _accent, _overlay;

        private static readonly Color Gold = new Color(0.84f, 0.66f, 0.29f);
        private static readonly Color Blood = new Color(0.72f, 0.16f, 0.13f);
        private static readonly Color Bone = new Color(0.91f, 0.89f, 0.84f);
        private static readonly Color Muted = new Color(0.6f, 0.58f, 0.54f);

        /// <summary>
        /// Footer message, shown on the ledger and encounter screens while Time.unscaledTime is
        /// below _messageUntil.
        /// </summary>
        private string _messageTitle = "";
        private string _messageBody = "";

        /// <summary>
        /// Id of the record whose "Cut loose" was pressed once. Only one record can await
        /// confirmation at a time. A gift press, a confirming press or Bind clears it.
        /// </summary>
        private string _confirmCutId;
        /// <summary>
        /// While non-null, the result dialog replaces every other screen until Continue sets it
        /// back to null.
        /// </summary>
        private ResolutionResult _result;
        private float _messageUntil;

        /// <summary>
        /// Replaces every dependency and clears any pending cut confirmation and result, so nothing
        /// from an earlier binding survives. The selected tab, scroll offset and timed message are
        /// kept.
        /// </summary>
        public void Bind(OppsEngine engine, ModSettings settings, Func<float> cash, Action<ResolutionKind> resolve, Action<string, float> gift, Action<string> cut)
        {
            _engine = engine;
            _settings = settings;
            _cash = cash;
            _resolve = resolve;
            _gift = gift;
            _cut = cut;
            _confirmCutId = null;
            _result = null;
        }

        public void ShowResult(ResolutionResult result)
        {
            // A non-null result takes over from the next Draw. Passing null dismisses it.
            _result = result;
        }

        public void ShowMessage(string title, string body)
        {
            _messageTitle = title ?? "";
            _messageBody = body ?? "";
            // Unscaled time keeps the six-second window running even when the game's time scale is
            // slowed or zero. For example, a message shown at t=100 stays visible until t=106.
            _messageUntil = Time.unscaledTime + 6f;
        }

        // -- Drawing -------------------------------------------------------

        public void Draw()
        {
            if (_engine == null)
            {
                return;
            }
            // Scale follows screen height against a 1080 reference. 1080 gives 1.0, 720 gives
            // 0.667 and is clamped up to 0.8, and 2160 gives 2.0 and is clamped down to 1.4.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.4f);
            // Every label and button below uses these styles, so they must exist before anything
            // is drawn.
            EnsureStyles(scale);

            // The overlay is drawn before the dialog so it sits underneath and dims the game. The
            // early return keeps the ledger hidden behind any dialog.
            if (_result != null)
            {
                DrawOverlay();
                DrawResult(scale);
                return;
            }

            // Read afresh each frame, so the encounter dialog disappears as soon as the engine
            // stops reporting a pending encounter.
            Encounter pending = _engine.PendingEncounter;
            if (pending != null)
            {
                DrawOverlay();
                DrawEncounter(scale, pending);
                return;
            }

            DrawLedger(scale);
        }

        private void DrawLedger(float scale)
        {
            float width = 560f * scale;
            // The height is capped at screen height minus 36, which leaves 18 pixels below the
            // panel to match the 18-pixel top offset. At scale 0.8 on a 720-pixel screen,
            // 724*0.8=579.2 beats 684, so the panel is 579.2 tall.
            float height = Mathf.Min(724f * scale, Screen.height - 36f);
            Rect frame = new Rect(18f, 18f, width, height);
            GUI.DrawTexture(frame, _bg);
            // A 3-pixel accent stripe along the top edge. Unlike the panel, its thickness does not
            // scale.
            GUI.DrawTexture(new Rect(frame.x, frame.y, frame.width, 3f), _accent);

            // The content area is inset 16 pixels left and right and 12 top and bottom, all
            // scaled, inside the drawn panel.
            GUILayout.BeginArea(new Rect(frame.x + 16f * scale, frame.y + 12f * scale, frame.width - 32f * scale, frame.height - 24f * scale));
            DrawHeader(scale);
            DrawTabs(scale);
            // 154 scaled pixels are reserved for the header, tabs and footer, and the scroll view
            // gets the rest. At scale 1 with a full 724 height, that leaves 570.
            float scrollHeight = height - 154f * scale;
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, new GUILayoutOption[] { GUILayout.Height(scrollHeight) });
            if (_tab == 0)
            {
                DrawOppsTab(scale);
            }
            else if (_tab == 1)
            {
                DrawWatchedTab(scale);
            }
            else if (_tab == 2)
            {
                DrawMechanicsTab(scale);
            }
            else
            {
                DrawLogTab(scale);
            }
            GUILayout.EndScrollView();
            // The footer is drawn after the scroll view ends, so it stays visible however long the
            // tab content is.
            DrawFooter(scale);
            GUILayout.EndArea();
        }

        private void DrawHeader(float scale)
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label("SCHEDULE 1 OPPS", _title);
            GUILayout.Label("no one forgets", _subTitle);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical();
            GUILayout.Label("DAY " + GameBridge.Day(), _small);
            // Notoriety is a float rounded to the nearest whole number for display, next to the
            // engine's label for that level.
            GUILayout.Label("HEAT " + Mathf.RoundToInt(_engine.Notoriety) + " - " + _engine.NotorietyLabel(), _small);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(6f * scale);
        }

        private void DrawTabs(float scale)
        {
            GUILayout.BeginHorizontal();
            // Tab captions carry live counts from the same Opps and Watching calls the tabs use,
            // so counts and lists agree each frame.
            if (GUILayout.Button("OPPS  " + _engine.Opps().Count, _tab == 0 ? _tabOn : _tabOff, new GUILayoutOption[] { GUILayout.Height(24f * scale) }))
            {
                _tab = 0;
                _scroll = Vector2.zero;
            }
            if (GUILayout.Button("WATCHED  " + _engine.Watching().Count, _tab == 1 ? _tabOn : _tabOff, new GUILayoutOption[] { GUILayout.Height(24f * scale) }))
            {
                _tab = 1;
                _scroll = Vector2.zero;
            }
            if (GUILayout.Button("MECHANICS", _tab == 2 ? _tabOn : _tabOff, new GUILayoutOption[] { GUILayout.Height(24f * scale) }))
            {
                _tab = 2;
                _scroll = Vector2.zero;
            }
            if (GUILayout.Button("LOG", _tab == 3 ? _tabOn : _tabOff, new GUILayoutOption[] { GUILayout.Height(24f * scale) }))
            {
                _tab = 3;
                _scroll = Vector2.zero;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f * scale);
        }

        private void DrawOppsTab(float scale)
        {
            // An empty list shows guidance text instead of cards and returns before the loop.
            List<CustomerRecord> opps = _engine.Opps();
            if (opps.Count == 0)
            {
                GUILayout.Label("Nobody hates you yet.", _body);
                GUILayout.Space(4f);
                GUILayout.Label("Sell what they asked for, at the price you agreed, and it stays that way. Short a bag, cut the product, stand them up, or put a gun in their face and take their cash - the ledger starts writing.", _small);
                return;
            }
            for (int i = 0; i < opps.Count; i++)
            {
                DrawOppCard(opps[i], scale);
            }
        }

        private void DrawOppCard(CustomerRecord record, float scale)
        {
            GUILayout.BeginVertical(_card);
            GUILayout.BeginHorizontal();
            GUILayout.Label(record.DisplayName, _body);
            GUILayout.FlexibleSpace();
            // Rank pips and rank title both come from record.Rank, shown right-aligned by the
            // flexible space before them.
            GUILayout.Label(Archetypes.RankPips(record.Rank) + "  " + Archetypes.RankTitle(record.Rank), _small);
            GUILayout.EndHorizontal();

            GUILayout.Label(Archetypes.Name(record.Archetype) + " - " + Archetypes.Blurb(record.Archetype), _small);
            GUILayout.Label("Vendetta: " + Archetypes.VendettaBlurb(record.Vendetta) + "   |   " + _engine.StatusLabel(record), _small);
            if (!string.IsNullOrEmpty(record.WeaponName))
            {
                GUILayout.Label("Carrying: " + record.WeaponName, _small);
            }
            GUILayout.Space(3f * scale);

            // The grudge score is treated as a 0 to 100 percentage. DrawBar receives score/100 and
            // clamps it, so 65 fills 65% of the width and 130 fills it all.
            float score = _engine.GrudgeScore(record);
            // Records of rank 4 and above draw the bar in the blood accent instead of the normal
            // fill colour.
            DrawBar(score / 100f, record.Rank >= 4, scale);
            GUILayout.Label("Grudge " + Mathf.RoundToInt(score) + "%   |   Tribute " + Text.Money(_engine.TributeFor(record)) + "   |   " + NextMoveText(record), _small);
            if (record.Robberies > 0)
            {
                GUILayout.Label("Robbed at gunpoint " + record.Robberies + "x since their last rank", _small);
            }
            // Decay and rumour damage are formatted with the invariant culture, so the decimal
            // separator is always a dot whatever the system locale.
            GUILayout.Label("Threat " + Mechanics.Percent(_engine.ThreatChance(record)) +
                "   |   Decay " + _engine.GrudgeDecayFor(record).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "/day" +
                "   |   Rumours " + _engine.RumorReachFor(record) + " at -" + _engine.RumorDamageFor(record, false).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), _small);
            GUILayout.Label("Rank floor " + Text.Roman(_engine.RankFloorFor(record)) +
                "   |   Truce: " + _engine.TruceBlocker(record) +
                "   |   Gift relief " + Mechanics.Percent(_engine.GiftReliefScale(record)), _small);
            // The modifiers line is skipped entirely when the engine returns no factors.
            List<string> factors = _engine.TributeFactors(record);
            if (factors.Count > 0)
            {
                GUILayout.Label("Tribute modifiers: " + string.Join("  |  ", factors.ToArray()), _small);
            }
            if (record.Scars.Count > 0)
            {
                GUILayout.Label("SCARS", _small);
                for (int i = 0; i < record.Scars.Count; i++)
                {
                    GUILayout.Label("  " + Text.ScarName(record.Scars[i].Kind) + " (Day " + record.Scars[i].Day + ") - " + Mechanics.ScarEffect(record.Scars[i].Kind), _small);
                }
            }

            // The two most recent things they remember.
            for (int i = Math.Max(0, record.Memory.Count - 2); i < record.Memory.Count; i++)
            {
                // With five memories the loop runs over indices 3 and 4. With one memory, Math.Max
                // keeps the start at 0. With none, nothing is drawn.
                GUILayout.Label("Day " + record.Memory[i].Day + " - " + record.Memory[i].Text, _small);
            }
            GUILayout.Space(4f * scale);

            // Dead and Turned records get a status line instead of buttons. Every other status,
            // including Pacified and Cowed, can still be gifted or cut loose.
            if (record.Status == OppStatus.Dead)
            {
                GUILayout.Label("Dead until Day " + record.ReturnDay + ". They will be back. They always come back.", _small);
            }
            else if (record.Status == OppStatus.Turned)
            {
                GUILayout.Label("A contact now, not a threat. Do not give them a reason to remember you.", _small);
            }
            else
            {
                DrawActions(record, scale);
            }
            GUILayout.EndVertical();
        }

        private void DrawActions(CustomerRecord record, float scale)
        {
            float tribute = _engine.TributeFor(record);
            float cash = _cash != null ? _cash() : 0f;
            // Three gift amounts, each rounded to a multiple of 5: half the tribute with a floor
            // of 50, the full tribute, and double. Tribute 230 gives 115, 230 and 460. Tribute 60
            // gives 50, 60 and 120.
            float[] amounts = { RoundMoney(Math.Max(50f, tribute * 0.5f)), RoundMoney(tribute), RoundMoney(tribute * 2f) };

            GUILayout.BeginHorizontal();
            for (int i = 0; i < amounts.Length; i++)
            {
                // GUI.enabled is saved and restored around each button, so disabling an
                // unaffordable gift does not also disable the controls drawn after it.
                bool enabled = GUI.enabled;
                GUI.enabled = cash >= amounts[i];
                if (GUILayout.Button("Gift " + Text.Money(amounts[i]), _button, new GUILayoutOption[] { GUILayout.Height(26f * scale) }))
                {
                    // Any gift press cancels a pending cut confirmation, even one on another
                    // record.
                    _confirmCutId = null;
                    if (_gift != null)
                    {
                        _gift(record.Id, amounts[i]);
                    }
                }
                GUI.enabled = enabled;
            }
            // Cutting takes two clicks. The first click stores this record's id. Only a second
            // click while the same id is stored calls the cut delegate. Clicking another record's
            // button moves the confirmation to that record.
            bool confirming = _confirmCutId == record.Id;
            if (GUILayout.Button(confirming ? "Confirm cut" : "Cut loose", _button, new GUILayoutOption[] { GUILayout.Height(26f * scale) }))
            {
                if (confirming)
                {
                    _confirmCutId = null;
                    if (_cut != null)
                    {
                        _cut(record.Id);
                    }
                }
                else
                {
                    _confirmCutId = record.Id;
                }
            }
            GUILayout.EndHorizontal();

            if (confirming)
            {
                GUILayout.Label("Click again to cut them loose. They stay a paying customer, but they stop being a threat - and someone else becomes one.", _small);
            }
        }

        private void DrawWatchedTab(float scale)
        {
            // With no settings bound, the watched list is shown as if the option were on.
            if (_settings != null && !_settings.ShowWatching.Value)
            {
                GUILayout.Label("The watched list is turned off in the mod settings.", _small);
                return;
            }
            GUILayout.Label("Customers who are keeping count", _body);
            GUILayout.Label("At " + _engine.Balance.OppThreshold + "% they stop being a customer and become an opp. A clean deal cools them down before that happens.", _small);
            GUILayout.Space(4f * scale);

            List<CustomerRecord> watched = _engine.Watching();
            if (watched.Count == 0)
            {
                GUILayout.Label("Nobody is keeping count. Yet.", _small);
                return;
            }
            // At most twelve watched customers are drawn, taken from the front of the list in the
            // order Watching returns them.
            int shown = Math.Min(12, watched.Count);
            for (int i = 0; i < shown; i++)
            {
                CustomerRecord record = watched[i];
                float score = _engine.GrudgeScore(record);
                // DominantGrudge can return null, in which case the reason reads "nothing in
                // particular".
                Grudge dominant = record.DominantGrudge();
                string reason = dominant != null ? Text.GrudgeName(dominant.Kind) : "nothing in particular";
                GUILayout.BeginVertical(_card);
                GUILayout.BeginHorizontal();
                GUILayout.Label(record.Name, _body);
                GUILayout.FlexibleSpace();
                GUILayout.Label(Mathf.RoundToInt(score) + "%", _small);
                GUILayout.EndHorizontal();
                GUILayout.Label(reason + "  |  " + Archetypes.Name(record.Archetype) + " - " + Archetypes.Blurb(record.Archetype), _small);
                GUILayout.EndVertical();
            }
        }

        private void DrawMechanicsTab(float scale)
        {
            GUILayout.Label("THE RULES UNDER THE STORY", _body);
            GUILayout.Label("Scars, vendettas, robbery and heat are not flavour text. These are the exact numbers the engine applies to every opp on your books.", _small);
            GUILayout.Space(8f * scale);

            GUILayout.Label("ROBBERY AT GUNPOINT", _body);
            // With no settings bound, this section shows the robbery-off text.
            if (_settings != null && _settings.RobberyEnabled.Value)
            {
                // The displayed figures clamp the cash fraction to between 5% and 100% and raise
                // the cap to at least 5, whatever the raw settings hold.
                GUILayout.Label("Draw a loaded firearm and keep it aimed at an NPC for " + HoldText(_settings) + " seconds. " +
                    "You take " + Mechanics.Percent(Mathf.Clamp(_settings.RobberyCashFraction.Value, 0.05f, 1f)) +
                    " of the cash they carry, up to " + Text.Money(Mathf.Max(5f, _settings.RobberyCashCap.Value)) + ".", _small);
                GUILayout.Label("This is a real transfer: their inventory loses the cash and yours gains it. It adds a " +
                    "Robbed grudge (base " + Mathf.RoundToInt(_engine.Balance.RobberyBaseSeverity) + " points, plus up to " +
                    Mathf.RoundToInt(_engine.Balance.RobberyShareSeverity) + " for emptying their pockets), costs relationship, raises heat and can bring the police.", _small);
                // The once-per-day rule is reported as on or off straight from the setting's
                // current value.
                GUILayout.Label("Two robberies after they become an opp raise their rank. Robbing a paid-off or turned customer is a betrayal, with the scars that go with it. Host only; one robbery per NPC per day is " + (_settings.RobberyOncePerDay.Value ? "on" : "off") + ".", _small);
                GUILayout.Label("Look away or open the ledger and the hold resets. Active opps carry a weapon chosen from the game's registered items, including modded weapons; higher ranks draw from the stronger end of the catalog.", _small);
            }
            else
            {
                GUILayout.Label("Robbery is turned off in the mod settings.", _small);
            }
            GUILayout.Space(8f * scale);

            GUILayout.Label("SCARS", _body);
            GUILayout.Label("Permanent. Each one changes a rule, not just a description. An opp has " + _engine.Balance.MaxScars + " scar slots; once they are full, a new scar cannot land.", _small);
            for (int i = 0; i < Mechanics.ScarCatalog.Length; i++)
            {
                ScarDefinition definition = Mechanics.ScarCatalog[i];
                int count;
                string holders;
                // Computed per scar on every frame by scanning all records, so the counts always
                // match current state.
                ScarOwners(definition.Kind, out count, out holders);
                GUILayout.BeginVertical(_card);
                GUILayout.BeginHorizontal();
                GUILayout.Label(Text.ScarName(definition.Kind), _body);
                GUILayout.FlexibleSpace();
                // Zero reads "not active", one reads "1 opp", more read "N opps".
                GUILayout.Label(count == 0 ? "not active" : count + (count == 1 ? " opp" : " opps"), _small);
                GUILayout.EndHorizontal();
                GUILayout.Label(definition.Effect, _small);
                GUILayout.Label("Earned: " + definition.Source, _small);
                if (count > 0)
                {
                    GUILayout.Label("On: " + holders, _small);
                }
                GUILayout.EndVertical();
            }
            GUILayout.Space(8f * scale);

            GUILayout.Label("VENDETTAS", _body);
            GUILayout.Label("What refusing or ignoring them actually does.", _small);
            for (int i = 0; i < Mechanics.VendettaCatalog.Length; i++)
            {
                VendettaDefinition definition = Mechanics.VendettaCatalog[i];
                GUILayout.BeginVertical(_card);
                GUILayout.Label(Mechanics.VendettaName(definition.Kind), _body);
                // The effect text is built by Mechanics from the live balance values, so it
                // changes with the engine's tuning.
                GUILayout.Label(Mechanics.VendettaEffect(definition.Kind, _engine.Balance), _small);
                GUILayout.EndVertical();
            }
            GUILayout.Space(8f * scale);

            GUILayout.Label("HEAT", _body);
            GUILayout.Label("Heat " + Mathf.RoundToInt(_engine.Notoriety) + " - " + _engine.NotorietyLabel(), _body);
            GUILayout.Label("Rebuilt from ranks, scars, pacts, kills and returns, plus an action-driven offset. At rank V each point adds $" + _engine.Balance.TributeNotorietyFactor.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " to tribute before personality, difficulty, pact and scar multipliers. Every 35 points removes 1 day from move intervals, to a minimum of 1.", _small);
            GUILayout.Label("Action heat: tribute -4, refusal +3, ignored deadline +5, threat +2, failed threat +5, truce -6, pacifying gift -3, cut loose -3.", _small);
            GUILayout.Space(8f * scale);

            GUILayout.Label("RANKS", _body);
            GUILayout.Label("Base tributes before weekly spend, heat, personality, pacts and scars.", _small);
            // Lists ranks from 1 up to and including Balance.MaxRank, with each rank's base
            // tribute and move interval.
            for (int rank = 1; rank <= _engine.Balance.MaxRank; rank++)
            {
                GUILayout.Label("Rank " + Text.Roman(rank) + " " + Archetypes.RankTitle(rank) + " - base " + Text.Money(_engine.Balance.TributeBase(rank)) + "   |   moves every " + _engine.Balance.MoveInterval(rank) + " days", _small);
            }
            GUILayout.Space(8f * scale);

            GUILayout.Label("BLOOD PACTS", _body);
            GUILayout.Label("Two Active rank III+ opps can merge every " + _engine.Balance.PactCheckEveryDays + " days at " +
                Mechanics.Percent(_engine.Balance.PactChance) + " base odds. Joint demands cost " +
                Mechanics.Multiplier(_engine.Balance.PactTributeMultiplier) + " and both react. Turning or cutting one hardens the other.", _small);
            GUILayout.Space(8f * scale);

            GUILayout.Label("PERSONALITIES", _body);
            GUILayout.Label("Derived from the game's standards, addiction, spend, order cadence and history.", _small);
            for (int a = 0; a <= 5; a++)
            {
                // Archetypes are produced by casting the integers 0 through 5, so this table shows
                // exactly those six enum values.
                Archetype archetype = (Archetype)a;
                float bonus = Archetypes.IntimidationBonus(archetype) * 100f;
                // The intimidation bonus is a fraction shown as points: 0.05 becomes "+5 pts" and
                // -0.1 becomes "-10 pts". Negative values already carry their minus sign, so only
                // zero and positives get a "+".
                string bonusText = (bonus >= 0f ? "+" : "") + Mathf.RoundToInt(bonus) + " pts";
                GUILayout.BeginVertical(_card);
                GUILayout.Label(Archetypes.Name(archetype), _body);
                GUILayout.Label("quality " + Mechanics.Multiplier(Archetypes.QualitySensitivity(archetype)) +
                    "   |   price " + Mechanics.Multiplier(Archetypes.PriceSensitivity(archetype)) +
                    "   |   quantity " + Mechanics.Multiplier(Archetypes.QuantitySensitivity(archetype)) +
                    "   |   neglect " + Mechanics.Multiplier(Archetypes.NeglectSensitivity(archetype)), _small);
                GUILayout.Label("decay " + Mechanics.Multiplier(Archetypes.DecayMultiplier(archetype)) +
                    "   |   tribute " + Mechanics.Multiplier(Archetypes.TributeMultiplier(archetype)) +
                    "   |   threat " + bonusText, _small);
                GUILayout.EndVertical();
            }
        }

        /// <summary>
        /// Scans every record in engine state, not only current opps, and collects the names of
        /// those holding the scar. With no holders, count is 0 and holders is an empty string.
        /// </summary>
        private void ScarOwners(ScarKind kind, out int count, out string holders)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < _engine.State.Records.Count; i++)
            {
                CustomerRecord record = _engine.State.Records[i];
                if (record.HasScar(kind))
                {
                    names.Add(record.Name);
                }
            }
            count = names.Count;
            holders = string.Join(", ", names.ToArray());
        }

        private void DrawLogTab(float scale)
        {
            // An empty log shows a placeholder and returns before any indexing.
            if (_engine.State.Log.Count == 0)
            {
                GUILayout.Label("Nothing written down yet.", _small);
                return;
            }
            // Shows at most the 40 newest entries, newest first. With 100 entries, start is 60 and
            // the loop runs from index 99 down to 60.
            int start = Math.Max(0, _engine.State.Log.Count - 40);
            for (int i = _engine.State.Log.Count - 1; i >= start; i--)
            {
                LogEntry entry = _engine.State.Log[i];
                GUILayout.Label("Day " + entry.Day + "  " + entry.Text, _small);
            }
        }

        private void DrawFooter(float scale)
        {
            GUILayout.Space(4f * scale);
            // The message shows only inside its time window and only when it has a title. A body
            // alone is never displayed.
            if (Time.unscaledTime < _messageUntil && !string.IsNullOrEmpty(_messageTitle))
            {
                GUILayout.Label(_messageTitle + " - " + _messageBody, _small);
            }
            Stats stats = _engine.State.Stats;
            // Reports whether OppsMod has its deal hook ready, in the footer.
            string hook = OppsMod.DealHookReady ? "deal hook on" : "deal hook OFF - relationship grudges only";
            string robbery = _settings != null && _settings.RobberyEnabled.Value
                ? "hold aim " + HoldText(_settings) + "s to rob   |   "
                : "";
            GUILayout.Label(robbery + "F7 toggle   |   " + hook + "   |   " + stats.OppsBorn + " opps born   |   " + stats.Robberies + " robberies   |   " + stats.EncountersResolved + " demands answered", _small);
            GUILayout.Label("MECHANICS lists every scar, vendetta and the robbery numbers.", _small);
        }

        /// <summary>
        /// NaN fails both comparisons inside the clamp and would pass through unchanged, so it is
        /// replaced with 1.25 first. Otherwise 0.1 shows as "0.25", 1.5 as "1.5" and 2 as "2".
        /// </summary>
        private static string HoldText(ModSettings settings)
        {
            float seconds = settings.RobberyHoldSeconds.Value;
            if (float.IsNaN(seconds))
            {
                seconds = 1.25f;
            }
            return Mathf.Clamp(seconds, 0.25f, 5f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private string NextMoveText(CustomerRecord record)
        {
            switch (record.Status)
            {
                case OppStatus.Active:
                    return "next move Day " + record.NextMoveDay;
                case OppStatus.Cowed:
                    return "quiet until Day " + record.CowedUntilDay;
                case OppStatus.Pacified:
                    // A Pacified record with a negative PacifiedUntilDay has no pacification end and
                    // reads "dormant".
                    return record.PacifiedUntilDay >= 0 ? "pacified until Day " + record.PacifiedUntilDay : "dormant";
                case OppStatus.Dead:
                    return "dead until Day " + record.ReturnDay;
                case OppStatus.Turned:
                    return "contact";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reserves a full-width row 7 scaled pixels tall and always draws the background. The fill
        /// is clamped to 0 to 1 and skipped at zero, so an empty bar shows only its background.
        /// </summary>
        private void DrawBar(float fill, bool hot, float scale)
        {
            Rect rect = GUILayoutUtility.GetRect(1f, 7f * scale, new GUILayoutOption[] { GUILayout.ExpandWidth(true) });
            GUI.DrawTexture(rect, _barBg);
            float clamped = Mathf.Clamp01(fill);
            if (clamped <= 0f)
            {
                return;
            }
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * clamped, rect.height), hot ? _accent : _barFill);
        }

        private void DrawEncounter(float scale, Encounter encounter)
        {
            // The dialog is centred and capped at screen size minus 60, which keeps at least a
            // 30-pixel margin on each side at any scale.
            float width = Mathf.Min(660f * scale, Screen.width - 60f);
            float height = Mathf.Min(560f * scale, Screen.height - 60f);
            Rect frame = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            GUI.DrawTexture(frame, _bg);
            GUI.DrawTexture(new Rect(frame.x, frame.y, frame.width, 3f), _accent);

            GUILayout.BeginArea(new Rect(frame.x + 22f * scale, frame.y + 16f * scale, frame.width - 44f * scale, frame.height - 32f * scale));
            GUILayout.Label(EncounterLabel(encounter.Kind), _small);
            GUILayout.Label(encounter.Title, _modalTitle);
            GUILayout.Space(6f * scale);
            GUILayout.Label(encounter.Body, _body);
            GUILayout.Space(10f * scale);

            // Every option is drawn, including disabled ones. GUI.enabled greys them out, and the
            // saved value is restored after each button.
            for (int i = 0; i < encounter.Options.Count; i++)
            {
                EncounterOption option = encounter.Options[i];
                bool enabled = GUI.enabled;
                GUI.enabled = option.Enabled;
                string text = option.Label;
                if (!string.IsNullOrEmpty(option.Hint))
                {
                    // A hint goes on a second line of the same button; the 40-pixel height and
                    // word wrap leave room for it.
                    text = text + "\n" + option.Hint;
                }
                if (GUILayout.Button(text, _button, new GUILayoutOption[] { GUILayout.Height(40f * scale) }))
                {
                    if (_resolve != null)
                    {
                        // Resolution only goes through the delegate. The dialog stays up until the
                        // engine clears the encounter or a result is shown through ShowResult.
                        _resolve(option.Kind);
                    }
                }
                GUI.enabled = enabled;
                GUILayout.Space(2f * scale);
            }

            GUILayout.FlexibleSpace();
            if (Time.unscaledTime < _messageUntil && !string.IsNullOrEmpty(_messageTitle))
            {
                GUILayout.Label(_messageTitle + " - " + _messageBody, _small);
            }
            GUILayout.Label("Deadline: Day " + encounter.ExpiresDay + ". Letting it pass counts as a refusal, and they write it down.", _small);
            GUILayout.EndArea();
        }

        private void DrawResult(float scale)
        {
            // _result is copied to a local, so the Continue press below can null the field while
            // this call still uses the copy.
            ResolutionResult result = _result;
            float width = Mathf.Min(620f * scale, Screen.width - 60f);
            float height = Mathf.Min(380f * scale, Screen.height - 60f);
            Rect frame = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            GUI.DrawTexture(frame, _bg);
            GUI.DrawTexture(new Rect(frame.x, frame.y, frame.width, 3f), _accent);

            GUILayout.BeginArea(new Rect(frame.x + 22f * scale, frame.y + 16f * scale, frame.width - 44f * scale, frame.height - 32f * scale));
            GUILayout.Label("RESULT", _small);
            GUILayout.Label(result.Title, _modalTitle);
            GUILayout.Space(6f * scale);
            GUILayout.Label(result.Narrative, _body);
            GUILayout.Space(8f * scale);
            // Effects are reduced to a one-line summary instead of being listed one by one.
            GUILayout.Label(EffectsSummary(result.Effects), _small);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Continue", _button, new GUILayoutOption[] { GUILayout.Height(30f * scale) }))
            {
                // Clearing the result lets the next Draw fall back to a pending encounter or the
                // ledger.
                _result = null;
            }
            GUILayout.EndArea();
        }

        private void DrawOverlay()
        {
            // Covers the whole screen with 60%-alpha black behind the dialog drawn next.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _overlay);
        }

        /// <summary>
        /// Any kind not named here, including future ones, is labelled "A VISIT".
        /// </summary>
        private static string EncounterLabel(EncounterKind kind)
        {
            switch (kind)
            {
                case EncounterKind.TributeDue: return "A DEMAND";
                case EncounterKind.Ultimatum: return "AN ULTIMATUM";
                case EncounterKind.Shakedown: return "A SHAKEDOWN";
                case EncounterKind.Return: return "THEY CAME BACK";
                case EncounterKind.PactStrikes: return "A JOINT BILL";
                case EncounterKind.TruceOffer: return "AN OFFER";
                default: return "A VISIT";
            }
        }

        /// <summary>
        /// Net cash is summed across all Cash effects. Relationship effects
        /// count together, and RumourSpread effects count on their own; other kinds are ignored.
        /// For example, +200, -50 and one relationship change give "+" followed by the money text
        /// for 150, then "1 relationship changed".
        /// </summary>
        private static string EffectsSummary(List<Effect> effects)
        {
            float cash = 0f;
            int relationships = 0;
            int rumours = 0;
            for (int i = 0; i < effects.Count; i++)
            {
                Effect effect = effects[i];
                if (effect.Kind == EffectKind.Cash)
                {
                    cash += effect.Amount;
                }
                else if (effect.Kind == EffectKind.RelationshipChange || effect.Kind == EffectKind.RecoveryRelation
                    || effect.Kind == EffectKind.SetRelationship)
                {
                    relationships++;
                }
                else if (effect.Kind == EffectKind.RumourSpread)
                {
                    rumours++;
                }
            }
            List<string> parts = new List<string>();
            // Net cash under 0.5 in either direction is left out, so effects that cancel out do
            // not print as zero.
            if (Math.Abs(cash) >= 0.5f)
            {
                parts.Add((cash < 0f ? "-" : "+") + Text.Money(Math.Abs(cash)));
            }
            if (relationships > 0)
            {
                parts.Add(relationships + (relationships == 1 ? " relationship changed" : " relationships changed"));
            }
            if (rumours > 0)
            {
                parts.Add(rumours + (rumours == 1 ? " rumour spread" : " rumours spread"));
            }
            if (parts.Count == 0)
            {
                return "No immediate consequences.";
            }
            return string.Join("  |  ", parts.ToArray());
        }

        /// <summary>
        /// Rounds to the nearest multiple of 5. Math.Round uses round-half-to-even by default, so
        /// 112.5 becomes 22.5 steps, then 22, then 110, while 117.5 becomes 23.5 steps, then 24,
        /// then 120.
        /// </summary>
        private static float RoundMoney(float value)
        {
            return (float)Math.Round(value / 5f) * 5f;
        }

        /// <summary>
        /// Returns early unless the scale moved by at least 0.01 since the last build. Styles are
        /// copied from GUI.skin, which Unity only allows during a GUI pass, so this runs from
        /// inside Draw.
        /// </summary>
        private void EnsureStyles(float scale)
        {
            if (_stylesReady && Math.Abs(_styleScale - scale) < 0.01f)
            {
                return;
            }
            _styleScale = scale;
            _stylesReady = true;

            // Textures are guarded by _bg being null, so a change of scale rebuilds the styles but
            // reuses the existing textures.
            if (_bg == null)
            {
                _bg = Solid(new Color(0.05f, 0.055f, 0.065f, 0.97f));
                _cardBg = Solid(new Color(0.1f, 0.11f, 0.13f, 0.98f));
                _buttonBg = Solid(new Color(0.16f, 0.17f, 0.2f, 1f));
                _buttonHover = Solid(new Color(0.24f, 0.2f, 0.14f, 1f));
                _barBg = Solid(new Color(0.18f, 0.17f, 0.16f, 1f));
                _barFill = Solid(new Color(0.66f, 0.22f, 0.18f, 1f));
                _accent = Solid(Blood);
                _overlay = Solid(new Color(0f, 0f, 0f, 0.6f));
            }

            _title = new GUIStyle(GUI.skin.label);
            _title.fontSize = Mathf.RoundToInt(20f * scale);
            _title.fontStyle = FontStyle.Bold;
            _title.normal.textColor = Gold;

            _subTitle = new GUIStyle(GUI.skin.label);
            _subTitle.fontSize = Mathf.RoundToInt(10f * scale);
            _subTitle.normal.textColor = Muted;

            _body = new GUIStyle(GUI.skin.label);
            _body.fontSize = Mathf.RoundToInt(13f * scale);
            _body.normal.textColor = Bone;
            _body.wordWrap = true;

            _small = new GUIStyle(GUI.skin.label);
            _small.fontSize = Mathf.RoundToInt(11f * scale);
            _small.normal.textColor = Muted;
            _small.wordWrap = true;

            _modalTitle = new GUIStyle(GUI.skin.label);
            _modalTitle.fontSize = Mathf.RoundToInt(18f * scale);
            _modalTitle.fontStyle = FontStyle.Bold;
            _modalTitle.normal.textColor = Bone;
            _modalTitle.wordWrap = true;

            _button = new GUIStyle(GUI.skin.button);
            _button.fontSize = Mathf.RoundToInt(11f * scale);
            _button.normal.textColor = Bone;
            _button.hover.textColor = Gold;
            _button.active.textColor = Gold;
            _button.normal.background = _buttonBg;
            _button.hover.background = _buttonHover;
            _button.active.background = _buttonHover;
            // A zero border stretches the flat background texture with no nine-slice edges.
            _button.border = new RectOffset(0, 0, 0, 0);
            _button.padding = new RectOffset(8, 8, 5, 5);
            _button.wordWrap = true;
            _button.alignment = TextAnchor.MiddleCenter;

            _card = new GUIStyle(GUI.skin.box);
            _card.normal.background = _cardBg;
            _card.border = new RectOffset(0, 0, 0, 0);
            _card.padding = new RectOffset(10, 10, 8, 8);
            _card.margin = new RectOffset(0, 0, 0, 8);

            // Tab styles copy the finished button style, so they must be built after _button, and
            // they inherit its size, padding and backgrounds.
            _tabOn = new GUIStyle(_button);
            _tabOn.fontStyle = FontStyle.Bold;
            _tabOn.normal.textColor = Gold;
            _tabOn.hover.textColor = Gold;
            _tabOff = new GUIStyle(_button);
            _tabOff.normal.textColor = Muted;
        }

        /// <summary>
        /// Makes a 1x1 texture of one colour that DrawTexture stretches to any size. Apply uploads
        /// the pixel set by SetPixel. HideAndDontSave keeps the texture out of the hierarchy and
        /// out of scene saving and unloading.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
    }
}
