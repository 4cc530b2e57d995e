/*
 * Holds one bolt's flight state as a value: start point, unit-plane basis, age and distance
 * travelled, with Head giving its current tip. Finish freezes EndAge so the drawn trail can fade
 * over Aftertime seconds.
 */
using UnityEngine;

namespace Belnora.Opening.Wandcraft
{
    internal struct WandBolt
    {
        internal const float Aftertime = 0.150f;
        internal bool Active, Finished, Indoors, DuelStyle; internal float Age, EndAge, Distance, Limit, Predicted;
        internal int Serial; internal Transform Caster; internal Vector3 From, Dir, Side, Up;
        internal Vector3 Head { get { return From + Dir * Distance; } }
        internal WandBolt(Vector3 from, Vector3 dir, float limit, float predicted, int serial, bool indoors, Transform caster)
        {
            this = default; Active = true; From = from; Dir = dir; Limit = limit; Predicted = predicted; Serial = serial; Indoors = indoors; Caster = caster;
            // Side uses right instead of up when dir is within about 30 degrees of vertical (|y| >
            // 0.87), so the cross product never collapses; Up completes the perpendicular basis.
            Side = Vector3.Cross(Mathf.Abs(dir.y) > 0.87f ? Vector3.right : Vector3.up, dir).normalized; Up = Vector3.Cross(dir, Side);
        }
        internal void Finish() { Finished = true; EndAge = Age; }
    }
}
