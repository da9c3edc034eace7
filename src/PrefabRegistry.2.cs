/*
 * Builds the mod's prefabs once Jotunn reports that the vanilla prefabs are loaded. PrefabRegistry
 * clones stock objects such as the player, the guard stone, torches, a sign, a banner, a chest and
 * the bed, then strips or adds components. It hands each result either to PrefabManager as a bare
 * network prefab or to PieceManager as a hammer piece. All steps run in a fixed order inside one
 * try block, so a throw skips every later step. The file also holds the inn.reach console command,
 * which explains whether the nearest matching resident can use a looked-at chest, and two Harmony
 * prefixes: one lifts the cultivated-ground rule from trees flagged as replants, and one turns
 * players away from seats that settlers have reserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard
{
    internal static class PrefabRegistry
    {
        /// <summary>
        /// Uniform scale for the cloned guard stone. It is applied after the interaction volume is
        /// added, so that child box grows with it.
        /// </summary>
        private const float FrithstoneScale = 2f;
        /// <summary>
        /// The icon is square, 256 pixels a side. IconBytes is 256 × 256 × 4 = 262144, one byte per
        /// RGBA channel, which is the exact length LoadRawTextureData expects for an RGBA32 texture
        /// without mipmaps.
        /// </summary>
        private const int IconEdge = 256;
        private const int IconBytes = IconEdge * IconEdge * 4;

        /// <summary>
        /// Only subscribes here. Every step below clones or looks up vanilla prefabs, so nothing
        /// can be built before Jotunn raises this event.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreatePrefabs;
        }

        /// <summary>
        /// The steps run in this order. If one throws, the error is logged once and every step
        /// after it is skipped; for example, a failure in CreateFrithstone leaves no patrol point,
        /// watch post, trade chest or retired prefabs.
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
                CreateTradeChest();
                RegisterRetiredShelters();
                RegisterRetiredBuildings();
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogError($"Innangard: prefab registration failed: {error}");
            }
            finally
            {
                // Unsubscribing in finally means the handler runs at most once, even when a step
                // throws, so a later raise of the event never clones the same names a second time.
                PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;
            }
        }

        /// <summary>
        /// Clones the player object and lets SettlerConversion rework it. A null from Convert marks
        /// the clone as unusable, so it is destroyed at once instead of being registered
        /// half-built.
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

            // The controller and inventory are added only after conversion succeeds and before
            // AddPrefab, so every registered settler prefab carries both.
            prefab.AddComponent<SettlerController>();
            prefab.AddComponent<SettlerInventory>();
            PrefabManager.Instance.AddPrefab(prefab);
            Jotunn.Logger.LogInfo("Innangard: settler prefab registered.");
        }

        /// <summary>
        /// The icon and cost are computed while the config is built, before the guard_stone clone
        /// exists. A missing icon resource leaves Icon null without stopping the piece.
        /// </summary>
        private static void CreateFrithstone()
        {
            PieceConfig config = new PieceConfig
            {
                Name = "$inn_piece_frithstone",
                Description = "$inn_piece_frithstone_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Icon = LoadFrithstoneIcon(),
                Requirements = FrithstoneRequirements()
            };
            CustomPiece piece = new CustomPiece("Innangard_Frithstone", "guard_stone", config);

            GameObject prefab = piece.PiecePrefab;
            // A null PiecePrefab means the guard_stone clone could not be made, and in that case
            // nothing is added to the piece table.
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Innangard: could not build the Frithstone piece.");
                return;
            }
            BuildMenuCategory.Claim(prefab);

            // The base piece's private area is the small vanilla hammer ward. Remove it in full: no
            // hidden child trigger may keep granting build or interaction rights at that radius.
            string wardEffectName = null;
            foreach (PrivateArea area in prefab.GetComponentsInChildren<PrivateArea>(true))
            {
                // With several PrivateAreas, only the first one that has an enabled effect
                // supplies the name. The name is read before DestroyImmediate removes the
                // component.
                if (wardEffectName == null && area.m_enabledEffect != null)
                {
                    wardEffectName = area.m_enabledEffect.name;
                }
                UnityEngine.Object.DestroyImmediate(area);
            }
            // The projectors draw the ward's circle at the old radius, so they are removed as
            // well, including those on inactive children.
            foreach (CircleProjector projector in prefab.GetComponentsInChildren<CircleProjector>(true))
            {
                UnityEngine.Object.DestroyImmediate(projector);
            }

            // The clone is restricted to ground placement with clipping allowed. If the Piece is
            // missing, these flags are simply not set.
            Piece frithstonePiece = prefab.GetComponent<Piece>();
            if (frithstonePiece != null)
            {
                frithstonePiece.m_clipEverything = true;
                frithstonePiece.m_groundOnly = true;
            }

            // GlowName stays null when no PrivateArea had an enabled effect, and Frithstone
            // receives that null as it is.
            prefab.AddComponent<Frithstone>().GlowName = wardEffectName;
            // Order matters here: the trigger box is sized from the renderers at scale 1, and only
            // then is the whole prefab doubled, so the box doubles along with it.
            AddFrithstoneInteractionVolume(prefab);
            prefab.transform.localScale = Vector3.one * FrithstoneScale;

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Turns InnConfig's name-to-count pairs into requirements, keeping only names that resolve
        /// to a prefab with an ItemDrop. For example, three entries with one unknown name give a
        /// two-element array and one warning. If no name resolves, the array is empty.
        /// </summary>
        private static RequirementConfig[] FrithstoneRequirements()
        {
            List<RequirementConfig> requirements = new List<RequirementConfig>();
            foreach (KeyValuePair<string, int> wanted in InnConfig.FrithstoneRequirements())
            {
                ItemDrop prefab = PrefabManager.Instance.GetPrefab(wanted.Key)?.GetComponent<ItemDrop>();
                if (prefab != null)
                {
                    // An amount per level of 0 with recover set to true gives a fixed cost that is
                    // handed back when the piece is taken down.
                    requirements.Add(new RequirementConfig(wanted.Key, wanted.Value, 0, true));
                }
                else
                {
                    Jotunn.Logger.LogWarning($"Innangard: the Frithstone cost names {wanted.Key}, which this world has no item for; that ingredient is dropped. Costs are written as prefab names, not as the words shown in game.");
                }
            }
            return requirements.ToArray();
        }

        /// <summary>
        /// Builds the patrol point on the wooden ground torch at scale 1. The callback edits the
        /// fire before PatrolPoint is attached.
        /// </summary>
        private static void CreatePatrolPoint()
        {
            CreateMarkerPiece<PatrolPoint>(
                "Innangard_PatrolPoint", "piece_groundtorch_wood",
                "the patrol point",
                "$inn_piece_patrol_point", "$inn_piece_patrol_point_desc", 1f,
                delegate(GameObject prefab)
                {
                    // A loose fire nobody is allowed to touch would take itself down within the hour.
                    Fireplace fire = prefab.GetComponent<Fireplace>();
                    // The fire is only changed when the base has a Fireplace; a base without one
                    // passes through unchanged.
                    if (fire != null)
                    {
                        fire.m_infiniteFuel = true;
                    }
                },
                new RequirementConfig("Wood", 2, 0, true),
                new RequirementConfig("Resin", 1, 0, true));
        }

        /// <summary>
        /// Same recipe as the patrol point, but built from piece_groundtorch for 3 Wood and 1
        /// Resin. Its fire is made fuel-free the same way.
        /// </summary>
        private static void CreateWatchPost()
        {
            CreateMarkerPiece<WatchPost>(
                "Innangard_WatchPost", "piece_groundtorch",
                "the watch post",
                "$inn_piece_watch_post", "$inn_piece_watch_post_desc", 1f,
                delegate(GameObject prefab)
                {
                    Fireplace fire = prefab.GetComponent<Fireplace>();
                    if (fire != null)
                    {
                        // With infinite fuel the torch neither burns down nor needs refilling.
                        fire.m_infiniteFuel = true;
                    }
                },
                new RequirementConfig("Wood", 3, 0, true),
                new RequirementConfig("Resin", 1, 0, true));
        }

        /// <summary>
        /// FirstOf picks whichever of the three sign names exists. The callback removes the Sign
        /// component and every text component, so only the post's model is left.
        /// </summary>
        private static void CreateFarmMarker()
        {
            CreateMarkerPiece<FarmMarker>(
                "Innangard_FarmMarker", FirstOf("piece_sign", "sign", "sign_notext"),
                "the farm marker",
                "$inn_piece_farm_marker", "$inn_piece_farm_marker_desc", 1f,
                delegate(GameObject prefab)
                {
                    Sign sign = prefab.GetComponent<Sign>();
                    if (sign != null)
                    {
                        UnityEngine.Object.DestroyImmediate(sign);
                    }
                    foreach (Component text in prefab.GetComponentsInChildren<Component>(true))
                    {
                        // Matching is done by type name, so TextMesh, TextMeshPro and any other
                        // type whose name starts with TextMesh are removed. Null entries are
                        // skipped.
                        if (text != null && text.GetType().Name.StartsWith("TextMesh", StringComparison.Ordinal))
                        {
                            UnityEngine.Object.DestroyImmediate(text);
                        }
                    }
                },
                new RequirementConfig("Wood", 4, 0, true),
                new RequirementConfig("Resin", 1, 0, true));
        }

        /// <summary>
        /// Returns the first name, in argument order, that has a prefab; for example, if only sign
        /// exists, it returns sign. If none exists, it returns names[0], so the later
        /// CreateMarkerPiece error names piece_sign.
        /// </summary>
        private static string FirstOf(params string[] names)
        {
            foreach (string name in names)
            {
                if (PrefabManager.Instance.GetPrefab(name) != null)
                {
                    return name;
                }
            }
            Jotunn.Logger.LogWarning("Innangard: this game has none of " + string.Join(", ", names) + "; trying the first anyway so the failure names something.");
            return names[0];
        }

        /// <summary>
        /// Shared path for the marker pieces. It clones basePrefab under prefabName, claims the
        /// build category, scales the clone, lets prepare edit it, attaches T, and then registers
        /// it. whatItIs is used only in the error text.
        /// </summary>
        private static void CreateMarkerPiece<T>(
            string prefabName, string basePrefab, string whatItIs,
            string name, string description, float scale,
            Action<GameObject> prepare, params RequirementConfig[] requirements)
            where T : Component
        {
            CustomPiece piece = new CustomPiece(prefabName, basePrefab, new PieceConfig
            {
                Name = name,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = requirements
            });
            if (piece.PiecePrefab == null)
            {
                Jotunn.Logger.LogError($"Innangard: could not build {whatItIs}; the game has no prefab called '{basePrefab}' to make it from.");
                return;
            }
            BuildMenuCategory.Claim(piece.PiecePrefab);
            piece.PiecePrefab.transform.localScale = Vector3.one * scale;
            if (prepare != null)
            {
                prepare(piece.PiecePrefab);
            }
            // T is added after prepare, so T is attached to a prefab that no longer has the
            // components prepare removed.
            piece.PiecePrefab.AddComponent<T>();
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// The calls run in this order: the stake first, then BuildersHammer's table, then its
        /// hammer.
        /// </summary>
        private static void CreatePlanPieces()
        {
            CreateSiteStake();
            Blueprints.BuildersHammer.CreateTable();
            Blueprints.BuildersHammer.CreateHammer();
        }

        private static void CreateSiteStake()
        {
            // Cloning the shipped banner keeps the stock object, its flag visual, tooltip shape and
            // hammer flow intact.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(
                "Innangard_SiteStake", "piece_banner01");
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
                // No materials and no workbench.
                piece.m_resources = new Piece.Requirement[0];
                // Removable, and free of the usual placement limits: floors, tilted surfaces and
                // dungeons are all allowed, with no free-space requirement.
                piece.m_canBeRemoved = true;
                piece.m_craftingStation = null;
                piece.m_clipEverything = true;
                piece.m_groundOnly = false;
                piece.m_notOnFloor = false;
                piece.m_notOnTiltingSurface = false;
                piece.m_allowedInDungeons = true;
                piece.m_spaceRequirement = 0f;
            }

            // Every WearNTear under the banner is removed, including those on inactive children,
            // so the stake carries no damage or structural-support handling.
            foreach (WearNTear wear in prefab.GetComponentsInChildren<WearNTear>(true))
            {
                UnityEngine.Object.DestroyImmediate(wear);
            }

            prefab.AddComponent<Blueprints.SiteStake>();
            // Registered only as a network prefab rather than as a hammer piece, so the hammer
            // never offers it.
            PrefabManager.Instance.AddPrefab(prefab);
        }

        // Route prefabs are persistent, distant ZNetViews; they have no renderer or collider.
        private static void CreateTradeRoute()
        {
            // The true argument asks Jotunn for a ZNetView on the empty prefab. If none comes
            // back, the flags are skipped but the prefab is still registered.
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("Innangard_TradeRoute", true);
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
                view.m_distant = true;
            }
            // Any mesh renderers and colliders on the empty prefab are destroyed, including those
            // on inactive children.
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
        /// Same recipe as CreateTradeRoute under the name Innangard_SeaRoute: a networked object
        /// with nothing to see or bump into.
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

        // Retired layouts must remain understandable in an old world. They are never added to the
        // build menu; their form only carries the metadata needed to convert an already placed
        // instance into refunded rubble.
        private static void RegisterRetiredShelters()
        {
            // The shelter refunds 22 Wood, 8 DeerHide and 6 Resin. The lodge refunds 70 Wood, 25
            // FineWood, 20 Stone, 12 DeerHide and 14 Resin.
            RegisterRetiredShelter("Innangard_Shelter", new RequirementConfig("Wood", 22, 0, true), new RequirementConfig("DeerHide", 8, 0, true), new RequirementConfig("Resin", 6, 0, true));
            RegisterRetiredShelter("Innangard_Lodge", new RequirementConfig("Wood", 70, 0, true), new RequirementConfig("FineWood", 25, 0, true), new RequirementConfig("Stone", 20, 0, true), new RequirementConfig("DeerHide", 12, 0, true), new RequirementConfig("Resin", 14, 0, true));
        }

        // The legacy types share one lifecycle path despite their different layouts.
        private static void RegisterRetiredBuildings()
        {
            // Each keeps its old prefab name and takes its shape from a vanilla workbench,
            // stonecutter or banner. None of them gets a refund list.
            RegisterRetiredBuilding("inn_piece_sawmill", "piece_workbench");
            RegisterRetiredBuilding("inn_piece_mine", "piece_stonecutter");
            RegisterRetiredBuilding("inn_piece_barracks", "piece_banner03");
        }

        /// <summary>
        /// Clones the bed and rebuilds the Piece's resources from refund. When Wood, DeerHide and
        /// Resin all resolve, m_resources becomes those three with recover set. RefundOnRemoval is
        /// switched on only for these shelters.
        /// </summary>
        private static void RegisterRetiredShelter(string prefabName, params RequirementConfig[] refund)
        {
            GameObject retired = CloneRetired(prefabName, "bed", out Piece footprint);
            if (retired == null)
            {
                return;
            }
            if (footprint != null)
            {
                // Each RequirementConfig is mapped to a Piece.Requirement by prefab lookup. The
                // Where runs after that lookup, so an unknown item name is dropped instead of
                // leaving a requirement with a null item.
                footprint.m_resources = refund.Select(wanted => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(wanted.Item)?.GetComponent<ItemDrop>(),
                    m_amount = wanted.Amount,
                    m_recover = true
                }).Where(requirement => requirement.m_resItem != null).ToArray();
            }
            retired.AddComponent<LegacyBuildingCleanup>().RefundOnRemoval = true;
            PrefabManager.Instance.AddPrefab(retired);
        }

        /// <summary>
        /// Retired buildings get a private 6 × 4 container (24 slots) in place of a refund, with
        /// guard-stone checks off. Its backdrop, destroyed-loot prefab and open and close effects
        /// are copied from the wooden chest when that prefab exists; otherwise the container keeps
        /// its defaults.
        /// </summary>
        private static void RegisterRetiredBuilding(string prefabName, string basePrefab)
        {
            GameObject retired = CloneRetired(prefabName, basePrefab, out _);
            if (retired == null)
            {
                return;
            }
            Container container = retired.AddComponent<Container>();
            container.m_name = "$inn_retired_building_stores";
            container.m_width = 6;
            container.m_height = 4;
            container.m_privacy = Container.PrivacySetting.Private;
            container.m_checkGuardStone = false;
            Container source = PrefabManager.Instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
            if (source != null)
            {
                container.m_bkg = source.m_bkg;
                container.m_destroyedLootPrefab = source.m_destroyedLootPrefab;
                container.m_openEffects = source.m_openEffects;
                container.m_closeEffects = source.m_closeEffects;
            }
            // LegacyBuildingCleanup is added without RefundOnRemoval, unlike the retired shelters.
            retired.AddComponent<LegacyBuildingCleanup>();
            PrefabManager.Instance.AddPrefab(retired);
        }

        /// <summary>
        /// Clones the vanilla chest, widens its grid by one column, and appends 30 Coins to
        /// whatever the chest already costs. With no Coins prefab or no resource array, the cost
        /// stays as cloned.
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
                container.m_width++;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$inn_piece_trade_chest";
                piece.m_description = "$inn_piece_trade_chest_desc";
                // Coins, because a toll is coins, and because a settlement with no ore in it still
                // has those.
                ItemDrop coin = PrefabManager.Instance.GetPrefab("Coins")?.GetComponent<ItemDrop>();
                if (coin != null && piece.m_resources != null)
                {
                    List<Piece.Requirement> toll = new List<Piece.Requirement>(piece.m_resources);
                    toll.Add(new Piece.Requirement
                    {
                        m_resItem = coin,
                        m_amount = 30,
                        m_recover = true
                    });
                    piece.m_resources = toll.ToArray();
                }
            }

            BuildMenuCategory.Claim(prefab);
            // The clone is wrapped in a CustomPiece on the hammer's Misc tab. The false argument
            // tells Jotunn not to resolve mock references on a prefab that is already a real
            // vanilla clone.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, PieceTables.Hammer, false)
            {
                Category = PieceCategories.Misc
            });
        }

        // A retired building is no longer PRODUCED, but one built before that still has to
        // TEAR DOWN cleanly: the game finds its prefab by NAME. So the prefab stays, built from the
        // vanilla footprint it reuses. The caller says what getting it back costs, so the two
        // retired shelters really do refund different amounts.
        private static GameObject CloneRetired(string prefabName, string basePrefab, out Piece piece)
        {
            piece = null;
            // A null clone means basePrefab is missing. The warning names the retired prefab, and
            // callers return without registering anything.
            GameObject retired = PrefabManager.Instance.CreateClonedPrefab(prefabName, basePrefab);
            if (retired == null)
            {
                Jotunn.Logger.LogWarning($"Innangard: could not register cleanup for {prefabName}.");
                return null;
            }

            // piece stays null when the clone has no Piece, and RegisterRetiredShelter then skips
            // the refund edit.
            piece = retired.GetComponent<Piece>();
            if (piece != null)
            {
                // The vanilla footprint would put it back on the build menu; it must not.
                piece.enabled = false;
            }

            return retired;
        }

        // A second, trigger-only volume on the PIECE PREFAB.
        private static void AddFrithstoneInteractionVolume(GameObject prefab)
        {
            // The child takes the prefab's layer and is parented without keeping its world
            // position, so it sits in the prefab's local space. FrithstoneProxy is added to it
            // last.
            GameObject volume = new GameObject("inn_frithstone_interaction");
            volume.layer = prefab.layer;
            volume.transform.SetParent(prefab.transform, false);
            BoxCollider box = volume.AddComponent<BoxCollider>();
            box.isTrigger = true;

            // All renderers, including inactive ones, are merged into one bounding box. For
            // example, a stone measuring 1.2 × 2.5 × 1.2 gives a box of 1.6 × 2.9 × 1.6, which is
            // 0.2 of padding on each side; any axis under 0.6 is raised to 1.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length != 0)
            {
                Bounds bounds = renderers[0].bounds;
                for (int index = 1; index < renderers.Length; index++)
                {
                    bounds.Encapsulate(renderers[index].bounds);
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

        // The Frithstone icon, loaded from RAW RGBA bytes the mod embeds in its DLL
        // (`Innangard.FrithstoneIcon.rgba`) rather than from a PNG. A missing or wrong-sized
        // embedded file logs once and returns no icon rather than failing the piece.
        private static Sprite LoadFrithstoneIcon()
        {
            byte[] bytes;
            using (System.IO.Stream stream = typeof(PrefabRegistry).Assembly.GetManifestResourceStream("Innangard.FrithstoneIcon.rgba"))
            {
                if (stream == null)
                {
                    Jotunn.Logger.LogWarning("Innangard: embedded icon Innangard.FrithstoneIcon.rgba not found.");
                    return null;
                }
                // The array is sized from stream.Length. The loop runs because Read may return
                // fewer bytes than asked, and a zero read ends it.
                bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }
            }

            // The array's length is stream.Length, so only a resource of exactly 262144 bytes gets
            // past this check.
            if (bytes.Length != IconBytes)
            {
                Jotunn.Logger.LogWarning($"Innangard: embedded Frithstone icon has an invalid size ({bytes.Length}).");
                return null;
            }

            Texture2D texture = new Texture2D(IconEdge, IconEdge, TextureFormat.RGBA32, false)
            {
                name = "inn_frithstone_icon"
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.LoadRawTextureData(bytes);
            // Passing true as the second argument uploads the pixels and frees the CPU copy, so
            // the texture cannot be read back afterwards.
            texture.Apply(false, true);
            // The sprite covers the whole 256 × 256 texture, with its pivot at the centre and 100
            // pixels per unit.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    /// <summary>What residents say about reaching one chest.</summary>
    internal sealed class ReachCommand : ConsoleCommand
    {
        /// <summary>
        /// Not flagged as a cheat, but Run still returns silently when DebugCommand.Allowed refuses
        /// the command name.
        /// </summary>
        public override string Name => "inn.reach";
        public override string Help => "[resident] - look at a chest: says whether residents can stand somewhere and use it, and why not";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (!DebugCommand.Allowed(Name))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // The chest is the Container on, or above, whatever the local player is hovering. No
            // player, no hover object, or no Container all lead to the same prompt.
            Container chest = player?.GetHoverObject()?.GetComponentInParent<Container>();
            if (chest == null)
            {
                Say("Look at a chest first, then run inn.reach.");
                return;
            }
            Vector3 here = player.transform.position;
            // Arguments are joined with spaces, so a two-word name typed after the command can
            // match a two-word PanelName. The comparison ignores case.
            string named = args.Length > 0 ? string.Join(" ", args) : null;
            // Among valid settlers, optionally filtered by name, the one closest to the player
            // wins. With no argument this is the nearest resident, at any distance.
            SettlerController resident = SettlerController.Instances
                .Where(s => s != null && s.IsValidSettler
                            && (named == null || string.Equals(s.PanelName, named, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(s => Vector3.Distance(s.Position, here))
                .FirstOrDefault();
            if (resident == null)
            {
                Say(named == null ? "No resident nearby." : "No resident called " + named + ".");
                return;
            }
            Say("---- inn.reach: " + ChestLabels.AsDestination(chest) + " ----");
            // ExplainReach is measured from the player's position, and each line it returns is
            // printed as given.
            foreach (string reason in resident.ExplainReach(chest.gameObject, here))
            {
                Say(reason);
            }
        }

        /// <summary>
        /// Prints to the in-game console when one exists, and writes the same line to the log
        /// either way.
        /// </summary>
        private static void Say(string text)
        {
            Console.instance?.Print(text);
            Jotunn.Logger.LogInfo("Innangard[reach]: " + text);
        }
    }

    /// <summary>
    /// Runs before Plant.UpdateHealth on every plant, but only changes plants whose network view is
    /// valid and whose ZDO carries the inn_lumber_replant flag. The change is made on that plant
    /// instance only.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "UpdateHealth")]
    internal static class ReplantedTreeHealthPatch
    {
        private static void Prefix(Plant __instance)
        {
            ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.GetZDO().GetBool("inn_lumber_replant"))
            {
                // A replacement seedling is planted in the same turn; the vanilla cultivated-ground
                // guard would destroy that tree.
                __instance.m_needCultivatedGround = false;
            }
        }
    }

    /// <summary>
    /// Prefix on Chair.Interact. A hold interaction, or a seat that SettlerSeats does not report as
    /// reserved, passes through to vanilla. Otherwise vanilla Interact is skipped and false is
    /// returned.
    /// </summary>
    [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
    internal static class ReservedSeatPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Chair __instance, Humanoid human, bool hold, ref bool __result)
        {
            if (hold || !SettlerSeats.IsSeatReserved(__instance))
            {
                return true;
            }
            // Only the local player sees the blocked message. Other humanoids are refused
            // silently.
            if (human is Player player && player == Player.m_localPlayer)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            }
            __result = false;
            return false;
        }
    }
}
