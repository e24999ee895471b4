using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

// AzuCraftyBoxes' PlayerHaveRequirements postfix walks its Boxes.Containers set and can throw a
// NullReferenceException when that set still holds a destroyed Container.
//
// The target is resolved by type name, so the patch is skipped when the plugin or the type is
// missing. The Finalizer drops destroyed containers from the set and swallows the exception.
[HarmonyPatch]
public static class AzuCraftyBoxes_HaveRequirements_NullGuard_Patch
{
	private const string AzuCraftyBoxesPluginGuid = "Azumatt.AzuCraftyBoxes";

	private static readonly FieldInfo? ContainersField = ResolveContainersField();

	private static bool Prepare()
	{
		return TargetMethod() != null;
	}

	private static MethodBase? TargetMethod()
	{
		Type? type = ResolveAzuCraftyBoxesType("AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt");
		return type == null
			? null
			: AccessTools.DeclaredMethod(type, "Postfix");
	}

	private static FieldInfo? ResolveContainersField()
	{
		Type? boxes = ResolveAzuCraftyBoxesType("AzuCraftyBoxes.Util.Functions.Boxes");
		return boxes == null ? null : AccessTools.Field(boxes, "Containers");
	}

	private static Type? ResolveAzuCraftyBoxesType(string typeName)
	{
		if (!Chainloader.PluginInfos.TryGetValue(AzuCraftyBoxesPluginGuid, out PluginInfo info)) return null;

		return info.Instance?.GetType().Assembly.GetType(typeName);
	}

	private static Exception? Finalizer(Exception? __exception)
	{
		if (__exception is not NullReferenceException) return __exception;

		int removed = RemoveDestroyedContainers();
		NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(removed > 0
			? $"[NullFix] Cleared {removed} stale (destroyed) container entr{(removed == 1 ? "y" : "ies")} that caused an AzuCraftyBoxes NullReferenceException during a recipe check."
			: "[NullFix] Swallowed a NullReferenceException from AzuCraftyBoxes' recipe container check.");
		return null;
	}

	private static int RemoveDestroyedContainers()
	{
		try
		{
			if (ContainersField?.GetValue(null) is not HashSet<Container> containers) return 0;

			List<Container> stale = new();
			foreach (Container container in containers)
			{
				if (container == null) stale.Add(container);
			}

			foreach (Container container in stale) containers.Remove(container);
			return stale.Count;
		}
		catch (Exception ex)
		{
			NullReferenceFixPlugin.NullReferenceFixLogger.LogError(
				$"Failed to clean up stale AzuCraftyBoxes container entries: {ex}");
			return 0;
		}
	}
}
