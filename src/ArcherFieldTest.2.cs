/*
 * Spawns a settler named "Archer test" beside the local player and homes it at the nearest
 * Frithstone. It arms the settler with a bow and arrows, makes it an aggressive ranged follower,
 * then spawns a named creature ahead of it and watches the fight for a given time. Run checks the
 * world and the single-run flag, then starts Watch as a coroutine on the plugin. Watch sets that
 * flag, turns on debug logging, and puts both back in its finally block. Every tenth of a second
 * it reads the AI's private last-combat-branch field and tallies time per branch, bow draws, turns
 * out of backing off and closest distance, printing progress every two seconds and one result line
 * at the end.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Innangard.Trade;

namespace Innangard
{
    // An archer against a creature, on demand and with everything needed to put it in the chronicle.
    // Needs a test world - the archer is homed at the nearest Frithstone. Counts what cannot be seen from
    // the outside: arrows used, and where the archer spent its time by branch.
    internal static class ArcherFieldTest
    {
        /// <summary>
        /// The only way the test's settler is recognised, both when clearing old ones and when
        /// finding the new one.
        /// </summary>
        private const string ArcherName = "Archer test";
        /// <summary>
        /// Reads a private string field on SettlerAI; a null read is counted under "none".
        /// </summary>
        private static readonly AccessTools.FieldRef<SettlerAI, string> LastBranch =
            AccessTools.FieldRefAccess<SettlerAI, string>("_lastCombatBranch");
        /// <summary>
        /// Set by Watch and cleared in its finally, so Run turns away a second test while one is
        /// going.
        /// </summary>
        private static bool _running;

        /// <summary>
        /// The console line only appears when there is a console; the log line is written either
        /// way.
        /// </summary>
        private static void Say(string line)
        {
            Console.instance?.Print(line);
            Jotunn.Logger.LogInfo("Innangard[archertest]: " + line);
        }

        internal static void Run(string creature, float seconds)
        {
            // With no ZNet the name is empty, which holds no "test" and is not "Innangard", so the
            // run is refused.
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : string.Empty;
            // The "test" match is a case-insensitive substring, so "MyTestWorld" passes;
            // "Innangard" must match whole.
            if (world.IndexOf("test", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                !string.Equals(world, "Innangard", System.StringComparison.OrdinalIgnoreCase))
            {
                Say("archer: only in a test world (this is '" + world + "')");
                return;
            }
            // StartCoroutine runs Watch up to its first yield at once, so _running is already set
            // when Run returns.
            if (_running || Player.m_localPlayer == null || InnangardPlugin.Instance == null)
            {
                Say("archer: already running, or no player");
                return;
            }
            ((UnityEngine.MonoBehaviour)InnangardPlugin.Instance).StartCoroutine(Watch(creature, seconds));
        }

        private static SettlerController FindArcher()
        {
            foreach (var s in SettlerController.Instances)
            {
                // The first valid settler with the name wins if there are several.
                if (s != null && s.Valid && s.PanelName == ArcherName) return s;
            }
            return null;
        }

        /// <summary>
        /// Distance is on the ground plane only, and on a tie the stone found first is kept; null
        /// when no stone is loaded.
        /// </summary>
        private static Frithstone NearestStone(Vector3 at)
        {
            Frithstone best = null;
            var bestDistance = float.MaxValue;
            foreach (var stone in UnityEngine.Object.FindObjectsByType<Frithstone>(FindObjectsSortMode.None))
            {
                var d = Utils.DistanceXZ(stone.transform.position, at);
                if (d >= bestDistance)
                {
                    continue;
                }
                bestDistance = d;
                best = stone;
            }
            return best;
        }

        private static System.Collections.IEnumerator Watch(string creature, float seconds)
        {
            _running = true;
            // Kept so the finally block can put the setting back as it was.
            var verboseWas = InnConfig.DebugLog != null && InnConfig.DebugLog.Value;
            try
            {
                var player = Player.m_localPlayer;
                // Walks a copy, so the live list can change while old archers are destroyed.
                foreach (var old in new List<SettlerController>(SettlerController.Instances))
                {
                    // Only archers this client owns can be destroyed from here; others are left.
                    if (old != null && old.Valid && old.PanelName == ArcherName &&
                        old._nview != null && old._nview.IsValid() && old._nview.IsOwner())
                    {
                        old._nview.Destroy();
                    }
                }
                // Give it a moment to go.
                yield return new WaitForSeconds(1.0f);

                SettlerController archer = null;
                var stone = NearestStone(player.transform.position);
                GameObject settlerPrefab = ZNetScene.instance.GetPrefab("Innangard_Settler");
                if (stone == null || settlerPrefab == null)
                {
                    Say("archer: no Frithstone loaded nearby, or no settler prefab");
                    yield break;
                }
                // Three metres to the player's right and a metre up.
                var at = player.transform.position + player.transform.right * 3f + Vector3.up;
                ZDO zdo = UnityEngine.Object.Instantiate(settlerPrefab, at, Quaternion.identity)
                              .GetComponent<ZNetView>().GetZDO();
                // Falls back to the player's id when the stone's owner id is 0.
                zdo.Set("inn_owner", stone.OwnerId != 0L ? stone.OwnerId : player.GetPlayerID());
                zdo.Set("inn_home", stone.transform.position);
                zdo.Set("inn_name", ArcherName);
                zdo.Set("inn_role", 3);
                float waited = 0f;
                // The assignment in the condition both tests and keeps the archer: at most 20
                // half-second polls, about ten seconds.
                while (waited < 10f && (archer = FindArcher()) == null)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                if (archer == null)
                {
                    Say("archer: the settler did not come up");
                    yield break;
                }
                Say("archer: took on 'Archer test' at " + Innangard.Trade.SettlementName.Of(stone));
                // A few frames for its first tick: it unequips what it has before it can be told a
                // kit. Equipping a bow first is silently undone by that tick, which is not what this
                // watches.
                yield return new WaitForSeconds(1.0f);
                var pack = archer._inv;
                // A copy again, because items are removed from the inventory inside the loop.
                foreach (var item in new List<ItemDrop.ItemData>(pack.GetAllItems()))
                {
                    if (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                    {
                        // Unequipped before removal, and without equip effects.
                        archer._body.UnequipItem(item, triggerEquipEffects: false);
                        pack.RemoveItem(item);
                    }
                }
                Give(pack, "Bow", 1);
                Give(pack, "ArrowWood", 100);
                // The role is asked for first and given a second before the weapon mode and
                // follower orders, which go through archer.Follower.
                archer.RequestRole(SettlerRole.Follower);
                yield return new WaitForSeconds(1.0f);
                archer.RequestWeaponMode(WeaponMode.Ranged);
                archer.Follower.RequestFollowerCombatMode(FollowerCombatMode.Aggressive);
                archer.Follower.RequestFollowerCommand(player, FollowerCommand.FollowMe);
                // Full health, so every run starts the archer alike.
                archer._body.SetHealth(archer._body.GetMaxHealth());
                yield return new WaitForSeconds(3.0f);
                // Three seconds on, the bow must be found; without it the run ends before any
                // creature is spawned.
                var bow = archer.FindBow();
                if (bow == null)
                {
                    Say("archer: has no bow after being given one");
                    yield break;
                }

                // Verbose from here on: this run is about what the archer did, decision by decision.
                if (InnConfig.DebugLog != null) InnConfig.DebugLog.Value = true;
                // The creature argument is a prefab name in ZNetScene.
                GameObject prefab = ZNetScene.instance.GetPrefab(creature);
                if (prefab == null)
                {
                    Say("archer: no creature called '" + creature + "'");
                    yield break;
                }
                var origin = archer._body.transform.position;
                // Twenty metres along the player's facing, measured from the archer, not from the
                // player.
                var spawnAt = origin + player.transform.forward * 20f;
                // When no solid ground is found the spawn keeps the archer's height.
                if (ZoneSystem.instance.GetSolidHeight(spawnAt, out var groundY))
                {
                    spawnAt.y = groundY + 0.5f;
                }
                var enemyGo = UnityEngine.Object.Instantiate(prefab, spawnAt, Quaternion.identity);
                var enemy = enemyGo.GetComponent<Character>();
                var enemyAi = enemyGo.GetComponent<MonsterAI>();
                // Creatures without MonsterAI are placed but not set on the archer.
                if (enemyAi != null)
                {
                    enemyAi.SetTarget(archer._body);
                    enemyAi.SetAlerted(true);
                }
                // Arrows used is always worked out as this count minus the current one.
                var arrowsAtStart = archer.AmmoCount(bow);
                Say($"archer: '{creature}' put {Utils.DistanceXZ(spawnAt, origin):0}m from the archer; " +
                    $"{arrowsAtStart} arrows; " +
                    $"weapon mode {archer.CurrentWeaponMode}, role {archer.Role}; watching {seconds:0}s");

                string lastBranch = null;
                var branchChanges = 0;
                // Counts how often the branch left "giving ground"; "giving ground", "attack",
                // "giving ground", "attack" gives 2.
                var turnsToShoot = 0;
                var backingOff = 0f;
                var closest = float.MaxValue;
                var draws = 0;
                // Draws are counted on the rising edge, so one draw spanning several samples
                // counts once.
                var wasDrawing = false;
                var enemyHealthAtStart = enemy.GetHealth();
                var started = Time.time;
                var nextLine = 0f;
                var timeIn = new Dictionary<string, float>();
                // Ends at time-up, or when the enemy is gone or dead, or the archer is invalid or
                // dead.
                while (Time.time - started < seconds && enemy != null && !enemy.IsDead() && archer.Valid &&
                       !archer._body.IsDead())
                {
                    yield return new WaitForSeconds(0.1f);
                    // Checked again after the wait, since either side can be destroyed during it.
                    if (enemy == null || !archer.Valid) break;
                    var branch = LastBranch(archer._ai) ?? "none";
                    // Each sample adds a flat 0.1s, so 30 samples in one branch read as 3.0s,
                    // whatever the frames really took.
                    timeIn[branch] = timeIn.TryGetValue(branch, out var t0) ? t0 + 0.1f : 0.1f;
                    if (branch != lastBranch)
                    {
                        branchChanges++;
                        if (lastBranch == "giving ground" && branch != "giving ground") turnsToShoot++;
                        lastBranch = branch;
                    }
                    if (branch == "giving ground") backingOff += 0.1f;
                    var isDrawing = archer._body.IsDrawingBow() || archer._body.InAttack();
                    if (isDrawing && !wasDrawing) draws++;
                    wasDrawing = isDrawing;
                    // Full 3D distance, unlike the ground-plane distance in the opening line.
                    var distance = Vector3.Distance(archer._body.transform.position, enemy.transform.position);
                    closest = Mathf.Min(closest, distance);
                    // nextLine starts at 0, so the first sample prints straight away.
                    if (Time.time >= nextLine)
                    {
                        nextLine = Time.time + 2f;
                        Say($"archer: t={Time.time - started:0.0}s dist={distance:0.0}m branch={branch} " +
                            $"arrows used={arrowsAtStart - archer.AmmoCount(bow)} " +
                            $"enemy hp={enemy.GetHealth():0}/{enemy.GetMaxHealth():0} " +
                            $"archer hp={archer._body.GetHealth():0}");
                    }
                }
                var elapsed = Time.time - started;
                // An enemy that has been destroyed counts as killed.
                var killed = enemy == null || enemy.IsDead();
                var arrowsUsed = arrowsAtStart - archer.AmmoCount(bow);
                var breakdown = new List<string>();
                foreach (var kv in timeIn) breakdown.Add($"{kv.Key} {kv.Value:0.0}s");
                // A kill counts the whole starting health as damage, since the enemy may no longer
                // exist to be asked.
                var damageDone = killed ? enemyHealthAtStart : enemyHealthAtStart - enemy.GetHealth();
                // An archer that is no longer valid counts as dead.
                var archerDied = !archer.Valid || archer._body.IsDead();
                Say($"archer: RESULT {(killed ? "killed" : "not killed")} the {creature} in {elapsed:0.0}s; " +
                    $"draws {draws}; damage dealt {damageDone:0}; " +
                    $"archer {(archerDied ? "DIED" : "alive")}; arrows gone {arrowsUsed} (all of them if it died); " +
                    $"branch changes {branchChanges}; turned from backing off {turnsToShoot} times; " +
                    $"backing off {backingOff:0.0}s; closest {closest:0.0}m; " +
                    $"archer hp {(archer.Valid ? archer._body.GetHealth() : 0f):0}; " +
                    "time by branch: " + string.Join(", ", breakdown));
                // A surviving enemy is removed when this client owns it, so the next run starts
                // clear.
                if (!killed && enemy != null)
                {
                    var enemyNet = enemy.GetComponent<ZNetView>();
                    if (enemyNet != null && enemyNet.IsValid() && enemyNet.IsOwner()) enemyNet.Destroy();
                }
            }
            finally
            {
                // Runs on every yield break and at the normal end, so logging goes back to how it
                // was.
                if (InnConfig.DebugLog != null) InnConfig.DebugLog.Value = verboseWas;
                _running = false;
            }
        }

        /// <summary>
        /// Adds the amount in stacks no bigger than the item's max stack: 100 arrows with a max of
        /// 50 go in as two stacks of 50.
        /// </summary>
        private static void Give(Inventory pack, string prefabName, int amount)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Say("archer: no item called " + prefabName);
                return;
            }
            // At least 1, so a zero max stack cannot leave the loop adding empty stacks forever.
            var maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                var item = drop.m_itemData.Clone();
                // Each clone is tied to the prefab it came from.
                item.m_dropPrefab = prefab;
                item.m_stack = Mathf.Min(maxStack, amount);
                amount -= item.m_stack;
                pack.AddItem(item);
            }
        }
    }
}
