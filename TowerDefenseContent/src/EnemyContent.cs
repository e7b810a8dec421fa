/*
 * Builds enemy rosters for ordinary waves and side-event sectors from two factions, and gives
 * depth-based health and damage multipliers. Each faction fills the five slots with one role
 * apiece. Compose and ComposeSector look up the zone's faction for a depth and nation seed, work
 * out per-slot counts, and expand them into spawns in slot order. Ordinary counts come from a
 * deterministic integer stream seeded by zone and wave, while every fourth wave uses a fixed
 * final-assault formula with elite heavies. Both paths trim ranged, support and disruptor counts
 * so melee keeps a majority. Validate checks the role table against GameContent.Enemies and
 * replays depths 0 through MaxZone against the caps.
 */
namespace TowerDefense.Content;

/// <summary>Five expedition roles composed into two mutually hostile enemy nations.</summary>
public static class EnemyContent
{
    /// <summary>
    /// Faction names are the keys of Factions and must match the Faction that
    /// GameContent.GenerateZone assigns, or Compose throws on lookup.
    /// </summary>
    public const string BlightedBrood = "Blighted Brood";
    public const string HollowHost = "Hollow Host";
    /// <summary>
    /// Behavior tags that Validate compares to decide which timing, duration and radius rules apply
    /// to a role.
    /// </summary>
    public const string Melee = "melee";
    public const string RangedPoison = "ranged-poison";
    public const string RangedDirect = "ranged-direct";
    public const string HealAlly = "heal-ally";
    public const string EmpowerAllies = "empower-allies";
    public const string AreaDot = "area-dot";
    public const string Stun = "stun";
    public const int BaseOrdinaryCount = 4;
    public const int BaseFinalCount = 7;
    public const int MaxOrdinaryCount = 14;
    public const int MaxFinalCount = 18;
    /// <summary>
    /// Per-slot caps are shared by the count formulas and CheckCaps, so changing one without the
    /// other makes Validate report errors.
    /// </summary>
    public const int MaxRangedPerWave = 3;
    public const int MaxSupportPerWave = 2;
    public const int MaxDisruptorPerWave = 2;
    public const int MaxHeavyPerWave = 3;
    public const int MaxElitesPerWave = 2;
    public const int FinalAssaultInterval = 4;
    public const double HealthGrowthPerDepth = 0.15;
    public const double DamageGrowthPerDepth = 0.12;
    public const double EliteHealthMultiplier = 1.8;
    public const double EliteDamageMultiplier = 1.4;
    public const int DeepDamageStartDepth = 4;
    public const double DeepDamageGrowth = 0.06;
    public const int DeepHealthStartDepth = 8;
    public const double DeepHealthGrowth = 0.1;
    public const int DeepGrowthStartDepth = 4;
    public const int FinalAssaultLookahead = 3;
    public const int SectorExtraEnemies = 2;
    public const int SectorHeavyParticipants = 4;
    /// <summary>
    /// The offset lifts sector stream ids above the small wave numbers Compose passes to WaveRng.
    /// The stride leaves 64 sector indices per event before ids of adjacent events overlap.
    /// </summary>
    private const int SectorStreamOffset = 1_048_576;
    private const int SectorStreamStride = 64;
    /// <summary>
    /// Precomputed for depths 0 through MaxZone. Depths outside that range fall back to computing
    /// Growth on each call.
    /// </summary>
    private static readonly double[] HealthByDepth = Enumerable.Range(0, GameContent.MaxZone + 1)
        .Select(d => Growth(d, HealthGrowthPerDepth, DeepHealthStartDepth, DeepHealthGrowth)).ToArray();
    private static readonly double[] DamageByDepth = Enumerable.Range(0, GameContent.MaxZone + 1)
        .Select(d => Growth(d, DamageGrowthPerDepth, DeepDamageStartDepth, DeepDamageGrowth)).ToArray();

    /// <summary>Linear health growth per depth, with an added quadratic term past the deep start depth.</summary>
    public static double HealthMultiplier(int depth) => depth >= 0 && depth < HealthByDepth.Length ? HealthByDepth[depth] : Growth(depth, HealthGrowthPerDepth, DeepHealthStartDepth, DeepHealthGrowth);
    /// <summary>Direct-damage growth, separate from health growth.</summary>
    public static double DamageMultiplier(int depth) => depth >= 0 && depth < DamageByDepth.Length ? DamageByDepth[depth] : Growth(depth, DamageGrowthPerDepth, DeepDamageStartDepth, DeepDamageGrowth);
    /// <summary>
    /// Example for health at depth 10: late = 10 − 8 = 2, so 1 + 10 × 0.15 + 0.1 × 4 = 2.9. For
    /// damage at depth 6: late = 2, so 1 + 0.72 + 0.06 × 4 = 1.96.
    /// </summary>
    private static double Growth(int depth, double linear, int start, double deep) { int late = Math.Max(0, depth - start); return 1 + depth * linear + deep * late * late; }
    /// <summary>
    /// A final assault from depth 4 up scales as if it were up to three depths deeper, capped at
    /// MaxZone. The outer Max keeps a depth already beyond MaxZone from being lowered.
    /// </summary>
    public static int GrowthDepth(int depth, bool finalAssault) => !finalAssault || depth < DeepGrowthStartDepth ? depth : Math.Max(depth, Math.Min(depth + FinalAssaultLookahead, GameContent.MaxZone));

    /// <summary>
    /// The ids match the six non-melee role template ids in Roles.
    /// </summary>
    public static readonly EnemyDefinition[] AdditionalEnemies =
    [
        new("venom-spitter", "Venom spitter", 30, 1, .6, 3),
        new("brood-tender", "Brood tender", 40, 1, .5, 3),
        new("spore-caller", "Spore caller", 36, 1, .5, 3),
        new("hollow-arbalist", "Hollow arbalist", 34, 1, .55, 3),
        new("hollow-cantor", "Hollow cantor", 40, 1, .5, 3),
        new("chain-hexer", "Chain hexer", 36, 1, .5, 3),
    ];
    /// <summary>
    /// ToDictionary throws during static initialization if two roles share a TemplateId.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, EnemyRoleDefinition> Roles = new EnemyRoleDefinition[]
    {
        new("blightling", BlightedBrood, EnemySlot.Light, Melee, 1, 0, 0, 0, 0, 0),
        new("ironhide", BlightedBrood, EnemySlot.Heavy, Melee, 1, 0, 0, 0, 0, 0),
        new("venom-spitter", BlightedBrood, EnemySlot.Ranged, RangedPoison, 2, 4, 1, 1, 4, 0),
        new("brood-tender", BlightedBrood, EnemySlot.Support, HealAlly, 2, 4, 6, 0, 0, 16),
        new("spore-caller", BlightedBrood, EnemySlot.Disruptor, AreaDot, 2, 8, 1.5, 0, 4, 1),
        new("hollow-soldier", HollowHost, EnemySlot.Light, Melee, 1, 0, 0, 0, 0, 0),
        new("husk-guard", HollowHost, EnemySlot.Heavy, Melee, 1, 0, 0, 0, 0, 0),
        new("hollow-arbalist", HollowHost, EnemySlot.Ranged, RangedDirect, 3, 4, 2.5, 0, 0, 0),
        new("hollow-cantor", HollowHost, EnemySlot.Support, EmpowerAllies, 2, 6, .2, 0, 6, 16),
        new("chain-hexer", HollowHost, EnemySlot.Disruptor, Stun, 2, 8, 0, 0, 1.5, 0),
    }.ToDictionary(x => x.TemplateId);

    /// <summary>
    /// Declared after Roles because static fields initialize in textual order. Each faction's slot
    /// map throws if two of its roles share a slot.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<EnemySlot, string>> Factions =
        new Dictionary<string, IReadOnlyDictionary<EnemySlot, string>>
        {
            [BlightedBrood] = Roles.Values.Where(r => r.Faction == BlightedBrood).ToDictionary(r => r.Slot, r => r.TemplateId),
            [HollowHost] = Roles.Values.Where(r => r.Faction == HollowHost).ToDictionary(r => r.Slot, r => r.TemplateId),
        };

    /// <summary>
    /// With an interval of 4, waves 4, 8 and 12 are final assaults. Wave 0 and negative waves never
    /// are.
    /// </summary>
    public static bool IsFinalAssault(int wave) => wave > 0 && wave % FinalAssaultInterval == 0;
    public static IReadOnlyList<EnemySpawn> Compose(int depth, int wave, int nationSeed = 73421)
    {
        var zone = GameContent.GenerateZone(depth, nationSeed);
        var faction = Factions[zone.Faction];
        // Final counts use no randomness. Ordinary counts are reproducible for the same depth,
        // wave and nation seed because the stream depends only on zone.Seed and wave.
        var counts = IsFinalAssault(wave) ? FinalCounts(depth) : OrdinaryCounts(depth, new WaveRng(zone.Seed, wave));
        var spawns = new List<EnemySpawn>();
        foreach (EnemySlot slot in Enum.GetValues<EnemySlot>())
        {
            // Only the Heavy entry carries nonzero elites, so the first `elites` heavies become
            // elite.
            var count = counts[slot]; var elites = count.Elites;
            for (var i = 0; i < count.Count; ++i) spawns.Add(new(faction[slot], i < elites));
        }
        return spawns;
    }

    /// <summary>Sector-specific roster from the caller's designated side event/row draw.</summary>
    public static IReadOnlyList<EnemySpawn> ComposeSector(int depth, int eventNumber, int sectorIndex,
        int participants, int nationSeed = 73421)
    {
        var zone = GameContent.GenerateZone(depth, nationSeed);
        var faction = Factions[zone.Faction];
        // The roster is two more than the participant count, clamped to 1–14. For example, 5
        // participants give 7 enemies.
        var total = Math.Clamp(participants + SectorExtraEnemies, 1, MaxOrdinaryCount);
        var heavy = participants >= SectorHeavyParticipants ? 1 : 0;
        // Example stream id for event 2, sector 3: 1 048 576 + 2 × 64 + 3 = 1 048 707.
        var counts = OrdinaryCounts(depth,
            new WaveRng(zone.Seed, SectorStreamOffset + eventNumber * SectorStreamStride + sectorIndex),
            total, heavy);
        var spawns = new List<EnemySpawn>();
        foreach (EnemySlot slot in Enum.GetValues<EnemySlot>())
            for (var i = 0; i < counts[slot].Count; ++i) spawns.Add(new EnemySpawn(faction[slot], false));
        return spawns;
    }

    /// <summary>
    /// The ordinary total is 4 + depth, up to 14. Depth 3, for example, gives 7.
    /// </summary>
    private static Dictionary<EnemySlot, (int Count, int Elites)> OrdinaryCounts(int depth, WaveRng rng) =>
        OrdinaryCounts(depth, rng, Math.Min(BaseOrdinaryCount + depth, MaxOrdinaryCount), 0);
    private static Dictionary<EnemySlot, (int Count, int Elites)> OrdinaryCounts(
        int depth, WaveRng rng, int total, int minimumHeavy)
    {
        // The draw order of heavy, ranged, support, then disruptor fixes which stream value feeds
        // each slot. Reordering changes every generated roster.
        var heavy = Math.Max(minimumHeavy, rng.Inclusive(OrdinaryCap(EnemySlot.Heavy, depth)));
        var ranged = rng.Inclusive(OrdinaryCap(EnemySlot.Ranged, depth));
        var support = rng.Inclusive(OrdinaryCap(EnemySlot.Support, depth));
        var disruptor = rng.Inclusive(OrdinaryCap(EnemySlot.Disruptor, depth));
        TrimSpecials(total, ref ranged, ref support, ref disruptor);
        // Clamping leaves at least one Light spawn and can push heavy below minimumHeavy when
        // specials fill the roster.
        heavy = Math.Max(0, Math.Min(heavy, total - ranged - support - disruptor - 1));
        return Table(total, heavy, 0, ranged, support, disruptor);
    }

    /// <summary>
    /// Each slot unlocks at a depth and gains one more every few depths, up to its cap. Heavy is 1
    /// at depth 2, 2 at depth 5 and 3 at depth 8. Ranged is 1 at depth 1, 2 at depth 5 and 3 at
    /// depth 9. Light is effectively uncapped.
    /// </summary>
    public static int OrdinaryCap(EnemySlot slot, int depth) => slot switch
    {
        EnemySlot.Heavy => depth < 2 ? 0 : Math.Min(1 + (depth - 2) / 3, MaxHeavyPerWave),
        EnemySlot.Ranged => depth < 1 ? 0 : Math.Min(1 + (depth - 1) / 4, MaxRangedPerWave),
        EnemySlot.Support => depth < 3 ? 0 : Math.Min(1 + (depth - 3) / 5, MaxSupportPerWave),
        EnemySlot.Disruptor => depth < 4 ? 0 : Math.Min(1 + (depth - 4) / 5, MaxDisruptorPerWave),
        _ => int.MaxValue
    };

    private static Dictionary<EnemySlot, (int Count, int Elites)> FinalCounts(int depth)
    {
        var total = Math.Min(BaseFinalCount + depth, MaxFinalCount);
        // Elites are 1 for depths 1–5 and 2 from depth 6. Heavy is at least max(1, elites), so the
        // elites always fit within the heavy count.
        var elites = depth == 0 ? 0 : Math.Min(1 + depth / 6, MaxElitesPerWave);
        var heavy = Math.Min(Math.Max(1, elites) + (depth >= 4 ? 1 : 0), MaxHeavyPerWave);
        var ranged = Math.Min(1 + depth / 4, MaxRangedPerWave);
        var support = depth < 3 ? 0 : Math.Min(1 + depth / 8, MaxSupportPerWave);
        var disruptor = depth < 5 ? 0 : Math.Min(1 + depth / 9, MaxDisruptorPerWave);
        TrimSpecials(total, ref ranged, ref support, ref disruptor);
        // Example at depth 6: total 13, elites 2, heavy 3, ranged 2, support 1 and disruptor 1.
        // The 4 specials fit the cap of 6, which leaves 6 Light.
        return Table(total, heavy, elites, ranged, support, disruptor);
    }

    /// <summary>
    /// Removes disruptors first, then supports, then ranged, until the specials are at most half
    /// the total, rounded down. For total 5 with one of each, the cap is 2, so one disruptor goes.
    /// </summary>
    private static void TrimSpecials(int total, ref int ranged, ref int support, ref int disruptor)
    {
        var cap = total / 2;
        while (ranged + support + disruptor > cap)
        {
            if (disruptor > 0) --disruptor; else if (support > 0) --support; else --ranged;
        }
    }

    private sealed class WaveRng // deterministic SplitMix64-style integer stream; no floating-point state
    {
        private ulong state;
        /// <summary>
        /// Casting through uint keeps a negative zone seed from sign-extending into the upper 32
        /// bits.
        /// </summary>
        public WaveRng(int zoneSeed, int wave) => state = ((ulong)(uint)zoneSeed << 32) ^ (uint)wave ^ 0x9E3779B97F4A7C15UL;
        private ulong Next()
        {
            state += 0x9E3779B97F4A7C15UL;
            var z = (state ^ (state >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
        /// <summary>
        /// Returns a value from 0 to max. A max of 0 or less returns 0 without advancing the
        /// stream, so locked slots consume no draws.
        /// </summary>
        public int Inclusive(int max) => max <= 0 ? 0 : (int)(Next() % (ulong)(max + 1));
    }

    /// <summary>
    /// Light receives whatever remains of the total. Elites attach only to Heavy.
    /// </summary>
    private static Dictionary<EnemySlot, (int Count, int Elites)> Table(int total, int heavy, int elites,
        int ranged, int support, int disruptor) => new() {
        [EnemySlot.Light] = (total - heavy - ranged - support - disruptor, 0),
        [EnemySlot.Heavy] = (heavy, elites),
        [EnemySlot.Ranged] = (ranged, 0), [EnemySlot.Support] = (support, 0),
        [EnemySlot.Disruptor] = (disruptor, 0) };

    public static IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        foreach (var id in GameContent.Enemies.Keys.Where(id => !Roles.ContainsKey(id))) errors.Add("Enemy has no role: " + id);
        foreach (var role in Roles.Values)
        {
            if (!GameContent.Enemies.ContainsKey(role.TemplateId)) errors.Add("Role references unknown enemy: " + role.TemplateId);
            if (role.Range < 1 || role.Range > 3) errors.Add("Enemy range outside ranks 1-3: " + role.TemplateId);
            // Melee roles skip the timing rule. Every other behavior needs a positive cooldown and
            // non-negative power.
            if (role.Behavior != Melee && (role.CooldownSeconds <= 0 || role.Power < 0)) errors.Add("Invalid enemy role timing: " + role.TemplateId);
            if (role.Behavior is RangedPoison or AreaDot or Stun or EmpowerAllies && role.DurationSeconds <= 0) errors.Add("Enemy effect needs duration: " + role.TemplateId);
            if (role.Behavior is HealAlly or EmpowerAllies or AreaDot && role.Radius <= 0) errors.Add("Enemy area needs radius: " + role.TemplateId);
            // Compares two booleans, so a Light or Heavy role with non-melee behavior fails, and
            // so does a non-melee slot with melee behavior.
            if (role.Slot is EnemySlot.Light or EnemySlot.Heavy != (role.Behavior == Melee)) errors.Add("Melee slots must use melee behavior: " + role.TemplateId);
        }
        foreach (var (faction, roles) in Factions) if (roles.Count != Enum.GetValues<EnemySlot>().Length) errors.Add("Faction lacks five roles: " + faction);
        // Waves 1–12 cover three final assaults per depth. Only the default nation seed is
        // replayed.
        for (var d = 0; d <= GameContent.MaxZone; ++d) for (var wave = 1; wave <= 12; ++wave) errors.AddRange(CheckCaps(d, wave, Compose(d, wave)));
        for (var d = 0; d <= GameContent.MaxZone; ++d) for (var participants = 1; participants <= 7; ++participants)
        {
            // Uses event 0 with the participant count as the sector index, and checks against wave
            // 1 so that ordinary caps and a zero elite limit apply.
            var roster = ComposeSector(d, 0, participants, participants);
            errors.AddRange(CheckCaps(d, 1, roster)); // side event uses the ordinary per-wave caps
            if (roster.Count != Math.Min(participants + SectorExtraEnemies, MaxOrdinaryCount))
                errors.Add($"Sector size does not scale with participation: depth {d}, {participants} participants");
        }
        return errors;
    }

    /// <summary>
    /// Runs lazily as an iterator, so nothing is checked until the result is enumerated. An unknown
    /// TemplateId throws from Roles. Empty input fails the melee-majority check because it has no
    /// Light spawn.
    /// </summary>
    public static IEnumerable<string> CheckCaps(int depth, int wave, IReadOnlyList<EnemySpawn> spawns)
    {
        var slots = spawns.GroupBy(s => Roles[s.TemplateId].Slot).ToDictionary(g => g.Key, g => g.Count());
        var final = IsFinalAssault(wave);
        var where = $"depth {depth} wave {wave}";
        if (spawns.Count > (final ? MaxFinalCount : MaxOrdinaryCount)) yield return "Wave count cap exceeded: " + where;
        if (slots.GetValueOrDefault(EnemySlot.Heavy) > MaxHeavyPerWave) yield return "Heavy cap exceeded: " + where;
        if (slots.GetValueOrDefault(EnemySlot.Ranged) > MaxRangedPerWave) yield return "Ranged cap exceeded: " + where;
        if (slots.GetValueOrDefault(EnemySlot.Support) > MaxSupportPerWave) yield return "Support cap exceeded: " + where;
        if (slots.GetValueOrDefault(EnemySlot.Disruptor) > MaxDisruptorPerWave) yield return "Disruptor cap exceeded: " + where;
        if (spawns.Count(s => s.Elite) > (final ? MaxElitesPerWave : 0)) yield return "Elite cap exceeded: " + where;
        // Heavies count toward neither side. The specials limit of spawns.Count / 2 matches the
        // cap TrimSpecials enforces.
        if (slots.GetValueOrDefault(EnemySlot.Light) < 1 || slots.GetValueOrDefault(EnemySlot.Ranged) + slots.GetValueOrDefault(EnemySlot.Support) + slots.GetValueOrDefault(EnemySlot.Disruptor) > spawns.Count / 2) yield return "Melee screen is not a majority: " + where;
        if (spawns.Select(s => Roles[s.TemplateId].Faction).Distinct().Count() != 1) yield return "Mixed factions: " + where;
    }
}
/// <summary>
/// Declaration order sets the spawn order in both Compose methods. The member count is the number
/// of roles Validate expects per faction.
/// </summary>
public enum EnemySlot { Light, Heavy, Ranged, Support, Disruptor }
