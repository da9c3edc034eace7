/*
 * Implements a networked field stone. Its ZDO holds the chosen crop, the reach and which half of a
 * combined cycle comes next, and every property reads those values live. Players change them only
 * through two RPCs, and the owner checks authentication, permission and the catalogue before
 * writing. Interacting locally cycles to the next crop the player can sow, or opens FarmFieldPanel
 * when the modifier is held. Hovering, standing near or having the panel open shows a
 * ground-following ring at the field's radius. The static Instances list lets MarkersFor find the
 * markers that belong to a home, nearest first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Innangard;

/// <summary>
/// The Farm Marker: a stone to stand at the middle of a field.
///
/// Everything read here is live: the marker keeps no inventory.
/// </summary>
internal sealed class FarmMarker : MonoBehaviour, Interactable, Hoverable
{
    private ZNetView _nview;
    private Piece _piece;
    private LineRenderer _boundary;
    private Material _boundaryMaterial;
    /// <summary>
    /// Time.time until which the ring stays shown; ShowBoundary only ever pushes it later.
    /// </summary>
    private float _boundaryVisibleUntil;
    /// <summary>
    /// Set after one failed attempt so the shader search is not repeated every frame.
    /// </summary>
    private bool _boundaryCreationFailed;
    /// <summary>
    /// The radius the ring's points were last computed for; the starting value of -1 forces the
    /// first computation.
    /// </summary>
    private float _lastBoundaryRadius = -1f;
    /// <summary>
    /// Limits in metres on a stored reach, enforced by both the panel and the RPC.
    /// </summary>
    internal const float LeastReach = 3f, MostReach = 100f;
    /// <summary>
    /// Extra metres beyond the radius within which standing keeps the ring shown.
    /// </summary>
    private const float StandingAtIt = 6f;
    private const float HoverHolds = 6f;
    private static readonly Color BoundaryColor = new Color(1f, 0.72f, 0.16f, 0.92f);
    private const int BoundarySegments = 72;
    private const float BoundaryGroundOffset = 0.14f;

    /// <summary>
    /// Every marker on this client, added in Awake and removed in OnDestroy.
    /// </summary>
    internal static readonly List<FarmMarker> Instances = new List<FarmMarker>();

    internal bool IsValid => _nview != null && _nview.IsValid();
    /// <summary>
    /// Returns ZDOID.None while the view is not valid.
    /// </summary>
    internal ZDOID PersistentId => IsValid ? _nview.GetZDO().m_uid : ZDOID.None;
    internal Vector3 Position => transform.position;

    internal float Radius
    {
        get
        {
            // The configured default, raised to at least 3 m: a config value of 2 gives 3.
            float standard = Mathf.Max(LeastReach, InnConfig.FarmRadius.Value);
            if (!IsValid) return standard;
            float own = _nview.GetZDO().GetFloat("inn_farm_reach", 0f);
            // A stored reach of 0 means none was ever set, so the default applies; a stored 150
            // reads as 100.
            return own > 0f ? Mathf.Clamp(own, LeastReach, MostReach) : standard;
        }
    }

    /// <summary>Set from the panel by whoever is standing there. Sent,
    /// because the panel's owner is the player and the stone's owner is not.</summary>
    internal void RequestCrop(long requesterId, string seedlingPrefabName)
    {
        // The owner's RPC handler checks requesterId before anything is stored.
        if (IsValid) _nview.InvokeRPC("inn_SetFarmCrop", requesterId, seedlingPrefabName);
    }

    /// <summary>The panel sends what it shows and the stone runs the limits.</summary>
    internal void RequestReach(float metres)
    {
        Player player = Player.m_localPlayer;
        if (player != null && IsValid)
        {
            // Sends the local player's id itself, whereas RequestCrop takes the id as an argument.
            _nview.InvokeRPC("inn_SetFarmReach", player.GetPlayerID(), metres);
        }
    }

    internal long OwnerId
    {
        // The piece's creator id, or 0 when there is no Piece.
        get { return _piece == null ? 0L : _piece.GetCreator(); }
    }

    /// <summary>Two species share this stone: it grows one, then the other, like
    /// the rows in the field.</summary>
    internal bool CombinedCycle
    {
        get { return IsValid && CropCatalog.CyclePartner(Crop) != null; }
    }

    internal bool CombinedPartnerNext
    {
        // The stored flag counts only while the current crop has a partner.
        get { return CombinedCycle && _nview.GetZDO().GetBool("inn_farm_combined_next", false); }
    }

    internal string SelectionDisplayName
    {
        get { return Crop == null ? string.Empty : Crop.Label; }
    }

    internal CropKind Crop
    {
        get
        {
            IReadOnlyList<CropKind> crops = CropCatalog.All();
            if (crops.Count == 0) return null;
            // A stored name the catalogue finds is returned as is. A stored name it does not find
            // yields null with no fallback. With nothing stored, the first crop the owner knows is
            // used, or the first catalogue crop if the owner cannot be found.
            string stored = IsValid ? _nview.GetZDO().GetString("inn_farm_crop", string.Empty) : string.Empty;
            CropKind chosen = CropCatalog.Find(stored);
            if (chosen != null) return chosen;
            if (!string.IsNullOrEmpty(stored)) return null;

            // First use only, and only among what the builder knew: a crop they
            // never learnt is never handed to them as a default.
            Player owner = Player.GetPlayer(OwnerId);
            return owner != null
                ? CropCatalog.AvailableTo(owner).FirstOrDefault()
                : crops[0];
        }
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
        // The RPCs are registered only if the view is valid at Awake.
        if (_nview != null && _nview.IsValid())
        {
            _nview.Register<long, string>("inn_SetFarmCrop", RPC_SetCrop);
            _nview.Register<long, float>("inn_SetFarmReach", RPC_SetReach);
        }
        // The Contains check keeps the static list free of duplicates.
        if (!Instances.Contains(this)) Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        // The runtime-made material is destroyed here; the ring object is a child and is removed
        // along with the marker.
        if (_boundaryMaterial != null) Object.Destroy(_boundaryMaterial);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            if (_boundary != null) _boundary.enabled = false;
            return;
        }

        float distance = Utils.DistanceXZ(player.transform.position, Position);
        // Renewing for half a second each frame keeps the ring up while the condition holds; at
        // radius 10, it shows within 16 m on the ground plane.
        if (distance <= Radius + StandingAtIt || FarmFieldPanel.Watching(this)) ShowBoundary(0.5f);
        if (_boundary == null) return;
        // The ring hides once its time runs out or the player is beyond the larger of 35 m and
        // radius plus 10, which is 40 m at radius 30.
        _boundary.enabled = Time.time <= _boundaryVisibleUntil
                            && distance <= Mathf.Max(35f, Radius + 10f);
    }

    public string GetHoverName() { return "$inn_piece_farm_marker"; }
    public float GetHoverOffset() { return 0f; }

    public string GetHoverText()
    {
        // Each hover keeps the ring up for six more seconds.
        ShowBoundary(HoverHolds);
        if (Crop == null)
        {
            return Localization.instance.Localize("$inn_piece_farm_marker\n$inn_field_no_crops");
        }

        return Localization.instance.Localize("$inn_piece_farm_marker\n$inn_field_crop: "
                         + SelectionDisplayName + "  (" + Mathf.RoundToInt(Radius)
                         + " m)\n[<color=yellow><b>$KEY_Use</b></color>] $inn_field_next_crop\n["
                         + "<color=yellow><b>" + InnInput.MenuKeys + "</b></color>] $inn_field_settings");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        // Held interaction is ignored, so holding the use key does not cycle crops repeatedly.
        if (hold || player == null || !IsValid) return false;
        ShowBoundary(4f);
        FrithLore.Tell("inn_lore_field");

        // With the modifier held, the panel opens and the crop is left unchanged.
        if (InnInput.ModifierHeld())
        {
            FarmFieldPanel.Toggle(this);
            return true;
        }

        List<CropKind> choices = AvailableSelections(player);
        if (choices.Count == 0) return true;

        CropKind current = Crop;
        int at = current == null
            ? -1
            : choices.FindIndex(choice => choice.SeedlingPrefabName == current.SeedlingPrefabName);
        // This picks the next choice with wrap-around. If the choices are A, B and C and the
        // current crop is C, then at is 2 and (2+1+3)%3 gives A. A current crop that is missing
        // from the list gives -1, which selects the first choice.
        CropKind selected = choices[(at + 1 + choices.Count) % choices.Count];
        // Permission is not checked here; the owner's RPC handler decides whether the change is
        // applied.
        _nview.InvokeRPC("inn_SetFarmCrop", player.GetPlayerID(), selected.SeedlingPrefabName);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    private void ShowBoundary(float seconds)
    {
        // Taking the maximum stops a shorter request from cutting a longer one short; the duration
        // is never under 0.1 s.
        _boundaryVisibleUntil = Mathf.Max(_boundaryVisibleUntil, Time.time + Mathf.Max(0.1f, seconds));
        bool wasVisible = _boundary != null && _boundary.enabled;
        if (_boundary == null && !EnsureBoundary()) return;
        _boundary.enabled = true;
        // Points are recomputed only when the ring becomes visible or the radius changes, since
        // each recompute does 72 heightmap lookups.
        if (!wasVisible || !Mathf.Approximately(_lastBoundaryRadius, Radius)) RefreshBoundary();
    }

    private bool EnsureBoundary()
    {
        if (_boundary != null) return true;
        if (_boundaryCreationFailed) return false;

        Shader shader = Shader.Find("Sprites/Default")
                        ?? Shader.Find("Particles/Standard Unlit")
                        ?? Shader.Find("Unlit/Color");
        bool exactShader = shader != null;
        if (exactShader)
        {
            _boundaryMaterial = new Material(shader);
        }
        else
        {
            // If none of the named shaders is found, the material is copied from one of the
            // marker's own renderers.
            Material existing = GetComponentsInChildren<Renderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(material => material != null && material.shader != null);
            if (existing != null) _boundaryMaterial = new Material(existing);
        }
        if (_boundaryMaterial == null)
        {
            _boundaryCreationFailed = true;
            Jotunn.Logger.LogWarning("Innangard: unable to create the Farm Marker boundary material.");
            return false;
        }

        _boundaryMaterial.name = "inn_farm_boundary_material";
        _boundaryMaterial.hideFlags = HideFlags.HideAndDontSave;
        // With a found shader, the colour is carried by the line's vertex colours over a white
        // material. With a copied material, the line is white and the tint goes on the material.
        Color shaderColor = exactShader ? Color.white : BoundaryColor;
        Color lineColor = exactShader ? BoundaryColor : Color.white;
        SetIfPresent(_boundaryMaterial, "_Color", shaderColor);
        SetIfPresent(_boundaryMaterial, "_BaseColor", shaderColor);
        SetIfPresent(_boundaryMaterial, "_MainTex", Texture2D.whiteTexture);
        SetIfPresent(_boundaryMaterial, "_BaseMap", Texture2D.whiteTexture);
        if (_boundaryMaterial.HasProperty("_EmissionColor"))
        {
            _boundaryMaterial.EnableKeyword("_EMISSION");
            _boundaryMaterial.SetColor("_EmissionColor", BoundaryColor * 0.55f);
        }

        GameObject boundaryObject = new GameObject("inn_farm_boundary")
        {
            hideFlags = HideFlags.DontSave,
            layer = gameObject.layer
        };
        // Passing false keeps the local transform, but the ring's points are in world space and do
        // not depend on it.
        boundaryObject.transform.SetParent(transform, false);
        _boundary = boundaryObject.AddComponent<LineRenderer>();
        _boundary.sharedMaterial = _boundaryMaterial;
        _boundary.useWorldSpace = true;
        _boundary.loop = true;
        _boundary.positionCount = BoundarySegments;
        _boundary.widthMultiplier = 0.09f;
        _boundary.numCornerVertices = 2;
        _boundary.alignment = LineAlignment.View;
        _boundary.textureMode = LineTextureMode.Stretch;
        _boundary.startColor = lineColor;
        _boundary.endColor = lineColor;
        _boundary.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _boundary.receiveShadows = false;
        // The ring starts hidden until ShowBoundary enables it.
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
            // 72 segments place a point every 5 degrees around the marker.
            float angle = i * Mathf.PI * 2f / BoundarySegments;
            Vector3 point = Position + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            Heightmap heightmap = Heightmap.FindHeightmap(point);
            // Each point sits on the ground where a heightmap answers, otherwise at the marker's
            // height, and is then lifted 0.14 m.
            point.y = heightmap != null && heightmap.GetWorldHeight(point, out float groundHeight)
                ? groundHeight
                : Position.y;
            point.y += BoundaryGroundOffset;
            _boundary.SetPosition(i, point);
        }
        _lastBoundaryRadius = radius;
    }

    // --- presence side -------------------------------------------------------

    private void RPC_SetCrop(long sender, long requesterId, string plantPrefabName)
    {
        CropKind chosen = CropCatalog.Find(plantPrefabName);
        // Only kinds the catalogue knows are settable.
        if (!IsValid || !_nview.IsOwner()
            || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "farm marker crop change")
            || !SettlementPermission.Allows(OwnerId, requesterId, Position)
               && !SettlementPermission.AllowsClanAction(OwnerId, requesterId, Position,
                       ClanRoster.Permission.ManageSettlements)
            || chosen == null)
        {
            return;
        }

        Player requester = Player.GetPlayer(requesterId);
        // The known-material check is skipped when the requester cannot be found on the owner's
        // side.
        if (requester != null && !requester.IsKnownMaterial(chosen.SeedName)) return;

        _nview.GetZDO().Set("inn_farm_crop", plantPrefabName);
        // A new crop restarts the cycle with the chosen crop.
        _nview.GetZDO().Set("inn_farm_combined_next", false);
        Diagnostics.Log("Innangard[farm]: crop -> " + plantPrefabName);
    }

    private void RPC_SetReach(long sender, long requesterId, float metres)
    {
        if (!IsValid || !_nview.IsOwner()
            || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "farm field size change")
            || !SettlementPermission.Allows(OwnerId, requesterId, Position)
               && !SettlementPermission.AllowsClanAction(OwnerId, requesterId, Position,
                       ClanRoster.Permission.ManageSettlements))
        {
            return;
        }

        // Clamped again here because the sender can pass any value.
        float clamped = Mathf.Clamp(metres, LeastReach, MostReach);
        _nview.GetZDO().Set("inn_farm_reach", clamped);
        Diagnostics.Log(string.Format("Innangard[farm]: field at {0} now reaches {1:0} m",
            Position, clamped));
    }

    // --- shared logic ---------------------------------------------------------

    internal void RecordCombinedPlant(CropKind planted)
    {
        if (!CombinedCycle || planted == null || !_nview.IsOwner()) return;
        // Planting the chosen crop stores true, so its partner comes next; planting the partner
        // stores false.
        _nview.GetZDO().Set("inn_farm_combined_next",
            planted.SeedlingPrefabName == Crop.SeedlingPrefabName);
    }

    /// <summary>Whether the biome allows this crop (no Plant = any).</summary>
    internal bool GrowsHere(CropKind crop)
    {
        // Without a Plant, or with no biome set, the crop counts as growing anywhere.
        Plant plant = crop?.Seedling ? crop.Seedling.GetComponent<Plant>() : null;
        if (plant == null || plant.m_biome == Heightmap.Biome.None) return true;
        // Biomes are flags, so any overlap with the biome at the marker's position is enough.
        return (plant.m_biome & Heightmap.FindBiome(Position)) != 0;
    }

    /// <summary>The species' seed across the settlement's chests.</summary>
    internal int SeedHeld(CropKind crop)
    {
        if (crop == null) return 0;
        // Seed is counted from the chests SettlementSupply lists for the nearest Frithstone; with
        // no stone found, the result is 0.
        Frithstone stone = Frithstone.NearestTo(Position, 0L);
        if (stone == null) return 0;

        int stock = 0;
        foreach (Container chest in SettlementSupply.ChestsOf(stone, 0L))
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            if (inventory == null) continue;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Stacks are matched by shared item name against the crop's seed name and summed.
                if (item?.m_shared != null && item.m_shared.m_name == crop.SeedName)
                {
                    stock += item.m_stack;
                }
            }
        }
        return stock;
    }

    /// <summary>What one builder may choose here: known to them, growing here,
    /// and with seed in stock.</summary>
    internal List<CropKind> Sowable(Player player)
    {
        return CropCatalog.AvailableTo(player)
            .Where(crop => GrowsHere(crop) && SeedHeld(crop) > 0).ToList();
    }

    internal List<CropKind> AvailableSelections(Player player)
    {
        List<CropKind> selections = new List<CropKind>();
        HashSet<string> represented = new HashSet<string>(System.StringComparer.Ordinal);
        // A cycle pair is offered once, through its permission representative.
        foreach (CropKind available in Sowable(player))
        {
            CropKind selection = available;
            if (CropCatalog.CyclePartner(available) != null)
            {
                // Both halves of a pair map to the same representative, so the ordinal set lets
                // only the first through; without a representative, the crop stands for itself.
                selection = CropCatalog.PermissionRepresentative(available) ?? available;
            }

            if (represented.Add(selection.SeedlingPrefabName))
            {
                selections.Add(selection);
            }
        }
        return selections;
    }

    /// <summary>Whether this field belongs to one settlement.</summary>
    internal bool BelongsTo(Vector3 home, long ownerId)
    {
        // An owned marker fails if the home's owner is not allowed at home; an unowned marker
        // skips that check. A marker farther than the larger of 20 m and the configured range also
        // fails.
        if (!IsValid
            || OwnerId != 0L && !SettlementPermission.Allows(ownerId, OwnerId, home)
            || Vector3.Distance(Position, home) > Mathf.Max(20f, InnConfig.FarmMarkerMaxRange.Value))
        {
            return false;
        }

        Frithstone stone = Frithstone.FindFor(home, ownerId);
        // The marker's nearest stone must be this home's stone, so a marker between two
        // settlements belongs to the nearer one.
        return stone != null && Frithstone.NearestTo(Position, ownerId) == stone;
    }

    internal static List<FarmMarker> MarkersFor(Vector3 home, long ownerId)
    {
        // Markers with no resolvable crop are left out, and the rest are ordered by distance from
        // home.
        return Instances.Where(marker => marker != null && marker.BelongsTo(home, ownerId) && marker.Crop != null)
            .OrderBy(marker => Vector3.Distance(marker.Position, home)).ToList();
    }
}
