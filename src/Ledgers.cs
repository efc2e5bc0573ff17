using System;
using System.Collections.Generic;
using System.Linq;

namespace TonySoprano;

/// <summary>
/// The marks on one body. Each caller holds at most one single-target mark here; area marks stack
/// and lapse at their own expiry time.
/// </summary>
internal sealed class MarkLedger
{
    readonly struct Entry
    {
        internal readonly int Caller, Team, Stacks;
        internal readonly bool Shakedown;
        internal readonly float Expires;

        internal Entry(int caller, int team, int stacks, bool shakedown, float expires)
        {
            Caller = caller; Team = team; Stacks = stacks; Shakedown = shakedown; Expires = expires;
        }
    }

    readonly Dictionary<int, Entry> normal = new();
    readonly List<Entry> area = new();

    internal void SetNormal(int caller, int team, int stacks, bool shakedown)
        => normal[caller] = new Entry(caller, team, stacks, shakedown, float.PositiveInfinity);
    internal void RemoveNormal(int caller) => normal.Remove(caller);
    internal void AddArea(int caller, int team, int stacks, bool shakedown, float expires)
        => area.Add(new Entry(caller, team, stacks, shakedown, expires));
    internal void Prune(float now) => area.RemoveAll(e => e.Expires <= now);

    internal int Total(bool shakedown, float now) => Live(shakedown, now).Sum(e => e.Stacks);
    internal int Count(int team, bool shakedown, float now)
        => Live(shakedown, now).Where(e => e.Team == team).Sum(e => e.Stacks);
    internal IEnumerable<int> CurrencyOwners(int team, float now)
        => Live(true, now).Where(e => e.Team == team).Select(e => e.Caller).Distinct().ToArray();

    IEnumerable<Entry> Live(bool shakedown, float now)
        => normal.Values.Concat(area).Where(e => e.Shakedown == shakedown && e.Expires > now);
}

internal sealed class BossScrapLedger
{
    readonly HashSet<(int Boss, int Master)> claimed = new();

    /// <summary>
    /// True only the first time a given boss and master pair is claimed.
    /// </summary>
    internal bool Claim(int boss, int master) => claimed.Add((boss, master));
    internal void Clear() => claimed.Clear();
}

internal sealed class GoonRespawnTimers
{
    const float Delay = 15f;
    readonly Dictionary<int, float> died = new();

    /// <summary>
    /// Keeps the first moment of death; later calls while the goon stays dead leave it alone.
    /// </summary>
    internal void Died(int role, float now)
    {
        if (!died.ContainsKey(role)) died[role] = now;
    }
    internal void Alive(int role) => died.Remove(role);
    internal bool Ready(int role, float now) => died.TryGetValue(role, out var at) && now >= at + Delay;
}

/// <summary>
/// The crew member given each copy of an item, oldest first.
/// </summary>
internal sealed class CrewCopyLedger
{
    readonly Dictionary<int, List<int>> copies = new();

    internal int Count(int item) => copies.TryGetValue(item, out var members) ? members.Count : 0;
    internal void Granted(int item, int member)
    {
        if (!copies.TryGetValue(item, out var members)) copies[item] = members = new List<int>();
        members.Add(member);
    }
    internal int RemoveLast(int item)
    {
        if (!copies.TryGetValue(item, out var members) || members.Count == 0)
            throw new InvalidOperationException($"No copy of item {item} to remove.");
        var member = members[members.Count - 1];
        members.RemoveAt(members.Count - 1);
        return member;
    }
}

internal sealed class CrewInventorySnapshot
{
    Dictionary<int, int> saved = new();

    internal IEnumerable<KeyValuePair<int, int>> Items => saved;

    /// <summary>
    /// Replaces the whole snapshot; counts of zero or below are not kept.
    /// </summary>
    internal void Capture(IEnumerable<KeyValuePair<int, int>> counts)
    {
        var next = new Dictionary<int, int>();
        foreach (var pair in counts)
            if (pair.Value > 0) next[pair.Key] = pair.Value;
        saved = next;
    }

    /// <summary>
    /// The list is built before it is returned, so giving the items while walking it cannot
    /// disturb the walk.
    /// </summary>
    internal IEnumerable<KeyValuePair<int, int>> MissingFrom(Func<int, int> current)
        => saved.Select(p => new KeyValuePair<int, int>(p.Key, p.Value - current(p.Key)))
            .Where(p => p.Value > 0).ToArray();
}
