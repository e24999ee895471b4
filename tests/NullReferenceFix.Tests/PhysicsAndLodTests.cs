/*
 * Checks two patches. The first skips velocity assignments on kinematic rigidbodies, logging each
 * caller once plus a periodic summary. The second leaves out of the player LODGroup any renderers
 * that another LODGroup already lists. The velocity tests read the guard's process-wide skip
 * counter and state expectations relative to it, since other tests also add to it.
 */
using System.Linq;
using NullReferenceFix.Patches;
using UnityEngine;
using Xunit;

namespace NullReferenceFix.Tests;

[Collection("Game")]
public class PhysicsAndLodTests(GameFixture game)
{
    private static Rigidbody Body(string name, bool kinematic)
    {
        Rigidbody body = new GameObject(name).AddComponent<Rigidbody>();
        body.isKinematic = kinematic;
        return body;
    }

    /// <summary>
    /// Private static running total of skipped assignments, which keeps counting across tests.
    /// </summary>
    private static long Skipped => (long)GameFixture.Field(typeof(Rigidbody_KinematicVelocity_Guard_Patch), "_skippedTotal")!;

    [Fact]
    public void VelocityOnAKinematicBodyIsSkippedAndEachCallerLoggedOnce()
    {
        Rigidbody cart = Body("Cart", true), ball = Body("Ball", false);
        // Running 30 s first closes the current summary window, which explains the expected lines.
        // The skip at 174 is counted, warned about and, with 30 s gone, summarized as 1 (total
        // Skipped - 2). The skips at 175 and 178 form the next window of 2, again summarized by
        // the later skip.
        GameFixture.Run(30f);
        int mark = game.Log.Count;

        cart.velocity = new Vector3(1f, 0f, 0f);
        cart.velocity = new Vector3(2f, 0f, 0f);
        ball.velocity = new Vector3(3f, 0f, 0f);
        GameFixture.Run(30f);
        cart.velocity = new Vector3(4f, 0f, 0f);

        // The cart's assignments were all dropped, while the non-kinematic ball kept its value.
        Assert.Equal(default, cart.velocity);
        Assert.Equal(new Vector3(3f, 0f, 0f), ball.velocity);
        string[] lines = game.Since(mark).Where(line => line.Contains("elocity")).ToArray();
        Assert.Equal(3, lines.Length);
        Assert.Equal("[Warning:NullReferenceFix] [NullFix] Velocity set on kinematic Rigidbody 'Cart' by NullReferenceFix.Tests:NullReferenceFix.Tests.PhysicsAndLodTests." +
            "VelocityOnAKinematicBodyIsSkippedAndEachCallerLoggedOnce (assignment skipped; further calls from this caller are not logged).", lines[0]);
        Assert.Equal($"[Info   :NullReferenceFix] [NullFix] Skipped 1 velocity assignment(s) on kinematic bodies in the last 30s (total {Skipped - 2}).", lines[1]);
        Assert.Equal($"[Info   :NullReferenceFix] [NullFix] Skipped 2 velocity assignment(s) on kinematic bodies in the last 30s (total {Skipped}).", lines[2]);
    }

    [Fact]
    public void CallersPastTheFirst200SkipsAreSampledEvery500th()
    {
        Rigidbody crate = Body("Crate", true);
        // Three separate local methods with the same body, so each counts as a distinct caller.
        void Push() => crate.velocity = new Vector3(1f, 0f, 0f);
        void Late() => crate.velocity = new Vector3(1f, 0f, 0f);
        void Sampled() => crate.velocity = new Vector3(1f, 0f, 0f);
        while (Skipped < 200 || Skipped % 500 == 499) Push();
        int mark = game.Log.Count;

        Late();
        while (Skipped % 500 != 499) Push();
        Sampled();

        string[] callers = game.Since(mark).Where(line => line.Contains("Velocity set on")).ToArray();
        Assert.Contains("Sampled", Assert.Single(callers));
    }

    [Fact]
    public void PlayerLodGroupLeavesOutRenderersThatAnotherLodGroupHolds()
    {
        GameObject player = new("Player");
        GameObject visual = Child(player, "Visual");
        LODGroup playerLods = visual.AddComponent<LODGroup>();
        Renderer body = Child(visual, "Body").AddComponent<Renderer>();
        VisEquipment equipment = player.AddComponent<VisEquipment>();
        int mark = game.Log.Count;

        // Equips the item, runs one frame so the player's LOD update happens, and returns the
        // renderers of the first LOD level.
        Renderer[] Equip(GameObject item)
        {
            equipment.SetRightItem(item);
            GameFixture.Run(1f);
            return playerLods.GetLODs()[0].renderers;
        }

        Assert.Equal(new[] { body }, Equip(Item("Sword", lodOnRoot: false)));
        Assert.Equal(new[] { body }, Equip(Item("Axe", lodOnRoot: false)));
        // The notice is logged once, although both Sword and Axe had renderers left out.
        Assert.Single(game.Since(mark), "[Info   :NullReferenceFix] [NullFix] Excluded renderers already owned by another LODGroup from the player LODGroup (VisEquipment.UpdateLodgroup).");
        Assert.Equal(new[] { body }, Equip(Item("Mace", lodOnRoot: true)));
        GameObject shield = new("Shield");
        Renderer plain = shield.AddComponent<Renderer>();
        // A renderer that no other LODGroup lists is kept next to the body.
        Assert.Equal(new[] { body, plain }, Equip(shield));
        Object.Destroy(player);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    // An item with a renderer that its own LODGroup lists, on the item's root or beside the renderer.
    private static GameObject Item(string name, bool lodOnRoot)
    {
        GameObject item = new(name);
        Renderer renderer = Child(item, "Mesh").AddComponent<Renderer>();
        LODGroup lods = (lodOnRoot ? item : Child(item, "LOD")).AddComponent<LODGroup>();
        // Listing the mesh renderer in the item's own LODGroup is what makes it owned by another
        // group.
        lods.SetLODs(new[] { new LOD(0.5f, new[] { renderer }) });
        return item;
    }
}
