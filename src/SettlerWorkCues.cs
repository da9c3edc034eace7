using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // Shows the work in progress: a settler gestures at what it works, a chest
    // it opens plays its own effect, a station it crafts at plays its crafting
    // effects, and now and then it says a line about its trade.
    //   Only the owner of the settler decides; one RPC carries a small code to
    //   everybody, and each nearby client makes the effect itself.
    internal sealed class SettlerWorkCues
    {
        // Static and per-list, answered once: whether a list holds a network prefab.
        private static readonly Dictionary<EffectList, bool> NetworkedLists = new Dictionary<EffectList, bool>();

        // The number is the code sent over the RPC.
        internal enum Fx : int { CraftBegin = 1, CraftDone = 2, RepairDone = 3, ChestOpen = 4 }
        internal const string Rpc = "inn_WorkFx";

        /// <summary>
        /// Clients farther than this, measured flat across the ground, from the object make no
        /// effect.
        /// </summary>
        private const float HearEffects = 40f;
        /// <summary>
        /// Seconds before the same chest may be knocked again; a different chest is not held back.
        /// </summary>
        private const float ChestAgain = 3f;
        /// <summary>
        /// The settler must stand within this flat distance of the chest, or the knock is skipped.
        /// </summary>
        private const float AtChestWithin = 3.5f;

        // A line now and then, to cover the labour.
        private const float WorkLineGapMin = 120f, WorkLineGapMax = 240f;
        /// <summary>
        /// Each call that passes every other check says a line only half the time.
        /// </summary>
        private const float WorkLineChance = 0.5f;
        private readonly SettlerController _s;
        private float _nextWorkLine;
        private Container _lastChest;
        private float _nextGesture;
        private float _nextLog;
        /// <summary>
        /// Far in the past, so the first chest is never held back by ChestAgain.
        /// </summary>
        private float _lastChestAt = -999f;
        private static readonly Dictionary<SettlerRole, string> Prefixes =
            new Dictionary<SettlerRole, string>
            {
                { SettlerRole.Lumberjack, "$inn_line_work_lumberjack_" }, { SettlerRole.Miner, "$inn_line_work_miner_" },
                { SettlerRole.Builder, "$inn_line_work_builder_" }, { SettlerRole.Cook, "$inn_line_work_cook_" },
                { SettlerRole.Smith, "$inn_line_work_smith_" }, { SettlerRole.Farmer, "$inn_line_work_farmer_" },
                { SettlerRole.Forager, "$inn_line_work_forager_" }, { SettlerRole.Hunter, "$inn_line_work_hunter_" },
                { SettlerRole.Fisherman, "$inn_line_work_fisherman_" }, { SettlerRole.Caretaker, "$inn_line_work_caretaker_" },
                { SettlerRole.Guard, "$inn_line_work_guard_" },
            };

        internal SettlerWorkCues(SettlerController settler)
        {
            _s = settler;
            // The first line comes 20 to 90 seconds after creation, sooner than the usual 120 to
            // 240 second gap.
            _nextWorkLine = Time.time + Random.Range(20f, 90f);
        }

        // One gesture at a time, made where the settler commits to the work,
        // only by the owner and only while the settler is watched.
        internal void Gesture(string where)
        {
            float now = Time.time;
            if (now < _nextGesture) return;
            if (!_s.Valid || !_s._nview.IsOwner()) return;
            bool watched = SettlerSimulation.Watched(_s);
            if (!watched) return;
            // At most one gesture a second; AtChest sets the same gate after its own gesture.
            _nextGesture = now + 1f;
            _s.PlayInteractionGesture();
            Note("gesture at " + where);
        }

        // At a chest: turn to it and give it one knock — the lid's own effect,
        // seen by whoever is near.
        internal void AtChest(Container chest)
        {
            if (chest == null || !_s.Valid || !_s._nview.IsOwner()) return;
            float now = Time.time;
            if (chest == _lastChest && now - _lastChestAt < ChestAgain) return;
            if (Utils.DistanceXZ(chest.transform.position, _s.Position) > AtChestWithin) return;
            if (!SettlerSimulation.Watched(_s)) return;
            // Recorded only after the distance and watch checks pass, so a failed try starts no
            // cooldown.
            _lastChest = chest; _lastChestAt = now;
            _s.FaceTowards(chest.transform.position);
            _s.PlayInteractionGesture();
            _nextGesture = now + 1f;
            Effect(chest, Fx.ChestOpen);
        }

        // Ask everybody to make one effect at one networked object.
        internal void Effect(Component at, Fx fx)
        {
            if (at == null || !_s.Valid || !_s._nview.IsOwner()) return;   // one maker, never two
            if (!SettlerSimulation.Watched(_s)) return;
            // Looked up in the parents so a child component still finds the object's view; only
            // its ZDO id crosses the network.
            ZNetView net = at.GetComponentInParent<ZNetView>();
            if (net == null || !net.IsValid()) return;
            // Sent to everybody with the owner included; RPC_WorkFx relies on the owner receiving
            // it for networked lists.
            _s._nview.InvokeRPC(ZNetView.Everybody, Rpc, net.GetZDO().m_uid, (int)fx);
            Note(string.Format("{0} at {1}", fx, at.name));
        }

        // Whether a list holds a network prefab (a ZNetView). Such an effect is
        // replicated by the game itself, so only the owner makes it.
        // (NetworkedLists above is the cache of that answer.)
        private static bool Networked(EffectList list)
        {
            bool cached;
            // The cache is static, keyed by list instance and never cleared; a false answer is
            // kept too, so each list is scanned once.
            if (NetworkedLists.TryGetValue(list, out cached)) return cached;
            bool found = false;
            var effects = list.m_effectPrefabs;
            if (effects != null) foreach (var effectData in effects)
                if (effectData != null && effectData.m_prefab != null
                    && effectData.m_prefab.GetComponent<ZNetView>() != null) { found = true; break; }
            NetworkedLists[list] = found;
            return found;
        }

        // One line about the work, said at most rarely and only when the
        // settler is free to say it.
        internal bool Line(SettlerRole trade, string moment)
        {
            float now = Time.time;
            string prefix;
            // Cheap checks come first. The random draw happens only when the rest pass.
            // SayWorkOrBattle is last because it speaks. On any false the gap is not reset, so a
            // later call may try again.
            if (now < _nextWorkLine
                || !SettlerWorkCues.Prefixes.TryGetValue(trade, out prefix)
                || !_s.Valid || !_s._nview.IsOwner() || !SettlerSimulation.Watched(_s)
                || Random.value > WorkLineChance
                || !_s.Emotes.SayWorkOrBattle(prefix, 2, 0f, 20f, null))
                return false;
            // The next line waits 120 to 240 seconds, and only after one was actually said.
            _nextWorkLine = now + Random.Range(WorkLineGapMin, WorkLineGapMax);
            Diagnostics.Log($"Innangard[work]: {_s.PanelName} work line ({trade}, {moment})");
            return true;
        }

        // The receiving half: every nearby client makes its own copy.
        internal void RPC_WorkFx(long sender, ZDOID where, int fx)
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZNetScene.instance == null) return;
            // Null when the object is not loaded on this client; then nothing is made.
            GameObject obj = ZNetScene.instance.FindInstance(where);
            if (obj == null || Utils.DistanceXZ(obj.transform.position, me.transform.position)
                > HearEffects) return;
            EffectList list = null;
            // An unknown code leaves the list null and makes nothing.
            switch ((Fx)fx)
            {
                case Fx.CraftBegin: list = obj.GetComponentInChildren<CraftingStation>()?.m_craftItemEffects; break;
                case Fx.CraftDone: list = obj.GetComponentInChildren<CraftingStation>()?.m_craftItemDoneEffects; break;
                case Fx.RepairDone: list = obj.GetComponentInChildren<CraftingStation>()?.m_repairItemDoneEffects; break;
                case Fx.ChestOpen: list = obj.GetComponentInChildren<Container>()?.m_openEffects; break;
            }
            if (list == null) return;
            // A networked prefab spreads by itself, so only the owner creates it; lists without
            // one are created by every nearby client.
            if (Networked(list) && (!_s.Valid || !_s._nview.IsOwner()))   // the ZDO came in a packet already
                return;
            list.Create(obj.transform.position, obj.transform.rotation);
        }

        // A diagnostics note, at most every few seconds.
        private void Note(string what)
        {
            // Notes inside the four-second gap are dropped, not queued.
            if (!Diagnostics.Enabled || Time.time < _nextLog) return;
            _nextLog = Time.time + 4f;
            Diagnostics.Log($"Innangard[work]: {_s.PanelName} {what}");
        }
    }
}
