/*
 * Holds Harmony patches that pass game events to settlers, a poller that lets nearby settlers
 * answer player emotes, a patch that moves legacy plan pieces to a new prefab as they spawn, and
 * PrefabRegistry. A surviving player's attacker and a skipped night are reported to
 * SettlerController. PlanPieceRenamePatch rewrites an old plan ZDO's prefab hash before ZNetScene
 * builds it. PrefabRegistry waits for Jotunn's vanilla-prefabs event, then clones vanilla objects
 * into the settler, hammer pieces, hidden network objects, the trade chest, the merchant and a
 * market stall, all in one try block. It also keeps retired prefabs registered so that old worlds
 * can still remove them.
 */
namespace Innangard
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using HarmonyLib;
    using Innangard.Blueprints;
    using Innangard.Merchant;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using UnityEngine;

    /// <summary>
    /// Postfix on Character.Damage. It runs for every character, but acts only for players who are
    /// still alive after the hit, passing the attacker to SettlerController.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class PlayerDamagedDefensePatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            Player player = __instance as Player;
            if (player != null && hit != null && !__instance.IsDead())
            {
                SettlerController.ReportFollowedPlayerAttacked(player, hit.GetAttacker());
            }
        }
    }

    /// <summary>
    /// Shares its callee with PlayerSleepStartPatch: CreditSkippedNight runs after
    /// EnvMan.SkipToMorning here, and after Game.SleepStart there.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
    internal static class PlayerSleepSkipPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            SettlerController.CreditSkippedNight();
        }
    }

    [HarmonyPatch(typeof(Game), "SleepStart")]
    internal static class PlayerSleepStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            SettlerController.CreditSkippedNight();
        }
    }

    /// <summary>
    /// Polls the players for a new emote and lets up to three settlers in
    /// earshot answer it with a matching one.
    /// </summary>
    internal static class PlayerEmoteWatch
    {
        /// <summary>
        /// Emote checks run at most every 0.25 s of game time, however often Tick is called.
        /// </summary>
        private const float PollEvery = 0.25f;

        /// <summary>
        /// Every 120 s Seen is emptied. After that, each player's next poll counts as a fresh first
        /// sighting and is not answered.
        /// </summary>
        private static float _nextPoll;
        private static float _nextPrune;

        /// <summary>
        /// Holds the last emote ID seen for each player ZDO; a changed ID is the signal that a new
        /// emote has started.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> Seen = new Dictionary<ZDOID, int>();

        /// <summary>
        /// Reused scratch list of candidate settlers. It is cleared before and after each use, so
        /// it holds no settlers between calls.
        /// </summary>
        private static readonly List<SettlerController> Near = new List<SettlerController>(8);

        private const int MostAnswering = 3;

        internal static void Tick()
        {
            float now = Time.time;
            if (now < _nextPoll)
            {
                return;
            }
            // For example, with Time.time at 10.1 and _nextPoll at 10.0, the poll runs and the
            // next one is set for 10.35.
            _nextPoll = now + PollEvery;
            if (now >= _nextPrune)
            {
                _nextPrune = now + 120f;
                Seen.Clear();
            }
            List<Player> players = Player.GetAllPlayers();
            if (players == null)
            {
                return;
            }
            foreach (Player player in players)
            {
                ZNetView nview = player != null ? player.m_nview : null;
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                ZDO zdo = nview.GetZDO();
                // IDs are compared rather than emote names, so the same emote played twice still
                // registers as long as the ID changes.
                int id = zdo.GetInt(ZDOVars.s_emoteID, 0);
                int previous;
                if (!Seen.TryGetValue(zdo.m_uid, out previous))
                {
                    Seen[zdo.m_uid] = id;
                    continue; // first sighting; never answer someone already emoting
                }
                if (id == previous)
                {
                    continue;
                }
                // The new ID is stored before parsing, so an emote that fails TryParse, or arrives
                // while answers are off, is not retried on the next poll.
                Seen[zdo.m_uid] = id;
                Emotes type;
                if (SettlerEmotes.AnswersOn && SettlerEmotes.TryParse(zdo.GetString(ZDOVars.s_emote, string.Empty), out type))
                {
                    Hand(player, type, id);
                }
            }
        }

        /// <summary>
        /// Candidates are settlers this peer owns, within 8 m on the ground plane, inside 60° of
        /// the player's horizontal look direction, and watched by SettlerSimulation.
        /// </summary>
        private static void Hand(Player player, Emotes emote, int id)
        {
            Vector3 from = player.transform.position;
            Vector3 aim = player.GetLookYaw() * Vector3.forward;
            aim.y = 0f;
            Near.Clear();
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.Valid || !settler._nview.IsOwner())
                {
                    continue;
                }
                // Both vectors are flattened. The facing test is skipped when either is 0.1 m long
                // or shorter, for example when a settler stands on the player's spot.
                Vector3 toward = settler.Position - from;
                toward.y = 0f;
                // Height is ignored, so a settler 6 m away horizontally but 10 m higher still
                // counts.
                if (toward.magnitude > 8f)
                {
                    continue;
                }
                // Someone the player is not facing does not get waved at.
                if (toward.sqrMagnitude > 0.01f && aim.sqrMagnitude > 0.01f && Vector3.Angle(aim, toward) > 60f)
                {
                    continue;
                }
                if (SettlerSimulation.Watched(settler))
                {
                    Near.Add(settler);
                }
            }
            // A crowd answering in unison reads as a script, so only the nearest
            // few answer.
            Near.Sort((SettlerController a, SettlerController b) =>
                Utils.DistanceXZ(a.Position, from).CompareTo(Utils.DistanceXZ(b.Position, from)));
            // After sorting by horizontal distance, the nearest three answer. The emote ID is
            // passed along with the emote.
            for (int i = 0; i < Near.Count && i < MostAnswering; i++)
            {
                Near[i].Emotes.QueueAnswer(player, emote, id);
            }
            Near.Clear();
        }
    }

    /// <summary>
    /// Prefix on ZNetScene.CreateObject. For a ZDO that PlanPieceDB reports as a legacy plan, it
    /// switches the prefab hash to realHash before vanilla creation continues.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class PlanPieceRenamePatch
    {
        private static int _moved;

        [HarmonyPrefix]
        private static bool Prefix(ZDO zdo, ref GameObject __result)
        {
            int realHash;
            if (!PlanPieceDB.IsLegacyPlan(zdo, out realHash))
            {
                return true;
            }
            // Ownership gate: on a client, a legacy ZDO owned by another peer is neither converted
            // nor created here. The server, the owner, or whoever finds the ZDO ownerless converts
            // it.
            bool serverWorld = ZNet.instance != null && ZNet.instance.IsServer();
            if (!zdo.IsOwner() && !serverWorld && zdo.HasOwner())
            {
                // Another peer owns this zdo: leave it alone and create nothing.
                __result = null;
                return false;
            }
            // An ownerless ZDO is claimed by this session first, so the SetPrefab change is made
            // by its owner.
            if (!zdo.HasOwner())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            zdo.SetPrefab(realHash);
            // Logs on the first conversion, then on every hundredth. The first call sees _moved++
            // return 0 and logs 1; the hundredth call leaves _moved at 100, and 100 % 100 is 0.
            if (_moved++ == 0 || _moved % 100 == 0)
            {
                Diagnostics.Log($"Innangard[plan]: moved {_moved} plan piece(s) saved under the old \"_planned\" name " +
                          $"to \"_innplan\", so they are not taken for PlanBuild's");
            }
            // Returning true lets the original CreateObject run and build the object from the new
            // hash.
            return true;
        }
    }

    /// <summary>
    /// Static registry whose only state is its constants. Each prefab is built once, from clones of
    /// vanilla ones, when the event fires.
    /// </summary>
    internal static class PrefabRegistry
    {
        // How much bigger the Frithstone is drawn than the guard stone it is made from.
        private const float FrithstoneScale = 2.0f;

        /// <summary>
        /// The icon is 256 pixels square. 256 × 256 × 4 = 262144 bytes is the exact raw length for
        /// RGBA32 without mipmaps.
        /// </summary>
        private const int IconEdge = 256;
        private const int IconBytes = IconEdge * IconEdge * 4;

        /// <summary>
        /// Only subscribes. Every step below depends on vanilla prefabs that exist only once Jotunn
        /// raises this event.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreatePrefabs;
        }

        /// <summary>
        /// The steps run in this order inside one try, so a throw skips every later step. For
        /// example, a failure in MerchantNpc.CreatePrefab leaves no market stall and no retired
        /// prefabs.
        /// </summary>
        private static void CreatePrefabs()
        {
            try
            {
                CreateSettler();
                CreateFrithstone();
                CreatePatrolPoint();
                CreateWatchPost();
                CreatePlanPieces();
                CreateFarmMarker();
                CreateTradeRoute();
                CreateSeaRoute();
                CreateVacancy();
                CreateTradeChest();
                MerchantNpc.CreatePrefab();
                CreateMarketStall();
                RegisterRetiredShelters();
                RegisterRetiredBuildings();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Innangard: prefab registration failed: {e}");
            }
            finally
            {
                // Removing the handler in finally means it runs at most once, even after a
                // failure.
                PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;
            }
        }

        /// <summary>
        /// Clones the player object. If SettlerConversion.Convert returns null, the clone is
        /// destroyed at once rather than registered.
        /// </summary>
        private static void CreateSettler()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Innangard_Settler", "Player");
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Innangard: could not clone the settler base prefab; settlers are disabled.");
                return;
            }
            if (SettlerConversion.Convert(prefab) == null)
            {
                UnityEngine.Object.DestroyImmediate(prefab);
                return;
            }
            // The controller and inventory are added only after a successful conversion and before
            // AddPrefab.
            prefab.AddComponent<SettlerController>();
            prefab.AddComponent<SettlerInventory>();
            PrefabManager.Instance.AddPrefab(prefab);
            Diagnostics.Log("Innangard: settler prefab registered.");
        }

        /// <summary>
        /// The icon and cost are computed while the config is built, before the guard_stone clone
        /// exists. A null icon does not stop the piece.
        /// </summary>
        private static void CreateFrithstone()
        {
            var config = new PieceConfig
            {
                Name = "$inn_piece_frithstone",
                Description = "$inn_piece_frithstone_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Icon = LoadFrithstoneIcon(),
                Requirements = FrithstoneRequirements()
            };
            var custom = new CustomPiece("Innangard_Frithstone", "guard_stone", config);
            GameObject go = custom.PiecePrefab;
            if (go == null)
            {
                Jotunn.Logger.LogError("Innangard: could not build the Frithstone piece.");
                return;
            }
            BuildMenuCategory.Claim(go);

            // Strip the vanilla guard stone's PrivateArea and circle, keeping the
            // name of its enabled effect, then add ours.
            string glow = null;
            foreach (PrivateArea area in go.GetComponentsInChildren<PrivateArea>(true))
            {
                // With several PrivateAreas, only the first one that has an enabled effect
                // supplies the name, and glow stays null if none does.
                if (glow == null && area.m_enabledEffect != null)
                {
                    glow = area.m_enabledEffect.name;
                }
                UnityEngine.Object.DestroyImmediate(area);
            }
            foreach (CircleProjector cp in go.GetComponentsInChildren<CircleProjector>(true))
            {
                UnityEngine.Object.DestroyImmediate(cp);
            }
            // The clone is restricted to ground placement with clipping allowed. The flags are
            // skipped if the clone has no Piece.
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_clipEverything = true;
                piece.m_groundOnly = true;
            }
            go.AddComponent<Frithstone>().GlowName = glow;
            // The volume is sized from the renderers at scale 1. Doubling the parent afterwards
            // doubles the volume too.
            AddFrithstoneInteractionVolume(go);
            go.transform.localScale = Vector3.one * FrithstoneScale;
            PieceManager.Instance.AddPiece(custom);
        }

        /// <summary>
        /// Keeps only names that resolve to a prefab with an ItemDrop. Three entries with one
        /// unknown name give two requirements and one warning; if none resolve, the array is empty.
        /// </summary>
        private static RequirementConfig[] FrithstoneRequirements()
        {
            var list = new List<RequirementConfig>();
            foreach (KeyValuePair<string, int> entry in InnConfig.FrithstoneRequirements())
            {
                if (PrefabManager.Instance.GetPrefab(entry.Key)?.GetComponent<ItemDrop>() != null)
                {
                    // An amount per level of 0 with recover set to true gives a fixed cost that is
                    // returned when the piece is taken down.
                    list.Add(new RequirementConfig(entry.Key, entry.Value, 0, true));
                }
                else
                {
                    Jotunn.Logger.LogWarning($"Innangard: the Frithstone cost names {entry.Key}, which this world has no item for; " +
                              "that ingredient is dropped. Costs are written as prefab names, not as the words shown in game.");
                }
            }
            return list.ToArray();
        }

        private static void CreatePatrolPoint()
        {
            // Builds the patrol point on the wooden ground torch, costing 2 Wood and 1 Resin, at
            // scale 1.
            CreateMarkerPiece<PatrolPoint>("Innangard_PatrolPoint", "piece_groundtorch_wood", "the patrol point",
                "$inn_piece_patrol_point", "$inn_piece_patrol_point_desc", 1f,
                prefab =>
                {
                    Fireplace fire = prefab.GetComponent<Fireplace>();
                    if (fire != null)
                    {
                        // With infinite fuel the torch never burns down.
                        fire.m_infiniteFuel = true;
                        // The fire's own name is replaced, so its hover text shows the patrol
                        // point's key rather than the vanilla torch's.
                        fire.m_name = "$inn_piece_patrol_point";
                    }
                },
                new RequirementConfig("Wood", 2, 0, true),
                new RequirementConfig("Resin", 1, 0, true));
        }

        private static void CreateWatchPost()
        {
            // Same recipe from piece_groundtorch, costing 3 Wood and 1 Resin, with the fire
            // renamed to the watch post's key.
            CreateMarkerPiece<WatchPost>("Innangard_WatchPost", "piece_groundtorch", "the watch post",
                "$inn_piece_watch_post", "$inn_piece_watch_post_desc", 1f,
                prefab =>
                {
                    Fireplace fire = prefab.GetComponent<Fireplace>();
                    if (fire != null)
                    {
                        fire.m_infiniteFuel = true;
                        fire.m_name = "$inn_piece_watch_post";
                    }
                },
                new RequirementConfig("Wood", 3, 0, true),
                new RequirementConfig("Resin", 1, 0, true));
        }

        private static void CreateFarmMarker()
        {
            // FirstOf chooses whichever of the three sign names exists before the marker piece is
            // cloned from it.
            CreateMarkerPiece<FarmMarker>("Innangard_FarmMarker", FirstOf("piece_sign", "sign", "sign_notext"),
                "the farm marker", "$inn_piece_farm_marker", "$inn_piece_farm_marker_desc", 1f,
                prefab =>
                {
                    // The sign and every text mesh under it go; the marker is
                    // what is left.
                    Sign sign = prefab.GetComponent<Sign>();
                    if (sign != null)
                    {
                        UnityEngine.Object.DestroyImmediate(sign);
                    }
                    foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
                    {
                        // Matching is done by type name, so any type whose name begins with
                        // TextMesh is removed, including components on inactive children.
                        if (component != null && component.GetType().Name.StartsWith("TextMesh", StringComparison.Ordinal))
                        {
                            UnityEngine.Object.DestroyImmediate(component);
                        }
                    }
                },
                new RequirementConfig("Wood", 4, 0, true),
                new RequirementConfig("Resin", 1, 0, true));
        }

        /// <summary>
        /// The first of the names the game has a prefab for; if it has none,
        /// a warning is logged and the first name is returned.
        /// </summary>
        private static string FirstOf(params string[] names)
        {
            // Checks names in argument order; if only sign_notext exists, that is the one
            // returned.
            foreach (string name in names)
            {
                if (PrefabManager.Instance.GetPrefab(name) != null)
                {
                    return name;
                }
            }
            Jotunn.Logger.LogWarning($"Innangard: this game has none of {string.Join(", ", names)}; " +
                             "trying the first anyway so the failure names something.");
            return names[0];
        }

        /// <summary>
        /// Shared path for the three marker pieces. It clones basePrefab, claims the category,
        /// applies scale, runs prepare, adds T, and then registers the piece. whatItIs is used only
        /// in the error text.
        /// </summary>
        private static void CreateMarkerPiece<T>(string prefabName, string basePrefab, string whatItIs,
            string name, string description, float scale, Action<GameObject> prepare,
            params RequirementConfig[] requirements) where T : Component
        {
            var config = new PieceConfig
            {
                Name = name,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = requirements
            };
            var custom = new CustomPiece(prefabName, basePrefab, config);
            if (custom.PiecePrefab == null)
            {
                Jotunn.Logger.LogError($"Innangard: could not build {whatItIs}; the game has no prefab called " +
                         $"'{basePrefab}' to make it from.");
                return;
            }
            BuildMenuCategory.Claim(custom.PiecePrefab);
            custom.PiecePrefab.transform.localScale = Vector3.one * scale;
            if (prepare != null)
            {
                prepare(custom.PiecePrefab);
            }
            // T is attached after prepare, so it lands on the already-stripped prefab.
            custom.PiecePrefab.AddComponent<T>();
            PieceManager.Instance.AddPiece(custom);
        }

        /// <summary>
        /// The stake comes first, then BuildersHammer's table, then its hammer.
        /// </summary>
        private static void CreatePlanPieces()
        {
            CreateSiteStake();
            BuildersHammer.CreateTable();
            BuildersHammer.CreateHammer();
        }

        private static void CreateSiteStake()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Innangard_SiteStake", "piece_banner01");
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Innangard: could not build the site stake.");
                return;
            }
            // The stake is drawn at 70% of the banner's size.
            prefab.transform.localScale = Vector3.one * 0.7f;
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$inn_site_name";
                // An empty resource array and no crafting station make it free and placeable
                // without a workbench.
                piece.m_resources = new Piece.Requirement[0];
                piece.m_canBeRemoved = true;
                piece.m_craftingStation = null;
                // Placement limits are lifted: floors, tilted surfaces and dungeons are allowed,
                // with no free-space requirement.
                piece.m_clipEverything = true;
                piece.m_groundOnly = false;
                piece.m_notOnFloor = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_allowedInDungeons = true;
                piece.m_spaceRequirement = 0f;
            }
            // Nothing on a site stake is meant to weather or break.
            foreach (WearNTear wear in prefab.GetComponentsInChildren<WearNTear>(true))
            {
                UnityEngine.Object.DestroyImmediate(wear);
            }
            prefab.AddComponent<SiteStake>();
            // AddPrefab, not a PieceManager piece: the stake is not offered in the
            // build menu.
            PrefabManager.Instance.AddPrefab(prefab);
        }

        private static void CreateTradeRoute()
        {
            // The true argument asks Jotunn for a ZNetView. If none comes back, the flags are
            // skipped and the prefab is still registered.
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("Innangard_TradeRoute", true);
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null)
            {
                // A route is saved with the world and kept loaded from afar.
                view.m_persistent = true;
                view.m_distant = true;
            }
            // Any mesh renderers and colliders, including those on inactive children, are
            // destroyed, so the object is invisible and solid to nothing.
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// Same recipe as CreateTradeRoute, under the name Innangard_SeaRoute.
        /// </summary>
        private static void CreateSeaRoute()
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("Innangard_SeaRoute", true);
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
                view.m_distant = true;
            }
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// A third hidden network object built the same way, under the name Innangard_Vacancy,
        /// saved with the world and kept loaded from afar.
        /// </summary>
        private static void CreateVacancy()
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("Innangard_Vacancy", true);
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
                view.m_distant = true;
            }
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// Refunds the shelter gives back when an old one is removed: 22 Wood, 8 DeerHide and 6
        /// Resin. The lodge gives back 70 Wood, 25 FineWood, 20 Stone, 12 DeerHide and 14 Resin.
        /// </summary>
        private static void RegisterRetiredShelters()
        {
            RegisterRetiredShelter("Innangard_Shelter",
                new RequirementConfig("Wood", 22, 0, true),
                new RequirementConfig("DeerHide", 8, 0, true),
                new RequirementConfig("Resin", 6, 0, true));
            RegisterRetiredShelter("Innangard_Lodge",
                new RequirementConfig("Wood", 70, 0, true),
                new RequirementConfig("FineWood", 25, 0, true),
                new RequirementConfig("Stone", 20, 0, true),
                new RequirementConfig("DeerHide", 12, 0, true),
                new RequirementConfig("Resin", 14, 0, true));
        }

        /// <summary>
        /// Each keeps its old prefab name and borrows its shape from a vanilla workbench,
        /// stonecutter or banner. None of them gets a refund list.
        /// </summary>
        private static void RegisterRetiredBuildings()
        {
            RegisterRetiredBuilding("inn_piece_sawmill", "piece_workbench");
            RegisterRetiredBuilding("inn_piece_mine", "piece_stonecutter");
            RegisterRetiredBuilding("inn_piece_barracks", "piece_banner03");
        }

        /// <summary>
        /// Clones the bed, replaces the Piece's resources with the refund list, and enables
        /// RefundOnRemoval, which only shelters receive.
        /// </summary>
        private static void RegisterRetiredShelter(string prefabName, params RequirementConfig[] refund)
        {
            GameObject prefab = CloneRetired(prefabName, "bed", out Piece piece);
            if (prefab == null)
            {
                return;
            }
            if (piece != null)
            {
                // Each config is resolved to an ItemDrop first. The Where then drops names with no
                // item, so the array never holds a null item.
                piece.m_resources = refund
                    .Select(wanted => new Piece.Requirement
                    {
                        m_resItem = PrefabManager.Instance.GetPrefab(wanted.Item)?.GetComponent<ItemDrop>(),
                        m_amount = wanted.Amount,
                        m_recover = true
                    })
                    .Where(requirement => requirement.m_resItem != null)
                    .ToArray();
            }
            prefab.AddComponent<LegacyBuildingCleanup>().RefundOnRemoval = true;
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// Retired buildings receive storage instead of a refund.
        /// </summary>
        private static void RegisterRetiredBuilding(string prefabName, string basePrefab)
        {
            GameObject prefab = CloneRetired(prefabName, basePrefab, out _);
            if (prefab == null)
            {
                return;
            }
            // A private 6 × 4 container (24 slots) with guard-stone checks switched off.
            Container container = prefab.AddComponent<Container>();
            container.m_name = "$inn_retired_building_stores";
            container.m_width = 6;
            container.m_height = 4;
            container.m_privacy = Container.PrivacySetting.Private;
            container.m_checkGuardStone = false;
            // The backdrop, destroyed-loot prefab and open and close effects come from the wooden
            // chest when it exists; otherwise the container keeps its defaults.
            Container appearance = PrefabManager.Instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
            if (appearance != null)
            {
                container.m_bkg = appearance.m_bkg;
                container.m_destroyedLootPrefab = appearance.m_destroyedLootPrefab;
                container.m_openEffects = appearance.m_openEffects;
                container.m_closeEffects = appearance.m_closeEffects;
            }
            // LegacyBuildingCleanup is added without RefundOnRemoval.
            prefab.AddComponent<LegacyBuildingCleanup>();
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// Clones the vanilla chest, renames it, and adds one column to its grid.
        /// </summary>
        private static void CreateTradeChest()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Innangard_TradeChest", "piece_chest");
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Innangard: could not build the trade chest; the game has no prefab called 'piece_chest' to make it from.");
                return;
            }
            Container container = prefab.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = "$inn_piece_trade_chest";
                container.m_width++; // one column wider than the chest it is cloned from
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$inn_piece_trade_chest";
                piece.m_description = "$inn_piece_trade_chest_desc";
                // On top of the chest's own cost, 30 coins.
                ItemDrop coins = PrefabManager.Instance.GetPrefab("Coins")?.GetComponent<ItemDrop>();
                // Without a Coins prefab or an existing resource array, the chest keeps its cloned
                // cost unchanged.
                if (coins != null && piece.m_resources != null)
                {
                    var requirements = new System.Collections.Generic.List<Piece.Requirement>(piece.m_resources)
                    {
                        new Piece.Requirement { m_resItem = coins, m_amount = 30, m_recover = true }
                    };
                    piece.m_resources = requirements.ToArray();
                }
            }
            BuildMenuCategory.Claim(prefab);
            // Wrapped as a hammer piece on the Misc tab. The false argument tells Jotunn not to
            // resolve mock references on this real vanilla clone.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, PieceTables.Hammer, false)
            {
                Category = PieceCategories.Misc
            });
        }

        /// <summary>
        /// Clones the vanilla table. If that fails, only a warning is logged and no stall prefab
        /// exists.
        /// </summary>
        private static void CreateMarketStall()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Innangard_MarketStall", "piece_table");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("Innangard: could not build the market stall; merchants stand by the stone instead.");
                return;
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$inn_piece_market";
                piece.m_description = "$inn_piece_market_desc";
                var requirements = new System.Collections.Generic.List<Piece.Requirement>();
                // Cost is 6 FineWood, 5 Ruby and 100 Coins, and each part is kept only if its item
                // prefab exists. If only Coins resolves, the stall costs 100 Coins alone.
                foreach (var part in new[] { ("FineWood", 6), ("Ruby", 5), ("Coins", 100) })
                {
                    ItemDrop item = PrefabManager.Instance.GetPrefab(part.Item1)?.GetComponent<ItemDrop>();
                    if (item != null)
                    {
                        requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = part.Item2, m_recover = true });
                    }
                }
                // If none of the three resolve, the table's own cost is kept rather than leaving
                // the stall free.
                if (requirements.Count > 0)
                {
                    piece.m_resources = requirements.ToArray();
                }
            }
            // MarketStall is added before MarketStallDecor changes the transform. The category is
            // claimed last, just before registration.
            prefab.AddComponent<MarketStall>();
            MarketStallDecor.Apply(prefab.transform);
            BuildMenuCategory.Claim(prefab);
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, PieceTables.Hammer, false)
            {
                Category = PieceCategories.Misc
            });
        }

        /// <summary>
        /// Clones basePrefab under the retired name. If the base is missing, it warns and returns
        /// null.
        /// </summary>
        private static GameObject CloneRetired(string prefabName, string basePrefab, out Piece piece)
        {
            piece = null;
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, basePrefab);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("Innangard: could not register cleanup for " + prefabName + ".");
                return null;
            }
            piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                // The Piece is kept, so its resources can still be read, but it is disabled.
                piece.enabled = false;
            }
            return prefab;
        }

        private static void AddFrithstoneInteractionVolume(GameObject prefab)
        {
            // A child on the prefab's layer, parented without keeping its world position, that
            // carries a trigger-only box and FrithstoneProxy.
            GameObject volume = new GameObject("inn_frithstone_interaction");
            volume.layer = prefab.layer;
            volume.transform.SetParent(prefab.transform, false);
            BoxCollider box = volume.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // All renderers, including inactive ones, are merged into one box with 0.2 of padding
            // per side and a minimum of 1 per axis. For example, bounds of 1.2 × 2.5 × 1.2 give a
            // box of 1.6 × 2.9 × 1.6.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
                // This is the offset from the prefab's pivot to the world-space centre of the
                // bounds. The prefab's rotation and scale are not applied to it.
                volume.transform.localPosition = bounds.center - prefab.transform.position;
                box.size = new Vector3(
                    Mathf.Max(1f, bounds.size.x + 0.4f),
                    Mathf.Max(1f, bounds.size.y + 0.4f),
                    Mathf.Max(1f, bounds.size.z + 0.4f));
            }
            else
            {
                // With no renderers, the box is a fixed 1.6 × 1.8 × 1.6 raised by 0.9, half its
                // height, so its base sits at the pivot.
                volume.transform.localPosition = new Vector3(0f, 0.9f, 0f);
                box.size = new Vector3(1.6f, 1.8f, 1.6f);
            }
            volume.AddComponent<FrithstoneProxy>();
        }

        private static Sprite LoadFrithstoneIcon()
        {
            byte[] data;
            using (Stream stream = typeof(PrefabRegistry).Assembly.GetManifestResourceStream("Innangard.FrithstoneIcon.rgba"))
            {
                if (stream == null)
                {
                    Jotunn.Logger.LogWarning("Innangard: embedded icon Innangard.FrithstoneIcon.rgba not found.");
                    return null;
                }
                // The checked cast throws OverflowException if the stream reports more than
                // int.MaxValue bytes, instead of producing a negative size.
                data = new byte[checked((int)stream.Length)];
                // Loops because Read may return fewer bytes than asked. A zero read ends the loop
                // early.
                for (int read, offset = 0; offset < data.Length; offset += read)
                {
                    read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                }
                // The array length equals stream.Length, so only a resource of exactly 262144
                // bytes is accepted.
                if (data.Length != IconBytes)
                {
                    Jotunn.Logger.LogWarning($"Innangard: embedded Frithstone icon has an invalid size ({data.Length}).");
                    return null;
                }
            }
            var texture = new Texture2D(IconEdge, IconEdge, TextureFormat.RGBA32, false)
            {
                name = "inn_frithstone_icon",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            texture.LoadRawTextureData(data);
            // Passing true as the second argument uploads the pixels and frees the CPU copy, so
            // the texture can no longer be read back.
            texture.Apply(false, true);
            // The sprite covers the full 256 × 256 texture, with its pivot at the centre and 100
            // pixels per unit.
            return Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
        }
    }
}
