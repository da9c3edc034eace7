/*
 * Implements a hidden developer console command, inn.navtest, whose first word picks one of many
 * probes over settlement residents, navigation, settlements, merchants and performance capture.
 * Run returns at once unless DebugCommand.Allowed accepts the command name. It then tests each
 * subcommand word and word count in a fixed order and returns after the first match. The helpers
 * above it either find a loaded resident by display name or format what a subcommand reports.
 * Output goes to the in-game console, to the Jotunn log under an Innangard[...] tag, or to
 * NavigationDiagnostics events. Pastime, saga add, bonds set and emote act only on the peer that
 * owns the resident's network view, and any input no branch catches ends up as a navigation marker
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using Jotunn.Entities;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Innangard
{
    /// <summary>
    /// Jotunn console command. The code treats args[0] as the subcommand, so Run receives only the
    /// words typed after the command name.
    /// </summary>
    internal sealed class NavigationTestCommand : ConsoleCommand
    {
        public override string Name => "inn.navtest";
        public override string Help => "[label|on|off|passage NPC|segment NPC x y z x y z|route x y z x y z|ground x y z|emote <name|all> NPC|say <key> NPC|saga NPC [add <kind> [subject]]|bonds NPC [set NPC <score>]|tidings [add <kind> [subject]]|quirks NPC|pastime NPC <look|animals|evening>] - capture navigation diagnostics";
        /// <summary>
        /// Not flagged as a cheat, so the framework does not require cheat mode for it;
        /// DebugCommand.Allowed in Run is the only gate in this code.
        /// </summary>
        public override bool IsCheat => false;
        /// <summary>
        /// Kept out of the console's listed and suggested commands, so it has to be typed in full.
        /// </summary>
        public override bool IsSecret => true;

        // What a stack of armour amounts to, for checking an upgrade by hand.
        private static string DescribeGear(ItemDrop.ItemData item)
        {
            // A null item, or one without shared data, yields "?" instead of throwing, so callers
            // can pass anything an inventory returns.
            if (item?.m_shared == null) return "?";
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // Armor is shown to one decimal place, the movement modifier to two, durability as
            // whole numbers current over maximum, and the quality level and equipped flag as they
            // stand.
            return s.m_name + " x" + item.m_stack
                 + " type=" + s.m_itemType
                 + " armor=" + item.GetArmor().ToString("0.#")
                 + " move=" + s.m_movementModifier.ToString("0.##")
                 + " dur=" + item.m_durability.ToString("0") + "/" + item.GetMaxDurability().ToString("0")
                 + " q=" + item.m_quality
                 + " equipped=" + item.m_equipped;
        }

        // The loaded resident called `who`, or null.
        private static SettlerController FindResident(string who)
        {
            // Returns the first instance whose PanelName matches who, ignoring case, and skips
            // destroyed entries and those whose Valid is false. When two residents share a name,
            // the one met first in the enumeration wins.
            foreach (SettlerController r in SettlerController.Instances)
                if (r != null && r.Valid
                    && string.Equals(r.PanelName, who, StringComparison.OrdinalIgnoreCase))
                    return r;
            // Callers print their own usage line on null, so an unknown name never throws.
            return null;
        }
        /// <summary>
        /// Run calls this only with at least two words, and every word after the subcommand forms
        /// the name, so names with spaces work.
        /// </summary>
        private static void RunQuirks(string[] args)
        {
            SettlerController resident = FindResident(string.Join(" ", args, 1, args.Length - 1));
            if (resident == null) { Console.instance?.Print("Innangard: inn.navtest quirks <resident name>"); return; }
            string msg = resident.PanelName + ": " + resident.Quirks.Describe();
            Logger.LogInfo("Innangard[quirks]: " + msg);
            Console.instance?.Print("Innangard: " + msg);
        }
        private static void RunPastime(string[] args)
        {
            // The last word is the pastime and the words between it and the subcommand are the
            // name. For pastime Tall Oak look the name starts at index 1 and spans 4 - 2 = 2
            // words, giving Tall Oak, and which is look.
            string which = args[args.Length - 1].ToLowerInvariant();
            SettlerController resident = FindResident(string.Join(" ", args, 1, args.Length - 2));
            // The pastime word is lower-cased first, so LOOK is accepted. An unknown pastime and
            // an unknown name get the same usage line.
            if (resident == null || (which != "look" && which != "animals" && which != "evening"))
            {
                Console.instance?.Print("Innangard: inn.navtest pastime <resident name> <look|animals|evening>");
                return;
            }
            // Only the owning peer may start the errand; any other peer just reports who must run
            // the command.
            if (!resident._nview.IsOwner())
            { Console.instance?.Print("Innangard: " + resident.PanelName + " is owned by another peer; try it there"); return; }
            string why;
            // TestErrand returns whether the errand began and fills why through its out parameter;
            // the reason is shown only when it refused.
            bool begun = resident.Leisure.TestErrand(which, out why);
            string msg = begun ? resident.PanelName + " starts '" + which + "'"
                               : resident.PanelName + " cannot start '" + which + "': " + why;
            Logger.LogInfo("Innangard[quirks]: test " + msg);
            Console.instance?.Print("Innangard: " + msg);
        }
        // `inn.navtest saga Havard` lists what Havard remembers; `inn.navtest saga
        // Havard add Visitor Alfgath` records an entry against him. Recording has to run
        // on the resident's owner, so it says so when that is another peer's game.
        private static void RunSaga(string[] args)
        {
            // IndexOf finds the first "add", and it counts only past index 1, so the name must
            // come before it. With saga Tall Oak add Visitor x y, add is 3, the name is words 1 to
            // 2, the kind is Visitor and the subject is x y. When "add" directly follows saga, the
            // whole remainder is taken as the name.
            int add = Array.IndexOf(args, "add");
            int nameEnd = add > 1 ? add : args.Length;
            SettlerController resident = FindResident(string.Join(" ", args, 1, nameEnd - 1));
            if (resident == null)
            { Console.instance?.Print("Innangard: inn.navtest saga <resident name> [add <kind> [subject]]"); return; }

            if (add > 1)
            {
                // Enum.TryParse also accepts numbers and ignores case here. IsDefined rejects a
                // number that names no SagaKind, and a missing kind word fails the bounds test
                // first. All three cases print the list of kind names.
                if (add + 1 >= args.Length || !Enum.TryParse(args[add + 1], true, out SagaKind kind)
                    || !Enum.IsDefined(typeof(SagaKind), kind))
                { Console.instance?.Print("Innangard: kinds are " + string.Join(", ", Enum.GetNames(typeof(SagaKind)))); return; }
                // Ownership is checked after the kind, so a wrong kind is reported even on a peer
                // that could not record it.
                if (!resident._nview.IsOwner())
                { Console.instance?.Print("Innangard: " + resident.PanelName + " is owned by another peer; record it there"); return; }
                // The subject is null, not empty, when nothing follows the kind; otherwise every
                // remaining word is joined with single spaces.
                string subject = add + 2 < args.Length ? string.Join(" ", args, add + 2, args.Length - add - 2) : null;
                // A null from Record is logged as refused. The listing below runs either way, so a
                // new entry shows up in the same output.
                SagaEntry e = resident.Saga.Record(kind, subject);
                Logger.LogInfo("Innangard[saga]: test " + resident.PanelName + " add " + kind
                    + " '" + subject + "' -> " + (e != null ? "recorded" : "refused"));
            }

            // Full detail goes only to the log: one summary line with count over capacity, deaths,
            // raids fought and the current day, then one line per entry. The console gets only the
            // count.
            IReadOnlyList<SagaEntry> entries = resident.Saga.Entries;
            Logger.LogInfo("Innangard[saga]: " + resident.PanelName + ": " + entries.Count + "/" + SettlerSaga.Capacity
                + " entries, " + "deaths " + resident.Saga.Deaths + ", raids fought " + resident.Saga.RaidsFought
                + ", today " + SettlerSaga.Today);
            foreach (SagaEntry e in entries)
                Logger.LogInfo("Innangard[saga]:   day " + e.Day + " " + e.Kind
                    + " subject='" + e.Subject + "' number=" + e.Number
                    + " told=" + e.Told + (e.Milestone ? " milestone" : "") + " | " + SettlerSaga.Describe(e));
            Console.instance?.Print("Innangard: " + resident.PanelName + " has " + entries.Count
                + " saga entries (see the log, Innangard[saga])");
        }

        // `inn.navtest bonds Havard` lists whom Havard count as theirs; `inn.navtest
        // bonds Havard set Bjorn 60` FORCES the score between two named residents (the
        // testing hook, since goodwill otherwise only grows from shared hearth or raid
        // days). Set must run on the local (owning) resident's peer, so a non-owner
        // reports that instead.
        private static void RunBonds(string[] args)
        {
            // Same split as saga: the first "set" past index 1 ends the name, and otherwise every
            // word after bonds is the name.
            int set = Array.IndexOf(args, "set");
            int nameEnd = set > 1 ? set : args.Length;
            SettlerController resident = FindResident(string.Join(" ", args, 1, nameEnd - 1));
            if (resident == null)
            { Console.instance?.Print("Innangard: inn.navtest bonds <resident name> [set <other name> <score>]"); return; }

            if (set > 1)
            {
                // Needs at least one word of other name and then a score after set. The score is
                // always the last word, parsed with the invariant culture so a dot is the decimal
                // mark whatever the system locale.
                if (set + 2 >= args.Length
                    || !float.TryParse(args[args.Length - 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float score))
                { Console.instance?.Print("Innangard: inn.navtest bonds <resident name> set <other name> <score 0-100>"); return; }
                // The other name is every word between set and the score. With bonds A set B C 60,
                // set is 2, so the name starts at 3 and spans 6 - 2 - 2 = 2 words, giving B C.
                string otherName = string.Join(" ", args, set + 1, args.Length - set - 2);
                SettlerController other = FindResident(otherName);
                // Naming the resident itself as the other party is refused with the same message
                // as an unknown name.
                if (other == null || other == resident)
                { Console.instance?.Print("Innangard: no other resident called '" + otherName + "' is loaded here"); return; }
                if (!resident._nview.IsOwner())
                { Console.instance?.Print("Innangard: " + resident.PanelName + " is owned by another peer; set it there"); return; }
                // Reached only after the name, score, other resident and ownership checks all
                // pass. The parsed score is passed on as typed, with no range check in this
                // method.
                resident.Bonds.Set(other, score);
                Logger.LogInfo("Innangard[bonds]: test " + resident.PanelName + " -> " + other.PanelName
                    + " set to " + score.ToString("0.#"));
            }

            // The summary shows the resident's trait, bonds held over SettlerBonds.Capacity, and
            // the day from SettlerSaga.
            Logger.LogInfo("Innangard[bonds]: " + resident.PanelName + " (" + resident.Trait + "): "
                + resident.Bonds.Held.Count + "/" + SettlerBonds.Capacity + " bonds, " + "today " + SettlerSaga.Today);
            // Counts the lines Describe yields, so the console can report how many went to the
            // log.
            int n = 0;
            foreach (string line in resident.Bonds.Describe())
            { Logger.LogInfo("Innangard[bonds]:   " + line); n++; }
            Console.instance?.Print("Innangard: " + resident.PanelName + " - " + n
                + " bond line(s) (see the log, Innangard[bonds])");
        }

        // `inn.navtest tidings` lists what the settlement standing here has to say
        // for itself; the two forms below exist only so a reviewer does not have to sit
        // through a dawn to see the book move.
        // inn.navtest tidings [add <kind> [subject]]
        private static void RunTidings(string[] args)
        {
            // Without a local player there is no position to search from, so it returns without
            // printing anything.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 me = player.transform.position;

            // From the stones that have a ledger view and whose CoversPoint accepts the player's
            // position, the nearest by horizontal distance is chosen; height is ignored. The
            // strict comparison keeps the first stone found on an exact tie.
            Frithstone stone = null;
            float best = float.MaxValue;
            foreach (Frithstone found in Frithstone.Instances)
            {
                if (found == null || !found.HasLedgerView || !found.CoversPoint(me, 18f))
                    continue;
                float d = Utils.DistanceXZ(found.transform.position, me);
                if (d < best) { best = d; stone = found; }
            }
            if (stone == null)
            { Console.instance?.Print("Innangard: stand inside a settlement for inn.navtest tidings"); return; }

            // The second word must be exactly add in lower case, while the kind after it is
            // matched case-insensitively. Any other second word just lists.
            if (args.Length >= 2 && args[1] == "add")
            {
                // As with saga kinds, IsDefined rejects a number that names no TidingKind, and a
                // missing kind prints the list of kind names.
                if (args.Length < 3 || !Enum.TryParse(args[2], true, out TidingKind added)
                    || !Enum.IsDefined(typeof(TidingKind), added))
                { Console.instance?.Print("Innangard: kinds are " + string.Join(", ", Enum.GetNames(typeof(TidingKind)))); return; }
                // A typed subject always wins. Otherwise Newcomer gets a fixed test name,
                // BossFelled a fixed boss key, PlayerBuilt the local player's name, TierRaised the
                // name key of the stone's current tier, and every other kind gets null.
                string subject = args.Length > 3 ? string.Join(" ", args, 3, args.Length - 3)
                    : added == TidingKind.Newcomer ? "Test"
                    : added == TidingKind.BossFelled ? "$enemy_eikthyr"
                    : added == TidingKind.PlayerBuilt ? player.GetPlayerName()
                    : added == TidingKind.TierRaised
                        ? SettlementTier.NameKey(SettlementTier.Of(stone.LedgerZdo)) : null;
                // The player's position is handed to Note as where the tiding happened. The log
                // line adds a note whenever this game is not the stone's network owner.
                SettlementTidings.Note(stone, added, subject, me);
                Logger.LogInfo("Innangard[tidings]: test " + SettlementName.Of(stone) + " add " + added
                    + " '" + subject + "' at " + me.x.ToString("0.0") + "," + me.y.ToString("0.0") + "," + me.z.ToString("0.0")
                    + (stone.IsNetworkOwner ? "" : " (sent to the stone's peer)"));
            }

            // The book is read after any add. The ledger strings inn_bosses_known and
            // inn_bosses_pending are read with an empty default, so a stone without them logs
            // empty quotes.
            IReadOnlyList<Tiding> all = SettlementTidings.All(stone);
            Logger.LogInfo("Innangard[tidings]: " + SettlementName.Of(stone) + ": " + all.Count
                + "/" + SettlementTidings.Capacity + ", " + "today " + Newcomers.Today
                + ", known bosses '" + stone.LedgerZdo.GetString("inn_bosses_known", "")
                + "', " + "waiting '" + stone.LedgerZdo.GetString("inn_bosses_pending", "") + "'");
            foreach (Tiding t in all)
                Logger.LogInfo("Innangard[tidings]:   " + SettlementTidings.Describe(t));
            Console.instance?.Print("Innangard: " + SettlementName.Of(stone) + " has " + all.Count
                + " tidings (see the log, Innangard[tidings])");
        }

        /// <summary>
        /// Each branch checks args[0] and a word count, then returns, so a form with the wrong
        /// count falls through to later branches. Whatever no branch catches, such as pieces with
        /// four words or a bare saga, reaches the marker code at the end and becomes its label.
        /// </summary>
        public override void Run(string[] args)
        {
            if (!DebugCommand.Allowed(Name))
                return;

            // inn.navtest pieces X Y Z radius - what stands at a spot, physically: the
            // built-piece root, its MonoBehaviours, and every collider's layer/trigger and
            // bounds, because the structure only exists at run time. This answers it in
            // text instead of inspector screenshots.
            if (args.Length == 5 && args[0] == "pieces")
            {
                // Four numbers: x, y, z and radius. A word that fails to parse leaves its slot at
                // 0, because TryParse writes 0 on failure, so pieces a b c 3 searches within 3 m
                // of the origin.
                float[] a = new float[4];
                for (int i = 0; i < 4; i++)
                    float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out a[i]);
                Vector3 at = new Vector3(a[0], a[1], a[2]);
                var seen = new System.Collections.Generic.HashSet<Piece>();
                // Each collider is traced up to its Piece. seen.Add returns false for a piece
                // already printed, so a piece with many colliders is reported once.
                foreach (Collider c in Physics.OverlapSphere(at, a[3]))
                {
                    // Colliders that belong to no piece, such as terrain, give null and are
                    // skipped.
                    Piece p = c.GetComponentInParent<Piece>();
                    if (p == null || !seen.Add(p)) continue;
                    var comps = new System.Collections.Generic.List<string>();
                    // Components are gathered from the piece and its children, leaving out Piece,
                    // ZNetView and WearNTear. Distinct later collapses repeated type names.
                    foreach (MonoBehaviour m in p.GetComponentsInChildren<MonoBehaviour>())
                        if (m != null && !(m is Piece) && !(m is ZNetView) && !(m is WearNTear))
                            comps.Add(m.GetType().Name);
                    var cols = new System.Collections.Generic.List<string>();
                    foreach (Collider cc in p.GetComponentsInChildren<Collider>())
                    {
                        if (cc == null) continue;
                        // These are world-space axis-aligned bounds: height to two decimals, x and
                        // z to one. The layer name and trigger flag come first.
                        Bounds b = cc.bounds;
                        cols.Add(cc.name + "[" + LayerMask.LayerToName(cc.gameObject.layer)
                            + (cc.isTrigger ? ",trigger" : "") + "] y " + b.min.y.ToString("0.00")
                            + ".." + b.max.y.ToString("0.00") + " x " + b.min.x.ToString("0.0")
                            + ".." + b.max.x.ToString("0.0") + " z " + b.min.z.ToString("0.0")
                            + ".." + b.max.z.ToString("0.0"));
                    }
                    // Each piece line gives its prefab name, position, yaw in whole degrees, the
                    // component names and the collider list. It goes to both the console and the
                    // log.
                    string msg = "piece " + Utils.GetPrefabName(p.gameObject)
                        + " at " + p.transform.position.x.ToString("0.0") + "," + p.transform.position.y.ToString("0.0")
                        + "," + p.transform.position.z.ToString("0.0") + " rot " + p.transform.eulerAngles.y.ToString("0")
                        + " comps [" + string.Join(",", comps.Distinct()) + "] colliders " + string.Join(" | ", cols);
                    Console.instance?.Print(msg);
                    Logger.LogInfo("Innangard[pieces]: " + msg);
                }
                return;
            }

            // inn.navtest loose X Y Z radius <resident> - the loose items lying around a
            // spot, each with the answer to 'would this resident pick it up', because the
            // answer lives in the resident simulation rather than in any file.
            if (args.Length >= 6 && args[0] == "loose")
            {
                // Same four numbers as pieces, with the same fallback to 0 for a word that does
                // not parse.
                float[] a = new float[4];
                for (int i = 0; i < 4; i++)
                    float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out a[i]);
                string who = string.Join(" ", args, 5, args.Length - 5);
                SettlerController looking = null;
                // Unlike FindResident, this loop keeps the last case-insensitive match and does
                // not test Valid. With no match, looking stays null and each line says so instead
                // of asking.
                foreach (SettlerController c in SettlerController.Instances)
                    if (c != null && string.Equals(c.PanelName, who, StringComparison.OrdinalIgnoreCase)) looking = c;
                Vector3 at = new Vector3(a[0], a[1], a[2]);
                int found = 0;
                foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0f))
                {
                    if (drop == null || drop.m_itemData == null) continue;
                    if (Vector3.Distance(drop.transform.position, at) > a[3]) continue;
                    string line = "loose " + drop.m_itemData.m_shared.m_name + " x" + drop.m_itemData.m_stack
                        + " at " + drop.transform.position.x.ToString("0.0") + ","
                        + drop.transform.position.y.ToString("0.0") + "," + drop.transform.position.z.ToString("0.0")
                        + " " + (looking != null ? looking.DescribeLooseDrop(drop) : "(no such resident)");
                    Logger.LogInfo("Innangard[loose]: " + line);
                    // The console shows at most the first 40 items, while the log gets every one
                    // and the closing line reports the full count.
                    if (++found <= 40) Console.instance?.Print(line);
                }
                Console.instance?.Print("Innangard: " + found + " loose item(s) within " + a[3].ToString("0") + " m");
                return;
            }

            // role <Craft> <name> - set a resident's craft without a wagon convoy.
            if (args.Length >= 3 && args[0] == "role")
            {
                // Words from index 2 on form the name. args[1] is the craft, matched against
                // SettlerRole ignoring case.
                string name = string.Join(" ", args, 2, args.Length - 2);
                if (!Enum.TryParse(args[1], true, out SettlerRole role))
                { Console.instance?.Print("Innangard: no such craft '" + args[1] + "'"); return; }
                // The first resident whose name matches gets the request; there is no Valid test
                // or ownership check here.
                foreach (SettlerController c in SettlerController.Instances)
                    if (c != null && string.Equals(c.PanelName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        // The old role is read before RequestRole, so the reply shows the previous
                        // role and the requested one, not CurrentRole after the call.
                        SettlerRole old = c.CurrentRole;
                        c.RequestRole(role);
                        Console.instance?.Print("Innangard: " + c.PanelName + " " + old + " -> " + role);
                        return;
                    }
                Console.instance?.Print("Innangard: inn.navtest role <Role> <resident name>");
                return;
            }

            // give/take <prefab> <count> <resident name> - put an item in a resident's own
            // bag (or remove some), for exercising the need-driven fetch against a
            // hand-carried shortage. Goes through the real AddItem, so the bag grid and
            // weight bookkeeping stay correct.
            if (args.Length >= 4 && (args[0] == "give" || args[0] == "take"))
            {
                // Words from index 3 on form the name. The prefab is looked up by its exact name
                // and is null while ObjectDB has no instance.
                string name = string.Join(" ", args, 3, args.Length - 3);
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
                // The count must parse as a whole number and be positive, so take x 0 or give x -1
                // prints usage.
                if (prefab == null || !int.TryParse(args[2], out int count) || count <= 0)
                { Console.instance?.Print("Innangard: inn.navtest give|take <item prefab> <count> <resident name>"); return; }
                foreach (SettlerController c in SettlerController.Instances)
                    if (c != null && string.Equals(c.PanelName, name, StringComparison.OrdinalIgnoreCase) && c.Inv != null)
                    {
                        // The item's shared display name is what CountItems and RemoveItem match
                        // on, so it is read from the prefab's ItemDrop.
                        string shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                        if (args[0] == "give") {
                            // Give reports AddItem's bool, which is false when the bag would not
                            // take the items.
                            bool ok = c.Inv.AddItem(prefab, count);
                            Console.instance?.Print("Innangard: " + c.PanelName + " given " + count + " x " + args[1] + ": " + ok);
                        } else {
                            int had = c.Inv.CountItems(shared);
                            // Removal is capped at what the bag holds. With take x 10 and 4 held,
                            // it removes 4 and the reply shows had 4 and the recount after.
                            c.Inv.RemoveItem(shared, Mathf.Min(count, had));
                            Console.instance?.Print("Innangard: " + c.PanelName + " had " + had + " x " + args[1]
                                + ", now " + c.Inv.CountItems(shared));
                        }
                        return;
                    }
                Console.instance?.Print("Innangard: no resident named '" + name + "'");
                return;
            }

            // pack <resident name> - what one resident is carrying, and what storage near
            // them is holding, in gear terms (armor, movement, type, upgrade value).
            if (args.Length >= 2 && args[0] == "pack")
            {
                string name = string.Join(" ", args, 1, args.Length - 1);
                foreach (SettlerController c in SettlerController.Instances)
                    if (c != null && string.Equals(c.PanelName, name, StringComparison.OrdinalIgnoreCase) && c.Inv != null)
                    {
                        // The header combines role, gear, gear-fetch state, farm cargo count and
                        // status text, so one line shows why a resident is or is not fetching
                        // gear.
                        string head = "pack " + c.PanelName + " (" + c.Role + ", " + c.Gear + ") " + c.GearFetchState()
                            + " farmCargo=" + c.FarmCargoCount() + " status='" + c.CurrentStatusText + "'";
                        Console.instance?.Print(head);
                        Logger.LogInfo("Innangard[pack]: " + head);
                        foreach (ItemDrop.ItemData item in c.Inv.GetAllItems())
                        {
                            // [load] and [given] mark items that IsLoad or GivenByPlayer accept,
                            // to tell carried cargo and player gifts apart from gear.
                            string line = "  carries " + DescribeGear(item) + (SettlerController.IsLoad(item) ? " [load]" : "")
                                + (SettlerController.GivenByPlayer(item) ? " [given]" : "");
                            Console.instance?.Print(line);
                            Logger.LogInfo("Innangard[pack]: " + line);
                        }
                        // Only containers that IsUsableSettlementStorage accepts for this resident
                        // and that have an inventory are searched.
                        foreach (Container chest in SceneObjectCache.Get<Container>(1f))
                        {
                            if (chest == null || !c.IsUsableSettlementStorage(chest) || chest.GetInventory() == null)
                                continue;
                            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                            {
                                if (item?.m_shared == null) continue;
                                var t = item.m_shared.m_itemType;
                                // Only weapons, bows, helmet, chest, legs and shoulder pieces,
                                // shields and tools get through; food, materials and every other
                                // item type are skipped.
                                if (t != ItemDrop.ItemData.ItemType.OneHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                    && t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                                    && t != ItemDrop.ItemData.ItemType.Bow && t != ItemDrop.ItemData.ItemType.Helmet
                                    && t != ItemDrop.ItemData.ItemType.Chest && t != ItemDrop.ItemData.ItemType.Legs
                                    && t != ItemDrop.ItemData.ItemType.Shoulder
                                    && t != ItemDrop.ItemData.ItemType.Shield
                                    && t != ItemDrop.ItemData.ItemType.Tool)
                                    continue;
                                Vector3 p = chest.transform.position;
                                string line = "  chest " + p.x.ToString("0") + "," + p.y.ToString("0") + "," + p.z.ToString("0")
                                    + " holds " + DescribeGear(item) + " upgrade=" + c.GearUpgradeFor(item).ToString("0.0");
                                Console.instance?.Print(line);
                                Logger.LogInfo("Innangard[pack]: " + line);
                            }
                        }
                        return;
                    }
                Console.instance?.Print("Innangard: inn.navtest pack <resident name>");
                return;
            }

            // emote <name|all> <resident name> - perform one emote (by enum name), or
            // all of them in turn, on a named resident.
            if (args.Length >= 3 && args[0] == "emote")
            {
                // Words from index 2 on form the name; args[1] is one emote name or all.
                string name = string.Join(" ", args, 2, args.Length - 2);
                var names = new System.Collections.Generic.List<Emotes>();
                if (string.Equals(args[1], "all", StringComparison.OrdinalIgnoreCase))
                    for (int i = 0; i < SettlerEmotes.EmoteCount; i++) names.Add((Emotes)i);
                else if (SettlerEmotes.TryParse(args[1], out Emotes one)) names.Add(one);
                else { Console.instance?.Print("Innangard: no such emote '" + args[1] + "'"); return; }
                // The emote word is checked before the resident, so a bad emote is reported even
                // when the name is also wrong.
                SettlerController resident = FindResident(name);
                if (resident == null) { Console.instance?.Print("Innangard: inn.navtest emote <name|all> <resident name>"); return; }
                if (!resident._nview.IsOwner()) { Console.instance?.Print("Innangard: " + resident.PanelName + " is owned by another peer; test it there"); return; }
                Logger.LogInfo("Innangard[emote]: test " + resident.PanelName + " begins: " + names.Count + " emote(s)");
                // The list runs as a coroutine started on the resident, so the emotes play over
                // following frames on that object.
                resident.StartCoroutine(resident.Emotes.Test(names));
                return;
            }

            // say <key> <resident name> - publish a social line by phrase key, for judging
            // how a named resident reads it in the greeting speech bubble.
            if (args.Length >= 3 && args[0] == "say")
            {
                SettlerController resident = FindResident(string.Join(" ", args, 2, args.Length - 2));
                if (resident == null) { Console.instance?.Print("Innangard: inn.navtest say <key> <resident name>"); return; }
                // A missing leading $ is added, so say greet and say $greet publish the same key.
                string key = args[1].StartsWith("$") ? args[1] : "$" + args[1];
                // The line is addressed to the local player's name, or to null when there is no
                // local player.
                resident.Company.PublishSocialLine(SettlerTalk.Addressed(key, Player.m_localPlayer?.GetPlayerName()));
                // Unlike emote there is no ownership gate; the log records whether this peer owned
                // the resident when it spoke.
                Logger.LogInfo("Innangard[emote]: test " + resident.PanelName + " says " + key + " (owner=" + resident._nview.IsOwner() + ")");
                return;
            }

            // saga <resident name> - list the named resident's chronicle entries in
            // full (kind, subject, number, day, told/milestone flags, and the fixed
            // test English line). `saga <name> add <Kind> [subject]` records an entry
            // against them.
            if (args.Length >= 2 && args[0] == "saga")
            {
                RunSaga(args);
                return;
            }

            // bonds <resident name> [set <other name> <score>] - what a named resident
            // counts as theirs. `set` FORCES the score between two residents: goodwill
            // otherwise only grows from shared hearth or shared raid days.
            if (args.Length >= 2 && args[0] == "bonds")
            {
                RunBonds(args);
                return;
            }

            // tidings [add <kind> [subject]] - lists what the settlement standing here
            // has to say for itself. `add` records one by hand; without a typed subject
            // it is a test name, a boss key, the stone's tier name key, or this player
            // for a personal deed.
            if (args.Length >= 1 && args[0] == "tidings")
            {
                RunTidings(args);
                return;
            }
            // A bare quirks has one word and falls through to the marker code, where it becomes a
            // label.
            if (args.Length >= 2 && args[0] == "quirks")
            {
                RunQuirks(args);
                return;
            }
            // pastime <resident name> <look|animals|evening> - begin one of the resident's
            // own errands on demand, so the mundane pastimes do not sit behind a particular
            // hour of a game day.
            if (args.Length >= 3 && args[0] == "pastime")
            {
                RunPastime(args);
                return;
            }
            if (args.Length > 0 && args[0] == "nav")
            {
                // nav X1 Y1 Z1 X2 Y2 Z2 - one A* between the two points, side by side
                // with the waymark's own verdict.
                if (args.Length == 7 && args[1] != "map")
                {
                    // All six numbers must parse, and the loop stops at the first failure. On any
                    // failure the branch returns without printing.
                    float[] p = new float[6];
                    bool ok = true;
                    for (int i = 0; ok && i < 6; i++)
                        ok = float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out p[i]);
                    if (ok)
                    {
                        string msg = SettlerNavMesh.Compare(new Vector3(p[0], p[1], p[2]), new Vector3(p[3], p[4], p[5]));
                        Console.instance?.Print("Nav: " + msg);
                        Logger.LogInfo("Innangard[navmesh]: compare " + msg);
                    }
                    return;
                }

                // nav map centreX centreY centreZ [extent [height] [walkerX walkerY walkerZ]] - every
                // poly around a point, with its elevation, its links, and whether a walker
                // standing at the given point would be accepted on it.
                if (args.Length >= 5 && args[1] == "map")
                {
                    // v holds every number after map: v[0..2] is the centre, v[3] the extent (5
                    // when absent), v[4] the height (0.25 when absent) and v[5..7] the walker,
                    // used only when all three are given. For nav map 1 2 3 8 the extent is 8 and
                    // the height 0.25. With six or seven numbers the partial walker is ignored.
                    float[] v = new float[args.Length - 2];
                    bool ok = true;
                    // A word that fails to parse stops the loop and the branch prints nothing.
                    for (int i = 0; ok && i < v.Length; i++)
                        ok = float.TryParse(args[i + 2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out v[i]);
                    if (ok)
                    {
                        Vector3? at = v.Length >= 8 ? new Vector3(v[5], v[6], v[7]) : (Vector3?)null;
                        foreach (string line in SettlerNavMesh.DescribeMap(
                            new Vector3(v[0], v[1], v[2]), v.Length > 3 ? v[3] : 5f, v.Length > 4 ? v[4] : 0.25f, at))
                            Console.instance?.Print(line);
                    }
                    return;
                }

                // nav slope <degrees> - change the angle a walker will climb, and rebuild
                // every tile so the console's numbers follow.
                if (args.Length == 3 && args[1] == "slope"
                    && float.TryParse(args[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float slope))
                {
                    // The value is parsed in the branch test, so an unparsable slope falls through
                    // to the status line. The reply reads AgentSlopeNow after the call instead of
                    // echoing the typed number.
                    SettlerNavMesh.TrySlope(slope);
                    Console.instance?.Print("Nav: slope limit " + SettlerNavMesh.AgentSlopeNow.ToString("0")
                        + " deg; every tile is being built again");
                    return;
                }

                // nav height <metres> - change the agent's headroom, and rebuild the whole
                // mesh so the console's numbers follow.
                if (args.Length == 3 && args[1] == "height"
                    && float.TryParse(args[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float height))
                {
                    // As with slope, an unparsable height falls through to the status line, and
                    // the reply reads AgentHeightNow after the call.
                    SettlerNavMesh.TryHeight(height);
                    Console.instance?.Print("Nav: headroom " + SettlerNavMesh.AgentHeightNow.ToString("0.00")
                        + "m; every tile is being built again");
                    return;
                }
                // Each link line goes to both the console and the log.
                if (args.Length == 2 && args[1] == "links")
                {
                    foreach (string line in SettlerNavMesh.DescribeLinks())
                    {
                        Console.instance?.Print("Nav: " + line);
                        Logger.LogInfo("Innangard[navmesh]: " + line);
                    }
                    return;
                }
                // Any other nav form ends here with one status line: a bare nav, a bad slope or
                // height value, or an unknown second word. TileCount returns the total and passes
                // the built count out, shown as built/total.
                int n = SettlerNavMesh.TileCount(out int built);
                // Mesh build counters come first, then the last tile's collider, door-part,
                // closed, portal and water counts, then query outcomes and timing, then counters
                // kept by SettlerAI for routes begun, walked, re-asked and given up.
                string status = "ready=" + SettlerNavMesh.Ready + " tiles=" + built + "/" + n
                    + " built=" + SettlerNavMesh.TilesBuilt + " skipped=" + SettlerNavMesh.TilesSkipped
                    + " buildMs=" + SettlerNavMesh.BuildMilliseconds.ToString("0.0")
                    + " doors=" + SettlerNavMesh.LinkedGateCount + "/" + SettlerNavMesh.GateCount
                    + " ladders=" + SettlerNavMesh.ClimbCount + " "
                    + "lastTile(colliders=" + SettlerNavMesh.LastSources + " doorParts=" + SettlerNavMesh.LastDropped
                    + " closed=" + SettlerNavMesh.LastBlocked + " portals=" + SettlerNavMesh.LastPortals
                    + " water=" + SettlerNavMesh.LastWater + ") "
                    + "asked=" + SettlerNavMesh.Asked + " answered=" + SettlerNavMesh.Answered
                    + " noPath=" + SettlerNavMesh.NoPath + " endsShort=" + SettlerNavMesh.EndsShort
                    + " startsOff=" + SettlerNavMesh.StartsOff
                    + " ms=" + SettlerNavMesh.AskMilliseconds.ToString("0.0") + " "
                    + "routes=" + SettlerAI.NavRoutesBegun + " walked=" + SettlerAI.NavRoutesWalked
                    + " doorRoutes=" + SettlerAI.NavDoorRoutesBegun
                    + " doorsCrossed=" + SettlerAI.NavDoorsCrossed
                    + " ladderRoutes=" + SettlerAI.NavLadderRoutesBegun + " "
                    + "reasked=" + SettlerAI.NavRoutesReasked
                    + " givenUp=" + SettlerAI.NavRoutesGivenUp
                    + " pinches=" + SettlerNavMesh.PinchCount + "/" + SettlerNavMesh.PinchesNoted
                    + " doorsShut=" + SettlerAI.NavDoorsShut;
                Console.instance?.Print("Nav: " + status);
                Logger.LogInfo("Innangard[navmesh]: status " + status);
                return;
            }
            if (args.Length > 0 && args[0] == "perf")
            {
                // Seconds default to ten, clamped between one and three hundred.
                float seconds = 10f;
                // perf 0.5 becomes 1, perf 900 becomes 300, and an unparsable or missing value
                // keeps 10.
                if (args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float asked))
                    seconds = Mathf.Clamp(asked, 1f, 300f);
                Perf.Start(seconds);
                Console.instance?.Print("Innangard[perf]: capturing for " + seconds.ToString("0")
                    + "s; the report follows in the log.");
                return;
            }
            if (args.Length > 0 && args[0] == "ground")
            {
                // The NPC-free ground probe.
                float[] p = new float[3];
                // Exactly three coordinates are required. With a wrong count the loop never runs,
                // and the point built from zeros is rejected because ok is false.
                bool ok = args.Length == 4;
                for (int i = 0; ok && i < p.Length; i++)
                    ok = float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out p[i]);
                var point = new UnityEngine.Vector3(p[0], p[1], p[2]);
                // The point must pass IsPlausibleNavigationTarget as well as parse.
                if (!ok || !SettlerAI.IsPlausibleNavigationTarget(point))
                {
                    Console.instance?.Print("Innangard: inn.navtest ground x y z (finite world coordinates)");
                    return;
                }
                // TestGround reports walkability and passes the ground height out through its out
                // parameter; both go to the console and to a ground-probe event.
                bool walkable = CivilPathPlanner.TestGround(point, out float height);
                string detail = "point=" + NavigationDiagnostics.V(point) + " walkable=" + walkable
                    + " height=" + NavigationDiagnostics.F(height);
                Console.instance?.Print("Ground: " + detail);
                NavigationDiagnostics.Event("ground-probe", detail);
                return;
            }
            if (args.Length != 0 && args[0] == "stall")
            {
                Console.instance?.Print("Stall: " + Innangard.Merchant.MarketStallDecor.Command(args));
                return;
            }
            // merchant [init|key] - inspect or deliberately settle the hub's optional-trader
            // state. The hub resolves from the local player.
            if (args.Length != 0 && args[0] == "merchant")
            {
                // The hub is the Frithstone NearestTo the local player, found with 0L as the
                // second argument. It is null without a player and is passed to TestCommand as it
                // stands.
                Frithstone hub = Player.m_localPlayer != null ? Frithstone.NearestTo(Player.m_localPlayer.transform.position, 0L) : null;
                Console.instance?.Print("Merchant: " + Innangard.Merchant.MerchantVisit.TestCommand(hub, args));
                return;
            }

            if (args.Length != 0 && args[0] == "route")
            {
                // Route x1 y1 z1 x2 y2 z2 - test every route source for two points,
                // independently, so the result names which source fails rather than
                // reporting one combined result. No NPC is involved.
                float[] p = new float[6];
                // Exactly six coordinates are required, with the same short-circuit parse and
                // plausibility check as ground.
                bool ok = args.Length == 7;
                for (int i = 0; ok && i < p.Length; i++)
                    ok = float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out p[i]);
                var start = new UnityEngine.Vector3(p[0], p[1], p[2]);
                var end = new UnityEngine.Vector3(p[3], p[4], p[5]);
                if (!ok || !SettlerAI.IsPlausibleNavigationTarget(start) || !SettlerAI.IsPlausibleNavigationTarget(end))
                {
                    Console.instance?.Print("Innangard: inn.navtest route x1 y1 z1 x2 y2 z2 (finite world coordinates)");
                    return;
                }
                // The three sources are asked separately, and each call runs whether or not an
                // earlier one failed: HasRoute, TryNavmeshRoute with its preview points, and
                // TryBuildPath.
                bool nav = CivilPathPlanner.HasRoute(start, end, Pathfinding.AgentType.Humanoid);
                bool navPath = CivilPathPlanner.TryNavmeshRoute(start, end, Pathfinding.AgentType.Humanoid,
                    out List<Vector3> navPreview);
                bool physical = CivilPathPlanner.TryBuildPath(start, end, null, "navtest", out var path);
                // Length is 0 and ends is none when no physical path came back. An empty path also
                // gives none.
                float length = path != null ? CivilPathPlanner.PathLength(path, start) : 0f;
                string lastPoint = path != null && path.Count > 0 ? NavigationDiagnostics.V(path[path.Count - 1]) : "none";
                string detail = "from=" + NavigationDiagnostics.V(start) + " to=" + NavigationDiagnostics.V(end)
                    + " navmesh=" + nav + " navmeshPath=" + navPath
                    + " navmeshPoints=" + (navPreview != null ? navPreview.Count : 0) + " physical=" + physical
                    + " points=" + (path != null ? path.Count : 0)
                    + " length=" + NavigationDiagnostics.F(length) + " ends=" + lastPoint;
                Console.instance?.Print("Route: " + detail);
                NavigationDiagnostics.Event("route-probe", detail);
                return;
            }
            if (args.Length != 0 && args[0] == "segment")
            {
                // Segment named-npc x1 y1 z1 x2 y2 z2: evaluate one waypoint step with that
                // NPC's own character, and name the first blocker.
                float[] p = new float[6];
                // Exactly eight words. Only args[1] is compared with resident names, so the NPC
                // name must be a single word here.
                bool ok = args.Length == 8;
                for (int i = 0; ok && i < p.Length; i++)
                    ok = float.TryParse(args[i + 2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out p[i]);
                var from = new UnityEngine.Vector3(p[0], p[1], p[2]);
                var to = new UnityEngine.Vector3(p[3], p[4], p[5]);
                if (ok && SettlerAI.IsPlausibleNavigationTarget(from) && SettlerAI.IsPlausibleNavigationTarget(to))
                {
                    foreach (SettlerController resident in SettlerController.Instances)
                    {
                        if (resident == null || !string.Equals(resident.PanelName, args[1], StringComparison.OrdinalIgnoreCase))
                            continue;
                        // IsClear runs with the resident's own Character component. The blocker is
                        // described through DoorPassage.Describe only when the step is not clear.
                        bool clear = RouteTurn.IsClear(resident.GetComponent<Character>(), from, to, out Collider blocker);
                        string detail = "npc=" + NavigationDiagnostics.Q(resident.PanelName)
                            + " from=" + NavigationDiagnostics.V(from) + " next=" + NavigationDiagnostics.V(to)
                            + " clear=" + clear + " maxDistance=2 blocker=" + (clear ? "none" : DoorPassage.Describe(blocker));
                        Console.instance?.Print("Turn: " + detail);
                        NavigationDiagnostics.Event("turn-probe", detail);
                        return;
                    }
                }
                // Reached on a wrong word count, a bad number, an implausible point or no matching
                // resident.
                Console.instance?.Print("Innangard: inn.navtest segment NPC x y z x y z (loaded NPC, finite world coordinates)");
                return;
            }
            if (args.Length != 0 && args[0] == "passage")
            {
                // Passage <npc>: have the loaded named resident walk its door/ladder
                // repertoire.
                string who = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : "";
                foreach (SettlerController resident in SettlerController.Instances)
                {
                    if (resident == null || !string.Equals(resident.PanelName, who, StringComparison.OrdinalIgnoreCase))
                        continue;
                    SettlerAI ai = resident.GetComponent<SettlerAI>();
                    // A matching resident without a SettlerAI component ends the command silently.
                    if (ai == null) return;
                    ai.TestDoorPassages();
                    return;
                }
                Console.instance?.Print("Innangard: specify a loaded NPC name: inn.navtest passage Havard");
                return;
            }

            // With no words the label is manual; otherwise the label is the whole command line,
            // including any subcommand-like words that fell through.
            string label = args.Length == 0 ? "manual" : string.Join(" ", args);
            // Logging turns off only for a label that is exactly off. A bare command, on, or any
            // other text turns it on, so off now is a label, not a switch-off.
            NavigationDiagnostics.SessionEnabled = label != "off";
            if (label == "off")
            {
                Console.instance?.Print("Innangard: navigation test logging off for this session.");
                return;
            }
            NavigationDiagnostics.Tick();
            NavigationDiagnostics.Event("marker",
                "label=" + NavigationDiagnostics.Q(label) + " playerPos=" + (Player.m_localPlayer != null ? NavigationDiagnostics.V(Player.m_localPlayer.transform.position) : "none"));
            // Counts only residents that have a SettlerAI component; others are skipped and left
            // out of the reported number.
            int queued = 0;
            foreach (SettlerController resident in SettlerController.Instances)
            {
                if (resident == null)
                    continue;
                SettlerAI ai = resident.GetComponent<SettlerAI>();
                if (ai != null)
                {
                    ai.ForceNavigationCapture();
                    queued++;
                }
            }
            Console.instance?.Print("Innangard: navigation marker '" + label + "'; queued snapshots for " + queued + " residents. Build navfix-20261013-claude-103");
        }
    }
}
