using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// The NAME a settlement stone carries - given to it automatically, or chosen by a
    /// character through the name box.
    /// </summary>
    internal static class SettlementName
    {
        /// <summary>
        /// Tidy cuts typed names to this length, and the name box uses it as its input limit.
        /// </summary>
        internal const int MostCharacters = 24;

        internal static string Of(ZDO zdo)
        {
            return zdo == null ? string.Empty : zdo.GetString("inn_settlement_name", string.Empty);
        }
        internal static string Of(Frithstone stone)
        {
            var net = stone != null ? stone.Net : null;
            return net != null && net.IsValid() ? Of(net.GetZDO()) : string.Empty;
        }

        internal static bool WasFound(ZDO zdo)
        {
            // A missing flag reads as automatic, and a null zdo also counts as found.
            return zdo == null || zdo.GetBool("inn_settlement_name_auto", true);
        }

        /// <summary>When the sweep for unnamed stones runs next.</summary>
        private static float _nextSweep;

        /// <summary>
        /// HOW MANY STONES THE UNIQUENESS LOOK COMPARED ON ITS LAST RUN. Read by the
        /// line a rename logs.
        /// </summary>
        private static int LastCompared;

        /// <summary>
        /// HOW OFTEN THE SWEEP RUNS: fast while it still finds stones to name, slowly once
        /// a sweep found nothing to do.
        /// </summary>
        private const float BetweenSweeps     = 5f;
        private const float BetweenIdleSweeps = 60f;

        internal static void Tick()
        {
            // Between sweeps the registry is not walked at all.
            if (Time.time < _nextSweep) return;
            if (ZDOMan.instance == null || ZNet.instance == null) return;
            // ONLY THE STONES WITHOUT A NAME ARE LOOKED AT.
            List<ZDOID> unnamedStones = null;
            foreach (var entry in FrithstoneRegistry.All())
            {
                if (entry.Name.Length == 0)
                {
                    if (unnamedStones == null) unnamedStones = new List<ZDOID>();
                    unnamedStones.Add(entry.Id);
                }
            }
            if (unnamedStones == null)
            {
                // NOTHING WAS UNNAMED, SO WAKE IN A MINUTE, NOT IN FIVE SECONDS.
                _nextSweep = Time.time + BetweenIdleSweeps;
                return;
            }
            // One set for the whole sweep; Give adds each new name to it, so two stones named in
            // the same sweep cannot get the same name.
            var taken = TakenExcept(ZDOID.None, out int compared);
            int gave = 0;
            foreach (ZDOID id in unnamedStones)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // The name is read again from the zdo, because the registry entry may be stale.
                if (zdo == null || !zdo.IsValid() || Of(zdo).Length > 0) continue;
                // Only an instance that takes ownership writes the name, so two peers do not name
                // the same stone.
                if (Ownership.TakeAbandoned(zdo))
                {
                    Give(zdo, found: true, taken);
                    gave++;
                }
            }
            // A FAST WAKE ONLY WHEN SOMETHING WAS GIVEN A NAME.
            _nextSweep = Time.time + (gave > 0 ? BetweenSweeps : BetweenIdleSweeps);
        }

        /// <summary>Names a stone the moment it exists to be named, if it doesn't have one.</summary>
        internal static void Ensure(ZDO zdo)
        {
            if (zdo == null) return;
            // Both a number and a name must be present before there is nothing left to do.
            if (SettlementCode.Of(zdo).Length > 0 && Of(zdo).Length > 0) return;
            FrithstoneRegistry.Invalidate();
            // THE NUMBER FIRST: a stone on remembered ground takes its old number and name
            // back, and only a stone still nameless after that is given one.
            SettlementCode.Ensure(zdo);
            // A name taken back from remembered ground is kept, and no new name is generated over
            // it.
            if (Of(zdo).Length > 0) return;
            Give(zdo, found: true);
        }

        /// <summary>
        /// What the host actually does with a rename it has been asked to carry out. An
        /// empty name gives the stone an automatic one; a name another stone has taken
        /// since the client asked is refused.
        /// </summary>
        internal static void ApplySet(ZDO zdo, string wanted)
        {
            if (zdo == null) return;
            // The registry is told BEFORE this change goes through, so it never gets to
            // cache the stone with its old name.
            FrithstoneRegistry.Invalidate();
            string name = Tidy(wanted);
            if (name.Length == 0)
            {
                // The old name is cleared first so Give does not treat it as the stone's own; Give
                // then marks the new name as automatic.
                zdo.Set("inn_settlement_name", string.Empty);
                Give(zdo, found: true);
                return;
            }
            // The stone's own entry is left out, so renaming to the same name with different case
            // is allowed.
            if (SpokenFor(name, zdo.m_uid))
            {
                Diagnostics.Log("Innangard[name]: settlement " + zdo.m_uid + " refused \"" + name +
                    "\" - taken since the client asked");
                return;
            }
            zdo.Set("inn_settlement_name", name);
            zdo.Set("inn_settlement_name_auto", false);
            // Invalidated again after the write, so the next registry read sees the new name.
            FrithstoneRegistry.Invalidate();
            Diagnostics.Log("Innangard[name]: settlement " + zdo.m_uid + " named \"" + name +
                "\" (auto=False, unique-check=" + LastCompared + " compared)");
        }

        /// <summary>
        /// WHETHER THE STONE IS ON THE MAP. Absent reads as ON, for the same reason
        /// <see cref="WasFound"/> reads absent as yes.
        /// </summary>
        internal static bool Pinned(ZDO zdo)
        {
            // A missing flag or a null zdo reads as shown on the map.
            return zdo == null || zdo.GetBool("inn_settlement_pin", true);
        }

        internal static void ApplyPin(ZDO zdo, bool shown)
        {
            if (zdo == null) return;
            zdo.Set("inn_settlement_pin", shown);
            FrithstoneRegistry.Invalidate();
            Diagnostics.Log("Innangard[map]: settlement " + zdo.m_uid + " \"" + Of(zdo) +
                "\" " + (shown ? "put on" : "taken off") + " the map");
        }

        // Opens the name box for a stone, prefilled with the name it has now.
        internal static void Ask(Frithstone stone)
        {
            Player player = Player.m_localPlayer;
            if (stone == null || player == null) return;
            if (TextInput.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "$inn_settlement_name_no_box");
                return;
            }
            // The shared box is aimed at this stone; a later Ask points it at another stone.
            Box.Stone    = stone;
            Box.Prefill  = Of(stone);
            Diagnostics.Log("Innangard[name]: asked to rename \"" + Box.Prefill + "\"");
            // The coroutine runs on the stone, so it stops if the stone is destroyed.
            stone.StartCoroutine(Raise(stone));
        }

        /// <summary>
        /// ONE FRAME LATER, so whatever asked for the box is done with its own input
        /// before the box is shown.
        /// </summary>
        private static IEnumerator Raise(Frithstone stone)
        {
            yield return null;
            // The stone or the box being gone by the next frame leaves the word nowhere to go.
            if (stone == null || TextInput.instance == null)
            {
                Diagnostics.Log("Innangard[name]: the box was gone by the next frame");
                yield break;
            }
            TextInput.instance.RequestText(Box, "$inn_settlement_name_ask", MostCharacters);
            Diagnostics.Log("Innangard[name]: name box raised");
        }

        /// <summary>
        /// WHETHER ANOTHER STONE ALREADY CARRIES THIS NAME, ignoring case - RECOMPUTED FRESH
        /// EVERY TIME.
        /// </summary>
        internal static bool SpokenFor(string name, ZDOID except)
        {
            // The count is reset even for an empty name, so a log line never shows an old count.
            LastCompared = 0;
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var entry in FrithstoneRegistry.All())
            {
                if (entry.Id == except) continue;
                // Nameless stones are not compared and are not counted.
                if (entry.Name.Length == 0) continue;
                LastCompared++;
                if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Everything any OTHER Frithstone already calls itself, in one set to ask "is this
        /// free" against.
        /// </summary>
        private static HashSet<string> TakenExcept(ZDOID except, out int compared)
        {
            // Case-insensitive, to match SpokenFor, so "Birka" and "birka" clash.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            compared = 0;
            foreach (var entry in FrithstoneRegistry.All())
            {
                if (entry.Id == except || entry.Name.Length <= 0) continue;
                taken.Add(entry.Name);
                compared++;
            }
            return taken;
        }

        private static void Give(ZDO zdo, bool found, HashSet<string> taken = null)
        {
            int compared;
            // The zdo's own name is left out of the set when it is built here; a set passed in by
            // Tick is used as it is.
            if (taken == null) taken = TakenExcept(zdo.m_uid, out compared);
            else compared = taken.Count;
            string name = NorseNameGenerator.For(zdo, taken);
            zdo.Set("inn_settlement_name", name);
            zdo.Set("inn_settlement_name_auto", found);
            // Added so the next Give that shares this set will not choose the same name.
            taken.Add(name);
            FrithstoneRegistry.Invalidate();
            Diagnostics.Log("Innangard[name]: settlement " + zdo.m_uid + " named \"" + name +
                "\" (auto=" + found + ", unique-check=" + compared + " compared)");
        }

        /// <summary>
        /// A name the player typed, made safe to carry: one line, trimmed, and no longer
        /// than <see cref="MostCharacters"/>.
        /// </summary>
        private static string Tidy(string typed)
        {
            // Only \n and \t are replaced; after the trim a name of all spaces becomes empty.
            string name = (typed ?? string.Empty).Replace("\n", " ").Replace("\t", " ").Trim();
            if (name.Length <= MostCharacters) return name;
            // Trimmed again after the cut, so a space at character 24 does not end up as a
            // trailing space.
            return name.Substring(0, MostCharacters).Trim();
        }

        /// <summary>
        /// The receiver of the name box. A word comes back to the stone that raised the
        /// box, never "whoever typed it last" - see NameBox.
        /// </summary>
        private static readonly NameBox Box = new NameBox();

        private sealed class NameBox : TextReceiver
        {
            // The stone the box was last raised for.
            internal Frithstone Stone;
            // The text the box opens with.
            internal string Prefill = string.Empty;
            /// <summary>
            /// TextInput reads this to fill the box when it opens.
            /// </summary>
            public string GetText()
            {
                Diagnostics.Log("Innangard[name]: box opened with \"" + Prefill + "\"");
                return Prefill ?? string.Empty;
            }
            public void SetText(string text)
            {
                // Read once, so the request goes to the stone the box was raised for.
                Frithstone stone = Stone;
                Player player = Player.m_localPlayer;
                if (stone == null || player == null) return;
                string entered = Tidy(text);
                Diagnostics.Log("Innangard[name]: box returned \"" + text + "\" -> \"" + entered + "\"");
                if (entered.Length == 0)
                {
                    // An empty entry asks the host for an automatic name.
                    stone.RequestSettlementName(player.GetPlayerID(), string.Empty);
                    return;
                }
                // TAKEN is checked HERE, so the player is never sent to the host with a name
                // the world can already answer for, and the box opens again with it.
                if (SpokenFor(entered, stone.PersistentId))
                {
                    player.Message(MessageHud.MessageType.Center,
                        string.Format(Localization.instance.Localize("$inn_settlement_name_taken"), entered));
                    // The refused name stays in the box so it can be edited, not typed again.
                    Prefill = entered;
                    stone.StartCoroutine(Raise(stone));
                    return;
                }
                // REMEMBERED, so the box opens with it again rather than empty.
                Prefill = entered;
                Diagnostics.Log("Innangard[name]: asking the owner for \"" + entered + "\"");
                stone.RequestSettlementName(player.GetPlayerID(), entered);
            }
        }
    }
}
