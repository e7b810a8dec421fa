/*
 * Charges a company's living, on-duty troops for food and wages each step and draws the total from
 * its depot. Whatever share goes unpaid becomes per-troop debt in seconds. Debt sets penalty
 * stages that scale combat and production, and past a staggered threshold a person deserts. For
 * the standard 0.1-second step, the summed cost is memoized per company and reused while the
 * roster's job ids are unchanged, in order.
 */
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class SupplySystem
{
    /// <summary>
    /// Twelve and twenty-four hours of debt are the base desertion limits before the per-troop
    /// stagger.
    /// </summary>
    public const double FoodDesertionSeconds = 12.0 * 3600.0;
    public const double WageDesertionSeconds = 24.0 * 3600.0;
    /// <summary>
    /// One hour and six hours of debt mark the mild and severe penalty levels.
    /// </summary>
    private const double Mild = 3600, Severe = 21600;
    /// <summary>
    /// The list is reused per thread instead of allocated each step, and it is emptied in finally
    /// so no troop references linger between calls.
    /// </summary>
    [ThreadStatic] private static List<TroopState>? personnelBuffer;

    public static void Upkeep(WorldState world, CompanyState company, decimal elapsedSeconds)
    {
        // Zero or negative elapsed time, and companies in Preparation or Defeated, are charged
        // nothing.
        if (elapsedSeconds <= 0 || company.Phase is "Preparation" or "Defeated") return;
        var personnel = personnelBuffer ??= [];
        personnel.Clear();
        foreach (var troop in company.Troops)
            if (troop.Alive && troop.TourUntilTick == 0) personnel.Add(troop);
        try { Upkeep(world, company, elapsedSeconds, personnel); }
        finally { personnel.Clear(); }
    }

    private static void Upkeep(WorldState world, CompanyState company, decimal elapsedSeconds, List<TroopState> personnel)
    {
        if (personnel.Count == 0) return;
        decimal food, wages;
        // Only exactly 0.1 seconds with scale 1 counts as standard; 0.10m equals it in value but
        // has scale 2, so it takes the live path.
        var standard = elapsedSeconds == StandardStep && elapsedSeconds.Scale == StandardStep.Scale;
        if (!standard || !CachedStandardSums(company, personnel, out food, out wages))
        {
            food = 0; wages = 0;
            foreach (var troop in personnel)
            {
                // Non-person troops add food through CompanionSystem and never add wages.
                if (troop.Kind != "Person") food += CompanionSystem.FoodPerHour(company, troop, world.ElapsedTicks) * elapsedSeconds / 3600;
                else if (standard && StandardStepCosts.TryGetValue(troop.JobId, out var step))
                {
                    food += step.Food;
                    wages += step.Wages;
                }
                else
                {
                    // A missing job costs one unit of food and gold per hour.
                    var job = GameContent.Jobs.GetValueOrDefault(troop.JobId!);
                    food += (job?.FoodPerHour ?? 1m) * elapsedSeconds / 3600;
                    wages += (job?.GoldPerHour ?? 1m) * elapsedSeconds / 3600;
                }
            }
            if (standard) RememberStandardSums(company, personnel, food, wages);
        }
        // Allocate returns the covered fraction: 4 food needed with 3 in the depot empties it and
        // gives 0.75, so foodShortfall is 0.25.
        var foodRate = Allocate(company, "food", food);
        var goldRate = Allocate(company, "gold", wages);
        var seconds = (double)elapsedSeconds;
        var foodCovered = foodRate >= 1;
        var foodShortfall = foodCovered ? 0.0 : (double)(1 - foodRate);
        var goldCovered = goldRate >= 1;
        var goldShortfall = goldCovered ? 0.0 : (double)(1 - goldRate);
        foreach (var troop in personnel)
        {
            // Non-persons that do not eat at home accrue no debt at all.
            if (troop.Kind != "Person" && !CompanionSystem.EatsAtHome(troop)) continue;
            var oldStage = Stage(troop);
            troop.FoodDebtSeconds = AdjustDebt(troop.FoodDebtSeconds, foodCovered, foodShortfall, seconds);
            // Companions accrue only food debt, never desert, and just log when their stage
            // changes.
            if (troop.Kind == "Companion")
            {
                if (Stage(troop) != oldStage)
                {
                    company.Revision++;
                    EventLog.Log(world, company, Stage(troop) == 0 ? troop.Name + " is fed again." : troop.Name + " is hungry and weakened; restore home food.", "Supply", EventSubject.Troop(troop.Id));
                }
                continue;
            }
            troop.WageDebtSeconds = AdjustDebt(troop.WageDebtSeconds, goldCovered, goldShortfall, seconds);
            // && binds before ||, so a troop deserts when its food debt, or its wage debt, reaches
            // both the base limit and its own staggered threshold.
            if (troop.FoodDebtSeconds >= FoodDesertionSeconds && troop.FoodDebtSeconds >= FoodDesertionThreshold(company, troop)
                || troop.WageDebtSeconds >= WageDesertionSeconds && troop.WageDebtSeconds >= WageDesertionThreshold(company, troop))
            {
                Desert(world, company, troop);
            }
            else if (Stage(troop) != oldStage)
            {
                company.Revision++;
                EventLog.Log(world, company, Stage(troop) == 0 ? troop.Name + " recovered from supply penalties." : troop.Name + " is suffering supply penalties; restore food and wage gold.", "Supply", EventSubject.Troop(troop.Id));
            }
        }
    }

    private static void Desert(WorldState world, CompanyState company, TroopState troop)
    {
        // The deserter stays in Troops, with zero health and no cell; shipments it runs are
        // dropped, and medical carrying tied to it is released.
        troop.Deserted = true; troop.Health = 0; troop.Cell = -1; troop.Assignment = "deserted"; troop.TrainingJobId = null;
        company.Shipments.RemoveAll(shipment => shipment.RunnerId == troop.Id);
        MedicalLogisticsSystem.LoseCarrier(company, troop.Id);
        MedicalLogisticsSystem.LoseCarried(troop);
        company.Desertions++; company.Losses++; company.Revision++;
        EventLog.Log(world, company, $"{troop.Name} deserted after prolonged shortages, taking carried equipment.", "Loss", EventSubject.Troop(troop.Id));
    }
    public static double FoodDesertionThreshold(CompanyState company, TroopState troop) => FoodDesertionSeconds * Stagger(company, troop);
    public static double WageDesertionThreshold(CompanyState company, TroopState troop) => WageDesertionSeconds * Stagger(company, troop);

    /// <summary>
    /// Counts the persons listed after the troop. With three persons, the first gets 1 + 1.5 × 2 /
    /// 2 = 2.5 (30 hours of food debt), the middle 1.75, and the last 1. A lone person, or a troop
    /// not found, gets 1.
    /// </summary>
    private static double Stagger(CompanyState company, TroopState troop)
    {
        var people = 0; var index = 0; var found = false;
        foreach (var candidate in company.Troops)
        {
            if (candidate.Kind != "Person") continue;
            people++;
            if (found) index++;
            else if (ReferenceEquals(candidate, troop)) found = true;
        }
        return people > 1 && found ? 1 + 1.5 * index / (people - 1) : 1;
    }

    public static double CombatMultiplier(TroopState troop) => troop.FoodDebtSeconds >= Severe ? .5 : troop.FoodDebtSeconds >= Mild ? .75 : 1;
    /// <summary>
    /// Food and wage factors multiply: 7 hours of food debt and 2 hours of wage debt give 0.5 × 1 =
    /// 0.5.
    /// </summary>
    public static decimal ProductionMultiplier(TroopState troop) => (troop.FoodDebtSeconds >= Severe ? .5m : troop.FoodDebtSeconds >= Mild ? .75m : 1) * (troop.WageDebtSeconds >= Severe ? .75m : 1);
    /// <summary>
    /// Wage debt raises the stage only once it is severe; mild wage debt alone leaves stage 0.
    /// </summary>
    private static int Stage(TroopState troop) => troop.FoodDebtSeconds >= Severe || troop.WageDebtSeconds >= Severe ? 2 : troop.FoodDebtSeconds >= Mild ? 1 : 0;
    /// <summary>
    /// Full coverage repays one second of debt per elapsed second down to zero; a shortfall adds
    /// elapsed seconds times the unpaid fraction.
    /// </summary>
    private static double AdjustDebt(double debt, bool covered, double shortfall, double seconds) => covered ? Math.Max(0, debt - seconds) : debt + seconds * shortfall;
    // Per-job costs of one standard step, computed in the same order as the live path so the
    // sums are identical; invalidation on any roster change removes the staleness risk.
    private const decimal StandardStep = 1m / 10m;
    /// <summary>
    /// Built once from GameContent.Jobs, so a job absent from it always takes the live per-hour
    /// path.
    /// </summary>
    private static readonly Dictionary<string, (decimal Food, decimal Wages)> StandardStepCosts
        = GameContent.Jobs.Values.ToDictionary(job => job.Id, job => (job.FoodPerHour * StandardStep / 3600, job.GoldPerHour * StandardStep / 3600), StringComparer.Ordinal);

    // A memo is valid only for the roster whose identities it recorded, so a kill, promotion, or
    // job change misses instead of returning a prior sum; any drift re-derives and refreshes.
    private static bool CachedStandardSums(CompanyState company, List<TroopState> personnel, out decimal food, out decimal wages)
    {
        food = 0; wages = 0;
        var memo = company.upkeepMemo;
        // The memo matches only if the roster has the same length and the same job id at every
        // position, so reordering also misses.
        if (memo is null || memo.Jobs.Length != personnel.Count) return false;
        var jobs = memo.Jobs;
        for (var i = 0; i < jobs.Length; i++)
        {
            var troop = personnel[i];
            if (troop.Kind != "Person" || !string.Equals(jobs[i], troop.JobId, StringComparison.Ordinal)) return false;
        }
        food = memo.Food; wages = memo.Wages;
        return true;
    }

    private static void RememberStandardSums(CompanyState company, List<TroopState> personnel, decimal food, decimal wages)
    {
        var jobs = new string[personnel.Count];
        for (var i = 0; i < personnel.Count; i++)
        {
            var troop = personnel[i];
            // A roster holding a non-person or an unknown job stores no memo, so such rosters
            // re-sum every step.
            if (troop.Kind != "Person" || troop.JobId is null || !StandardStepCosts.ContainsKey(troop.JobId))
            {
                company.upkeepMemo = null;
                return;
            }
            jobs[i] = troop.JobId;
        }
        company.upkeepMemo = new() { Jobs = jobs, Food = food, Wages = wages };
    }

    private static decimal Allocate(CompanyState company, string resource, decimal required)
    {
        // Needing nothing counts as fully covered and leaves the depot untouched.
        if (required <= 0) return 1;
        // A negative depot balance gives zero available; the amount taken also comes off any
        // RecoveryProtected reserve, floored at zero.
        var available = Math.Min(Math.Max(0, company.Depot.GetValueOrDefault(resource)), required);
        company.Depot[resource] = company.Depot.GetValueOrDefault(resource) - available;
        if (company.RecoveryProtected.TryGetValue(resource, out var protectedAmount)) company.RecoveryProtected[resource] = Math.Max(0, protectedAmount - available);
        return available / required;
    }

    /// <summary>Memoizes the standard step's food and wage requirement,
    /// valid for the roster whose job identities it recorded.</summary>
    internal sealed class UpkeepMemo
    {
        public decimal Food, Wages;
        public string[] Jobs = [];
    }
}
