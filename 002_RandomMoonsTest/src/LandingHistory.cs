/*
 * Counts landings per moon identity without regard to case and remembers the latest one; empty
 * identities are ignored, and Clear resets both.
 */
using System;
using System.Collections.Generic;

namespace RandomMoonsTest;
public sealed class LandingHistory
{
    private readonly Dictionary<string, int> counts = new(StringComparer.OrdinalIgnoreCase);
    public string LastLanded { get; private set; }
    public int Count(string id) => counts.TryGetValue(id, out var c) ? c : 0;
    public void Land(string id) { if (string.IsNullOrEmpty(id)) return; counts[id] = Count(id) + 1; LastLanded = id; }
    public void Clear() { counts.Clear(); LastLanded = null; }
}
