/*
 * Accumulates elapsed Stopwatch ticks, bytes allocated on the current thread, and call counts per
 * Section in static arrays. A caller takes a Mark from Start and passes it to Stop, which adds the
 * differences. Both calls do nothing while Enabled is false. Snapshot reports the totals, and
 * Reset zeroes them.
 */
using System.Diagnostics;

namespace TowerDefense.Domain;

public static class SimulationProfiler
{
    public enum Section
    {
        CompanyTimers,
        Shipments,
        Progression,
        Abilities,
        Equipment,
        Construction,
        MedicalLogistics,
        Economy,
        MedicalProduction,
        SpawnWave,
        LaneCombat,
        FinalStand,
        Recovery,
        National,
        CombatFormation,
        CombatTroopEffects,
        CombatSetup,
        CombatDefenders,
        CombatEnemies,
        CombatCleanup,
        EconomyUpkeep,
        EconomyProduction,
        NationalRecovery,
        NationalSupport,
        NationalSync,
        CompanyTroopTimers,
    }

    public readonly record struct Mark(long Timestamp, long Bytes);

    /// <summary>
    /// Arrays are indexed by (int)section, which works because Section declares no explicit values,
    /// so its members run from 0 to Count-1.
    /// </summary>
    private static readonly int Count = Enum.GetValues<Section>().Length;
    private static readonly long[] elapsed = new long[Count];
    private static readonly long[] allocated = new long[Count];
    private static readonly long[] calls = new long[Count];

    public static bool Enabled { get; set; }

    public static Mark Start() => Enabled ? new Mark(Stopwatch.GetTimestamp(), GC.GetAllocatedBytesForCurrentThread()) : default;

    public static void Stop(Section section, Mark start)
    {
        if (!Enabled) return;
        var index = (int)section;
        elapsed[index] += Stopwatch.GetTimestamp() - start.Timestamp;
        allocated[index] += GC.GetAllocatedBytesForCurrentThread() - start.Bytes;
        calls[index]++;
    }

    public static void Reset()
    {
        Array.Clear(elapsed);
        Array.Clear(allocated);
        Array.Clear(calls);
    }

    /// <summary>
    /// Ticks become milliseconds through Stopwatch.Frequency: 25,000,000 ticks at a frequency of
    /// 10,000,000 give 2,500 ms.
    /// </summary>
    public static IReadOnlyList<(string Section, double ElapsedMilliseconds, long Allocated, long Calls)> Snapshot() =>
        Enum.GetValues<Section>().Select(s => (s.ToString(), elapsed[(int)s] * 1000.0 / Stopwatch.Frequency, allocated[(int)s], calls[(int)s])).ToArray();
}
