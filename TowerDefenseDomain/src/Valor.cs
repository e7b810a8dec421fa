/*
 * Runs a company's valor economy and its permanent legacy. LegacyState holds upgrade levels, timed
 * boosts, the last bundle generation, spent valor, lifetime records and a capped purchase history,
 * and ValorSystem reads and changes that state. A buy-valor command goes through Execute, which
 * checks Ineligible and NextCost against the ValorContent catalog, deducts the price, and then
 * applies an upgrade level, a boost timer or a rebuild bundle before logging a receipt and an
 * event. The multiplier and seat methods turn upgrade levels and running boosts into gameplay
 * effects. The On… hooks update the lifetime record and carry the legacy over to a successor
 * company.
 */
namespace TowerDefense.Domain;

using System.Text.Json.Serialization;
using TowerDefense.Content;

/// <summary>
/// Valor and the permanent company legacy.  Valor is earned by the current
/// company and converted only by explicit commands.
/// </summary>
public class LegacyState
{
    /// <summary>
    /// Maps an upgrade id to its purchased level; a missing key reads as level 0 through Level.
    /// </summary>
    public Dictionary<string, int> Upgrades { get; set; } = new();
    /// <summary>
    /// Expired entries stay here until the next boost purchase prunes them or OnRestart clears the
    /// list; Boost skips them by comparing UntilTick with the current tick.
    /// </summary>
    public List<ActiveBoost> Boosts { get; set; } = new();
    /// <summary>
    /// Starts at -1 so that no generation, including generation 0, matches before the first bundle;
    /// Ineligible compares it with company.Generation to allow one bundle per generation.
    /// </summary>
    public int BundleGeneration { get; set; } = -1;
    /// <summary>
    /// Execute adds each price here as it takes the same amount from Valor, so Valor plus this
    /// field is the lifetime total that Earned reports.
    /// </summary>
    public int ValorSpent { get; set; }
    public LegacyRecord Record { get; set; } = new();
    public List<ValorReceipt> History { get; set; } = new();
}

/// <summary>Lifetime performance records (the Company Legacy panel).</summary>
public class LegacyRecord
{
    public int FinalStandsWon { get; set; }
    public int FinalStandsLost { get; set; }
    /// <summary>
    /// Only OnZoneReached raises this; ValorSystem.HighestZone also takes the current zone, so a
    /// zone not yet recorded here still counts.
    /// </summary>
    public int HighestZone { get; set; }
    public int ToursCompleted { get; set; }
    public int BundlesBought { get; set; }
    public int BoostsBought { get; set; }
}

public class ActiveBoost
{
    public string Id { get; set; } = "";
    public long StartedTick { get; set; }
    /// <summary>
    /// Exclusive end: the boost runs only while the tick is below this value.
    /// </summary>
    public long UntilTick { get; set; }
}

/// <summary>One completed valor purchase (oldest first, capped).</summary>
public record ValorReceipt(
    long Tick,
    int Generation,
    string PurchaseId,
    int Level,
    int Cost);

/// <summary>
/// The valor economy: earning, the shop, and every effect of the permanent
/// upgrades.  Spending is an explicit command; nothing is bought behind the
/// operator's back.
/// </summary>
public static class ValorSystem
{
    public const string BuyCommand = "buy-valor";

    public static bool Handles(string type) => type == BuyCommand;

    public static int Level(CompanyState company, string upgradeId) =>
        company.Legacy.Upgrades.GetValueOrDefault(upgradeId);

    /// <summary>The boost record, while its timer runs.</summary>
    public static ActiveBoost? Boost(CompanyState company, string boostId, long tick)
    {
        foreach (var b in company.Legacy.Boosts)
        {
            // Returns the first record with this id whose end is still ahead; a boost that ends
            // exactly at tick already counts as over.
            if (b.Id == boostId && b.UntilTick > tick) return b;
        }
        return null;
    }

    /// <summary>Everything this company has earned, spent or not.</summary>
    public static int Earned(CompanyState company) =>
        company.Valor + company.Legacy.ValorSpent;

    /// <summary>Companies founded by this restart chain.</summary>
    public static int CompaniesFounded(CompanyState company) =>
        company.Generation + 1;

    /// <summary>Highest zone reached, across the whole chain.</summary>
    public static int HighestZone(CompanyState company) =>
        Math.Max(company.Legacy.Record.HighestZone, company.Zone);

    /// <summary>The next price, or null when the purchase is finished.</summary>
    public static int? NextCost(CompanyState company, ValorPurchase purchase)
    {
        // For an upgrade, the owned level indexes the cost table. For example, level 2 with Costs
        // [10, 20, 40] prices the next level at 40, and level 3 returns null. Boosts and bundles
        // always use Costs[0].
        var level = purchase.Kind == "upgrade"
            ? Level(company, purchase.Id)
            : 0;   // Boosts and bundles are always purchasable.
        return level >= purchase.Costs.Length ? null : purchase.Costs[level];
    }

    /// <summary>Eligibility as a plain-language reason why not (null: available).</summary>
    public static string? Ineligible(WorldState world, CompanyState company,
        string purchaseId)
    {
        if (!ValorContent.Catalog.TryGetValue(purchaseId, out var purchase))
            return "Unknown valor purchase.";
        var tick = world.ElapsedTicks;
        switch (purchase.Kind)
        {
            case "upgrade":
                return Level(company, purchase.Id) >= purchase.Costs.Length
                    ? "This permanent upgrade is already at its highest level." : null;
            case "boost":
                if (company.Phase == "Defeated")
                    return "Found the successor company before buying temporary boosts.";
                var active = Boost(company, purchase.Id, tick);
                if (active != null)
                {
                    var left = Math.Max(0, active.UntilTick - tick);
                    // Ticks are converted to minutes by integer division by 10 and then 60, so
                    // 5,999 ticks left shows as 9 minutes.
                    return $"This boost is already active for {left / 10 / 60} more minutes; the same boost does not stack.";
                }
                return null;
            // Any kind other than upgrade or boost is treated as a rebuild bundle.
            default:
                if (company.Phase == "Defeated")
                    return "Found the successor company before ordering its rebuild bundle.";
                if (company.FinalStand.Active)
                    return "The home depot cannot receive a rebuild bundle during a final stand.";
                // A founding company qualifies only after winning a final stand; any later
                // generation qualifies directly.
                if (company.Generation == 0 && company.FinalStand.StandsWon == 0)
                    return "The rebuild bundle is for a successor company or a company that survived a final stand.";
                if (company.Legacy.BundleGeneration == company.Generation)
                    return "This company generation has already received its one rebuild bundle.";
                return null;
        }
    }

    /// <summary>
    /// Buys a valor purchase out of the abstract pool (valor is never an
    /// inventory item).
    /// </summary>
    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        var id = command.Value ?? "";
        // Eligibility runs first, so an unknown or empty id returns a reason before the catalog is
        // indexed directly on the next line.
        if (Ineligible(world, company, id) is { } why) return why;
        var purchase = ValorContent.Catalog[id];
        // Ineligible has already turned away upgrades at their top level, so the cost lookup
        // yields a price here.
        var cost = NextCost(company, purchase)!.Value;
        if (company.Valor < cost)
            return $"{purchase.Name} costs {cost} valor; the company holds {company.Valor}.";
        var legacy = company.Legacy;
        var tick = world.ElapsedTicks;
        company.Valor -= cost;
        legacy.ValorSpent += cost;
        // The receipt records boosts and bundles as level 1; only upgrades replace this with the
        // new level.
        var level = 1;
        string report;
        switch (purchase.Kind)
        {
            case "upgrade":
                level = Level(company, id) + 1;
                legacy.Upgrades[id] = level;
                report = $"Permanent upgrade {purchase.Name} level {level} purchased for {cost} valor. It persists in every future company.";
                break;
            case "boost":
                // Expired boost records are pruned only here, when a new boost is added.
                legacy.Boosts.RemoveAll(b => b.UntilTick <= tick);
                legacy.Boosts.Add(new ActiveBoost
                {
                    Id = id,
                    StartedTick = tick,
                    UntilTick = tick + purchase.DurationTicks
                });
                legacy.Record.BoostsBought++;
                report = $"{purchase.Name} active for {purchase.DurationTicks / 10 / 60} minutes of world time for {cost} valor.";
                break;
            default:
                foreach (var (good, amount) in ValorContent.RebuildBundleGoods)
                {
                    company.Depot[good] = company.Depot.GetValueOrDefault(good) + amount;
                    // The same amounts go into RecoveryProtected, which the report describes as
                    // stock reserved for home use.
                    company.RecoveryProtected[good] = company.RecoveryProtected.GetValueOrDefault(good) + amount;
                }
                // Setting the marker to the current generation makes Ineligible refuse a second
                // bundle until Generation changes.
                legacy.BundleGeneration = company.Generation;
                legacy.Record.BundlesBought++;
                report = $"Rebuild bundle delivered to the home depot for {cost} valor. Its stock is reserved for home use.";
                break;
        }
        legacy.History.Add(new ValorReceipt(tick, company.Generation, id, level, cost));
        // Keeps the newest 20 receipts: adding a 21st drops the single oldest entry.
        if (legacy.History.Count > 20) legacy.History.RemoveRange(0, legacy.History.Count - 20);
        EventLog.Log(world, company, report, "Completion", null);
        return null;
    }

    /// <summary>Production multiplier from the permanent upgrade and the boost.</summary>
    public static decimal ProductionMultiplier(CompanyState company, long tick)
    {
        // Each upgrade level adds its Power, and a running boost adds its own. For example, level
        // 3 at 0.05 plus a boost at 0.25 gives 1.40.
        var bonus = Level(company, "production-lore") *
            ValorContent.Catalog["production-lore"].Power;
        if (Boost(company, "production-boost", tick) != null)
            bonus += ValorContent.Catalog["production-boost"].Power;
        return 1m + (decimal)bonus;
    }

    /// <summary>Training time with the boost applied.</summary>
    public static long TrainingTicks(CompanyState company, long tick, long baseTicks)
    {
        // The boost shortens training by its Power, rounding up and never going below 1 tick. For
        // example, 100 base ticks at 0.25 gives 75.
        if (Boost(company, "training-boost", tick) != null)
            return Math.Max(1L, (long)Math.Ceiling(baseTicks *
                (1.0 - ValorContent.Catalog["training-boost"].Power)));
        return baseTicks;
    }

    /// <summary>
    /// Only a running recovery boost changes this value; without one the multiplier is exactly 1.
    /// </summary>
    public static decimal RecoveryMultiplier(CompanyState company, long tick) =>
        Boost(company, "recovery-boost", tick) != null
            ? 1m + (decimal)ValorContent.Catalog["recovery-boost"].Power : 1m;

    /// <summary>Instructor seats.</summary>
    public static int InstructionSeats(CompanyState company) =>
        2 + Level(company, "instruction-seat");

    /// <summary>Multiplier on damage taken.</summary>
    public static double DamageTakenMultiplier(CompanyState company) =>
        1.0 - Level(company, "hardened-veterans") *
            ValorContent.Catalog["hardened-veterans"].Power;

    /// <summary>
    /// The stored maximum only rises; reaching a lower zone leaves it unchanged.
    /// </summary>
    public static void OnZoneReached(CompanyState company)
    {
        company.Legacy.Record.HighestZone =
            Math.Max(company.Legacy.Record.HighestZone, company.Zone);
    }

    /// <summary>
    /// These hooks only count events; they do not touch valor.
    /// </summary>
    public static void OnTourCompleted(CompanyState company) =>
        company.Legacy.Record.ToursCompleted++;

    public static void OnStandWon(CompanyState company) =>
        company.Legacy.Record.FinalStandsWon++;

    public static void OnStandLost(CompanyState company) =>
        company.Legacy.Record.FinalStandsLost++;

    /// <summary>
    /// Continued Operations between company generations: the permanent state
    /// (upgrades, record, bundle marker) survives; the old company's boosts end;
    /// the successor founds with Fallback Stores in its home depot.
    /// </summary>
    public static void OnRestart(WorldState world, CompanyState company)
    {
        // Boosts end at a restart even if their timers still have time left. Upgrades, the record
        // and BundleGeneration stay, so a successor with a new Generation can order its own
        // bundle.
        company.Legacy.Boosts.Clear();
        var stores = Level(company, "fallback-stores");
        // Without the fallback-stores upgrade, the successor gets no extra stock.
        if (stores <= 0) return;
        foreach (var (good, amount) in ValorContent.FallbackStoresPerLevel)
        {
            // Each good scales with the upgrade level; for example, 50 per level at level 3 adds
            // 150. The amount is added on top of stock already in the depot and is also marked as
            // recovery protected.
            company.Depot[good] = company.Depot.GetValueOrDefault(good) + amount * stores;
            company.RecoveryProtected[good] =
                company.RecoveryProtected.GetValueOrDefault(good) + amount * stores;
        }
    }
}
