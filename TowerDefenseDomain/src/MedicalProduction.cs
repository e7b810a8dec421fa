/*
 * Runs the home workshop that turns timber and gold into batches of medical doses, worked on by
 * one eligible supplier at a time. Tick first drops all batches when the company is defeated, and
 * batches whose worker is gone. Then, in a phase other than Preparation and with the workshop
 * present, it either advances the one open batch or starts a new one. Finishing a batch adds its
 * output to the depot, with a protected share set when the ingredients were committed.
 */
using System.Collections.Generic;
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

public class MedicalWorkState
{
    public List<MedicalBatch> Batches { get; set; } = [];
}

/// <summary>
/// RemainingTicks counts work still needed, lowered each tick by the worker's speed rather than by
/// one.
/// </summary>
public class MedicalBatch
{
    public string WorkerId { get; set; } = "";
    public double RemainingTicks { get; set; } = MedicalProduction.BatchWorkTicks;
    /// <summary>
    /// Protected doses added to the depot when this batch completes, fixed when the ingredients
    /// were spent.
    /// </summary>
    public decimal ProtectedOutput { get; set; }
}

public static class MedicalProduction
{
    public const int BatchWorkTicks = 6_000;
    public static readonly decimal BatchOutput = 100m;

    /// <summary>
    /// Makes at most one change per call: clear, drop, advance, finish or start.
    /// </summary>
    public static void Tick(WorldState world, CompanyState company, MedicalWorkState state)
    {
        if (company.Phase == "Defeated")
        {
            if (state.Batches.Count > 0)
            {
                state.Batches.Clear();
                company.Revision++;
            }
            return;
        }
        // Ingredients already spent are not refunded, and the tick ends there even if other
        // batches remain.
        if (state.Batches.RemoveAll(batch => !company.Troops.Any(t => t.Id == batch.WorkerId && t.Alive)) > 0)
        {
            company.Revision++;
            EventLog.Log(world, company,
                "Medical work was lost with its worker; committed ingredients were not refunded.", "Loss");
            return;
        }
        if (company.Phase == "Preparation" || !company.Facilities.Contains("medical-workshop")) return;
        // A new batch is started only when none exists, so there is at most one batch at a time
        // and only the first advances.
        var batch = state.Batches.FirstOrDefault();
        if (batch is not null)
        {
            var worker = company.Troops.First(t => t.Id == batch.WorkerId);
            // An ineligible worker pauses the batch without losing it.
            if (!Eligible(company, worker)) return;
            // The ability term is clamped to 0 through 1, so it can at most double speed; with
            // every other factor 1 and an ability value of 0.5, speed is 1.5 and 6000 work takes
            // 4000 ticks.
            var speed = (double)SupplySystem.ProductionMultiplier(worker) *
                EquipmentSystem.GetBonuses(company.Equipment, worker.Id).ProductionMultiplier *
                AbilityIntegration.WorkRate(world, company, worker) *
                (1 + System.Math.Clamp(AbilitySystem.Value(company, worker, "medical-work", world.ElapsedTicks), 0, 1));
            // A zero, negative, NaN or infinite speed skips the tick entirely, including equipment
            // wear.
            if (!double.IsFinite(speed) || speed <= 0) return;
            batch.RemainingTicks = System.Math.Max(0, batch.RemainingTicks - speed);
            EquipmentSystem.RecordUse(company.Equipment, worker.Id, 0.1, false, company, world.ElapsedTicks);
            AbilityIntegration.Worked(world, worker, speed);
            // The small tolerance guards against floating-point leftovers that would otherwise
            // leave a batch one tick from done.
            if (batch.RemainingTicks > 1e-9) return;
            company.Depot["medical"] = company.Depot.GetValueOrDefault("medical") + BatchOutput;
            company.RecoveryProtected["medical"] =
                company.RecoveryProtected.GetValueOrDefault("medical") + batch.ProtectedOutput;
            state.Batches.Remove(batch);
            company.Revision++;
            EventLog.Log(world, company, $"{worker.Name} finished 100 medical doses at the home workshop.", "Completion",
                EventSubject.Troop(worker.Id));
            return;
        }
        // Lowest id by ordinal order wins, so the same supplier is chosen whatever the roster
        // order.
        var candidate = company.Troops
            .Where(t => Eligible(company, t))
            .OrderBy(t => t.Id, System.StringComparer.Ordinal)
            .FirstOrDefault();
        if (candidate is null) return;
        // Savings lower the cost in both timber and gold alike; savings of 0.2 cost 0.8 of each.
        var supplies = decimal.One - AbilityIntegration.MedicalSavings(company, candidate, world.ElapsedTicks);
        if (company.Depot.GetValueOrDefault("timber") < supplies || company.Depot.GetValueOrDefault("gold") < supplies)
        {
            return;
        }
        // The protected share is the better coverage of the two ingredients: with a cost of 0.8,
        // protected timber 0.4 and protected gold 0, the share is 0.5 and ProtectedOutput is 50.
        var protectedValue = System.Math.Max(
            System.Math.Min(supplies, company.RecoveryProtected.GetValueOrDefault("timber")) / supplies,
            System.Math.Min(supplies, company.RecoveryProtected.GetValueOrDefault("gold")) / supplies);
        Spend(company, "timber", supplies);
        Spend(company, "gold", supplies);
        state.Batches.Add(new MedicalBatch { WorkerId = candidate.Id, ProtectedOutput = BatchOutput * protectedValue });
        company.Revision++;
        EventLog.Log(world, company,
            $"{candidate.Name} committed {supplies:0.##} timber and {supplies:0.##} gold to a ten-minute base medical batch.", "Info",
            EventSubject.Troop(candidate.Id));
    }

    /// <summary>
    /// Requires an economic medical supplier on medical duty, free of training, tours and other
    /// work, with a working compounding kit in the main hand.
    /// </summary>
    private static bool Eligible(CompanyState company, TroopState troop) =>
        troop.Alive && troop.Career == "Economic" && troop.JobId == "medical-supplier" &&
        troop.Assignment == "medical" && troop.TrainingJobId is null && troop.TourUntilTick == 0 &&
        !AbilityIntegration.Busy(troop) && !EquipmentSystem.IsBusy(company.Equipment, troop.Id) &&
        company.Equipment.Items.Any(item => item.OwnerId == company.Id && item.Location == "Troop" &&
            item.TroopId == troop.Id && item.Slot == "main-hand" &&
            item.TemplateId == "compounding-kit" && item.Functional);

    private static void Spend(CompanyState company, string resource, decimal amount)
    {
        company.Depot[resource] -= amount;
        // Protected stock shrinks by the full cost but not below zero, and only when the resource
        // has a protected entry.
        if (company.RecoveryProtected.TryGetValue(resource, out var protectedAmount))
        {
            company.RecoveryProtected[resource] = System.Math.Max(0m, protectedAmount - amount);
        }
    }
}
