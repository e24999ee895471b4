/*
 * Exercises the AzuCraftyBoxes and tooltip patches. Tests fill the static Boxes.Containers set
 * with live and destroyed containers, then either call the recipe postfix directly or advance game
 * time so the pruner runs. They check which entries survive and which log lines appear. Each test
 * first records game.Log.Count as a mark, so only its own lines are compared even though the
 * fixture's log spans every test.
 */
using System.Linq;
using System.Reflection;
using AzuCraftyBoxes.Patches;
using AzuCraftyBoxes.Util.Functions;
using NullReferenceFix.Patches;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using Object = UnityEngine.Object;

namespace NullReferenceFix.Tests;

[Collection("Game")]
public class ModTests(GameFixture game)
{
    private const string Marker = "<link=\"kc_skill\"></link>";

    /// <summary>
    /// Clears the shared static set before refilling, so entries left by earlier tests don't count.
    /// FillBoxes(3, 2) adds three containers and destroys the first two, leaving only the third
    /// live.
    /// </summary>
    private static Container[] FillBoxes(int count, int destroyed)
    {
        Boxes.Containers.Clear();
        Container[] boxes = Enumerable.Range(0, count).Select(i => new GameObject("Chest " + i).AddComponent<Container>()).ToArray();
        Boxes.Containers.UnionWith(boxes);
        foreach (Container box in boxes.Take(destroyed)) Object.Destroy(box.gameObject);
        return boxes;
    }

    private static void CheckRecipe(Player? player)
    {
        bool result = false;
        // The postfix is called directly with result false. The null-forgiving operator lets a
        // null player through so the swallowed-exception path can be reached.
        PlayerHaveRequirementsPatchRBoolInt.Postfix(player!, ref result);
    }

    private static string Tooltip(ItemType type, string name) =>
        ItemDrop.ItemData.GetTooltip(new ItemDrop.ItemData { m_shared = { m_name = name, m_itemType = type } }, 1);

    [Fact]
    public void RecipeCheckWithDestroyedContainersDropsThem()
    {
        Container[] boxes = FillBoxes(3, 2);
        int mark = game.Log.Count;

        CheckRecipe(Player.m_localPlayer);
        // The live-player call comes first, matching the expected order: the cleanup warning, then
        // the warning for the exception raised with a null player.
        CheckRecipe(null);

        Assert.Equal(new[] { boxes[2] }, Boxes.Containers);
        string[] lines = game.Since(mark);
        Assert.StartsWith("[Warning:NullReferenceFix] [NullFix] Cleared 2 stale (destroyed) container entries that caused", lines[0]);
        Assert.Equal("[Warning:NullReferenceFix] [NullFix] Swallowed a NullReferenceException from AzuCraftyBoxes' recipe container check.", lines[1]);
    }

    [Fact]
    public void PrunerDropsDestroyedContainersEveryThirtySeconds()
    {
        FillBoxes(3, 2);
        int mark = game.Log.Count;

        GameFixture.Run(30f);
        Assert.Contains("[Info   :NullReferenceFix] [NullFix] Pruned 2 destroyed AzuCraftyBoxes container entries (1 live remain).", game.Since(mark));
        Assert.Equal(1, GameFixture.Field(typeof(AzuCraftyBoxesStaleContainerPruner), "LastSetSize"));

        mark = game.Log.Count;
        GameFixture.Run(30f);
        Assert.DoesNotContain(game.Since(mark), line => line.Contains("Pruned"));
    }

    [Fact]
    public void SkillBlockIsCutFromNonWeaponTooltipsOnly()
    {
        Assert.Equal("Iron helmet\nHelmet, quality 1", Tooltip(ItemType.Helmet, "Iron helmet"));
        Assert.Contains(Marker, Tooltip(ItemType.OneHandedWeapon, "Sword"));
        Assert.Contains(Marker, Tooltip(ItemType.Bow, "Bow"));
    }

    [Fact]
    public void SingleEntriesAndTooltipsWithoutMarkerOrSharedData()
    {
        FillBoxes(2, 1);
        int mark = game.Log.Count;
        CheckRecipe(Player.m_localPlayer);
        // The box set is refilled because the recipe check above already cleared the one destroyed
        // entry, and the pruner needs a fresh one to report in the singular.
        FillBoxes(2, 1);
        GameFixture.Run(30f);
        string[] lines = game.Since(mark);
        Assert.Contains(lines, line => line.Contains("Cleared 1 stale (destroyed) container entry that"));
        Assert.Contains(lines, line => line.Contains("Pruned 1 destroyed AzuCraftyBoxes container entry (1 live remain)."));

        MethodInfo strip = typeof(KeenCombat_SkillTooltip_NonWeaponStrip_Patch).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)!;
        foreach ((string text, ItemDrop.ItemData item) in new[] {
            ("Cape\nChest", new ItemDrop.ItemData { m_shared = { m_itemType = ItemType.Chest } }),
            ("Cape\n\n" + Marker + "Combat skill", new ItemDrop.ItemData { m_shared = null! }) })
        {
            // Invoke reports a by-reference argument's final value in the args array. So args[0]
            // still equal to the input shows the postfix left the text alone, both without the
            // marker and when the item has no shared data.
            object[] args = { text, new object[] { item } };
            strip.Invoke(null, args);
            Assert.Equal(text, args[0]);
        }
    }
}
