/*
 * Defines the valor shop: a record for each purchase, a catalog of them keyed by id, two goods
 * tables, and Validate, which checks the catalog and tables against shape and balance rules and
 * reports each failure as a message. Kind decides what the fields mean: bundles have one cost,
 * boosts are timed with a duration and power, and upgrades give one price per level in their cost
 * array.
 */
namespace TowerDefense.Content;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Validate expects Kind to be one of the three kind constants, every cost to be positive, and
/// DurationTicks to be nonzero only for boosts.
/// </summary>
public record ValorPurchase(
    string Id,
    string Name,
    string Kind,
    int[] Costs,
    double Power,
    long DurationTicks,
    string Summary);

// Bundles are one-time; boosts are timed; upgrades are permanent and may have
// several levels.
public static class ValorContent
{
    /// <summary>
    /// Ticks in one hour: the catalog's 72000-tick boosts are the ones whose summaries say 2 hours.
    /// </summary>
    const long Hour = 36000L;

    public const string Bundle = "bundle", Boost = "boost", Upgrade = "upgrade";
    public const string RebuildBundle = "rebuild-bundle";
    public const string ProductionBoost = "production-boost", TrainingBoost = "training-boost",
        RecoveryBoost = "recovery-boost";
    public const string ProductionLore = "production-lore", FallbackStores = "fallback-stores",
        InstructionSeat = "instruction-seat";
    public const int BaseInstructionSeats = 2;

    public static readonly IReadOnlyDictionary<string, decimal> RebuildBundleGoods =
        new Dictionary<string, decimal>
        {
            ["food"] = 150m, ["gold"] = 200m, ["timber"] = 120m,
            ["iron"] = 40m, ["medical"] = 160m
        };

    public static readonly IReadOnlyDictionary<string, decimal> FallbackStoresPerLevel =
        new Dictionary<string, decimal>
        {
            ["food"] = 25m, ["gold"] = 50m, ["timber"] = 25m,
            ["iron"] = 10m, ["medical"] = 20m
        };

    /// <summary>
    /// Runs every check and gathers messages rather than stopping at the first; an empty list means
    /// the content passed.
    /// </summary>
    public static IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        foreach (var e in Catalog.Values)
        {
            if (e.Kind is not (Bundle or Boost or Upgrade))
                problems.Add("Invalid valor purchase kind: " + e.Id);
            if (e.Costs.Length == 0 || e.Costs.Any(c => c <= 0))
                problems.Add("Valor purchase needs positive whole costs: " + e.Id);
            // Bundles and boosts are bought once, so their cost array must hold exactly one price;
            // only upgrades may list several.
            if (e.Kind != Upgrade && e.Costs.Length != 1)
                problems.Add("Only upgrades have levels: " + e.Id);
            if (e.Kind == Boost)
            {
                if (e.DurationTicks <= 0 || e.Power <= 0)
                    problems.Add("Boost needs duration and power: " + e.Id);
            }
            else if (e.DurationTicks != 0)
                problems.Add("Only boosts have a duration: " + e.Id);
        }

        // Unlike the two bound checks below, this one also fails when the training boost is
        // missing; its power of 0.33 passes, while a power of 1 or more fails, as the message
        // about leaving positive duration says.
        if (!Catalog.TryGetValue(TrainingBoost, out var training) || training.Power >= 1)
            problems.Add("Training boost must leave positive duration.");
        // Total power over all levels is power times level count: hardened veterans gives 0.04 × 2
        // = 0.08 and production lore gives 0.05 × 2 = 0.10, both within 0.25; an absent entry
        // skips the check.
        if (Catalog.TryGetValue(HardenedVeterans, out var hardenedVeterans) &&
            hardenedVeterans.Power * hardenedVeterans.Costs.Length > 0.25)
            problems.Add("Hardened veterans exceeds the modest combat bound.");
        if (Catalog.TryGetValue(ProductionLore, out var productionLore) &&
            productionLore.Power * productionLore.Costs.Length > 0.25)
            problems.Add("Production lore exceeds the modest production bound.");
        // Both tables must use positive amounts and names known to GameContent.ResourceWeights; a
        // table with several bad entries still adds only one message.
        foreach (var goods in new[] { RebuildBundleGoods, FallbackStoresPerLevel })
            if (goods.Any(g => g.Value <= 0m || !GameContent.ResourceWeights.ContainsKey(g.Key)))
                problems.Add("Valor goods must be positive known resources.");
        return problems;
    }

    public const string HardenedVeterans = "hardened-veterans";
    /// <summary>
    /// ToDictionary keys the catalog by Id, so two purchases sharing an id would throw when the
    /// class is first initialized.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ValorPurchase> Catalog =
        new[]
        {
            new ValorPurchase(RebuildBundle, "Rebuild bundle", Bundle,
                [4], 0, 0,
                "HOME DEPOT: 150 FOOD, 200 GOLD, 120 TIMBER, 40 IRON, 800 MEDICAL. HOME USE."),
            new ValorPurchase(ProductionBoost, "Worksite drive", Boost,
                [2], 0.25, 72000,
                "+25% FOOD, TIMBER AND IRON WORKSITE OUTPUT FOR 2 HOURS."),
            new ValorPurchase(TrainingBoost, "Drill sergeants", Boost,
                [2], 0.33, 72000,
                "JOB TRAINING AND COURSES STARTED WITHIN 2 HOURS TAKE 33% LESS TIME."),
            new ValorPurchase(RecoveryBoost, "Field kitchens", Boost,
                [1], 1, 36000,
                "DOUBLE NATURAL REST HEALING FOR 1 HOUR (FOOD COST SCALES)."),
            new ValorPurchase(ProductionLore, "Production lore", Upgrade,
                [4, 6], 0.05, 0,
                "+5% WORKSITE OUTPUT PER LEVEL, EVERY GENERATION."),
            new ValorPurchase(FallbackStores, "Fallback stores", Upgrade,
                [3, 5], 1, 0,
                "+25 FOOD, 50 GOLD, 25 TIMBER, 10 IRON, 100 MEDICAL PER LEVEL IN FALLBACK STARTS."),
            new ValorPurchase(InstructionSeat, "Instruction hall", Upgrade,
                [6], 1, 0,
                "+1 ORDINARY INSTRUCTION SEAT (2 TO 3)."),
            new ValorPurchase(HardenedVeterans, "Hardened veterans", Upgrade,
                [5, 8], 0.04, 0,
                "-4% DAMAGE TAKEN BY COMPANY TROOPS PER LEVEL.")
        }.ToDictionary(x => x.Id);
    public const int RetainedPurchaseHistory = 20;
}
