/*
 * Builds the game's static content tables of jobs, facilities and enemies, each keyed by Id and
 * merged with lists from other content classes, so a duplicate Id across sources makes
 * ToDictionary throw on first use of the class. GenerateZone derives each zone from a depth and a
 * seed, DefaultRoadWidths caches the default-seed widths that RoadWidth serves, and Validate
 * gathers problem messages from these tables and from each other content class into one list.
 */
namespace TowerDefense.Content;

public record ZoneDefinition(int Depth, int Seed, int RoadWidth, string Faction, int[] BuildSites);

public static class GameContent
{
    public const string Version = "opening-0.21.0";
    public const int MaxZone = 12;
    public static readonly decimal RunnerCarryWeight = 50m;
    public static readonly IReadOnlyDictionary<string, decimal> ResourceWeights = new Dictionary<string, decimal> { ["food"] = 1m, ["timber"] = 2m, ["iron"] = 3m, ["gold"] = .01m, ["medical"] = .01m };

    /// <summary>
    /// Base jobs come first, then advanced, companion and roster jobs; every Id must be unique
    /// across all four sources or type initialization fails.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, JobDefinition> Jobs = new[]
    {
        new JobDefinition("shield-bearer","Shield bearer","Military",180,8,1,2,1.5m,2m),
        new JobDefinition("pikeman","Pikeman","Military",110,15,2,2.4,1.25m,1.5m),
        new JobDefinition("archer","Archer","Military",80,12,3,2.2,1,1.5m),
        new JobDefinition("field-medic","Field medic","Military",85,0,3,3,1,2m),
        new JobDefinition("farmer","Farmer","Economic",65,2,1,3,1,1),
        new JobDefinition("lumberjack","Lumberjack","Economic",75,2,1,3,1.25m,1),
        new JobDefinition("miner","Miner","Economic",75,2,1,3,1.25m,1.25m),
        new JobDefinition("builder","Builder","Economic",70,2,1,3,1,1.25m),
        new JobDefinition("forge-artisan","Forge artisan","Economic",70,2,1,3,1,1.5m),
        new JobDefinition("medical-supplier","Medical supplier","Economic",70,2,1,3,1,1.25m),
        new JobDefinition("medical-attendant","Medical attendant","Economic",70,2,1,3,1,1.25m),
        new JobDefinition("supply-runner","Supply runner","Economic",70,2,1,3,1,1.25m)
    }.Concat(AbilityContent.AdvancedJobs).Concat(CompanionContent.Jobs).Concat(AbilityContent.RosterJobs()).ToDictionary(x=>x.Id);

    public static readonly IReadOnlyDictionary<string, FacilityDefinition> Facilities = new[]
    {
        new FacilityDefinition("food-plot", "Food plot", 20m, 0m, 10m),
        new FacilityDefinition("timber-worksite", "Timber worksite", 20m, 0m, 10m),
        new FacilityDefinition("iron-worksite", "Iron worksite", 20m, 10m, 20m),
        new FacilityDefinition("workshop", "Equipment workshop", 30m, 20m, 25m),
        new FacilityDefinition("recovery-tent", "Recovery tent", 15m, 5m, 15m),
        new FacilityDefinition("medical-workshop", "Medical-supply workshop", 25m, 10m, 20m)
    }.ToDictionary(x=>x.Id);

    public static readonly IReadOnlyDictionary<string, EnemyDefinition> Enemies = new[]
    {
        new EnemyDefinition("blightling", "Blightling", 52, 2.5, .7, 3),
        new EnemyDefinition("ironhide", "Ironhide brute", 80, 5, .5, 4),
        new EnemyDefinition("hollow-soldier", "Hollow soldier", 60, 3, .6, 3),
        new EnemyDefinition("husk-guard", "Husk guard", 95, 6, .45, 4)
    }.Concat(EnemyContent.AdditionalEnemies).ToDictionary(x => x.Id);

    /// <summary>
    /// Evaluated once at type initialization for depths 0 to MaxZone with the default nation seed,
    /// so RoadWidth never regenerates an in-range zone.
    /// </summary>
    private static readonly int[] DefaultRoadWidths = Enumerable.Range(0, MaxZone + 1).Select(d => GenerateZone(d).RoadWidth).ToArray();

    public static ZoneDefinition GenerateZone(int depth, int nationSeed = 73421)
    {
        if (depth is < 0 or > MaxZone) throw new ArgumentOutOfRangeException(nameof(depth));
        // Multiplication binds tighter than XOR, so this is (nationSeed * 397) XOR (depth * 7919);
        // unchecked lets overflow wrap rather than throw in a checked context.
        var seed = unchecked(nationSeed * 397 ^ depth * 7919);
        var rng = new Random(seed);
        // Depth 0 skips the draw and is always 1 wide; other depths draw Next(2), which yields 0
        // or 1, giving width 1 or 2.
        var width = depth == 0 ? 1 : 1 + rng.Next(2);
        // The draw above is still consumed, so forcing width 2 here leaves the later build-site
        // shuffle unchanged for depths 5 and up.
        if (depth >= 5) width = 2;
        // Faction alternates by parity, even depths being Blighted Brood. Build sites are 0 to 7
        // ordered by random keys from the same generator, so one depth and seed always give one
        // order.
        return new ZoneDefinition(depth, seed, width, depth % 2 == 0 ? "Blighted Brood" : "Hollow Host", Enumerable.Range(0, 8).OrderBy(_ => rng.Next()).ToArray());
    }

    /// <summary>
    /// Out-of-range depths go to GenerateZone only so that it throws ArgumentOutOfRangeException;
    /// in-range depths read the cache.
    /// </summary>
    public static int RoadWidth(int depth) => depth is < 0 or > MaxZone ? GenerateZone(depth).RoadWidth : DefaultRoadWidths[depth];

    public static IReadOnlyList<string> Validate()
    {
        var failures = new List<string>();
        foreach (var job in Jobs.Values) if (job.Health <= 0 || job.Range <= 0 || job.AttackSeconds <= 0 || job.GoldPerHour < 0) failures.Add("Invalid job: " + job.Id);
        foreach (var enemy in Enemies.Values) if (enemy.Health <= 0 || enemy.Speed <= 0 || enemy.AttackSeconds <= 0) failures.Add("Invalid enemy: " + enemy.Id);
        // Equipment needs a known slot, positive weight and buy price, non-negative costs, and
        // only job Ids present in Jobs; one item can earn both messages.
        foreach (var item in EquipmentContent.Templates.Values) { if (!EquipmentContent.Slots.Contains(item.Slot) || item.Weight <= 0 || item.TimberCost < 0 || item.IronCost < 0 || item.BuyPrice <= 0) failures.Add("Invalid equipment: " + item.Id); if (item.Jobs.Any(job => !Jobs.ContainsKey(job))) failures.Add("Unknown equipment job: " + item.Id); }
        failures.AddRange(EquipmentContent.ValidateAffixes()); failures.AddRange(AbilityContent.Validate()); failures.AddRange(ConstructionContent.Validate()); failures.AddRange(RecoveryContent.Validate()); failures.AddRange(MedicalLogisticsContent.Validate()); failures.AddRange(EquipmentMarketContent.Validate()); failures.AddRange(EnemyContent.Validate()); failures.AddRange(ValorContent.Validate()); failures.AddRange(TransportContent.Validate()); failures.AddRange(CompanionContent.Validate()); failures.AddRange(NationalContent.Validate());
        return failures;
    }
}

public static class MedicalLogisticsContent
{
    public const int DeliveryTicks = 150;
    public const int ReturnTicks = 150;
    public static readonly decimal PackCapacity = 20m;
    public static readonly decimal RefillThreshold = 5m;
    public static IReadOnlyList<string> Validate() => [];
}
