/*
 * A placed field marker that keeps its crop choice, field radius and a grain-alternation flag in
 * its networked ZDO. Players change these through two RPCs, which the ZDO owner applies only after
 * it authenticates the requester and checks settlement or clan permission. Interact cycles the
 * crop through AvailableSelections. That list keeps the catalog crops that grow in the marker's
 * biome and whose seed is in the nearest Frithstone's chests, with each cycle pair reduced to one
 * entry. Hovering, interacting, standing near the field or having its panel open pushes back a
 * deadline that keeps a ground-hugging LineRenderer circle visible. Awake adds each marker to the
 * static Instances list and OnDestroy removes it, so MarkersFor can find a settlement's fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal sealed class FarmMarker : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// The circle is drawn with 72 points, one every 5 degrees, and the LineRenderer's loop
        /// flag closes it.
        /// </summary>
        private const int BoundarySegments = 72;
        /// <summary>
        /// Each boundary point is lifted this far above the sampled ground so the line does not
        /// sink into the terrain.
        /// </summary>
        private const float BoundaryGroundOffset = 0.14f;
        private static readonly Color BoundaryColor = new Color(1f, 0.72f, 0.16f, 0.92f);
        /// <summary>
        /// Live markers, added in Awake and removed in OnDestroy; MarkersFor scans this list.
        /// </summary>
        internal static readonly List<FarmMarker> Instances = new List<FarmMarker>();
        private ZNetView _nview;
        private Piece _piece;
        private LineRenderer _boundary;
        private Material _boundaryMaterial;
        /// <summary>
        /// The Time.time up to which the boundary may stay visible; ShowBoundary only ever moves it
        /// later.
        /// </summary>
        private float _boundaryVisibleUntil;
        /// <summary>
        /// Set when material creation fails, so EnsureBoundary stops retrying and does not log the
        /// warning again.
        /// </summary>
        private bool _boundaryCreationFailed;
        /// <summary>
        /// The radius the circle points were last built for; the starting value of -1 makes the
        /// first ShowBoundary build them.
        /// </summary>
        private float _lastBoundaryRadius = -1f;

        /// <summary>
        /// The cast checks that the Unity object is not destroyed, then IsValid checks that the
        /// view still has a ZDO; every ZDO read here is gated on this.
        /// </summary>
        internal bool IsValid =>
            (bool)_nview && _nview.IsValid();

        internal ZDOID PersistentId => IsValid ? _nview.GetZDO().m_uid : ZDOID.None;

        internal Vector3 Position => transform.position;

        internal float Radius
        {
            // The ZDO value is clamped into [3, 100]; when it is unset or zero, the config radius
            // is used, raised to at least 3. Example: config 2 with no stored reach gives 3, and a
            // stored 150 gives 100.
            get
            {
                float fallback = Mathf.Max(LeastReach, InnConfig.FarmRadius.Value);
                if (!IsValid) return fallback;
                float own = _nview.GetZDO().GetFloat(FarmReach, 0f);
                return own > 0f ? Mathf.Clamp(own, LeastReach, MostReach) : fallback;
            }
        }

        internal const float LeastReach = 3f;
        internal const float MostReach = 100f;
        /// <summary>
        /// Metres beyond the radius within which standing near the marker keeps its boundary
        /// showing.
        /// </summary>
        private const float StandingAtIt = 6f;
        /// <summary>
        /// Seconds the boundary stays up after each hover-text request.
        /// </summary>
        private const float HoverHolds = 6f;

        /// <summary>
        /// The change is sent to the ZDO owner, and RPC_SetCrop decides whether to accept it.
        /// </summary>
        internal void RequestCrop(long requesterId, string seedlingPrefabName)
        {
            if (IsValid)
                _nview.InvokeRPC("inn_SetFarmCrop", requesterId, seedlingPrefabName);
        }

        /// <summary>
        /// The local player is the requester; RPC_SetReach clamps the value, so out-of-range metres
        /// are limited rather than refused.
        /// </summary>
        internal void RequestReach(float metres)
        {
            Player player = Player.m_localPlayer;
            if (player != null && IsValid)
                _nview.InvokeRPC("inn_SetFarmReach", player.GetPlayerID(), metres);
        }

        /// <summary>
        /// Without a Piece component the owner reads as 0.
        /// </summary>
        internal long OwnerId => _piece != null ? _piece.GetCreator() : 0L;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // The RPCs are registered only when the view has a ZDO, so a marker without one
            // ignores crop and reach requests.
            if ((bool)_nview && _nview.IsValid())
            {
                _nview.Register<long, string>("inn_SetFarmCrop", RPC_SetCrop);
                _nview.Register<long, float>("inn_SetFarmReach", RPC_SetReach);
            }

            // The Contains check keeps a marker from being listed twice.
            if (!Instances.Contains(this)) Instances.Add(this);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            // The material is flagged HideAndDontSave, so it is destroyed here explicitly rather
            // than left behind.
            if (_boundaryMaterial != null)
                Destroy(_boundaryMaterial);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // With no local player, the boundary is hidden and nothing else runs.
            if (player == null)
            {
                if (_boundary) _boundary.enabled = false;
                return;
            }

            float distance = Utils.DistanceXZ(player.transform.position, Position);
            // Each frame near the field, or while the panel watches it, adds half a second, so the
            // line lingers briefly after leaving.
            if (distance <= Radius + StandingAtIt || FarmFieldPanel.Watching(this))
                ShowBoundary(0.5f);

            if (_boundary == null) return;
            // Even inside the deadline the line shows only within max(35, radius + 10) metres.
            // Example: radius 20 shows it automatically within 26 m and hides it beyond 35 m.
            _boundary.enabled = Time.time <= _boundaryVisibleUntil
                && distance <= Mathf.Max(35f, Radius + 10f);
        }

        public string GetHoverName() => "$inn_piece_farm_marker";

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            // Hover text is requested repeatedly while the crosshair rests on the marker, and each
            // request extends the boundary by six seconds.
            ShowBoundary(HoverHolds);
            CropKind selected = Crop;
            string crop = selected == null
                ? Localization.instance.Localize("$inn_field_no_crops")
                : string.Format(Localization.instance.Localize("$inn_field_crop_reach"),
                    SelectionDisplayName,
                    Mathf.RoundToInt(Radius));
            return Localization.instance.Localize("$inn_piece_farm_marker") + "\n"
                + crop + Localization.instance.Localize(
                    "\n[<color=yellow><b>$KEY_Use</b></color>] $inn_field_next_crop"
                    + "\n[<color=yellow><b>" + InnInput.MenuKeys + "</b></color>] $inn_field_settings");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held Use press or a non-player user does nothing and reports no interaction.
            if (!(user is Player player) || hold || !IsValid) return false;
            ShowBoundary(4f);
            FrithLore.Tell("inn_lore_field");

            // With the modifier held, the settings panel toggles instead of the crop cycling.
            if (InnInput.ModifierHeld())
            {
                FarmFieldPanel.Toggle(this);
                return true;
            }

            // E cycles through the selections this player may use here; a field with no
            // crop yet begins at the first of them.
            List<CropKind> available = AvailableSelections(player);
            if (available.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_field_nothing_to_sow"));
                return true;
            }

            CropKind selected = Crop;
            // Example: available [A, B, C] with current B gives index 1 and next C, and current C
            // wraps to A. No crop, or a crop not in the list, gives -1 and then A. Adding Count
            // keeps the sum from going negative.
            int index = selected != null
                ? available.FindIndex(choice => choice.SeedlingPrefabName == selected.SeedlingPrefabName)
                : -1;
            CropKind next = available[(index + 1 + available.Count) % available.Count];
            // This goes through the RPC even on the owner, so the new crop shows once the ZDO
            // updates.
            _nview.InvokeRPC("inn_SetFarmCrop", player.GetPlayerID(), next.SeedlingPrefabName);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void ShowBoundary(float seconds)
        {
            // Max keeps the later of the two deadlines; the duration is at least 0.1 s.
            _boundaryVisibleUntil = Mathf.Max(_boundaryVisibleUntil, Time.time + Mathf.Max(0.1f, seconds));
            bool wasVisible = _boundary != null && _boundary.enabled;
            // If the line cannot be created, the call does nothing more.
            if (_boundary == null && !EnsureBoundary()) return;
            _boundary.enabled = true;
            // Points are rebuilt only when the line turns on or the radius changes, which keeps
            // ground sampling out of most frames.
            if (!wasVisible || !Mathf.Approximately(_lastBoundaryRadius, Radius))
                RefreshBoundary();
        }

        /// <summary>Validate the material once, then keep the native line object's shader
        /// and colour local to the marker.</summary>
        private bool EnsureBoundary()
        {
            if (_boundary != null) return true;
            if (_boundaryCreationFailed) return false;

            // Tries three built-in shaders in order.
            Shader shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Unlit/Color");
            bool usingFallbackMaterial = shader == null;
            if (!usingFallbackMaterial)
            {
                _boundaryMaterial = new Material(shader);
            }
            else
            {
                // If no shader is found, the first material with a shader on the marker's own
                // renderers is copied.
                Material fallback = GetComponentsInChildren<Renderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .FirstOrDefault(material => material != null && material.shader != null);
                if (fallback != null) _boundaryMaterial = new Material(fallback);
            }
            if (_boundaryMaterial == null)
            {
                _boundaryCreationFailed = true;
                Jotunn.Logger.LogWarning("Innangard: unable to create the Farm Marker boundary material.");
                return false;
            }

            _boundaryMaterial.name = "inn_farm_boundary_material";
            _boundaryMaterial.hideFlags = HideFlags.HideAndDontSave;
            // A fallback material carries the tint itself; Sprites/Default takes it from
            // the line's vertex colours.
            Color outside = usingFallbackMaterial ? BoundaryColor : Color.white;
            Color inside = usingFallbackMaterial ? Color.white : BoundaryColor;
            // Each property is set only if the shader has it, because the shaders tried name their
            // colour and texture slots differently.
            SetIfPresent(_boundaryMaterial, "_Color", outside);
            SetIfPresent(_boundaryMaterial, "_BaseColor", outside);
            SetIfPresent(_boundaryMaterial, "_MainTex", Texture2D.whiteTexture);
            SetIfPresent(_boundaryMaterial, "_BaseMap", Texture2D.whiteTexture);
            if (_boundaryMaterial.HasProperty("_EmissionColor"))
            {
                _boundaryMaterial.EnableKeyword("_EMISSION");
                // Emission is tinted with the boundary colour at 55% strength where the shader
                // supports it.
                _boundaryMaterial.SetColor("_EmissionColor", BoundaryColor * 0.55f);
            }

            // The child line object shares the marker's layer and is excluded from saving.
            GameObject lineObject = new GameObject("inn_farm_boundary")
            {
                hideFlags = HideFlags.DontSave,
                layer = gameObject.layer
            };
            lineObject.transform.SetParent(transform, false);
            _boundary = lineObject.AddComponent<LineRenderer>();
            _boundary.sharedMaterial = _boundaryMaterial;
            // Positions are in world space, so RefreshBoundary must run again whenever the radius
            // changes.
            _boundary.useWorldSpace = true;
            _boundary.loop = true;
            _boundary.positionCount = BoundarySegments;
            _boundary.widthMultiplier = 0.09f;
            _boundary.numCornerVertices = 2;
            _boundary.alignment = LineAlignment.View;
            _boundary.textureMode = LineTextureMode.Stretch;
            _boundary.startColor = inside;
            _boundary.endColor = inside;
            _boundary.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _boundary.receiveShadows = false;
            // The line starts disabled, and ShowBoundary enables it straight after creation.
            _boundary.enabled = false;
            return true;
        }

        private static void SetIfPresent(Material material, string property, Color value)
        {
            if (material.HasProperty(property)) material.SetColor(property, value);
        }

        private static void SetIfPresent(Material material, string property, Texture value)
        {
            if (material.HasProperty(property)) material.SetTexture(property, value);
        }

        private void RefreshBoundary()
        {
            if (_boundary == null) return;
            float radius = Radius;
            for (int i = 0; i < BoundarySegments; i++)
            {
                // Each step is 2π/72. Example: i = 18 gives π/2, a point radius metres along +z
                // from the marker.
                float angle = i * Mathf.PI * 2f / BoundarySegments;
                Vector3 point = Position + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Heightmap heightmap = Heightmap.FindHeightmap(point);
                // Uses the terrain height at the point; where no heightmap answers, the marker's
                // own height is used.
                if (heightmap != null && heightmap.GetWorldHeight(point, out float ground))
                    point.y = ground;
                else
                    point.y = Position.y;
                point.y += BoundaryGroundOffset;
                _boundary.SetPosition(i, point);
            }
            _lastBoundaryRadius = radius;
        }

        private void RPC_SetCrop(long sender, long requesterId, string plantPrefabName)
        {
            // An unknown name yields null, which the guard below rejects.
            CropKind next = CropCatalog.Find(plantPrefabName);
            // The request is applied only on the ZDO owner, for an authenticated requester with
            // settlement permission or clan settlement-management rights, and only for a catalog
            // crop.
            if (!IsValid || !_nview.IsOwner()
                || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "farm marker crop change")
                || (!SettlementPermission.Allows(OwnerId, requesterId, Position)
                    && !SettlementPermission.AllowsClanAction(OwnerId, requesterId, Position, ClanRoster.Permission.ManageSettlements))
                || next == null)
                return;
            // Use the requesting player's unlock state rather than only the host's.
            Player requester = Player.GetPlayer(requesterId);
            // The requester must know the seed. If that player is not found on this peer, the
            // check is skipped.
            if (requester != null && !requester.IsKnownMaterial(next.SeedName))
                return;
            _nview.GetZDO().Set(FarmCrop, plantPrefabName);
            // Resetting the alternation makes a newly chosen grain pair start with the selected
            // grain.
            _nview.GetZDO().Set(CombinedNext, false);
            Diagnostics.Log($"Innangard[farm]: crop -> {plantPrefabName}");
        }

        private void RPC_SetReach(long sender, long requesterId, float metres)
        {
            if (!IsValid || !(_nview.IsOwner()
                && NetworkRequest.AuthenticatePlayer(sender, requesterId, "farm field size change")
                && (SettlementPermission.Allows(OwnerId, requesterId, Position)
                    || SettlementPermission.AllowsClanAction(OwnerId, requesterId, Position, ClanRoster.Permission.ManageSettlements))))
                return;
            // Example: 0 becomes 3 and 250 becomes 100.
            float clamped = Mathf.Clamp(metres, LeastReach, MostReach);
            _nview.GetZDO().Set(FarmReach, clamped);
            Diagnostics.Log($"Innangard[farm]: field at {Position} now reaches {clamped:0} m");
        }

        /// <summary>A grain's home alternates one planting at a time: each seeding here
        /// records which grain went in, and the next grain to step in is the other one.
        /// Owner-only, like every other state this marker keeps.</summary>
        internal void RecordCombinedPlant(CropKind planted)
        {
            // Nothing is recorded unless the crop alternates with a partner, a crop was given, and
            // this peer owns the ZDO.
            if (!CombinedCycle || planted == null || !_nview.IsOwner()) return;
            // Stores true when the selected grain was planted, so the partner goes next; planting
            // the partner stores false.
            _nview.GetZDO().Set(CombinedNext, planted.SeedlingPrefabName == Crop.SeedlingPrefabName);
        }

        /// <summary>Whether this marker's land grows the crop at all, judged by the
        /// seedling's own biome gate. A crop with no biome gate, or no resolved seedling,
        /// is grown anywhere.</summary>
        internal bool GrowsHere(CropKind crop)
        {
            Plant plant = crop?.Seedling != null ? crop.Seedling.GetComponent<Plant>() : null;
            if (plant == null || plant.m_biome == Heightmap.Biome.None)
                return true;
            // The seedling's biome flags are ANDed with the biome at the marker.
            return (plant.m_biome & Heightmap.FindBiome(Position)) != 0;
        }

        /// <summary>How much of the crop's seed the chests of the nearest Frithstone hold,
        /// matched by the seed's own name.</summary>
        internal int SeedHeld(CropKind crop)
        {
            if (crop == null) return 0;
            Frithstone frithstone = Frithstone.NearestTo(Position, 0L);
            if (frithstone == null) return 0;
            int held = 0;
            foreach (Container chest in SettlementSupply.ChestsOf(frithstone, 0L))
            {
                Inventory inventory = chest != null ? chest.GetInventory() : null;
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (item?.m_shared != null && item.m_shared.m_name == crop.SeedName)
                        held += item.m_stack;
            }
            return held;
        }

        /// <summary>The crops available to the player that this marker's land grows and
        /// whose seed the settlement holds.</summary>
        internal List<CropKind> Sowable(Player player) =>
            CropCatalog.AvailableTo(player).Where(crop => GrowsHere(crop) && SeedHeld(crop) > 0).ToList();
        /// <summary>Names the crops available to the player that are not offered here,
        /// with the local blocker (biome or seed), for the Field Settings "not offered" line.
        /// Plain text; empty when everything available is already offered.</summary>
        internal string WhyNotOffered(Player player, int most = 6)
        {
            var names = new List<string>();
            var represented = new HashSet<string>(StringComparer.Ordinal);
            int extra = 0;
            foreach (CropKind crop in CropCatalog.AvailableTo(player))
            {
                // Cycle pairs are reported under one representative, so a pair produces a single
                // entry.
                CropKind label = CropCatalog.CyclePartner(crop) == null
                    ? crop
                    : CropCatalog.PermissionRepresentative(crop) ?? crop;
                // Skips labels already reported and crops that are sowable here.
                if (!represented.Add(label.SeedlingPrefabName) || Sowable(player).Contains(crop)) continue;
                string name = Localization.instance.Localize(label.Label);
                // A biome block takes precedence; such a crop is reported for its biome even if
                // seed is also missing.
                string why = !GrowsHere(crop)
                    ? Localization.instance.Localize("$inn_field_needs_biome")
                        .Replace("{0}", name).Replace("{1}", BiomesOf(crop))
                    : Localization.instance.Localize("$inn_field_needs_seed").Replace("{0}", name);
                if (names.Count < most) names.Add(why); else extra++;
            }
            if (names.Count == 0) return string.Empty;
            // Example: with most = 6 and eight blocked crops, six reasons are joined and " (+2)"
            // is appended.
            string list = string.Join(", ", names) + (extra > 0 ? $" (+{extra})" : string.Empty);
            return Localization.instance.Localize("$inn_field_not_offered").Replace("{0}", list);
        }

        /// <summary>The readable biome(s) a crop only grows inside, from the same
        /// Plant.m_biome the seedling spawns under, so the line does not
        /// hardcode the biomes.</summary>
        private static string BiomesOf(CropKind crop)
        {
            Plant plant = crop?.Seedling != null ? crop.Seedling.GetComponent<Plant>() : null;
            if (plant == null) return string.Empty;
            var names = new List<string>();
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.All) continue;
                // Only single-flag values are kept, so combined enum members are not listed.
                if (!Mathf.IsPowerOfTwo((int)biome)) continue;
                if ((plant.m_biome & biome) == 0) continue;
                // The localization key is built from the lowercased enum name.
                names.Add(Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant()));
            }
            return string.Join("/", names);
        }

        internal List<CropKind> AvailableSelections(Player player)
        {
            var choices = new List<CropKind>();
            var representedCrops = new HashSet<string>(StringComparer.Ordinal);
            foreach (CropKind sowable in Sowable(player))
            {
                // Cycle pairs are collapsed to one representative, so E steps once per pair, in
                // Sowable's order.
                CropKind selectable = CropCatalog.CyclePartner(sowable) == null
                    ? sowable
                    : CropCatalog.PermissionRepresentative(sowable) ?? sowable;
                if (representedCrops.Add(selectable.SeedlingPrefabName))
                    choices.Add(selectable);
            }
            return choices;
        }

        /// <summary>Whether this field belongs to the settlement at <paramref name="home"/>:
        /// its builder is permitted there, it lies within range, and the Frithstone
        /// nearest to it is that settlement's own.</summary>
        internal bool BelongsTo(Vector3 home, long ownerId)
        {
            // The builder permission check is skipped when the marker has no owner; the range
            // limit is at least 20 m.
            if (!IsValid || (OwnerId != 0L && !SettlementPermission.Allows(ownerId, OwnerId, home))
                || Vector3.Distance(Position, home) > Mathf.Max(20f, InnConfig.FarmMarkerMaxRange.Value))
                return false;
            Frithstone owner = Frithstone.FindFor(home, ownerId);
            // The settlement's own Frithstone must also be the one nearest the marker, so each of
            // two neighbouring settlements claims only fields closer to its own stone.
            return owner != null && Frithstone.NearestTo(Position, ownerId) == owner;
        }

        /// <summary>
        /// Leaves out destroyed markers, markers outside the settlement and markers with no crop,
        /// and sorts the rest nearest first.
        /// </summary>
        internal static List<FarmMarker> MarkersFor(Vector3 home, long ownerId) =>
            Instances.Where(marker => marker != null && marker.BelongsTo(home, ownerId) && marker.Crop != null)
                .OrderBy(marker => Vector3.Distance(marker.Position, home)).ToList();

        internal string SelectionDisplayName => Crop != null ? Crop.Label : string.Empty;

        /// <summary>Persisted crop lives in the ZDO as "inn_farm_crop".
        /// Empty: the builder's first available crop, or the first crop of all while
        /// the builder is offline.</summary>
        internal CropKind Crop
        {
            get
            {
                IReadOnlyList<CropKind> crops = CropCatalog.All();
                // Returns null when the catalog is empty.
                if (crops.Count == 0) return null;
                string stored = IsValid ? _nview.GetZDO().GetString(FarmCrop, string.Empty) : string.Empty;
                CropKind match = CropCatalog.Find(stored);
                if (match != null) return match;
                // A stored selection is stale after internal-name migration. Do not
                // let it fall through to another crop; prompt the owner to rechoose.
                if (!string.IsNullOrEmpty(stored)) return null;
                // No crop stored: the builder's first available crop, or the catalog's first crop
                // when the builder is not found.
                Player owner = Player.GetPlayer(OwnerId);
                return owner == null
                    ? crops[0]
                    : CropCatalog.AvailableTo(owner).FirstOrDefault();
            }
        }

        /// <summary>
        /// True when the current crop has a cycle partner.
        /// </summary>
        internal bool CombinedCycle => IsValid && CropCatalog.CyclePartner(Crop) != null;

        /// <summary>At a grain's marker the two grains alternate one seeding at a time;
        /// this is the record of which one goes in next.</summary>
        internal bool CombinedPartnerNext =>
            CombinedCycle && _nview.GetZDO().GetBool(CombinedNext, false);

        /// <summary>
        /// These ZDO keys hold saved state, and renaming them would stop existing values from being
        /// read.
        /// </summary>
        private const string FarmCrop = "inn_farm_crop";
        private const string CombinedNext = "inn_farm_combined_next";
        private const string FarmReach = "inn_farm_reach";
    }
}
