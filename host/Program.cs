// Console host: plays the mod loader's and the game's part around the mod, on the stand-ins in stubs/.
// It builds the stand-in world (main menu, local player, phone, managers), loads the mod like MelonLoader does and
// runs frames (StandIn.Step, OnUpdate, OnGUI) at about 30 per second of wall-clock time while it reads commands,
// one per line, from standard input (so a script can be piped in). `--fast` runs simulated time instead: frames then
// only advance during `wait`. Every command is echoed as "> command"; host output starts with "[host]".
// Commands: save <slot> [created=<ticks>] | menu | day <n> | cash [<amount>] |
//   customer <id> <name...> [rel=0-5] [standards=0-4] [spend=min-max] [orders=min-max] [at=x,z] [cash=n] |
//   officer <id> <name...> [at=x,z] | player at=x,z | set <entry> <value> | wait <seconds> | phone [close] |
//   tap <label> | key <KeyCode> | click <x>,<y> | screen | deal <id> [quality=0-4] [units=given/asked] [payment=n] | cancel <id> |
//   relation <id> <0-5> | kill|knockout|revive|attack <id> | equip <item id> [ammo=n] | unequip | aim <id>|none |
//   weapon <id> <name...> ranged|melee [price=n] | arrest <officer id> | contraband on|off | lobby ... | quit
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Equipping.Framework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using Schedule1Opps;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ItemList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance>;

namespace Schedule1Opps.Host
{
    /// <summary>
    /// Standard input is read on a background thread. In real-time mode this lets frames keep
    /// running while no command is waiting.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Every exit path returns 0. The loop ends on a quit command, or once input has closed and
        /// every queued line has run.
        /// </summary>
        public static int Main(string[] args)
        {
            // `--fast` turns wall-clock frames off. Each line is then awaited in turn, and time
            // only moves inside commands that run frames: wait, key and click.
            bool realTime = !args.Contains("--fast");
            var session = new HostSession(Console.Out) { RealTime = realTime };
            var lines = new BlockingCollection<string>();
            // The reader thread only feeds the queue, and all world work happens on the main
            // thread, so commands and frames never overlap. IsBackground lets the process exit
            // while the thread is still blocked in ReadLine.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                // Marks the end of input. After this, TryTake with an infinite timeout returns
                // false once the queue is empty, and IsCompleted turns true for the real-time
                // loop.
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            // In real-time mode, each pass either runs one queued command or, when none is
            // waiting, runs about one frame of wall-clock time. A command therefore waits at most
            // about a frame before it runs.
            while (!session.QuitRequested)
            {
                if (!realTime)
                {
                    // Blocks until a line arrives. It returns false only after input has ended and
                    // every queued line has been taken.
                    if (!lines.TryTake(out var next, Timeout.Infinite)) break;
                    session.Execute(next);
                }
                else if (lines.TryTake(out var line)) session.Execute(line);
                else if (lines.IsCompleted) break;
                else session.RunFrames(HostSession.FrameSeconds, true);
            }
            // Reached on quit and on end of input alike, so the mod's quit hook runs in both
            // cases.
            session.Dispose();
            return 0;
        }
    }

    /// <summary>The stand-in world plus the loaded mod; Execute runs one command, RunFrames advances time.</summary>
    public sealed class HostSession : IDisposable
    {
        /// <summary>
        /// Thirty frames per simulated second, so `wait 1` in fast mode runs Round(1 / (1/30)) = 30
        /// frames.
        /// </summary>
        public const float FrameSeconds = 1f / 30f;

        /// <summary>
        /// Receives every echoed command and host message. A null writer passed to the constructor
        /// becomes TextWriter.Null, which discards everything.
        /// </summary>
        private readonly TextWriter _out;
        /// <summary>
        /// NPCs keyed by the id given on the command line, compared case-insensitively. `customer
        /// Bob ...` and `kill bob` therefore reach the same NPC, and `bob` cannot be added a second
        /// time.
        /// </summary>
        private readonly Dictionary<string, NPC> _npcs = new Dictionary<string, NPC>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Runs from the moment the session is made. _lastFrameAt holds the clock time of the last
        /// real-time frame and starts at 0.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _lastFrameAt;
        /// <summary>
        /// Every manager component sits on this one object, so destroying it in Dispose removes
        /// them all together.
        /// </summary>
        private readonly GameObject _managers;
        /// <summary>
        /// The product definition used by deals. It is created on the first deal and reused after
        /// that.
        /// </summary>
        private ItemDefinition _product;

        /// <summary>
        /// Builds the managers, handover screen, local player and phone, and sets the scene to
        /// Menu, all before the mod is created. All of it is therefore in place when
        /// OnInitializeMelon runs.
        /// </summary>
        public HostSession(TextWriter output)
        {
            _out = output ?? TextWriter.Null;
            var managers = _managers = new GameObject("Managers");
            managers.AddComponent<LoadManager>();
            managers.AddComponent<SaveManager>();
            // The day counter starts at 1; the day command overwrites it.
            managers.AddComponent<TimeManager>().ElapsedDays = 1;
            managers.AddComponent<MoneyManager>();
            managers.AddComponent<NotificationsManager>();
            managers.AddComponent<LawManager>();
            managers.AddComponent<Registry>();
            managers.AddComponent<Lobby>();
            managers.AddComponent<GameplayMenu>();
            managers.AddComponent<PauseMenu>();
            managers.AddComponent<StorageMenu>();
            managers.AddComponent<TextInputScreen>();
            managers.AddComponent<MouseController>();
            HandoverScreen = new GameObject("HandoverScreen").AddComponent<HandoverScreenContractMode>();
            Player = Player.Spawn("player-1", "Player", Vector3.zero);
            Phone = Phone.Build();
            SceneManager.ActiveSceneName = "Menu";

            Mod = new OppsMod();
            Mod.OnInitializeMelon();
        }

        public OppsMod Mod { get; }
        public Player Player { get; }
        public Phone Phone { get; }
        public HandoverScreenContractMode HandoverScreen { get; }
        public bool QuitRequested { get; private set; }

        /// <summary>Whether `wait` follows the wall clock (the console host) or runs simulated frames (tests).</summary>
        public bool RealTime { get; set; }

        /// <summary>One frame: the engine clock and the game's per-frame work, then the mod's update and GUI.</summary>
        public void Frame(float dt)
        {
            // Lobby files are read first, so members and messages from other hosts are in place
            // before the game step and the mod's update run this frame.
            PollLobby();
            StandIn.Step(dt);
            Mod.OnUpdate();
            Mod.OnGUI();
        }

        /// <summary>Runs frames for seconds: simulated (fixed 1/30 s) or following the wall clock (sleeping between frames).</summary>
        public void RunFrames(float seconds, bool realTime)
        {
            // Simulated mode runs a whole number of fixed frames: seconds divided by 1/30,
            // rounded. `wait 0.5` gives 15 frames, while `wait 0.01` rounds 0.3 down to 0 frames.
            if (!realTime)
            {
                for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--) Frame(FrameSeconds);
                return;
            }
            // Wall-clock mode runs at least one frame, then keeps going until the end time has
            // passed. Even a tiny wait therefore advances one frame.
            double end = _clock.Elapsed.TotalSeconds + seconds;
            do
            {
                // Sleeps only for what is left of 1/30 s since the previous frame. After a slow
                // frame or a long pause between calls, the wait is negative and there is no sleep.
                double wait = _lastFrameAt + FrameSeconds - _clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                double now = _clock.Elapsed.TotalSeconds;
                // dt is the real gap, clamped to 0.001-0.1 s. After a 2 s pause waiting for input,
                // the step gets 0.1 rather than 2.
                Frame((float)Math.Min(0.1, Math.Max(0.001, now - _lastFrameAt)));
                // Stores the time taken before the frame ran, so the frame's own running time
                // counts toward the next gap.
                _lastFrameAt = now;
            }
            while (_clock.Elapsed.TotalSeconds < end);
        }

        /// <summary>
        /// Quits like the game does (the mod's OnApplicationQuit), then removes every Harmony patch and destroys this
        /// world, so that another HostSession can be made in the same process (tests).
        /// </summary>
        public void Dispose()
        {
            // The mod's quit hook runs before anything is torn down.
            Mod.OnApplicationQuit();
            // UnpatchAll without an owner id removes the patches of every Harmony owner, not only
            // those under this id.
            new HarmonyLib.Harmony("schedule1opps.host").UnpatchAll();
            foreach (var npc in _npcs.Values) UnityEngine.Object.Destroy(npc.gameObject);
            // Lobby members are also in the static PlayerList, which outlives this session, so
            // they are taken out of it before their objects are destroyed.
            foreach (var member in _members.Values)
            {
                Player.PlayerList.Remove(member);
                UnityEngine.Object.Destroy(member.gameObject);
            }
            // The ?. skips this when there is no home screen instance.
            UnityEngine.Object.Destroy(HomeScreen.Instance?.appIconPrefab);
            UnityEngine.Object.Destroy(Phone.gameObject);
            UnityEngine.Object.Destroy(Player.gameObject);
            UnityEngine.Object.Destroy(HandoverScreen.gameObject);
            UnityEngine.Object.Destroy(_managers);
            // Static state is shared across sessions in one process. Clearing the unlocked
            // customers, removing the local player and resetting the active app lets the next
            // HostSession start empty.
            Customer.UnlockedCustomers.Clear();
            Player.PlayerList.Remove(Player);
            Phone.ActiveApp = null;
        }

        /// <summary>Runs one command line (blank lines and # comments are skipped); echoes it as "> line".</summary>
        public void Execute(string line)
        {
            // A null line is treated as blank.
            line = (line ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            _out.WriteLine("> " + line);
            // Splits on spaces, dropping empty entries; the first word is the command.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var rest = new List<string>();
            foreach (var word in words.Skip(1))
            {
                // A word with '=' after at least one character becomes an option keyed by the text
                // before it, and a later repeat overwrites an earlier one. Any other word,
                // including one that starts with '=', stays a positional argument in order.
                // `customer c1 Ann Lee rel=4` gives args c1, Ann, Lee and the option rel=4.
                int eq = word.IndexOf('=');
                if (eq > 0) options[word.Substring(0, eq)] = word.Substring(eq + 1);
                else rest.Add(word);
            }
            // Any failure, such as a missing argument, a bad number or an unknown id, is printed
            // as an error line, and the session goes on.
            try
            {
                // Command names are case-insensitive.
                Run(words[0].ToLowerInvariant(), rest, options);
            }
            catch (Exception ex)
            {
                Say("error: " + ex.Message);
            }
        }

        private void Run(string command, List<string> args, Dictionary<string, string> options)
        {
            switch (command)
            {
                case "save": LoadSave(Arg(args, 0, "slot"), options); break;
                case "menu": ToMenu(); break;
                // The day is parsed as a float and truncated, so `day 3.9` sets day 3.
                case "day": TimeManager.Instance.ElapsedDays = (int)Number(Arg(args, 0, "day")); break;
                case "cash":
                    // Sets the balance by applying the difference: at 100, `cash 250` changes the
                    // balance by +150. Without an amount the command only prints the balance.
                    if (args.Count > 0) MoneyManager.Instance.ChangeCashBalance(Number(args[0]) - MoneyManager.Instance.cashBalance);
                    // Printed with up to two decimals in the invariant culture, so 150.5 shows as
                    // "150.5" and 150 as "150".
                    Say("cash " + MoneyManager.Instance.cashBalance.ToString("0.##", CultureInfo.InvariantCulture));
                    break;
                case "customer": AddCustomer(args, options); break;
                case "officer": AddOfficer(args, options); break;
                case "player":
                    // Without at= the player stays where it is. WriteMember then rewrites the
                    // lobby member file, but only while in a lobby.
                    Player.transform.position = Position(options, "at", Player.transform.position);
                    WriteMember();
                    break;
                case "set":
                    // Everything after the entry name is rejoined with single spaces to form the
                    // value text. When setting fails, the error text is printed.
                    if (!MelonPreferences.TrySetFromText(Arg(args, 0, "entry"), string.Join(" ", args.Skip(1)), out var error))
                        Say(error);
                    break;
                case "wait": RunFrames(Number(Arg(args, 0, "seconds")), RealTime); break;
                case "phone":
                    // Any first word other than "close" opens the menu.
                    if (args.Count > 0 && args[0].Equals("close", StringComparison.OrdinalIgnoreCase)) GameplayMenu.Instance.Close();
                    else GameplayMenu.Instance.Open();
                    break;
                case "tap": Tap(string.Join(" ", args)); break;
                case "key":
                    // Key names are matched case-insensitively against KeyCode. One frame runs
                    // right after the press, before the next command is read.
                    if (!Enum.TryParse(Arg(args, 0, "key"), true, out KeyCode key)) throw new ArgumentException("unknown key " + args[0]);
                    Input.Press(key);
                    Frame(FrameSeconds);
                    break;
                case "screen": PrintScreen(); break;
                case "click":
                    // Expects "x,y" with no spaces. The mouse position is set before the
                    // left-button press, then one frame runs.
                    var point = Arg(args, 0, "x,y").Split(',');
                    Input.mousePosition = new Vector3(Number(point[0]), Number(point[1]), 0f);
                    Input.Press(KeyCode.Mouse0);
                    Frame(FrameSeconds);
                    break;
                case "deal": Deal(Arg(args, 0, "customer id"), options); break;
                case "cancel": Cancel(Arg(args, 0, "customer id")); break;
                case "relation": Npc(Arg(args, 0, "id")).RelationData.SetRelationship(Number(Arg(args, 1, "value"))); break;
                case "kill": Npc(Arg(args, 0, "id")).Health.Die(); break;
                case "knockout": Npc(Arg(args, 0, "id")).Health.KnockOut(); break;
                case "revive": Npc(Arg(args, 0, "id")).Health.Revive(); break;
                case "attack": Npc(Arg(args, 0, "id")).Health.NotifyAttackedByPlayer(Player.Local); break;
                case "equip": Equip(Arg(args, 0, "item id"), options); break;
                case "unequip": Player.EquippedItem = null; break;
                case "aim":
                    // "none" clears the aim target; any other word must be a known NPC id.
                    Player.AimTarget = Arg(args, 0, "id|none").Equals("none", StringComparison.OrdinalIgnoreCase) ? null : Npc(args[0]);
                    break;
                case "weapon": AddWeapon(args, options); break;
                case "arrest":
                    // Only a PoliceOfficer can arrest: for any other NPC the as-cast gives null
                    // and the command throws. The officer is assigned before the pursuit level is
                    // set.
                    Player.CrimeData.ArrestingOfficer = Npc(Arg(args, 0, "officer id")) as PoliceOfficer
                        ?? throw new ArgumentException(args[0] + " is not an officer");
                    Player.CrimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Arresting);
                    break;
                // Any word other than "on" turns contraband off.
                case "contraband": Player.HasContraband = Arg(args, 0, "on|off").Equals("on", StringComparison.OrdinalIgnoreCase); break;
                case "lobby": JoinLobby(Arg(args, 0, "host|join"), Arg(args, 1, "folder")); break;
                case "quit": QuitRequested = true; break;
                default: Say("unknown command: " + command); break;
            }
        }

        // ── Save / menu ─────────────────────────────────────────────────

        private void LoadSave(string slot, Dictionary<string, string> options)
        {
            // created= takes raw DateTime ticks. Without it, the slot name picks a repeatable
            // time, so the same slot gets the same DateCreated on every run.
            long created = options.TryGetValue("created", out var text)
                ? long.Parse(text, CultureInfo.InvariantCulture)
                : DefaultCreated(slot);
            var load = LoadManager.Instance;
            load.IsInGameScene = true;
            // The folder is Saves/<player code>/<slot>. Joining a lobby changes the player code,
            // so a slot loaded after `lobby join` resolves to a different folder.
            load.LoadedGameFolderPath = Path.Combine("Saves", Player.PlayerCode, slot);
            load.ActiveSaveInfo = new SaveInfo { DateCreated = new DateTime(created) };
            SaveManager.Instance.SaveName = slot;
            SceneManager.ActiveSceneName = "Main";
            // The scene name is switched before the mod is told of build index 1, "Main".
            Mod.OnSceneWasLoaded(1, "Main");
        }

        /// <summary>A fixed creation time per slot name: 2025-01-01 plus a stable hash of the name in minutes.</summary>
        private static long DefaultCreated(string slot)
        {
            // Hashes each character with an xor followed by a multiply, wrapping in unsigned
            // 32-bit arithmetic.
            uint hash = 2166136261;
            foreach (char c in slot) hash = (hash ^ c) * 16777619;
            // The hash modulo 500000 is a count of minutes, so the created time falls within
            // 499999 minutes (about 347 days) after the fixed base date.
            return new DateTime(2025, 1, 1).Ticks + (hash % 500000) * TimeSpan.TicksPerMinute;
        }

        private void ToMenu()
        {
            // Closes the phone menu, clears every in-game load field that LoadSave set, then
            // reports build index 0, "Menu", to the mod.
            GameplayMenu.Instance.Close();
            var load = LoadManager.Instance;
            load.IsInGameScene = false;
            load.LoadedGameFolderPath = null;
            load.ActiveSaveInfo = null;
            SaveManager.Instance.SaveName = null;
            SceneManager.ActiveSceneName = "Menu";
            Mod.OnSceneWasLoaded(0, "Menu");
        }

        // ── World ───────────────────────────────────────────────────────

        private void AddCustomer(List<string> args, Dictionary<string, string> options)
        {
            // The customer component goes onto a plain NPC. Defaults are standards 2, relationship
            // 2, weekly spend 200-500, 1-3 orders a week and no cash.
            var npc = Spawn<NPC>(args, options);
            var customer = npc.gameObject.AddComponent<Customer>();
            var (minSpend, maxSpend) = Range(options, "spend", 200f, 500f);
            // Order counts are parsed as floats and truncated, so orders=2.7-5 gives a range of 2
            // to 5.
            var (minOrders, maxOrders) = Range(options, "orders", 1f, 3f);
            customer.CustomerData = new CustomerData
            {
                Standards = (ECustomerStandard)(int)Number(Option(options, "standards", "2")),
                MinWeeklySpend = minSpend,
                MaxWeeklySpend = maxSpend,
                MinOrdersPerWeek = (int)minOrders,
                MaxOrdersPerWeek = (int)maxOrders,
            };
            npc.RelationData.SetRelationship(Number(Option(options, "rel", "2")));
            npc.Inventory.AddCash(Number(Option(options, "cash", "0")));
            // Added to the static unlocked list, which Dispose clears.
            Customer.UnlockedCustomers.Add(customer);
        }

        private void AddOfficer(List<string> args, Dictionary<string, string> options) => Spawn<PoliceOfficer>(args, options);

        private T Spawn<T>(List<string> args, Dictionary<string, string> options) where T : NPC, new()
        {
            // Ids must be new. The second word is the first name, and any further words form the
            // last name, which may be empty.
            string id = Arg(args, 0, "id");
            if (_npcs.ContainsKey(id)) throw new ArgumentException(id + " already exists");
            string first = Arg(args, 1, "name");
            string last = string.Join(" ", args.Skip(2));
            // Without at=, NPCs line up at x = 20, five units apart along z by spawn count. The
            // third NPC spawned (count 2) stands at (20, 0, 10); officers count toward this as
            // well.
            var npc = NPC.Spawn<T>(id, first, last, Position(options, "at", new Vector3(20f, 0f, 5f * _npcs.Count)));
            _npcs[id] = npc;
            return npc;
        }

        private NPC Npc(string id) =>
            _npcs.TryGetValue(id, out var npc) && npc != null ? npc : throw new ArgumentException("no NPC " + id);

        private void AddWeapon(List<string> args, Dictionary<string, string> options)
        {
            // "ranged" or "melee" may appear anywhere among the words, and it is removed before
            // the id and name are read. `weapon pistol ranged Old Pistol` gives the id pistol and
            // the name "Old Pistol".
            bool ranged = args.Remove("ranged");
            if (!ranged && !args.Remove("melee")) throw new ArgumentException("say ranged or melee");
            string id = Arg(args, 0, "item id");
            // With no name words, the id doubles as the name.
            string name = args.Count > 1 ? string.Join(" ", args.Skip(1)) : id;

            // Builds two prefabs: the equippable handler, and a third-person model whose "Model"
            // child carries the avatar weapon component of the matching kind.
            var handler = new GameObject(name + " (equippable)");
            handler.MarkAsPrefab();
            var model = new GameObject(name + " (third person)");
            model.MarkAsPrefab();
            var avatar = new GameObject("Model");
            avatar.transform.SetParent(model.transform, false);
            Equippable equippable;
            if (ranged)
            {
                equippable = handler.AddComponent<Equippable_RangedWeapon>();
                avatar.AddComponent<AvatarRangedWeapon>();
            }
            else
            {
                equippable = handler.AddComponent<Equippable_MeleeWeapon>();
                avatar.AddComponent<AvatarMeleeWeapon>();
            }
            // Registered under its id, with a purchase price of 0 unless price= is given.
            Registry.Instance.AddItem(new StorableItemDefinition
            {
                ID = id,
                Name = name,
                BasePurchasePrice = Number(Option(options, "price", "0")),
                Equippable = equippable,
                EquippableData = new EquippableData { ThirdPersonEquippedItemPrefab = model.AddComponent<TPEquippedItem>() },
            });
        }

        private void Equip(string itemId, Dictionary<string, string> options)
        {
            var definition = Registry.Instance.GetItem(itemId) ?? throw new ArgumentException("no item " + itemId);
            // Ranged weapons, and any item given ammo=, are equipped as integer instances holding
            // the ammo count (default 8). Every other item uses the definition's default instance
            // of quantity 1.
            bool ranged = definition.Equippable != null && definition.Equippable.TryCast<Equippable_RangedWeapon>() != null;
            Player.EquippedItem = ranged || options.ContainsKey("ammo")
                ? new IntegerItemInstance(definition, 1, (int)Number(Option(options, "ammo", "8")))
                : definition.GetDefaultInstance(1);
        }

        // ── Handover ────────────────────────────────────────────────────

        /// <summary>The customer's open contract (one product, "weed"), created on first use; units/payment update it.</summary>
        private Contract ContractFor(Customer customer, Dictionary<string, string> options)
        {
            // Reuses the customer's current contract. A new contract asks for 2 "weed" and pays
            // 150.
            var contract = customer.CurrentContract;
            if (contract == null)
            {
                contract = new GameObject("Contract (" + customer.NPC.ID + ")").AddComponent<Contract>();
                contract.Payment = 150f;
                contract.ProductList.entries.Add(new ProductList.Entry { ProductID = "weed", Quantity = 2 });
                customer.CurrentContract = contract;
            }
            // units=given/asked sets the asked quantity from the part after the slash. A value
            // without a slash leaves the contract's quantity unchanged.
            if (options.TryGetValue("units", out var units) && units.Contains('/'))
                contract.ProductList.entries[0].Quantity = (int)Number(units.Split('/')[1]);
            if (options.TryGetValue("payment", out var payment)) contract.Payment = Number(payment);
            return contract;
        }

        private Customer CustomerOf(string id) =>
            Npc(id).GetComponent<Customer>() ?? throw new ArgumentException(id + " is not a customer");

        private void Deal(string id, Dictionary<string, string> options)
        {
            var customer = CustomerOf(id);
            var contract = ContractFor(customer, options);
            // Read after ContractFor, so units= has already updated the asked amount. With
            // units=1/3 the contract asks for 3 and 1 is handed over. Without units, the full
            // asked amount goes.
            int asked = contract.ProductList.entries[0].Quantity;
            // units=5, with no slash, leaves the asked amount as it was and hands over 5.
            int given = options.TryGetValue("units", out var units) ? (int)Number(units.Split('/')[0]) : asked;
            // Quality defaults to the customer's standards number, so standards 3 hands over
            // quality 3 unless quality= says otherwise.
            var quality = (EQuality)(int)Number(Option(options, "quality", ((int)customer.CustomerData.Standards).ToString()));
            _product ??= new ItemDefinition { ID = "weed", Name = "Weed" };
            var items = new ItemList();
            // Zero or fewer units hands over an empty item list.
            if (given > 0) items.Add(new ProductItemInstance(_product, given, quality));
            Say("handing " + given + "/" + asked + " at quality " + quality + " to " + customer.NPC.FullName
                + " for " + contract.Payment.ToString("0.##", CultureInfo.InvariantCulture));
            customer.ReceiveHandover(contract, items);
        }

        private void Cancel(string id)
        {
            var customer = CustomerOf(id);
            // The handover screen is given this customer and its contract, created if needed,
            // before Cancel is called on it.
            HandoverScreen.CurrentCustomer = customer;
            HandoverScreen.CurrentContract = ContractFor(customer, new Dictionary<string, string>());
            HandoverScreen.Cancel();
        }

        // ── Phone and screen ────────────────────────────────────────────

        /// <summary>Active, interactable buttons under the phone with their label (the first active Text inside).</summary>
        private IEnumerable<(Button Button, string Label)> PhoneButtons() =>
            Phone.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled && b.interactable)
                .Select(b => (b, b.GetComponentInChildren<Text>(false)?.text ?? ""));

        private void Tap(string text)
        {
            // Labels are trimmed and matched by case-insensitive prefix. An exact label wins;
            // otherwise the first match in hierarchy order is used. With buttons "Accept" and
            // "Accept all", `tap accept` picks "Accept" and `tap accept a` picks "Accept all".
            var buttons = PhoneButtons().Where(b => b.Label.Trim().StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (buttons.Count == 0)
            {
                Say("no button \"" + text + "\" on the phone");
                return;
            }
            var exact = buttons.FirstOrDefault(b => b.Label.Trim().Equals(text, StringComparison.OrdinalIgnoreCase));
            // When nothing matches exactly, exact is the default tuple, so its Button is null.
            var chosen = exact.Button != null ? exact : buttons[0];
            Say("tap [" + chosen.Label.Trim() + "]");
            chosen.Button.onClick.Invoke();
        }

        /// <summary>The phone's visible texts in hierarchy order (button labels in brackets), then last frame's GUI.</summary>
        private void PrintScreen()
        {
            Say("phone: " + (Phone.IsOpen ? "open" : "closed"));
            foreach (var text in Phone.GetComponentsInChildren<Text>(false))
            {
                // Disabled and whitespace-only texts are skipped. Line breaks are folded into " /
                // " so each text prints on one line.
                if (!text.enabled || string.IsNullOrWhiteSpace(text.text)) continue;
                string shown = text.text.Replace("\r", "").Replace("\n", " / ");
                // A text inside any Button found by searching upward is bracketed, the same form
                // that tap's message uses.
                _out.WriteLine("  " + (text.GetComponentInParent<Button>() != null ? "[" + shown + "]" : shown));
            }
            Say("gui:");
            // GUI.Drawn holds what the last OnGUI drew.
            foreach (var drawn in GUI.Drawn) _out.WriteLine("  " + drawn);
        }

        // ── Lobby ───────────────────────────────────────────────────────

        private string _lobbyFolder;
        /// <summary>
        /// Per-host send counter used in message file names, so two messages written in the same
        /// tick still sort in send order.
        /// </summary>
        private int _sent;
        /// <summary>
        /// Full paths of .msg files already handled: those present on joining, this host's own, and
        /// every one delivered so far.
        /// </summary>
        private readonly HashSet<string> _received = new HashSet<string>();
        private readonly Dictionary<string, Player> _members = new Dictionary<string, Player>();

        /// <summary>
        /// The lobby between hosts on this machine: each member leaves a .member file in the shared folder (its player's
        /// name and position, so every other member's player stands in this world as a Player), each lobby message is a
        /// .msg file there, and every frame the messages of the other members are handed to the lobby service in the
        /// order they were written.
        /// </summary>
        private void JoinLobby(string role, string folder)
        {
            bool host = role.Equals("host", StringComparison.OrdinalIgnoreCase);
            if (!host && !role.Equals("join", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("say host or join");
            _lobbyFolder = Path.GetFullPath(folder);
            Directory.CreateDirectory(_lobbyFolder);
            // Only a joiner renames its player code, using its process id, so two hosts on one
            // machine write different member files. The host keeps its own code.
            if (!host) Player.PlayerCode = "player-" + Environment.ProcessId;
            WriteMember();
            // Messages already in the folder count as received, so only messages written after
            // joining are delivered.
            foreach (var old in Directory.GetFiles(_lobbyFolder, "*.msg")) _received.Add(old);
            var lobby = Lobby.Instance;
            lobby.IsInLobby = true;
            lobby.IsHost = host;
            // The lobby id is the folder path's string hash, masked to its low 32 bits.
            lobby.LobbyID = (ulong)_lobbyFolder.GetHashCode() & 0xFFFFFFFF;
            lobby.MessageSent += message =>
            {
                // The name is UTC ticks padded to 19 digits, a 6-digit send counter, then the
                // sender's code. Fixed-width numbers make ordinal name order match write order,
                // and the code suffix lets the sender skip its own files.
                string name = Path.Combine(_lobbyFolder, DateTime.UtcNow.Ticks.ToString("D19") + "-" + (_sent++).ToString("D6") + "-" + Player.PlayerCode);
                // Writing to .tmp and then renaming means a reader listing *.msg only sees
                // complete messages.
                File.WriteAllText(name + ".tmp", message);
                File.Move(name + ".tmp", name + ".msg");
            };
            Say("in lobby " + _lobbyFolder + " as " + (host ? "host" : "client"));
        }

        /// <summary>This player's member file: its name, then its position as x,z.</summary>
        private void WriteMember()
        {
            // Outside a lobby nothing is written.
            if (_lobbyFolder == null) return;
            var at = Player.transform.position;
            string name = Path.Combine(_lobbyFolder, Player.PlayerCode);
            File.WriteAllText(name + ".tmp", Player.PlayerName + "\n" + at.x.ToString(CultureInfo.InvariantCulture) + ","
                + at.z.ToString(CultureInfo.InvariantCulture));
            // The member file is replaced by renaming a .tmp file with overwrite, so readers see
            // either the old content or the new.
            File.Move(name + ".tmp", name + ".member", true);
        }

        private void PollLobby()
        {
            if (_lobbyFolder == null) return;
            var members = Directory.GetFiles(_lobbyFolder, "*.member");
            // PlayerCount counts every member file, this host's own included.
            Lobby.Instance.PlayerCount = members.Length;
            foreach (var file in members)
            {
                string code = Path.GetFileNameWithoutExtension(file);
                var lines = File.ReadAllLines(file);
                // Skips this host's own file and any file with fewer than two lines (name and
                // position).
                if (code == Player.PlayerCode || lines.Length < 2) continue;
                var at = Point(lines[1]);
                // Each other member is spawned as a Player the first time it is seen and only
                // moved after that. A member whose file disappears keeps its Player until Dispose.
                if (!_members.TryGetValue(code, out var member)) _members[code] = member = Player.Spawn(code, lines[0], at);
                member.transform.position = at;
            }
            // All paths share one folder, so ordinal order on full paths is name order, which the
            // timestamp prefix makes write order.
            foreach (var file in Directory.GetFiles(_lobbyFolder, "*.msg").OrderBy(f => f, StringComparer.Ordinal))
            {
                // Add returns false for a file already seen, so each message is delivered once.
                // This host's own messages are marked seen but never delivered.
                if (!_received.Add(file) || file.EndsWith("-" + Player.PlayerCode + ".msg", StringComparison.Ordinal)) continue;
                Lobby.Instance._lobbyService.Receive(File.ReadAllText(file));
            }
        }

        // ── Parsing ─────────────────────────────────────────────────────

        private void Say(string message) => _out.WriteLine("[host] " + message);

        /// <summary>
        /// An absent positional argument throws "missing &lt;what&gt;", which Execute prints as an
        /// error.
        /// </summary>
        private static string Arg(List<string> args, int index, string what) =>
            index < args.Count ? args[index] : throw new ArgumentException("missing " + what);

        private static string Option(Dictionary<string, string> options, string key, string fallback) =>
            options.TryGetValue(key, out var value) ? value : fallback;

        /// <summary>
        /// Uses the invariant culture, so decimals take '.'; float.Parse throws on any other text.
        /// </summary>
        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads "min-max", or a single number for both: spend=300 gives (300, 300).
        /// </summary>
        private static (float, float) Range(Dictionary<string, string> options, string key, float min, float max)
        {
            if (!options.TryGetValue(key, out var text)) return (min, max);
            var parts = text.Split('-');
            return (Number(parts[0]), Number(parts[parts.Length - 1]));
        }

        private static Vector3 Position(Dictionary<string, string> options, string key, Vector3 fallback) =>
            options.TryGetValue(key, out var text) ? Point(text) : fallback;

        /// <summary>
        /// "x,z" maps to world x and z with y fixed at 0, so at=3,4 gives (3, 0, 4).
        /// </summary>
        private static Vector3 Point(string text)
        {
            var parts = text.Split(',');
            return new Vector3(Number(parts[0]), 0f, Number(parts[1]));
        }
    }
}
