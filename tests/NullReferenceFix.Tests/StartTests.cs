/*
 * Checks that loading logs the plugin's version line. It also checks that every class in the
 * plugin assembly that carries a HarmonyPatch attribute has at least one prefix, postfix or
 * finalizer applied under the plugin's Harmony id.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace NullReferenceFix.Tests;

[Collection("Game")]
public class StartTests(GameFixture game)
{
    [Fact]
    public void LoadingLogsTheVersionAndPatchesEveryTarget()
    {
        Assert.Contains("[Info   :NullReferenceFix] NullReferenceFix v1.0.50 loaded.", game.Log);

        Assembly plugin = typeof(NullReferenceFixPlugin).Assembly;
        var patchClasses = plugin.GetTypes().Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToHashSet();
        var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info!.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
            .Where(patch => patch.owner == "SolmeLix.NullReferenceFix")
            .Select(patch => patch.PatchMethod.DeclaringType!).ToHashSet();
        // Ten patch classes are expected, and none may be left unapplied.
        Assert.Equal(10, patchClasses.Count);
        Assert.Empty(patchClasses.Except(patched));
    }
}
