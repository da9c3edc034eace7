/*
 * Picks what a settler says, alone or to another settler, from books of topics. Each topic source
 * registers itself once, the first time either book property is read. Choose passes every topic in
 * a book through its gates against a LineFacts snapshot, collecting survivors into a shared
 * scratch list. It then picks a specificity tier, a weighted topic within that tier, and finally
 * an unheard variant of it. Saga-based topics lose weight through Freshness as they are retold and
 * grow old, and a small per-home memory records which exchanges each home has heard lately.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Everything settlers can talk about, as a book instead of a
    /// switch: description, tier, gates, filling and tells.  Topics
    /// register themselves the first time a book is read; nothing
    /// else keeps the list.
    /// </summary>
    internal static class SettlerLines
    {
        // Top tier wins this often when lower tiers are eligible too.
        internal const float TopTierChance = 0.65f;
        // Each day of age eases an entry to three quarters.
        internal const float SagaDayFade = 0.75f;
        // Each retelling halves an entry, down to a twentieth.
        internal const float SagaToldFade = 0.5f;
        /// <summary>
        /// Floor for Freshness, so an entry told many times still has a little weight: after five
        /// tellings 0.5^5 = 0.03125, which is raised to 0.05.
        /// </summary>
        internal const float SagaLeast = 0.05f;

        /// <summary>Last several lines a settler has spoken or heard.</summary>
        internal const int RecentLines = 8;

        /// <summary>Last exchanges a home is remembered as having heard.</summary>
        internal const int HomeExchanges = 4;

        /// <summary>
        /// Filled by Monologue; readers should use MonologueBook so registration has run first. The
        /// capacity is only a starting size.
        /// </summary>
        internal static readonly List<LineTopic> Monologues = new List<LineTopic>(96);
        internal static readonly List<LineTopic> Exchanges = new List<LineTopic>(96);

        private static bool _registered;

        /// <summary>
        /// Makes a monologue topic, appends it to the book and returns it so the caller can chain
        /// When, About, Where and Filling onto it. The prefix is stored as given; Key adds the "$".
        /// </summary>
        internal static LineTopic Monologue(string prefix, int variants, float weight)
        {
            LineTopic topic = new LineTopic(prefix, variants, weight, false);
            Monologues.Add(topic);
            return topic;
        }

        /// <summary>
        /// Exchange keys get "inn_talk_" in front of the name, so a name n with two variants yields
        /// "inn_talk_n_1" and "inn_talk_n_2".
        /// </summary>
        internal static LineTopic Exchange(string name, int variants, float weight)
        {
            LineTopic topic = new LineTopic("inn_talk_" + name, variants, weight, true);
            Exchanges.Add(topic);
            return topic;
        }

        /// <summary>
        /// Registers every topic source once, on first access to a book.
        /// </summary>
        private static void EnsureRegistered()
        {
            if (_registered) return;
            // Set before the Register calls, so a source that reads a book while registering
            // returns here at once instead of recursing.
            _registered = true;
            SettlerChatter.Register();
            SettlerTalk.Register();
            SagaTopics.Register();
            TidingTopics.Register();
            BondTopics.Register();
            QuirkTopics.Register();
        }

        /// <summary>
        /// Only these properties trigger registration; reading Monologues or Exchanges directly can
        /// see an empty list.
        /// </summary>
        internal static List<LineTopic> MonologueBook { get { EnsureRegistered(); return Monologues; } }
        internal static List<LineTopic> ExchangeBook { get { EnsureRegistered(); return Exchanges; } }

        /// <summary>
        /// One eligible topic: the saga entry it is about (null when it has none), its weight after
        /// freshness scaling, and its tier.
        /// </summary>
        private struct Candidate
        {
            internal LineTopic Topic;
            internal SagaEntry Entry;
            internal float Weight;
            internal int Specificity;
        }

        /// <summary>
        /// Scratch state reused by every pick: Gather fills it, and PickTier and Choose read it.
        /// Its contents last only until the next Choose call.
        /// </summary>
        private static readonly List<Candidate> Eligible = new List<Candidate>(64);
        private static readonly List<int> Variants = new List<int>(8);

        /// <summary>
        /// Pick one line the speaker can say right now.  Eligibility
        /// and weight are totals over the whole book, so adding a topic
        /// means adding a table row.  A topic is one or several lines,
        /// the variant chosen at random among the ones still unheard;
        /// when nothing was unheard, the heard lines may be said again.
        /// </summary>
        internal static bool Choose(List<LineTopic> book, LineFacts facts, Func<string, bool> heard,
            out LineChoice choice)
        {
            // Set first so the out value is the default whenever this returns false.
            choice = default(LineChoice);
            Gather(book, facts, heard);
            // Everything eligible heard lately? Allow repeats rather
            // than falling back to nothing at all.
            if (Eligible.Count == 0)
            {
                Gather(book, facts, null);
                // With heard null, every variant may be picked below, and the diagnostic line
                // reports that all lines were heard lately.
                heard = null;
            }
            if (Eligible.Count == 0) return false;

            // Weighted roll within the chosen tier. For weights 2 and 1, the total is 3; a roll of
            // 2.4 leaves 0.4 after the first candidate and -0.6 after the second, so the second is
            // picked. If rounding leaves the roll above zero, the last candidate of the tier stays
            // picked.
            int tier = PickTier();
            float total = 0f;
            foreach (Candidate c in Eligible) if (c.Specificity == tier) total += c.Weight;
            float roll = UnityEngine.Random.value * total;
            Candidate picked = default(Candidate);
            bool found = false;
            foreach (Candidate c in Eligible)
            {
                if (c.Specificity != tier) continue;
                picked = c;
                found = true;
                roll -= c.Weight;
                if (roll <= 0f) break;
            }
            if (!found) return false;

            // Variant numbers are 1-based. With a heard test, only keys it reports as unheard are
            // kept; Gather has already dropped topics with none unheard.
            Variants.Clear();
            for (int v = 1; v <= picked.Topic.Variants; v++)
                if (heard == null || !heard(picked.Topic.Key(v))) Variants.Add(v);
            // Random.Range with integers excludes its upper bound, so Variants + 1 covers 1
            // through Variants.
            int variant = Variants.Count > 0
                ? Variants[UnityEngine.Random.Range(0, Variants.Count)]
                : UnityEngine.Random.Range(1, picked.Topic.Variants + 1);

            // AboutSaga is the saga the entry came from: the listener's for AboutListener topics,
            // otherwise the speaker's. Fill receives the entry, which is null for topics with no
            // About.
            choice = new LineChoice
            {
                Key = picked.Topic.Key(variant),
                Topic = picked.Topic,
                About = picked.Entry,
                AboutSaga = picked.Entry == null
                    ? null
                    : (picked.Topic.AboutListener ? facts.ListenerSaga : facts.Saga),
                Fill = picked.Topic.Fill != null ? picked.Topic.Fill(facts, picked.Entry) : null,
            };
            if (Diagnostics.Enabled)
            {
                // The top tier among all eligible candidates; comparing it with the picked tier
                // shows in the log whether the pick stepped down.
                int best = 0;
                foreach (Candidate c in Eligible) best = Mathf.Max(best, c.Specificity);
                Diagnostics.Log("Innangard[line]: " + facts.Speaker?.PanelName +
                    (facts.Listener != null ? " to " + facts.Listener.PanelName : string.Empty) +
                    $" picks {choice.Key} (tier {tier} of top {best}, {Eligible.Count} eligible" +
                    (picked.Entry != null
                        ? $", about {picked.Entry.Kind} told {picked.Entry.Told}"
                        : string.Empty) +
                    (heard == null ? ", all heard lately" : string.Empty) + ")");
            }
            return true;
        }

        /// <summary>
        /// The gates run in this order: the topic's own Holds, then the heard filter when one is
        /// given, then a check that the weight times freshness scale is above zero. Zero or
        /// negative weights never become candidates.
        /// </summary>
        private static void Gather(List<LineTopic> book, LineFacts facts, Func<string, bool> heard)
        {
            Eligible.Clear();
            foreach (LineTopic topic in book)
            {
                if (!topic.Holds(facts, out SagaEntry entry, out float scale)) continue;
                if (heard != null && !topic.AnyUnheard(heard)) continue;
                float weight = topic.Weight * scale;
                if (weight <= 0f) continue;
                Eligible.Add(new Candidate
                {
                    Topic = topic,
                    Entry = entry,
                    Weight = weight,
                    Specificity = topic.Specificity,
                });
            }
        }

        /// <summary>
        /// Most special eligible tier, with a chance to step down so
        /// plain lines keep being heard.
        /// </summary>
        private static int PickTier()
        {
            // Walks down the tiers. For tiers {2, 1, 0}: tier 2 is kept with chance 0.65;
            // otherwise tier 1 with 0.35 × 0.65 ≈ 0.23; otherwise tier 0 with about 0.12, since
            // nothing lies below it. A lone tier is returned without a roll.
            int ceiling = int.MaxValue;
            while (true)
            {
                int tier = -1;
                foreach (Candidate c in Eligible)
                    if (c.Specificity < ceiling && c.Specificity > tier) tier = c.Specificity;
                // Reached only when nothing lies below the ceiling. With a non-empty list this
                // does not happen, because the previous step down proved a lower tier exists.
                if (tier < 0) return ceiling;
                bool stepDown = false;
                foreach (Candidate c in Eligible)
                    if (c.Specificity < tier) { stepDown = true; break; }
                if (!stepDown || UnityEngine.Random.value < TopTierChance) return tier;
                ceiling = tier;
            }
        }

        /// <summary>
        /// What an entry still weighs: halved with each telling and,
        /// when it fades, eased day by day; never below the least.
        /// </summary>
        internal static float Freshness(SagaEntry entry, int today, bool fades)
        {
            // Told 2 and age 3 with fading gives 0.5² × 0.75³ = 0.25 × 0.421875 ≈ 0.105. Max(0,
            // Told) keeps a negative count from raising the weight above 1.
            float weight = Mathf.Pow(SagaToldFade, Mathf.Max(0, entry.Told));
            if (fades)
                weight *= Mathf.Pow(SagaDayFade, entry.Age(today));
            return Mathf.Max(SagaLeast, weight);
        }

        /// <summary>
        /// The last few exchanges heard in each home, newest last.  Not
        /// saved; forgotten all at once when too many homes are tracked.
        /// </summary>
        private static readonly Dictionary<long, List<string>> HomeHeard =
            new Dictionary<long, List<string>>();

        /// <summary>
        /// The rounded x fills the high 32 bits and the rounded z the low 32, so each whole-metre
        /// (x, z) pair gets its own key. Height is ignored, and homes within half a metre of the
        /// same point share a key.
        /// </summary>
        private static long HomeKey(Vector3 home)
        {
            // Whole-metre precision.
            return ((long)Mathf.RoundToInt(home.x) << 32) ^ (uint)Mathf.RoundToInt(home.z);
        }

        /// <summary>
        /// False for a home never noted, as well as for an exchange it has not heard.
        /// </summary>
        internal static bool HomeHad(Vector3 home, string exchange)
        {
            return HomeHeard.TryGetValue(HomeKey(home), out List<string> heard) && heard.Contains(exchange);
        }

        internal static void HomeNote(Vector3 home, string exchange)
        {
            long key = HomeKey(home);
            if (!HomeHeard.TryGetValue(key, out List<string> heard))
            {
                // Too many homes tracked: start over.
                if (HomeHeard.Count > 64) HomeHeard.Clear();
                heard = new List<string>(HomeExchanges + 1);
                HomeHeard[key] = heard;
            }
            // Removing before adding moves a repeated exchange to the newest end instead of
            // storing it twice. The loop then drops the oldest entries beyond HomeExchanges.
            heard.Remove(exchange);
            heard.Add(exchange);
            while (heard.Count > HomeExchanges) heard.RemoveAt(0);
        }
    }

    /// <summary>One line: a localization prefix, its variants, a weight and a total gate.</summary>
    internal sealed class LineTopic
    {
        internal readonly string Prefix;
        internal readonly int Variants;
        internal readonly float Weight;
        internal readonly bool IsExchange;

        /// <summary>
        /// Every fact added by When must hold for the topic to be eligible.
        /// </summary>
        private readonly List<LineFact> _needs = new List<LineFact>(2);
        /// <summary>
        /// Null means the topic needs no saga entry. Holds then skips the day window, the Where
        /// test and freshness scaling.
        /// </summary>
        internal SagaKind? AboutKind { get; private set; }
        internal bool AboutListener { get; private set; }
        private int _minDays;
        private int _maxDays = int.MaxValue;
        /// <summary>
        /// Age fading is on by default; only Aged turns it off.
        /// </summary>
        private bool _fades = true;
        private Func<SagaEntry, bool> _entryTest;
        internal Func<LineFacts, SagaEntry, string> Fill { get; private set; }

        internal LineTopic(string prefix, int variants, float weight, bool exchange)
        {
            Prefix = prefix;
            // At least one variant, so Key(1) always exists and the variant loops run at least
            // once.
            Variants = Mathf.Max(1, variants);
            Weight = weight;
            IsExchange = exchange;
        }

        internal int Specificity
        {
            // Counts the gates: each When fact, one for About, and one for Where. For example, two
            // When calls plus About gives tier 3. Aged does not add to it.
            get { return _needs.Count + (AboutKind != null ? 1 : 0) + (_entryTest != null ? 1 : 0); }
        }

        internal LineTopic When(LineFact fact)
        {
            _needs.Add(fact);
            return this;
        }

        /// <summary>
        /// Sets only the upper age bound; the lower bound and fading stay as earlier calls left
        /// them.
        /// </summary>
        internal LineTopic About(SagaKind kind, int maxDays)
        {
            AboutKind = kind;
            AboutListener = false;
            _maxDays = maxDays;
            return this;
        }

        internal LineTopic AboutListenerSaga(SagaKind kind, int maxDays)
        {
            // About resets AboutListener to false, so the flag must be set after calling it.
            About(kind, maxDays);
            AboutListener = true;
            return this;
        }

        /// <summary>History: entries at least this many days old, without the day fade.</summary>
        internal LineTopic Aged(int minDays)
        {
            _minDays = minDays;
            // Clears any upper bound set earlier, so About followed by Aged has no age limit,
            // while Aged followed by About keeps the lower bound and the disabled fade but adds an
            // upper bound.
            _maxDays = int.MaxValue;
            _fades = false;
            return this;
        }

        internal LineTopic Where(Func<SagaEntry, bool> test)
        {
            _entryTest = test;
            return this;
        }

        internal LineTopic Filling(Func<LineFacts, SagaEntry, string> fill)
        {
            Fill = fill;
            return this;
        }

        /// <summary>Localization key of a variant: monologue keys start with "$", exchange keys do not.</summary>
        internal string Key(int variant)
        {
            // For variant 2, prefix p becomes "p_2" for an exchange and "$p_2" for a monologue.
            return IsExchange ? Prefix + "_" + variant : "$" + Prefix + "_" + variant;
        }

        internal bool AnyUnheard(Func<string, bool> heard)
        {
            // Returns true at the first variant whose key the test reports as unheard.
            for (int v = 1; v <= Variants; v++) if (!heard(Key(v))) return true;
            return false;
        }

        /// <summary>
        /// The age window is inclusive: with a maximum of 3 days, age 3 passes and age 4 fails. An
        /// entry with a negative Day is always rejected. The entry is null and the scale 1 whenever
        /// this returns without an About check.
        /// </summary>
        internal bool Holds(LineFacts facts, out SagaEntry entry, out float scale)
        {
            entry = null;
            scale = 1f;
            foreach (LineFact need in _needs) if (!need(facts)) return false;
            if (AboutKind == null) return true;
            // A missing saga, as when there is no listener, leaves the entry null and the topic
            // ineligible.
            SettlerSaga about = AboutListener ? facts.ListenerSaga : facts.Saga;
            entry = about?.Latest(AboutKind.Value);
            if (entry == null) return false;
            int age = entry.Age(facts.Today);
            if (entry.Day < 0 || age < _minDays || age > _maxDays) return false;
            if (_entryTest != null && !_entryTest(entry)) return false;
            scale = SettlerLines.Freshness(entry, facts.Today, _fades);
            return true;
        }
    }

    /// <summary>
    /// What a speaker, and whoever they talk to, bring to a line right
    /// now.  One shared instance, filled anew for every pick.
    /// </summary>
    internal sealed class LineFacts
    {
        internal SettlerController Speaker;
        internal SettlerController Listener;
        internal SettlerRole Role;
        internal SettlerRole ListenerRole;
        internal SettlerTrait Trait;
        internal SettlerTrait ListenerTrait;
        internal int Happiness;
        internal int SkillLevel;
        internal IReadOnlyList<string> Reasons;
        internal IReadOnlyList<string> ListenerReasons;
        internal SettlerSaga Saga;
        internal SettlerSaga ListenerSaga;
        internal string SettlementName;
        internal int Today;
        internal bool Night;
        internal bool Wet;
        internal IReadOnlyList<Tiding> Tidings;
        internal int ArrivedDay;
        internal float ListenerScore;
        internal bool ListenerDisliked;
        internal string FriendName;
        internal string FriendAwayName;
        internal string DislikedName;
        internal SettlerOrigin Origin;

        /// <summary>
        /// The only instance. For overwrites every field on each call, so a snapshot held from an
        /// earlier call changes under the holder.
        /// </summary>
        private static readonly LineFacts Shared = new LineFacts();

        internal Tiding LatestTiding(TidingKind kind)
        {
            return SettlementTidings.Latest(Tidings, kind);
        }

        internal Tiding LatestTiding(TidingKind[] kinds)
        {
            // The latest tiding among these kinds is the one with the highest Seq; on equal Seq
            // the first kind listed wins. Null when no kind has a tiding.
            Tiding latest = null;
            foreach (TidingKind kind in kinds)
            {
                Tiding tiding = LatestTiding(kind);
                if (tiding != null && (latest == null || tiding.Seq > latest.Seq)) latest = tiding;
            }
            return latest;
        }

        internal bool Has(string reason)
        {
            return Contains(Reasons, reason);
        }

        internal bool ListenerHas(string reason)
        {
            return Contains(ListenerReasons, reason);
        }

        private static bool Contains(IReadOnlyList<string> list, string item)
        {
            // A missing reason list counts as holding no reasons. Strings are compared with ==,
            // which is ordinal.
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++) if (list[i] == item) return true;
            return false;
        }

        internal static LineFacts For(SettlerController speaker, SettlerRole role, SettlerController listener)
        {
            LineFacts f = Shared;
            f.Speaker = speaker;
            f.Listener = listener;
            f.Role = role;
            f.Trait = speaker.Trait;
            f.Happiness = speaker.Happiness;
            f.SkillLevel = speaker.SkillLevel(role);
            f.Reasons = speaker.Needs.MoraleReasonKeys();
            f.Saga = speaker.Saga;
            // Listener fields fall back to defaults or null when there is no listener, and the
            // listener-based facts then fail.
            f.ListenerRole = listener != null ? listener.CurrentRole : default(SettlerRole);
            f.ListenerTrait = listener != null ? listener.Trait : default(SettlerTrait);
            f.ListenerReasons = listener?.Needs.MoraleReasonKeys();
            f.ListenerSaga = listener?.Saga;
            // The settlement is looked up by the speaker's home and owner. With no stone the name
            // is empty, and the tidings come from whatever SettlementTidings.All returns for null.
            Frithstone stone = Frithstone.FindFor(speaker.Home, speaker.OwnerId);
            f.SettlementName = stone != null
                ? Innangard.Trade.SettlementName.Of(stone) ?? string.Empty
                : string.Empty;
            f.Today = SettlerSaga.Today;
            // Both are false when EnvMan has no instance.
            f.Night = EnvMan.instance != null && EnvMan.IsNight();
            f.Wet = EnvMan.instance != null && EnvMan.IsWet();
            f.Tidings = SettlementTidings.All(stone);
            // No ZDO is passed when the speaker is not valid.
            f.ArrivedDay = Newcomers.ArrivedDay(speaker.Valid ? speaker._nview.GetZDO() : null);
            SettlerBonds bonds = speaker.Bonds;
            f.ListenerScore = listener != null ? bonds.ScoreWith(listener) : 0f;
            f.ListenerDisliked = listener != null && bonds.Dislikes(listener);
            Bond friend = bonds.FriendHere();
            f.FriendName = friend != null ? SettlerBonds.NameOf(friend) : null;
            Bond away = bonds.FriendAway();
            f.FriendAwayName = away != null ? SettlerBonds.NameOf(away) : null;
            f.DislikedName = bonds.DislikedName;
            f.Origin = speaker.Quirks.Origin;
            return f;
        }
    }

    /// <summary>
    /// Named conditions for <see cref="LineTopic.When"/>, so the table
    /// reads as prose.  All of them read the facts snapshot.
    /// </summary>
    internal static class Facts
    {
        /// <summary>
        /// Each factory returns a closure that captures its arguments, so one table row keeps its
        /// own key or kind.
        /// </summary>
        internal static LineFact Reason(string key)
        {
            return f => f.Has(key);
        }

        internal static LineFact AnyReason(params string[] keys)
        {
            return f =>
            {
                foreach (string key in keys) if (f.Has(key)) return true;
                return false;
            };
        }

        internal static LineFact ListenerReason(string key)
        {
            return f => f.ListenerHas(key);
        }

        internal static LineFact Mood(int least, int below)
        {
            // Half-open range: Mood(30, 60) holds for happiness 30 through 59.
            return f => f.Happiness >= least && f.Happiness < below;
        }

        internal static LineFact Trait(SettlerTrait trait)
        {
            return f => f.Trait == trait;
        }

        internal static LineFact ListenerTrait(SettlerTrait trait)
        {
            return f => f.ListenerTrait == trait;
        }

        internal static LineFact Role(SettlerRole role)
        {
            return f => f.Role == role;
        }

        internal static LineFact Origin(SettlerOrigin origin)
        {
            return f => f.Origin == origin;
        }

        internal static LineFact SkillAtLeast(int level)
        {
            return f => f.SkillLevel >= level;
        }

        internal static LineFact Tiding(TidingKind kind, int maxDays)
        {
            return f =>
            {
                Tiding tiding = f.LatestTiding(kind);
                // Age is compared inclusively, so a tiding exactly maxDays old still counts.
                return tiding != null && tiding.Age(f.Today) <= maxDays;
            };
        }

        internal static LineFact AnyTiding(int maxDays, params TidingKind[] kinds)
        {
            return f =>
            {
                Tiding tiding = f.LatestTiding(kinds);
                return tiding != null && tiding.Age(f.Today) <= maxDays;
            };
        }

        /// <summary>The latest tiding of these kinds happened since the speaker arrived.</summary>
        internal static LineFact HereFor(params TidingKind[] kinds)
        {
            return f =>
            {
                Tiding tiding = f.LatestTiding(kinds);
                // Arrived after it, or it names the speaker themselves:
                // not theirs to tell.
                return tiding != null && f.ArrivedDay <= tiding.Day
                    && (f.Speaker == null
                        || !string.Equals(tiding.Subject, f.Speaker.DisplayName, StringComparison.Ordinal));
            };
        }

        internal static LineFact TidingNamed(TidingKind kind)
        {
            // Only the latest tiding of the kind is checked, not any earlier one.
            return f => !string.IsNullOrEmpty(f.LatestTiding(kind)?.Subject);
        }

        internal static readonly LineFact Night = f => f.Night;
        internal static readonly LineFact Wet = f => f.Wet;
        internal static readonly LineFact Named = f => !string.IsNullOrEmpty(f.SettlementName);
        /// <summary>
        /// ListenerScore is 0 without a listener, so both thresholds fail then. A score of 75 or
        /// more satisfies both.
        /// </summary>
        internal static readonly LineFact FriendOfListener = f => f.ListenerScore >= 40f;
        internal static readonly LineFact CloseToListener = f => f.ListenerScore >= 75f;
        internal static readonly LineFact ListenerDisliked = f => f.ListenerDisliked;
        internal static readonly LineFact HasFriend = f => f.FriendName != null;
        internal static readonly LineFact FriendAway = f => f.FriendAwayName != null;
        internal static readonly LineFact HasGrudge = f => f.DislikedName != null;
        /// <summary>Speaker and listener fought the same raid lately.</summary>
        internal static readonly LineFact SharedRaid = f =>
        {
            // Both latest raid entries must share a day, and the speaker's must be at most 4 days
            // old. That one age check also covers the listener's entry.
            SagaEntry mine = f.Saga?.Latest(SagaKind.FoughtRaid);
            SagaEntry theirs = f.ListenerSaga?.Latest(SagaKind.FoughtRaid);
            return mine != null && theirs != null && mine.Day == theirs.Day
                && mine.Age(f.Today) <= 4;
        };
        internal static readonly LineFact ReunitedWithListener = f =>
        {
            // Holds for up to 3 days after the reunion, and only when the entry's subject matches
            // the listener's display name exactly.
            SagaEntry mine = f.Saga?.Latest(SagaKind.Reunited);
            return mine != null && f.Listener != null && mine.Age(f.Today) <= 3
                && string.Equals(mine.Subject, f.Listener.DisplayName, StringComparison.Ordinal);
        };
    }
}
