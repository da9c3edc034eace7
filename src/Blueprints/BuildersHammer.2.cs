using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Registers every captured blueprint as a 'build piece' of the Builder's Hammer, so the
    /// hammer's own piece menu carries the library: open the hammer's menu and pick one.
    ///
    /// Every entry is a clone of `Innangard_SiteStake` with its visuals switched off, a
    /// stripped-down preview of the blueprint's pieces underneath, and a
    /// `BlueprintPlacement` script that lays the real blueprint out where it is built.
    /// </summary>
    internal static class BuildersHammer
    {
        /// <summary>
        /// Both names are shared keys: the table is looked up by this name wherever the menu is
        /// read, and the hammer item and its key hint are tied together by the item name.
        /// </summary>
        internal const string PieceTableName = "Innangard_BlueprintTable";
        internal const string HammerName = "Innangard_BuildersHammer";

        /// <summary>Maps a build-piece prefab to the blueprint file behind it.</summary>
        private static readonly Dictionary<int, string> Files = new Dictionary<int, string>();

        /// <summary>
        /// Returns null when the hash belongs to no entry registered in this session; the caller
        /// then falls back to other sources for the file.
        /// </summary>
        internal static string FileFor(int prefabHash)
        {
            // Keyed by the stable hash of the entry's prefab name, the same value a placed entry's
            // ZDO reports as its prefab.
            return Files.TryGetValue(prefabHash, out string file) ? file : null;
        }

        private static bool _tableMade;

        /// <summary>
        /// The custom build menu of the Builder's Hammer. Created once, at load time.
        /// </summary>
        internal static void CreateTable()
        {
            // Repeated calls would try to add a second table under the same name, so only the
            // first call does anything.
            if (_tableMade) return;
            _tableMade = true;
            PieceManager.Instance.AddPieceTable(new CustomPieceTable(PieceTableName, new PieceTableConfig {
                // The remove tool is the way to cancel a plan.
                CanRemovePieces = true,
                UseCategories = false,
                UseCustomCategories = false,
            }));
        }

        /// <summary>
        /// Puts the game's `piece_repair` into the table, so the hammer has an entry that
        /// shows nothing.
        /// </summary>
        internal static void CreateRepairMode()
        {
            // If the prefab is missing, a warning is logged and the table simply lacks this entry;
            // nothing else depends on it.
            var repair = PrefabManager.Instance.GetPrefab("piece_repair");
            if (repair == null)
            {
                Jotunn.Logger.LogWarning("Innangard: this game has no piece_repair, so the Builder's Hammer has no way to show nothing; every entry will draw its building.");
                return;
            }
            PieceManager.Instance.RegisterPieceInPieceTable(repair, PieceTableName, null);
        }

        /// <summary>
        /// The Builder's Hammer itself: a clone of the game's hammer, crafted at the workbench,
        /// whose build menu is the blueprint table and which carries the capture key hint.
        /// </summary>
        internal static void CreateHammer()
        {
            var config = new ItemConfig();
            config.Name = "$inn_item_builders_hammer";
            config.Description = "$inn_item_builders_hammer_desc";
            config.CraftingStation = CraftingStations.Workbench;
            config.Requirements = new[] {
                new RequirementConfig("Wood", 6, 0, true),
                new RequirementConfig("Stone", 4, 0, true),
            };

            var item = new CustomItem(HammerName, "Hammer", config);
            if (item.ItemPrefab == null)
            {
                Jotunn.Logger.LogError("Innangard: could not build the Builder's Hammer.");
                return;
            }

            // The capture button is registered under the plugin's id, and the key hint shows it
            // only while this hammer is the item in hand.
            var capture = new ButtonConfig {
                Name = "InnangardCaptureBlueprint",
                ShortcutConfig = InnConfig.CaptureKey,
                HintToken = "$inn_bp_capture_hint",
            };
            InputManager.Instance.AddButton("com.talritor.innangard", capture);
            KeyHintManager.Instance.AddKeyHint(new KeyHintConfig {
                Item = HammerName,
                ButtonConfigs = new[] { capture },
            });

            // Pointing the item's build pieces at the custom table is what makes the hammer open
            // the blueprint menu instead of the stock one.
            var drop = item.ItemPrefab.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_shared.m_buildPieces = PieceManager.Instance.GetPieceTable(PieceTableName);
            }
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Makes every entry of the table known to the local player while the Builder's
        /// Hammer's menu is the one in hand, and refreshes what the menu offers.
        /// </summary>
        internal static void ShowNewlyCaptured()
        {
            var player = Player.m_localPlayer;
            var table = PieceManager.Instance.GetPieceTable(PieceTableName);
            // Only acts while this table is the menu in hand; with any other tool out, the known
            // pieces and list are left alone.
            if (player == null || table == null || player.m_buildPieces != table) return;

            foreach (var prefab in table.m_pieces)
            {
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null)
                {
                    // Entries carry no resources or station, so adding them to known pieces is
                    // what makes newly captured ones show up without a relog.
                    player.AddKnownPiece(piece);
                }
            }
            player.UpdateAvailablePiecesList();
        }

        /// <summary>Whether the hammer's menu already offers the blueprint in this file.</summary>
        internal static bool IsOffered(string file)
        {
            // Must build the name exactly as Register does, or an offered blueprint would be
            // reported as not offered.
            var name = "Innangard_Blueprint_" + Sanitise(Path.GetFileNameWithoutExtension(file));
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return false;

            var table = PieceManager.Instance.GetPieceTable(PieceTableName);
            if (table?.m_pieces == null) return false;
            return table.m_pieces.Contains(prefab);
        }

        // ------------------------------------------------------------------
        // Registration.
        // ------------------------------------------------------------------

        internal static void RegisterBlueprints()
        {
            // With the builder switched off nothing is registered, and the menu holds only what
            // was added before.
            if (!InnConfig.BuilderEnabled.Value) return;

            int added = 0;
            int refreshed = 0;
            // Register returns false both for a refresh and for a failure, so IsOffered tells
            // these apart to count only real refreshes.
            foreach (var file in BlueprintLibrary.Known(true))
            {
                if (Register(file))
                {
                    added++;
                }
                else if (IsOffered(file))
                {
                    refreshed++;
                }
            }
            Jotunn.Logger.LogInfo(string.Format("Innangard: Builder's Hammer took {0} new and refreshed {1} blueprint(s)", added, refreshed));
        }

        /// <summary>
        /// Offers one blueprint file in the hammer's menu. Returns true only for a new entry;
        /// an entry that already exists is refreshed instead.
        /// </summary>
        private static bool Register(string file)
        {
            try
            {
                var blueprint = Blueprint.FromFile(file);
                // Blueprints with no pieces get no entry, so they never show in the menu.
                if (blueprint == null || blueprint.Pieces.Count == 0) return false;

                // Distinct file names can map to the same prefab name, for example "a b" and "a-b"
                // both become "a_b"; the later file then refreshes the earlier entry rather than
                // getting its own.
                var name = "Innangard_Blueprint_" + Sanitise(Path.GetFileNameWithoutExtension(file));
                var existing = PrefabManager.Instance.GetPrefab(name);
                if (existing != null)
                {
                    Refresh(existing, blueprint);
                    return false;
                }

                // The clone keeps the stake's Piece and network view, so the entry is buildable
                // and syncs like any placed piece.
                var entry = PrefabManager.Instance.CreateClonedPrefab(name, "Innangard_SiteStake");
                if (entry == null) return false;

                // The stake behaviour is dropped so a built entry is not treated as a site;
                // BlueprintPlacement takes over when it spawns.
                UnityEngine.Object.DestroyImmediate(entry.GetComponent<SiteStake>());
                entry.transform.localScale = Vector3.one;

                // The stake's own looks are switched off; the preview below is what is drawn.
                foreach (var renderer in entry.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = false;
                }

                entry.AddComponent<BlueprintPlacement>().BlueprintFile = file;
                // Lets BlueprintPlacement find the file from the ZDO's prefab hash when its own
                // field is empty on a spawned instance.
                Files[StringExtensionMethods.GetStableHashCode(name)] = file;

                var piece = entry.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = blueprint.Name;
                    piece.m_description = string.Format(Localization.instance.Localize("$inn_blueprint_pieces"), blueprint.Pieces.Count);
                    // Empty resources and no station make the entry free to place anywhere; every
                    // placement limit below is cleared so the whole blueprint decides fit, not the
                    // stake.
                    piece.m_resources = new Piece.Requirement[0];
                    piece.m_craftingStation = null;
                    piece.m_icon = HammerIcon();
                    piece.m_enabled = true;
                    // Clip-everything lets the entry overlap terrain and existing pieces, since
                    // the real layout is checked per piece afterwards.
                    piece.m_clipEverything = true;
                    piece.m_groundOnly = false;
                    piece.m_cultivatedGroundOnly = false;
                    piece.m_notOnFloor = false;
                    piece.m_notOnWood = false;
                    piece.m_notOnTiltingSurface = false;
                    piece.m_inCeilingOnly = false;
                    piece.m_onlyInTeleportArea = false;
                    piece.m_noInWater = false;
                    piece.m_allowedInDungeons = true;
                    piece.m_spaceRequirement = 0f;
                    piece.m_repairPiece = false;
                    piece.m_canBeRemoved = true;
                }

                var unbuildable = AddPreview(entry, blueprint);
                if (unbuildable.NoPrefab.Count > 0)
                {
                    Jotunn.Logger.LogWarning("Innangard: " + Path.GetFileName(file) + " names pieces that did not resolve to any prefab here; skipped: " + unbuildable.Say(unbuildable.NoPrefab));
                }
                if (unbuildable.NotAPiece.Count > 0)
                {
                    Jotunn.Logger.LogInfo("Innangard: " + Path.GetFileName(file) + " captured things no hammer can build - trees, bushes, props and the like - so they are not planned: " + unbuildable.Say(unbuildable.NotAPiece));
                }

                PieceManager.Instance.RegisterPieceInPieceTable(entry, PieceTableName, null);
                // Registering may leave the live table unchanged if it was already built, so Seat
                // adds the entry directly as well.
                Seat(entry);
                // PlanPieceDB is told about the entry here, after it is fully set up and in the
                // table.
                PlanPieceDB.Announce(entry);
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Innangard: could not offer " + Path.GetFileName(file) + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Makes sure the live table holds the entry, and refreshes the player's menu.</summary>
        private static void Seat(GameObject entry)
        {
            var table = PieceManager.Instance.GetPieceTable(PieceTableName);
            if (table?.m_pieces != null && !table.m_pieces.Contains(entry))
            {
                table.m_pieces.Add(entry);
            }
            Player.m_localPlayer?.UpdateAvailablePiecesList();
        }

        /// <summary>Rebuilds an existing entry's preview, name and description from the blueprint.</summary>
        private static void Refresh(GameObject entry, Blueprint blueprint)
        {
            // Children are gathered first because destroying them while iterating the transform
            // would skip some.
            var children = new List<GameObject>();
            foreach (Transform child in entry.transform)
            {
                children.Add(child.gameObject);
            }
            foreach (var child in children)
            {
                // DestroyImmediate is used so the old preview is gone before AddPreview adds the
                // new one in the same frame.
                UnityEngine.Object.DestroyImmediate(child);
            }

            var piece = entry.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = blueprint.Name;
                piece.m_description = string.Format(Localization.instance.Localize("$inn_blueprint_pieces"), blueprint.Pieces.Count);
            }

            // The unbuildable report is dropped here; warnings about unresolved pieces are only
            // logged for a new entry.
            AddPreview(entry, blueprint);
            Seat(entry);
            Jotunn.Logger.LogInfo(string.Format("Innangard: refreshed the hammer entry for {0} ({1} piece(s))", blueprint.Name, blueprint.Pieces.Count));
        }

        /// <summary>
        /// Hangs a stripped copy of each plannable piece under the entry, at most 200 of them,
        /// and reports what could not be planned.
        /// </summary>
        private static Unbuildable AddPreview(GameObject root, Blueprint blueprint)
        {
            int shown = 0;
            var unbuildable = new Unbuildable();
            foreach (var part in blueprint.Pieces)
            {
                // The live scene's prefabs are preferred; the Jotunn registry covers prefabs the
                // scene does not list.
                var prefab = ZNetScene.instance?.GetPrefab(part.Name) ?? PrefabManager.Instance.GetPrefab(part.Name);
                var plan = PlanPieceDB.For(prefab);
                if (plan == null)
                {
                    // A null prefab means the name resolved to nothing; a prefab without a plan is
                    // something no hammer builds, such as a tree.
                    Unbuildable.Note(prefab == null ? unbuildable.NoPrefab : unbuildable.NotAPiece, part.Name);
                }
                else if (shown < 200)
                {
                    bool initWasOff = ZNetView.m_forceDisableInit;
                    ZNetView.m_forceDisableInit = true;
                    GameObject copy;
                    try { copy = UnityEngine.Object.Instantiate(plan, root.transform); }
                    finally { ZNetView.m_forceDisableInit = initWasOff; }
                    copy.transform.localPosition = part.Position;
                    copy.transform.localRotation = part.Rotation;
                    // A scale of near zero (squared length under 0.0001) is treated as unset and
                    // replaced with 1, so such pieces are not drawn invisible.
                    copy.transform.localScale = part.Scale.sqrMagnitude > 0.0001f ? part.Scale : Vector3.one;
                    Strip(copy);
                    shown++;
                }
            }
            return unbuildable;
        }

        /// <summary>Leaves only the looks of a preview copy, on the ghost layer.</summary>
        private static void Strip(GameObject copy)
        {
            // Every behaviour, collider, joint, body, light, particle system and sound is removed
            // so the preview cannot act, collide, glow or play.
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (var joint in copy.GetComponentsInChildren<Joint>(true))
            {
                UnityEngine.Object.DestroyImmediate(joint);
            }
            foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            foreach (var light in copy.GetComponentsInChildren<Light>(true))
            {
                UnityEngine.Object.DestroyImmediate(light);
            }
            foreach (var particles in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                UnityEngine.Object.DestroyImmediate(particles);
            }
            foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(audio);
            }
            // If there is no "ghost" layer, NameToLayer gives -1 and SetLayer leaves the layers
            // unchanged.
            SetLayer(copy, LayerMask.NameToLayer("ghost"));
        }

        private static void SetLayer(GameObject go, int layer)
        {
            if (layer < 0) return;
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayer(child.gameObject, layer);
            }
        }

        /// <summary>The game's own hammer icon, used for every entry.</summary>
        private static Sprite HammerIcon()
        {
            var prefab = PrefabManager.Instance.GetPrefab("Hammer");
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var icons = drop?.m_itemData?.m_shared?.m_icons;
            // Entries get a null icon when the stock hammer or its icons cannot be found.
            if (icons != null && icons.Length != 0)
            {
                return icons[0];
            }
            return null;
        }

        private static string Sanitise(string name)
        {
            var builder = new StringBuilder();
            foreach (char c in name)
            {
                // Anything not a letter or digit becomes an underscore, so "My Hall-2" gives
                // "My_Hall_2".
                builder.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            return builder.ToString();
        }

        /// <summary>What a blueprint names that cannot be planned, counted by name.</summary>
        internal sealed class Unbuildable
        {
            internal readonly Dictionary<string, int> NoPrefab = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> NotAPiece = new Dictionary<string, int>();

            internal int Total => Count(NoPrefab) + Count(NotAPiece);

            /// <summary>
            /// Sums counts, not kinds: two walls and one door give 3.
            /// </summary>
            private static int Count(Dictionary<string, int> of)
            {
                int total = 0;
                foreach (var value in of.Values)
                {
                    total += value;
                }
                return total;
            }

            internal static void Note(Dictionary<string, int> into, string name)
            {
                // A missing name leaves count at 0, so its first note stores 1.
                into.TryGetValue(name, out int count);
                into[name] = count + 1;
            }

            /// <summary>The eight most frequent names with their counts, then how many kinds are left.</summary>
            internal string Say(Dictionary<string, int> of)
            {
                var entries = new List<KeyValuePair<string, int>>(of);
                // Sorts by count, highest first; names with equal counts may come out in any
                // order.
                entries.Sort((left, right) => right.Value.CompareTo(left.Value));

                var parts = new List<string>();
                for (int i = 0; i < entries.Count && i < 8; i++)
                {
                    parts.Add(string.Format("{0} x {1}", entries[i].Value, entries[i].Key));
                }
                // With 11 kinds, eight are listed and the rest reads "and 3 more kind(s)".
                if (entries.Count > 8)
                {
                    parts.Add(string.Format("and {0} more kind(s)", entries.Count - 8));
                }
                return string.Join(", ", parts);
            }
        }
    }
}
