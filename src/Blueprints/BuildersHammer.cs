using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// The Builder's Hammer — an item and a piece-table of its own, one entry
    /// per blueprint, and the ghost preview patch that draws a blueprint under
    /// the hammer.
    /// </summary>
    internal static class BuildersHammer
    {
        internal const string PieceTableName = "Innangard_BlueprintTable";
        internal const string HammerName = "Innangard_BuildersHammer";

        // Prefab hash -> blueprint path. Held on this device only.
        private static readonly Dictionary<int, string> Files = new Dictionary<int, string>();

        // The blueprint file behind an entry's prefab hash, or null.
        internal static string FileFor(int prefabHash)
        {
            string file;
            return Files.TryGetValue(prefabHash, out file) ? file : null;
        }

        /// <summary>
        /// The hammer's table. Registered once, so it is on the inventory item
        /// and matches by name across client and server.
        /// </summary>
        internal static void CreateTable()
        {
            // The guard keeps a second call from registering the table twice.
            if (_tableMade) return;
            _tableMade = true;

            PieceTableConfig config = new PieceTableConfig();
            config.CanRemovePieces = true;
            config.UseCategories = false;
            config.UseCustomCategories = false;
            PieceManager.Instance.AddPieceTable(new CustomPieceTable(PieceTableName, config));
        }

        private static bool _tableMade;

        /// <summary>
        /// One entry ahead of the captured plans, so the table is never empty.
        /// While showing it, the hammer draws nothing - piece_repair is a tool,
        /// not a building.
        /// </summary>
        internal static void CreateRepairMode()
        {
            GameObject repair = PrefabManager.Instance.GetPrefab("piece_repair");
            if (repair == null)
            {
                Jotunn.Logger.LogWarning("Innangard: this game has no piece_repair, so the Builder's Hammer has no way to show nothing; every entry will draw its building.");
                return;
            }

            // This is registered in CreateRepairMode, which comes ahead of the blueprint entries
            // on the table.
            PieceManager.Instance.RegisterPieceInPieceTable(repair, PieceTableName, null);
        }

        /// <summary>
        /// The tool itself: a clone of the Hammer, made at the workbench, that
        /// carries the blueprint table.
        /// </summary>
        internal static void CreateHammer()
        {
            ItemConfig config = new ItemConfig();
            config.Name = "$inn_item_builders_hammer";
            config.Description = "$inn_item_builders_hammer_desc";
            config.CraftingStation = CraftingStations.Workbench;
            config.Requirements = new[]
            {
                new RequirementConfig("Wood", 6, 0, true),
                new RequirementConfig("Stone", 4, 0, true),
            };

            // The item is a copy of the vanilla "Hammer" under HammerName, with its own recipe.
            CustomItem item = new CustomItem(HammerName, "Hammer", config);
            if (item.ItemPrefab == null)
            {
                Jotunn.Logger.LogError("Innangard: could not build the Builder's Hammer.");
                return;
            }

            // Capturing a blueprint has a key of its own, and it is the player's
            // own to rebind.
            ButtonConfig capture = new ButtonConfig();
            capture.Name = "InnangardCaptureBlueprint";
            capture.ShortcutConfig = InnConfig.CaptureKey;
            capture.HintToken = "$inn_bp_capture_hint";
            InputManager.Instance.AddButton(InnConstants.PluginGuid, capture);
            if (InnConfig.CaptureKey != null)
            {
                InnConfig.CaptureKey.SettingChanged += (_, __) =>
                {
                    // The key is rebound only if ZInput already holds the button. Only MainKey is
                    // passed on; the shortcut's modifiers are not.
                    if (ZInput.instance?.m_buttons != null
                        && ZInput.instance.m_buttons.TryGetValue(capture.Name, out ZInput.ButtonDef b))
                        b.Rebind(ZInput.KeyCodeToPath(InnConfig.CaptureKey.Value.MainKey));
                };
            }

            // Deleting has a key too.
            ButtonConfig delete = new ButtonConfig();
            delete.Name = "InnangardDeleteBlueprint";
            delete.ShortcutConfig = InnConfig.DeleteBlueprintKey;
            delete.HintToken = "$inn_bp_delete_key_hint";
            InputManager.Instance.AddButton(InnConstants.PluginGuid, delete);
            if (InnConfig.DeleteBlueprintKey != null)
            {
                InnConfig.DeleteBlueprintKey.SettingChanged += (_, __) =>
                {
                    if (ZInput.instance?.m_buttons != null
                        && ZInput.instance.m_buttons.TryGetValue(delete.Name, out ZInput.ButtonDef b))
                        b.Rebind(ZInput.KeyCodeToPath(InnConfig.DeleteBlueprintKey.Value.MainKey));
                };
            }

            // CreateTable must have run first, so the table exists under PieceTableName when the
            // hammer takes it as its build pieces.
            ItemDrop drop = item.ItemPrefab.GetComponent<ItemDrop>();
            if (drop != null)
                drop.m_itemData.m_shared.m_buildPieces =
                    PieceManager.Instance.GetPieceTable(PieceTableName);

            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Puts a blueprint just captured on screen without making the player
        /// reopen the menu: every entry on the table becomes known, and the
        /// available list is rebuilt.
        /// </summary>
        internal static void ShowNewlyCaptured()
        {
            Player me = Player.m_localPlayer;
            PieceTable table = PieceManager.Instance.GetPieceTable(PieceTableName);
            // This does nothing unless the player is holding this hammer's table right now.
            if (me == null || table == null || me.m_buildPieces != table) return;

            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                // Marking every entry as known lets new blueprints show up without being learned.
                if (piece != null) me.AddKnownPiece(piece);
            }

            me.UpdateAvailablePiecesList();
        }

        /// <summary>
        /// Takes a blueprint off the hammer menu and out of the cache.
        /// </summary>
        internal static void Unregister(string file)
        {
            if (string.IsNullOrEmpty(file)) return;

            // This derivation must match Register and IsOffered. For example, "My House.json"
            // becomes "Innangard_Blueprint_My_House".
            string entryName = "Innangard_Blueprint_" + Sanitise(System.IO.Path.GetFileNameWithoutExtension(file));
            Files.Remove(StringExtensionMethods.GetStableHashCode(entryName));

            GameObject entry = PrefabManager.Instance.GetPrefab(entryName);
            PieceTable table = PieceManager.Instance.GetPieceTable(PieceTableName);
            // The prefab stays registered and only leaves the table. A later Register finds it and
            // refreshes it, which puts it back on the table.
            if (entry != null && table?.m_pieces != null) table.m_pieces.Remove(entry);

            Player.m_localPlayer?.UpdateAvailablePiecesList();
        }

        /// <summary>
        /// Whether an entry for this blueprint is on this hammer's table.
        /// </summary>
        internal static bool IsOffered(string file)
        {
            string entryName = "Innangard_Blueprint_" + Sanitise(System.IO.Path.GetFileNameWithoutExtension(file));
            GameObject entry = PrefabManager.Instance.GetPrefab(entryName);
            if (entry == null) return false;

            PieceTable table = PieceManager.Instance.GetPieceTable(PieceTableName);
            return table?.m_pieces != null && table.m_pieces.Contains(entry);
        }

        /// <summary>
        /// Lays out an entry per blueprint file. An entry that already exists is
        /// refreshed in place instead of made again.
        /// </summary>
        internal static void RegisterBlueprints()
        {
            // With the builder switched off, no entries are made or refreshed.
            if (!InnConfig.BuilderEnabled.Value) return;

            int made = 0;
            int refreshed = 0;
            foreach (string file in BlueprintLibrary.Known(true))
            {
                // A file that returns false and is not on the table counts as neither new nor
                // refreshed, for example an empty or unreadable blueprint.
                if (Register(file)) made++;
                else if (IsOffered(file)) refreshed++;
            }
            Jotunn.Logger.LogInfo($"Innangard: Builder's Hammer took {made} new and refreshed {refreshed} blueprint(s)");
        }

        /// <summary>Returns true if a new prefab was created.</summary>
        private static bool Register(string file)
        {
            try
            {
                Blueprint blueprint = Blueprint.FromFile(file);
                // A blueprint with no pieces gets no entry.
                if (blueprint == null || blueprint.Pieces.Count == 0) return false;

                string entryName = "Innangard_Blueprint_" + Sanitise(System.IO.Path.GetFileNameWithoutExtension(file));

                GameObject existing = PrefabManager.Instance.GetPrefab(entryName);
                if (existing != null)
                {
                    Refresh(existing, blueprint, file);
                    return false;
                }

                // Cloned from the site stake, which is already a placeable piece.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(entryName, "Innangard_SiteStake");
                if (prefab == null) return false;

                // The clone is still the stake: left in place it would act as a
                // site of its own.
                Object.DestroyImmediate(prefab.GetComponent<SiteStake>());
                prefab.transform.localScale = Vector3.one;

                // Draw nothing of the stake itself; the preview patch below puts
                // the blueprint's pieces under the ghost.
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;

                // The file is kept both on the prefab and in the hash map; the map is the fallback
                // when a spawned copy has lost the field.
                prefab.AddComponent<BlueprintPlacement>().BlueprintFile = file;
                Files[StringExtensionMethods.GetStableHashCode(entryName)] = file;

                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = Readable(blueprint.Name);
                    piece.m_description = Describe(blueprint);
                    // No cost of its own.
                    piece.m_resources = new Piece.Requirement[0];
                    piece.m_craftingStation = null;
                    piece.m_icon = HammerIcon();
                    // HammerIcon is set first as the default. Dress runs after it, so anything
                    // Dress sets takes precedence.
                    BlueprintIcons.Dress(piece, file);
                    piece.m_enabled = true;
                    // Every placement rule is lifted, so the entry can be put down anywhere the
                    // stake's ghost can go.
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

                PieceManager.Instance.RegisterPieceInPieceTable(prefab, PieceTableName, null);

                // Seat it on the table by hand as well and let the UI rebuild.
                Seat(prefab);
                PlanPieceDB.Announce(prefab);
                return true;
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"Innangard: could not offer {System.IO.Path.GetFileName(file)}: {ex.Message}");
                return false;
            }
        }

        private static void Seat(GameObject entry)
        {
            PieceTable table = PieceManager.Instance.GetPieceTable(PieceTableName);
            if (table?.m_pieces != null && !table.m_pieces.Contains(entry))
                table.m_pieces.Add(entry);

            Player.m_localPlayer?.UpdateAvailablePiecesList();
        }

        /// <summary>
        /// For a blueprint whose entry already exists. Re-render anything
        /// already aimed at.
        /// </summary>
        private static void Refresh(GameObject entry, Blueprint blueprint, string file)
        {
            // entry.name is the same name Register hashed, so the key matches the one set there.
            Files[StringExtensionMethods.GetStableHashCode(entry.name)] = file;

            Piece piece = entry.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = Readable(blueprint.Name);
                piece.m_description = Describe(blueprint);
                BlueprintIcons.Dress(piece, file);
            }

            Seat(entry);

            Player me = Player.m_localPlayer;
            // The ghost is rebuilt only when the player is aiming with a blueprint entry, so that
            // the new pieces are shown.
            if (me != null && me.m_placementGhost != null
                && me.m_placementGhost.GetComponent<BlueprintPlacement>() != null)
                me.SetupPlacementGhost();

            Jotunn.Logger.LogInfo($"Innangard: refreshed the hammer entry for {blueprint.Name} ({blueprint.Pieces.Count} piece(s))");
        }

        /// <summary>
        /// Descriptions the capture paths fill in by themselves; they say nothing
        /// worth showing.
        /// </summary>
        private static readonly string[] CaptureDefaults =
        {
            "Captured in world with inn.bp.capture.",
            "Captured from a building in the world.",
        };

        private static string Describe(Blueprint blueprint)
        {
            string count = string.Format(
                Localization.instance.Localize("$inn_blueprint_pieces"), blueprint.Pieces.Count);

            // Descriptions are trimmed and compared ignoring case, so "captured in world with
            // inn.bp.capture. " still counts as a default.
            var said = (blueprint.Description ?? string.Empty).Trim();
            foreach (string left in CaptureDefaults)
                if (string.Equals(said, left, System.StringComparison.OrdinalIgnoreCase)) said = string.Empty;

            // A description somebody wrote goes above the piece count.
            return said.Length > 0 ? said + "\n" + count : count;
        }

        // A name starting with $ is a key to translate; anything else reads
        // better with spaces for underscores.
        internal static string Readable(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            string said = Localization.instance.Localize(name);
            // A name like "Long_Hall" reads "Long Hall". A $ key keeps its translated text as it
            // is.
            return name.StartsWith("$") ? said : said.Replace('_', ' ');
        }

        /// <summary>
        /// Most pieces copied into one preview, so a large build does not stall.
        /// </summary>
        private const int PreviewCap = 200;

        /// <summary>
        /// Ghost of a blueprint's pieces, for the placement ghost under the
        /// hammer.
        /// </summary>
        internal static void BuildGhostPreview(GameObject ghostRoot, string file)
        {
            if (ghostRoot == null || string.IsNullOrEmpty(file)) return;

            // A name that cannot be found is tried as a path as it stands.
            string path = BlueprintLibrary.Find(file) ?? file;
            Blueprint blueprint = Blueprint.FromFile(path);
            if (blueprint == null || blueprint.Pieces.Count == 0) return;

            Unbuildable lost = AddPreview(ghostRoot, blueprint);
            if (lost.NoPrefab.Count > 0)
                Jotunn.Logger.LogWarning("Innangard: " + System.IO.Path.GetFileName(path)
                    + " names pieces that did not resolve to any prefab here; skipped: "
                    + lost.Say(lost.NoPrefab));
            if (lost.NotAPiece.Count > 0)
                Jotunn.Logger.LogInfo("Innangard: " + System.IO.Path.GetFileName(path)
                    + " captured things no hammer can build - trees, bushes, props and the like - so they are not planned: "
                    + lost.Say(lost.NotAPiece));
        }

        /// <summary>
        /// What the ghost will not show, and why: prefabs that are missing here,
        /// and objects that are not buildable pieces.
        /// </summary>
        internal sealed class Unbuildable
        {
            internal readonly Dictionary<string, int> NoPrefab = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> NotAPiece = new Dictionary<string, int>();

            internal int Total { get { return Count(NoPrefab) + Count(NotAPiece); } }

            private static int Count(Dictionary<string, int> of)
            {
                int n = 0;
                foreach (int v in of.Values) n += v;
                return n;
            }

            /// <summary>
            /// TryGetValue leaves c at 0 for a new name, so the first note stores 1.
            /// </summary>
            internal static void Note(Dictionary<string, int> into, string name)
            {
                int c;
                into.TryGetValue(name, out c);
                into[name] = c + 1;
            }

            /// <summary>Most common first, capped - the tail is of no use to read.</summary>
            internal string Say(Dictionary<string, int> of)
            {
                var all = new System.Collections.Generic.List<KeyValuePair<string, int>>(of);
                // Sorted by count, highest first. List.Sort is not stable, so kinds with equal
                // counts come out in no fixed order.
                all.Sort((a, b) => b.Value.CompareTo(a.Value));

                var parts = new System.Collections.Generic.List<string>();
                // At most 8 kinds are listed. With 11 kinds, 8 are listed followed by "and 3 more
                // kind(s)".
                for (int i = 0; i < all.Count && i < 8; i++)
                    parts.Add(all[i].Value + " x " + all[i].Key);
                if (all.Count > 8) parts.Add("and " + (all.Count - 8) + " more kind(s)");
                return string.Join(", ", parts);
            }
        }

        private static Unbuildable AddPreview(GameObject root, Blueprint blueprint)
        {
            int made = 0;
            var lost = new Unbuildable();
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                // The game's own scene is tried first, then Jotunn's prefabs. ?. covers the case
                // where there is no ZNetScene yet.
                GameObject prefab = ZNetScene.instance?.GetPrefab(piece.Name)
                                    ?? PrefabManager.Instance.GetPrefab(piece.Name);

                // Only prefabs PlanPieceDB knows how to build as a piece are
                // previewable at all.
                var match = PlanPieceDB.For(prefab);
                if (match == null)
                {
                    // A name with no prefab goes to NoPrefab. A prefab that PlanPieceDB gives
                    // nothing for goes to NotAPiece.
                    Unbuildable.Note(prefab == null ? lost.NoPrefab : lost.NotAPiece, piece.Name);
                    continue;
                }

                // continue, not break, so pieces past the cap are still checked and any lost ones
                // are still counted.
                if (made >= PreviewCap) continue;

                // The copy is made from what PlanPieceDB returns, not from the looked-up prefab.
                // It is placed by the piece's position, rotation and scale relative to the ghost
                // root.
                bool initWasOff = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject copy;
                try { copy = Object.Instantiate(match, root.transform); }
                finally { ZNetView.m_forceDisableInit = initWasOff; }
                copy.transform.localPosition = piece.Position;
                copy.transform.localRotation = piece.Rotation;
                // A scale with length under 0.01 (sqrMagnitude 0.0001) is treated as unset and
                // becomes one.
                copy.transform.localScale = piece.Scale.sqrMagnitude > 0.0001f ? piece.Scale : Vector3.one;
                Strip(copy);
                made++;
            }

            return lost;
        }

        /// <summary>
        /// Off the ghost copies, everything that behaves, collides, lights or sounds.
        /// </summary>
        private static void Strip(GameObject copy)
        {
            // Scripts, colliders, joints and so on are removed so the copies do not run, collide,
            // light or make sound. Joints go before Rigidbodies because a Joint requires a
            // Rigidbody, and Unity will not remove the body while a joint is still on it.
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) Object.DestroyImmediate(behaviour);
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(collider);
            foreach (var joint in copy.GetComponentsInChildren<Joint>(true))
                Object.DestroyImmediate(joint);
            foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
                Object.DestroyImmediate(body);
            foreach (var light in copy.GetComponentsInChildren<Light>(true))
                Object.DestroyImmediate(light);
            foreach (var system in copy.GetComponentsInChildren<ParticleSystem>(true))
                Object.DestroyImmediate(system);
            foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true))
                Object.DestroyImmediate(audio);

            // Drawn on the ghost layer, like the placement ghost itself.
            SetLayer(copy, LayerMask.NameToLayer("ghost"));
        }

        private static void SetLayer(GameObject go, int layer)
        {
            if (layer < 0) return;
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayer(child.gameObject, layer);
        }

        /// <summary>
        /// A blueprint entry wears the Hammer's icon, since the prefab it is
        /// cloned from has no icon of its own.
        /// </summary>
        private static UnityEngine.Sprite HammerIcon()
        {
            GameObject hammer = PrefabManager.Instance.GetPrefab("Hammer");
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            // The icon is null when the Hammer prefab or its icons cannot be found.
            return drop?.m_itemData?.m_shared?.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0
                ? drop.m_itemData.m_shared.m_icons[0] : null;
        }

        /// <summary>
        /// Every character that is not a letter or digit becomes '_', so "a b" and "a-b" give the
        /// same entry name.
        /// </summary>
        private static string Sanitise(string name)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in name)
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        // ----------------------------------------------------------- preview --

        /// <summary>
        /// Makes the placement ghost somebody is standing there with into a
        /// picture of the blueprint's pieces.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static class BlueprintGhostPreviewPatch
        {
            [HarmonyLib.HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                // Only the local player's ghost is dressed. This runs after SetupPlacementGhost
                // has built the ghost, so the pieces are added to it.
                if (__instance == null || __instance != Player.m_localPlayer
                    || __instance.m_placementGhost == null) return;

                var placement = __instance.m_placementGhost.GetComponent<BlueprintPlacement>();
                if (placement == null) return;

                string file = placement.BlueprintFile;
                if (string.IsNullOrEmpty(file))
                {
                    ZNetView nview = __instance.m_placementGhost.GetComponent<ZNetView>();
                    // A ghost without a valid ZNetView has no prefab hash, so the preview is
                    // skipped.
                    if (nview != null && nview.IsValid())
                        file = FileFor(nview.GetZDO().GetPrefab());
                }
                if (string.IsNullOrEmpty(file)) return;

                BuildGhostPreview(__instance.m_placementGhost, file);
            }
        }
    }
}
