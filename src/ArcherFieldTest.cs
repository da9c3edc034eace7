/*
 * Runs a scripted bow fight in a test world and reports how a ranged settler behaved. Run checks
 * the world name and the shared _running flag, then starts Watch as a coroutine on the plugin.
 * Watch clears any earlier test archer, spawns a settler bound to the nearest Frithstone, and
 * waits for its controller to appear. It then swaps his gear for a bow and arrows, gives follower
 * orders, and spawns an alerted creature. Each 0.1 s step records the AI's combat branch, read
 * through the LastBranch field accessor, with periodic log lines and a final summary; debug
 * logging is forced on during the fight and restored in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    // A test-world check of a ranged settler: a real settler is spawned beside the player with a bow and
    // arrows, set to follow in ranged, aggressive mode, and a creature is spawned twenty metres ahead and
    // alerted to him. The fight is logged as it goes and summed up at the end.
    internal static class ArcherFieldTest
    {
        private const string ArcherName = "Archer test";

        /// <summary>
        /// Set when Watch starts and cleared in its finally. Run refuses to start while it is true,
        /// so only one fight runs at a time.
        /// </summary>
        private static bool _running;

        /// <summary>
        /// Writes to the in-game console when there is one, and always to the mod log.
        /// </summary>
        private static void Say(string line)
        {
            Console.instance?.Print(line);
            Jotunn.Logger.LogInfo($"Innangard[archertest]: {line}");
        }

        internal static void Run(string creature, float seconds)
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : string.Empty;
            // Accepts any world whose name contains "test" in any case, such as "MyTestWorld", or
            // one named exactly Innangard. With no network instance the name is empty, so the run
            // is refused.
            if (world.IndexOf("test", StringComparison.OrdinalIgnoreCase) < 0
                && !string.Equals(world, "Innangard", StringComparison.OrdinalIgnoreCase))
            { Say($"archer: only in a test world (this is '{world}')"); return; }
            if (_running || Player.m_localPlayer == null || InnangardPlugin.Instance == null)
            { Say("archer: already running, or no player"); return; }
            InnangardPlugin.Instance.StartCoroutine(Watch(creature, seconds));
        }

        /// <summary>
        /// Matches by panel name and returns the first valid controller, or null until the newly
        /// spawned settler has registered.
        /// </summary>
        private static SettlerController FindArcher()
        {
            foreach (SettlerController s in SettlerController.Instances)
                if (s != null && s.Valid && s.PanelName == ArcherName) return s;
            return null;
        }

        /// <summary>
        /// Compares only horizontal distance, so height is ignored. Returns null when no Frithstone
        /// is loaded.
        /// </summary>
        private static Frithstone NearestStone(Vector3 at)
        {
            Frithstone best = null;
            float bestD = float.MaxValue;
            foreach (Frithstone f in UnityEngine.Object.FindObjectsByType<Frithstone>(FindObjectsSortMode.None))
            {
                float d = Utils.DistanceXZ(f.transform.position, at);
                if (d < bestD) { bestD = d; best = f; }
            }
            return best;
        }

        private static IEnumerator Watch(string creature, float seconds)
        {
            _running = true;
            bool verboseWas = InnConfig.DebugLog != null && InnConfig.DebugLog.Value;
            try
            {
                Player player = Player.m_localPlayer;
                // Works on a copy of the instance list while destroying. Only archers left from an
                // earlier run whose view this peer owns are removed.
                foreach (SettlerController s in new List<SettlerController>(SettlerController.Instances))
                    if (s != null && s.Valid && s.PanelName == ArcherName && s._nview != null && s._nview.IsValid() && s._nview.IsOwner())
                        s._nview.Destroy();
                // The pause lets those removals land before FindArcher searches by the same name,
                // so it does not pick up the old archer.
                yield return new WaitForSeconds(1f);

                SettlerController archer = null;
                Frithstone stone = NearestStone(player.transform.position);
                GameObject prefab = ZNetScene.instance.GetPrefab("Innangard_Settler");
                if (stone == null || prefab == null) { Say("archer: no Frithstone loaded nearby, or no settler prefab"); yield break; }

                // Three metres to the player's right and one metre up.
                Vector3 spawnAt = player.transform.position + player.transform.right * 3f + Vector3.up;
                ZDO z = UnityEngine.Object.Instantiate(prefab, spawnAt, Quaternion.identity)
                    .GetComponent<ZNetView>().GetZDO();
                // Falls back to the player's ID when the stone's owner is 0.
                z.Set("inn_owner", stone.OwnerId != 0 ? stone.OwnerId : player.GetPlayerID());
                z.Set("inn_home", stone.transform.position);
                z.Set("inn_name", ArcherName);
                z.Set("inn_role", (int)SettlerRole.Hunter);

                float waited = 0f;
                // Polls every half second for up to 10 s, at most 20 tries. The assignment inside
                // the condition leaves archer set for the check below.
                while (waited < 10f && (archer = FindArcher()) == null)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                if (archer == null) { Say("archer: the settler did not come up"); yield break; }
                Say($"archer: took on '{ArcherName}' at {Innangard.Trade.SettlementName.Of(stone)}");
                yield return new WaitForSeconds(1f);

                // Whatever weapons and ammo he came with are taken off him, so the bow and arrows below are all
                // he has.
                Inventory pack = archer._inv;
                // Iterates a copy because items are removed inside the loop. Each item is
                // unequipped before it is taken out of the pack.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(pack.GetAllItems()))
                    if (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                    { archer._body.UnequipItem(item, triggerEquipEffects: false); pack.RemoveItem(item); }
                Give(pack, "Bow", 1);
                Give(pack, "ArrowWood", 100);

                // The role is requested first, and the weapon mode and follower orders only after
                // a one-second wait.
                archer.RequestRole(SettlerRole.Follower);
                yield return new WaitForSeconds(1f);
                archer.RequestWeaponMode(WeaponMode.Ranged);
                archer.Follower.RequestFollowerCombatMode(FollowerCombatMode.Aggressive);
                archer.Follower.RequestFollowerCommand(player, FollowerCommand.FollowMe);
                // Full health at the start keeps earlier damage out of the result.
                archer._body.SetHealth(archer._body.GetMaxHealth());
                yield return new WaitForSeconds(3f);

                ItemDrop.ItemData bow = archer.FindBow();
                if (bow == null) { Say("archer: has no bow after being given one"); yield break; }
                // Debug logging is switched on only once the bow check passes; finally puts back
                // verboseWas.
                if (InnConfig.DebugLog != null) InnConfig.DebugLog.Value = true;

                GameObject creaturePrefab = ZNetScene.instance.GetPrefab(creature);
                if (creaturePrefab == null) { Say($"archer: no creature called '{creature}'"); yield break; }
                Vector3 archerAt = archer._body.transform.position;
                // Twenty metres along the player's facing, measured from the archer. It is dropped
                // to half a metre above solid ground when the ground is found, otherwise it keeps
                // the archer's height.
                Vector3 spawnSpot = archerAt + player.transform.forward * 20f;
                if (ZoneSystem.instance.GetSolidHeight(spawnSpot, out float groundY)) spawnSpot.y = groundY + 0.5f;

                GameObject thing = UnityEngine.Object.Instantiate(creaturePrefab, spawnSpot, Quaternion.identity);
                Character enemy = thing.GetComponent<Character>();
                // Alerted and set on the archer, so the fight starts at once.
                MonsterAI brain = thing.GetComponent<MonsterAI>();
                if (brain != null) { brain.SetTarget(archer._body); brain.SetAlerted(true); }

                // Baseline for arrows used. Later counts subtract the current ammo from it.
                int arrowsAtStart = archer.AmmoCount(bow);
                Say($"archer: '{creature}' put {Utils.DistanceXZ(spawnSpot, archerAt):0}m from the archer; {arrowsAtStart} arrows; " +
                    $"weapon mode {archer.CurrentWeaponMode}, role {archer.Role}; watching {seconds:0}s");

                string lastBranch = null;
                int branchChanges = 0, turnsToShoot = 0;
                float backingOff = 0f;
                float closest = float.MaxValue;
                int draws = 0;
                bool wasDrawing = false;
                float enemyHealthAtStart = enemy.GetHealth();
                float started = Time.time;
                float nextLine = 0f;
                Dictionary<string, float> timeIn = new Dictionary<string, float>();

                // The fight ends on timeout, a dead or destroyed enemy, or an invalid or dead
                // archer.
                while (Time.time - started < seconds && enemy != null && !enemy.IsDead() && archer.Valid && !archer._body.IsDead())
                {
                    yield return new WaitForSeconds(0.1f);
                    // Rechecked after the wait because the enemy or archer can vanish during it.
                    if (enemy == null || !archer.Valid) break;

                    // A null branch is counted as "none". Each sample adds 0.1 s to its branch's
                    // total.
                    string branch = LastBranch(archer._ai) ?? "none";
                    timeIn.TryGetValue(branch, out float had);
                    timeIn[branch] = had + 0.1f;
                    if (branch != lastBranch)
                    {
                        branchChanges++;
                        // Counts each move out of "giving ground" into any other branch. For
                        // example, giving ground, then shooting, then giving ground, then none
                        // counts 2.
                        if (lastBranch == "giving ground" && branch != "giving ground") turnsToShoot++;
                        lastBranch = branch;
                    }
                    if (branch == "giving ground") backingOff += 0.1f;
                    bool drawing = archer._body.IsDrawingBow() || archer._body.InAttack();
                    // Counts rising edges only: a draw held across several samples counts once.
                    if (drawing && !wasDrawing) draws++;
                    wasDrawing = drawing;

                    float dist = Vector3.Distance(archer._body.transform.position, enemy.transform.position);
                    closest = Mathf.Min(closest, dist);

                    // nextLine starts at 0, so the first sample logs at once and later ones every
                    // 2 s.
                    if (Time.time >= nextLine)
                    {
                        nextLine = Time.time + 2f;
                        Say($"archer: t={Time.time - started:0.0}s dist={dist:0.0}m branch={branch} " +
                            $"arrows used={arrowsAtStart - archer.AmmoCount(bow)} " +
                            $"enemy hp={enemy.GetHealth():0}/{enemy.GetMaxHealth():0} archer hp={archer._body.GetHealth():0}");
                    }
                }

                float ran = Time.time - started;
                bool dead = enemy == null || enemy.IsDead();
                int arrowsGone = arrowsAtStart - archer.AmmoCount(bow);
                List<string> totals = new List<string>();
                foreach (KeyValuePair<string, float> kv in timeIn) totals.Add($"{kv.Key} {kv.Value:0.0}s");
                // A killed enemy is credited with its full starting health. Otherwise the damage
                // is the drop, for example 100 to 40 gives 60.
                float damageDealt = dead ? enemyHealthAtStart : enemyHealthAtStart - enemy.GetHealth();
                bool archerDied = !archer.Valid || archer._body.IsDead();
                // Reported as 0 when the archer is no longer valid.
                float archerHealthAtEnd = archer.Valid ? archer._body.GetHealth() : 0f;

                Say($"archer: RESULT {(dead ? "killed" : "not killed")} the {creature} in {ran:0.0}s; draws {draws}; damage dealt {damageDealt:0}; " +
                    $"archer {(archerDied ? "DIED" : "alive")}; arrows gone {arrowsGone} (all of them if it died); " +
                    $"branch changes {branchChanges}; turned from backing off {turnsToShoot} times; " +
                    $"backing off {backingOff:0.0}s; closest {closest:0.0}m; archer hp {archerHealthAtEnd:0}; " +
                    "time by branch: " + string.Join(", ", totals));

                // A surviving creature is removed, but only if this peer owns it.
                if (!dead && enemy != null)
                {
                    ZNetView nv = enemy.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && nv.IsOwner()) nv.Destroy();
                }
            }
            finally
            {
                // Runs on every exit, including the early yield breaks, so the setting and the run
                // flag are always reset.
                if (InnConfig.DebugLog != null) InnConfig.DebugLog.Value = verboseWas;
                _running = false;
            }
        }

        /// <summary>
        /// Splits amount into stacks no larger than the item's maximum stack. For example, 100
        /// arrows with a maximum of 50 become two stacks of 50. Max(1, …) keeps a zero maximum from
        /// looping forever.
        /// </summary>
        private static void Give(Inventory pack, string prefabName, int amount)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null) { Say($"archer: no item called {prefabName}"); return; }
            int stackSize = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                ItemDrop.ItemData stack = drop.m_itemData.Clone();
                stack.m_dropPrefab = item;
                stack.m_stack = Mathf.Min(stackSize, amount);
                amount -= stack.m_stack;
                pack.AddItem(stack);
            }
        }

        /// <summary>
        /// Accessor for SettlerAI's private _lastCombatBranch, which Watch reads each step to
        /// follow the AI's combat choice.
        /// </summary>
        private static readonly AccessTools.FieldRef<SettlerAI, string> LastBranch =
            AccessTools.FieldRefAccess<SettlerAI, string>("_lastCombatBranch");
    }
}
