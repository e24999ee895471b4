/*
 * Plugin entry point. On load it stores the logger used by the patch classes and applies every
 * Harmony patch in this assembly. It then registers the localization fallback fonts and calls
 * AzuCraftyBoxesStaleContainerPruner.Initialize with the plugin instance. ObjectCountDiagnostics
 * is initialized only when the Diagnostics/Enabled setting is true.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using NullReferenceFix.Patches;

namespace NullReferenceFix;

[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuAntiArthriticCrafting", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Bhimas.KeenCombat", BepInDependency.DependencyFlags.SoftDependency)]
public class NullReferenceFixPlugin : BaseUnityPlugin
{
    internal const string ModVersion = "1.0.50";
    internal const string ModName = "NullReferenceFix";
    internal const string Author = "SolmeLix";
    private const string ModGUID = "SolmeLix." + ModName;

    private readonly Harmony _harmony = new(ModGUID);
    public static ManualLogSource NullReferenceFixLogger = null!;

    public void Awake()
    {
        // This must be assigned before PatchAll and the initializers run, because patches and the
        // font registrar log through this static field, and it holds null until Awake sets it.
        NullReferenceFixLogger = Logger;

        // PatchAll calls each patch class's Prepare, so the soft-dependency patches are skipped
        // when their target plugin is not loaded.
        _harmony.PatchAll(Assembly.GetExecutingAssembly());

        TMPLocalizationFallbackFontRegistrar.Initialize();
        AzuCraftyBoxesStaleContainerPruner.Initialize(this);

        // Config.Bind creates the entry with a default of false if it is missing. The value is
        // read only here, so a change takes effect on the next start.
        if (Config.Bind("Diagnostics", "Enabled", false, "Every 60s log frame time, hitches, memory, ping and object counts, and warn about any metric that keeps rising, to find slow-lag leaks.").Value)
            ObjectCountDiagnostics.Initialize(this);

        NullReferenceFixLogger.LogInfo($"{ModName} v{ModVersion} loaded.");
    }
}
