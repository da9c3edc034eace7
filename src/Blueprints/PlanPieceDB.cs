using System;
using System.Collections.Generic;
using Innangard.Jobs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Innangard.Blueprints
{
    // Gives every build piece in the game a plan-coloured twin.
    //
    // A plan is a piece that is not there yet: you can see it, you cannot walk
    // on it, and "Build" is what finishes it. So the twin keeps its colliders -
    // the hull is what the eye reads - and turns every collider into a trigger.
    //
    // The real pieces are cloned as found, so modded pieces and modded tables are
    // covered as well as the base game's.
    internal static class PlanPieceDB
    {
        internal const string Suffix = "_innplan";

        // Plans made before the suffix above replaced this one.
        internal const string LegacySuffix = "_planned";

        // Old name -> new name.
        private static readonly Dictionary<int, int> Renamed = new Dictionary<int, int>();

        /// <summary>
        /// Keyed by the stable hash of the real prefab's name, not the twin's name.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Ghosts = new Dictionary<int, GameObject>();
        /// <summary>
        /// NameToLayer gives -1 when the layer does not exist; SetLayer then leaves every layer as
        /// it is.
        /// </summary>
        private static readonly int NonSolidLayer = LayerMask.NameToLayer("piece_nonsolid");
        private static bool _built;

        // Diagnostics: how many of the prepared twins had to be announced to
        // ZNetScene by hand, and how many had to be forced persistent.
        private static int _announced;
        private static int _impersistent;
        internal static int Count { get { return Ghosts.Count; } }

        internal static void Hook()
        {
            PieceManager.OnPiecesRegistered += Build;
        }

        private static void Build()
        {
            // With the builder off, no twins exist, For always returns null, and RebuildLost plans
            // nothing back.
            if (_built || !InnConfig.BuilderEnabled.Value) return;
            // Set only after the config check, so a later registration event can still build once
            // if the first one returned early.
            _built = true;

            int made = 0;
            foreach (PieceTable table in PieceManager.Instance.GetPieceTables())
            {
                if (table?.m_pieces == null) continue;
                foreach (GameObject original in table.m_pieces)
                {
                    if (original == null || original.GetComponent<Piece>() == null) continue;
                    // Only pieces with a netview.
                    if (original.GetComponent<ZNetView>() == null) continue;

                    int hash = original.name.GetStableHashCode();
                    // A piece listed in several tables is cloned once.
                    if (Ghosts.ContainsKey(hash)) continue;
                    if (Create(original) != null) made++;
                }
            }
            Diagnostics.Log($"Innangard: {made} plan piece(s) prepared from "
                            + $"{PieceManager.Instance.GetPieceTables().Count} table(s)");
            Diagnostics.Log($"Innangard: {_announced} of them had to be introduced to"
                            + $" ZNetScene by hand");
            Diagnostics.Log($"Innangard: {_impersistent} of them would not have been"
                            + $" kept when the area unloaded");

            if (NonSolidLayer < 0)
            {
                Jotunn.Logger.LogError("Innangard: there is no 'piece_nonsolid' layer in this game"
                                       + " - plan pieces are as solid as real ones.");
            }
            else
            {
                Diagnostics.Log($"Innangard: plan pieces sit on layer {NonSolidLayer} (piece_nonsolid) as triggers; "
                                + $"hover rays hit triggers: {Physics.queriesHitTriggers}");
            }

            // These need the twins, so they run after the tables are walked.
            BuildersHammer.CreateRepairMode();
            BuildersHammer.RegisterBlueprints();
        }

        /// <summary>
        /// Looks up by the real prefab's name. Pass the prefab itself: a spawned instance carries
        /// "(Clone)" in its name and finds nothing.
        /// </summary>
        internal static GameObject For(GameObject target)
        {
            if (target == null) return null;
            return Ghosts.TryGetValue(target.name.GetStableHashCode(), out GameObject plan) ? plan : null;
        }

        // Only the netview, the piece and the plan itself survive on a twin.
        private static bool Keep(MonoBehaviour behaviour)
        {
            return behaviour is ZNetView || behaviour is Piece || behaviour is PlanPiece;
        }

        private static GameObject Create(GameObject target)
        {
            try
            {
                GameObject plan = PrefabManager.Instance.CreateClonedPrefab(target.name + Suffix, target);
                if (plan == null) return null;

                // Drop every behaviour that makes the piece do anything.
                foreach (MonoBehaviour behaviour in plan.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // DestroyImmediate rather than Destroy: a deferred destroy would leave these
                    // behaviours in place for the collider and renderer passes below.
                    if (behaviour != null && !Keep(behaviour)) UnityEngine.Object.DestroyImmediate(behaviour);
                }

                // Visually solid, physically nothing. Existing triggers go, and
                // every remaining collider becomes a convex trigger.
                SetLayer(plan, NonSolidLayer);
                // Existing triggers are deleted first, so the next pass only turns solid colliders
                // into triggers and no trigger volume from the live piece survives.
                foreach (Collider col in plan.GetComponentsInChildren<Collider>(true))
                {
                    if (col != null && col.isTrigger) UnityEngine.Object.DestroyImmediate(col);
                }
                foreach (Collider col in plan.GetComponentsInChildren<Collider>(true))
                {
                    if (col == null) continue;
                    // Unity does not support a non-convex MeshCollider as a trigger, so convex is
                    // set before isTrigger.
                    if (col is MeshCollider mesh) mesh.convex = true;
                    col.isTrigger = true;
                }

                // Emitters, lights and sounds inherited from a live structure
                // have no place on a plan.
                StripEmitters(plan);

                if (plan.GetComponent<Piece>() is Piece piece)
                {
                    // No requirements and no station, so a plan costs nothing to place.
                    piece.m_resources = new Piece.Requirement[0];
                    piece.m_craftingStation = null;
                    piece.m_placeEffect = new EffectList();
                    piece.m_comfort = 0;
                    piece.m_canBeRemoved = true;

                    // Placeholder. Builders render the real display name.
                    piece.m_name = "$inn_plan_planned";
                }

                if (plan.GetComponent<ZNetView>() is ZNetView view)
                {
                    if (!view.m_persistent) _impersistent++;
                    // Without this the plan's record would not be kept when its area unloads.
                    view.m_persistent = true;
                }

                Dress(plan);

                // Added after the strip, so the plan component is the only new behaviour on the
                // twin.
                plan.AddComponent<PlanPiece>();
                PrefabManager.Instance.AddPrefab(plan);

                // Counted only when the twin had to be added to ZNetScene's tables here.
                if (Announce(plan)) _announced++;

                Ghosts[target.name.GetStableHashCode()] = plan;
                // A record saved under the legacy name is later resolved to the current twin
                // through this map.
                Renamed[(target.name + LegacySuffix).GetStableHashCode()] = plan.name.GetStableHashCode();
                return plan;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"Innangard: could not prepare a plan piece for {target.name}: {ex.Message}");
                return null;
            }
        }

        // The game serves a prefab from its tables, and a Jotunn clone may not be
        // in them yet.
        internal static bool Announce(GameObject prefab)
        {
            if (ZNetScene.instance == null || prefab == null) return false;
            int hash = prefab.name.GetStableHashCode();
            // Already known, so nothing is added and this does not count as an announcement.
            if (ZNetScene.instance.m_namedPrefabs.ContainsKey(hash)) return false;
            ZNetScene.instance.m_prefabs.Add(prefab);
            ZNetScene.instance.m_namedPrefabs[hash] = prefab;
            return true;
        }

        private static void StripEmitters(GameObject go)
        {
            foreach (ParticleSystem particles in go.GetComponentsInChildren<ParticleSystem>(true))
                if (particles != null) UnityEngine.Object.DestroyImmediate(particles);
            foreach (ParticleSystemRenderer decal in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (decal != null) UnityEngine.Object.DestroyImmediate(decal);
            foreach (Cloth cloth in go.GetComponentsInChildren<Cloth>(true))
                if (cloth != null) UnityEngine.Object.DestroyImmediate(cloth);
            foreach (Light emitter in go.GetComponentsInChildren<Light>(true))
                if (emitter != null) UnityEngine.Object.DestroyImmediate(emitter);
            foreach (AudioSource audio in go.GetComponentsInChildren<AudioSource>(true))
                if (audio != null) UnityEngine.Object.DestroyImmediate(audio);
        }

        // Is this record a plan made before the naming change? Returns the
        // current name's hash.
        internal static bool IsLegacyPlan(ZDO zdo, out int current)
        {
            // current is meaningful only when the call returns true; a legacy name without a
            // nonzero "inn_plan_prefab" value returns false.
            current = 0;
            return zdo != null
                   && Renamed.Count > 0
                   && Renamed.TryGetValue(zdo.GetPrefab(), out current)
                   && zdo.GetInt("inn_plan_prefab", 0) != 0;
        }

        /// <summary>Is this prefab name one of ours (current or legacy)?</summary>
        internal static bool IsPlanName(string name)
        {
            // Ordinal match on the end of the name; null is never a plan name.
            return name != null
                   && (name.EndsWith(Suffix, StringComparison.Ordinal)
                       || name.EndsWith(LegacySuffix, StringComparison.Ordinal));
        }

        private static void Dress(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;

                // A plan throws no shadow and takes none.
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;

                // The sharedMaterials getter returns a copy of the array, so the edited array has
                // to be assigned back.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Empty material slots stay empty.
                    if (mats[i] == null) continue;
                    mats[i] = Washed(mats[i]);
                }
                r.sharedMaterials = mats;
            }
        }

        private static readonly Color Tint = new Color(0.16f, 0.38f, 1f, 1f);
        private static readonly Color Glow = new Color(0.10f, 0.30f, 0.85f);

        // One wash per shared material however many ghosts use it.
        private static readonly Dictionary<Material, Material> WashedCopies = new Dictionary<Material, Material>();

        private static Material Washed(Material source)
        {
            // A destroyed material compares equal to null in Unity; such an entry is washed again
            // and replaced.
            if (WashedCopies.TryGetValue(source, out Material cached) && cached != null) return cached;
            // The wash works on a copy, so the real piece's shared material keeps its look.
            cached = Wash(new Material(source));
            WashedCopies[source] = cached;
            return cached;
        }

        private static Material Wash(Material material)
        {
            // Tint the material, give it a glow, and take away its highlight
            // and surface noise.
            if (material.HasProperty("_Color")) material.SetColor("_Color", Tint);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", Glow);
            }
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_RippleDistance")) material.SetFloat("_RippleDistance", 0f);
            if (material.HasProperty("_ValueNoise")) material.SetFloat("_ValueNoise", 0f);
            return material;
        }

        private static void SetLayer(GameObject go, int layer)
        {
            // A missing layer (-1) leaves the whole hierarchy untouched.
            if (layer < 0) return;
            go.layer = layer;
            foreach (Transform child in go.transform) SetLayer(child.gameObject, layer);
        }
    }
}
