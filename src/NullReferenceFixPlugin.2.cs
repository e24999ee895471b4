using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using NullReferenceFix.Patches;

namespace NullReferenceFix
{
	[BepInPlugin(ModGUID, ModName, ModVersion)]
	// Optional plugins that some of the patches target; they load first when installed.
	[BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("Azumatt.AzuAntiArthriticCrafting", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("Bhimas.KeenCombat", BepInDependency.DependencyFlags.SoftDependency)]
	public class NullReferenceFixPlugin : BaseUnityPlugin
	{
		internal const string ModVersion = "1.0.46";
		internal const string ModName = "NullReferenceFix";
		private const string ModGUID = "SolmeLix." + ModName;
		internal const string Author = "SolmeLix";

		public static ManualLogSource NullReferenceFixLogger = null!;

		private readonly Harmony _harmony = new Harmony("SolmeLix.NullReferenceFix");

		public void Awake()
		{
			NullReferenceFixLogger = Logger;

			_harmony.PatchAll(Assembly.GetExecutingAssembly());

			// Register the localization fallback fonts in TMP's global fallback list.
			TMPLocalizationFallbackFontRegistrar.Initialize();

			AzuCraftyBoxesStaleContainerPruner.Initialize(this);

			// Lightweight perf diagnostics are OFF by default.
			bool diagnosticsEnabled = Config.Bind("Diagnostics", "Enabled", false,
					"Every 60s log frame time, hitches, memory, ping and object counts, and warn about any metric that keeps rising, to find slow-lag leaks.")
				.Value;
			if (diagnosticsEnabled)
			{
				ObjectCountDiagnostics.Initialize(this);
			}

			NullReferenceFixLogger.LogInfo("NullReferenceFix v" + ModVersion + " loaded.");
		}
	}
}
