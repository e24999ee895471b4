/*
 * Harmony patches that stop recurring exceptions in game and mod code from reaching the game loop.
 * Three finalizers catch a NullReferenceException from their target and prune the stale data
 * behind it: destroyed ZNetViews in the scene's instance map, destroyed containers in a mod's
 * static set, or one character's HUD entry. They then return null, which swallows the exception,
 * while any other exception is returned and rethrown unchanged. Two TextMeshPro pieces supply
 * fonts: a prefix fills in a missing font before LoadFontAsset runs, and a registrar started from
 * the plugin's Awake adds localization fonts to TMP's global fallback list, retrying on
 * missing-glyph warnings. A last-priority postfix cuts a marked skill block from non-weapon item
 * tooltips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

// When ZNetScene.RemoveObjects throws a NullReferenceException, drop every m_instances entry whose
// ZNetView has been destroyed and swallow the exception.
[HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
public static class ZNetScene_RemoveObjects_NullGuard_Patch
{
    /// <summary>
    /// Resolved once. If the field is not found this stays null, and the finalizer then swallows
    /// the exception without any cleanup.
    /// </summary>
    private static readonly FieldInfo InstancesField = typeof(ZNetScene).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// Harmony runs this after RemoveObjects whether or not it threw, and a null return suppresses
    /// the exception.
    /// </summary>
    private static Exception? Finalizer(ZNetScene __instance, Exception __exception)
    {
        // On normal completion __exception is null, which is not a NullReferenceException, so null
        // is passed through and nothing is thrown. The cleanup below runs only after a real
        // NullReferenceException.
        if (__exception is not NullReferenceException)
            return __exception;

        try
        {
            // If the field can't be read or holds another type, the exception is still swallowed
            // with no cleanup.
            if (InstancesField?.GetValue(__instance) is not Dictionary<ZDO, ZNetView> instances)
                return null;

            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws InvalidOperationException.
            List<ZDO> stale = new();
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                // UnityEngine.Object overloads ==, so a destroyed ZNetView compares equal to null
                // even though the dictionary still holds the reference.
                if (kv.Value == null)
                    stale.Add(kv.Key);
            }

            foreach (ZDO key in stale)
                instances.Remove(key);

            // Nothing is logged when no entry was stale. The plural picks "entry" for 1 and
            // "entries" for 3.
            if (stale.Count > 0)
                NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning($"[NullFix] Cleared {stale.Count} stale ZNetView entr{(stale.Count == 1 ? "y" : "ies")} that caused a ZNetScene.RemoveObjects NullReferenceException.");
        }
        catch (Exception e)
        {
            // A cleanup failure is only logged; control falls through to return null, so the
            // original exception stays swallowed.
            NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"Failed to clean up stale ZNetView entries: {e}");
        }

        return null;
    }
}

// AzuCraftyBoxes' PlayerHaveRequirementsPatchRBoolInt.Postfix can throw a NullReferenceException while its
// static "Containers" set still holds destroyed containers. This finalizer removes those entries and
// swallows the exception.
[HarmonyPatch]
public static class AzuCraftyBoxes_HaveRequirements_NullGuard_Patch
{
    /// <summary>
    /// Key looked up in Chainloader.PluginInfos to find the optional plugin's loaded instance.
    /// </summary>
    private const string AzuCraftyBoxesPluginGuid = "Azumatt.AzuCraftyBoxes";

    // Soft dependency - if the mod isn't installed, patching is skipped.
    private static bool Prepare() => TargetMethod() != null;

    // The mod's types are resolved through its plugin instance's assembly, so there is no compile-time
    // reference to the mod.
    private static MethodBase? TargetMethod()
    {
        Type? type = ResolveAzuCraftyBoxesType("AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt");
        // DeclaredMethod only matches a Postfix declared on that type itself. A null result makes
        // Prepare return false, so nothing is patched.
        return type == null ? null : AccessTools.DeclaredMethod(type, "Postfix");
    }

    private static FieldInfo? ResolveContainersField()
    {
        Type? type = ResolveAzuCraftyBoxesType("AzuCraftyBoxes.Util.Functions.Boxes");
        return type == null ? null : AccessTools.Field(type, "Containers");
    }

    /// <summary>
    /// Returns null when the plugin is not registered, its instance is null, or its assembly has no
    /// type of that name.
    /// </summary>
    private static Type? ResolveAzuCraftyBoxesType(string typeName)
    {
        if (!Chainloader.PluginInfos.TryGetValue(AzuCraftyBoxesPluginGuid, out PluginInfo info))
            return null;
        return info.Instance?.GetType().Assembly.GetType(typeName);
    }

    /// <summary>
    /// Resolved when the class's statics initialize, which happens at the latest when Harmony first
    /// calls Prepare. If the type or field is missing it stays null, and the finalizer then only
    /// swallows the exception.
    /// </summary>
    private static readonly FieldInfo? ContainersField = ResolveContainersField();

    private static Exception? Finalizer(Exception? __exception)
    {
        if (__exception is not NullReferenceException)
            return __exception;

        // A warning is always logged after a NullReferenceException; the text depends on whether
        // any entries were removed.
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
            // GetValue(null) reads a static field. A missing field or any type other than
            // HashSet<Container> yields 0.
            if (ContainersField?.GetValue(null) is not HashSet<Container> all)
                return 0;

            List<Container> stale = new();
            foreach (Container container in all)
            {
                // Unity's overloaded == treats a destroyed Container as null, so destroyed entries
                // are collected here. Removal waits until after the loop, because the set can't be
                // changed while it is enumerated.
                if (container == null)
                    stale.Add(container);
            }

            foreach (Container container in stale)
                all.Remove(container);

            return stale.Count;
        }
        catch (Exception e)
        {
            NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"Failed to clean up stale AzuCraftyBoxes container entries: {e}");
            // Returning 0 makes the finalizer log the "swallowed" message instead of a removal
            // count.
            return 0;
        }
    }
}

// A mod's EnemyHud.ShowHud patch can throw a NullReferenceException for a stale HUD entry. This finalizer
// removes that character's entry from m_huds (destroying its GUI object if still alive) and swallows the
// exception.
[HarmonyPatch(typeof(EnemyHud), "ShowHud")]
public static class EnemyHud_ShowHud_NullGuard_Patch
{
    /// <summary>
    /// m_huds is a private instance field, so only non-public members are searched.
    /// </summary>
    private static readonly FieldInfo? HudsField = typeof(EnemyHud).GetField("m_huds", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Resolved lazily from the runtime type of the first HUD value met, then reused for every
    /// later entry.
    /// </summary>
    private static FieldInfo? _guiField;

    /// <summary>
    /// Harmony binds c by name to ShowHud's Character parameter, so the entry removed is the one
    /// for the character being shown.
    /// </summary>
    private static Exception? Finalizer(EnemyHud __instance, Character c, Exception __exception)
    {
        if (__exception is not NullReferenceException)
            return __exception;

        try
        {
            if (RemoveStaleHud(__instance, c))
                NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning("[NullFix] Cleared a stale EnemyHud entry that caused a NullReferenceException in a mod's EnemyHud.ShowHud patch (seen with EpicMMOSystem's PvP name-color patch when another mod force-refreshes EnemyHud.ShowHud).");
            else
                NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning("[NullFix] Swallowed a NullReferenceException thrown from a mod's EnemyHud.ShowHud patch.");
        }
        catch (Exception e)
        {
            NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"Failed to clean up stale EnemyHud entry: {e}");
        }

        return null;
    }

    private static bool RemoveStaleHud(EnemyHud instance, Character c)
    {
        // The non-generic IDictionary lets the map be read without knowing its value type at
        // compile time. The method returns false when the map is unreadable or has no entry for c.
        if (HudsField?.GetValue(instance) is not IDictionary hudsDict || !hudsDict.Contains(c))
            return false;

        object? hud = hudsDict[c];
        if (hud != null)
        {
            _guiField ??= hud.GetType().GetField("m_gui", BindingFlags.Instance | BindingFlags.Public);
            // The second null check uses Unity's equality, so Destroy is skipped for a GUI object
            // that is already destroyed.
            if (_guiField?.GetValue(hud) is GameObject gui && gui != null)
                UnityEngine.Object.Destroy(gui);
        }

        // The key is removed even when its value was null, so ShowHud no longer meets this stale
        // entry.
        hudsDict.Remove(c);
        return true;
    }
}

// Before a TextMeshPro text loads its font asset, give it a fallback font when it has none: TMP's default
// font asset, or else the first font asset that is loaded.
[HarmonyPatch]
public static class TMP_Text_LoadFontAsset_MissingFont_Patch
{
    private static IEnumerable<MethodBase?> TargetMethods()
    {
        // Both concrete text classes are patched because each declares its own LoadFontAsset.
        yield return AccessTools.Method(typeof(TMPro.TextMeshProUGUI), "LoadFontAsset");
        yield return AccessTools.Method(typeof(TMPro.TextMeshPro), "LoadFontAsset");
    }

    /// <summary>
    /// Cached fallback. A null result is stored as null, so the ?? on each call resolves again
    /// until a font is found.
    /// </summary>
    private static TMPro.TMP_FontAsset? _fallbackFont;

    private static void Prefix(TMPro.TMP_Text __instance)
    {
        // Texts that already have a font are left alone. The prefix only fills an unset font
        // before the original LoadFontAsset runs.
        if (__instance.font != null)
            return;

        TMPro.TMP_FontAsset? fallback = _fallbackFont ??= ResolveFallbackFont();
        if (fallback == null)
            return;

        __instance.font = fallback;
    }

    private static TMPro.TMP_FontAsset? ResolveFallbackFont()
    {
        if (TMPro.TMP_Settings.defaultFontAsset != null)
            return TMPro.TMP_Settings.defaultFontAsset;
        // FindObjectsOfTypeAll also returns loaded assets not used by any scene object. Whichever
        // element Unity returns first is used.
        TMPro.TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
        return fonts.Length > 0 ? fonts[0] : null;
    }
}

// Adds the Noto localization font assets to TMP's global fallback list so text in those scripts renders.
// Fonts that can't be found at startup are looked up again whenever TMP logs a missing-glyph warning; the
// log listener is removed once every font has been registered.
public static class TMPLocalizationFallbackFontRegistrar
{
    /// <summary>
    /// Fragment of TMP's missing-character warning. Only Warning-type messages containing it
    /// trigger a new search.
    /// </summary>
    private const string WarningSubstring = "font asset or any potential fallbacks";

    /// <summary>
    /// Guards against adding the log handler twice if Initialize is called again.
    /// </summary>
    private static bool _subscribed;

    public static void Initialize()
    {
        if (_subscribed) return;
        // First attempt at startup. If every font is found now, the log handler is never attached.
        RegisterAndReport(FindLocalizationFontAssets());
        if (_pending.Count == 0) return;
        _subscribed = true;
        Application.logMessageReceived += OnLogMessageReceived;
    }

    /// <summary>
    /// Unity calls this for every log message, so messages that don't match return after the cheap
    /// checks.
    /// </summary>
    private static void OnLogMessageReceived(string message, string stackTrace, LogType type)
    {
        if (_pending.Count == 0)
        {
            Unsubscribe();
            return;
        }

        if (type != LogType.Warning || !message.Contains(WarningSubstring))
            return;

        // Each matching warning triggers a full scan of loaded font assets plus Resources.Load
        // tries for the fonts still pending.
        RegisterAndReport(FindLocalizationFontAssets());

        if (_pending.Count == 0) Unsubscribe();
    }

    private static void Unsubscribe()
    {
        Application.logMessageReceived -= OnLogMessageReceived;
        _subscribed = false;
    }

    private static void RegisterAndReport(List<TMPro.TMP_FontAsset> found)
    {
        if (found.Count == 0)
            return;

        List<string> added = [];
        foreach (TMPro.TMP_FontAsset font in found)
        {
            // The name leaves the pending set even when the font is already in the fallback list,
            // so fonts registered elsewhere are not searched for again.
            _pending.Remove(font.name);
            // Skipping fonts already present keeps the global fallback list free of duplicates.
            if (TMPro.TMP_Settings.fallbackFontAssets.Contains(font)) continue;
            TMPro.TMP_Settings.fallbackFontAssets.Add(font);
            added.Add(font.name);
        }

        if (added.Count > 0)
        {
            StringBuilder message = new("[NullFix] Added ");
            message.Append(added.Count);
            message.Append(" localization fallback font(s) to TMP's global fallback list: ");
            message.Append(string.Join(", ", added));
            message.Append(" - so text in those scripts (e.g. player nicknames, guild names, info panels) renders instead of showing blank spaces or missing-glyph boxes.");
            NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(message.ToString());
        }
    }

    // Loaded font assets are checked first; pending fonts not among them are tried through Resources.Load.
    private static List<TMPro.TMP_FontAsset> FindLocalizationFontAssets()
    {
        // Names are only collected here, not removed from _pending, because the second loop
        // enumerates that set. Removal happens later in RegisterAndReport.
        List<TMPro.TMP_FontAsset> found = [];

        TMPro.TMP_FontAsset[] allLoaded = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
        foreach (TMPro.TMP_FontAsset loaded in allLoaded)
        {
            // Matching is by exact asset name against the pending names.
            if (_pending.Contains(loaded.name))
                found.Add(loaded);
        }

        foreach (string name in _pending)
        {
            if (found.Exists(f => f.name == name))
                continue;
            // The path is relative to a Resources folder. Resources.Load returns null when no such
            // asset exists, and that name stays pending.
            TMPro.TMP_FontAsset? loaded = Resources.Load<TMPro.TMP_FontAsset>("Fonts & Materials/" + name);
            if (loaded != null)
                found.Add(loaded);
        }

        return found;
    }

    /// <summary>
    /// _pending is built from this array and is declared after it. Static field initializers run in
    /// textual order, so swapping the two declarations would pass null to the HashSet constructor.
    /// </summary>
    private static readonly string[] TargetFontNames =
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

    // Font names not yet registered as a fallback.
    private static readonly HashSet<string> _pending = new(TargetFontNames);
}

// Removes KeenCombat's skill block (and the line breaks before it) from the tooltip of any item that is not
// a weapon.
[HarmonyPatch]
public static class KeenCombat_SkillTooltip_NonWeaponStrip_Patch
{
    /// <summary>
    /// Prepare checks for this key; without the plugin, no tooltip method is patched.
    /// </summary>
    private const string KeenCombatPluginGuid = "Bhimas.KeenCombat";
    /// <summary>
    /// A TMP link tag with an empty body. Everything from it to the end of the tooltip is removed.
    /// </summary>
    private const string SkillBlockMarker = "<link=\"kc_skill\"></link>";

    // KeenCombat is a soft dependency - patching is skipped if the mod isn't installed.
    private static bool Prepare() => Chainloader.PluginInfos.ContainsKey(KeenCombatPluginGuid);

    private static IEnumerable<MethodBase?> TargetMethods()
    {
        // Every static GetTooltip with a string return and an ItemData parameter is patched, so
        // all such overloads get the same stripping.
        return typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Where(m => m.Name == nameof(ItemDrop.ItemData.GetTooltip) && m.ReturnType == typeof(string)
                && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)));
    }

    /// <summary>
    /// Last priority makes this postfix run after the other postfixes on these methods, so it sees
    /// the text after they have changed it.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref string __result, object[] __args)
    {
        if (string.IsNullOrEmpty(__result))
            return;
        int markerIndex = __result.IndexOf(SkillBlockMarker, StringComparison.Ordinal);
        if (markerIndex < 0)
            return;
        // The item is the first ItemData among the call's arguments. With no item or no shared
        // data, the tooltip is left unchanged.
        ItemDrop.ItemData? item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
        if (item?.m_shared == null || IsWeapon(item.m_shared.m_itemType))
            return;

        int cutStart = markerIndex;
        // Example: "Armor 10\n\n<link=\"kc_skill\"></link>Skill…" steps back over both '\n' and
        // becomes "Armor 10". Only '\n' is trimmed, not '\r' or spaces.
        while (cutStart > 0 && __result[cutStart - 1] == '\n')
            cutStart--;
        // Everything after the marker is also dropped, including text other postfixes appended
        // after it.
        __result = __result.Substring(0, cutStart);
    }

    /// <summary>
    /// Only these four item types count as weapons; every other type loses the skill block.
    /// </summary>
    private static bool IsWeapon(ItemDrop.ItemData.ItemType type) =>
        type == ItemDrop.ItemData.ItemType.OneHandedWeapon
        || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
        || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
        || type == ItemDrop.ItemData.ItemType.Bow;
}
