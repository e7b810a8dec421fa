using System.Collections.Generic;

namespace TowerDefense.Content;

/// <summary>
/// Fixed balance figures only; every member is a constant or a read-only lookup, so nothing here
/// changes at run time.
/// </summary>
public static class BalanceContent
{
    public const double KillExperienceBudget = .35; // kill experience is a 35% accessory
    public const double ParticipationShare = .7;
    public const int ParticipationSlots = 7; // includes the killing blow
    /// <summary>
    /// Zero slots means sector participation earns no share of kill experience.
    /// </summary>
    public const int SectorParticipationSlots = 0;
    public const double BlockingCreditPerDamage = 6; // graded block ≈ 1/6 of a hit
    public const double HealingCreditPerHealth = 2;  // restoring half an ally's life ≈ one hit
    public const float CareCreditReach = 48;         // near-care reaches same tile and adjacent tiles
    public const float SpawnStartPosition = 92;      // center-back entrance, clear of the first outer stairsteps
    /// <summary>
    /// Each later spawn sits 2.5 further from the start position, so a fifth arrival sits at 92 + 4
    /// × 2.5 = 102.
    /// </summary>
    public const float SpawnSpacing = 2.5f;
    public const int TwoColumnFromDepth = 5;         // crowd splits sideways beyond this stack
    public const int FoodPlotSeats = 4;
    public const int SingleWorkerSeats = 1;          // warden, master hay bale, barracks worker
    /// <summary>
    /// Twelve hours without food; at half this time the wage timer has run only a quarter of its
    /// course.
    /// </summary>
    public const double FoodDesertionSeconds = 43_200;   // twelve hours out of food
    public const double WageDesertionSeconds = 86_400;   // a day on the job after default
    public const double HungerMildSeconds = 3_600;       // attack tax from unfed holding
    public const double HungerSevereSeconds = 21_600;    // training and search tax from unfed holding
    public const double DesertionStagger = 1.5;          // seconds between pace steps in a batch

    // Durability and upkeep. One attack damages each block once, not once per
    // attacker; a wall endures only a few hits before needing repair. Repair fits
    // each tier's hitpoints and cost, so no built block repairs itself for free.
    public const double BlockWearPerHit = 1;
    public const double DeployedDutyWearPerSecond = .6; // posts fight on outside regular hours
    /// <summary>
    /// Starting stock keyed by resource name; keys must match the names the yields and bounties
    /// use.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, decimal> StarterDepot = new Dictionary<string, decimal>
    {
        ["food"] = 300, ["gold"] = 600, ["timber"] = 200, ["iron"] = 80, ["medical"] = 480
    };

    /// <summary>
    /// Smaller than the starter depot in every resource, for example 50 gold against 600.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, decimal> FallbackDepot = new Dictionary<string, decimal>
    {
        ["food"] = 100, ["gold"] = 50, ["timber"] = 100, ["iron"] = 30, ["medical"] = 80
    };

    /// <summary>
    /// Decimal keeps fractional bounties such as 0.15 exact when many kills add up.
    /// </summary>
    public const decimal KillBounty = .15m;
    public const decimal FinalAssaultBounty = 2m;
    public const decimal FarmerFoodPerHour = 8m;      // plot-locked, slot-two earning
    public const decimal LumberjackTimberPerHour = 12m; // manned anywhere outside
    public const decimal MinerIronPerHour = 6m;         // scarcer vein outside
}

public record CreatureDefinition(string Id, string Name, double Health, double Damage, int Range, double AttackSeconds, decimal FoodPerHour, decimal Price, int MaxStock, bool CanHold, long HoldingTrainingTicks, decimal HoldingTrainingGold, string Description);
/// <summary>
/// AllowedRanks should include PreferredRank.
/// </summary>
public record SummonDefinition(string Id, string AbilityId, string Name, double Health, double Damage, int Range, double AttackSeconds, long DurationTicks, string CasterDeath, int[] AllowedRanks, int PreferredRank, string Disclosure);
