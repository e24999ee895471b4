/*
 * Runs as a Harmony finalizer on Procreation.Procreate, which runs whether or not the method
 * threw. A NullReferenceException is swallowed by returning null. The first time this happens for
 * each prefab name, it logs which of four fields are null; their FieldInfos are looked up once in
 * the static constructor. Any other exception is returned unchanged, so it still propagates.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace NullReferenceFix.Patches;

/// <summary>
/// Procreation.Procreate can throw a NullReferenceException when its serialized
/// references are missing. The exception is swallowed, and for each creature prefab
/// the null fields among the checked ones are logged once.
/// </summary>
[HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
public static class Procreation_Procreate_NullGuard_Patch
{
    /// <summary>
    /// A name that does not exist on the type yields a null FieldInfo, which NullFields skips.
    /// </summary>
    private static readonly string[] FieldNames = { "m_nview", "m_tameable", "m_myPrefab", "m_offspringPrefab" };
    private static readonly Dictionary<string, FieldInfo> Fields = new();
    /// <summary>
    /// The keys have "(Clone)" removed, so all spawned copies of one creature share a single entry.
    /// </summary>
    private static readonly HashSet<string> Reported = new();

    static Procreation_Procreate_NullGuard_Patch()
    {
        foreach (string name in FieldNames)
            Fields[name] = typeof(Procreation).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }

    private static System.Exception? Finalizer(Procreation __instance, System.Exception? __exception)
    {
        // Harmony passes null when the method did not throw, so that case also returns here
        // unchanged.
        if (__exception is not System.NullReferenceException)
            return __exception;

        // The logging is guarded so that a failure while building the message cannot replace the
        // exception being swallowed. The method still returns null.
        try
        {
            string prefab = __instance != null ? __instance.gameObject.name.Replace("(Clone)", "") : "<destroyed>";
            if (Reported.Add(prefab))
                NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(
                    $"[NullFix] Swallowed a NullReferenceException in Procreation.Procreate of '{prefab}' " +
                    $"(null fields: {NullFields(__instance)}). Further occurrences for this creature are silenced.");
        }
        catch (System.Exception exception)
        {
            NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"Failed to log Procreation.Procreate NullReferenceException: {exception}");
        }

        return null;
    }

    private static string NullFields(Procreation instance)
    {
        if (instance == null) return "instance destroyed";

        List<string> nullFields = new();
        foreach (string name in FieldNames)
        {
            FieldInfo field = Fields[name];
            if (field == null) continue;
            object? value = field.GetValue(instance);
            // Unity objects are compared with their overloaded ==, so destroyed references are
            // reported as null too.
            if (value is UnityEngine.Object unityObject ? unityObject == null : value == null)
                nullFields.Add(name);
        }
        return nullFields.Count == 0 ? "none of the checked fields" : string.Join(", ", nullFields);
    }
}
