/*
 * Prefix on VisEquipment.UpdateLodgroup. It first collects every renderer listed in any LODGroup
 * under the visual other than the player's own. If one of those renderers would not already be
 * skipped by VanillaSkips, the prefix rebuilds LOD 0 of the player's group from all remaining
 * active renderers and returns false, which skips the original method. Otherwise it returns true,
 * and the original runs untouched.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

// Keeps renderers that already belong to another LODGroup under the visual out of the player's LODGroup.
// Vanilla runs unchanged when there is nothing to exclude.
[HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
public static class VisEquipment_UpdateLodgroup_DuplicateRenderer_Patch
{
    private static bool _logged;

    /// <summary>
    /// The triple-underscore parameters are Harmony injections of the private fields m_lodGroup and
    /// m_visual.
    /// </summary>
    private static bool Prefix(LODGroup ___m_lodGroup, GameObject ___m_visual)
    {
        if (___m_lodGroup == null || ___m_visual == null)
            return true;

        HashSet<Renderer> owned = new();
        // Inactive children are included here, so renderers owned by inactive LODGroups are
        // excluded too.
        foreach (LODGroup group in ___m_visual.GetComponentsInChildren<LODGroup>(true))
        {
            if (group == ___m_lodGroup)
                continue;

            foreach (LOD lod in group.GetLODs())
            {
                foreach (Renderer renderer in lod.renderers)
                {
                    if (renderer != null)
                        owned.Add(renderer);
                }
            }
        }

        if (owned.Count == 0)
            return true;

        // Unlike the LODGroup search, this call leaves out inactive renderers, so only active ones
        // end up in the player's LOD 0.
        List<Renderer> renderers = new(___m_visual.GetComponentsInChildren<Renderer>());
        bool needsExclusion = false;
        foreach (Renderer renderer in renderers)
        {
            // Replacement is needed only when an owned renderer's nearest parent LODGroup does not
            // already list it.
            if (owned.Contains(renderer) && !VanillaSkips(renderer, ___m_lodGroup))
            {
                needsExclusion = true;
                break;
            }
        }

        if (!needsExclusion)
            return true;

        renderers.RemoveAll(owned.Contains);
        LOD[] lods = ___m_lodGroup.GetLODs();
        // Only LOD 0 is rewritten; other LOD levels keep their renderers. The edit is made to the
        // fetched array, and SetLODs writes it back.
        lods[0].renderers = renderers.ToArray();
        ___m_lodGroup.SetLODs(lods);

        // Logged once per session, however often the exclusion runs.
        if (!_logged)
        {
            _logged = true;
            NullReferenceFixPlugin.NullReferenceFixLogger.LogInfo("[NullFix] Excluded renderers already owned by another LODGroup from the player LODGroup (VisEquipment.UpdateLodgroup).");
        }

        return false;
    }

    // True when the renderer is listed in a LOD of its nearest parent LODGroup other than the player's.
    private static bool VanillaSkips(Renderer renderer, LODGroup playerGroup)
    {
        // GetComponentInParent also checks the renderer's own GameObject.
        LODGroup group = renderer.GetComponentInParent<LODGroup>();
        if (group == null || group == playerGroup)
            return false;

        foreach (LOD lod in group.GetLODs())
        {
            if (Array.IndexOf(lod.renderers, renderer) >= 0)
                return true;
        }

        return false;
    }
}
