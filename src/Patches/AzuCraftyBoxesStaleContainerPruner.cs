/*
 * Removes destroyed containers from a static set held by another plugin, which is reached through
 * reflection. Initialize starts a coroutine on the host. The coroutine waits one interval, then
 * looks up the field once through the chainloader's plugin table, and ends if the plugin, type or
 * field is absent. Otherwise it prunes every 30 seconds for the rest of the session. Each prune
 * stores the set's size in LastSetSize, which ObjectCountDiagnostics reads as one of its counts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

/// <summary>
/// AzuCraftyBoxes keeps a static HashSet of container boxes. Destroyed Unity objects
/// can be left in that set, so those entries are pruned periodically.
/// </summary>
public static class AzuCraftyBoxesStaleContainerPruner
{
    private const string AzuCraftyBoxesPluginGuid = "Azumatt.AzuCraftyBoxes";
    private const float IntervalSeconds = 30f;

    /// <summary>
    /// Stays -1 until a prune succeeds, and Record in ObjectCountDiagnostics ignores negative
    /// values, so no trend is tracked for the set before then.
    /// </summary>
    internal static int LastSetSize = -1;

    public static void Initialize(MonoBehaviour host) => host.StartCoroutine(Run());

    private static IEnumerator Run()
    {
        WaitForSeconds wait = new(IntervalSeconds);
        yield return wait;

        // A failed lookup is never retried, so pruning stays off for the session if the plugin was
        // not loaded by the first interval.
        if (ResolveContainersField() is not { } containersField)
            yield break;

        while (true)
        {
            try
            {
                // The catch is inside the loop so that one failing prune does not end the
                // coroutine.
                Prune(containersField);
            }
            catch (System.Exception exception)
            {
                NullReferenceFixPlugin.NullReferenceFixLogger.LogError(
                    $"[NullFix] Failed to prune stale AzuCraftyBoxes container entries: {exception}");
            }

            yield return wait;
        }
    }

    private static FieldInfo? ResolveContainersField()
    {
        if (!Chainloader.PluginInfos.TryGetValue(AzuCraftyBoxesPluginGuid, out PluginInfo? plugin))
            return null;

        System.Type? boxesType = plugin.Instance?.GetType().Assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes");
        return boxesType == null ? null : AccessTools.Field(boxesType, "Containers");
    }

    private static void Prune(FieldInfo containersField)
    {
        // A null value or any other collection type is left alone, and LastSetSize keeps its
        // previous value.
        if (containersField.GetValue(null) is not HashSet<Container> containers)
            return;

        // Unity's overloaded == matches destroyed objects that are still referenced as well as
        // real nulls.
        int removed = containers.RemoveWhere(static container => container == null);
        LastSetSize = containers.Count;

        if (removed > 0)
        {
            NullReferenceFixPlugin.NullReferenceFixLogger.LogInfo(
                $"[NullFix] Pruned {removed} destroyed AzuCraftyBoxes container entr{(removed == 1 ? "y" : "ies")} " +
                $"({containers.Count} live remain).");
        }
    }
}
