/*
 * Tests the plugin's periodic diagnostics by running frames on the shared game fixture and reading
 * only the log lines written after a remembered mark. The first test checks that no diagnostics
 * line appears without a local player, then reads one full sample line, then adds named materials
 * until the rising-count warning fires. The second calls the private ObjectCountDiagnostics.Record
 * by reflection to show which series of values count as a rise.
 */
using System.Linq;
using System.Reflection;
using NullReferenceFix.Patches;
using UnityEngine;
using Xunit;

namespace NullReferenceFix.Tests;

[Collection("Game")]
public class DiagnosticsTests(GameFixture game)
{
    // Runs one-second frames until the next diagnostics line, a minute at most.
    private string[] NextSample()
    {
        int mark = game.Log.Count;
        for (int second = 0; second <= 60 && !game.Since(mark).Any(line => line.Contains("[Diag] frame")); second++)
            Time.RunFrame(1f);
        return game.Since(mark);
    }

    [Fact]
    public void DiagnosticsLogEveryMinuteWithALocalPlayerAndWarnAboutRisingMaterials()
    {
        Player player = Player.m_localPlayer;
        Player.m_localPlayer = null!;
        int mark = game.Log.Count;
        Time.RunFrame(5f);
        GameFixture.Run(60f);
        Assert.DoesNotContain(game.Since(mark), line => line.Contains("[Diag]"));
        Player.m_localPlayer = player;
        ZNet.instance.m_isServer = false;
        // A client with 0.05 seconds of ping shows ping=50ms in the sample. On a server the stub's
        // ping reads 0.
        ZNet.instance.m_serverPing = 0.05f;

        string sample = NextSample().Single(line => line.Contains("[Diag] frame"));
        Assert.Matches(@"^\[Info   :NullReferenceFix\] \[NullFix\]\[Diag\] frame avg=1000\.0ms worst=1000ms hitches\(>100ms\)=\d+ ping=50ms \| " +
            @"materials=\d+ textures=\d+ meshes=\d+ particleSystems=\d+ lights=\d+ audioSources=\d+ rigidbodies=\d+ colliders=\d+ containers=\d+ " +
            @"characters=\d+ zdos=\d+ sceneObjects=\d+ azuContainerSet=-?\d+ managedHeapMB=\d+ unityMemoryMB=\d+$", sample);
        Assert.Contains($" characters={Character.GetAllCharacters().Count} zdos={ZDOMan.instance.NrOfObjects()} sceneObjects={ZNetScene.instance.NrOfInstances()} ", sample);
        ZNet.instance.m_isServer = true;

        string[] suspects = [];
        for (int i = 0; i < 5 && suspects.Length == 0; i++)
        {
            // Twenty copies go in before each sample. With the sample read above as the first,
            // four rounds give five rising samples and the +80 over 4 min that the warning
            // reports.
            for (int copy = 0; copy < 20; copy++) _ = new Material { name = "Cape (Instance)" };
            suspects = NextSample().Where(line => line.Contains("SUSPECT materials")).ToArray();
        }
        Assert.Matches(@"\[Warning:NullReferenceFix\] \[NullFix\]\[Diag\] SUSPECT materials rose every sample: \d+ -> \d+ \(\+80 over 4 min\)\. Top instances: Cape \(Instance\) x80$",
            Assert.Single(suspects));
    }

    [Fact]
    public void TrendNeedsFiveStrictlyRisingSamplesThatGrowByTheThreshold()
    {
        MethodInfo record = typeof(ObjectCountDiagnostics).GetMethod("Record", BindingFlags.Static | BindingFlags.NonPublic)!;
        void Feed(string name, params long[] values)
        {
            foreach (long value in values)
                record.Invoke(null, [name, value, new Material[0], new ParticleSystem[0], new Light[0], new AudioSource[0]]);
        }
        int mark = game.Log.Count;

        // Only rising warns. tooFew has just four samples, flatOnce repeats a value,
        // belowThreshold gains only 19, and heapMB gains 40 yet stays silent.
        Feed("tooFew", 0, 20, 40, 60);
        Feed("flatOnce", 0, 20, 20, 40, 60);
        Feed("belowThreshold", 0, 4, 8, 12, 19);
        Feed("heapMB", 0, 10, 20, 30, 40);
        Feed("rising", 0, 5, 10, 15, 20);

        // The empty arrays passed with each sample leave the warning without a Top instances part.
        Assert.Equal("[Warning:NullReferenceFix] [NullFix][Diag] SUSPECT rising rose every sample: 0 -> 20 (+20 over 4 min).", Assert.Single(game.Since(mark)));
    }
}
