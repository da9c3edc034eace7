using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// What a settlement is called.
    ///
    /// A name is found for it when it has none, and its people may give it another.
    /// Held as the stone's own ZDO data and read out of it when asked for.
    /// </summary>
    internal static class SettlementName
    {
        /// <summary>
        /// The longest name kept, in characters.
        /// </summary>
        internal const int MostCharacters = 24;

        /// <summary>
        /// These are seconds of Time.time between sweeps: short while stones are being named, long
        /// when there are none. _nextSweep starts at zero, so the first Tick sweeps at once.
        /// </summary>
        private const float BetweenSweeps = 5f;
        private const float BetweenIdleSweeps = 60f;
        private static float _nextSweep;

        /// <summary>
        /// How many other settlements the last <see cref="SpokenFor"/> check compared the
        /// name against.
        /// </summary>
        private static int LastCompared;

        internal static string Of(ZDO zdo)
        {
            if (zdo == null) return string.Empty;
            return zdo.GetString("inn_settlement_name", string.Empty);
        }

        internal static string Of(Frithstone stone)
        {
            ZNetView view = stone != null ? stone.Net : null;
            return view != null && view.IsValid() ? Of(view.GetZDO()) : string.Empty;
        }

        /// <summary>Whether the name is Innangard's rather than the people's.</summary>
        internal static bool WasFound(ZDO zdo)
        {
            // No ZDO or a missing key counts as found by Innangard. Only a name a player chose or
            // one taken back is false.
            return zdo == null || zdo.GetBool("inn_settlement_name_auto", true);
        }

        /// <summary>
        /// Names, on a clock, the settlements still without a name whose stones can be
        /// taken over. Sweeps more often while there were some to name.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _nextSweep || ZDOMan.instance == null || ZNet.instance == null) return;

            List<ZDOID> unnamed = null;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                // The registry's name may be stale, so each stone is read again below before it is
                // named.
                if (record.Name.Length != 0) continue;
                (unnamed ?? (unnamed = new List<ZDOID>())).Add(record.Id);
            }
            if (unnamed == null)
            {
                _nextSweep = Time.time + BetweenIdleSweeps;
                return;
            }

            // Read once for the pass, so many stones at once cost one look at the
            // registry, not one each.
            int gathered;
            // ZDOID.None excludes no stone. Give adds each name it draws to this set, so stones
            // named later in the same pass avoid it.
            HashSet<string> mine = TakenExcept(ZDOID.None, out gathered);
            int renamed = 0;

            foreach (ZDOID id in unnamed)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !zdo.IsValid() || Of(zdo).Length > 0) continue;

                // A stone that TakeAbandoned refuses stays unnamed until a later sweep.
                if (!Ownership.TakeAbandoned(zdo)) continue;
                Give(zdo, true, mine);
                renamed++;
            }

            // The next sweep comes five seconds after naming any stone, otherwise sixty.
            _nextSweep = Time.time + (renamed > 0 ? BetweenSweeps : BetweenIdleSweeps);
        }

        /// <summary>
        /// Gives a settlement its number and the name it will carry, if it has none.
        /// A stone that already has both is left as it is.
        /// </summary>
        internal static void Ensure(ZDO zdo)
        {
            if (zdo == null) return;
            // Only a stone with both a number and a name is left alone.
            if (SettlementCode.Of(zdo).Length > 0 && Of(zdo).Length > 0) return;

            // A stone raised where a settlement was left takes back its number and
            // name (SettlementCode.Ensure carries both).
            FrithstoneRegistry.Invalidate();
            SettlementCode.Ensure(zdo);
            // If the name came back with the number, no new one is drawn.
            if (Of(zdo).Length > 0) return;

            Give(zdo, true);
        }

        /// <summary>
        /// Applies a name asked for by a player, or finds a new one when it is cleared.
        /// </summary>
        internal static void ApplySet(ZDO zdo, string wanted)
        {
            if (zdo == null) return;

            FrithstoneRegistry.Invalidate();
            string name = Tidy(wanted);
            if (name.Length == 0)
            {
                // Cleared: a new name is found at once, and not the one just given up.
                string given = Of(zdo);
                zdo.Set("inn_settlement_name", string.Empty);
                Give(zdo, true, avoid: given, redraw: Environment.TickCount);
                return;
            }

            // The client may not have been shown every taken name, so it is checked
            // again here.
            if (SpokenFor(name, zdo.m_uid))
            {
                // The name is refused without a notice, and the stone keeps the name it had.
                Diagnostics.Log($"Innangard[name]: settlement {zdo.m_uid} refused \"{name}\" - taken since the client asked");
                return;
            }

            zdo.Set("inn_settlement_name", name);
            zdo.Set("inn_settlement_name_auto", false);
            FrithstoneRegistry.Invalidate();
            Diagnostics.Log($"Innangard[name]: settlement {zdo.m_uid} named \"{name}\" (auto={false}, unique-check={LastCompared} compared)");
        }

        /// <summary>
        /// Whether a settlement's name is shown on the map. On unless turned off.
        /// </summary>
        internal static bool Pinned(ZDO zdo)
        {
            return zdo == null || zdo.GetBool("inn_settlement_pin", true);
        }

        /// <summary>
        /// Turns the settlement's name on the map on or off.
        /// </summary>
        internal static void ApplyPin(ZDO zdo, bool shown)
        {
            if (zdo == null) return;
            zdo.Set("inn_settlement_pin", shown);
            FrithstoneRegistry.Invalidate();
            Diagnostics.Log($"Innangard[map]: settlement {zdo.m_uid} \"{Of(zdo)}\" "
                            + (shown ? "put on" : "taken off") + " the map");
        }

        /// <summary>
        /// What the panel's field answered with, asked of the stone's owner.
        /// A name already taken is refused here with a notice.
        /// </summary>
        internal static void Submit(Frithstone stone, string typed)
        {
            Player player = Player.m_localPlayer;
            if (stone == null || player == null) return;

            string name = Tidy(typed);
            // An empty name skips the check and asks the owner for a fresh one.
            if (name.Length > 0 && SpokenFor(name, stone.PersistentId)) {
                const string Phrase = "$inn_settlement_name_taken";
                Innangard.UI.InnangardGui.Notice(string.Format(
                    Localization.instance.Localize(Phrase), name), true);
                return;
            }

            Diagnostics.Log($"Innangard[name]: panel asks the owner for \"{name}\"");
            stone.RequestSettlementName(player.GetPlayerID(), name);
        }

        /// <summary>
        /// Opens Valheim's own text box for a settlement, with the name it already
        /// has offered back.
        /// </summary>
        internal static void Ask(Frithstone stone)
        {
            Player player = Player.m_localPlayer;
            if (stone == null || player == null) return;

            if (TextInput.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "$inn_settlement_name_no_box");
                return;
            }

            // The one shared box is pointed at this stone, and opening it for another stone
            // replaces both fields.
            Box.Stone = stone;
            Box.Prefill = Of(stone);
            Diagnostics.Log($"Innangard[name]: asked to rename \"{Box.Prefill}\"");
            // This runs on the stone, so it stops if the stone's object is destroyed.
            stone.StartCoroutine(Raise(stone));
        }

        /// <summary>
        /// Raised a frame later, to stand after the key press that asked for it.
        /// </summary>
        private static IEnumerator Raise(Frithstone stone)
        {
            yield return null;
            // The stone or the game's box may be gone after the one-frame wait.
            if (stone == null || TextInput.instance == null)
            {
                Diagnostics.Log("Innangard[name]: the box was gone by the next frame");
                yield break;
            }

            // The box limits input to MostCharacters, and Tidy checks the length again afterwards.
            TextInput.instance.RequestText(Box, "$inn_settlement_name_ask", MostCharacters);
            Diagnostics.Log("Innangard[name]: name box raised");
        }

        /// <summary>
        /// Whether any OTHER settlement carries this name, ignoring case.
        /// </summary>
        internal static bool SpokenFor(string name, ZDOID except)
        {
            // This is reset on every call, including one with an empty name.
            LastCompared = 0;
            if (string.IsNullOrEmpty(name)) return false;

            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                // This stone and unnamed stones are neither compared nor counted.
                if (record.Id == except || record.Name.Length == 0) continue;
                LastCompared++;
                // Case is ignored, so "Birka" and "BIRKA" are the same name.
                if (string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Every settlement's name but one's, and how many were gathered.</summary>
        private static HashSet<string> TakenExcept(ZDOID except, out int compared)
        {
            // This compares without case, the same way SpokenFor does.
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            compared = 0;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                if (record.Id == except || record.Name.Length == 0) continue;
                taken.Add(record.Name);
                compared++;
            }
            return taken;
        }

        private static void Give(ZDO zdo, bool found, HashSet<string> taken = null, string avoid = null, int? redraw = null)
        {

            int compared;
            // A passed-in set is changed in place by the adds below, and its count includes names
            // drawn earlier in the same pass.
            if (taken == null) taken = TakenExcept(zdo.m_uid, out compared);
            else compared = taken.Count;
            // The name just given up is not given again.
            if (!string.IsNullOrEmpty(avoid)) taken.Add(avoid);
            string name = NorseNameGenerator.For(zdo, taken, redraw);
            zdo.Set("inn_settlement_name", name);
            zdo.Set("inn_settlement_name_auto", found);
            // Adding it means the next Give on the same set will not draw this name again.
            taken.Add(name);
            FrithstoneRegistry.Invalidate();
            Diagnostics.Log($"Innangard[name]: settlement {zdo.m_uid} named \"{name}\" (auto={found}, unique-check={compared} compared)");
        }

        /// <summary>
        /// One line, at most <see cref="MostCharacters"/> long, trimmed.
        /// </summary>
        private static string Tidy(string typed)
        {
            string name = (typed ?? string.Empty).Replace("\n", " ").Replace("\t", " ").Trim();
            if (name.Length <= MostCharacters) return name;
            // The name is trimmed again after the cut, so a cut just after a space leaves none
            // trailing. For example, a 30-character name keeps its first 24, less any trailing
            // space.
            return name.Substring(0, MostCharacters).Trim();
        }

        /// <summary>One box, for every settlement: only ever one open at a time.</summary>
        private static readonly NameBox Box = new NameBox();

        /// <summary>
        /// Valheim's TextInput reads the prefill through GetText and hands the answer to SetText.
        /// </summary>
        private sealed class NameBox : TextReceiver
        {
            internal string Prefill = string.Empty;
            internal Frithstone Stone;

            public string GetText()
            {
                Diagnostics.Log($"Innangard[name]: box opened with \"{Prefill}\"");
                return Prefill ?? string.Empty;
            }

            public void SetText(string text)
            {
                Frithstone stone = Stone;
                Player player = Player.m_localPlayer;
                // Nothing is sent if the stone is gone or there is no local player.
                if (stone == null || player == null) return;

                string name = Tidy(text);
                Diagnostics.Log($"Innangard[name]: box returned \"{text}\" -> \"{name}\"");

                // Emptied asks the owner for a fresh name.
                if (name.Length == 0)
                {
                    // An empty answer asks the owner for a fresh name, and ApplySet then draws one
                    // that avoids the old name.
                    stone.RequestSettlementName(player.GetPlayerID(), string.Empty);
                    return;
                }

                // A name taken since the box was opened is refused here and the box
                // raised again.
                if (SpokenFor(name, stone.PersistentId))
                {
                    player.Message(MessageHud.MessageType.Center,
                        string.Format(Localization.instance.Localize("$inn_settlement_name_taken"), name));
                    // The name that was typed is offered back in the box when it is raised again.
                    Prefill = name;
                    stone.StartCoroutine(Raise(stone));
                    return;
                }

                Prefill = name;
                Diagnostics.Log($"Innangard[name]: asking the owner for \"{name}\"");
                stone.RequestSettlementName(player.GetPlayerID(), name);
            }
        }
    }
}
