using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Merchant;

/// <summary>The merchant set down at a live stall, dressed and waiting to be traded with. While the visit is
/// present it holds the stall's spot and faces the stall; once the visit is over it walks back the way it
/// came and is removed when it gets there, when it has been walking too long, or when there is no way back.</summary>
internal sealed class MerchantNpc : MonoBehaviour, Interactable
{
    internal static readonly List<MerchantNpc> Instances = new();

    private ZNetView _nview;
    private MerchantAI _ai;
    private float _nextThink;
    private float _leavingSince = -1f;
    private float _bornAt = -1f;

    /// <summary>
    /// ZDOID.None when the view is missing or invalid, which no loaded stall is expected to match.
    /// </summary>
    internal ZDOID StoneId => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetZDOID("inn_merchant_stone") : ZDOID.None;

    internal Frithstone Stone
    {
        get
        {
            ZDOID id = StoneId;
            foreach (Frithstone s in Frithstone.Instances)
            {
                if (s != null && s.PersistentId == id)
                {
                    return s;
                }
            }
            return null;
        }
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _ai = GetComponent<MerchantAI>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    private void Update()
    {
        // Only the owner of the body thinks, at most every half second; other clients just follow
        // the synced object.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || Time.time < _nextThink)
        {
            return;
        }
        _nextThink = Time.time + 0.5f;

        // A missing stall record means there is nothing to stand at, so the body is removed.
        ZDO stall = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(StoneId) : null;
        if (stall == null)
        {
            Vanish();
            return;
        }

        MerchantVisit.Snapshot visit = MerchantVisit.Read(stall);
        // The kind is rewritten on every think, so the body's ZDO follows any change of kind on
        // the stall.
        _nview.GetZDO().Set("inn_merchant_kind", (int)visit.Kind);

        if (visit.State == MerchantVisit.StateHere)
        {
            // The visit is under way: hold the stall's spot and face the stall.
            _leavingSince = -1f;
            _ai.Goal = visit.Spot;
            Vector3 look = stall.GetVec3("inn_merchant_face", Vector3.zero);
            _ai.FaceTowards = look != Vector3.zero ? look : stall.GetPosition();
            // Still away from the spot a minute on: put the body there.
            if (_bornAt < 0f)
            {
                // The minute is counted from the first think in which the visit is present, not
                // from spawning.
                _bornAt = Time.time;
            }
            if (Time.time - _bornAt > 60f && Utils.DistanceXZ(transform.position, visit.Spot) > 2.5f)
            {
                transform.position = visit.Spot + Vector3.up * 0.2f;
                // Restarts the count, so a body that keeps straying is moved at most once a
                // minute.
                _bornAt = Time.time;
            }
            return;
        }

        // The route check runs once per departure. Going back to the present state resets
        // _leavingSince, so a later departure checks again.
        if (_leavingSince < 0f)
        {
            _leavingSince = Time.time;
            // No way back at all: there is nothing to walk, so the body simply goes.
            if (visit.From == Vector3.zero || !CivilPathPlanner.HasRoute(transform.position, visit.From, Pathfinding.AgentType.Humanoid))
            {
                Vanish();
                return;
            }
        }

        _ai.Goal = visit.From;
        _ai.FaceTowards = null;
        // The body is removed within 3 m of the way back, measured flat, or after 90 s of walking,
        // whichever comes first.
        if (Utils.DistanceXZ(transform.position, visit.From) < 3f || Time.time - _leavingSince > 90f)
        {
            Vanish();
        }
    }

    /// <summary>Removes the body from the scene.</summary>
    private void Vanish()
    {
        // With no scene or an invalid view, nothing is destroyed and the body stays.
        if (ZNetScene.instance != null && _nview != null && _nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>Opens the trade panel of the stall this merchant stands at for the local player.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key and any user other than the local player are refused.
        if (hold || user != Player.m_localPlayer)
        {
            return false;
        }
        // Stone is null when the stall is not among the loaded Frithstones, and then no panel
        // opens.
        Frithstone stall = Stone;
        if (stall == null)
        {
            return false;
        }
        MerchantPanel.Open(stall, this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Sets a merchant body down for a stall whose visit is present, unless one is already there or
    /// no player is near enough to see it.</summary>
    internal static void EnsureFor(Frithstone stone, MerchantVisit.Snapshot visit)
    {
        if (visit.State != MerchantVisit.StateHere || ZNetScene.instance == null)
        {
            return;
        }
        ZDOID id = stone.PersistentId;
        // Duplicates are only checked against bodies loaded on this client.
        foreach (MerchantNpc npc in Instances)
        {
            if (npc != null && npc.StoneId == id)
            {
                return;
            }
        }

        // No player close enough to be looking: nothing to set down.
        if (Player.GetClosestPlayer(visit.Spot, 120f) == null)
        {
            return;
        }

        GameObject prefab = ZNetScene.instance.GetPrefab("Innangard_Merchant");
        if (prefab == null)
        {
            return;
        }
        // Within the first minute of the arrival the body starts where it walks in from; after that it is
        // set down at the stall.
        bool walking = MerchantVisit.Now - visit.ArrivedAt < 60_000L && visit.From != Vector3.zero;
        // Both start points are lifted 0.2 above the chosen spot.
        Vector3 at = walking ? visit.From : visit.Spot;
        GameObject go = Object.Instantiate(prefab, at + Vector3.up * 0.2f, Quaternion.identity);
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }
        ZDO zdo = view.GetZDO();
        zdo.Set("inn_merchant_stone", id);
        zdo.Set("inn_merchant_kind", (int)visit.Kind);
        Dress(go, visit);
        Diagnostics.Log($"Innangard[merchant]: the {visit.Kind} set down {(walking ? "on the road in" : "at the stall")} at {stone.name}");
    }

    /// <summary>Picks the model, hair, beard and colours from the visit and the merchant's kind.</summary>
    private static void Dress(GameObject body, MerchantVisit.Snapshot visit)
    {
        VisEquipment view = body.GetComponent<VisEquipment>();
        if (view == null)
        {
            return;
        }
        // Same visit and kind always give the same look. Example: Visit 3 and kind value 1 give
        // seed 22, so hair is Hairs[2] "Hair3", beard is Beards[11 % 4 = 3] "Beard7", hair red is
        // 0.35 + 0.10 × 1 = 0.45 and skin is 0.90.
        int seed = Mathf.Abs(visit.Visit * 7 + (int)visit.Kind);
        // Only a Grocer with an even seed gets model 1, and that model gets no beard.
        int model = visit.Kind == MerchantKind.Grocer && seed % 2 == 0 ? 1 : 0;
        view.SetModel(model);
        string hair = Hairs[seed % Hairs.Length];
        // A hair name not found in ObjectDB sets item 0 rather than an unknown hash.
        view.SetHairItem(ObjectDB.instance.GetItemPrefab(hair) != null ? hair.GetStableHashCode() : 0);
        string beard = model == 1 ? string.Empty : Beards[(seed / 2) % Beards.Length];
        view.SetBeardItem(string.IsNullOrEmpty(beard) || ObjectDB.instance.GetItemPrefab(beard) == null ? 0 : beard.GetStableHashCode());
        view.SetHairColor(new Vector3(0.35f + 0.10f * (seed % 3), 0.25f, 0.15f));
        view.SetSkinColor(Vector3.one * (0.85f + 0.05f * (seed % 3)));
    }

    private static readonly string[] Hairs = { "Hair5", "Hair14", "Hair3", "Hair8" };
    private static readonly string[] Beards = { "Beard3", "Beard10", "Beard5", "Beard7" };

    /// <summary>Builds the merchant body from the Player template: a <see cref="MerchantBody"/> takes over the
    /// player's character fields, the player-only components are stripped, and a <see cref="MerchantAI"/>
    /// and this component are added.</summary>
    internal static void CreatePrefab()
    {
        GameObject body = PrefabManager.Instance.CreateClonedPrefab("Innangard_Merchant", "Player");
        if (body == null)
        {
            Jotunn.Logger.LogError("Innangard: could not clone the merchant's body; merchants are disabled.");
            return;
        }

        var player = body.GetComponent<Player>();
        if (player == null)
        {
            // Without a Player component the clone is thrown away and no merchant prefab is
            // registered.
            Object.DestroyImmediate(body);
            return;
        }

        MerchantBody npc = body.AddComponent<MerchantBody>();
        // Fields must be copied while the Player component still exists; the strip below removes
        // it.
        SettlerConversion.CopyDeclaredFields(typeof(Character), player, npc);
        SettlerConversion.CopyDeclaredFields(typeof(Humanoid), player, npc);

        npc.m_name = "$inn_merchant";
        npc.m_faction = Character.Faction.Players;
        npc.m_group = string.Empty;
        npc.m_boss = false;
        npc.m_health = 1000f;

        // Default clothes the body wears; none of the random gear.
        var clothes = new List<GameObject>();
        foreach (var wear in Clothes)
        {
            // Clothes whose prefab is not found are skipped, so the array can be shorter than the
            // list.
            GameObject prefab = PrefabManager.Instance.GetPrefab(wear);
            if (prefab != null)
            {
                clothes.Add(prefab);
            }
        }
        npc.m_defaultItems = clothes.ToArray();
        npc.m_randomWeapon = System.Array.Empty<GameObject>();
        npc.m_randomArmor = System.Array.Empty<GameObject>();
        npc.m_randomShield = System.Array.Empty<GameObject>();
        npc.m_randomSets = System.Array.Empty<Humanoid.ItemSet>();
        npc.m_randomItems = System.Array.Empty<Humanoid.RandomItem>();

        // Stripping comes after the copy, since MerchantBody has taken over the player's character
        // fields by now.
        SettlerConversion.StripComponent<Player>(body);
        SettlerConversion.StripComponent<PlayerController>(body);
        SettlerConversion.StripComponent<Talker>(body);
        SettlerConversion.StripComponent<Skills>(body);

        // The body is not persisted with the world.
        ZNetView nview = body.GetComponent<ZNetView>();
        if (nview != null)
        {
            nview.m_persistent = false;
            nview.m_type = ZDO.ObjectType.Default;
        }

        MerchantAI ai = body.AddComponent<MerchantAI>();
        ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
        ai.m_randomMoveRange = 0f; // it holds its mark.
        ai.m_avoidFire = true;
        ai.m_afraidOfFire = false;
        ai.m_smoothMovement = true;

        body.AddComponent<MerchantNpc>();
        PrefabManager.Instance.AddPrefab(body);
        Diagnostics.Log("Innangard: merchant prefab registered.");
    }

    private static readonly string[] Clothes =
    {
        "ArmorLeatherChest",
        "ArmorLeatherLegs",
        "CapeDeerHide",
        "HelmetLeather",
    };
}

/// <summary>The merchant's body takes no damage.</summary>
[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class MerchantNoDamagePatch
{
    /// <summary>
    /// Returning false skips Character.Damage entirely for a MerchantBody.
    /// </summary>
    private static bool Prefix(Character __instance) => !(__instance is MerchantBody);
}

/// <summary>Nothing counts the merchant's body as an enemy, nor does the merchant count anyone as one.</summary>
[HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
internal static class MerchantNoEnemyPatch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // This only ever turns true into false; it never makes two characters enemies.
        if (!__result)
        {
            return;
        }
        if (a is MerchantBody || b is MerchantBody)
        {
            __result = false;
        }
    }
}
