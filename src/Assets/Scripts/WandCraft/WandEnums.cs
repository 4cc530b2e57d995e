/*
 * Defines wand contact kinds and sound cues, where alias members share a base value, so Seal and
 * Creature both equal Awake.
 */
namespace Belnora.Opening.Wandcraft
{
    internal enum WandContactKind
    {
        Awake = 0,
        Stone = 1,
        Spent = 2,
        Muzzle = 3,
        DuelCopper = 4,
        Seal = Awake,
        Creature = Awake,
        Barrier = Stone,
        TargetNoSeal = Spent,
    }
    /// <summary>
    /// WandAudio uses the values 0 to 4 as indexes into its clip and gain tables, so the order must
    /// match its Names array.
    /// </summary>
    internal enum WandCue
    {
        Swish = 0,
        Launch = 1,
        Awake = 2,
        Stone = 3,
        Asleep = 4,
        Seal = Awake,
        Barrier = Stone,
        Reject = Asleep,
    }
}
