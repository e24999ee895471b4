using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

// ZNetScene.RemoveObjects can throw a NullReferenceException when m_instances still holds a
// ZNetView that has already been destroyed. The Finalizer swallows that exception and drops every
// destroyed view from m_instances, so the next call won't hit the same stale entry.
[HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
public static class ZNetScene_RemoveObjects_NullGuard_Patch
{
	private static readonly FieldInfo? InstancesField = typeof(ZNetScene)
		.GetField("m_instances", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

	private static Exception? Finalizer(ZNetScene __instance, Exception? __exception)
	{
		if (__exception is not NullReferenceException) return __exception;

		try
		{
			if (InstancesField?.GetValue(__instance) is not Dictionary<ZDO, ZNetView> instances) return null;

			List<ZDO> stale = new();
			foreach (KeyValuePair<ZDO, ZNetView> kvp in instances)
			{
				if (kvp.Value == null) stale.Add(kvp.Key);
			}

			foreach (ZDO key in stale) instances.Remove(key);

			if (stale.Count > 0)
			{
				NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(
					$"[NullFix] Cleared {stale.Count} stale ZNetView entr{(stale.Count == 1 ? "y" : "ies")} that caused a ZNetScene.RemoveObjects NullReferenceException.");
			}
		}
		catch (Exception ex)
		{
			NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"Failed to clean up stale ZNetView entries: {ex}");
		}

		return null;
	}
}
