// Stand-in for the optional mod AzuCraftyBoxes, which lets recipes draw on nearby containers: its plugin class,
// its static set of known containers, and its postfix on the game's recipe check, which walks that set.
using System.Collections.Generic;
using AzuCraftyBoxes.Util.Functions;
using BepInEx;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.0.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin { }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class Boxes
    {
        public const float Range = 20f;
        public static HashSet<Container> Containers = new HashSet<Container>();
    }
}

namespace AzuCraftyBoxes.Patches
{
    public static class PlayerHaveRequirementsPatchRBoolInt
    {
        // What the player lacks is taken from a container in range (the mod counts its contents; here any will do).
        public static void Postfix(Player __instance, ref bool __result)
        {
            if (__result) return;
            foreach (Container container in Boxes.Containers)
                __result |= Vector3.Distance(container.transform.position, __instance.transform.position) <= Boxes.Range;
        }
    }
}
