using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NullReferenceFix.Tests;

// Loads the plugins once, as the example does, in a fresh folder whose config turns diagnostics on, as a
// user does. Harmony's patches are process-wide, so every test runs in this one collection.
public sealed class GameFixture
{
    public readonly List<string> Log = new();

    public GameFixture()
    {
        string folder = Path.Combine(Path.GetTempPath(), "NullReferenceFix.Tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "SolmeLix.NullReferenceFix.cfg"), "[Diagnostics]\nEnabled = true\n");
        Directory.SetCurrentDirectory(folder);
        ManualLogSource.LogEvent += Log.Add;
        Host.Start();
    }

    // The plugin's lines logged since the mark.
    public string[] Since(int mark) => Log.Skip(mark).ToArray();

    public static void Run(float seconds, float frame = 1f)
    {
        for (float time = 0f; time < seconds; time += frame)
            Time.RunFrame(frame);
    }

    public static object? Field(object target, string name) =>
        (target as Type ?? target.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
            .GetValue(target is Type ? null : target);

    public static object? Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
