using UnityEngine;

/// <summary>The founders' monogram on the hall's north wall, above the director's dais.</summary>
internal static class OpeningHallMonogram
{
    /// <summary>Centre of the monogram in the hall's local space.</summary>
    internal static readonly Vector3 Center = new Vector3(0f, 4.6f, 10.9f);
}
