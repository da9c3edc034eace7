using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // Gestures that accompany the lines of a conversation. Each topic
    // has a row of emotes per role: the speaker, the listener and a
    // bystander. A line whose topic has no row gets at most a short
    // reach of the hands.
    internal static class SettlerGestures
    {
        /// <summary>
        /// An empty array means that role does nothing, since every use checks Length first.
        /// </summary>
        private sealed class Row
        {
            internal readonly Emotes[] Speaker;   // the line's own hands, one of them at random
            internal readonly Emotes[] Listener;  // the other's half of the beat
            internal readonly Emotes[] Bystander; // what someone present but not spoken to does

            internal Row(Emotes[] speaker, Emotes[] listener, Emotes[] bystander = null)
            {
                Speaker = speaker;
                Listener = listener;
                // A row given no bystander emotes lets bystanders copy the listener.
                Bystander = bystander ?? listener;
            }
        }

        /// <summary>
        /// One shared empty array serves every role that stays still.
        /// </summary>
        private static readonly Emotes[] None = new Emotes[0];

        private static System.Collections.Generic.Dictionary<string, Row> Build()
        {
            var t = new System.Collections.Generic.Dictionary<string, Row>();
            // A topic named twice keeps the row of the last add, with no duplicate-key exception.
            void add(Row r, params string[] topics) { foreach (var k in topics) t[k] = r; }

            // Loss.
            add(new Row(new[] { Emotes.Despair, Emotes.Cry }, new[] { Emotes.Bow },
                new[] { Emotes.Bow }),
                "lost_friend", "miserable", "saga_died");

            // Discomfort and need.
            add(new Row(new[] { Emotes.Shrug, Emotes.NoNoNo }, new[] { Emotes.Shrug },
                new[] { Emotes.Shrug }),
                "hungry", "no_bed", "unequipped", "scattered_workshop",
                "slept_badly", "bed_in_open", "crowded_house");

            // Food and rest.
            add(new Row(new[] { Emotes.ThumbsUp }, None, new[] { Emotes.ThumbsUp }),
                "fed", "good_meal", "shared_meal", "rested", "comfortable");

            // Courage shown.
            add(new Row(new[] { Emotes.Flex, Emotes.Cheer }, new[] { Emotes.ThumbsUp },
                new[] { Emotes.ThumbsUp, Emotes.Cheer }),
                "held", "brave", "friend_raid");

            // House and hall, and the wild around them.
            add(new Row(new[] { Emotes.Point }, None,
                new[] { Emotes.Shrug }),
                "walls_broken", "stone_struck", "wild", "watch_night");

            // The new.
            add(new Row(new[] { Emotes.Wave }, new[] { Emotes.Bow }, new[] { Emotes.Wave }), "newcomer");

            // Trusted and capable already settled.
            add(new Row(new[] { Emotes.ThumbsUp }, None, new[] { Emotes.ThumbsUp }),
                "veteran", "good_workshop", "diligent", "hardy");

            // Other people's ways.
            add(new Row(new[] { Emotes.NoNoNo, Emotes.Point }, new[] { Emotes.Shrug },
                new[] { Emotes.Laugh, Emotes.Shrug }),
                "idler");
            add(new Row(new[] { Emotes.Shrug }, None, new[] { Emotes.Shrug }),
                "loner", "solitary");
            add(new Row(new[] { Emotes.Shrug, Emotes.Laugh }, new[] { Emotes.Laugh }, new[] { Emotes.Laugh }),
                "sluggard");
            add(new Row(new[] { Emotes.Wave, Emotes.Laugh }, new[] { Emotes.Laugh }, new[] { Emotes.Laugh }),
                "sociable", "friend_ask");
            add(new Row(new[] { Emotes.Cheer, Emotes.Wave }, new[] { Emotes.Bow, Emotes.Laugh }, new[] { Emotes.Cheer, Emotes.ThumbsUp }),
                "friend_back");

            // A reason to be at odds.
            add(new Row(new[] { Emotes.NoNoNo, Emotes.Shrug }, new[] { Emotes.Shrug, Emotes.NoNoNo }, new[] { Emotes.Shrug }), "grudge");

            // Stories of oneself.
            add(new Row(new[] { Emotes.Point, Emotes.Shrug }, new[] { Emotes.ThumbsUp, Emotes.Flex }, new[] { Emotes.Shrug }), "saga_wound");
            add(new Row(new[] { Emotes.ThumbsUp, Emotes.Cheer }, new[] { Emotes.Flex, Emotes.ThumbsUp }, new[] { Emotes.ThumbsUp }), "saga_skill");
            add(new Row(new[] { Emotes.Point, Emotes.Cheer }, new[] { Emotes.Flex, Emotes.Laugh }, new[] { Emotes.ThumbsUp, Emotes.Laugh }), "saga_felled");

            // Plain atmosphere.
            add(new Row(new[] { Emotes.Laugh, Emotes.Shrug }, new[] { Emotes.Laugh }, new[] { Emotes.Laugh }),
                "content", "glutton", "weather", "dreams");

            // Topics that get no gesture at all.
            add(new Row(None, None, None), "timid", "night");
            return t;
        }

        /// <summary>
        /// The table is built once, on first use of the class. A topic with an all-empty row, such
        /// as timid, stays still; a topic missing from the table falls back to a reach.
        /// </summary>
        private static readonly Dictionary<string, Row> Table = Build();

        // The topic is the part of the exchange key between the prefix
        // and its last underscore.
        private static string TopicOf(string exchange)
        {
            // The prefix is matched with ordinal comparison.
            if (string.IsNullOrEmpty(exchange) || !exchange.StartsWith("inn_talk_", System.StringComparison.Ordinal))
                return null;
            // Example: inn_talk_lost_friend_2 gives lost_friend. In inn_talk_hungry the last
            // underscore is inside the prefix, so it has no topic.
            int cut = exchange.LastIndexOf('_');
            return cut > "inn_talk_".Length ? exchange.Substring("inn_talk_".Length, cut - "inn_talk_".Length) : null;
        }

        // How often each role answers its line with the hands.
        private const float SpeakerChance = 0.55f;
        private const float ListenerChance = 0.35f;
        private const float BystanderChance = 0.32f;

        // A line without a gesture topic still gets a reach now and then.
        private const float ReachChance = 0.45f;

        // Play the beat for a LINE of an exchange.
        internal static void Accompany(SettlerController speaker, SettlerController listener,
                                       string exchange, int line, SettlerController bystander = null)
        {
            if (speaker == null) return;

            var topic = TopicOf(exchange);
            // Gestures being off also lands here. The reach below is rolled regardless of that
            // setting.
            if (topic == null || !SettlerEmotes.GesturesOn || !Table.TryGetValue(topic, out var row))
            {
                if (Random.value < ReachChance)
                    Reach(speaker);

                // A line with no exchange at all: a bystander now and
                // then shrugs or nods along.
                if (exchange == null && bystander != null && SettlerEmotes.GesturesOn && UnityEngine.Random.value < 0.2f)
                {
                    // A seated bystander reaches instead of playing a full emote.
                    if (bystander.Meals._mealSitting)
                        Reach(bystander);
                    else
                        bystander.Emotes.PlayWhenFree(
                            UnityEngine.Random.value < 0.5f ? Emotes.Shrug : Emotes.ThumbsUp,
                            UnityEngine.Random.Range(0.4f, 0.9f), 2f, 1.5f);
                }
                return;
            }

            // If the chosen emote cannot play, the speaker reaches instead.
            if (row.Speaker.Length > 0 && Random.value < SpeakerChance &&
                !speaker.Emotes.Play(row.Speaker[Random.Range(0, row.Speaker.Length)]))
                Reach(speaker);

            if (line != 2) return;              // one beat only; the reply keeps its own body

            // A listener that fails to play and is not seated does nothing.
            if (listener != null && row.Listener.Length > 0 && Random.value < ListenerChance &&
                !listener.Emotes.Play(row.Listener[Random.Range(0, row.Listener.Length)]))
            {
                // A seated listener that could not play its gesture
                // reaches instead.
                if (listener.Meals._mealSitting)
                    Reach(listener);
            }

            if (bystander != null && row.Bystander.Length > 0 && Random.value < BystanderChance)
            {
                var act = row.Bystander[Random.Range(0, row.Bystander.Length)];
                if (bystander.Meals._mealSitting)
                    Reach(bystander);
                else
                    bystander.Emotes.PlayWhenFree(act, Random.Range(0.35f, 0.95f), 2.2f, 1.5f);
            }
        }

        // The fallback beat: the body's interact trigger.
        private static void Reach(SettlerController speaker)
        {
            var body = speaker._body;
            // Without a body or its animator, nothing happens.
            if (body != null && body.m_zanim != null)
                body.m_zanim.SetTrigger("interact");
        }
    }
}
