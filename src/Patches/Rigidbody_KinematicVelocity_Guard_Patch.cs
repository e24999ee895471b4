/*
 * Skips velocity assignments on kinematic rigidbodies with a Harmony prefix that returns false.
 * TargetMethods patches whichever of the linearVelocity and velocity setters exist. Every skip
 * increments _skippedTotal. A sampled skip walks the stack to the first frame outside the filtered
 * assemblies and logs that caller once. LogSummaryIfDue reports the number of skips since the last
 * report, at most every 30 seconds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NullReferenceFix.Patches;

/// <summary>
/// Skips velocity assignments on kinematic rigidbodies. The callers making them are
/// logged once each (sampled), and the number of skipped assignments is summarized
/// periodically.
/// </summary>
[HarmonyPatch]
public static class Rigidbody_KinematicVelocity_Guard_Patch
{
    private const float SummaryIntervalSeconds = 30f;
    // The first assignments are always attributed to a caller; after that only every SampleEvery-th one.
    private const int AlwaysSampleFirst = 200;
    /// <summary>
    /// For example, skips 1 to 200 are all attributed, 201 to 499 are not, and then 500, 1000 and
    /// so on are.
    /// </summary>
    private const int SampleEvery = 500;

    private static readonly HashSet<string> SeenCallers = new();
    private static long _skippedTotal;
    private static long _skippedAtLastSummary;
    private static float _nextSummaryTime;

    /// <summary>
    /// A setter that does not exist yields null and is skipped, so the patch applies to whichever
    /// properties this Rigidbody exposes.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "linearVelocity", "velocity" })
        {
            MethodBase? setter = AccessTools.PropertySetter(typeof(Rigidbody), name);
            if (setter != null)
                yield return setter;
        }
    }

    private static bool Prefix(Rigidbody __instance)
    {
        try
        {
            // Null and non-kinematic bodies go through the original setter.
            if (__instance != null && __instance.isKinematic)
            {
                _skippedTotal++;
                if (_skippedTotal <= AlwaysSampleFirst || _skippedTotal % SampleEvery == 0)
                    RecordCaller(__instance);
                LogSummaryIfDue();
                return false;
            }
            return true;
        }
        catch (System.Exception exception)
        {
            NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"[NullFix] Kinematic velocity guard failed, using vanilla path: {exception}");
            return true;
        }
    }

    private static void RecordCaller(Rigidbody body)
    {
        // The first two frames are skipped and no file information is gathered.
        StackTrace trace = new(2, false);
        for (int i = 0; i < trace.FrameCount; i++)
        {
            MethodBase? method = trace.GetFrame(i)?.GetMethod();
            if (method?.DeclaringType is not { } declaringType) continue;
            string assembly = declaringType.Assembly.GetName().Name;
            // Frames from Unity, the core runtime, Harmony, MonoMod and this plugin are passed
            // over, so the first frame left is the code that made the assignment.
            if (assembly.StartsWith("UnityEngine", System.StringComparison.Ordinal) ||
                assembly == "mscorlib" || assembly == "System" || assembly == "0Harmony" ||
                assembly.StartsWith("MonoMod", System.StringComparison.Ordinal) || assembly == "NullReferenceFix")
                continue;

            string caller = $"{assembly}:{declaringType.FullName}.{method.Name}";
            if (SeenCallers.Add(caller))
                NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(
                    $"[NullFix] Velocity set on kinematic Rigidbody '{body.name}' by {caller} (assignment skipped; further calls from this caller are not logged).");
            // The walk stops at the first frame that qualifies, whether or not that caller was
            // already seen. If no frame qualifies, nothing is logged.
            return;
        }
    }

    private static void LogSummaryIfDue()
    {
        // This check runs only when a skip happens, and _nextSummaryTime starts at 0, so the first
        // skip triggers an immediate summary.
        if (Time.realtimeSinceStartup < _nextSummaryTime)
            return;

        _nextSummaryTime = Time.realtimeSinceStartup + SummaryIntervalSeconds;
        // Counts only the skips since the previous summary, then moves the baseline up to the
        // current total.
        long delta = _skippedTotal - _skippedAtLastSummary;
        _skippedAtLastSummary = _skippedTotal;
        if (delta > 0)
            NullReferenceFixPlugin.NullReferenceFixLogger.LogInfo(
                $"[NullFix] Skipped {delta} velocity assignment(s) on kinematic bodies in the last {SummaryIntervalSeconds:0}s (total {_skippedTotal}).");
    }
}
