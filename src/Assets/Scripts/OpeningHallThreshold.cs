using UnityEngine;

// Pure scene geometry for the screen-locked entry between courtyard and hall.
// A stationary analog lean is wishful motion, not a crossing of either leaf.
internal static class OpeningHallThreshold
{
    internal static bool Crossed(Vector3 from, Vector3 to, Vector3 wish, Vector3 centre, Vector3 through, float halfWidth)
    {
        var move = to - from; move.y = 0; wish.y = 0;
        float speed = Vector3.Dot(move, through);
        float inputSpeed = Vector3.Dot(wish, through);
        // Both the step and the stick must point through, within about 70 degrees; zero input
        // fails.
        if (speed <= 0 || speed < 0.35f * move.magnitude || inputSpeed <= 0 || inputSpeed < 0.35f * wish.magnitude)
            return false;
        float before = Vector3.Dot(from - centre, through);
        // The start must be strictly behind the plane and the end on or past it.
        if (before >= 0 || before + speed < 0) return false;
        // The unflattened delta keeps the contact height for the 0.65 check.
        var contact = from + (to - from) * (-before / speed) - centre;
        return Mathf.Abs(contact.y) < 0.65f &&
            Mathf.Abs(Vector3.Dot(contact, Vector3.Cross(Vector3.up, through))) <= halfWidth;
    }
}
