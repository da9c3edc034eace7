/*
 * Once the piece tables are registered, builds a ghost prefab for every buildable piece. Each one
 * is a clone stripped of all behaviours but its view and piece, moved to a non-solid layer,
 * emptied of cost, station, effect and comfort, made persistent, tinted, and given a PlanPiece.
 * Each clone is registered with the prefab manager and, where it is missing, put straight into the
 * scene's prefab tables. Two maps record the results: target name hash to ghost, used by For, and
 * old-suffix name hash to current ghost hash, used by IsLegacyPlan to recognise records made under
 * the older name. After the pass, the builder's hammer gets its repair mode and blueprints.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Ghost pieces for the builder's hammer.
    ///
    /// Every piece that can be built gets a shell version: the same model,
    /// made see-through and blue, with its crafting requirements gone - the
    /// resources are put in by touch - and without any real way of holding
    /// anything together.
    /// </summary>
    internal static class PlanPieceDB
    {
        /// <summary>Name suffix of a shell prefab.</summary>
        internal const string Suffix = "_innplan";

        /// <summary>The suffix shells had before, still recognised.</summary>
        internal const string LegacySuffix = "_planned";

        /// <summary>name.GetStableHashCode() of a building piece -> its shell.</summary>
        private static readonly Dictionary<int, GameObject> Ghosts = new Dictionary<int, GameObject>();

        /// <summary>Hash of a legacy shell name -> hash of the current shell.</summary>
        private static readonly Dictionary<int, int> Renamed = new Dictionary<int, int>();

        /// <summary>Which layer a shell sits on: the engine's non-solid building
        /// layer, so feet and the hammer's ray see straight through it.</summary>
        private static readonly int NonSolidLayer = LayerMask.NameToLayer("piece_nonsolid");

        /// <summary>The colour of a shell.</summary>
        private static readonly Color Tint = new Color(0.16f, 0.38f, 1f, 1f);

        /// <summary>Plain self-glow so the shell reads as "queued" at night.</summary>
        private static readonly Color Glow = new Color(0.10f, 0.30f, 0.85f);
        /// <summary>
        /// Guards Build so the ghosts are made only once even if the registration event fires
        /// again.
        /// </summary>
        private static bool _built;

        /// <summary>How many shells had to be put into the client's own
        /// catalogue by hand.</summary>
        private static int _announced;

        /// <summary>How many shells would not have been kept when the area
        /// they are in unloads, before they were made persistent.</summary>
        private static int _impersistent;

        /// <summary>How many shells have been made. Diagnostic.</summary>
        internal static int Count { get { return Ghosts.Count; } }

        internal static void Hook()
        {
            // Hooked to the registration event rather than run at once, so the piece tables exist
            // when Build walks them.
            PieceManager.OnPiecesRegistered += Build;
        }

        private static void Build()
        {
            // With the builder off nothing is made and _built stays false, so a later call with it
            // on still builds.
            if (_built || !InnConfig.BuilderEnabled.Value)
            {
                return;
            }

            _built = true;
            int made = 0;

            foreach (PieceTable table in PieceManager.Instance.GetPieceTables())
            {
                if (table?.m_pieces == null)
                {
                    continue;
                }

                foreach (GameObject piece in table.m_pieces)
                {
                    // Only pieces that have both a Piece and a network view are cloned, since the
                    // ghost keeps exactly those.
                    if (piece == null || piece.GetComponent<Piece>() == null || piece.GetComponent<ZNetView>() == null)
                    {
                        continue;
                    }

                    int target = piece.name.GetStableHashCode();
                    // A piece listed in several tables gets only one ghost, keyed by the stable
                    // hash of its name.
                    if (Ghosts.ContainsKey(target))
                    {
                        continue;
                    }

                    if (Create(piece) != null)
                    {
                        made++;
                    }
                }
            }

            Jotunn.Logger.LogInfo("Innangard: " + made + " plan piece(s) prepared from "
                             + PieceManager.Instance.GetPieceTables().Count + " table(s)");

            Jotunn.Logger.LogInfo("Innangard: " + _announced
                             + " of them had to be introduced to ZNetScene by hand");

            Jotunn.Logger.LogInfo("Innangard: " + _impersistent
                             + " of them would not have been kept when the area unloaded");

            // NameToLayer gives -1 for an unknown layer, and SetLayer then leaves every layer as
            // it was.
            if (NonSolidLayer < 0)
            {
                Jotunn.Logger.LogError("Innangard: there is no 'piece_nonsolid' layer in this game - plan pieces are as solid as real ones.");
            }
            else
            {
                Jotunn.Logger.LogInfo("Innangard: plan pieces sit on layer " + NonSolidLayer + " (piece_nonsolid)");
            }

            // Hammer set-up runs after every ghost has been made.
            BuildersHammer.CreateRepairMode();
            
            BuildersHammer.RegisterBlueprints();

        }

        /// <summary>The pre-made shell for <paramref name="target"/>, if there is one.
        /// The hammer uses this rather than keeping its own copy of the list,
        /// so a piece never gets two shells.</summary>
        internal static GameObject For(GameObject target)
        {
            if (target == null)
            {
                return null;
            }

            return Ghosts.TryGetValue(target.name.GetStableHashCode(), out GameObject ghost) ? ghost : null;
        }

        /// <summary>What survives the cloning: the things a plan has to be - a
        /// view, the piece (made inert), and something to find ourselves by.</summary>
        private static bool Keep(MonoBehaviour behaviour)
        {
            return behaviour is ZNetView || behaviour is Piece || behaviour is PlanPiece;
        }

        private static GameObject Create(GameObject target)
        {
            try
            {
                // The clone's name is the target's name plus the suffix, so its stable hash
                // differs from the target's.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(target.name + Suffix, target);
                if (prefab == null)
                {
                    return null;
                }

                /*
                 * The real piece's own behaviours go with it. Otherwise the
                 * ghost would take damage, wear, burn or do whatever else the
                 * real piece does, and run it on its own record.
                 */
                foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // DestroyImmediate removes the component at once, so the steps below already
                    // see the stripped clone.
                    if (behaviour != null && !Keep(behaviour))
                    {
                        UnityEngine.Object.DestroyImmediate(behaviour);
                    }
                }

                // Applied to the root and every descendant.
                SetLayer(prefab, NonSolidLayer);

                /*
                 * Trigger colliders go, so the shell sets nothing off by being
                 * touched; the solid ones stay, on the non-solid layer.
                 */
                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null && collider.isTrigger)
                    {
                        UnityEngine.Object.DestroyImmediate(collider);
                    }
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    /*
                     * Inert copies of the parts the game reads back from the
                     * Piece: no cost, no station, no effect, no comfort.
                     */
                    piece.m_resources = new Piece.Requirement[0];
                    piece.m_craftingStation = null;
                    piece.m_placeEffect = new EffectList();      // no place effect of its own
                    piece.m_comfort = 0;                         // no resting next to sketch lines

                    // Removable, so the hammer offers to remove it.
                    piece.m_canBeRemoved = true;
                    piece.m_name = "$inn_plan_planned";
                }

                ZNetView view = prefab.GetComponent<ZNetView>();
                if (view != null)
                {
                    if (!view.m_persistent)
                    {
                        _impersistent++;
                    }

                    // Made persistent so the ghost's record is kept; the counter notes how many
                    // targets were not persistent before.
                    view.m_persistent = true;
                }

                Dress(prefab);

                // Added last, after the stripping pass.
                prefab.AddComponent<PlanPiece>();
                PrefabManager.Instance.AddPrefab(prefab);

                // Only the shells that Announce had to add itself are counted.
                if (Announce(prefab))
                {
                    _announced++;
                }

                // The maps are filled only after every step has succeeded; an exception leaves
                // neither holding this target.
                Ghosts[target.name.GetStableHashCode()] = prefab;
                // Example: for a target named X, the hash of X_planned maps to the hash of
                // X_innplan.
                Renamed[(target.name + LegacySuffix).GetStableHashCode()] = prefab.name.GetStableHashCode();
                return prefab;
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogWarning("Innangard: could not prepare a plan piece for " + target.name + ": " + error.Message);
                return null;
            }
        }

        /// <summary>True for a pre-rename shell record; gives the current shell's hash.</summary>
        internal static bool IsLegacyPlan(ZDO zdo, out int current)
        {
            current = 0;
            // True only when the record's prefab is a known old-suffix name and the record holds a
            // non-zero target; current then holds the new shell's hash.
            return zdo != null && Renamed.Count > 0 && Renamed.TryGetValue(zdo.GetPrefab(), out current)
                                 && zdo.GetInt("inn_plan_prefab", 0) != 0;
        }

        /// <summary>True for a shell of either name.</summary>
        internal static bool IsPlanName(string name)
        {
            // Ordinal comparison, so culture settings do not affect the suffix test.
            return name != null && (name.EndsWith(Suffix, StringComparison.Ordinal)
                                 || name.EndsWith(LegacySuffix, StringComparison.Ordinal));
        }

        /// <summary>
        /// Puts a shell into ZNetScene's own catalogue directly, unless it is
        /// there already. Returns whether it had to be added.
        /// </summary>
        internal static bool Announce(GameObject prefab)
        {
            if (ZNetScene.instance == null || prefab == null)
            {
                return false;
            }

            int hash = prefab.name.GetStableHashCode();
            // Keyed by the same stable name hash the scene uses for lookups, so a shell it already
            // knows is left alone.
            if (ZNetScene.instance.m_namedPrefabs.ContainsKey(hash))
            {
                return false;
            }

            // Added to both the list and the hash map, so lookups by either one find the shell.
            ZNetScene.instance.m_prefabs.Add(prefab);
            ZNetScene.instance.m_namedPrefabs[hash] = prefab;
            return true;
        }

        private static void Dress(GameObject go)
        {
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                // sharedMaterials hands back a copy of the array, so the copy is edited and then
                // assigned back.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null)
                    {
                        // Each material is copied before washing, so the real piece's materials
                        // stay unchanged.
                        materials[i] = Wash(new Material(materials[i]));
                    }
                }

                renderer.sharedMaterials = materials;
            }
        }

        private static Material Wash(Material material)
        {
            // Each property is set only when the shader has it.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Tint);
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", Glow);
            }

            /* Pin the simple properties that are actually present; do not add
             * properties a custom shader would warn about.
             */
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0f);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }

            if (material.HasProperty("_RippleDistance"))
            {
                material.SetFloat("_RippleDistance", 0f);
            }

            if (material.HasProperty("_ValueNoise"))
            {
                material.SetFloat("_ValueNoise", 0f);
            }

            return material;
        }

        private static void SetLayer(GameObject go, int layer)
        {
            // A negative layer means the layer was not found, so the object keeps its own.
            if (layer < 0)
            {
                return;
            }

            go.layer = layer;
            // Recurses through Transform enumeration, reaching every descendant, inactive ones
            // included.
            foreach (Transform child in go.transform)
            {
                SetLayer(child.gameObject, layer);
            }
        }
    }
}
