/*
 * Runs as a Harmony prefix on ZNetScene.CreateObject. When a ZDO's prefab hash has no local
 * prefab, it skips the original and returns null. Each new hash is logged once at debug level and
 * counted toward a warning summary issued at most every 10 seconds. Any error inside the prefix
 * falls back to the original method.
 */
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

/// <summary>
/// Skips creating objects whose prefab is not registered on this peer. Each missing
/// prefab hash is logged once, with a periodic summary of newly missing types.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
public static class ZNetScene_CreateObject_MissingPrefab_Patch
{
    private const float SummaryIntervalSeconds = 10f;

    private static readonly System.Collections.Generic.HashSet<int> MissingHashes = new();
    private static int _newSinceLastSummary;
    private static float _nextSummaryTime;

    private static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject? __result)
    {
        try
        {
            if (zdo == null)
                return true;

            int hash = zdo.GetPrefab();
            // Hash 0 and hashes with a known prefab go through the original method.
            if (hash == 0 || __instance.GetPrefab(hash) != null)
                return true;

            // Only hashes seen for the first time raise the count of new types.
            if (MissingHashes.Add(hash))
            {
                _newSinceLastSummary++;
                NullReferenceFixPlugin.NullReferenceFixLogger.LogDebug($"[NullFix] Missing prefab hash: {hash}");
            }

            LogSummaryIfDue();

            // Only clients mark the skipped ZDO as Created; on a server the flag is left
            // unchanged.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
                zdo.Created = true;

            __result = null;
            return false;
        }
        catch (System.Exception exception)
        {
            NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"[NullFix] Missing prefab guard failed, using vanilla path: {exception}");
            return true;
        }
    }

    private static void LogSummaryIfDue()
    {
        // Nothing is reported until a new type appears. Because _nextSummaryTime starts at 0, the
        // first new type is summarized at once, and later ones collect until 10 s have passed.
        if (_newSinceLastSummary == 0 || Time.realtimeSinceStartup < _nextSummaryTime)
            return;

        _nextSummaryTime = Time.realtimeSinceStartup + SummaryIntervalSeconds;
        NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(
            $"[NullFix] Skipped {_newSinceLastSummary} new missing-prefab type(s) (total {MissingHashes.Count}). " +
            "The server likely has mods this client lacks.");
        _newSinceLastSummary = 0;
    }
}
