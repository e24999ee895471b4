using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace NullReferenceFix.Patches;

// A TMP text that reaches LoadFontAsset without a font gets one assigned here: TMP_Settings'
// default font asset when it is set, otherwise the first TMP_FontAsset that is loaded. The
// resolved font is cached for later calls.
[HarmonyPatch]
public static class TMP_Text_LoadFontAsset_MissingFont_Patch
{
	private static TMP_FontAsset? _fallbackFont;

	private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
	{
		yield return AccessTools.Method(typeof(TextMeshProUGUI), "LoadFontAsset");
		yield return AccessTools.Method(typeof(TextMeshPro), "LoadFontAsset");
	}

	private static void Prefix(TMP_Text __instance)
	{
		if (__instance.font != null) return;

		TMP_FontAsset? fallback = _fallbackFont ??= ResolveFallbackFont();
		if (fallback == null) return;

		__instance.font = fallback;
	}

	private static TMP_FontAsset? ResolveFallbackFont()
	{
		if (TMP_Settings.defaultFontAsset != null) return TMP_Settings.defaultFontAsset;

		// Next best: some font asset already loaded elsewhere.
		TMP_FontAsset[] loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
		return loaded.Length > 0 ? loaded[0] : null;
	}
}
