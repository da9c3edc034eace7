using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The settler's personality: walking, equipping, doing its job and
    /// answering commands. Kept apart from SettlerAI, which is the
    /// character's physical brain inside the game.
    /// </summary>
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Puts on the clothing the settler carries, then the one thing its
        /// role wants in its hands: the job's tool, or a weapon (with ammo
        /// and a shield) for a fighting role.
        /// </summary>
        private void SyncEquipment()
        {
            // No change mid-swing, so the weapon an attack began with stays in hand until it ends.
            // Pieces no longer in the pack come off before anything new goes on.
            if (_inv == null || _body == null || _body.InAttack()) return;
            ReleaseMissingEquipment();

            // Player-given pieces go on last so they win their slot.
            foreach (var item in _inv.GetAllItems().OrderBy(item => GivenByPlayer(item) ? 1 : 0).ToList())
            {
                if (IsLoad(item)) continue;
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Legs:
                    case ItemDrop.ItemData.ItemType.Hands:
                    case ItemDrop.ItemData.ItemType.Shoulder:
                    case ItemDrop.ItemData.ItemType.Utility:
                    case ItemDrop.ItemData.ItemType.Trinket:
                        _body.EquipItem(item, false);
                        break;
                }
            }

            // An alarm or a hostile in sight makes every settler a guard.
            SettlerRole role = SettlementAlertActive || (_ai != null && _ai.HasHostileTarget())
                ? SettlerRole.Guard
                : Role;

            // A rod comes off unless a Fisherman is casting, so it never stays in hand for another
            // task or for a fight.
            if (role != SettlerRole.Fisherman || !_castingLine)
            {
                foreach (var item in _inv.GetAllItems())
                {
                    if (item.m_equipped && IsRod(item))
                    {
                        _body.UnequipItem(item, false);
                    }
                }
            }

            // While the hands are to be kept away, no tool or weapon is taken, but what others see
            // is still brought in line.
            if (Hands.WantAway)
            {
                MatchVisualHandsToRealHands();
                return;
            }

            ItemDrop.ItemData? jobTool;
            switch (role)
            {
                case SettlerRole.Fisherman:
                    jobTool = _castingLine ? FindRod() : null;
                    break;
                case SettlerRole.Lumberjack:
                    jobTool = FindAxe();
                    break;
                case SettlerRole.Miner:
                    jobTool = FindPickaxe();
                    break;
                case SettlerRole.Caretaker:
                case SettlerRole.Builder:
                    jobTool = FindHammer();
                    break;
                case SettlerRole.Farmer:
                    jobTool = ToolInUse ? FindCultivator() : null;
                    break;
                default:
                    jobTool = null;
                    break;
            }

            bool fighter = role == SettlerRole.Guard
                || role == SettlerRole.Follower
                || role == SettlerRole.Hunter;

            // jobTool is only what a worker may keep. The role switch below is what puts a tool in
            // hand.
            if (!fighter)
            {
                // A worker holds its own tool and nothing else of a trade.
                foreach (var held in new[] { _body.m_rightItem, _body.m_leftItem })
                {
                    // Compared by reference, so a second copy of the job's tool that is already
                    // held is still put away.
                    if (held != null && held != jobTool && IsProfessionHeldItem(held))
                    {
                        _body.UnequipItem(held, false);
                        Diagnostics.Log($"Innangard[equip]: {PanelName} put away wrong-hand {held.m_shared.m_name} for {role}");
                    }
                }
            }

            switch (role)
            {
                case SettlerRole.Fisherman:
                    if (_castingLine)
                    {
                        var rod = FindRod();
                        if (rod != null) _body.EquipItem(rod, false);
                    }
                    break;
                case SettlerRole.Lumberjack:
                    {
                        var axe = FindAxe();
                        if (axe != null) _body.EquipItem(axe, false);
                        break;
                    }
                case SettlerRole.Miner:
                    {
                        var pickaxe = FindPickaxe();
                        if (pickaxe != null) _body.EquipItem(pickaxe, false);
                        break;
                    }
                case SettlerRole.Caretaker:
                    {
                        var hammer = FindHammer();
                        if (hammer != null) _body.EquipItem(hammer, false);
                        break;
                    }
                case SettlerRole.Farmer:
                    {
                        var cultivator = ToolInUse ? FindCultivator() : null;
                        if (cultivator != null) _body.EquipItem(cultivator, false);
                        break;
                    }
                case SettlerRole.Guard:
                case SettlerRole.Follower:
                case SettlerRole.Hunter:
                    {
                        foreach (var held in new[] { _body.m_rightItem, _body.m_leftItem })
                        {
                            if (held?.m_shared == null) continue;
                            // Tamed-only items, and trade tools that are not weapons, leave a
                            // fighter's hands before a weapon is chosen.
                            if (held.m_shared.m_tamedOnly || (IsProfessionHeldItem(held) && !IsWeaponType(held)))
                            {
                                _body.UnequipItem(held, false);
                                Diagnostics.Log($"Innangard[equip]: {PanelName} put away {held.m_shared.m_name} - not a weapon for a {role}");
                            }
                        }

                        // EquippedWeapon reads the pack's equipped flag, which can be set while
                        // the body holds nothing. Clearing it here sends the settler through
                        // FindWeapon, which takes the weapon up again.
                        ItemDrop.ItemData? weapon = EquippedWeapon();
                        if (weapon != null && !Holding(weapon))
                        {
                            Diagnostics.Log("Innangard[fight]: " + PanelName + " has " + weapon.m_shared.m_name
                                + " marked equipped in its pack but is not holding it; putting it back in its hand");
                            weapon = null;
                        }

                        // Outside a fight, or with nothing held, the best weapon is picked afresh.
                        // During a fight the held weapon is only swapped by distance: a bow goes
                        // at 5 m or closer and comes back at 9 m or farther, so at 7 m either
                        // weapon stays in hand and a target near one edge cannot flip it on every
                        // pass.
                        if (weapon == null || _ai == null || !_ai.HasHostileTarget())
                        {
                            var best = FindWeapon();
                            if (best != null && best != weapon)
                            {
                                if (!_body.EquipItem(best, false))
                                {
                                    ExplainEquipRefusal(best);
                                }
                                weapon = best;
                            }
                        }
                        else if (CurrentWeaponMode == WeaponMode.Mixed && IsBow(weapon)
                                 && (_ai.HostileTargetDistance <= 5f || MixedPrefersBlade)
                                 && !_ai.ShootingFromWatchPost)
                        {
                            // Close in, a Mixed settler swaps the bow for a blade.
                            var blade = FindMeleeWeapon();
                            if (blade != null)
                            {
                                _body.EquipItem(blade, false);
                                weapon = blade;
                            }
                        }
                        else if ((CurrentWeaponMode == WeaponMode.Mixed || CurrentWeaponMode == WeaponMode.Ranged)
                                 && !IsBow(weapon)
                                 && _ai.HostileTargetDistance >= 9f
                                 && !MixedPrefersBlade)
                        {
                            // Far off, the bow comes back out.
                            var bow = FindBow();
                            if (bow != null && HasAmmoFor(bow) && _body.EquipItem(bow, false))
                            {
                                weapon = bow;
                            }
                        }

                        if (weapon != null && IsBow(weapon))
                        {
                            // Ammunition is matched on the bow's ammo type, first stack in pack
                            // order. Weapons are excluded so that the bow, or another bow, is
                            // never taken as its own ammo.
                            var ammo = _inv.GetAllItems().FirstOrDefault(item => item != null
                                && item != weapon
                                && !IsWeaponType(item)
                                && item.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
                            if (ammo != null) _body.EquipItem(ammo, false);
                        }

                        // A bow counts as two-handed, so it never gets a shield. With no weapon at
                        // all the check is false and a shield is still taken.
                        if (!IsTwoHandedWeapon(weapon))
                        {
                            var shield = _inv.GetAllItems().FirstOrDefault(i =>
                                i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !IsLoad(i));
                            if (shield != null) _body.EquipItem(shield, false);
                        }

                        ReportEmptyHands(weapon);
                        break;
                    }
            }

            // A worker keeps no shield in the off hand.
            if (!fighter && _body.m_leftItem != null
                && _body.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                _body.UnequipItem(_body.m_leftItem, false);
            }

            MatchVisualHandsToRealHands();
        }

        /// <summary>
        /// Redraws the hands other players see from what the settler really
        /// holds, when the two have drifted apart.
        /// </summary>
        private void MatchVisualHandsToRealHands()
        {
            if (!Valid || !_nview.IsOwner()) return;
            VisEquipment vis = _body.m_visEquipment;
            ZDO zdo = _nview.GetZDO();
            if (vis == null || zdo == null) return;

            string right = HandItemName(_body.m_rightItem);
            string left = HandItemName(_body.m_leftItem);
            int leftVariant = _body.m_leftItem != null ? _body.m_leftItem.m_variant : 0;
            bool redrawn = false;

            // Only the owner writes the shared hand state. An item becomes the stable hash of its
            // prefab name, and an empty hand is 0.
            if (zdo.GetInt(ZDOVars.s_rightItem) != HandItemHash(right))
            {
                vis.m_rightItem = HandItemHash(right);
                zdo.Set(ZDOVars.s_rightItem, HandItemHash(right));
                redrawn = true;
            }

            // The left hand also compares its variant, so two shields of one kind but different
            // looks still redraw.
            if (zdo.GetInt(ZDOVars.s_leftItem) != HandItemHash(left)
                || zdo.GetInt(ZDOVars.s_leftItemVariant) != leftVariant)
            {
                vis.m_leftItem = HandItemHash(left);
                vis.m_leftItemVariant = leftVariant;
                zdo.Set(ZDOVars.s_leftItem, HandItemHash(left));
                zdo.Set(ZDOVars.s_leftItemVariant, leftVariant);
                redrawn = true;
            }

            // Redraws may happen every pass, but the log speaks at most once every 10 seconds.
            if (redrawn && Time.time >= _nextHandComplaint)
            {
                _nextHandComplaint = Time.time + 10f;
                Diagnostics.Log("Innangard[equip]: " + PanelName
                    + " was being drawn holding something it is not; hands redrawn as right="
                    + (string.IsNullOrEmpty(right) ? "empty" : right)
                    + " left=" + (string.IsNullOrEmpty(left) ? "empty" : left));
            }
        }

        private static string HandItemName(ItemDrop.ItemData? item)
        {
            if (item == null || item.m_dropPrefab == null) return string.Empty;
            return item.m_dropPrefab.name;
        }

        private static string HandDurability(ItemDrop.ItemData? item)
        {
            if (item?.m_shared == null) return "empty";
            if (!item.m_shared.m_useDurability) return "unbreakable";
            // Rounded to whole numbers: 37.6 of 200 reads "38/200".
            return string.Format("{0:0}/{1:0}", item.m_durability, item.GetMaxDurability());
        }

        private static int HandItemHash(string name)
        {
            return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        }

        /// <summary>
        /// The held item, or another of the same name, is still in the pack.
        /// </summary>
        private bool StillCarries(ItemDrop.ItemData? held)
        {
            if (_inv == null || held?.m_shared == null) return false;
            if (_inv.ContainsItem(held)) return true;
            foreach (var item in _inv.GetAllItems())
            {
                // Matching by name keeps a piece worn when the exact instance left the pack but
                // another of the same name is still there.
                if (item?.m_shared != null && item.m_shared.m_name == held.m_shared.m_name)
                {
                    return true;
                }
            }
            return false;
        }

        private void ReleaseMissingEquipment()
        {
            foreach (var item in EquippedBodyItems())
            {
                if (item != null && !StillCarries(item))
                {
                    _body.UnequipItem(item, false);
                }
            }
        }

        private System.Collections.Generic.IEnumerable<ItemDrop.ItemData> EquippedBodyItems()
        {
            // Entries are null for empty slots. Hidden hands are included so that a stowed item
            // gone from the pack also comes off.
            return new[]
            {
                _body.m_helmetItem, _body.m_chestItem, _body.m_legItem, _body.m_shoulderItem,
                _body.m_utilityItem, _body.m_trinketItem, _body.m_rightItem, _body.m_leftItem,
                _body.m_ammoItem, _body.m_hiddenRightItem, _body.m_hiddenLeftItem
            };
        }

        internal bool ToolInUse
        {
            // The Farmer holds its cultivator only inside this window, which UseToolNow opens for
            // 6 seconds.
            get { return Time.time < _toolInUseUntil; }
        }

        /// <summary>
        /// Takes the tool in hand and marks it as in use for the next six
        /// seconds.
        /// </summary>
        internal void UseToolNow(ItemDrop.ItemData item)
        {
            if (item == null) return;
            _toolInUseUntil = Time.time + ToolInUseSeconds;
            EquipTool(item);
        }

        internal void EquipTool(ItemDrop.ItemData item)
        {
            if (item == null) return;
            // A tool takes the same pair of hands a drawn weapon does: the
            // shield on the arm is put down first or the swing is a punch.
            Hands.TakeInHand("a tool wanted");
            // The shield has been put down by now, so the tool takes both hands.
            _body.EquipItem(item, false);
        }

        /// <summary>
        /// A chosen settler does not wait up to two seconds for the first
        /// idle think to decide whether it is holding anything.
        /// </summary>
        internal void EquipNow()
        {
            if (_inv == null || _body == null) return;
            SyncEquipment();
            // Pushes the next regular sync 2 seconds ahead, since this one has just run.
            _nextEquip = Time.time + EquipInterval;
        }

        /// <summary>
        /// A fishing rod is held to be cast, not to be chopped with.
        /// Keyed on the item's name token.
        /// </summary>
        internal static bool IsRod(ItemDrop.ItemData? item)
        {
            // A rod under any other name token is not recognised.
            return item?.m_shared != null && item.m_shared.m_name == "$item_fishingrod";
        }

        internal ItemDrop.ItemData? FindRod()
        {
            return _inv?.GetAllItems().FirstOrDefault(item => IsRod(item) && !IsLoad(item)
                && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal ItemDrop.ItemData? FindAxe()
        {
            // Broken tools are skipped. Highest tool tier wins, then most chop damage.
            return _inv?.GetAllItems()
                .Where(item => IsAxe(item) && !IsLoad(item) && (!item.m_shared.m_useDurability || item.m_durability > 0f))
                .OrderByDescending(item => item.m_shared.m_toolTier)
                .ThenByDescending(item => item.m_shared.m_damages.m_chop)
                .FirstOrDefault();
        }

        /// <summary>
        /// Only a tool — a battle axe fights and must not be set down to
        /// chop wood behind the player's back.
        /// </summary>
        internal static bool IsAxe(ItemDrop.ItemData? item)
        {
            ItemDrop.ItemData.SharedData? shared = item?.m_shared;
            // Bows, torches and two-handed axes are left out even when they deal chop damage.
            return shared != null
                && shared.m_damages.m_chop > 0f
                && shared.m_skillType == Skills.SkillType.Axes
                && shared.m_itemType != ItemDrop.ItemData.ItemType.Bow
                && shared.m_itemType != ItemDrop.ItemData.ItemType.Torch
                && !IsWarAxe(shared);
        }

        private static bool IsWarAxe(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        internal ItemDrop.ItemData? FindPickaxe()
        {
            // The first item in pack order with pickaxe damage is taken, with no ranking.
            return _inv?.GetAllItems().FirstOrDefault(item => item != null
                && item.m_shared.m_damages.m_pickaxe > 0f
                && !IsLoad(item)
                && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal ItemDrop.ItemData? FindHammer()
        {
            return _inv?.GetAllItems().FirstOrDefault(item => item != null
                && item.m_shared.m_name == "$item_hammer"
                && !IsLoad(item)
                && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal ItemDrop.ItemData? FindCultivator()
        {
            return _inv?.GetAllItems().FirstOrDefault(item => item != null
                && CropCatalog.IsCultivatingTool(item)
                && !IsLoad(item)
                && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal bool HasBrokenCultivator()
        {
            return _inv != null && _inv.GetAllItems().Any(item => item != null
                && CropCatalog.IsCultivatingTool(item)
                && item.m_shared.m_useDurability
                && item.m_durability <= 0f);
        }

        internal void PlayInteractionGesture()
        {
            if (_body?.m_zanim != null)
            {
                _body.m_zanim.SetTrigger("interact");
            }
        }

        internal bool HasBrokenHammer()
        {
            return _inv != null && _inv.GetAllItems().Any(item => item != null
                && item.m_shared.m_name == "$item_hammer"
                && item.m_shared.m_useDurability
                && item.m_durability <= 0f);
        }

        /// <summary>
        /// The weapon to hold. Melee takes a player-given blade, else the
        /// hardest one; every other mode ranks its preferred kind first,
        /// then player-given, then damage.
        /// </summary>
        internal ItemDrop.ItemData? FindWeapon()
        {
            // A work tool counts as a weapon only when UsesTool allows it. An empty pack gives
            // null.
            var weapons = _inv?.GetAllItems()
                .Where(item => IsUsableWeapon(item)
                                 && !IsLoad(item)
                               && (!IsWorkTool(item) || UsesTool(item))).ToList()
                       ?? new System.Collections.Generic.List<ItemDrop.ItemData>();
            if (weapons.Count == 0) return null;
            // In Melee mode a player-given blade wins over stronger loot. If the pack holds only
            // bows, the general ranking below still applies.
            if (CurrentWeaponMode == WeaponMode.Melee)
            {
                // Player-given weapons are still the first choice; when those are
                // absent, the hardest blade is taken.
                var meleeChoice = weapons.FirstOrDefault(item => !IsBow(item) && GivenByPlayer(item))
                                 ?? Hardest(weapons.Where(item => !IsBow(item)));
                if (meleeChoice != null) return meleeChoice;
            }

            // Order: preferred kind, then player-given, then combat damage. In Ranged mode a bow
            // with arrows outranks a sword with more damage.
            return weapons
                .OrderByDescending(WeaponPriority)
                // Favour player-given weapons over heavier looted ones of the
                // same class.
                .ThenByDescending(item => GivenByPlayer(item) ? 1 : 0)
                .ThenByDescending(TotalDamage)
                .FirstOrDefault();
        }

        private static ItemDrop.ItemData? Hardest(System.Collections.Generic.IEnumerable<ItemDrop.ItemData> weapons)
        {
            return weapons.OrderByDescending(TotalDamage).FirstOrDefault();
        }

        private static float TotalDamage(ItemDrop.ItemData weapon)
        {
            return CombatDamage(weapon);
        }

        /// <summary>
        /// The swing's own damage at the item's quality, without its chop and
        /// pickaxe parts. A tamed-only weapon counts for nothing.
        /// </summary>
        internal static float CombatDamage(ItemDrop.ItemData? weapon)
        {
            if (weapon?.m_shared == null || weapon.m_shared.m_tamedOnly) return 0f;
            // Quality below 1 is counted as 1. A weapon dealing 20 slash and 30 chop scores 20.
            var damage = weapon.GetDamage(Mathf.Max(1, weapon.m_quality), 0f);
            return damage.GetTotalDamage()
                   - damage.m_chop
                   - damage.m_pickaxe;
        }

        /// <summary>
        /// Any item of the bow type counts as the ranged weapon.
        /// </summary>
        internal static bool IsBow(ItemDrop.ItemData? item)
        {
            return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        internal bool TryDrawMelee()
        {
            if (_body == null || _inv == null || _body.InAttack()) return false;
            var current = _body.GetCurrentWeapon();
            if (current != null && !IsBow(current)) return false; // blade already out
            var melee = FindMeleeWeapon();
            if (melee == null) return false;
            _body.EquipItem(melee, false);
            // A 20 second latch keeps a Mixed settler on the blade, so the 9 m rule does not hand
            // it the bow again while it backs off.
            if (CurrentWeaponMode == WeaponMode.Mixed) LatchBlade(20f);
            Diagnostics.Log($"Innangard[combat]: {PanelName} drew {melee.m_shared.m_name} with nowhere left to back away to");
            return true;
        }

        /// <summary>
        /// The bow taken up again on a watch post. True if a bow is already
        /// drawn or was drawn now; false if none with ammo could be equipped.
        /// </summary>
        internal bool TryDrawBow()
        {
            if (_body == null || _inv == null || _body.InAttack()) return false;
            var current = _body.GetCurrentWeapon();
            // Any bow already drawn counts, whether or not it has ammo.
            if (current != null && IsBow(current)) return true; // still drawn
            var bow = FindBow();
            if (bow == null || !HasAmmoFor(bow) || !_body.EquipItem(bow, false)) return false;
            Diagnostics.Log($"Innangard[equip]: {PanelName} takes up {bow.m_shared.m_name} again on its watch post");
            return true;
        }

        /// <summary>
        /// A Mixed settler holding a bow draws a blade instead. False keeps
        /// every other mode's old behavior.
        /// </summary>
        internal bool SwapToMeleeNow()
        {
            if (_body == null || _inv == null
                || CurrentWeaponMode != WeaponMode.Mixed
                || _body.InAttack()) return false;
            // An already-drawn blade is a valid close fight, not a cue to begin
            // a weapon change.
            bool bowInHand = _inv.GetAllItems()
                .FirstOrDefault(item => item != null && item.m_equipped && IsBow(item)) != null;
            if (!bowInHand) return false;
            var melee = FindMeleeWeapon();
            if (melee == null) return false;
            _body.EquipItem(melee, false);
            Diagnostics.Log($"Innangard[equip]: {PanelName} drew {melee.m_shared.m_name} with the enemy at close quarters");
            return true;
        }

        /// <summary>
        /// A blade walked in for is not put away by the next read while its
        /// latch runs, or while the watchman is still under a roof.
        /// </summary>
        internal bool MixedPrefersBlade
        {
            get
            {
                // Indoors a Mixed settler keeps to its blade however long ago the latch ran out.
                return CurrentWeaponMode == WeaponMode.Mixed
                    && (Time.time < _bladeLatchUntil
                        || (_body != null && _body.InInterior()));
            }
        }

        internal void LatchBlade(float seconds)
        {
            // A shorter latch never cuts a longer one short: with 15 s left, LatchBlade(5) keeps
            // 15 s.
            _bladeLatchUntil = Mathf.Max(_bladeLatchUntil, Time.time + seconds);
        }

        /// <summary>
        /// The settler's strongest non-bow weapon, player-given first, for
        /// a fight at arm's length.
        /// </summary>
        internal ItemDrop.ItemData? FindMeleeWeapon()
        {
            // Unlike FindWeapon, no ammo-less bow and no work-tool rule apply here. Every non-bow
            // usable weapon is ranked, player-given first, then by damage.
            return _inv?.GetAllItems()
                .Where(item => IsUsableWeapon(item) && !IsLoad(item) && !IsBow(item))
                .OrderByDescending(item => GivenByPlayer(item) ? 1 : 0)
                .ThenByDescending(item => CombatDamage(item))
                .FirstOrDefault();
        }

        private bool IsUsableWeapon(ItemDrop.ItemData? item)
        {
            // Broken items are refused whatever their type.
            if (item == null || !IsWeaponType(item)
                || item.m_shared.m_useDurability && item.m_durability <= 0f)
            {
                return false;
            }
            // Tools that damage structures fight only when the config allows it. A missing config
            // entry counts as off.
            if (IsStructureDamagingTool(item))
            {
                if (InnConfig.ToolsAsWeapons == null || !InnConfig.ToolsAsWeapons.Value)
                {
                    return false;
                }
            }

            // A bow needs no damage of its own. Every other type fights
            // only with damage to spend.
            if (!IsBow(item) && item.m_shared.m_damages.GetTotalDamage() <= 0f)
            {
                return false;
            }

            // Ends by checking ammo, so a bow with none in the pack is never usable.
            return HasAmmoFor(item);
        }

        private static bool IsStructureDamagingTool(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_damages.m_pickaxe > 0f;
        }

        private static bool IsWeaponType(ItemDrop.ItemData? item)
        {
            // Tamed-only weapons are skipped in settler arming.
            if (item?.m_shared?.m_tamedOnly == true) return false;
            if (IsRod(item)) return false;
            return item != null
                && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        }

        /// <summary>
        /// Anything a trade puts in the hands: a weapon, a work tool, a rod,
        /// a hammer or a cultivator.
        /// </summary>
        private static bool IsProfessionHeldItem(ItemDrop.ItemData? item)
        {
            return IsWeaponType(item)
                || IsWorkTool(item)
                || IsRod(item)
                || item?.m_shared?.m_name == "$item_hammer"
                || CropCatalog.IsCultivatingTool(item);
        }

        internal static bool IsTwoHandedWeapon(ItemDrop.ItemData? item)
        {
            // A bow counts here because it takes both hands and leaves no room for a shield.
            return item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        }

        private int WeaponPriority(ItemDrop.ItemData item)
        {
            // Ranged, and Mixed while it is not keeping to its blade, prefer a bow.
            bool bowPreferred = CurrentWeaponMode == WeaponMode.Ranged
                || (CurrentWeaponMode == WeaponMode.Mixed && !MixedPrefersBlade);
            // A preferred bow without ammo drops to the same 0 as a weapon of the other kind.
            if (bowPreferred && IsBow(item) && !HasAmmoFor(item))
            {
                return 0;
            }

            // 1 when the item is of the preferred kind. Melee mode counts as not preferring bows,
            // so blades get 1 there.
            return IsBow(item) == bowPreferred ? 1 : 0;
        }

        internal int AmmoCount(ItemDrop.ItemData? weapon)
        {
            string? ammoType = weapon?.m_shared.m_ammoType;
            // A weapon with no ammo type, such as a blade, counts 0.
            if (_inv == null || string.IsNullOrEmpty(ammoType)) return 0;
            // Stacks are summed: arrows in stacks of 50 and 20 count 70.
            return _inv.GetAllItems()
                .Where(item => item != null && item != weapon && !IsWeaponType(item) && item.m_shared.m_ammoType == ammoType)
                .Sum(item => item.m_stack);
        }

        private bool HasAmmoFor(ItemDrop.ItemData weapon)
        {
            // Anything but a bow always has what it needs.
            return weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow || AmmoCount(weapon) > 0;
        }

        private bool Holding(ItemDrop.ItemData? item)
        {
            // Asks the body, not the pack's flag, which can disagree.
            return item != null && _body != null && _body.IsItemEquiped(item);
        }

        private ItemDrop.ItemData? EquippedWeapon()
        {
            return _inv?.GetAllItems().FirstOrDefault(item =>
                item != null && item.m_equipped && IsUsableWeapon(item));
        }
    }
}
