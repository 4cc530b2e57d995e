/*
 * Holds one surface hit as a value: an integer id, a distance, a point and a normal.
 */
using UnityEngine;

namespace Belnora.Opening.Wandcraft
{
    internal struct WandSurface
    {
        internal int Id; internal float Distance; internal Vector3 Point, Normal;
        internal WandSurface(int id, float d, Vector3 p, Vector3 n) { Id = id; Distance = d; Point = p; Normal = n; }
    }
}
