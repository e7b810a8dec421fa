/*
 * Handles medical supplies for a company. Commands set a refill policy for a medic, or move doses
 * between the home depot and a medic's pack. Each tick, refill trips advance and new ones are sent
 * out. Execute checks and applies one command at once. Tick first empties the packs of dead or
 * deserted troops, then moves each trip through arrival and return, then starts at most one trip
 * per enabled policy. A trip takes doses from the depot when sent, gives the medic what fits on
 * arrival, and puts the rest back on return; protected doses are counted beside every total and
 * are moved first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TowerDefense.Content;

namespace TowerDefense.Domain;

/// <summary>
/// Per-company state: Policies is keyed by medic troop id, and Trips holds every refill run still
/// under way, including refuge runs.
/// </summary>
public class MedicalLogisticsState
{
    public Dictionary<string, MedicalRefillPolicy> Policies { get; set; } = [];
    public List<MedicalRefillTrip> Trips { get; set; } = [];
}

/// <summary>
/// Properties left out of the policy JSON keep these defaults, so a policy can be sent as just the
/// enabled flag.
/// </summary>
public class MedicalRefillPolicy
{
    public bool Enabled { get; set; }
    public decimal Threshold { get; set; } = MedicalLogisticsContent.RefillThreshold;
    public decimal Load { get; set; } = MedicalLogisticsContent.PackCapacity;
    public string Route { get; set; } = "road";
}

/// <summary>
/// Amount and ProtectedAmount shrink as doses are handed over; OriginalAmount stays fixed so effort
/// can be scaled by the share delivered.
/// </summary>
public class MedicalRefillTrip
{
    public string Id { get; set; } = "";
    public string RunnerId { get; set; } = "";
    public string MedicId { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal ProtectedAmount { get; set; }
    public decimal OriginalAmount { get; set; }
    public int Zone { get; set; }
    public long ArrivalTick { get; set; }
    public long ReturnTick { get; set; }
    public bool Delivered { get; set; }
    /// <summary>
    /// Set by HomeLost; a refuge trip never reaches the medic and waits until Restart gives it a
    /// ReturnTick.
    /// </summary>
    public bool Refuge { get; set; }
}

public static class MedicalLogisticsSystem
{
    public static bool Handles(string type) =>
        type is "load-medical" or "unload-medical" or "medical-refill-policy";

    /// <summary>
    /// A troop counts as busy while it is the runner of any trip, delivered or not, until the trip
    /// is removed on return.
    /// </summary>
    public static bool IsBusy(CompanyState company, string troopId) =>
        company.MedicalLogistics.Trips.Any(t => t.RunnerId == troopId);

    /// <summary>
    /// Returns an error message for the player, or null once the command has been applied.
    /// </summary>
    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        if (company.Phase == "Defeated")
        {
            return "Restart the company before issuing medical logistics orders.";
        }
        var medic = company.Troops.FirstOrDefault(t =>
            t.Id == command.TargetId && t.Alive && AbilityContent.IsCombatMedic(t.JobId) && t.TourUntilTick == 0);
        if (medic is null)
        {
            return "Select a living company Field medic outside national service.";
        }

        if (command.Type == "medical-refill-policy")
        {
            MedicalRefillPolicy? policy;
            try
            {
                // An empty or malformed Value throws JsonException, which is reported as a usage
                // error; the JSON literal null gives a null policy, which the next check rejects.
                policy = JsonSerializer.Deserialize<MedicalRefillPolicy>(command.Value ?? "", new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (JsonException)
            {
                return "Use a refill policy with enabled, threshold and load values.";
            }
            // Load must be strictly above Threshold, so a refill always has room to add something;
            // for example threshold 4 with load 4 is refused.
            if (policy is null || policy.Threshold < 0m || policy.Load <= policy.Threshold || policy.Load > MedicalLogisticsContent.PackCapacity)
            {
                return "Refill threshold must be nonnegative and below the target load; the load cannot exceed pack capacity.";
            }
            if (!TransportSystem.ValidRoute(policy.Route))
            {
                return "Refill route must be road or off-road.";
            }
            company.MedicalLogistics.Policies[medic.Id] = policy;
            return null;
        }
        if (command.Type is not ("load-medical" or "unload-medical"))
        {
            return "Unknown medical logistics command.";
        }
        // Manual loading happens only at home (zone 0) with the medic off the lane, the reverse of
        // Tick deliveries, which need the medic on a lane.
        if (company.Zone != 0 || medic.Cell >= 0 || medic.Assignment != "idle" || medic.TrainingJobId is not null ||
            medic.Progression.Course is not null || EquipmentSystem.IsBusy(company.Equipment, medic.Id) ||
            IsBusy(company, medic.Id) || medic.Abilities.ActionReadyTick > world.ElapsedTicks)
        {
            return "Pack handling requires an idle off-lane medic at the home depot, outside instruction and occupied work.";
        }
        // Only digits and a point are accepted, so signs, exponents and group separators fail
        // parsing; zero is rejected as well.
        if (!decimal.TryParse(command.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) ||
            amount <= 0m)
        {
            return "Enter a positive medical dose amount using invariant decimal notation.";
        }
        if (command.Type == "load-medical")
        {
            if (!HasTool(company, medic.Id, "medic-kit")) return "Loading requires a functional equipped medic kit.";
            if (amount > MedicalLogisticsContent.PackCapacity - medic.CarriedMedical)
            {
                return "The dose amount exceeds the medic's remaining pack capacity.";
            }
            if (amount > company.Depot.GetValueOrDefault("medical"))
            {
                return "Insufficient delivered medical supplies.";
            }
            // TakeDepot reports how many of the taken doses were protected, and the medic's
            // protected count grows by exactly that.
            var protectedTaken = TakeDepot(company, amount);
            medic.CarriedMedical += amount;
            medic.ProtectedCarriedMedical += protectedTaken;
        }
        else
        {
            if (amount > medic.CarriedMedical)
            {
                return "The medic is not carrying that many doses.";
            }
            // Protected doses go back first: unloading 3 from a pack of 5 with 4 protected returns
            // 3 protected, leaving 2 total and 1 protected.
            var protectedReturned = Math.Min(amount, medic.ProtectedCarriedMedical);
            medic.CarriedMedical -= amount;
            medic.ProtectedCarriedMedical -= protectedReturned;
            ReturnDepot(company, amount, protectedReturned);
        }
        medic.Abilities.LastActivityTick = world.ElapsedTicks;
        return null;
    }

    /// <summary>
    /// Trip handling runs in every phase, so runs already out still finish; only new dispatches are
    /// limited by phase further down.
    /// </summary>
    public static void Tick(WorldState world, CompanyState company)
    {
        // Doses held by dead or deserted troops are cleared, not returned to the depot.
        foreach (var troop in company.Troops)
        {
            if (!troop.Alive || troop.Deserted)
            {
                LoseCarried(troop);
            }
        }
        // Iterates over a copy because trips are removed from the list inside the loop.
        foreach (var trip in company.MedicalLogistics.Trips.ToArray())
        {
            var runner = company.Troops.FirstOrDefault(t => t.Id == trip.RunnerId && t.Alive);
            if (runner is null)
            {
                company.MedicalLogistics.Trips.Remove(trip);
                company.Revision++;
                continue;
            }
            // Delivered is set whether or not any doses were handed over, so arrival is processed
            // only once per trip.
            if (!trip.Delivered && world.ElapsedTicks >= trip.ArrivalTick)
            {
                if (trip.Refuge)
                {
                    // In refuge, only the unprotected part is moved to the exchange and the
                    // protected part is dropped; for example 10 carried with 4 protected adds 6.
                    var safeAmount = Math.Max(0m, trip.Amount - trip.ProtectedAmount);
                    company.Exchange["medical"] = company.Exchange.GetValueOrDefault("medical") + safeAmount;
                    trip.Amount = 0m;
                    trip.ProtectedAmount = 0m;
                }
                else
                {
                    // The medic must be on a lane in the trip's zone, outside training and
                    // courses, and holding a working medic kit; otherwise nothing is handed over
                    // and the whole load comes back.
                    var medic = company.Troops.FirstOrDefault(t =>
                        t.Id == trip.MedicId && t.Alive && AbilityContent.IsCombatMedic(t.JobId) && t.Cell >= 0 &&
                        t.TourUntilTick == 0 && t.TrainingJobId is null && t.Progression.Course is null);
                    if (company.Phase != "Defeated" && company.Zone == trip.Zone && medic is not null &&
                        HasTool(company, medic.Id, "medic-kit"))
                    {
                        // Hands over only what fits in the pack; with 3 slots free and 5 on the
                        // trip, 3 are delivered and 2 ride back to the depot.
                        var amount = Math.Min(trip.Amount, Math.Max(0m, MedicalLogisticsContent.PackCapacity - medic.CarriedMedical));
                        // Protected doses are handed over first, up to the amount delivered.
                        var protectedAmount = Math.Min(amount, trip.ProtectedAmount);
                        medic.CarriedMedical += amount;
                        medic.ProtectedCarriedMedical += protectedAmount;
                        trip.Amount -= amount;
                        trip.ProtectedAmount -= protectedAmount;
                        if (amount > 0m && trip.OriginalAmount > 0m)
                        {
                            // Effort scales with the share of the original load delivered: 3 of 6
                            // doses gives 75 work and 7.5 equipment use.
                            var worked = 150d * (double)Math.Min(1m, amount / trip.OriginalAmount);
                            AbilityIntegration.Worked(world, runner, worked);
                            EquipmentSystem.RecordUse(company.Equipment, runner.Id, worked / 10d, false, company, world.ElapsedTicks);
                        }
                    }
                }
                trip.Delivered = true;
                company.Revision++;
            }
            // Runs in the same tick as arrival if ReturnTick has already passed; refuge trips wait
            // at long.MaxValue until Restart sets a real tick.
            if (trip.Delivered && world.ElapsedTicks >= trip.ReturnTick)
            {
                // Undelivered remainder, protected part included, goes back to the depot; refuge
                // trips already emptied their load on arrival.
                if (!trip.Refuge) ReturnDepot(company, trip.Amount, trip.ProtectedAmount);
                trip.Amount = 0m;
                trip.ProtectedAmount = 0m;
                runner.Assignment = "idle";
                runner.Abilities.LastActivityTick = world.ElapsedTicks;
                company.MedicalLogistics.Trips.Remove(trip);
                company.Revision++;
            }
        }
        // New dispatches start only in Setup or Defending, after existing trips have been settled.
        if (company.Phase is not ("Setup" or "Defending")) return;
        // Ordinal key order fixes which medic gets the first free runner, whatever order the
        // dictionary returns.
        foreach (var entry in company.MedicalLogistics.Policies.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var policy = entry.Value;
            // A medic with an undelivered trip gets no second one, so refills do not stack while
            // one is on the way.
            if (!policy.Enabled || company.MedicalLogistics.Trips.Any(t => t.MedicId == entry.Key && !t.Delivered)) continue;
            var medic = company.Troops.FirstOrDefault(t =>
                t.Id == entry.Key && t.Alive && AbilityContent.IsCombatMedic(t.JobId) && t.Cell >= 0 &&
                t.TourUntilTick == 0 && t.TrainingJobId is null && t.Progression.Course is null);
            // A refill is sent only once the pack has dropped to the threshold or below.
            if (medic is null || medic.CarriedMedical > policy.Threshold || !HasTool(company, medic.Id, "medic-kit")) continue;
            // Amount is the smallest of the room up to the load target, the depot stock and what a
            // runner can carry by weight; for example load 10 with 2 carried and 5 in the depot
            // sends 5 if the weight limit is higher.
            var amount = Math.Min(Math.Min(policy.Load, MedicalLogisticsContent.PackCapacity) - medic.CarriedMedical,
                Math.Min(company.Depot.GetValueOrDefault("medical"),
                    GameContent.RunnerCarryWeight / GameContent.ResourceWeights["medical"]));
            if (amount <= 0m) continue;
            // Picks the lowest-id idle runner that is off-lane, free of shipments, equipment work
            // and other trips, and holds a working carrying frame.
            var runner = company.Troops
                .Where(t => t.Alive && t.JobId == "supply-runner" && t.Cell < 0 && t.Assignment == "idle" &&
                    t.TourUntilTick == 0 && t.TrainingJobId is null && t.Progression.Course is null &&
                    t.Abilities.ActionReadyTick <= world.ElapsedTicks && !company.Shipments.Any(s => s.RunnerId == t.Id) &&
                    !EquipmentSystem.IsBusy(company.Equipment, t.Id) && !IsBusy(company, t.Id) &&
                    HasTool(company, t.Id, "carrying-frame"))
                .OrderBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
            // The runner choice does not depend on the policy, so if none is free now no later
            // policy can get one either.
            if (runner is null) break;
            var protectedTaken = TakeDepot(company, amount);
            var trip = new MedicalRefillTrip
            {
                Id = $"medical-trip-{world.NextEntityId++}",
                RunnerId = runner.Id,
                MedicId = medic.Id,
                Zone = company.Zone,
                Amount = amount,
                ProtectedAmount = protectedTaken,
                OriginalAmount = amount,
                ArrivalTick = world.ElapsedTicks + MedicalLogisticsContent.DeliveryTicks,
                ReturnTick = world.ElapsedTicks + MedicalLogisticsContent.DeliveryTicks + MedicalLogisticsContent.ReturnTicks
            };
            company.MedicalLogistics.Trips.Add(trip);
            // Zone 0 is the home depot; only trips to other zones are handed to the transport
            // system with the policy's route.
            if (company.Zone > 0) TransportSystem.BeginMedical(world, company, trip, policy.Route);
            runner.Assignment = "medical-transit";
            runner.Abilities.LastActivityTick = world.ElapsedTicks;
            company.Revision++;
        }
    }

    /// <summary>
    /// Clears the pack without returning anything to the depot.
    /// </summary>
    public static void LoseCarried(TroopState troop)
    {
        troop.CarriedMedical = 0m;
        troop.ProtectedCarriedMedical = 0m;
    }

    /// <summary>
    /// Removes the trips outright; their doses are not returned to the depot.
    /// </summary>
    public static void LoseCarrier(CompanyState company, string troopId) =>
        company.MedicalLogistics.Trips.RemoveAll(t => t.RunnerId == troopId);

    /// <summary>
    /// Trips whose runner is dead are dropped; all others become refuge trips, and their
    /// undelivered flag makes Tick run the arrival step again in its refuge branch.
    /// </summary>
    public static void HomeLost(WorldState world, CompanyState company)
    {
        foreach (var trip in company.MedicalLogistics.Trips.ToArray())
        {
            var runner = company.Troops.FirstOrDefault(t => t.Id == trip.RunnerId && t.Alive);
            if (runner is null)
            {
                company.MedicalLogistics.Trips.Remove(trip);
                continue;
            }
            trip.Refuge = true;
            trip.Delivered = false;
            trip.ArrivalTick = world.ElapsedTicks + 300;
            // Holds the runner out indefinitely; Restart is the only place here that sets a finite
            // return tick.
            trip.ReturnTick = long.MaxValue;
            runner.Assignment = "medical-refuge";
            runner.Abilities.LastActivityTick = world.ElapsedTicks;
        }
    }

    /// <summary>
    /// Drops policies for troops that are no longer living combat medics, then schedules the return
    /// of refuge runners.
    /// </summary>
    public static void Restart(WorldState world, CompanyState company)
    {
        foreach (var troopId in company.MedicalLogistics.Policies.Keys.Where(id =>
            !company.Troops.Any(t => t.Id == id && t.Alive && AbilityContent.IsCombatMedic(t.JobId))).ToArray())
        {
            company.MedicalLogistics.Policies.Remove(troopId);
        }
        foreach (var trip in company.MedicalLogistics.Trips.Where(t => t.Refuge))
        {
            // A runner still travelling returns ReturnTicks after its arrival, one that has
            // already arrived returns ReturnTicks from now.
            trip.ReturnTick = Math.Max(world.ElapsedTicks, trip.ArrivalTick) + MedicalLogisticsContent.ReturnTicks;
        }
    }

    /// <summary>
    /// Counts only a working item of the given template held in the troop's main hand and owned by
    /// this company.
    /// </summary>
    private static bool HasTool(CompanyState company, string troopId, string template) =>
        company.Equipment.Items.Any(i => i.OwnerId == company.Id && i.Location == "Troop" &&
            i.TroopId == troopId && i.Slot == "main-hand" && i.TemplateId == template && i.Functional);

    private static decimal TakeDepot(CompanyState company, decimal amount)
    {
        // Protected stock is drawn first, up to the amount taken; with 5 taken and 3 protected, 3
        // count as protected.
        var protectedTaken = Math.Min(amount, company.RecoveryProtected.GetValueOrDefault("medical"));
        company.Depot["medical"] = company.Depot.GetValueOrDefault("medical") - amount;
        company.RecoveryProtected["medical"] = company.RecoveryProtected.GetValueOrDefault("medical") - protectedTaken;
        return protectedTaken;
    }

    /// <summary>
    /// Adds the doses back together with their protected share, the reverse of TakeDepot.
    /// </summary>
    private static void ReturnDepot(CompanyState company, decimal amount, decimal protectedAmount)
    {
        company.Depot["medical"] = company.Depot.GetValueOrDefault("medical") + amount;
        company.RecoveryProtected["medical"] = company.RecoveryProtected.GetValueOrDefault("medical") + protectedAmount;
    }
}
