// Stand-in for the optional mod KeenCombat: its plugin class, whose Awake appends the mod's skill block to
// every item tooltip through a Harmony postfix.
using BepInEx;
using HarmonyLib;

namespace KeenCombat
{
    [BepInPlugin("Bhimas.KeenCombat", "KeenCombat", "1.0.0")]
    public class KeenCombatPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("Bhimas.KeenCombat").Patch(
            AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip)),
            postfix: new HarmonyMethod(typeof(KeenCombatPlugin), nameof(AppendSkillBlock)));

        private static void AppendSkillBlock(ItemDrop.ItemData item, ref string __result) =>
            __result += $"\n\n<link=\"kc_skill\"></link>Combat skill: {item.m_shared.m_itemType}";
    }
}
