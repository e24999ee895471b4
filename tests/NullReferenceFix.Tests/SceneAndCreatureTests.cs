/*
 * Drives ZNetScene, Procreation and EnemyHud with destroyed objects, unknown prefab hashes and
 * null fields. The tests check that the patches drop stale entries, skip the broken work and log
 * the expected lines. Scene state is read through its private instance dictionary, which some
 * tests clear first because other tests leave objects in it. Each test uses its own prefab hashes,
 * so missing-prefab bookkeeping from one test does not affect another.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace NullReferenceFix.Tests;

[Collection("Game")]
public class SceneAndCreatureTests(GameFixture game)
{
    private const string Warning = "[Warning:NullReferenceFix] [NullFix] ";
    private static ZNetScene Scene => ZNetScene.instance;
    private static Dictionary<ZDO, ZNetView> Instances => (Dictionary<ZDO, ZNetView>)GameFixture.Field(Scene, "m_instances")!;

    /// <summary>
    /// Registers a named prefab under the hash, then creates count ZDOs for it and has the scene
    /// instantiate each one, which fills the instance dictionary.
    /// </summary>
    private static ZDO[] CreateObjects(string prefab, int hash, int count)
    {
        Scene.m_namedPrefabs[hash] = new GameObject(prefab);
        ZDO[] zdos = Enumerable.Range(0, count).Select(_ => ZDOMan.instance.CreateNewZDO(hash)).ToArray();
        foreach (ZDO zdo in zdos) Scene.CreateObject(zdo);
        return zdos;
    }

    /// <summary>
    /// Calls the private method with the given near list and an empty second list.
    /// </summary>
    private static void RemoveObjects(List<ZDO> near) => GameFixture.Call(Scene, "RemoveObjects", near, new List<ZDO>());

    [Fact]
    public void RemoveObjectsDropsDestroyedViews()
    {
        Instances.Clear();
        ZDO[] zdos = CreateObjects("Rock", 101, 3);
        Object.Destroy(Instances[zdos[0]].gameObject);
        Object.Destroy(Instances[zdos[1]].gameObject);
        int mark = game.Log.Count;

        RemoveObjects(zdos.ToList());
        // The second call must add no line, since the first already removed both destroyed views.
        RemoveObjects(zdos.ToList());

        Assert.Equal(new[] { zdos[2] }, Instances.Keys);
        Assert.Equal(new[] { Warning + "Cleared 2 stale ZNetView entries that caused a ZNetScene.RemoveObjects NullReferenceException." }, game.Since(mark));
    }

    [Fact]
    public void RemoveObjectsNamesOneStaleEntryInTheSingular()
    {
        Instances.Clear();
        ZDO[] zdos = CreateObjects("Stone", 102, 2);
        Object.Destroy(Instances[zdos[0]].gameObject);
        int mark = game.Log.Count;

        // Even with an empty list, the stale view is dropped and only the live one remains.
        RemoveObjects(new List<ZDO>());

        Assert.Equal(new[] { zdos[1] }, Instances.Keys);
        Assert.Equal(new[] { Warning + "Cleared 1 stale ZNetView entry that caused a ZNetScene.RemoveObjects NullReferenceException." }, game.Since(mark));
    }

    [Fact]
    public void CreateObjectSkipsAMissingPrefab()
    {
        // Client mode is switched on only for this call and restored before the asserts, so the
        // following code runs as a server again.
        ZNet.instance.m_isServer = false;
        ZDO missing = ZDOMan.instance.CreateNewZDO(201);
        int mark = game.Log.Count;

        GameObject? created = Scene.CreateObject(missing);

        ZNet.instance.m_isServer = true;
        Assert.Null(created);
        // On a client the ZDO is marked created, although no object was made.
        Assert.True(missing.Created);
        Assert.Contains("[Debug  :NullReferenceFix] [NullFix] Missing prefab hash: 201", game.Since(mark));
        ZDO known = CreateObjects("Tree", 202, 1)[0];
        Assert.Equal("Tree(Clone)", Instances[known].gameObject.name);
    }

    [Fact]
    public void MissingPrefabsAreSummarizedAtMostEveryTenSecondsAndMarkedOnClientsOnly()
    {
        // Advancing 10 s first lets the first missing hash log its summary at once. The total is
        // parsed from that line because earlier tests also add to it.
        GameFixture.Run(10f);
        int mark = game.Log.Count;
        ZDO first = ZDOMan.instance.CreateNewZDO(301);
        Scene.CreateObject(first);
        int total = int.Parse(Regex.Match(game.Log.Last(), @"Skipped 1 new missing-prefab type\(s\) \(total (\d+)\)").Groups[1].Value);
        // As a server the ZDO stays unmarked.
        Assert.False(first.Created);

        GameFixture.Run(9f);
        // These calls fall within the window: 301 repeats while 302 and 303 are new, so no summary
        // is logged yet. The call at 340, 10 s after the first summary, reports those 2 new types.
        // The per-hash debug line appears only on each hash's first sighting, 3 in all.
        foreach (int hash in new[] { 301, 302, 303 }) Scene.CreateObject(ZDOMan.instance.CreateNewZDO(hash));
        GameFixture.Run(1f);
        Scene.CreateObject(ZDOMan.instance.CreateNewZDO(301));

        string[] lines = game.Since(mark);
        Assert.Equal(3, lines.Count(line => line.Contains("Missing prefab hash: 30")));
        Assert.Equal(new[] { $"Skipped 1 new missing-prefab type(s) (total {total})", $"Skipped 2 new missing-prefab type(s) (total {total + 2})" },
            lines.Where(line => line.Contains("Skipped")).Select(line => Regex.Match(line, @"Skipped \d+ .*?\(total \d+\)").Value));
    }

    [Fact]
    public void ProcreateWithAMissingOffspringPrefabWarnsOncePerCreature()
    {
        GameObject wolf = new("Wolf"), cub = new("Wolf cub");
        Scene.m_namedPrefabs[401] = wolf;
        // Builds a tamed wolf through the scene, with its Procreation fields set directly and the
        // offspring prefab possibly null.
        Procreation Spawn(GameObject? offspring)
        {
            GameObject clone = Scene.CreateObject(ZDOMan.instance.CreateNewZDO(401))!;
            Procreation procreation = clone.AddComponent<Procreation>();
            procreation.m_nview = clone.GetComponent<ZNetView>();
            procreation.m_tameable = clone.AddComponent<Tameable>();
            procreation.m_tameable.m_tamed = true;
            procreation.m_myPrefab = wolf;
            procreation.m_offspringPrefab = offspring!;
            return procreation;
        }
        Procreation parent = Spawn(cub), partner = Spawn(cub), broken = Spawn(null), other = Spawn(null);
        int mark = game.Log.Count;

        parent.Procreate();
        broken.Procreate();
        broken.Procreate();
        other.Procreate();

        Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>(), go => go.name == "Wolf cub(Clone)");
        // Only one warning is expected in total, although broken runs twice and other also has a
        // null offspring. The single cub clone comes from parent.
        string line = Assert.Single(game.Since(mark));
        Assert.Contains("Procreation.Procreate of 'Wolf' (null fields: m_offspringPrefab)", line);
        Object.Destroy(partner.gameObject);
    }

    [Fact]
    public void ShowHudOnAStaleEntryRemovesItAndTheNextCallMakesAFreshHud()
    {
        EnemyHud enemyHud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
        IDictionary huds = (IDictionary)GameFixture.Field(enemyHud, "m_huds")!;
        Character boar = new GameObject("Boar").AddComponent<Character>();
        GameFixture.Call(enemyHud, "ShowHud", boar, false);
        GameObject gui = ((EnemyHud.HudData)huds[boar]!).m_gui;
        Object.Destroy(gui);
        int mark = game.Log.Count;

        // Showing the hud after its GUI was destroyed removes the entry instead of using it, and
        // the following call builds a new one.
        GameFixture.Call(enemyHud, "ShowHud", boar, false);
        Assert.False(huds.Contains(boar));
        GameFixture.Call(enemyHud, "ShowHud", boar, false);
        Assert.True(((EnemyHud.HudData)huds[boar]!).m_gui != null);

        Character gone = new GameObject("Neck").AddComponent<Character>();
        Object.Destroy(gone.gameObject);
        // A destroyed character produces the second expected line, the swallowed exception from a
        // mod's patch.
        GameFixture.Call(enemyHud, "ShowHud", gone, false);

        string[] lines = game.Since(mark);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith(Warning + "Cleared a stale EnemyHud entry", lines[0]);
        Assert.Equal(Warning + "Swallowed a NullReferenceException thrown from a mod's EnemyHud.ShowHud patch.", lines[1]);
        Object.Destroy(enemyHud.gameObject);
        Object.Destroy(boar.gameObject);
    }
}
