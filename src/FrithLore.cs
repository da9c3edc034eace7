using System.Collections.Generic;

namespace Innangard
{
    /// <summary>
    /// How the mod teaches itself.
    ///
    /// Each step is a Hugin hint, shown once, chained so the game never offers step three before
    /// step two, and never shown a second time.
    /// </summary>
    internal static class FrithLore
    {
        // The steps, in the order a player meets them. Each appears once.
        internal const string Stone = "inn_lore_stone";
        internal const string Recruit = "inn_lore_recruit";
        internal const string Trade = "inn_lore_trade";
        internal const string Watch = "inn_lore_watch";
        internal const string Broken = "inn_lore_broken";
        internal const string Mood = "inn_lore_mood";
        internal const string Store = "inn_lore_store";
        internal const string Chest = "inn_lore_chest";
        internal const string Boat = "inn_lore_boat";
        internal const string Plan = "inn_lore_plan";
        internal const string Free = "inn_lore_free";

        // The settlement's own works.
        internal const string Way = "inn_lore_way";
        internal const string Road = "inn_lore_road";
        internal const string Dock = "inn_lore_dock";
        internal const string Cart = "inn_lore_cart";

        // The remaining trades.
        internal const string Field = "inn_lore_field";
        internal const string Hunt = "inn_lore_hunt";
        internal const string Felling = "inn_lore_felling";
        internal const string Guard = "inn_lore_guard";

        internal const string Mark = "inn_lore_mark";
        internal const string Kin = "inn_lore_kin";
        internal const string Table = "inn_lore_table";
        internal const string Household = "inn_lore_household";
        internal const string Hearth = "inn_lore_hearth";

        /// <summary>
        /// The lesson that belongs to this role, or none.
        /// </summary>
        internal static string ForCraft(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Fisherman:
                    return Boat;
                case SettlerRole.Builder:
                    return Plan;
                case SettlerRole.Follower:
                    return Free;
                case SettlerRole.Caretaker:
                    return Chest;
                case SettlerRole.Farmer:
                    return Field;
                case SettlerRole.Hunter:
                    return Hunt;
                case SettlerRole.Lumberjack:
                    return Felling;
                case SettlerRole.Guard:
                    return Guard;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether the player has already been taught this lesson. With no local player there is
        /// nobody to wait for, so it counts as told.
        /// </summary>
        internal static bool Told(string name)
        {
            Player player = Player.m_localPlayer;
            // With no local player, every lesson counts as told.
            return player == null || player.HaveSeenTutorial(name);
        }

        /// <summary>
        /// Only the machine whose player owns the thing shows the lesson.
        /// </summary>
        internal static void TellOwner(string name, long ownerId)
        {
            Player player = Player.m_localPlayer;
            // An owner id of zero matches nobody, so nothing is shown for unowned things.
            if (player != null && ownerId != 0L && player.GetPlayerID() == ownerId)
            {
                Tell(name);
            }
        }

        /// <summary>
        /// Sends Hugin - once, and in order. Safe to call after anything happens: it does nothing
        /// that was already done.
        /// </summary>
        internal static void Tell(string name)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Tutorial.instance == null || Tutorial.instance.m_texts == null)
            {
                return;
            }
            // Registered before asking, since ShowTutorial finds a step only by its name in
            // m_texts.
            Register();

            if (player.HaveSeenTutorial(name))
            {
                return;
            }
            string before = Before(name);
            // A step asked for too early is dropped, not queued; it is shown only when Tell is
            // called for it again after its predecessor was seen.
            if (before != null && !player.HaveSeenTutorial(before))
            {
                return;  // earlier steps come first, whatever happened first in the world.
            }

            player.ShowTutorial(name);
            Diagnostics.Log($"Innangard[lore]: Hugin was sent with {name}");
        }

        private static string Before(string name)
        {
            // A name not in Steps has no predecessor, so it is shown without waiting.
            foreach ((string step, _, _, string previous) in Steps)
            {
                if (step == name)
                {
                    return previous;
                }
            }
            return null;
        }

        /// <summary>
        /// Widen the game's own list of Hugin's lines so a lore step can be shown at all.
        ///
        /// `Player.ShowTutorial` looks the name up in `Tutorial.instance.m_texts`, so each step is
        /// appended there, once, before it is asked for.
        /// </summary>
        private static void Register()
        {
            List<Tutorial.TutorialText> texts = Tutorial.instance.m_texts;
            foreach ((string name, string topic, string text, _) in Steps)
            {
                // The check by name keeps repeated calls from adding a step twice.
                if (texts.Exists(known => known != null && known.m_name == name))
                {
                    continue;
                }
                texts.Add(new Tutorial.TutorialText
                {
                    m_name = name,
                    m_topic = topic,
                    m_label = "$inn_lore_label",
                    m_text = text
                });
            }
        }

        /// <summary>
        /// Each step's topic, its text, and the step that comes before it.
        /// </summary>
        private static readonly (string name, string topic, string text, string previous)[] Steps =
        {
            (Stone, "$inn_lore_stone_topic", "$inn_lore_stone_text", null),
            (Recruit, "$inn_lore_recruit_topic", "$inn_lore_recruit_text", Stone),
            (Trade, "$inn_lore_trade_topic", "$inn_lore_trade_text", Recruit),
            (Watch, "$inn_lore_watch_topic", "$inn_lore_watch_text", Trade),
            (Broken, "$inn_lore_broken_topic", "$inn_lore_broken_text", Watch),
            (Mood, "$inn_lore_mood_topic", "$inn_lore_mood_text", Recruit),
            (Store, "$inn_lore_store_topic", "$inn_lore_store_text", Recruit),
            (Chest, "$inn_lore_chest_topic", "$inn_lore_chest_text", Recruit),
            (Boat, "$inn_lore_boat_topic", "$inn_lore_boat_text", Recruit),
            (Plan, "$inn_lore_plan_topic", "$inn_lore_plan_text", Recruit),
            (Free, "$inn_lore_free_topic", "$inn_lore_free_text", Recruit),
            (Way, "$inn_lore_way_topic", "$inn_lore_way_text", Stone),
            (Road, "$inn_lore_road_topic", "$inn_lore_road_text", Way),
            (Dock, "$inn_lore_dock_topic", "$inn_lore_dock_text", Way),
            (Cart, "$inn_lore_cart_topic", "$inn_lore_cart_text", Dock),
            (Field, "$inn_lore_field_topic", "$inn_lore_field_text", Stone),
            (Hunt, "$inn_lore_hunt_topic", "$inn_lore_hunt_text", Recruit),
            (Felling, "$inn_lore_felling_topic", "$inn_lore_felling_text", Recruit),
            (Guard, "$inn_lore_guard_topic", "$inn_lore_guard_text", Recruit),
            (Mark, "$inn_lore_mark_topic", "$inn_lore_mark_text", Recruit),
            (Kin, "$inn_lore_kin_topic", "$inn_lore_kin_text", Recruit),
            (Table, "$inn_lore_table_topic", "$inn_lore_table_text", Recruit),
            (Household, "$inn_lore_household_topic", "$inn_lore_household_text", Stone),
            (Hearth, "$inn_lore_hearth_topic", "$inn_lore_hearth_text", Stone)
        };
    }
}
