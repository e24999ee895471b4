using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using static ItemDrop.ItemData.ItemType;

namespace NullReferenceFix.Patches;

// KeenCombat appends a skill block, starting with a "kc_skill" link marker, to item tooltips.
// For items that are not one- or two-handed weapons or torches, this Postfix cuts the tooltip off
// at that marker, together with the line breaks just before it.
[HarmonyPatch]
public static class KeenCombat_SkillTooltip_NonWeaponStrip_Patch
{
	private const string KeenCombatPluginGuid = "Bhimas.KeenCombat";
	private const string SkillBlockMarker = "<link=\"kc_skill\"></link>";

	private static bool Prepare() => Chainloader.PluginInfos.ContainsKey(KeenCombatPluginGuid);

	private static IEnumerable<MethodBase> TargetMethods() => typeof(ItemDrop.ItemData)
		.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
		.Where(m => m.Name == nameof(ItemDrop.ItemData.GetTooltip) && m.ReturnType == typeof(string)
			&& m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)))
		.Cast<MethodBase>();

	// Priority.Last so this runs after the other postfixes have produced __result.
	[HarmonyPriority(Priority.Last)]
	private static void Postfix(ref string __result, object[] __args)
	{
		if (string.IsNullOrEmpty(__result)) return;

		int markerStart = __result.IndexOf(SkillBlockMarker, StringComparison.Ordinal);
		if (markerStart < 0) return;

		ItemDrop.ItemData? item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
		if (item?.m_shared == null || IsWeapon(item.m_shared.m_itemType)) return;

		int cut = markerStart;
		while (cut > 0 && __result[cut - 1] == '\n') cut--;
		__result = __result.Substring(0, cut);
	}

	private static bool IsWeapon(ItemDrop.ItemData.ItemType type) =>
		type is OneHandedWeapon or TwoHandedWeapon or TwoHandedWeaponLeft or Torch;
}
