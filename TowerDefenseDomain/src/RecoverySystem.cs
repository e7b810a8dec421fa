/*
 * Heals resting troops each tick while a company is in Setup or Defending, and pays for the
 * healing from the depot's food and medical stock. Tick collects the eligible patients and sorts
 * them by ordinal id. Requests splits each patient's missing health into a natural share, a capped
 * tent share and leftover need that an attendant may cover. Apply scales those shares by how much
 * of the needed medical and food stock exists, then spends it. HealthPauseReason reports why a
 * troop is not healing, using the same checks as CanRecover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class RecoverySystem
{
    /// <summary>
    /// The or-pattern binds only to Assignment, so the four names are alternatives and every other
    /// condition still applies. Rest also needs QuietTicks to have passed since LastActivityTick.
    /// </summary>
    public static bool IsResting(long tick, CompanyState company, TroopState troop) =>
        troop.Alive && !troop.Deserted && troop.Assignment is "idle" or "defense" or "awaiting-promotion" or "national-combat" &&
        (troop.TourUntilTick == 0 || troop.Assignment == "national-combat") &&
        troop.TrainingJobId is null && !AbilityIntegration.Busy(troop) &&
        !EquipmentSystem.IsBusy(company.Equipment, troop.Id) && !Shipping(company, troop.Id) &&
        troop.Abilities.ActionReadyTick <= tick && tick - troop.Abilities.LastActivityTick >= RecoveryContent.QuietTicks;

    private static bool Shipping(CompanyState company, string troopId) => company.Shipments.Any(s => s.RunnerId == troopId);

    /// <summary>
    /// Checks run in a fixed order, and the first one that fails gives the message. A full-health
    /// troop is only told it is recovered after the rest and lane checks pass. Null means recovery
    /// can proceed this tick.
    /// </summary>
    public static string? HealthPauseReason(long tick, CompanyState company, TroopState troop)
    {
        if (!troop.Alive || troop.Deserted) return "Fallen personnel cannot recover.";
        if (company.Phase is not ("Setup" or "Defending")) return "Health recovery waits for defense to start.";
        if (troop.TourUntilTick != 0 || troop.Assignment == "national-combat") return "Away on national service.";
        if (!IsResting(tick, company, troop)) return "Requires ten quiet seconds without work, travel or occupied actions.";
        // Living enemies stop only troops placed on a lane cell (Cell >= 0).
        if (troop.Cell >= 0 && company.Enemies.Any(e => e.Health > 0)) return "Lane enemies prevent natural health recovery.";
        if (troop.Health >= troop.MaxHealth) return "Fully recovered.";
        if (company.Depot.GetValueOrDefault("food") <= 0) return "Recovery requires delivered food.";
        return null;
    }

    /// <summary>
    /// These are the same conditions as HealthPauseReason without the phase check, which Tick makes
    /// first. Food and enemy presence arrive as flags, so they are computed once per tick rather
    /// than once per troop.
    /// </summary>
    private static bool CanRecover(long tick, CompanyState company, TroopState troop, bool foodStocked, bool laneContested) =>
        troop.Alive && !troop.Deserted && !(troop.Health >= troop.MaxHealth) && troop.TourUntilTick == 0 && troop.Assignment != "national-combat" && foodStocked && !(troop.Cell >= 0 && laneContested) && IsResting(tick, company, troop);

    /// <summary>
    /// Amounts are health points. Natural needs only food, Passive and Attended also need medical
    /// stock, and AttendanceCapacity is how much more an attendant could add.
    /// </summary>
    private sealed record Request(TroopState Troop, decimal Natural, decimal Passive, decimal Attended, decimal AttendanceCapacity);

    /// <summary>
    /// An attendant must be off the lane, on the recovery assignment, free of other work and not a
    /// shipment runner. It must also hold a functional, company-owned nursing kit in the main hand.
    /// </summary>
    public static bool EligibleAttendant(CompanyState company, TroopState troop) =>
        troop.Alive && !troop.Deserted && troop.Career == "Economic" && troop.JobId == "medical-attendant" &&
        troop.Cell < 0 && troop.Assignment == "recovery" && troop.TrainingJobId is null && troop.TourUntilTick == 0 &&
        !AbilityIntegration.Busy(troop) && !EquipmentSystem.IsBusy(company.Equipment, troop.Id) &&
        company.Shipments.All(s => s.RunnerId != troop.Id) && company.Equipment.Items.Any(item =>
            item.OwnerId == company.Id && item.Location == "Troop" && item.TroopId == troop.Id && item.Slot == "main-hand" && item.TemplateId == "nursing-kit" && item.Functional);

    public static void Tick(WorldState world, CompanyState company)
    {
        if (company.Phase is not ("Setup" or "Defending")) return;
        long tick = world.ElapsedTicks;
        // The tent, and with it passive care and attendance, exists only in zone 0.
        bool tent = company.Zone == 0 && company.Facilities.Contains("recovery-tent");
        TroopState? attendant = tent ? Attendant(company, tick) : null;
        // Attendance is the health per tick the attendant can hand out. With a production
        // multiplier of 1 and an attendance ability of 0.5, it is 0.04 × 1 × 1.5 = 0.06.
        decimal attendance = attendant is null ? 0 : 0.04m * SupplySystem.ProductionMultiplier(attendant) * (1m + (decimal)Math.Clamp(AbilitySystem.Value(company, attendant, "attendance", tick), 0, 1));
        decimal recoveryBonus = attendant is null ? 0 : (decimal)Math.Clamp(AbilitySystem.Value(company, attendant, "recovery-efficiency", tick), 0, .25);
        // Efficiency is capped at 0.25, so medical cost per health never drops below 75% of the
        // base.
        decimal perHealth = RecoveryContent.MedicalPerBonusHealth * (1 - recoveryBonus);
        bool foodStocked = company.Depot.GetValueOrDefault("food") > 0;
        bool laneContested = company.Enemies.Any(e => e.Health > 0);
        // A per-thread scratch list avoids an allocation each tick. It is cleared before use and
        // again in the finally block, so no troop references outlive the call.
        List<TroopState>? patients = PatientScratch ??= [];
        patients.Clear();
        foreach (TroopState t in company.Troops)
            if (CanRecover(tick, company, t, foodStocked, laneContested)) patients.Add(t);
        if (patients.Count == 0) return;
        // Insertion sort by ordinal id makes the request order the same on every run, whatever the
        // order of the troop list.
        for (int i = 1; i < patients.Count; i++)
        {
            TroopState current = patients[i];
            int j = i - 1;
            for (; j >= 0 && StringComparer.Ordinal.Compare(patients[j].Id, current.Id) > 0; j--) patients[j + 1] = patients[j];
            patients[j + 1] = current;
        }
        List<Request> list = [];
        try {
        Requests(company, tick, tent, patients, list);
        } finally { patients.Clear(); }
        if (list.Count == 0) return;
        Apply(world, company, tick, attendant, attendance, perHealth, list);
    }

    [ThreadStatic] private static List<TroopState>? PatientScratch;

    private static TroopState? Attendant(CompanyState company, long tick) =>
        company.Troops.Where(t => EligibleAttendant(company, t) && t.Abilities.ActionReadyTick <= tick)
            .OrderBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();

    private static void Requests(CompanyState company, long tick, bool tent, List<TroopState> patients, List<Request> requests)
    {
        foreach (TroopState troop in patients)
        {
            // A non-finite health value would make the decimal conversion below throw, so such
            // troops are skipped.
            if (!double.IsFinite(troop.Health) || !double.IsFinite(troop.MaxHealth)) continue;
            decimal needed = (decimal)(troop.MaxHealth - troop.Health);
            decimal natural = Math.Min(needed, .03m * ValorSystem.RecoveryMultiplier(company, tick));
            // Tent care reaches troops that are off the lane or whose formation depth is under
            // HomeRadiusRows.
            bool takesCare = tent && (troop.Cell < 0 || FormationSystem.Depth(troop) < RecoveryContent.HomeRadiusRows);
            decimal passive = takesCare ? Math.Min(needed - natural, .05m) : 0;
            // Example: with 0.10 missing and a valor multiplier of 1, natural is 0.03, passive is
            // 0.05 and 0.02 is left for an attendant.
            decimal leftover = takesCare ? Math.Max(0, needed - natural - passive) : 0;
            requests.Add(new Request(troop, natural, passive, 0, leftover));
        }
    }

    private static void Apply(WorldState world, CompanyState company, long tick, TroopState? attendant, decimal attendanceRate, decimal medicalPerHealth, List<Request> requests)
    {
        decimal attendanceNeeded = requests.Sum(r => r.AttendanceCapacity);
        decimal attendanceBudget = Math.Min(attendanceRate, attendanceNeeded);
        // The attendant's rate is shared in proportion to leftover need. With a rate of 0.04 and
        // capacities of 0.02 and 0.06, the budget is 0.04 and the shares are 0.01 and 0.03.
        if (attendanceNeeded > 0 && attendanceBudget > 0)
            requests = requests.Select(r => r with { Attended = attendanceBudget * (r.AttendanceCapacity / attendanceNeeded) }).ToList();
        decimal medicalNeeded = requests.Sum(r => (r.Passive + r.Attended)) * medicalPerHealth;
        decimal medicalCoverage = Coverage(company, "medical", medicalNeeded);
        // Food is priced after medical coverage, so targeted healing that medical stock cannot pay
        // for asks for no food.
        decimal foodNeeded = requests.Sum(r => r.Natural + (r.Passive + r.Attended) * medicalCoverage) * RecoveryContent.FoodPerHealth;
        decimal foodCoverage = Coverage(company, "food", foodNeeded);
        decimal selectedFood = 0, selectedMedical = 0, selectedAttention = 0;
        foreach ((TroopState troop, decimal natural, decimal passive, decimal attended, _) in requests)
        {
            decimal targetedHealth = (passive + attended) * medicalCoverage;
            // A food shortfall scales every share, but a medical shortfall scales only the passive
            // and attended ones.
            decimal health = natural * foodCoverage + targetedHealth * foodCoverage;
            if (health <= 0) continue;
            troop.Health = Math.Min(troop.MaxHealth, troop.Health + (double)health);
            // Totals are taken before the MaxHealth cap, so healing clipped by the cap is still
            // paid for.
            selectedFood += health; selectedMedical += targetedHealth * foodCoverage; selectedAttention += attended * medicalCoverage * foodCoverage;
        }
        Spend(company, "food", selectedFood * RecoveryContent.FoodPerHealth); Spend(company, "medical", selectedMedical * medicalPerHealth);
        if (attendant is not null && selectedAttention > 0)
        {
            // Points are the fraction of the attendance rate that was actually delivered. A
            // positive selectedAttention implies the rate is above zero, so this division is safe.
            double points = (double)Math.Clamp(selectedAttention / attendanceRate, 0m, 1m);
            AbilityIntegration.Worked(world, attendant, points);
            EquipmentSystem.RecordUse(company.Equipment, attendant.Id, .1 * points, false, company, tick);
        }
    }

    private static decimal Coverage(CompanyState company, string resource, decimal required)
    {
        // A zero or negative requirement counts as fully covered.
        if (required <= 0) return 1;
        decimal stock = Math.Max(0, company.Depot.GetValueOrDefault(resource));
        if (stock >= required) return 1;
        const decimal scale = 1_000_000_000_000_000_000_000_000m;
        // The ratio is rounded down at 27 decimal places, so coverage never exceeds stock divided
        // by need.
        return Math.Floor(stock / required * scale) / scale;
    }

    private static void Spend(CompanyState company, string resource, decimal amount)
    {
        if (amount <= 0) return;
        // Spending is capped at stock, and a negative stock is treated as zero.
        decimal stock = Math.Max(0, company.Depot.GetValueOrDefault(resource)); decimal spent = Math.Min(stock, amount);
        company.Depot[resource] = stock - spent;
        // A recovery-protected reserve of the resource shrinks by the amount spent, never below
        // zero.
        if (company.RecoveryProtected.TryGetValue(resource, out decimal protectedAmount))
            company.RecoveryProtected[resource] = Math.Max(0, protectedAmount - spent);
    }
}
