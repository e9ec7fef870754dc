/*
 * Holds edit plans in memory under one-time keys. Put stores a plan under a random id and returns
 * the id with the tool:edit- prefix. Take removes and returns that plan, or null for unprefixed,
 * unknown or already-taken keys.
 */
using System.Collections.Concurrent;

namespace NordeTra;

internal sealed class EditPlan
{
    public List<EditClip> Clips { get; init; } = [];
    public bool Merge { get; init; }
    public bool Precise { get; init; }
    public bool Video { get; init; }
}

internal static class EditPlans
{
    const string Prefix = "tool:edit-";
    static readonly ConcurrentDictionary<string, EditPlan> Store = new();
    public static string Put(EditPlan plan)
    {
        var id = Guid.NewGuid().ToString("N");
        Store[id] = plan;
        return Prefix + id;
    }
    public static EditPlan Take(string key) =>
        key.StartsWith(Prefix, StringComparison.Ordinal) && Store.TryRemove(key[Prefix.Length..], out var plan) ? plan : null;
}
