/*
 * Works out where the current objective's marker points, chosen by Phase and the progress in
 * State. During a battle it points at the first foe still alive. During a scene with Victoria or
 * Severin it points at their eyes. In other steps it points at the burner, recipe source, gear or
 * lever that step needs. Anything left over falls to a fixed point that depends on FillStage.
 */
using UnityEngine;

public sealed partial class OpeningFacultyWorkshop05
{
    // Точка текущей задачи: куда смотрит подсказка и маркер цели.
    public Vector3 ObjectivePoint
    {
        get
        {
            FacultyProgress05 p = State;
            switch (Phase)
            {
                case FacultyPhase05.BrewBattle:
                case FacultyPhase05.FillBattle:
                    int dead = Phase == FacultyPhase05.BrewBattle ? p.brewDead : p.fillDead;
                    // Bit i of the dead mask marks foe i as killed. For example, mask 3 (0b011)
                    // skips foes 0 and 1 and returns foe 2, raised half a unit.
                    for (int i = 0; i < 3; i++) if ((dead & (1 << i)) == 0) return art.foe[i].position + Vector3.up * .5f;
                    break;
                case FacultyPhase05.VictoriaIntro:
                case FacultyPhase05.VictoriaResult:
                    return victoria.Eyes.position;
                case FacultyPhase05.SeverinIntro:
                case FacultyPhase05.Taste:
                case FacultyPhase05.SeverinResult:
                    return severin.Eyes.position;
                case FacultyPhase05.Burners:
                    // Only the low bit of burners counts here: an even count points at burner 0,
                    // an odd count at burner 1.
                    return art.burner[(p.burners & 1) == 0 ? 0 : 1];
                case FacultyPhase05.Recipe:
                    // The clamp keeps any recipe value inside sources 0 to 3.
                    return art.source[Mathf.Clamp(p.recipe, 0, 3)].position;
                case FacultyPhase05.BrewLever:
                    return art.lever[0].position;
                case FacultyPhase05.Gears:
                    if (!p.thiefDefeated) return art.foe[3].position + Vector3.up * .5f;
                    // Once the thief is down, the marker goes to the first gear whose bit is still
                    // clear. With all three bits set, it falls to Severin.
                    for (int i = 0; i < 3; i++) if ((p.gears & (1 << i)) == 0) return art.gear[i].position;
                    return severin.Eyes.position;
                case FacultyPhase05.FillLever:
                case FacultyPhase05.Complete:
                    return art.lever[1].position;
            }
            // Phases without a case end up here, and so does a battle in which all three dead bits
            // are set.
            return FillStage ? FacultyProps05.W(57f, 1.25f, 106f) : FacultyProps05.W(39f, 1.25f, 108f);
        }
    }
}
