/*
 * Samples frame timing and object counts to spot steady growth. Two coroutines share the static
 * frame counters. TrackFrames adds every frame's unscaled delta, and Run every 60 seconds has
 * Sample read and reset those counters, count Unity objects and game totals, and log one line.
 * Sample then passes each value to Record, which keeps the last five values per name in History
 * and warns when they rose strictly each time by at least a threshold. For some object types the
 * warning adds the most common names. Without a local player Run only clears the counters, so time
 * spent in menus does not skew the next sample.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;

namespace NullReferenceFix.Patches;

/// <summary>
/// Diagnostics for continuously growing object counts. Frame times and object counts
/// are sampled and logged periodically, and a warning is logged when a count rose on
/// every one of the recent samples.
/// </summary>
public static class ObjectCountDiagnostics
{
    private const float IntervalSeconds = 60f;
    private const float HitchSeconds = 0.1f;         // >100ms frame is visible hitching
    private const int TrendSamples = 4;              // 4 x 60s of being monotonic
    private const int TopCount = 5;

    private static int _frames;
    private static float _frameTimeSum;
    private static float _worstFrame;
    private static int _hitches;

    public static void Initialize(MonoBehaviour host)
    {
        host.StartCoroutine(TrackFrames());
        host.StartCoroutine(Run());
    }

    private static IEnumerator TrackFrames()
    {
        while (true)
        {
            // Yielding first means each delta read below belongs to a frame that has just
            // finished.
            yield return null;
            float dt = Time.unscaledDeltaTime;
            _frames++;
            _frameTimeSum += dt;
            // Holds the longest single frame since the last reset.
            if (dt > _worstFrame) _worstFrame = dt;
            if (dt > HitchSeconds) _hitches++;
        }
    }

    private static IEnumerator Run()
    {
        WaitForSeconds wait = new(IntervalSeconds);
        while (true)
        {
            yield return wait;
            if (Player.m_localPlayer == null) { ResetFrameStats(); continue; }
            try
            {
                Sample();
            }
            catch (System.Exception exception)
            {
                NullReferenceFixPlugin.NullReferenceFixLogger.LogError($"[NullFix][Diag] Sample failed: {exception}");
            }
        }
    }

    private static void ResetFrameStats()
    {
        _frames = 0;
        _frameTimeSum = 0f;
        _worstFrame = 0f;
        _hitches = 0;
    }

    private static readonly Dictionary<string, List<long>> History = new();

    private static void Sample()
    {
        // For example, 3600 frames summing to 60 s give 60 / 3600 * 1000 ≈ 16.7 ms. With zero
        // frames the result is 0 instead of a division by zero.
        float avgFrameMs = _frames > 0 ? _frameTimeSum / _frames * 1000f : 0f;
        float worstMs = _worstFrame * 1000f;
        int hitches = _hitches;
        // The counters are cleared right after being read, so each logged line covers one
        // interval.
        ResetFrameStats();

        // FindObjectsOfTypeAll also returns assets and inactive objects, while FindObjectsOfType
        // returns only active loaded objects. These four arrays are kept because DescribeTop
        // groups their names.
        Material[] materials = Resources.FindObjectsOfTypeAll<Material>();
        ParticleSystem[] particleSystems = Object.FindObjectsOfType<ParticleSystem>();
        Light[] lights = Object.FindObjectsOfType<Light>();
        AudioSource[] audioSources = Object.FindObjectsOfType<AudioSource>();

        // -1 marks a source that is unavailable, and Record skips it. The memory values use
        // integer division, so 1,610,612,736 bytes logs as 1536.
        Dictionary<string, long> counts = new()
        {
            ["materials"] = materials.Length,
            ["textures"] = Resources.FindObjectsOfTypeAll<Texture>().Length,
            ["meshes"] = Resources.FindObjectsOfTypeAll<Mesh>().Length,
            ["particleSystems"] = particleSystems.Length,
            ["lights"] = lights.Length,
            ["audioSources"] = audioSources.Length,
            ["rigidbodies"] = Object.FindObjectsOfType<Rigidbody>().Length,
            ["colliders"] = Object.FindObjectsOfType<Collider>().Length,
            ["containers"] = Object.FindObjectsOfType<Container>().Length,
            ["characters"] = Character.GetAllCharacters().Count,
            ["zdos"] = ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : -1,
            ["sceneObjects"] = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : -1,
            ["azuContainerSet"] = AzuCraftyBoxesStaleContainerPruner.LastSetSize,
            ["managedHeapMB"] = System.GC.GetTotalMemory(false) / (1024 * 1024),
            ["unityMemoryMB"] = Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024)
        };

        // With no ZNet instance this logs as ping=-1000ms.
        double ping = ZNet.instance != null ? ZNet.instance.GetServerPing() : -1f;
        NullReferenceFixPlugin.NullReferenceFixLogger.LogInfo(
            $"[NullFix][Diag] frame avg={avgFrameMs:0.0}ms worst={worstMs:0}ms hitches(>{HitchSeconds * 1000f:0}ms)={hitches} " +
            $"ping={ping * 1000:0}ms | " + string.Join(" ", counts.Select(pair => $"{pair.Key}={pair.Value}")));

        foreach (KeyValuePair<string, long> pair in counts)
            Record(pair.Key, pair.Value, materials, particleSystems, lights, audioSources);

        // The frame average is truncated to whole milliseconds before it is tracked like the
        // counts.
        Record("avgFrameMs", (long)avgFrameMs, materials, particleSystems, lights, audioSources);
    }

    private static void Record(string name, long value, Material[] materials, ParticleSystem[] particleSystems, Light[] lights, AudioSource[] audioSources)
    {
        // A negative value leaves the history untouched, so an unavailable source neither adds to
        // nor breaks a trend.
        if (value < 0) return;
        List<long> samples = History.TryGetValue(name, out List<long>? existing) ? existing : (History[name] = new List<long>());
        samples.Add(value);
        // The window holds TrendSamples + 1 (5) values, which span four 60 s intervals. The oldest
        // value is dropped, and no warning is possible until the window is full.
        if (samples.Count > TrendSamples + 1) samples.RemoveAt(0);
        if (samples.Count < TrendSamples + 1) return;

        // A value equal to the one before it ends the check, because the rise must be strict.
        for (int i = 1; i < samples.Count; i++)
            if (samples[i] <= samples[i - 1]) return;

        // For example, materials at 1000, 1030, 1060, 1100, 1130 grow by 130, which meets the 20
        // threshold and warns. A memory value needs 50 MB of growth and avgFrameMs needs 2. While
        // the rise continues, the warning repeats on every sample.
        long growth = samples[samples.Count - 1] - samples[0];
        // Heap noise is higher than object noise; tiny values (1-2 frame avg) are measurement jitter.
        int minGrowth = name.EndsWith("MB", System.StringComparison.Ordinal) ? 50 : name == "avgFrameMs" ? 2 : 20;
        if (growth < minGrowth) return;
        string top = DescribeTop(name, materials, particleSystems, lights, audioSources);
        NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(
            $"[NullFix][Diag] SUSPECT {name} rose every sample: {samples[0]} -> {samples[samples.Count - 1]} (+{growth} over {TrendSamples} min).{top}");
    }

    /// <summary>
    /// Only these four categories get a breakdown. Materials count only names ending in
    /// "(Instance)", and the others are grouped by the name of their root transform.
    /// </summary>
    private static string DescribeTop(string name, Material[] materials, ParticleSystem[] particleSystems, Light[] lights, AudioSource[] audioSources) => name switch
    {
        "materials" => Top(" Top instances: ", materials.Where(material => material != null && material.name.EndsWith("(Instance)", System.StringComparison.Ordinal)).Select(material => material.name)),
        "particleSystems" => Top(" Top roots: ", particleSystems.Where(item => item != null).Select(item => item.transform.root.name)),
        "lights" => Top(" Top roots: ", lights.Where(item => item != null).Select(item => item.transform.root.name)),
        "audioSources" => Top(" Top roots: ", audioSources.Where(item => item != null).Select(item => item.transform.root.name)),
        _ => string.Empty
    };

    private static string Top(string prefix, IEnumerable<string> names)
    {
        // Groups identical names and keeps the five most frequent as "name xN". If there are no
        // names the result is empty and nothing is appended.
        string entries = string.Join(", ", names.GroupBy(item => item).OrderByDescending(group => group.Count()).Take(TopCount).Select(group => $"{group.Key} x{group.Count()}"));
        return entries.Length == 0 ? string.Empty : prefix + entries;
    }
}
