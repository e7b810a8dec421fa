/*
 * Lets repair artisans restore durability to worn company equipment in the home depot, paying
 * delivered iron for each point restored. Blocker returns the first reason an artisan cannot work,
 * and Target picks the item to repair. Tick calls Target afresh for each unblocked artisan, so
 * several artisans can work on the same item within one tick.
 */
using System;
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

/// <summary>Hands are work; delivered iron is the craft stock.</summary>
public static class RepairWorkSystem
{
    public const string Assignment = "repair";

    public static string? Blocker(CompanyState company, TroopState artisan)
    {
        if (!artisan.Alive || artisan.JobId != "repair-artisan" || artisan.Assignment != Assignment) return "Artisan unavailable";
        if (artisan.Cell >= 0 || artisan.TourUntilTick != 0 || artisan.TrainingJobId is not null || artisan.Progression.Course is not null || EquipmentSystem.IsBusy(company.Equipment, artisan.Id))
            return "Artisan occupied";
        if (!company.Facilities.Contains("workshop")) return "Equipment workshop required";
        if (!HasTools(company, artisan)) return "Functional smith's tools required";
        if (Target(company) is null) return "No worn equipment at the home depot";
        if (company.Depot.GetValueOrDefault("iron") <= 0) return "Waiting for delivered iron";
        return null;
    }

    public static EquipmentItem? Target(CompanyState company)
    {
        EquipmentItem? target = null;
        foreach (EquipmentItem item in company.Equipment.Items)
        {
            // Items with PermanentWear at 100, or already at full durability, are skipped. The
            // lowest durability wins, and ties go to the smaller ordinal id.
            if (item.OwnerId != company.Id || item.Location != "HomeDepot" || item.PermanentWear >= 100 || item.Durability >= 100) continue;
            if (target is null || item.Durability < target.Durability ||
                item.Durability == target.Durability && string.CompareOrdinal(item.Id, target.Id) < 0)
                target = item;
        }
        return target;
    }

    public static void Tick(WorldState world, CompanyState company)
    {
        foreach (TroopState artisan in company.Troops)
        {
            if (artisan.Assignment != Assignment || Blocker(company, artisan) is not null) continue;
            EquipmentItem? item = Target(company);
            if (item is null) continue;
            double measured = AbilityIntegration.WorkRate(world, company, artisan) * (double)SupplySystem.ProductionMultiplier(artisan) *
                EquipmentSystem.GetBonuses(company.Equipment, artisan.Id).ProductionMultiplier;
            // The negated form also skips the artisan when the measured rate is NaN.
            if (!(measured > 0)) continue;
            decimal efficiency = (decimal)Math.Clamp(AbilitySystem.Value(company, artisan, "repair-efficiency", world.ElapsedTicks), 0, .5);
            decimal unitCost = AbilityContent.RepairIronPerDurability * (1m - efficiency);
            // Example: a measured rate of 1 restores 0.05 durability. If that costs more iron than
            // the depot holds, the repair shrinks to what the iron can buy.
            double restored = Math.Min(100 - item.Durability, .05 * measured);
            decimal iron = company.Depot.GetValueOrDefault("iron");
            if (unitCost > 0 && (decimal)restored * unitCost > iron) restored = (double)(iron / unitCost);
            if (restored <= 0) continue;
            decimal spend = (decimal)restored * unitCost;
            // The flag is OR-ed, so an item repaired while protected iron remains keeps it, and
            // this repair never clears it.
            item.HomeUseOnly |= company.RecoveryProtected.GetValueOrDefault("iron") > 0;
            company.Depot["iron"] = iron - spend;
            // Protected iron shrinks by the amount spent, never below zero.
            if (company.RecoveryProtected.TryGetValue("iron", out decimal protectedIron))
                company.RecoveryProtected["iron"] = Math.Max(0, protectedIron - spend);
            item.Durability = Math.Min(100, item.Durability + restored);
            EquipmentSystem.RecordUse(company.Equipment, artisan.Id, .1, false, company, world.ElapsedTicks);
            AbilityIntegration.Worked(world, artisan, measured);
            // Completion bumps Revision and logs one event, using the template name when the
            // template is known.
            if (item.Durability >= 100)
            {
                company.Revision++;
                EventLog.Log(world, company, artisan.Name + " finished repairing " + (EquipmentContent.Templates.GetValueOrDefault(item.TemplateId)?.Name ?? item.TemplateId) + ".",
                    EventCategory.Completion, EventSubject.Item(item.Id));
            }
        }
    }

    private static bool HasTools(CompanyState company, TroopState artisan) =>
        company.Equipment.Items.Any(item => item.OwnerId == company.Id && item.Location == "Troop" && item.TroopId == artisan.Id &&
            item.Slot == "main-hand" && item.TemplateId == "smith-tools" && item.Functional);
}
