// The start: does BepInEx's part inside the game. It loads the plugins (NullReferenceFix and the two optional
// mods it supports, which load first as its soft dependencies) through the chainloader, gives the
// game what it holds in a world (network, scene, ZDOs and a local player on a hosted server), then runs
// the engine's frames, 60 a second, for the seconds given on the command line (10 by default).
using System.Globalization;
using AzuCraftyBoxes;
using BepInEx.Bootstrap;
using KeenCombat;
using NullReferenceFix;
using UnityEngine;

public static class Host
{
    public static void Start()
    {
        Chainloader.Load(typeof(NullReferenceFixPlugin), typeof(AzuCraftyBoxesPlugin), typeof(KeenCombatPlugin));

        GameObject world = new("_NetScene");
        world.AddComponent<ZNet>().m_isServer = true;
        world.AddComponent<ZNetScene>();
        new ZDOMan();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    }

    public static void Main(string[] args)
    {
        Start();
        float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 10f;
        for (int frame = 0; frame < seconds * 60f; frame++)
            Time.RunFrame(1f / 60f);
    }
}
