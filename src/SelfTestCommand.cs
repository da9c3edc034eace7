/*
 * Runs an in-game self-test of chest labelling, sorting destinations, pinning and rule pasting
 * against the settlement the local player stands in, then restores every chest it changed. Run
 * starts a fresh Test coroutine on the plugin, and the static _running flag keeps a second run
 * from starting while one is in progress. Body runs the checks that need no chest, then hover
 * lines and destinations over every managed chest, and then naming, pinning and pasting in
 * sequence on the nearest chest the player may configure. Each write is followed by a WaitFor that
 * polls until the change reads back, and each snapshot is put back in a finally block before the
 * next step begins. Results are counted as pass, fail or skip and printed to the console and the
 * log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Innangard.Jobs;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// inn.selftest. Drives the chest label rules and copy/paste in the settlement
    /// you are standing in, reports what held and what did not, and puts the chests
    /// back the way it found them.
    ///
    /// Every change is restored afterwards, and every restore is waited for.
    /// </summary>
    internal sealed class SelfTestCommand : ConsoleCommand
    {
        public override string Name => "inn.selftest";
        public override string Help => "- checks the chest rules, names, pins, tooltips and copy/paste in this settlement and puts everything back";
        public override bool IsCheat => false;

        /// <summary>
        /// Static, so it is shared by every Test instance and blocks overlapping runs. It is set
        /// when the coroutine starts and cleared when the coroutine ends.
        /// </summary>
        private static bool _running;

        public override void Run(string[] args)
        {
            // Returns without printing anything when DebugCommand.Allowed refuses this command
            // name.
            if (!DebugCommand.Allowed(Name)) return;
            if (_running)
            {
                Console.instance.Print("Innangard: the self-test is already running.");
                return;
            }
            if (InnangardPlugin.Instance == null) return;

            // Each run gets a new Test, so the pass, fail and skip counts always start at zero.
            InnangardPlugin.Instance.StartCoroutine(new Test().Run());
        }

        private sealed class Test
        {
            /// <summary>
            /// An item name used only by this test. It is pinned and pasted onto a real chest and
            /// then taken off again.
            /// </summary>
            private const string Phantom = "$inn_selftest_phantom";
            /// <summary>
            /// The number of seconds WaitFor polls before it gives up.
            /// </summary>
            private const float Patience = 3f;

            private int _passed;
            private int _failed;
            private int _skipped;
            /// <summary>
            /// Holds the result of the most recent WaitFor. Every wait overwrites it, so a caller
            /// must read it straight after its own yield and before it starts another wait.
            /// </summary>
            private bool _came;

            private void Say(string text)
            {
                Console.instance?.Print(text);
                Jotunn.Logger.LogInfo("Innangard[selftest]: " + text);
            }

            private void Pass(string what, string detail = "")
            {
                _passed++;
                Say("PASS  " + what + (detail.Length > 0 ? " - " + detail : ""));
            }

            private void Fail(string what, string detail)
            {
                _failed++;
                Say("FAIL  " + what + " - " + detail);
            }

            private void Skip(string what, string why)
            {
                _skipped++;
                Say("SKIP  " + what + " - " + why);
            }

            private void Check(string what, bool ok, string detail)
            {
                if (ok) Pass(what);
                else Fail(what, detail);
            }

            /// <summary>
            /// Wait until the condition holds, and give up after a few seconds
            /// rather than hang if it never does.
            /// </summary>
            private IEnumerator WaitFor(Func<bool> condition)
            {
                // Time.time does not advance while the game is paused, which
                // would let a paused game wait forever.
                var giveUp = Time.unscaledTime + Patience;
                while (!condition() && Time.unscaledTime < giveUp) yield return null;
                // The condition is checked once more here, so a change that lands on the last
                // frame still counts as arrived.
                _came = condition();
            }

            internal IEnumerator Run()
            {
                _running = true;
                // The finally clears the flag whether Body finishes normally or throws, so a
                // failed run does not lock out the next one.
                try { yield return Body(); }
                finally { _running = false; }
            }

            private IEnumerator Body()
            {
                var player = Player.m_localPlayer;
                // A null settler means the player is not inside a settlement with a resident, and
                // the run ends before any check is counted.
                var settler = player != null ? ChestLabels.ResidentHere(player.transform.position) : null;
                if (settler == null)
                {
                    Say("Stand inside one of your settlements, with at least one resident in it, and run it again.");
                    yield break;
                }

                Say("Self-test in " + settler.PanelName + "'s settlement.");

                Pure();

                var chests = SettlementStorage.Managed(settler);
                Hovers(chests);
                Destinations(settler, chests, player.transform.position);

                // Picks the closest chest the player may configure. Only this one chest is written
                // to.
                var mine = chests.Where(chest => ChestSortRules.CanConfigure(chest, player.GetPlayerID(), false))
                                 .OrderBy(chest => Vector3.Distance(player.transform.position, chest.transform.position))
                                 .FirstOrDefault();
                if (mine == null)
                {
                    Skip("name, pin and paste", "no chest here this player may set");
                }
                else
                {
                    Say("Writing to the chest " + ChestLabels.Where(player.transform.position, mine) + " from you, and putting it back.");
                    // These three steps run one after another, and each one waits for its own
                    // restore. The next step therefore takes its snapshot from the chest's
                    // original state.
                    yield return Naming(mine);
                    yield return Pinning(mine);
                    yield return Pasting(mine);
                }

                Say($"Done: {_passed} passed, {_failed} failed, {_skipped} skipped.");
            }

            /// <summary>
            /// The label text rules, which need no chest at all.
            /// </summary>
            private void Pure()
            {
                // Five names are cut to the first three, and the other two are counted as "(+2)",
                // which is 5 − 3.
                var shown = ChestLabels.Cut(new[] { "Alpha", "Beta", "Gamma", "Delta", "Epsilon" });
                Check("a long list shows its first three and a count", shown == "Alpha, Beta, Gamma … (+2)",
                      "got \"" + shown + "\"");
                Check("a short list is shown whole", ChestLabels.Cut(new[] { "Alpha", "Beta" }) == "Alpha, Beta",
                      "got \"" + ChestLabels.Cut(new[] { "Alpha", "Beta" }) + "\"");
                // The expected value shows that the outer spaces, the angle brackets and the bar
                // are dropped, while the letters inside the tags stay.
                Check("a name loses rich text and the separator", ChestSortRules.CleanLabel("  <b>Ore|chest</b>  ") == "bOrechest/b",
                      "got \"" + ChestSortRules.CleanLabel("  <b>Ore|chest</b>  ") + "\"");
                // A name of 60 characters is expected to come back 32 characters long.
                Check("a name is cut to its length", ChestSortRules.CleanLabel(new string('x', 60)).Length == 32,
                      "got " + ChestSortRules.CleanLabel(new string('x', 60)).Length);
            }

            /// <summary>
            /// Every managed chest must hover with something, and with its name if
            /// it has one.
            /// </summary>
            private void Hovers(List<Container> chests)
            {
                if (chests.Count == 0)
                {
                    Skip("hover lines", "this settlement can use no chest");
                    return;
                }

                var bad = new List<string>();
                foreach (var chest in chests)
                {
                    string line;
                    // An exception from one chest is recorded as a failure for that chest, and the
                    // loop moves on to the rest.
                    try { line = ChestLabels.HoverLine(chest); }
                    catch (Exception error) { bad.Add("threw " + error.GetType().Name); continue; }

                    var label = ChestSortRules.LabelOf(chest);
                    // A line fails when it is empty. A chest that has a label also fails when its
                    // line does not contain that label.
                    if (line.Length == 0 || (label.Length > 0 && !line.Contains(label)))
                        bad.Add("\"" + line + "\"");
                }

                // Only the first four problems are printed, to keep the console line short.
                Check($"hover line on all {chests.Count} chest(s)", bad.Count == 0, string.Join("; ", bad.Take(4)));
            }

            /// <summary>
            /// Where each sortable thing in this settlement's chests would be taken,
            /// checked against the chests that have room for it.
            ///
            /// No item is moved: this only asks where it would go.
            /// </summary>
            private void Destinations(SettlerController asking, List<Container> chests, Vector3 here)
            {
                // Keeps one sample item per distinct name, the first one found, using an ordinal
                // comparison.
                var things = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
                foreach (var chest in chests)
                foreach (var item in chest.GetInventory()?.GetAllItems() ?? new List<ItemDrop.ItemData>())
                    if (ChestSortRules.IsSortable(item) && !things.ContainsKey(item.m_shared.m_name))
                        things[item.m_shared.m_name] = item;

                if (things.Count == 0)
                {
                    Skip("where things belong", "nothing sortable in this settlement's chests");
                    return;
                }

                var wrong = new List<string>();
                var asked = 0;
                // Asks about at most 60 kinds of thing.
                foreach (var item in things.Values.Take(60))
                {
                    var name = item.m_shared.m_name;
                    var named = ChestLabels.Destination(asking, item, null, here, out _, out var said);
                    // The strongest claim among the chests that have room for it.
                    var free = int.MaxValue;
                    foreach (var chest in chests)
                        if (HasRoom(chest, item)) free = Mathf.Min(free, ChestSortRules.Precision(chest, name));

                    // Answering nowhere is only wrong when some chest with room has a claim on the
                    // item.
                    if (named == null)
                    {
                        if (free != int.MaxValue) wrong.Add(ChestLabels.Pretty(name) + ": said nowhere, but a chest with room is for it");
                        continue;
                    }

                    asked++;
                    var precision = ChestSortRules.Precision(named, name);
                    // A precision of int.MaxValue from the named chest means that chest has no
                    // claim on this item at all.
                    if (precision == int.MaxValue)
                        wrong.Add(ChestLabels.Pretty(name) + ": named a chest that is not for it");
                    else if (!HasRoom(named, item))
                        wrong.Add(ChestLabels.Pretty(name) + ": named a chest with no room");
                    // The named chest must be at least as strong as any chest that has room.
                    else if (precision > free)
                        wrong.Add($"{ChestLabels.Pretty(name)}: named a weaker chest ({precision}) than one with room ({free})");
                }

                // The count shown here uses the same cap of 60 as the loop.
                Check($"where things belong, for {Mathf.Min(things.Count, 60)} kind(s) of thing ({asked} with a chest)", wrong.Count == 0,
                      string.Join("; ", wrong.Take(4)));
            }

            /// <summary>
            /// Any empty slot, or a stack this item would top up.
            /// </summary>
            private static bool HasRoom(Container chest, ItemDrop.ItemData item)
            {
                var inventory = chest.GetInventory();
                if (inventory == null) return false;
                // The chest has room if its existing stacks can take more or it has empty slots.
                // For example, a full chest holding a stack of 30 out of a maximum of 50 gives 20
                // + 0 = 20, which is greater than 0, so it has room.
                return inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + inventory.GetEmptySlots() * item.m_shared.m_maxStackSize > 0;
            }

            /// <summary>
            /// The name the player set must read back, and must restore to what it
            /// was. A chest that was already named is put back with that name, one
            /// that was not is cleared.
            /// </summary>
            private IEnumerator Naming(Container chest)
            {
                // The old label is saved first. It is written back even if a check below throws.
                var was = ChestSortRules.LabelOf(chest);
                try
                {
                    ChestSortRules.RequestLabel(chest, "inn selftest");
                    yield return WaitFor(() => ChestSortRules.LabelOf(chest) == "inn selftest");
                    Check("a name is saved on the chest", _came, "it read back \"" + ChestSortRules.LabelOf(chest) + "\"");
                    // The hover is only checked when the new name actually arrived, so one late
                    // write does not cause two failures.
                    if (_came) Check("the hover shows the name", ChestLabels.HoverLine(chest).Contains("inn selftest"), ChestLabels.HoverLine(chest));
                }
                finally
                {
                    ChestSortRules.RequestLabel(chest, was);
                }

                // The wait happens after the finally, because it waits for the restore to become
                // visible.
                yield return WaitFor(() => ChestSortRules.LabelOf(chest) == was);
                Check("the old name is back", _came, "it reads \"" + ChestSortRules.LabelOf(chest) + "\"");
            }

            /// <summary>
            /// A pin adds the item to a list, a second press takes it off, and the
            /// chest's rule is exactly as it was.
            /// </summary>
            private IEnumerator Pinning(Container chest)
            {
                // A chest set to kinds should refuse the pin and stay unchanged, so there is
                // nothing to restore.
                if (ChestSortRules.IsForKinds(chest))
                {
                    Check("a chest set to kinds refuses a pin", ChestSortRules.TogglePin(chest, Phantom, out _) == false, "the pin was taken");
                    yield break;
                }

                var wasConfigured = ChestSortRules.IsConfigured(chest);
                // These snapshots are taken before the first toggle and are used both to compare
                // the state and to restore it in the finally.
                var wasItems = ChestSortRules.ReadItems(chest);
                try
                {
                    // The out value reports whether the item is pinned after the press. The first
                    // press should report true and the second should report false.
                    ChestSortRules.TogglePin(chest, Phantom, out var pinned);
                    yield return WaitFor(() => ChestSortRules.IsConfigured(chest) && ChestSortRules.ReadItems(chest).Contains(Phantom));
                    Check("Shift+right-click pins a thing", pinned && _came, "the list reads " + string.Join(",", ChestSortRules.ReadItems(chest)));
                    // A pinned item must be claimed at the ByHand precision.
                    Check("a pinned thing is held by hand", ChestSortRules.Precision(chest, Phantom) == ChestSortRules.ByHand, "precision " + ChestSortRules.Precision(chest, Phantom));

                    ChestSortRules.TogglePin(chest, Phantom, out var removed);
                    yield return WaitFor(() => !ChestSortRules.ReadItems(chest).Contains(Phantom));
                    Check("a second press lets it go", !removed && _came, "still on the list");
                    // After the second press the chest must be exactly what it was: its
                    // old list if it had one, otherwise unset again.
                    var hadList = wasConfigured && wasItems.Count > 0;
                    // If the chest had a non-empty list, that list must return. Otherwise the
                    // chest must go back to being unconfigured.
                    yield return WaitFor(() => hadList
                        ? ChestSortRules.ReadItems(chest).SetEquals(wasItems)
                        : !ChestSortRules.IsConfigured(chest));
                    Check(hadList ? "the list is as it was" : "letting the last one go goes back to reading the contents", _came,
                          "configured=" + ChestSortRules.IsConfigured(chest) + " items=" + string.Join(",", ChestSortRules.ReadItems(chest)));
                }
                finally
                {
                    // The saved rule is written back whatever the checks found, including when the
                    // toggles left the chest unchanged.
                    ChestSortRules.RequestSet(chest, wasItems, wasConfigured);
                }

                yield return WaitFor(() => ChestSortRules.IsConfigured(chest) == wasConfigured
                                        && ChestSortRules.ReadItems(chest).SetEquals(wasItems));
                Check("the chest's rule is back", _came, "configured=" + ChestSortRules.IsConfigured(chest));
            }

            /// <summary>
            /// Pasting replaces the rule wholesale, in both directions, and puts the
            /// previous one back afterwards.
            /// </summary>
            private IEnumerator Pasting(Container chest)
            {
                var wasKinds = ChestSortRules.KindsOf(chest);
                var wasConfigured = ChestSortRules.IsConfigured(chest);
                var wasItems = ChestSortRules.ReadItems(chest);

                // A kinds value used only as a marker. The check only needs it to read back
                // exactly as it was written.
                var mask = 9;
                var list = new HashSet<string>(StringComparer.Ordinal) { Phantom, Phantom + "_two" };

                try
                {
                    // Pastes kinds with no list and the configured flag set to false.
                    ChestSortPanel.ApplyRule(chest, mask, false, new string[0]);
                    yield return WaitFor(() => ChestSortRules.KindsOf(chest) == mask);
                    Check("pasting kinds sets the kinds", _came, "kinds 0x" + ChestSortRules.KindsOf(chest).ToString("x"));

                    // Pastes a list with the kinds set to zero, so the chest must lose the kinds
                    // and hold exactly the two phantom names.
                    ChestSortPanel.ApplyRule(chest, 0, true, list);
                    yield return WaitFor(() => ChestSortRules.KindsOf(chest) == 0
                                               && ChestSortRules.ReadItems(chest).SetEquals(list));
                    Check("pasting a list replaces the kinds with the list", _came,
                          "kinds 0x" + ChestSortRules.KindsOf(chest).ToString("x") + " items=" + string.Join(",", ChestSortRules.ReadItems(chest)));
                    // A chest with its own name passes on that alone. Otherwise the hover must
                    // show the pretty form of the phantom name.
                    Check("the hover shows a pasted list", ChestSortRules.LabelOf(chest).Length > 0 || ChestLabels.HoverLine(chest).Contains(ChestLabels.Pretty(Phantom)),
                          ChestLabels.HoverLine(chest));
                }
                finally
                {
                    // Restores the kinds, the configured flag and the list from the snapshots
                    // taken before the first paste.
                    ChestSortPanel.ApplyRule(chest, wasKinds, wasConfigured, wasItems);
                }

                yield return WaitFor(() => ChestSortRules.KindsOf(chest) == wasKinds
                                        && ChestSortRules.IsConfigured(chest) == wasConfigured
                                        && ChestSortRules.ReadItems(chest).SetEquals(wasItems));
                Check("the chest's rule is back after pasting", _came,
                      "kinds 0x" + ChestSortRules.KindsOf(chest).ToString("x") + " configured=" + ChestSortRules.IsConfigured(chest));
            }
        }
    }
}
