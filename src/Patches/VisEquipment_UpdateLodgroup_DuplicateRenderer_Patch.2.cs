using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

// VisEquipment.UpdateLodgroup puts every renderer under m_visual into the player's LODGroup, including
// renderers that already belong to another LODGroup (e.g. an equipped item that brings its own), which
// makes Unity report a renderer in multiple LODGroups.
//
// When such a renderer is found, this Prefix sets LOD 0 of the player's LODGroup itself, leaving out
// every renderer another LODGroup already holds, and skips the vanilla method.
[HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
public static class VisEquipment_UpdateLodgroup_DuplicateRenderer_Patch
{
	private static bool _logged;

	private static bool Prefix(LODGroup ___m_lodGroup, GameObject ___m_visual)
	{
		if (___m_lodGroup == null || ___m_visual == null) return true; // leave it to vanilla

		HashSet<Renderer> playerRenderers = new();
		foreach (LODGroup otherGroup in ___m_visual.GetComponentsInChildren<LODGroup>(true))
		{
			if (otherGroup == ___m_lodGroup) continue;
			foreach (LOD lod in otherGroup.GetLODs())
			foreach (Renderer renderer in lod.renderers)
				if (renderer != null) playerRenderers.Add(renderer);
		}

		if (playerRenderers.Count == 0) return true; // vanilla output unchanged (nothing to drop)

		var candidates = new System.Collections.Generic.List<Renderer>(___m_visual.GetComponentsInChildren<Renderer>());

		bool needsDedupe = false;
		foreach (Renderer renderer in candidates)
			if (playerRenderers.Contains(renderer) && !VanillaSkips(renderer, ___m_lodGroup)) { needsDedupe = true; break; }

		if (!needsDedupe) return true;

		candidates.RemoveAll(playerRenderers.Contains);

		LOD[] existing = ___m_lodGroup.GetLODs();
		existing[0].renderers = candidates.ToArray();
		___m_lodGroup.SetLODs(existing);

		if (!_logged)
		{
			_logged = true;
			NullReferenceFixPlugin.NullReferenceFixLogger.LogInfo(
				"[NullFix] Excluded renderers already owned by another LODGroup from the player LODGroup (VisEquipment.UpdateLodgroup).");
		}

		return false; // vanilla body must not run on top of what was just assigned
	}

	// True when the renderer's nearest parent LODGroup is another group that already lists it in one of its LODs.
	private static bool VanillaSkips(Renderer renderer, LODGroup playerGroup)
	{
		LODGroup group = renderer.GetComponentInParent<LODGroup>();
		if (group == null || group == playerGroup) return false;
		foreach (LOD lod in group.GetLODs())
			if (System.Array.IndexOf(lod.renderers, renderer) >= 0) return true;
		return false;
	}
}
