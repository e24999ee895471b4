// Stand-in for the rest of the Unity engine that the plugin calls: math types, Screen and Input (which the
// host sets), Debug and Application's log event, Resources, Profiler, and the assets and components that
// the plugin counts or patches (Rigidbody's velocity really stores; LODGroup keeps its LODs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and Screen.height can only be read. Here the host sets them, and
        /// they start at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        /// <summary>
        /// Both have setters here for the host to fill, where Unity's Input gives them read-only
        /// from the device.
        /// </summary>
        public static Vector2 mouseScrollDelta { get; set; }
        public static Vector3 mousePosition { get; set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string message, LogType type) => logMessageReceived?.Invoke(message, Environment.StackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);

        // BepInEx shows Unity's log in its console too.
        internal static void Write(LogType type, object message)
        {
            Console.WriteLine($"[{type,-7}: Unity Log] {message}");
            // A null message throws a NullReferenceException at this ToString, where Unity's
            // Debug.Log writes it as Null.
            Application.Raise(message.ToString(), type);
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_loaded.OfType<T>().ToArray();

        public static T Load<T>(string path) where T : Object
        {
            if (!s_assets.TryGetValue(path, out Object asset) || !(asset is T loaded) || loaded.m_destroyed) return null;
            if (!Object.s_loaded.Contains(asset)) Object.s_loaded.Add(asset);
            return loaded;
        }

        // Stand-in only: the host puts an asset in the build's Resources folder, where it lies unloaded.
        public static void Place(string path, Object asset)
        {
            Object.s_loaded.Remove(asset);
            s_assets[path] = asset;
        }
    }

    public class Material : Object { }
    public class Texture : Object { }
    public class Mesh : Object { }
    public class Renderer : Component { }
    public class Collider : Component { }
    public class ParticleSystem : Component { }
    public class Light : Component { }
    public class AudioSource : Component { }

    public class Rigidbody : Component
    {
        private Vector3 m_velocity;
        public bool isKinematic { get; set; }

        public Vector3 velocity
        {
            get => m_velocity;
            [MethodImpl(MethodImplOptions.NoInlining)] // an engine call, never inlined
            set => m_velocity = value;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = { new LOD(0f, new Renderer[0]) };
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // The engine's own allocations are the process's here.
        public static long GetTotalAllocatedMemoryLong() => Environment.WorkingSet;
    }
}
