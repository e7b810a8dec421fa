/*
 * Applies construction orders and advances construction projects for one company. Execute
 * validates a build, assign, pause or cancel order and returns a player-facing message on
 * rejection or null on success. A build takes all supplies up front and starts a project with a
 * builder. Tick then adds that builder's work to the project's current phase until the last phase
 * finishes and the facility is added. Throughout, a project's BuilderId and the troop's
 * "construction" Assignment are set together and cleared together through FreeBuilder.
 */
using TowerDefense.Content;

namespace TowerDefense.Domain;

/// Builders execute construction only while functional, idle, and outside lanes.
public static class ConstructionSystem
{
    public static bool Handles(string type) => type is "build" or "assign-construction" or "pause-construction" or "cancel-construction";

    /// <summary>
    /// A troop counts as assigned while any project names it; pausing clears that name, so a paused
    /// project holds no builder.
    /// </summary>
    public static bool IsAssigned(CompanyState company, string troopId) => company.Construction.Projects.Any(p => p.BuilderId == troopId);

    /// <summary>
    /// Every rejection returns before any state changes, so a refused order leaves supplies, troops
    /// and projects untouched.
    /// </summary>
    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        if (company.Phase == "Defeated") return "This company has fallen.";
        if (command.Type == "build")
        {
            if (!GameContent.Facilities.TryGetValue(command.Value ?? "", out var facility)) return "Unknown facility.";
            if (company.Facilities.Contains(facility.Id)) return "Facility already built.";
            if (company.Construction.Projects.Any(p => p.FacilityId == facility.Id)) return "That facility already has a construction project.";
            // With no TargetId, the available builder with the ordinally smallest Id is chosen, so
            // the pick is repeatable; for ids "t10" and "t2" it is "t10", because '1' sorts before
            // '2'.
            var builder = string.IsNullOrEmpty(command.TargetId)
                ? company.Troops.Where(t => Available(company,t)).OrderBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault()
                : company.Troops.FirstOrDefault(t => t.Id == command.TargetId && Available(company,t));
            if (builder is null) return "Select an idle trained builder with functional equipped builder's tools.";
            // All three supplies are checked before any is spent, so a shortfall never leaves a
            // partial deduction; a resource missing from the depot counts as zero.
            if (company.Depot.GetValueOrDefault("timber") < facility.Timber
                || company.Depot.GetValueOrDefault("iron") < facility.Iron
                || company.Depot.GetValueOrDefault("gold") < facility.Gold) return "Insufficient home supplies.";
            Spend(company, "timber", facility.Timber);
            Spend(company, "iron", facility.Iron);
            Spend(company, "gold", facility.Gold);
            company.Construction.Projects.Add(new ConstructionProject { FacilityId = facility.Id, BuilderId = builder.Id });
            builder.Assignment = "construction";
            EventLog.Log(world, company, $"{builder.Name} reserved supplies and began construction of {facility.Name}.", "Info", EventSubject.Facility(facility.Id));
            return null;
        }
        // Every other order finds its project by facility id in TargetId; build refuses a second
        // project for the same facility, so at most one can match.
        var project = company.Construction.Projects.FirstOrDefault(p => p.FacilityId == command.TargetId);
        if (project is null) return "Select an unfinished construction project.";
        if (command.Type == "assign-construction")
        {
            // Here Value carries the troop id; Available rejects troops already on a project, so
            // one builder can never serve two projects.
            if (company.Troops.FirstOrDefault(t=>t.Id==command.Value && Available(company,t)) is not { } builder) return "Select an idle trained builder with functional equipped builder's tools.";
            // The previous builder goes back to idle before the new one is recorded.
            FreeBuilder(company, project);
            project.BuilderId = builder.Id;
            builder.Assignment = "construction";
            EventLog.Log(world, company, $"{builder.Name} assigned to construction of {project.FacilityId}.", "Info", null);
            return null;
        }
        if (command.Type == "pause-construction")
        {
            // Only the builder is released; PhaseIndex and CompletedPhaseTicks stay, so assigning
            // a builder later resumes where the work stopped.
            FreeBuilder(company, project);
            EventLog.Log(world, company, $"Construction of {project.FacilityId} paused; committed work and supplies retained.", "Info", null);
            return null;
        }
        if (command.Type == "cancel-construction")
        {
            FreeBuilder(company, project);
            company.Construction.Projects.Remove(project);
            EventLog.Log(world, company, $"Construction of {project.FacilityId} cancelled; committed supplies were not refunded.", "Info", null);
            return null;
        }
        return "Unknown construction order.";
    }

    public static void Tick(WorldState world, CompanyState company)
    {
        if (company.Phase == "Defeated")
        {
            if (company.Construction.Projects.Count == 0) return;
            foreach (var p in company.Construction.Projects) FreeBuilder(company, p);
            // Revision is bumped only when projects were actually lost, because the empty case
            // returned above.
            company.Construction.Projects.Clear(); company.Revision++;
            EventLog.Log(world, company, "Unfinished construction was lost with the home; committed supplies were not refunded.", "Loss", null);
            return;
        }
        // A snapshot is iterated because finished projects are removed from the list inside the
        // loop.
        foreach (var project in company.Construction.Projects.ToArray())
        {
            // A paused project simply gets no work this tick and keeps its progress.
            if (PauseReason(world.ElapsedTicks, company, project) is not null) continue;
            // PauseReason has already confirmed that the builder exists and is alive, so First
            // finds it.
            var builder = company.Troops.First(t => t.Id == project.BuilderId);
            var joinedBonuses = EquipmentSystem.GetBonuses(company.Equipment, builder.Id);
            // Work = equipment production multiplier × supply multiplier (fixed at 1 during
            // Preparation) × ability work rate × (1 + construction-work ability value clamped to
            // [0, 1]); for example 1.2 × 1 × 1 × (1 + 0.5) = 1.8, and the ability term can at most
            // double the rate.
            var availableWork = joinedBonuses.ProductionMultiplier * (company.Phase == "Preparation" ? 1.0 : (double)SupplySystem.ProductionMultiplier(builder)) * AbilityIntegration.WorkRate(world, company, builder)
                * (1 + Math.Clamp(AbilitySystem.Value(company, builder, "construction-work", world.ElapsedTicks), 0, 1));
            // Skipping non-finite or non-positive work keeps NaN out of progress and avoids
            // dividing by zero in the wear ratio below.
            if (!double.IsFinite(availableWork) || availableWork <= 0) continue;
            var phase = ConstructionContent.Phases[project.PhaseIndex];
            // Work is capped at what remains in the current phase, and the rest is discarded
            // rather than carried into the next phase: with 10 phase ticks, 9.5 done and 1.8
            // available, only 0.5 is applied.
            var work = Math.Min(availableWork, Math.Max(0, phase.WorkTicks - project.CompletedPhaseTicks));
            project.CompletedPhaseTicks += work;
            AbilityIntegration.Worked(world, builder, work);
            // Recorded tool use is 0.1 scaled by the share of available work actually applied, so
            // in the example above 0.1 × 0.5 / 1.8 ≈ 0.028.
            EquipmentSystem.RecordUse(company.Equipment, builder.Id, 0.1 * work / availableWork, false, company, world.ElapsedTicks);
            // The 1e-9 tolerance lets floating-point sums that land just under WorkTicks still
            // complete the phase.
            if (project.CompletedPhaseTicks + 1e-9 < phase.WorkTicks) continue;
            project.PhaseIndex++; project.CompletedPhaseTicks = 0; company.Revision++;
            if (project.PhaseIndex < ConstructionContent.Phases.Count) continue;
            if (!company.Facilities.Contains(project.FacilityId)) company.Facilities.Add(project.FacilityId);
            FreeBuilder(company, project);
            company.Construction.Projects.Remove(project);
            EventLog.Log(world, company, $"Completed construction of {GameContent.Facilities[project.FacilityId].Name}.", "Completion", EventSubject.Facility(project.FacilityId));
        }
    }

    /// <summary>
    /// Checks run in order and the first matching reason is returned; null means the project can
    /// progress, which Tick relies on before it looks up the builder.
    /// </summary>
    public static string? PauseReason(long tick, CompanyState company, ConstructionProject project)
    {
        if (company.Phase == "Defeated") return "Home lost";
        if (company.Phase is not ("Preparation" or "Setup" or "Defending")) return "Construction unavailable in this company phase";
        if (project.BuilderId.Length == 0) return "No builder assigned";
        var builder = company.Troops.FirstOrDefault(t => t.Id == project.BuilderId);
        if (builder is null || !builder.Alive) return "Builder unavailable";
        if (builder.Assignment != "construction") return "Builder not assigned to construction";
        // A builder stays eligible only while it still holds the builder job, stands off the field
        // (Cell below zero), and has no training, course or tour.
        if (builder.JobId != "builder" || builder.Cell >= 0 || builder.TrainingJobId is not null || builder.Progression.Course is not null || builder.TourUntilTick != 0) return "Builder occupied";
        if (EquipmentSystem.IsBusy(company.Equipment, builder.Id)) return "Builder occupied";
        if (!HasTools(company, builder)) return "Functional builder's tools required";
        if (builder.Abilities.ActionReadyTick > tick) return "Builder performing an ability";
        // The supply check is skipped in Preparation, matching Tick's fixed supply multiplier of 1
        // in that phase.
        if (company.Phase != "Preparation" && SupplySystem.ProductionMultiplier(builder) <= 0m) return "Builder lacks supplies";
        return null;
    }

    /// <summary>
    /// This gate for taking on a project is stricter than PauseReason, requiring an idle assignment
    /// and no existing project.
    /// </summary>
    static bool Available(CompanyState company, TroopState builder) => builder.Alive && builder.JobId == "builder" && builder.Assignment == "idle" && builder.Cell < 0 && builder.TrainingJobId is null && builder.Progression.Course is null && builder.TourUntilTick == 0 && !EquipmentSystem.IsBusy(company.Equipment,builder.Id) && !IsAssigned(company,builder.Id) && HasTools(company,builder);
    /// <summary>
    /// The tools must be functional builders-tools owned by the company and held in this troop's
    /// main hand.
    /// </summary>
    static bool HasTools(CompanyState company,TroopState builder) => company.Equipment.Items.Any(item=>item.OwnerId==company.Id&&item.Location=="Troop"&&item.TroopId==builder.Id&&item.Slot=="main-hand"&&item.TemplateId=="builders-tools"&&item.Functional);
    static void FreeBuilder(CompanyState company, ConstructionProject project)
    {
        var builder = company.Troops.FirstOrDefault(t => t.Id == project.BuilderId);
        // The troop is reset to idle only if it is still on construction, so a troop moved to
        // another assignment keeps it; BuilderId is cleared either way.
        if (builder?.Assignment == "construction") builder.Assignment = "idle";
        project.BuilderId = "";
    }
    /// <summary>
    /// The recovery-protected amount shrinks by the same spend, floored at zero: with 5 protected
    /// and 8 spent, it becomes 0.
    /// </summary>
    static void Spend(CompanyState company, string resource, decimal amount) { company.Depot[resource] = company.Depot.GetValueOrDefault(resource) - amount; if (company.RecoveryProtected.TryGetValue(resource, out var v)) company.RecoveryProtected[resource] = Math.Max(0, v - amount); }
}
