using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace NullReferenceFix.Patches;

// Adds the Noto localization font assets to TMP's global fallback list once they are loaded.
// Fonts not found at startup are looked for again whenever TMP warns that a character is missing
// from a font asset and its fallbacks; the log listener is removed once every font is registered.
public static class TMPLocalizationFallbackFontRegistrar
{
	private const string WarningSubstring = "font asset or any potential fallbacks";

	private static bool _subscribed;
	private static readonly string[] TargetFontNames = new[]
	{
		"NotoSansArabic-Regular SDF",
		"NotoSansArmenian-Regular SDF",
		"NotoSansBengali-Regular SDF",
		"NotoSansDevanagari-Regular SDF",
		"NotoSansGeorgian-Regular SDF",
		"NotoSansHebrew-Regular SDF",
		"NotoSansJP-Regular SDF",
		"NotoSansKR-Regular SDF",
		"NotoSansMalayalam-Regular SDF",
		"NotoSansSC-Regular SDF",
		"NotoSansThai-Regular SDF",
		"NotoEmoji-Regular SDF",
	};
	private static readonly HashSet<string> _pending = new(TargetFontNames);

	public static void Initialize()
	{
		if (_subscribed) return;

		RegisterAndReport(FindLocalizationFontAssets());
		if (_pending.Count == 0) return;

		_subscribed = true;
		Application.logMessageReceived += OnLogMessageReceived;
	}

	private static void OnLogMessageReceived(string message, string stackTrace, LogType type)
	{
		if (_pending.Count == 0)
		{
			Unsubscribe();
			return;
		}

		if (type != LogType.Warning) return;
		if (!message.Contains(WarningSubstring)) return;

		RegisterAndReport(FindLocalizationFontAssets());

		if (_pending.Count == 0) Unsubscribe();
	}

	private static void Unsubscribe()
	{
		Application.logMessageReceived -= OnLogMessageReceived;
		_subscribed = false;
	}

	private static void RegisterAndReport(List<TMP_FontAsset> found)
	{
		if (found.Count == 0) return;

		List<string> registered = new();
		foreach (TMP_FontAsset font in found)
		{
			_pending.Remove(font.name);
			if (TMP_Settings.fallbackFontAssets.Contains(font)) continue;

			TMP_Settings.fallbackFontAssets.Add(font);
			registered.Add(font.name);
		}

		if (registered.Count > 0)
		{
			StringBuilder sb = new("[NullFix] Added ");
			sb.Append(registered.Count);
			sb.Append(" localization fallback font(s) to TMP's global fallback list: ");
			sb.Append(string.Join(", ", registered));
			sb.Append(
				" - so text in those scripts (e.g. player nicknames, guild names, info panels) renders instead of showing blank spaces or missing-glyph boxes.");
			NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(sb.ToString());
		}
	}

	private static List<TMP_FontAsset> FindLocalizationFontAssets()
	{
		List<TMP_FontAsset> fonts = new();
		TMP_FontAsset[] found = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
		foreach (TMP_FontAsset font in found)
		{
			if (_pending.Contains(font.name)) fonts.Add(font);
		}

		// Fonts not loaded yet are tried from Resources as well.
		foreach (string name in _pending)
		{
			if (fonts.Exists(f => f.name == name)) continue;
			TMP_FontAsset? loaded = Resources.Load<TMP_FontAsset>("Fonts & Materials/" + name);
			if (loaded != null) fonts.Add(loaded);
		}

		return fonts;
	}
}
