/*
 * Builds a phone-sized ledger page entirely in code with Unity UI and redraws it on demand from
 * the engine's current state. Build creates a fixed frame (a header with day and heat plus refresh
 * and back buttons, a tab row, a scrolling content area and a footer), and Refresh wipes and
 * refills only the scrolling content. Refresh shows a resolution result first, then a pending
 * demand, and only then the selected tab. Every game action leaves through delegates handed to the
 * constructor, and each button press ends by redrawing. Transient state (the selected tab, any cut
 * or reset waiting for a second tap, the last result and a timed footer message) lives in fields
 * that Forget clears and Build resets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using Schedule1Opps.Core;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace Schedule1Opps
{
    /// <summary>
    /// The Opps app, rebuilt for a phone screen.
    /// </summary>
    internal sealed class OppsPhoneLedger
    {
        /// <summary>
        /// Palette shared by every helper below. Gold marks titles and the selected tab, Bone is
        /// primary text, Muted is secondary text, Blood and Trust colour the relationship bars, and
        /// ButtonGold fills the selected tab and the action buttons.
        /// </summary>
        private static readonly Color Gold = new Color(0.84f, 0.66f, 0.29f, 1f);
        private static readonly Color Bone = new Color(0.91f, 0.89f, 0.84f, 1f);
        private static readonly Color Muted = new Color(0.60f, 0.58f, 0.54f, 1f);
        private static readonly Color Blood = new Color(0.72f, 0.16f, 0.13f, 1f);
        private static readonly Color Trust = new Color(0.42f, 0.62f, 0.45f, 1f);
        private static readonly Color CardFill = new Color(0.10f, 0.11f, 0.14f, 1f);
        private static readonly Color ButtonFill = new Color(0.20f, 0.20f, 0.24f, 1f);
        private static readonly Color ButtonGold = new Color(0.30f, 0.23f, 0.12f, 1f);

        // Text is sized for a phone held at arm's length, not a desktop monitor.
        private const int TitleSize = 40;
        private const int BodySize = 21;
        private const int SmallSize = 17;
        private const int TabSize = 19;
        private const int ButtonSize = 20;

        /// <summary>
        /// Tab order is load-bearing: its index is what _tab stores, Refresh dispatches on 0 to 3
        /// and sends anything else to the log, and UpdateTabs appends counts to indices 1 and 2.
        /// </summary>
        private static readonly string[] TabNames = { "STREET", "OPPS", "WATCHED", "RULES", "LOG" };

        /// <summary>
        /// Kept as a Func so every access resolves the current engine. It returns null until a save
        /// is loaded, and every draw path checks for that first.
        /// </summary>
        private readonly Func<OppsEngine> _engine;
        private readonly ModSettings _settings;
        /// <summary>
        /// Supplies the player's current cash, read only to decide which gift buttons and
        /// demand options are interactable. When it is absent, cash counts as 0.
        /// </summary>
        private readonly Func<float> _cash;
        /// <summary>
        /// Outbound actions. The page never changes engine state itself; it invokes these and then
        /// redraws. Each one is null-checked at its call site, so a missing delegate makes its
        /// button a no-op apart from the redraw.
        /// </summary>
        private readonly Action<ResolutionKind> _resolve;
        private readonly Action<string, float> _gift;
        private readonly Action<string> _cut;
        private readonly Action _refresh;
        private readonly Action _reset;
        private readonly Action _back;

        /// <summary>
        /// Captured in Build and read by every element helper (Line, Card, Bar, AddButton and the
        /// rest), so those helpers only produce correctly styled objects after Build has run.
        /// </summary>
        private Font _font;
        private Sprite _solid;
        private int _layer;

        /// <summary>
        /// References into the live hierarchy. Refresh and the header and footer updates return
        /// early while these are null, which is the state after Forget and before Build.
        /// </summary>
        private GameObject _root;
        private RectTransform _content;
        private ScrollRect _scroll;
        private Text _headerRight;
        private Text _footer;

        /// <summary>
        /// One slot per tab, filled by BuildTabs, so that UpdateTabs can restyle the existing
        /// buttons without rebuilding them.
        /// </summary>
        private readonly Text[] _tabLabels = new Text[TabNames.Length];
        private readonly Image[] _tabFills = new Image[TabNames.Length];

        /// <summary>
        /// Index into TabNames. It only changes through SelectTab, and Build resets it to the first
        /// tab.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Id of the single record whose cut-loose button is waiting for a confirming second tap.
        /// Only one record can be in that state at a time, and tapping any gift button clears it.
        /// </summary>
        private string _confirmCutId;
        /// <summary>
        /// True while the rules tab shows the YES/CANCEL pair for wiping the ledger. Changing tabs,
        /// cancelling or confirming all clear it.
        /// </summary>
        private bool _confirmReset;
        /// <summary>
        /// When set, Refresh shows this result instead of any tab or pending demand, until CONTINUE
        /// or a tab tap clears it.
        /// </summary>
        private ResolutionResult _result;

        /// <summary>
        /// Footer message state. The text only shows while Time.unscaledTime is below _messageUntil
        /// and the title is non-empty.
        /// </summary>
        private string _messageTitle = "";
        private string _messageBody = "";
        private float _messageUntil;

        /// <summary>
        /// Only stores its dependencies and creates no UI. Nothing is drawn until Build is given a
        /// parent transform.
        /// </summary>
        public OppsPhoneLedger(Func<OppsEngine> engine, ModSettings settings, Func<float> cash,
            Action<ResolutionKind> resolve, Action<string, float> gift, Action<string> cut,
            Action refresh, Action reset, Action back)
        {
            _engine = engine;
            _settings = settings;
            _cash = cash;
            _resolve = resolve;
            _gift = gift;
            _cut = cut;
            _refresh = refresh;
            _reset = reset;
            _back = back;
        }

        /// <summary>
        /// A null-safe view of the engine delegate: it yields null when no delegate was supplied as
        /// well as when the delegate itself returns null.
        /// </summary>
        private OppsEngine Engine
        {
            get { return _engine == null ? null : _engine(); }
        }

        /// <summary>
        /// Creates the whole page under parent and then draws the first tab. Calling it again
        /// starts from scratch: Forget drops the references to any earlier page and clears all
        /// transient state, though it destroys nothing.
        /// </summary>
        internal void Build(Transform parent, Font font, Sprite solid, int layer)
        {
            Forget();
            if (parent == null)
                return;

            _font = font;
            _solid = solid;
            _layer = layer;
            // A fresh build always opens on the first tab with no pending confirmation and no
            // result showing.
            _tab = 0;
            _confirmCutId = null;
            _confirmReset = false;
            _result = null;

            GameObject root = new GameObject("OppsLedgerPage");
            root.layer = layer;
            RectTransform rootRect = root.AddComponent<RectTransform>();
            rootRect.SetParent(parent, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            rootRect.localRotation = Quaternion.identity;
            rootRect.localScale = Vector3.one;

            // A solid, raycast-catching background, so taps anywhere on the page land on the page
            // rather than on whatever sits behind it.
            Image rootImage = root.AddComponent<Image>();
            rootImage.sprite = _solid;
            rootImage.color = new Color(0.03f, 0.035f, 0.045f, 1f);
            rootImage.raycastTarget = true;

            // The root stacks its children top to bottom in creation order, so the build order
            // below (header, tabs, scroll, footer) is the on-screen order. Only the scroll area
            // has flexible height, so it takes whatever height the other three leave.
            VerticalLayoutGroup rootLayout = root.AddComponent<VerticalLayoutGroup>();
            rootLayout.padding = new RectOffset(24, 24, 20, 18);
            rootLayout.spacing = 10f;
            rootLayout.childControlWidth = true;
            rootLayout.childControlHeight = true;
            rootLayout.childForceExpandWidth = true;
            rootLayout.childForceExpandHeight = false;
            rootLayout.childAlignment = TextAnchor.UpperCenter;

            // Assigned before the child builders run so the page counts as built. Refresh needs
            // both _root and _content, and _content only exists once BuildScroll has run.
            _root = root;
            BuildHeader(root.transform);
            BuildTabs(root.transform);
            BuildScroll(root.transform);

            // Created last so it sits under the scroll area. Text overflows vertically, so a long
            // status line grows the footer instead of being cut off.
            GameObject footerObject = new GameObject("Footer");
            footerObject.layer = layer;
            RectTransform footerRect = footerObject.AddComponent<RectTransform>();
            footerRect.SetParent(root.transform, false);
            _footer = footerObject.AddComponent<Text>();
            _footer.font = font;
            _footer.fontSize = SmallSize;
            _footer.color = Muted;
            _footer.alignment = TextAnchor.UpperLeft;
            _footer.horizontalOverflow = HorizontalWrapMode.Wrap;
            _footer.verticalOverflow = VerticalWrapMode.Overflow;
            _footer.supportRichText = false;
            _footer.raycastTarget = false;

            // Fills the scroll content for the first time; without this call the page would show
            // only its frame until something else triggered a redraw.
            Refresh();
        }

        /// <summary>
        /// Clears references and transient state only; it does not destroy GameObjects. Afterwards
        /// Refresh, Tick and the update methods all return early until Build runs again.
        /// </summary>
        internal void Forget()
        {
            _root = null;
            _content = null;
            _scroll = null;
            _headerRight = null;
            _footer = null;
            for (int i = 0; i < _tabLabels.Length; i++)
            {
                _tabLabels[i] = null;
                _tabFills[i] = null;
            }
            _confirmCutId = null;
            _confirmReset = false;
            _result = null;
            _messageTitle = "";
            _messageBody = "";
            _messageUntil = 0f;
        }

        private void BuildHeader(Transform parent)
        {
            // A fixed-height row: the title stretches, the day and heat text asks for 240 units,
            // and the two buttons are pinned to set widths.
            Transform header = Horizontal(parent, 10f, 92f);
            Text title = Line(header, "THE LEDGER", TitleSize, Gold, true);
            LayoutElement titleLayout = title.gameObject.AddComponent<LayoutElement>();
            titleLayout.flexibleWidth = 1f;
            titleLayout.minHeight = 76f;

            _headerRight = Line(header, "", SmallSize, Muted, false);
            _headerRight.alignment = TextAnchor.MiddleRight;
            LayoutElement rightLayout = _headerRight.gameObject.AddComponent<LayoutElement>();
            rightLayout.preferredWidth = 240f;
            rightLayout.minHeight = 76f;

            // AddButton gives every button a flexible width, so the header buttons fetch that
            // LayoutElement and zero the flexibility to keep their fixed preferred widths.
            Button refresh = AddButton(header, "REFRESH", null, 68f, true, _refresh, ButtonFill);
            LayoutElement refreshLayout = refresh.gameObject.GetComponent<LayoutElement>();
            refreshLayout.preferredWidth = 176f;
            refreshLayout.flexibleWidth = 0f;

            Button back = AddButton(header, "BACK", null, 68f, true, _back, ButtonFill);
            LayoutElement backLayout = back.gameObject.GetComponent<LayoutElement>();
            backLayout.preferredWidth = 140f;
            backLayout.flexibleWidth = 0f;
        }

        /// <summary>
        /// Builds one button per entry in TabNames with equal flexible widths, and records each
        /// button's fill Image and label so UpdateTabs can restyle them later.
        /// </summary>
        private void BuildTabs(Transform parent)
        {
            Transform row = Horizontal(parent, 8f, 66f);
            for (int i = 0; i < TabNames.Length; i++)
            {
                // A per-iteration copy is needed because a for loop has one shared variable;
                // capturing i directly would make every tab select the index past the last tab.
                int index = i;
                Button tabButton = AddButton(row, TabNames[i], null, 62f, true,
                    delegate { SelectTab(index); }, ButtonFill);
                LayoutElement layout = tabButton.gameObject.GetComponent<LayoutElement>();
                layout.flexibleWidth = 1f;
                layout.minWidth = 90f;
                // GetComponentInChildren with true also finds the label if it is inactive. The
                // label is the primary Text that AddButton created.
                _tabFills[i] = tabButton.GetComponent<Image>();
                _tabLabels[i] = tabButton.GetComponentInChildren<Text>(true);
            }
        }

        /// <summary>
        /// Builds the vertical scroller: area, then a masked viewport, then content that grows
        /// downward. Only the content's children are ever cleared and rebuilt.
        /// </summary>
        private void BuildScroll(Transform parent)
        {
            GameObject area = new GameObject("Scroll");
            area.layer = _layer;
            RectTransform areaRect = area.AddComponent<RectTransform>();
            areaRect.SetParent(parent, false);

            ScrollRect scroll = area.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the content at its ends instead of letting it bounce past
            // them.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 45f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.15f;

            // Takes all spare height in the root layout but never drops below 320 units, even on a
            // very short parent.
            LayoutElement areaLayout = area.AddComponent<LayoutElement>();
            areaLayout.flexibleHeight = 1f;
            areaLayout.minHeight = 320f;

            GameObject viewport = new GameObject("Viewport");
            viewport.layer = _layer;
            RectTransform viewportRect = viewport.AddComponent<RectTransform>();
            viewportRect.SetParent(area.transform, false);
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.pivot = new Vector2(0f, 1f);
            viewportRect.offsetMin = Vector2.zero;
            viewportRect.offsetMax = Vector2.zero;
            // A fully transparent Image that still catches raycasts, so a drag over empty space
            // inside the viewport still scrolls.
            Image viewportImage = viewport.AddComponent<Image>();
            viewportImage.sprite = _solid;
            viewportImage.color = new Color(0f, 0f, 0f, 0f);
            viewportImage.raycastTarget = true;
            // Clips content to the viewport rectangle so rows scrolled out of view do not draw
            // over the header or footer.
            viewport.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content");
            content.layer = _layer;
            RectTransform contentRect = content.AddComponent<RectTransform>();
            contentRect.SetParent(viewportRect, false);
            // Anchored along the top edge with a top pivot, so height added by the size fitter
            // extends downward and a normalised position of 1 shows the first row.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = Vector2.zero;

            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(2, 2, 2, 24);
            layout.spacing = 10f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.UpperLeft;

            // Sets the content height to its preferred height, which defines the scroll range. The
            // width stays whatever the anchors give it.
            ContentSizeFitter fitter = content.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewportRect;
            scroll.content = contentRect;

            _scroll = scroll;
            _content = contentRect;
        }

        /// <summary>
        /// Cheap per-frame update that touches only the header and footer text. This is also what
        /// returns the footer to its status line once a message's eight seconds have passed.
        /// </summary>
        internal void Tick()
        {
            UpdateHeader();
            UpdateFooter();
        }

        /// <summary>
        /// Shows a footer message for eight seconds. Null parts become empty strings, and an empty
        /// title means the message never shows. Unscaled time keeps a paused or slowed game from
        /// stretching the duration: at 100 s the message lasts until 108 s.
        /// </summary>
        internal void ShowMessage(string title, string body)
        {
            _messageTitle = title ?? "";
            _messageBody = body ?? "";
            _messageUntil = Time.unscaledTime + 8f;
            UpdateFooter();
        }

        /// <summary>
        /// Stores the result and redraws, so the result screen covers both the tabs and any pending
        /// demand until the player continues or picks a tab.
        /// </summary>
        internal void ShowResult(ResolutionResult result)
        {
            _result = result;
            Refresh();
        }

        /// <summary>
        /// Redraws the scroll content from scratch. Every failure is caught and logged, so a bad
        /// record can blank the page but cannot break the caller. Every redraw, including the one
        /// after a gift tap, scrolls back to the top.
        /// </summary>
        internal void Refresh()
        {
            if (_root == null || _content == null)
                return;

            try
            {
                // Tab labels are refreshed on every draw because their counts (opps and watched)
                // can change after any action.
                ClearContent();
                UpdateTabs();

                OppsEngine engine = Engine;
                if (engine == null)
                {
                    Line(_content, "The ledger has not loaded yet.", BodySize, Bone, true);
                    Line(_content, "Load a save to start keeping count.", SmallSize, Muted, false);
                    UpdateHeader();
                    UpdateFooter();
                    return;
                }

                // Precedence is result, then pending demand, then tab. While a demand is pending,
                // tapping a tab changes _tab but still draws the demand.
                if (_result != null)
                {
                    BuildResult(_result);
                }
                else if (engine.PendingEncounter != null)
                {
                    BuildEncounter(engine, engine.QuotePending(_cash != null ? _cash() : 0f));
                }
                else if (_tab == 0) BuildStreet(engine);
                else if (_tab == 1) BuildOpps(engine);
                else if (_tab == 2) BuildWatched(engine);
                else if (_tab == 3) BuildRules(engine);
                else BuildLog(engine);

                UpdateHeader();
                UpdateFooter();

                // Freshly-built content needs a layout pass before its height is known.
                try
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
                    Canvas.ForceUpdateCanvases();
                    // A normalised position of 1 is the top of the content.
                    if (_scroll != null)
                        _scroll.verticalNormalizedPosition = 1f;
                }
                catch
                {
                    // Layout hiccups are cosmetic, never fatal.
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                Warn("ledger page draw failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Switching tabs drops any result on screen and any pending cut or reset confirmation.
        /// </summary>
        private void SelectTab(int index)
        {
            // Re-tapping the current tab does nothing unless a result is showing; in that case it
            // falls through so the tap also dismisses the result.
            if (_tab == index && _result == null)
                return;
            _tab = index;
            _result = null;
            _confirmCutId = null;
            _confirmReset = false;
            Refresh();
        }

        /// <summary>
        /// Walks the children backwards by index so that removals never shift children that have
        /// not been visited yet.
        /// </summary>
        private void ClearContent()
        {
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                Transform child = _content.GetChild(i);
                if (child == null)
                    continue;
                try
                {
                    // Destroy only takes effect later in the frame. Deactivating first removes the
                    // child from the layout group and from view at once, so the rebuild that
                    // follows measures only the new rows.
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
                catch
                {
                    // Destroy can race with layout setup; the stale node is hidden and harmless.
                }
            }
        }

        /// <summary>
        /// Writes two lines, for example "DAY 12" then "HEAT 43 - label", with heat rounded to a
        /// whole number. The text is blank while no engine is available.
        /// </summary>
        private void UpdateHeader()
        {
            if (_headerRight == null)
                return;

            OppsEngine engine = Engine;
            if (engine == null)
            {
                _headerRight.text = "";
                return;
            }

            _headerRight.text = "DAY " + GameBridge.Day() + "\nHEAT " + Mathf.RoundToInt(engine.Notoriety) +
                " - " + engine.NotorietyLabel();
        }

        /// <summary>
        /// A live footer message takes priority over everything. Otherwise the footer shows the
        /// demand mode, whether the deal hook is ready, and three running totals from the engine's
        /// stats.
        /// </summary>
        private void UpdateFooter()
        {
            if (_footer == null)
                return;

            // The colour is set in both branches because one Text object alternates between
            // message styling and status styling.
            if (Time.unscaledTime < _messageUntil && !string.IsNullOrEmpty(_messageTitle))
            {
                _footer.text = _messageTitle + " - " + _messageBody;
                _footer.color = Bone;
                return;
            }

            OppsEngine engine = Engine;
            if (engine == null)
            {
                _footer.text = "";
                return;
            }

            Stats stats = engine.State.Stats;
            // Read from OppsMod on each update, so the footer follows that flag whenever it
            // changes.
            string hook = OppsMod.DealHookReady
                ? "deal hook on"
                : "deal hook OFF - relationship grudges only";
            string demands = _settings != null && _settings.PersonalDemands.Value
                ? "they come to you"
                : "ledger-only demands";
            _footer.color = Muted;
            _footer.text = demands + "   |   " + hook + "   |   " + stats.OppsBorn + " opps born   |   " +
                stats.Robberies + " robberies   |   " + stats.EncountersResolved + " demands answered";
        }

        /// <summary>
        /// Restyles the existing tab buttons in place: it appends counts to OPPS and WATCHED (for
        /// example "OPPS 3") and gives the selected tab gold bold text and the ButtonGold fill. A
        /// missing engine shows counts of 0.
        /// </summary>
        private void UpdateTabs()
        {
            OppsEngine engine = Engine;
            int oppCount = engine == null ? 0 : engine.Opps().Count;
            int watchingCount = engine == null ? 0 : engine.Watching().Count;

            for (int i = 0; i < _tabLabels.Length; i++)
            {
                if (_tabLabels[i] == null)
                    continue;

                string label = TabNames[i];
                // Only the OPPS and WATCHED tabs carry a count.
                if (i == 1) label += " " + oppCount;
                else if (i == 2) label += " " + watchingCount;
                _tabLabels[i].text = label;
                _tabLabels[i].color = i == _tab ? Gold : Muted;
                _tabLabels[i].fontStyle = i == _tab ? FontStyle.Bold : FontStyle.Normal;

                if (_tabFills[i] != null)
                    _tabFills[i].color = i == _tab ? ButtonGold : ButtonFill;
            }
        }

        // -------------------------------------------------------------- street --

        private void BuildStreet(OppsEngine engine)
        {
            // The overview tab: headline stats, the next demand due, the first three opps, and a
            // card explaining the relationship ceiling that gates in-person visits.
            Line(_content, "THE STREET REMEMBERS", BodySize, Bone, true);
            Line(_content, "A customer is a habit. An opp is a decision. This is the book where the decisions are written down.", SmallSize, Muted, false);
            Spacer(_content, 4f);

            // Each row holds three StatCells with flexible width, so the cells split the row
            // evenly.
            Transform stats = Row(_content, 8f);
            StatCell(stats, "OPPS", engine.Opps().Count.ToString(CultureInfo.InvariantCulture), "on the books");
            StatCell(stats, "WATCHING", engine.Watching().Count.ToString(CultureInfo.InvariantCulture), "keeping count");
            StatCell(stats, "HEAT", Mathf.RoundToInt(engine.Notoriety).ToString(CultureInfo.InvariantCulture), engine.NotorietyLabel());

            Transform money = Row(_content, 8f);
            // OWED is TotalOwed: the current tribute of every active, non-police opp added
            // together.
            StatCell(money, "OWED", Core.Text.Money(TotalOwed(engine)), "if everyone collects");
            StatCell(money, "PAID OUT", Core.Text.Money(engine.State.Stats.CashPaid), "tribute and gifts");
            StatCell(money, "TAKEN", Core.Text.Money(engine.State.Stats.CashTaken), "shakedowns and damage");

            Spacer(_content, 4f);
            Line(_content, "NEXT TO COLLECT", BodySize, Bone, true);

            // The next-to-collect card takes the first matching case: a demand already pending,
            // then whoever engine.NextVisit returns for today, then the quiet-street card.
            Encounter pending = engine.PendingEncounter;
            if (pending != null)
            {
                CustomerRecord record = engine.State.Find(pending.RecordId);
                Transform card = Card(_content);
                Line(card, "A demand is already on the table.", BodySize, Bone, true);
                float price = EncounterPrice(pending);
                Line(card, (record != null ? record.DisplayName + " - " : "") +
                    (price > 0f ? Core.Text.Money(price) : "a demand") + " by Day " + pending.ExpiresDay +
                    ". Answer it before the deadline.", SmallSize, Muted, false);
                // Calls Refresh, which draws the pending demand because Refresh checks
                // PendingEncounter before the selected tab.
                AddButton(card, "ANSWER IT", null, 60f, true, Refresh, ButtonGold);
            }
            else
            {
                // When NextVisit finds nobody, QuietStreetCard searches for the soonest scheduled
                // active opp on its own.
                CustomerRecord next = engine.NextVisit(GameBridge.Day());
                if (next != null)
                {
                    NextVisitCard(engine, next);
                }
                else
                {
                    QuietStreetCard(engine);
                }
            }

            Spacer(_content, 4f);
            Line(_content, "THE TOP OF THE LIST", BodySize, Bone, true);
            List<CustomerRecord> opps = engine.Opps();
            if (opps.Count == 0)
            {
                Line(_content, "Nobody has a reason to come looking. Keep it that way.", SmallSize, Muted, false);
            }
            else
            {
                // Shows at most the first three entries, in the order engine.Opps returns them.
                int shown = Math.Min(3, opps.Count);
                for (int i = 0; i < shown; i++)
                    CompactOpp(engine, opps[i]);
            }

            Spacer(_content, 4f);
            Transform rule = Card(_content);
            Line(rule, "THE RULE", BodySize, Bone, true);
            // The percentage is the engine's ceiling times 100, rounded. A ceiling of 0.3 reads as
            // 30%.
            Line(rule, "They only come to collect if they already dislike you. A customer who still likes you does not walk up with a bill, no matter what is written in their file. An active opp becomes a visitor only once their relationship is at or below " +
                Mathf.RoundToInt(engine.Balance.DemandRelationshipCeiling * 100f) +
                "% - and only after they have actually walked to you. Cops are the exception: the badge never visits, it charges at the cuffs.",
                SmallSize, Muted, false);
        }

        /// <summary>
        /// The card for the opp NextVisit picked. The bar and both texts switch on
        /// IsDislikedEnough, so an opp who is due but still likes you is shown as waiting rather
        /// than coming.
        /// </summary>
        private void NextVisitCard(OppsEngine engine, CustomerRecord record)
        {
            Transform card = Card(_content);
            Line(card, record.DisplayName, BodySize, Bone, true);
            Line(card, engine.StatusLabel(record) + "   |   wants " + Core.Text.Money(engine.TributeFor(record)) +
                "   |   due Day " + record.NextMoveDay + "   |   " +
                Archetypes.VendettaBlurb(record.Vendetta), SmallSize, Muted, false);
            Line(card, "They like you " + Mathf.RoundToInt(record.Profile.Relationship * 100f) + "%.", SmallSize, Bone, false);
            // The bar fill is the raw relationship, which Bar clamps to 0 to 1. It turns Blood
            // only at or below the demand ceiling.
            Bar(card, record.Profile.Relationship, IsDislikedEnough(engine, record) ? Blood : Trust);
            Line(card, IsDislikedEnough(engine, record)
                ? "They dislike you enough to come in person. They will walk to you; the ledger opens when they arrive."
                : "They still like you too much to visit. This demand waits until that changes.", SmallSize, Muted, false);
        }

        /// <summary>
        /// Used when nobody is due today. It names the active, non-police opp with the earliest
        /// NextMoveDay, or says the street is quiet when there is none.
        /// </summary>
        private void QuietStreetCard(OppsEngine engine)
        {
            Transform card = Card(_content);
            CustomerRecord next = NextScheduledOpp(engine);
            if (next == null)
            {
                Line(card, "No one is due. The street is quiet.", SmallSize, Muted, false);
                return;
            }
            Line(card, "No one is due today. The next name on the calendar is " +
                next.Name + " on Day " + next.NextMoveDay + ".", SmallSize, Muted, false);
            Line(card, IsDislikedEnough(engine, next)
                ? "They will come to you when the day arrives."
                : "They still like you, so the visit will wait until they do not.", SmallSize, Muted, false);
        }

        /// <summary>
        /// A two-line summary for the street tab. Police records show their rank title and a fixed
        /// note in place of a next-move date, because they never visit.
        /// </summary>
        private void CompactOpp(OppsEngine engine, CustomerRecord record)
        {
            Transform card = Card(_content);
            Line(card, record.DisplayName + "   -   Rank " + Core.Text.Roman(record.Rank) +
                (record.IsPolice ? " " + Archetypes.PoliceRankTitle(record.Rank) : "") + "   -   " +
                Mathf.RoundToInt(engine.GrudgeScore(record)) + "%   -   " + Core.Text.Money(engine.TributeFor(record)), BodySize, Bone, true);
            Line(card, record.IsPolice
                ? GrudgeSummary(record) + "   |   charged at the cuffs, never at your door"
                : GrudgeSummary(record) + "   |   " + NextMoveText(record), SmallSize, Muted, false);
        }

        // ---------------------------------------------------------------- opps --

        private void BuildOpps(OppsEngine engine)
        {
            // Lists a full OppCard for each opp. With none, it explains which actions start the
            // ledger.
            List<CustomerRecord> opps = engine.Opps();
            if (opps.Count == 0)
            {
                Line(_content, "Nobody hates you yet.", BodySize, Bone, true);
                Line(_content,
                    "Sell what they asked for, at the price you agreed, and it stays that way. Short a bag, cut the product, stand them up, put a gun in their face and take their cash, or put an officer down - the ledger starts writing.",
                    SmallSize, Muted, false);
                return;
            }
            for (int i = 0; i < opps.Count; i++)
                OppCard(engine, opps[i]);
        }

        /// <summary>
        /// The full dossier for one opp: relationship and grudge bars, the engine's derived
        /// numbers, scars, recent memory and, last, either a status note or the action buttons.
        /// </summary>
        private void OppCard(OppsEngine engine, CustomerRecord record)
        {
            Transform card = Card(_content);

            Line(card, record.DisplayName, BodySize, Bone, true);
            string rankLine = record.IsPolice
                ? "THE BADGE"
                : "Rank " + Core.Text.Roman(record.Rank) + " " + Archetypes.RankTitle(record.Rank) + "   |   " + Archetypes.Name(record.Archetype);
            Line(card, engine.StatusLabel(record) + "   |   " + rankLine, SmallSize, Gold, false);
            Line(card, record.IsPolice
                ? "Doesn't send a bill. Names a price when he has the cuffs out."
                : Archetypes.Blurb(record.Archetype), SmallSize, Muted, false);

            Line(card, "LIKES YOU " + Mathf.RoundToInt(record.Profile.Relationship * 100f) + "%", SmallSize, Bone, false);
            Bar(card, record.Profile.Relationship, IsDislikedEnough(engine, record) ? Blood : Trust);
            Line(card, record.IsPolice
                ? "A cop never walks up with a bill. He waits until he is arresting you, then charges the bribe - and the ledger remembers the price."
                : IsDislikedEnough(engine, record)
                    ? "Below the line: they dislike you enough to come in person."
                    : "Above the line: they still like you, so they will not visit.", SmallSize, Muted, false);

            Line(card, "GRUDGE " + Mathf.RoundToInt(engine.GrudgeScore(record)) + "%", SmallSize, Bone, false);
            // GrudgeScore is on a 0 to 100 scale while Bar expects 0 to 1, so it is divided by
            // 100. A score of 65 fills 65% of the bar, shown in Blood from rank 4 upward.
            Bar(card, engine.GrudgeScore(record) / 100f, record.Rank >= 4 ? Blood : new Color(0.66f, 0.22f, 0.18f));
            Line(card, GrudgeSummary(record), SmallSize, Muted, false);
            Line(card, record.IsPolice
                ? "Wants " + Core.Text.Money(engine.BribeFor(record)) + "   -   charged at the arrest"
                : "Wants " + Core.Text.Money(engine.TributeFor(record)) + "   -   " + NextMoveText(record),
                SmallSize, Bone, false);
            Line(card, "Vendetta: " + Archetypes.VendettaBlurb(record.Vendetta), SmallSize, Muted, false);
            if (!string.IsNullOrEmpty(record.WeaponName))
                Line(card, "Carrying: " + record.WeaponName, SmallSize, Muted, false);
            if (record.Robberies > 0)
                Line(card, "Robbed at gunpoint " + record.Robberies + "x since their last rank", SmallSize, Muted, false);
            Line(card, "Threat " + Mechanics.Percent(engine.ThreatChance(record)) + "   |   decay " +
                engine.GrudgeDecayFor(record).ToString("0.0", CultureInfo.InvariantCulture) + "/day   |   rumours " +
                engine.RumorReachFor(record) + " at -" + engine.RumorDamageFor(record, false).ToString("0.00", CultureInfo.InvariantCulture), SmallSize, Muted, false);
            Line(card, "Rank floor " + Core.Text.Roman(engine.RankFloorFor(record)) + "   |   truce: " +
                engine.TruceBlocker(record) + "   |   gift relief " + Mechanics.Percent(engine.GiftReliefScale(record)), SmallSize, Muted, false);
            if (record.TotalPaid > 0.5f)
                Line(card, "You have paid them " + Core.Text.Money(record.TotalPaid) + " across " +
                    record.TimesSettled + (record.TimesSettled == 1 ? " settlement." : " settlements."), SmallSize, Muted, false);
            if (!record.IsPolice)
            {
                List<string> tributeFactors = engine.TributeFactors(record);
                if (tributeFactors.Count > 0)
                    Line(card, "Tribute modifiers: " + string.Join("  |  ", tributeFactors.ToArray()), SmallSize, Muted, false);
            }

            if (record.Scars.Count > 0)
            {
                Line(card, "SCARS", SmallSize, Bone, false);
                for (int s = 0; s < record.Scars.Count; s++)
                {
                    Line(card, Core.Text.ScarName(record.Scars[s].Kind) + " (Day " + record.Scars[s].Day + ") - " +
                        Mechanics.ScarEffect(record.Scars[s].Kind), SmallSize, Muted, false);
                }
            }

            if (record.Memory.Count > 0)
            {
                Line(card, "WHAT THEY REMEMBER", SmallSize, Bone, false);
                // Shows only the three most recent memories, oldest of them first: with five
                // entries it prints indices 2, 3 and 4.
                int from = Math.Max(0, record.Memory.Count - 3);
                for (int i = from; i < record.Memory.Count; i++)
                    Line(card, "Day " + record.Memory[i].Day + " - " + record.Memory[i].Text, SmallSize, Muted, false);
            }

            // The early returns decide who gets buttons. Dead and turned records are checked
            // before police, so a dead cop gets the dead note, and only active non-police opps
            // reach Actions.
            if (record.Status == OppStatus.Dead)
            {
                Line(card, "Dead until Day " + record.ReturnDay + ". They will be back. They always come back.", SmallSize, Muted, false);
                return;
            }
            if (record.Status == OppStatus.Turned)
            {
                Line(card, "A contact now, not a threat. Do not give them a reason to remember you.", SmallSize, Muted, false);
                return;
            }
            if (record.IsPolice)
            {
                Line(card, "You cannot gift, threaten or cut loose a cop. The only lever is the price he names at the next arrest, and every payment teaches him what you are worth.", SmallSize, Muted, false);
                return;
            }

            Actions(card, engine, record);
        }

        /// <summary>
        /// Three gift buttons plus a two-tap cut-loose button. Each handler calls its delegate and
        /// then redraws.
        /// </summary>
        private void Actions(Transform card, OppsEngine engine, CustomerRecord record)
        {
            float tribute = engine.TributeFor(record);
            float cash = _cash != null ? _cash() : 0f;
            // The gift tiers are half the tribute (at least 50), the tribute itself and double the
            // tribute, each rounded to 5. With a tribute of 130 they are 65, 130 and 260; with 80
            // they are 50, 80 and 160.
            float[] amounts = new float[] { RoundMoney(Math.Max(50f, tribute * 0.5f)), RoundMoney(tribute), RoundMoney(tribute * 2f) };
            Transform row = Row(card, 8f);
            for (int i = 0; i < amounts.Length; i++)
            {
                float amount = amounts[i];
                // Gifts the player cannot currently cover are drawn disabled. Cash is read once
                // per redraw, so the buttons reflect the balance at the last Refresh.
                bool affordable = cash >= amount;
                // amount is declared inside the loop, so each button's closure keeps its own tier
                // rather than the last one.
                Button giftButton = AddButton(row, "Gift " + Core.Text.Money(amount), null, 58f, affordable, delegate
                {
                    _confirmCutId = null;
                    if (_gift != null)
                        _gift(record.Id, amount);
                    Refresh();
                }, ButtonGold);
                giftButton.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
            }

            // The label and the warning line below depend on whether this record is the one
            // awaiting confirmation, which is decided when the card is drawn.
            bool confirming = _confirmCutId == record.Id;
            AddButton(card, confirming ? "CONFIRM CUT LOOSE" : "CUT LOOSE", null, 58f, true,
                delegate
                {
                    // The first tap only marks this record. The second tap on the same record
                    // clears the mark and cuts. Marking another record replaces the earlier mark.
                    if (_confirmCutId == record.Id)
                    {
                        _confirmCutId = null;
                        if (_cut != null)
                            _cut(record.Id);
                    }
                    else
                    {
                        _confirmCutId = record.Id;
                    }
                    Refresh();
                }, ButtonFill);

            if (confirming)
            {
                Line(card, "Tap again to cut them loose. They stay a paying customer, but they stop being a threat - and someone else becomes one.",
                    SmallSize, Muted, false);
            }
        }

        // ------------------------------------------------------------- watched --

        private void BuildWatched(OppsEngine engine)
        {
            // Honours the ShowWatching setting; with no settings object the list is shown. It
            // lists at most twelve records.
            if (_settings != null && !_settings.ShowWatching.Value)
            {
                Line(_content, "The watched list is turned off in the mod settings.", SmallSize, Muted, false);
                return;
            }

            Line(_content, "People who are keeping count", BodySize, Bone, true);
            Line(_content, "Customers need " + engine.Balance.OppThreshold +
                "% before they stop being a customer and become an opp; a clean deal cools them down. An officer who was bribed, refused or made to work starts here too.", SmallSize, Muted, false);
            Spacer(_content, 4f);

            List<CustomerRecord> watching = engine.Watching();
            if (watching.Count == 0)
            {
                Line(_content, "Nobody is keeping count. Yet.", SmallSize, Muted, false);
                return;
            }

            // Only the first twelve records, in the order engine.Watching returns them, get a
            // card.
            int shown = Math.Min(12, watching.Count);
            for (int i = 0; i < shown; i++)
            {
                CustomerRecord record = watching[i];
                Grudge dominant = record.DominantGrudge();
                string dominantName = dominant == null ? "nothing in particular" : Core.Text.GrudgeName(dominant.Kind);

                Transform card = Card(_content);
                Line(card, record.Name + "   -   " + Mathf.RoundToInt(engine.GrudgeScore(record)) + "%", BodySize, Bone, true);
                Line(card, dominantName + "   |   " + Archetypes.Name(record.Archetype) + " - " + Archetypes.Blurb(record.Archetype), SmallSize, Muted, false);
                Line(card, record.IsPolice
                    ? "Likes you " + Mathf.RoundToInt(record.Profile.Relationship * 100f) + "%   -   an officer starts here too, but never visits: the price is charged at the arrest"
                    : "Likes you " + Mathf.RoundToInt(record.Profile.Relationship * 100f) + "%   -   becomes a visitor below " +
                      Mathf.RoundToInt(engine.Balance.DemandRelationshipCeiling * 100f) + "%   -   not an opp yet", SmallSize, Muted, false);
            }
        }

        // --------------------------------------------------------------- rules --

        private void BuildRules(OppsEngine engine)
        {
            // A reference tab that prints the balance numbers the engine and settings currently
            // hold, plus the two-step ledger reset at the bottom.
            Line(_content, "THE RULES UNDER THE STORY", BodySize, Bone, true);
            Line(_content, "Scars, vendettas, robbery and heat are not flavour text. These are the exact numbers the engine applies to every opp on your books.", SmallSize, Muted, false);
            Spacer(_content, 4f);

            Transform demands = Card(_content);
            Line(demands, "PERSONAL DEMANDS", BodySize, Bone, true);
            // The ceiling quoted here comes from the setting, clamped to 0 to 1, while the street
            // tab quotes engine.Balance. The two agree only when the engine balance follows that
            // setting.
            if (_settings != null && _settings.PersonalDemands.Value)
            {
                Line(demands, "An active opp only collects in person. They have to be due, and their relationship has to be at or below " +
                    Mathf.RoundToInt(Mathf.Clamp01(_settings.DemandRelationshipCeiling.Value) * 100f) +
                    "%. If both are true they walk to you, say their piece, and only then does the ledger open.", SmallSize, Muted, false);
                Line(demands, "If you are somewhere they cannot reach, the visit is pushed to the next day instead of opening a remote popup. Turning this setting off restores the ledger-only day-tick flow.", SmallSize, Muted, false);
            }
            else
            {
                Line(demands, "Personal visits are off in the mod settings. Due opps open their demand through the day tick, without walking up first.", SmallSize, Muted, false);
            }

            Transform cops = Card(_content);
            Line(cops, "THE BADGE", BodySize, Bone, true);
            // With no settings object the cop section still renders, using 35% and the keys Y and
            // N as fallbacks.
            if (_settings == null || _settings.CopBribes.Value)
            {
                float bribeChance = _settings != null ? _settings.BribeChance.Value : 35f;
                string acceptKey = _settings != null ? _settings.AcceptKeyText() : "Y";
                string declineKey = _settings != null ? _settings.DeclineKeyText() : "N";
                // The chance is clamped to 0 to 100% before printing: a setting of 150 reads as
                // 100%.
                Line(cops, "While an officer is arresting you he may name a price instead of closing the cuffs. Base chance " +
                    Mathf.RoundToInt(Mathf.Clamp01(bribeChance / 100f) * 100f) + "%, raised by his own rank. The price starts at " +
                    Core.Text.Money(engine.Balance.BribeBaseAmount) + " and rises with his rank and your heat.", SmallSize, Muted, false);
                Line(cops, "The offer holds the arrest while it is on screen: " + acceptKey + " pays and ends the pursuit, " +
                    declineKey + " or the timer takes the arrest. Paying raises his grudge: a cop who has been bought knows exactly what you are worth.", SmallSize, Muted, false);
                Line(cops, "Cops are not customers. They never walk up with a bill; their rank grows from refusals and officers you put down (two knockouts, or one kill, makes one an opp), and their demand is the price at the cuffs. Paying pacifies him instead of retiring him. Bribes paid: " +
                    engine.State.Stats.BribesPaid + ".", SmallSize, Muted, false);
            }
            else
            {
                Line(cops, "Cop bribes are turned off in the mod settings.", SmallSize, Muted, false);
            }

            Transform robbery = Card(_content);
            Line(robbery, "ROBBERY AT GUNPOINT", BodySize, Bone, true);
            // Unlike the cop section, the robbery section needs a settings object; without one it
            // reads as turned off.
            if (_settings != null && _settings.RobberyEnabled.Value)
            {
                // The printed values are clamped the same way here: hold time through HoldText,
                // the cash share to 5% to 100%, and the cap to at least 5.
                Line(robbery, "Draw a loaded firearm and keep it aimed at an NPC for " + HoldText(_settings) +
                    " seconds. You take " + Mechanics.Percent(Mathf.Clamp(_settings.RobberyCashFraction.Value, 0.05f, 1f)) +
                    " of the cash they carry, up to " + Core.Text.Money(Mathf.Max(5f, _settings.RobberyCashCap.Value)) + ".", SmallSize, Muted, false);
                Line(robbery, "This is a real transfer: their inventory loses the cash and yours gains it. It adds a Robbed grudge (base " +
                    Mathf.RoundToInt(engine.Balance.RobberyBaseSeverity) + " points, plus up to " +
                    Mathf.RoundToInt(engine.Balance.RobberyShareSeverity) + " for emptying their pockets), costs relationship, raises heat and can bring the police.", SmallSize, Muted, false);
                Line(robbery, "Two robberies after they become an opp raise their rank. Robbing a paid-off or turned customer is a betrayal, with the scars that go with it. Host only; one robbery per NPC per day is " +
                    (_settings.RobberyOncePerDay.Value ? "on" : "off") + ".", SmallSize, Muted, false);
                Line(robbery, "Look away or open the ledger and the hold resets. Active opps carry a weapon chosen from the game's registered items, including modded weapons; higher ranks draw from the stronger end of the catalog.", SmallSize, Muted, false);
            }
            else
            {
                Line(robbery, "Robbery is turned off in the mod settings.", SmallSize, Muted, false);
            }

            Transform scars = Card(_content);
            Line(scars, "SCARS", BodySize, Bone, true);
            Line(scars, "Permanent. Each one changes a rule, not just a description. An opp has " + engine.Balance.MaxScars +
                " scar slots; once they are full, a new scar cannot land.", SmallSize, Muted, false);
            // For each catalogued scar, ScarOwners counts the records that hold it, and their
            // names are listed only when the count is above zero.
            for (int i = 0; i < Mechanics.ScarCatalog.Length; i++)
            {
                ScarDefinition scar = Mechanics.ScarCatalog[i];
                int count;
                string holders;
                ScarOwners(engine, scar.Kind, out count, out holders);
                Line(scars, Core.Text.ScarName(scar.Kind) + "   -   " + (count == 0 ? "not active" : count + (count == 1 ? " opp" : " opps")), SmallSize, Bone, false);
                Line(scars, scar.Effect + "   Earned: " + scar.Source + (count > 0 ? "   On: " + holders : ""), SmallSize, Muted, false);
            }

            Transform vendettas = Card(_content);
            Line(vendettas, "VENDETTAS", BodySize, Bone, true);
            Line(vendettas, "What refusing or ignoring them actually does.", SmallSize, Muted, false);
            for (int i = 0; i < Mechanics.VendettaCatalog.Length; i++)
            {
                VendettaDefinition vendetta = Mechanics.VendettaCatalog[i];
                Line(vendettas, Mechanics.VendettaName(vendetta.Kind), SmallSize, Bone, false);
                Line(vendettas, Mechanics.VendettaEffect(vendetta.Kind, engine.Balance), SmallSize, Muted, false);
            }

            Transform heat = Card(_content);
            Line(heat, "HEAT", BodySize, Bone, true);
            Line(heat, "Heat " + Mathf.RoundToInt(engine.Notoriety) + " - " + engine.NotorietyLabel(), BodySize, Gold, true);
            Line(heat, "Rebuilt from ranks, scars, pacts, kills and returns, plus an action-driven offset. At rank V each point adds $" +
                engine.Balance.TributeNotorietyFactor.ToString("0.0", CultureInfo.InvariantCulture) +
                " to tribute before personality, difficulty, pact and scar multipliers. Every 35 points removes 1 day from move intervals, to a minimum of 1.", SmallSize, Muted, false);
            Line(heat, "Action heat: tribute -4, refusal +3, ignored deadline +5, threat +2, failed threat +5, truce -6, pacifying gift -3, cut loose -3.", SmallSize, Muted, false);

            Transform ranks = Card(_content);
            Line(ranks, "RANKS", BodySize, Bone, true);
            Line(ranks, "Base tributes before weekly spend, heat, personality, pacts and scars.", SmallSize, Muted, false);
            // Ranks run from 1 up to and including MaxRank. Each line shows the base tribute and
            // move interval for that rank.
            for (int i = 1; i <= engine.Balance.MaxRank; i++)
            {
                Line(ranks, "Rank " + Core.Text.Roman(i) + " " + Archetypes.RankTitle(i) + " - base " +
                    Core.Text.Money(engine.Balance.TributeBase(i)) + "   |   moves every " +
                    engine.Balance.MoveInterval(i) + " days", SmallSize, Muted, false);
            }

            Transform pacts = Card(_content);
            Line(pacts, "BLOOD PACTS", BodySize, Bone, true);
            Line(pacts, "Two Active rank III+ opps can merge every " + engine.Balance.PactCheckEveryDays + " days at " +
                Mechanics.Percent(engine.Balance.PactChance) + " base odds. Joint demands cost " +
                Mechanics.Multiplier(engine.Balance.PactTributeMultiplier) + " and both react. Turning or cutting one hardens the other.", SmallSize, Muted, false);

            Transform personality = Card(_content);
            Line(personality, "PERSONALITIES", BodySize, Bone, true);
            Line(personality, "Derived from the game's standards, addiction, spend, order cadence and history.", SmallSize, Muted, false);
            // Walks Archetype values 0 to 5 by casting each integer to the enum.
            for (int i = 0; i <= 5; i++)
            {
                Archetype archetype = (Archetype)i;
                float intimidation = Archetypes.IntimidationBonus(archetype) * 100f;
                // The bonus is scaled to points and signed explicitly: 0.05 shows as "+5 pts", and
                // a negative value keeps its own minus sign.
                string intimidationText = (intimidation >= 0f ? "+" : "") + Mathf.RoundToInt(intimidation).ToString(CultureInfo.InvariantCulture) + " pts";
                Line(personality, Archetypes.Name(archetype), SmallSize, Bone, true);
                Line(personality, "quality " + Mechanics.Multiplier(Archetypes.QualitySensitivity(archetype)) +
                    "   |   price " + Mechanics.Multiplier(Archetypes.PriceSensitivity(archetype)) +
                    "   |   quantity " + Mechanics.Multiplier(Archetypes.QuantitySensitivity(archetype)) +
                    "   |   neglect " + Mechanics.Multiplier(Archetypes.NeglectSensitivity(archetype)), SmallSize, Muted, false);
                Line(personality, "decay " + Mechanics.Multiplier(Archetypes.DecayMultiplier(archetype)) +
                    "   |   tribute " + Mechanics.Multiplier(Archetypes.TributeMultiplier(archetype)) +
                    "   |   threat " + intimidationText, SmallSize, Muted, false);
            }

            Spacer(_content, 4f);
            Transform reset = Card(_content);
            Line(reset, "RESET THIS LEDGER", BodySize, Bone, true);
            Line(reset, "The contingency. If a save has the wrong opps, or a ledger is stuck, wipe this save's ledger and start clean. It archives the old file, then writes a fresh one. Money, relationships, inventory and the world are not touched.", SmallSize, Muted, false);
            // First tap only arms the confirmation; the wipe itself runs through the YES button.
            if (!_confirmReset)
            {
                AddButton(reset, "RESET THIS LEDGER...", null, 58f, true, delegate
                {
                    _confirmReset = true;
                    Refresh();
                }, ButtonFill);
                Line(reset, "The current ledger is archived as .old-<stamp> first. Active opps, watched customers, pacts, visits, scars and history are cleared. A demand that is already on the table is dropped.", SmallSize, Muted, false);
            }
            else
            {
                Line(reset, "WIPE THE LEDGER FOR THIS SAVE?", BodySize, Blood, true);
                Line(reset, "This cannot be undone from inside the game. The file is archived first, so it can be recovered from UserData/Schedule1Opps if needed.", SmallSize, Muted, false);
                Transform confirm = Row(reset, 8f);
                // YES disarms the confirmation before calling _reset, so the redraw shows the
                // plain button again whatever the reset did.
                AddButton(confirm, "YES, RESET", null, 58f, true, delegate
                {
                    _confirmReset = false;
                    if (_reset != null)
                        _reset();
                    Refresh();
                }, ButtonGold);
                AddButton(confirm, "CANCEL", null, 58f, true, delegate
                {
                    _confirmReset = false;
                    Refresh();
                }, ButtonFill);
            }
        }

        // ----------------------------------------------------------------- log --

        private void BuildLog(OppsEngine engine)
        {
            // Shows the newest entries first.
            if (engine.State.Log.Count == 0)
            {
                Line(_content, "Nothing written down yet.", SmallSize, Muted, false);
                return;
            }

            // Limits the log to the last forty entries: with 100 entries it prints indices 99 down
            // to 60.
            int first = Math.Max(0, engine.State.Log.Count - 40);
            for (int i = engine.State.Log.Count - 1; i >= first; i--)
            {
                LogEntry entry = engine.State.Log[i];
                Line(_content, "Day " + entry.Day + "   " + entry.Text, SmallSize, Muted, false);
            }
        }

        // ------------------------------------------------------------ encounter --

        private void BuildEncounter(OppsEngine engine, Encounter encounter)
        {
            // The demand screen: kind label, title and body, then one button per option, the
            // deadline and the name of the record it belongs to.
            Line(_content, EncounterLabel(encounter.Kind), SmallSize, Gold, false);
            Line(_content, encounter.Title, 25, Bone, true);
            Line(_content, encounter.Body, BodySize, Bone, false);

            Spacer(_content, 4f);
            for (int i = 0; i < encounter.Options.Count; i++)
            {
                EncounterOption option = encounter.Options[i];
                // The option's fields are copied to locals so each button's closure resolves with
                // its own kind.
                ResolutionKind kind = option.Kind;
                bool enabled = option.Enabled;
                string hint = option.Hint;
                // Buttons with a hint line are drawn taller (104 against 66) so the second line
                // fits. Options marked disabled are drawn but cannot be pressed.
                AddButton(_content, option.Label, hint, string.IsNullOrEmpty(hint) ? 66f : 104f, enabled,
                    delegate
                    {
                        if (_resolve != null)
                            _resolve(kind);
                        Refresh();
                    }, ButtonGold);
            }

            Spacer(_content, 4f);
            Line(_content, "Deadline: Day " + encounter.ExpiresDay + ". Letting it pass counts as a refusal, and they write it down.",
                SmallSize, Muted, false);

            string onTable = "";
            // The name line is skipped when the record cannot be found.
            CustomerRecord record = engine.State.Find(encounter.RecordId);
            if (record != null) onTable = record.DisplayName;
            if (!string.IsNullOrEmpty(onTable))
                Line(_content, "On the books: " + onTable, SmallSize, Muted, false);
        }

        /// <summary>
        /// Shows a resolution's title, narrative and a one-line effects summary. CONTINUE clears
        /// _result so the next Refresh falls back to a pending demand or the selected tab.
        /// </summary>
        private void BuildResult(ResolutionResult result)
        {
            Line(_content, "RESULT", SmallSize, Gold, false);
            Line(_content, result.Title, 25, Bone, true);
            Line(_content, result.Narrative, BodySize, Bone, false);

            Spacer(_content, 4f);
            Line(_content, EffectsSummary(result.Effects), SmallSize, Muted, false);

            AddButton(_content, "CONTINUE", null, 62f, true, delegate
            {
                _result = null;
                Refresh();
            }, ButtonGold);
        }

        // --------------------------------------------------------------- helpers --

        private static float TotalOwed(OppsEngine engine)
        {
            // Sums current tribute over active, non-police opps only; pacified, cowed, dead,
            // turned and police records add nothing.
            float total = 0f;
            List<CustomerRecord> opps = engine.Opps();
            for (int i = 0; i < opps.Count; i++)
            {
                if (opps[i].Status == OppStatus.Active && !opps[i].IsPolice)
                    total += engine.TributeFor(opps[i]);
            }
            return total;
        }

        private static CustomerRecord NextScheduledOpp(OppsEngine engine)
        {
            // Keeps the active, non-police opp with the smallest NextMoveDay and returns null when
            // there is none.
            CustomerRecord soonest = null;
            List<CustomerRecord> opps = engine.Opps();
            for (int i = 0; i < opps.Count; i++)
            {
                CustomerRecord record = opps[i];
                if (record.Status != OppStatus.Active || record.IsPolice)
                    continue;
                // The comparison is strict, so on a tie the record that comes earlier in the list
                // wins.
                if (soonest == null || record.NextMoveDay < soonest.NextMoveDay)
                    soonest = record;
            }
            return soonest;
        }

        private static bool IsDislikedEnough(OppsEngine engine, CustomerRecord record)
        {
            // The same gate the visit rule describes: a relationship at or below the ceiling
            // counts, so a value exactly equal to it qualifies. A null record never does.
            return record != null && record.Profile.Relationship <= engine.Balance.DemandRelationshipCeiling;
        }

        private static string GrudgeSummary(CustomerRecord record)
        {
            // Lists up to four grudges in stored order as "name severity", with severity rounded.
            // No grudges, or a null record, gives "No open wounds.".
            if (record == null || record.Grudges.Count == 0)
                return "No open wounds.";

            List<string> parts = new List<string>();
            for (int i = 0; i < record.Grudges.Count && parts.Count < 4; i++)
            {
                Grudge grudge = record.Grudges[i];
                parts.Add(Core.Text.GrudgeName(grudge.Kind) + " " + Mathf.RoundToInt(grudge.Severity));
            }
            return string.Join("  -  ", parts.ToArray());
        }

        private static void ScarOwners(OppsEngine engine, ScarKind kind, out int count, out string holders)
        {
            // Scans every record in the state, not only current opps, so watched or turned records
            // holding a scar also count.
            List<string> names = new List<string>();
            for (int i = 0; i < engine.State.Records.Count; i++)
            {
                CustomerRecord record = engine.State.Records[i];
                if (record.HasScar(kind))
                    names.Add(record.Name);
            }
            count = names.Count;
            holders = string.Join(", ", names.ToArray());
        }

        private static string NextMoveText(CustomerRecord record)
        {
            // The short status phrase used on the street and opp cards. Any status not listed
            // gives an empty string.
            switch (record.Status)
            {
                case OppStatus.Active:
                    return "next move Day " + record.NextMoveDay;
                case OppStatus.Cowed:
                    return "quiet until Day " + record.CowedUntilDay;
                case OppStatus.Pacified:
                    // A negative PacifiedUntilDay means the pacification has no end date, shown as
                    // "dormant".
                    return record.PacifiedUntilDay >= 0
                        ? "pacified until Day " + record.PacifiedUntilDay
                        : "dormant";
                case OppStatus.Dead:
                    return "dead until Day " + record.ReturnDay;
                case OppStatus.Turned:
                    return "contact";
                default:
                    return "";
            }
        }

        private static float EncounterPrice(Encounter encounter)
        {
            // The price quoted for a demand is the cost of its first Settle option. Returning 0
            // makes the street card say "a demand" instead of an amount.
            if (encounter == null)
                return 0f;
            for (int i = 0; i < encounter.Options.Count; i++)
            {
                if (encounter.Options[i].Kind == ResolutionKind.Settle)
                    return encounter.Options[i].Cost;
            }
            return 0f;
        }

        private static string EncounterLabel(EncounterKind kind)
        {
            // Maps the encounter kind to the small gold heading; unlisted kinds read "A VISIT".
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

        private static string EffectsSummary(List<Effect> effects)
        {
            // Folds a result's effects into at most three parts. Cash is summed with its sign,
            // every relationship kind counts as a relationship change, and RumourSpread as rumours;
            // other kinds are ignored.
            float cash = 0f;
            int relationships = 0;
            int rumours = 0;
            for (int i = 0; i < effects.Count; i++)
            {
                Effect effect = effects[i];
                if (effect.Kind == EffectKind.Cash)
                    cash += effect.Amount;
                else if (effect.Kind == EffectKind.RelationshipChange || effect.Kind == EffectKind.RecoveryRelation
                    || effect.Kind == EffectKind.SetRelationship)
                    relationships++;
                else if (effect.Kind == EffectKind.RumourSpread)
                    rumours++;
            }

            List<string> parts = new List<string>();
            // Net cash below half a unit either way is left out. Payments of -200 and +50 net to
            // -150 and show as "-" plus the money text for 150.
            if (Math.Abs(cash) >= 0.5f)
                parts.Add((cash < 0f ? "-" : "+") + Core.Text.Money(Math.Abs(cash)));
            if (relationships > 0)
                parts.Add(relationships + (relationships == 1 ? " relationship changed" : " relationships changed"));
            if (rumours > 0)
                parts.Add(rumours + (rumours == 1 ? " rumour spread" : " rumours spread"));
            if (parts.Count == 0)
                return "No immediate consequences.";
            return string.Join("  |  ", parts.ToArray());
        }

        private static float RoundMoney(float value)
        {
            // Rounds to the nearest 5 with Math.Round's default to-even rule on midpoints: 62.5
            // becomes 12.5 fives, which rounds to 12, giving 60.
            return (float)Math.Round(value / 5f) * 5f;
        }

        private static string HoldText(ModSettings settings)
        {
            // Renders the hold time in seconds: NaN becomes 1.25, the value is clamped to 0.25 to
            // 5, and up to two decimals are kept, so 1.5 prints "1.5" and 0.1 prints "0.25".
            float value = settings.RobberyHoldSeconds.Value;
            if (float.IsNaN(value)) value = 1.25f;
            return Mathf.Clamp(value, 0.25f, 5f)
                .ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void SetFlexible(GameObject target)
        {
            // Reuses an existing LayoutElement if there is one, so settings on it survive; only
            // the flexible width is forced.
            if (target == null)
                return;
            LayoutElement element = target.GetComponent<LayoutElement>();
            if (element == null)
                element = target.AddComponent<LayoutElement>();
            element.flexibleWidth = 1f;
        }

        private Transform Row(Transform parent, float spacing)
        {
            // A free-height horizontal row that neither stretches nor grows its children, used for
            // stat cells and button groups.
            GameObject row = new GameObject("Row");
            row.layer = _layer;
            RectTransform rect = row.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.UpperLeft;
            return row.transform;
        }

        private Transform Horizontal(Transform parent, float spacing, float height)
        {
            // Unlike Row, this gives a fixed height, stretches children to that height and centres
            // them vertically. It is used for the header and the tab strip.
            GameObject row = new GameObject("HeaderRow");
            row.layer = _layer;
            RectTransform rect = row.AddComponent<RectTransform>();
            rect.SetParent(parent, false);

            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
            layout.childAlignment = TextAnchor.MiddleLeft;

            LayoutElement element = row.AddComponent<LayoutElement>();
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleWidth = 1f;

            return row.transform;
        }

        private Transform Card(Transform parent)
        {
            // A filled panel that stacks its children vertically and widens them to its own width.
            // It is the container for almost every block on the page.
            GameObject card = new GameObject("Card");
            card.layer = _layer;
            RectTransform rect = card.AddComponent<RectTransform>();
            rect.SetParent(parent, false);

            Image image = card.AddComponent<Image>();
            image.sprite = _solid;
            image.color = CardFill;
            image.raycastTarget = true;

            VerticalLayoutGroup layout = card.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(20, 20, 16, 18);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.UpperLeft;

            return card.transform;
        }

        private void StatCell(Transform parent, string label, string value, string note)
        {
            // A small Card with flexible width holding a label, a bold value and a note.
            Transform cell = Card(parent);
            SetFlexible(cell.gameObject);
            Line(cell, label, 15, Muted, false);
            Line(cell, value, 23, Bone, true);
            Line(cell, note, 14, Muted, false);
        }

        private void Bar(Transform parent, float fill, Color color)
        {
            // A 14-unit track with a child fill whose right anchor sits at the fill fraction.
            // Neither part catches raycasts.
            GameObject bar = new GameObject("Bar");
            bar.layer = _layer;
            RectTransform rect = bar.AddComponent<RectTransform>();
            rect.SetParent(parent, false);

            Image background = bar.AddComponent<Image>();
            background.sprite = _solid;
            background.color = new Color(0.18f, 0.17f, 0.16f, 1f);
            background.raycastTarget = false;

            LayoutElement element = bar.AddComponent<LayoutElement>();
            element.minHeight = 14f;
            element.preferredHeight = 14f;

            GameObject fillPart = new GameObject("Fill");
            fillPart.layer = _layer;
            RectTransform fillRect = fillPart.AddComponent<RectTransform>();
            fillRect.SetParent(bar.transform, false);
            fillRect.anchorMin = Vector2.zero;
            // The fraction is clamped, so 0.4 covers 40% of the track, anything above 1 fills it,
            // and negatives leave it empty.
            fillRect.anchorMax = new Vector2(Mathf.Clamp01(fill), 1f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;

            Image fillImage = fillPart.AddComponent<Image>();
            fillImage.sprite = _solid;
            fillImage.color = color;
            fillImage.raycastTarget = false;
        }

        private Text Line(Transform parent, string text, int size, Color color, bool bold)
        {
            // Every piece of text on the page goes through here: wrapping horizontally,
            // overflowing vertically so the layout sizes the row to its height, and treating null
            // as an empty string.
            GameObject go = new GameObject("Line");
            go.layer = _layer;
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);

            Text label = go.AddComponent<Text>();
            label.font = _font;
            label.fontSize = size;
            label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            label.color = color;
            label.text = text ?? "";
            label.alignment = TextAnchor.UpperLeft;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            // Rich text is off so names or notes containing angle brackets show literally.
            // Raycasts are off so text never blocks taps meant for the button or scroller beneath.
            label.supportRichText = false;
            label.raycastTarget = false;
            return label;
        }

        private void Spacer(Transform parent, float height)
        {
            // An empty layout child that only reserves vertical space.
            GameObject go = new GameObject("Spacer");
            go.layer = _layer;
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            LayoutElement element = go.AddComponent<LayoutElement>();
            element.minHeight = height;
            element.preferredHeight = height;
        }

        private Button AddButton(Transform parent, string label, string hint, float height, bool enabled, Action onClick, Color fill)
        {
            // Builds a full-width button on a solid fill with a centred label and an optional
            // smaller hint line. Callers that want fixed widths override the returned button's
            // LayoutElement.
            GameObject go = new GameObject("Button");
            go.layer = _layer;
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);

            Image image = go.AddComponent<Image>();
            image.sprite = _solid;
            image.color = fill;
            image.raycastTarget = true;

            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.interactable = enabled;

            // The tint multiplies the fill colour, so white in the normal state keeps the fill as
            // given while the disabled tint darkens and fades it.
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.96f, 0.86f, 0.66f, 1f);
            colors.pressedColor = new Color(0.78f, 0.72f, 0.60f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.45f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;

            // Wrapped in a lambda to turn the plain Action into a listener. A null onClick leaves
            // the button clickable but inert.
            if (onClick != null)
                button.onClick.AddListener(delegate { onClick(); });

            // Height is pinned to the value given, and flexible width lets buttons in a row share
            // its width.
            LayoutElement element = go.AddComponent<LayoutElement>();
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleWidth = 1f;

            // The label container is inset 12 units from the sides and 8 from top and bottom, and
            // its layout centres one or two lines.
            GameObject content = new GameObject("Text");
            content.layer = _layer;
            RectTransform contentRect = content.AddComponent<RectTransform>();
            contentRect.SetParent(go.transform, false);
            contentRect.anchorMin = Vector2.zero;
            contentRect.anchorMax = Vector2.one;
            contentRect.offsetMin = new Vector2(12f, 8f);
            contentRect.offsetMax = new Vector2(-12f, -8f);

            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.spacing = 2f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.MiddleCenter;

            Text primary = Line(content.transform, label, ButtonSize, Bone, true);
            primary.alignment = TextAnchor.MiddleCenter;
            if (!string.IsNullOrEmpty(hint))
            {
                Text secondary = Line(content.transform, hint, 15, Muted, false);
                secondary.alignment = TextAnchor.MiddleCenter;
            }
            return button;
        }

        private static void Warn(string message)
        {
            // Logging is skipped silently when the mod instance is not available.
            if (OppsMod.Instance != null)
                OppsMod.Instance.LoggerInstance.Warning("[phone] " + message);
        }
    }
}
