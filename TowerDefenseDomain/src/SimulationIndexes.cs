/*
 * Keeps two rebuild-on-change lookup caches: each company's troops by id, and each gear store's
 * worn items grouped by the troop wearing them. A cache is rebuilt only when the list object was
 * replaced, the list itself was mutated, or a global counter moved. TroopIdChanged and
 * GearPlacementChanged bump those counters. In-place changes to a troop's Id, or to an item's
 * Location or TroopId, are only seen after the matching call. With CrossCheck on, each lookup is
 * checked against a full linear scan and throws on any disagreement.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TowerDefense.Domain;

/// <summary>Version-checked indexes for combat's hottest lookups: a troop id is consulted
/// from every roster position, and a troop's worn items on every stats recalculation.</summary>
public static class SimulationIndexes
{
    /// <summary>
    /// Holds the three stamps recorded at the last rebuild (list reference, list version and id
    /// counter); First is valid only while all three still match.
    /// </summary>
    internal sealed class TroopIndex
    {
        public List<TroopState>? List;
        public int Version;
        public long IdVersion;
        /// <summary>
        /// TryAdd keeps the earliest troop for a duplicated id, so a lookup returns the same troop
        /// as Scan, which stops at its first match.
        /// </summary>
        public readonly Dictionary<string, TroopState> First = new(StringComparer.Ordinal);
    }

    internal sealed class WornIndex
    {
        public List<EquipmentItem>? List;
        public int Version;
        public long PlacementVersion;
        /// <summary>
        /// Each list keeps items in gear.Items order, which the CrossCheck pass below depends on.
        /// </summary>
        public readonly Dictionary<string, List<EquipmentItem>> ByTroop = new(StringComparer.Ordinal);
    }

    public static long TroopLookups, TroopRebuilds, GearLookups, GearRebuilds,
        CombatTechniqueSkips, DefenderReachSkips;
    public static bool CrossCheck { get; set; }
    private static long troopIdVersion, gearPlacementVersion;

    internal static void TroopIdChanged() => Interlocked.Increment(ref troopIdVersion);

    internal static void GearPlacementChanged() => Interlocked.Increment(ref gearPlacementVersion);

    internal static int VersionOf<T>(List<T> list) => ListVersion<T>.Of(list);

    public static TroopState? FindTroop(CompanyState company, string? id)
    {
        // Dictionary keys cannot be null, so a null id skips the index and Scan returns the first
        // troop whose Id is null.
        if (id is null) return Scan(company.Troops, id);
        var troops = company.Troops;
        var index = company.troopIndex ??= new();
        // Id changes bump a separate counter; compare it beside the list's own Version.
        var idVersion = Volatile.Read(in troopIdVersion);
        // The counter is global, so changing any troop's id in any company forces this company's
        // index to rebuild on its next lookup.
        if (!ReferenceEquals(index.List, troops) || index.Version != VersionOf(troops)
            || index.IdVersion != idVersion)
        {
            index.First.Clear();
            foreach (var troop in troops)
                if (troop.Id is not null) index.First.TryAdd(troop.Id, troop);
            index.List = troops;
            index.Version = VersionOf(troops);
            index.IdVersion = idVersion;
            TroopRebuilds++;
        }
        TroopLookups++;
        var found = index.First.GetValueOrDefault(id);
        // Every checked lookup also pays for a linear scan.
        if (CrossCheck && !ReferenceEquals(found, Scan(troops, id)))
            throw new InvalidOperationException($"Troop index mismatch for '{id}' in company '{company.Id}'.");
        return found;
    }

    private static TroopState? Scan(List<TroopState> troops, string? id)
    {
        foreach (var troop in troops)
            if (troop.Id == id) return troop;
        return null;
    }

    private static readonly List<EquipmentItem> NoItems = [];

    // Version covers every item add/remove; placement bumps separately, since
    // Location/TroopId are set in place and membership depends on both.
    internal static List<EquipmentItem> Worn(EquipmentState gear, string troopId)
    {
        var items = gear.Items;
        var index = gear.wornIndex ??= new();
        var placementVersion = Volatile.Read(in gearPlacementVersion);
        if (!ReferenceEquals(index.List, items) || index.Version != VersionOf(items)
            || index.PlacementVersion != placementVersion)
        {
            index.ByTroop.Clear();
            foreach (var item in items)
            {
                if (item.Location != "Troop") continue;
                var owner = item.TroopId;
                if (owner is null) continue;
                // Items whose Location is "Troop" but whose TroopId is null belong to no one and
                // are left out.
                if (!index.ByTroop.TryGetValue(owner, out var worn)) index.ByTroop.Add(owner, worn = []);
                worn.Add(item);
            }
            index.List = items;
            index.Version = VersionOf(items);
            index.PlacementVersion = placementVersion;
            GearRebuilds++;
        }
        GearLookups++;
        // Troops without worn items share one empty list.
        var found = index.ByTroop.GetValueOrDefault(troopId) ?? NoItems;
        if (CrossCheck)
        {
            // Compare the index against a full scan, item by item in order.
            var at = 0;
            foreach (var item in items)
                if (item.Location == "Troop" && item.TroopId == troopId)
                {
                    if (at >= found.Count || found[at] != item)
                        throw new InvalidOperationException($"Worn-item index mismatch for troop '{troopId}'.");
                    at++;
                }
            if (at != found.Count)
                throw new InvalidOperationException($"Worn-item index has extra items for troop '{troopId}'.");
        }
        // The result is the index's own list or the shared empty list, so callers must not modify
        // it.
        return found;
    }

    private static class ListVersion<T>
    {
        /// <summary>
        /// List&lt;T&gt; increments its private _version on every mutation, including replacing an
        /// element, so changes that leave Count unchanged still invalidate the cache.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_version")]
        private static extern ref int Field(List<T> list);

        public static int Of(List<T> list) => Field(list);
    }
}
