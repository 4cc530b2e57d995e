using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Zendarex
{
    public static class RouteContract
    {
        /// Narrative takes on the main architecture must preserve a readable scale:
        /// about thirty metres horizontally and within a three-metre vertical envelope.
        public static bool MainScaleMatches(Vector3 start, Vector3 goal)
        {
            var delta = goal - start;
            var horizontal = new Vector2(delta.x, delta.z).magnitude;
            // Bounds are inclusive: a delta of (18, 2, 24) gives 30 m horizontal and passes.
            return horizontal >= 26 && horizontal <= 32 && Mathf.Abs(delta.y) <= 3;
        }

        /// Indexed route marker parsing. Duplicate or non-canonic spellings are
        /// rejected before a runner can silently accept a malformed level package.
        public static int[] ParseIndices(string[] names, string route)
        {
            var prefix = "MARK_" + route + "_";
            SortedSet<int> seen = new SortedSet<int>();
            foreach (var name in names)
            {
                if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                var suffix = name.Substring(prefix.Length);
                int value;
                // NumberStyles.None rejects signs and spaces. The D2 round trip rejects "7" and
                // "007" but accepts "100".
                if (!int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out value) ||
                    suffix != value.ToString("D2", CultureInfo.InvariantCulture) || !seen.Add(value))
                    throw new ArgumentException("Malformed or duplicate route marker: " + name);
            }
            // SortedSet keeps ascending order, so found[i] == i demands a gap-free run from 00.
            var found = new List<int>(seen).ToArray();
            for (int i = 0; i < found.Length; i++)
                if (found[i] != i)
                    throw new ArgumentException(route + " missing marker " + i.ToString("D2", CultureInfo.InvariantCulture));
            if (found.Length < 2)
                throw new ArgumentException(route + " needs two or more markers");
            return found;
        }
    }
}
