/*
 * Builds the dispatch art around the boss's home position and parks the truck behind it. It then
 * runs the troll's fall twice and checks the same corpse pose after each run. The positions and
 * timings are the game's own, read by reflection from private statics on OpeningDispatch106.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The dispatch troll's collapse: stepped over the fall and at once (a loaded save), it ends as the proof's corpse.
public class DispatchCollapseTests
{
    /// <summary>
    /// Reads a private static field by name. If the name does not match, GetField returns null and
    /// the call throws.
    /// </summary>
    static T Game<T>(string name) => (T)typeof(OpeningDispatch106).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void TrollFallsOntoTheFloorClearOfTheParkedTruckWithItsEyesShut()
    {
        EngineLoop.Boot("BelnoraOpening");
        Vector3 home = Game<Vector3>("BossHome");
        var art = new OpeningDispatch106Art(new GameObject("Мануфактура").transform, home, Game<Vector3>("DockAt"),
            Game<Vector3>("LeverAt"), Game<Vector3[]>("SpellHomes"), Game<Vector3[]>("LoadHomes"));
        art.Truck.SetPositionAndRotation(new Vector3(106f, OpeningDispatch106.Floor, Game<float>("TruckStart")), Quaternion.LookRotation(Vector3.back));
        // The truck's rear edge is the largest z over its box colliders. Every corpse renderer
        // must lie more than .35 beyond it.
        float parkedBack = art.Truck.GetComponentsInChildren<BoxCollider>().Max(b => b.bounds.max.z), time = Game<float>("CollapseTime");
        art.Boss.SetPositionAndRotation(home, Quaternion.identity);
        art.BossPose(1f, 1f, .5f, false);
        art.Fall(0f, false);
        // Min clamps the last step so Fall ends at exactly 1. For example, a 0.05 s collapse steps
        // through 0.0333 and then 0.05, not 0.0667.
        for (float age = 0f; age < time; ) { age = Mathf.Min(time, age + 1f / 30f); art.Fall(age / time, false); }
        Corpse(art, parkedBack);
        // A pose with the last flag true reopens the eyes, so the jump to the end below must shut
        // them again.
        art.BossPose(0f, 0f, 0f, true);
        Assert.True(art.Boss.Find("Модель Паллетника/Плечи/Голова/large eye ivory").gameObject.activeSelf);
        art.Fall(1f, true);
        Corpse(art, parkedBack);
    }

    // What OpeningDispatchProof106.AssertCorpse checks.
    static void Corpse(OpeningDispatch106Art art, float parkedBack)
    {
        Transform rig = art.Boss.Find("Модель Паллетника"), shoulders = rig.Find("Плечи"), head = shoulders.Find("Голова");
        MeshRenderer[] all = rig.GetComponentsInChildren<MeshRenderer>();
        MeshRenderer[] pallet = art.Root.Find("Паллета вместо дубины").GetComponentsInChildren<MeshRenderer>();
        Assert.True(all.Length > 40 && pallet.Length > 0);
        Assert.All(all.Concat(pallet), r => Assert.True(r.bounds.min.z > parkedBack + .35f, r.name));
        float lowest = rig.GetComponent<Troll013Geometry>().LowestWorldY(-1, new Rect(0, 0, 0, 0), 0f);
        // The lowest point within .025 of 15.72 and |up.y| under .22 mean the rig lies flat on the
        // floor, with the head below 17.07.
        Assert.True(Mathf.Abs(lowest - 15.72f) < .025f && Mathf.Abs(rig.up.y) < .22f && head.position.y < 17.07f, lowest + " " + head.position);
        Assert.True(Quaternion.Angle(shoulders.Find("Левая рука").localRotation, shoulders.Find("Правая рука").localRotation) > 40f);
        Assert.True(Quaternion.Angle(rig.Find("Левая нога").localRotation, rig.Find("Правая нога").localRotation) > 25f);
        Assert.True(head.Find("upper eyelid").localPosition.y < -.12f);
        Assert.False(head.Find("large eye ivory").gameObject.activeSelf || head.Find("large eye ivory.001").gameObject.activeSelf);
    }
}
