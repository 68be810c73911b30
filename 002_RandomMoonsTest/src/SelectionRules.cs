/*
 * Chooses the next moon to travel to. Filter narrows a moon list by category and removes duplicate
 * ids. Pick draws a weighted random moon from such a pool, using a LandingHistory for visit counts
 * and the last landed id. IsSellingDestination and Eligible are standalone checks on a scene's
 * name, tags and flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RandomMoonsTest
{
    public sealed class MoonChoice
    {
        public string Id;
        public string Name;      // display name
        public bool Modded;
        public int Index;
    }

    public static class SelectionRules
    {
        // The settings dropdown category. "all" returns the entire pool; "mod"/"vanilla"
        // return only the matching moons; anything unrecognised returns an empty list.
        public static List<MoonChoice> Filter(IEnumerable<MoonChoice> choices, string category)
        {
            if (category != "all" && category != "mod" && category != "vanilla")
                return new List<MoonChoice>();
            return choices
                .Where(m => category == "all" || m.Modded == (category == "mod"))
                .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        // Least-visited moons get full weight, others repeatWeight; the last landed moon
        // is weighted down once more.
        public static MoonChoice Pick(IReadOnlyList<MoonChoice> pool, LandingHistory history,
            string currentId, double repeatWeight, Func<double> draw)
        {
            if (pool.Count == 0) return null;
            if (pool.Count == 1) return pool[0];

            // Clamping to between 1e-6 and 1 keeps every non-current weight above zero, even after
            // the second multiply.
            repeatWeight = Math.Max(1e-6, Math.Min(1.0, repeatWeight));
            int least = pool.Min(m => history.Count(m.Id));

            var weights = new double[pool.Count];
            for (int i = 0; i < pool.Count; i++)
            {
                if (string.Equals(pool[i].Id, currentId, StringComparison.OrdinalIgnoreCase))
                    continue; // the moon we left is never eligible
                // Example: counts A=2, B=1, C=1 with repeatWeight 0.5, current C and last landed B
                // gives A=0.5, B=1×0.5=0.5 and C=0, so the total is 1.0.
                weights[i] = history.Count(pool[i].Id) == least ? 1.0 : repeatWeight;
                if (string.Equals(pool[i].Id, history.LastLanded, StringComparison.OrdinalIgnoreCase))
                    weights[i] *= repeatWeight;
            }

            double total = weights.Sum();
            // Because of the clamp, the total is zero only when every entry matches currentId.
            if (total == 0)
                return pool[0];

            // Capping the draw below 1 keeps r under the total. In the example, a draw of 0.7
            // passes A (r becomes 0.2) and lands on B.
            double r = Math.Max(0.0, Math.Min(0.9999999999999999, draw())) * total;
            MoonChoice chosen = null;
            for (int i = 0; i < pool.Count; i++)
            {
                if (weights[i] <= 0)
                    continue;
                chosen = pool[i];
                if (r < weights[i])
                    return pool[i];
                r -= weights[i];
            }
            // Reached only if rounding leaves r at or above the last weight; the last
            // positive-weight moon is returned.
            return chosen; // float rounding only
        }

        public static bool IsSellingDestination(string scene, IEnumerable<string> tags)
        {
            if (string.Equals(scene, "CompanyBuilding", StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (string t in tags ?? Enumerable.Empty<string>())
            {
                string[] parts = (t ?? "").Split(':');
                // Takes the last colon-separated segment, keeps only letters and digits, and
                // lowercases it, so "tag:Company-Building" becomes "companybuilding".
                string last = new string(parts[parts.Length - 1].Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                switch (last)
                {
                    case "company" or "selling" or "companybuilding" or "companymoon" or "sellingmoon" or
                         "sell" or "sellmoon" or "scrapselling" or "scrapsellingmoon" or "sellingdestination":
                        return true;
                }
            }
            return false;
        }

        public static bool Eligible(bool hasScene, bool selling, bool locked, bool removed,
            bool demoLocked, bool spawnsScrap, bool hasTime, bool excluded)
        {
            // All eight conditions must hold.
            return hasScene && !selling && !locked && !removed && !demoLocked
                && spawnsScrap && hasTime && !excluded;
        }
    }
}
