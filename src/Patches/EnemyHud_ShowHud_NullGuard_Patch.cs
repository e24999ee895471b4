using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

// A NullReferenceException thrown from EnemyHud.ShowHud (usually by another mod's patch on it) is
// swallowed here. The HUD entry kept for that character has its GUI destroyed and is removed from
// m_huds, so a fresh HUD is created on the next call.
[HarmonyPatch(typeof(EnemyHud), "ShowHud")]
public static class EnemyHud_ShowHud_NullGuard_Patch
{
	private static readonly FieldInfo? HudsField = typeof(EnemyHud)
		.GetField("m_huds", BindingFlags.Instance | BindingFlags.NonPublic);

	private static FieldInfo? _guiField;

	private static Exception? Finalizer(EnemyHud __instance, Character c, Exception? __exception)
	{
		if (__exception is not NullReferenceException) return __exception;

		try
		{
			if (RemoveStaleHud(__instance, c))
				NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(
					"[NullFix] Cleared a stale EnemyHud entry that caused a NullReferenceException in a mod's EnemyHud.ShowHud patch (seen with EpicMMOSystem's PvP name-color patch when another mod force-refreshes EnemyHud.ShowHud).");
			else
				NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(
					"[NullFix] Swallowed a NullReferenceException thrown from a mod's EnemyHud.ShowHud patch.");
		}
		catch (Exception ex)
		{
			NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"Failed to clean up stale EnemyHud entry: {ex}");
		}

		return null;
	}

	private static bool RemoveStaleHud(EnemyHud instance, Character c)
	{
		if (HudsField?.GetValue(instance) is not IDictionary huds || !huds.Contains(c)) return false;

		object? hudData = huds[c];
		if (hudData != null)
		{
			_guiField ??= hudData.GetType().GetField("m_gui", BindingFlags.Instance | BindingFlags.Public);
			if (_guiField?.GetValue(hudData) is GameObject gui && gui != null) UnityEngine.Object.Destroy(gui);
		}

		huds.Remove(c);
		return true;
	}
}
