/*
 * Runs a fixed-step tower-defense simulation in which every company in one world is updated on the
 * same clock. Orders enter through Execute, which replays the stored receipt for a repeated
 * command id, checks the company's revision and passes the order to Apply; there, feature systems
 * claim command types before the built-in switch cases. Advance turns wall time into 100 ms ticks,
 * and each Step updates every company in turn (timers, shipments, subsystem ticks, economy, waves
 * and lane combat) before stepping the world-wide national battle. Combat serves home lanes,
 * evacuated old camps and national sectors alike, since each of them is a CompanyState. Resource
 * changes go through Has, Add and Spend, and Spend also shrinks the fallback reserve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static partial class GameSimulation
{
    /// <summary>
    /// The five resource keys that exchanges, fresh sector depots and the home-breach reset work
    /// over. Deposit, collect and list accept only these names, and list also excludes gold.
    /// </summary>
    static readonly string[] Resources = ["food", "gold", "timber", "iron", "medical"];
    /// <summary>
    /// Shared empty list that Combat uses as its starting engaged set, so ticks without contact
    /// allocate nothing. Combat swaps in a fresh list before its first Add, so this instance stays
    /// empty.
    /// </summary>
    static readonly List<EnemyState> NoContact = [];
    /// <summary>
    /// Per-thread reusable buffer for Economy's producer list. Because it is thread-static,
    /// simulations running on different threads never share it, and Economy clears it before and
    /// after each use.
    /// </summary>
    [ThreadStatic] static List<TroopState>? ProducerScratch;
    /// <summary>
    /// Ten ticks make one simulated second, so the wave interval of 1800 ticks is three minutes,
    /// matching the wave announcement text.
    /// </summary>
    public const int TicksPerSecond = 10, WaveIntervalTicks = 1800;
    /// <summary>
    /// Base length of a free introductory course: 3000 ticks, or five minutes, before
    /// ValorSystem.TrainingTicks adjusts it.
    /// </summary>
    public const int IntroTrainingTicks = 3000;
    /// <summary>
    /// Setup after capturing a zone: 6000 ticks, or ten minutes, unless Start Defense ends it
    /// sooner.
    /// </summary>
    public const int CaptureSetupTicks = 6000;
    /// <summary>
    /// Base length of a paid ordinary course: 12000 ticks, or twenty minutes, before
    /// ValorSystem.TrainingTicks adjusts it.
    /// </summary>
    public const int OrdinaryTrainingTicks = 12000;
    /// <summary>
    /// A candidate refill check runs every 6000 ticks (ten minutes) and adds at most one candidate
    /// each time.
    /// </summary>
    public const int CandidateRefillTicks = 6000;
    /// <summary>
    /// Upper bound on stored command receipts per company. Once it is exceeded, RecordReceipt drops
    /// the oldest, and a reused id that has been dropped is treated as new.
    /// </summary>
    public const int RetainedCommandReceipts = 1024;
    public static WorldState CreateWorld() => new();

    /// <summary>
    /// Founds a company with a validated id and name, the starter depot, a zeroed exchange, ten
    /// intro-eligible recruits, equipment and four candidates, then registers it. Every setup call
    /// runs before the company enters world.Companies, so a failure in any of them leaves it
    /// unregistered.
    /// </summary>
    public static CompanyState CreateCompany(WorldState world, string id, string name)
    {
        // The length limit applies to the trimmed name, so " Guard " counts as five characters.
        // Ids or names made only of whitespace are rejected.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) || name.Trim().Length > 40)
            throw new ArgumentException("Company id and a name of 1–40 characters required.");
        // Ids are world keys and become the prefix of troop ids, so a duplicate is refused rather
        // than overwritten.
        if (world.Companies.ContainsKey(id))
            throw new InvalidOperationException("Company already exists.");
        var company = new CompanyState
        {
            Id = id,
            Name = name.Trim(),
            Depot = new(BalanceContent.StarterDepot),
            Exchange = Resources.ToDictionary(x => x, _ => 0m),
            Facilities = ["depot", "training-area"]
        };
        var names = new[] { "Mara", "Osric", "Bryn", "Elin", "Tomas", "Nessa", "Garrick", "Fenna", "Hale", "Wren" };
        // Troop ids run "<id>-troop-1" to "-10". Indices 0–3 become Military and 4–9 Economic, so
        // every company starts with four military and six economic recruits.
        for (var i = 0; i < 10; i++)
            company.Troops.Add(new()
            {
                Id = $"{id}-troop-{i + 1}",
                OwnerCompanyId = id,
                Name = names[i],
                Career = i < 4 ? "Military" : "Economic",
                IntroEligible = true
            });
        // Runs after the roster is filled, so the ten recruits are already in company.Troops when
        // equipment is bootstrapped.
        EquipmentSystem.Bootstrap(world, company, company.Equipment);
        // Adds two military and then two economic candidates. Each Candidate call consumes a world
        // entity id, which keeps candidate ids unique across companies.
        for (var i = 0; i < 4; i++)
            company.Candidates.Add(Candidate(world, i < 2 ? "Military" : "Economic"));
        // The first refill check comes one refill interval after founding, measured on the world
        // clock.
        company.NextCandidateTick = world.ElapsedTicks + CandidateRefillTicks;
        EvacuationSystem.OnFounded(world, company);
        // Dictionary.Add would throw on a duplicate key, but the ContainsKey check above already
        // turned that case into a clearer error.
        world.Companies.Add(id, company);
        EventLog.Log(world, company, "Company founded. Train your recruits, build home works, then start defense.");
        return company;
    }

    /// <summary>
    /// Single entry point for player orders. An unknown company or a malformed id fails without a
    /// receipt. Every other command is either replayed from an earlier receipt or evaluated and
    /// recorded, so resending the same id with the same payload returns the identical result
    /// without applying the order twice.
    /// </summary>
    public static CommandResult Execute(WorldState world, string companyId, GameCommand command)
    {
        if (!world.Companies.TryGetValue(companyId, out var c)) return new(false, "Company not found.", 0);
        if (string.IsNullOrWhiteSpace(command.Id) || command.Id.Length > 128)
            return new(false, "A command id of 1–128 characters is required.", c.Revision);
        var previous = Receipt(c, command);
        if (previous is not null) return previous;
        // Commands must carry the revision they were built against, and a mismatch fails unless
        // ReportSystem exempts the type. On success the revision is pre-incremented, so the result
        // reports the new value: expecting 7 at revision 7 succeeds with revision 8, and that
        // client's next command must expect 8. Failures report the unchanged revision.
        var result = command.ExpectedRevision != c.Revision && !ReportSystem.RevisionExempt(command.Type)
            ? new CommandResult(false, "State changed. Refresh and retry with a new command id.", c.Revision)
            : Apply(world, c, command) is { } error ? new CommandResult(false, error, c.Revision)
            : new CommandResult(true, "Order accepted.", ++c.Revision);
        // Stale-revision and rejected results are recorded too, which is why the stale message
        // asks for a new command id: retrying the same id only replays the failure.
        RecordReceipt(c, command, result);
        return result;
    }

    /// <summary>
    /// Looks up the earlier result for this command id. The stored payload must equal the new one
    /// under GameCommand's equality. Otherwise a failure carrying the current revision is returned,
    /// and Execute passes it back without recording it, so the original receipt stays intact.
    /// </summary>
    public static CommandResult? Receipt(CompanyState c, GameCommand command)
    {
        if (!c.CommandResults.TryGetValue(command.Id, out var previous)) return null;
        return c.AcceptedCommandPayloads.GetValueOrDefault(command.Id) == command ? previous
            : new(false, "Command id was already used with a different payload.", c.Revision);
    }

    static void RecordReceipt(CompanyState c, GameCommand command, CommandResult result)
    {
        // CommandReceiptOrder must hold exactly the keys of CommandResults, oldest first. If the
        // counts disagree, the order is rebuilt: result keys missing from the order go to the
        // front, so they are pruned first, followed by the old order with ids that no longer have
        // a result dropped.
        if (c.CommandReceiptOrder.Count != c.CommandResults.Count)
            c.CommandReceiptOrder = [.. c.CommandResults.Keys.Except(c.CommandReceiptOrder), .. c.CommandReceiptOrder.Where(c.CommandResults.ContainsKey)];
        // Dictionary.Add throws on a duplicate key, but Execute only reaches this point after
        // Receipt found no entry for the id.
        c.CommandResults.Add(command.Id, result);
        c.AcceptedCommandPayloads.Add(command.Id, command);
        c.CommandReceiptOrder.Add(command.Id);
        // Example: with 1025 ids after adding, pruneCount is 1, and the oldest id loses both its
        // result and its stored payload, keeping all three collections in step.
        var pruneCount = c.CommandReceiptOrder.Count - RetainedCommandReceipts;
        if (pruneCount <= 0) return;
        foreach (var id in c.CommandReceiptOrder.Take(pruneCount))
        {
            c.CommandResults.Remove(id);
            c.AcceptedCommandPayloads.Remove(id);
        }
        c.CommandReceiptOrder.RemoveRange(0, pruneCount);
    }

    /// <summary>
    /// Dispatches one command and returns null on success or an error message. Order matters:
    /// report acknowledgement bypasses every gate, evacuation and withdrawal rejections run before
    /// the systems they guard, and each Handles check claims its types before later systems see
    /// them. FinalStandSystem rejections therefore affect only formation commands and the cases in
    /// the switch below.
    /// </summary>
    static string? Apply(WorldState w, CompanyState c, GameCommand cmd)
    {
        if (cmd.Type == "acknowledge-report") return ReportSystem.Acknowledge(w, c, cmd.Value);
        if (EvacuationSystem.Rejects(w, c, cmd) is { } withdrawing) return withdrawing;
        if (EvacuationSystem.Handles(cmd.Type)) return EvacuationSystem.Execute(w, c, cmd);
        if (CompanionSystem.RejectsNonPerson(c, cmd) is { } nonPerson) return nonPerson;
        if (WithdrawalSystem.Rejects(c, cmd) is { } aftermath) return aftermath;
        if (WithdrawalSystem.Handles(cmd.Type)) return WithdrawalSystem.Execute(w, c, cmd);
        if (CompanionSystem.Handles(cmd.Type)) return CompanionSystem.Execute(w, c, cmd);
        if (EquipmentMarketSystem.Handles(cmd.Type)) return EquipmentMarketSystem.Execute(w, c, cmd);
        if (MedicalLogisticsSystem.Handles(cmd.Type)) return MedicalLogisticsSystem.Execute(w, c, cmd);
        if (ConstructionSystem.Handles(cmd.Type)) return ConstructionSystem.Execute(w, c, cmd);
        if (AbilitySystem.Handles(cmd.Type)) return AbilitySystem.Execute(w, c, cmd);
        if (ProgressionSystem.Handles(cmd.Type)) return ProgressionSystem.Execute(w, c, cmd);
        if (EquipmentSystem.Handles(cmd.Type)) return EquipmentSystem.Execute(w, c, c.Equipment, cmd);
        if (ValorSystem.Handles(cmd.Type)) return ValorSystem.Execute(w, c, cmd);
        if (TransportSystem.Handles(cmd.Type)) return TransportSystem.Execute(w, c, cmd);
        if (NationalSystem.Handles(cmd.Type)) return NationalSystem.Execute(w, c, cmd);
        if (FinalStandSystem.Rejects(c, cmd.Type) is { } finalStanding) return finalStanding;
        if (FormationSystem.Handles(cmd.Type)) return FormationSystem.Execute(w, c, cmd);
        // Null when the command has no target id or names no troop of this company; each case
        // below checks for null itself.
        var targetedTroop = c.Troops.FirstOrDefault(x => x.Id == cmd.TargetId);
        // Instruction and construction are deliberate commitments; later actions
        // must not silently interrupt or merge with unrelated work.
        if (targetedTroop is not null && AbilityIntegration.Busy(targetedTroop) &&
            cmd.Type is "train" or "deploy" or "assign" or "enroll")
            return "This troop is occupied by instruction, teaching or construction. Pause its work first.";

        switch (cmd.Type)
        {
            // Introductory courses are free and allowed in any phase except Defeated. Ordinary
            // courses need defense to have started, a free instruction seat and twenty gold. Only
            // rank-1 jobs of the recruit's own career are accepted, and only for an untrained
            // troop that is neither deployed nor on tour.
            case "train":
                if (c.Phase == "Defeated") return "Restart the defeated company before training.";
                var trained = targetedTroop;
                if (trained is null || !trained.Alive) return "Select a living recruit.";
                if (!GameContent.Jobs.TryGetValue(cmd.Value ?? "", out var job)) return "Unknown job.";
                if (!AbilityContent.Jobs.TryGetValue(job.Id, out var jobClass) || jobClass.Rank != 1)
                    return "Advanced jobs require a qualified promotion course.";
                if (trained.JobId != "recruit" || trained.TrainingJobId is not null)
                    return "This introductory course is for untrained recruits only.";
                if (trained.Career != job.Career) return "Job does not match this recruit's career.";
                if (CompanionSystem.TrainBlock(trained, job.Id) is { } companionTraining) return companionTraining;
                if (trained.Cell >= 0 || trained.TourUntilTick > 0) return "Withdraw this troop before training.";
                if (!trained.IntroEligible)
                {
                    if (c.Phase == "Preparation")
                        return "Paid ordinary instruction begins when defense starts; only introductory courses run during preparation.";
                    // Seats are counted as living troops that are either on a progression course
                    // or in ordinary job training; introductory trainees never take a seat. With
                    // three seats and three such troops, a fourth ordinary course is refused.
                    if (c.Troops.Count(x => x.Alive && (x.Progression.Course is not null || x.TrainingJobId is not null && !x.IntroEligible)) >= ValorSystem.InstructionSeats(c))
                        return $"All {ValorSystem.InstructionSeats(c)} ordinary training seats are occupied.";
                    if (!Has(c.Depot, "gold", 20)) return "An ordinary job course costs twenty gold.";
                    // Uses Spend rather than Add, so the fee also eats into any fallback-protected
                    // gold.
                    Spend(c, "gold", 20);
                }
                // Setting TrainingJobId marks the troop as training for later checks and lets Step
                // complete the course once TrainingUntilTick passes. The troop stays a recruit
                // until then.
                trained.TrainingJobId = job.Id;
                trained.TrainingUntilTick = w.ElapsedTicks + ValorSystem.TrainingTicks(
                    c, w.ElapsedTicks,
                    trained.IntroEligible ? IntroTrainingTicks : OrdinaryTrainingTicks);
                trained.Assignment = "training";
                EventLog.Log(w, c, $"{trained.Name} began {(trained.IntroEligible ? "free five-minute introductory" : "paid twenty-minute")} {job.Name} training.", "Info", EventSubject.Troop(trained.Id));
                break;
            // A hired troop takes the candidate's career, trait and potential but, unlike founders
            // and restart troops, IntroEligible is not set, so it keeps its default value.
            case "hire":
                if (c.Phase == "Defeated") return "Restart the defeated company before hiring.";
                var candidate = c.Candidates.FirstOrDefault(x => x.Id == cmd.TargetId);
                if (candidate is null) return "That candidate is no longer available.";
                // Hiring pays from home depot gold through Spend, so the cost also reduces
                // fallback-protected gold.
                if (!Has(c.Depot, "gold", candidate.Cost)) return "Insufficient home gold for recruitment.";
                Spend(c, "gold", candidate.Cost);
                c.Candidates.Remove(candidate);
                c.Troops.Add(new()
                {
                    Id = $"{c.Id}-hire-{w.NextEntityId++}",
                    OwnerCompanyId = c.Id,
                    Name = candidate.Name,
                    Career = candidate.Career,
                    Trait = candidate.Trait,
                    Potential = candidate.Potential
                });
                EventLog.Log(w, c, $"Hired {candidate.Name}, an untrained {candidate.Career.ToLowerInvariant()} recruit.");
                break;
            // Rebuilds a defeated company as a fallback settlement. Troops that are away (on tour,
            // running shipments or equipment deliveries, on medical trips or travelling with
            // transport) survive, and all others are discharged. Territory, combat, formation,
            // final stand, medical batches and construction are reset, while the exchange and the
            // troops that are away carry over.
            case "restart":
                if (c.Phase != "Defeated") return "Only a defeated company can request a fallback restart.";
                // The incremented generation goes into the new troops' ids, so they never collide
                // with ids from earlier generations.
                c.Generation++;
                // The entire fallback discharge is atomic and includes passengers
                // and road cargo already present in the old residue. No in-flight
                // route service may reference a removed dependant.
                c.Troops.RemoveAll(x => x.TourUntilTick == 0 &&
                    !c.Shipments.Any(s => s.RunnerId == x.Id) && !c.Equipment.Deliveries.Any(d => d.RunnerId == x.Id) &&
                    !MedicalLogisticsSystem.IsBusy(c, x.Id) && !TransportSystem.IsTraveling(c, x.Id));
                c.Enemies.Clear(); c.Zone = 0; c.Wave = 0; c.Qualified = false; c.Phase = "Preparation"; c.SetupUntilTick = 0; c.NextWaveTick = 0;
                c.ClearedZones.Clear(); c.PendingFinalAssaults.Clear(); c.Formation = new();
                c.FinalStand = new();
                c.MedicalWork.Batches.Clear();
                TerritorySystem.Reset(c);
                WithdrawalSystem.Reset(c);
                c.Construction.Projects.Clear();
                // Returning trips belong to the capital company, not the fallback settlement.
                foreach (var shipment in c.Shipments)
                {
                    shipment.StrandedAtExchange = false;
                    // Undelivered cargo now lands in the exchange whatever its original
                    // destination. Clearing the stranded flag means delivery no longer parks the
                    // runner as an exchange refugee.
                    shipment.ToExchange = true;
                    // Runners head back 30 seconds after the later of now and their arrival.
                    // Arrival at tick 1000 with now at 800 gives ReturnTick 1300; arrival at 500
                    // with now at 800 gives 1100.
                    shipment.ReturnTick = Math.Max(w.ElapsedTicks, shipment.ArrivalTick) + 300;
                    var returning = c.Troops.FirstOrDefault(x => x.Id == shipment.RunnerId);
                    if (returning is { Alive: true })
                        returning.Assignment = shipment.Delivered ? "exchange-return" : "exchange-transit";
                }
                // Departure consumes fallback-home facilities and resources,
                // never the custodians' exchange holdings or committed men.
                c.Facilities = ["depot", "training-area"];
                c.Depot = new(BalanceContent.FallbackDepot);
                // The fallback depot is copied into RecoveryProtected. Deposit refuses to export
                // below this floor, and Spend lowers the floor as the supplies are used, so only
                // income or production beyond it can leave home.
                c.RecoveryProtected = new(c.Depot);
                // Uses the same roster as founding, but the ids carry the generation: generation 2
                // yields ids like "<id>-generation-2-troop-1".
                var names = new[] { "Mara", "Osric", "Bryn", "Elin", "Tomas", "Nessa", "Garrick", "Fenna", "Hale", "Wren" };
                for (var i = 0; i < 10; i++)
                    c.Troops.Add(new()
                    {
                        Id = $"{c.Id}-generation-{c.Generation}-troop-{i + 1}",
                        OwnerCompanyId = c.Id,
                        Name = names[i],
                        Career = i < 4 ? "Military" : "Economic",
                        IntroEligible = true
                    });
                EquipmentSystem.Restart(w, c, c.Equipment);
                MedicalLogisticsSystem.Restart(w, c);
                TransportSystem.Restart(w, c);
                ValorSystem.OnRestart(w, c);
                EventLog.Log(w, c, "Fallback company founded. Legacy, exchange holdings and committed national troops remain. Recovery supplies support home use and cannot be exported.");
                break;
            case "deploy":
                return FormationSystem.Deploy(w, c, targetedTroop, cmd.Value);
            case "assign":
                // Only a trained economic troop can be assigned, and not while it is retraining,
                // carrying a shipment or crafting.
                if (targetedTroop is null || !targetedTroop.Alive || targetedTroop.Career != "Economic" || targetedTroop.JobId == "recruit" || targetedTroop.TrainingJobId is not null)
                    return "Select a trained economic troop.";
                if (c.Shipments.Any(x => x.RunnerId == targetedTroop.Id) || EquipmentSystem.IsBusy(c.Equipment, targetedTroop.Id))
                    return "This troop must finish its current transport or crafting order before reassignment.";
                // Each job maps to one worksite. A job that is not listed maps to "idle", so such
                // a troop can only be set idle.
                var worksite = targetedTroop.JobId switch
                {
                    "farmer" => "food", "lumberjack" => "timber", "miner" => "iron",
                    "medical-supplier" => "medical", "medical-attendant" => "recovery",
                    "repair-artisan" => "repair", _ => "idle"
                };
                // Example: a miner may be assigned "iron" or "idle"; asking for "timber" returns
                // "This job supports iron."
                if (cmd.Value != worksite && cmd.Value != "idle")
                    return $"This job supports {worksite}.";
                // Food plots take BalanceContent.FoodPlotSeats workers, every other worksite takes
                // one, and "idle" is unlimited. The count excludes the troop itself, so resending
                // its current assignment never trips the limit.
                var capacity = cmd.Value switch { "food" => BalanceContent.FoodPlotSeats, "timber" or "iron" or "medical" or "recovery" or "repair" => 1, _ => int.MaxValue };
                if (cmd.Value != "idle" && c.Troops.Count(x => x.Id != targetedTroop.Id && x.Alive && x.Assignment == cmd.Value) >= capacity)
                    return $"The {cmd.Value} worksite has capacity for {capacity} worker{(capacity == 1 ? "" : "s")}.";
                // Only a real change resets the activity clock, so repeating the same assignment
                // does not count as fresh activity.
                if (targetedTroop.Assignment != cmd.Value)
                    targetedTroop.Abilities.LastActivityTick = w.ElapsedTicks;
                targetedTroop.Assignment = cmd.Value;
                break;
            // Allowed from Preparation, or to cut Setup short. NextWaveTick is set to now, so the
            // first wave spawns on the next tick Step processes for this company.
            case "start-defense":
                if (c.Phase is not ("Preparation" or "Setup"))
                    return "Defense is already running or company is defeated.";
                // Cell >= 0 marks a deployed troop, and at least one living deployed troop is
                // required.
                if (!c.Troops.Any(x => x.Alive && x.Cell >= 0)) return "Deploy at least one trained troop.";
                c.Phase = "Defending"; c.SetupUntilTick = 0; c.NextWaveTick = w.ElapsedTicks;
                EventLog.Log(w, c, "Defense started. Production and ordinary upkeep are now active.");
                break;
            case "advance":
                // Advancing needs qualification for the current zone, an empty lane and no
                // diverted transport; TerritorySystem may still block it at the frontier.
                if (c.Phase != "Defending" || !c.Qualified || c.Enemies.Count > 0 || TransportSystem.HasDiverted(c)) return "Clear the qualified current zone before advancing.";
                if (TerritorySystem.AdvanceBlock(w, c) is { } frontierBlocked) return frontierBlocked;
                // The cleared zone is recorded before moving on. The new zone starts a ten-minute
                // setup with the wave counter at zero and the first wave due when setup ends.
                // Qualified carries over only if the new zone had already been cleared earlier.
                c.ClearedZones.Add(c.Zone); c.Zone++; ValorSystem.OnZoneReached(c); c.Phase = "Setup"; c.SetupUntilTick = w.ElapsedTicks + CaptureSetupTicks;
                c.Qualified = c.ClearedZones.Contains(c.Zone); c.Wave = 0; c.NextWaveTick = c.SetupUntilTick;
                // The capture ceremony is reconstitution, not another path for skills to soak health.
                foreach (var troop in c.Troops.Where(x => x.Alive && x.TourUntilTick == 0)) troop.Abilities.LastActivityTick = w.ElapsedTicks;
                // A non-null result marks a recapture. Its Cause is worked into the message, and
                // beyond the national limit the overrun note is added.
                var displaced = TerritorySystem.OnCaptured(w, c);
                var verb = displaced is null ? "Captured" : $"Recaptured {displaced.Cause.ToLowerInvariant()}";
                var overrun = displaced is not null && c.Zone > TerritorySystem.NationalLimit(w, c)
                    ? " inside its overrun recapture window, beyond the national frontier" : "";
                EventLog.Log(w, c, $"{verb} zone {c.Zone}{overrun}{(c.Qualified ? "; its earlier qualification remains" : "")}. Ten minutes of setup; Start Defense can end setup early.", "Territory", EventSubject.Zone(c.Zone));
                break;
            case "retreat":
                return WithdrawalSystem.Retreat(w, c, cmd.Value);
            // Moves goods between the home depot and the exchange by runner, only once defense has
            // begun. The value is "resource:amount", e.g. "iron:10". The idle trained runner with
            // the lowest id is picked. The goods leave the origin at once, arrive after 300 ticks
            // (30 s), and the runner is free again after 600 ticks (60 s).
            case "deposit": case "collect":
                if (c.Phase is "Preparation" or "Defeated") return "Exchange transport starts with defense.";
                var parts = (cmd.Value ?? "").Split(':');
                if (parts.Length != 2 || !Resources.Contains(parts[0]) || !Positive(parts[1], out var amount)) return "Use resource:positiveAmount.";
                // Ordinal id ordering makes the choice deterministic when several runners are
                // free.
                var runner = c.Troops.Where(x => x.Alive && x.JobId == "supply-runner" && x.TrainingJobId is null && !AbilityIntegration.Busy(x) &&
                        !c.Shipments.Any(s => s.RunnerId == x.Id) && !EquipmentSystem.IsBusy(c.Equipment, x.Id) &&
                        !MedicalLogisticsSystem.IsBusy(c, x.Id))
                    .OrderBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
                if (runner is null) return "An available trained supply runner is required; busy runners return sixty seconds after departure.";
                // Weight is the amount times the resource's unit weight. If a resource weighed 2
                // per unit, 30 units would weigh 60 and be refused, while 25 units would just fit
                // a limit of 50.
                var carried = amount * GameContent.ResourceWeights[parts[0]];
                if (carried > GameContent.RunnerCarryWeight)
                    return $"Shipment weighs {carried:0.##}; one supply runner carries at most 50 weight. Split this shipment.";
                var origin = cmd.Type == "deposit" ? c.Depot : c.Exchange;
                if (!Has(origin, parts[0], amount)) return "Insufficient goods at the origin.";
                // Deposits may only export what exceeds the fallback reserve: with 40 food at home
                // and 30 protected, at most 10 can be deposited.
                if (cmd.Type == "deposit" && origin.GetValueOrDefault(parts[0]) - c.RecoveryProtected.GetValueOrDefault(parts[0]) < amount)
                    return "Fallback recovery supplies are reserved for home use; only earned or produced excess can be exported.";
                Add(origin, parts[0], -amount); runner.Assignment = "exchange-transit";
                c.Shipments.Add(new() { RunnerId = runner.Id, Resource = parts[0], Amount = amount, ToExchange = cmd.Type == "deposit", ArrivalTick = w.ElapsedTicks + 300, ReturnTick = w.ElapsedTicks + 600 });
                EventLog.Log(w, c, $"{runner.Name} departed with {amount} {parts[0]} ({carried:0.##} weight); cargo arrives in thirty seconds and runner returns in sixty.", "Info", EventSubject.Troop(runner.Id));
                break;
            // Lists exchange goods for sale as "resource:amount:unitPrice", e.g. "iron:5:2.5".
            // Gold cannot be listed, and amount and price are each capped at one million. The
            // goods leave the seller's exchange immediately and wait in the listing until bought.
            case "list":
                if (c.Phase is "Preparation" or "Defeated") return "Trading starts with defense.";
                var sale = (cmd.Value ?? "").Split(':');
                if (sale.Length != 3 || !Resources.Contains(sale[0]) || sale[0] == "gold" || !Positive(sale[1], out var volume) || !Positive(sale[2], out var price) || volume > 1_000_000 || price > 1_000_000)
                    return "Use resource:positiveAmount:positiveUnitPrice.";
                if (!Has(c.Exchange, sale[0], volume)) return "Deposit the offered goods at the exchange first.";
                Add(c.Exchange, sale[0], -volume);
                w.Market.Add(new() { Id = $"listing-{w.NextEntityId++}", SellerId = c.Id, Resource = sale[0], Amount = volume, UnitPrice = price });
                break;
            // Buying settles at once between exchange balances. The buyer pays amount times unit
            // price and receives the goods, and the seller receives 95%, floored to the cent.
            // Example: 10 units at 3.33 cost 33.30, and the seller's 31.635 is floored to 31.63.
            // The listing stays in the market, marked with its buyer.
            case "buy":
                if (c.Phase is "Preparation" or "Defeated") return "Trading starts with defense.";
                var listing = w.Market.FirstOrDefault(x => x.Id == cmd.TargetId);
                if (listing is null || listing.BuyerId is not null) return "Listing is no longer available.";
                if (listing.SellerId == c.Id) return "Cannot buy your own listing.";
                var totalPrice = listing.Amount * listing.UnitPrice;
                if (!Has(c.Exchange, "gold", totalPrice)) return "Deposit sufficient buyer gold at the exchange first.";
                Add(c.Exchange, "gold", -totalPrice); Add(c.Exchange, listing.Resource, listing.Amount);
                var seller = w.Companies[listing.SellerId];
                Add(seller.Exchange, "gold", Math.Floor(totalPrice * 0.95m * 100) / 100);
                // The seller's state changed outside its own command, so its revision is bumped
                // here; the buyer's revision is bumped by Execute.
                seller.Revision++;
                listing.BuyerId = c.Id;
                EventLog.Log(w, c, $"Bought {listing.Amount} {listing.Resource}; collect by runner.", "Market", EventSubject.Listing(listing.Id));
                EventLog.Log(w, seller, $"An exchange sale of {listing.Amount} {listing.Resource} settled with 5% commission.", "Market", EventSubject.Listing(listing.Id));
                break;
            case "enroll": return NationalSystem.Enroll(w, c, targetedTroop, cmd.Value);
            default: return "Unknown order type.";
        }
        return null;
    }

    /// <summary>
    /// Accumulates real elapsed time and runs one Step per full 100 ms, carrying the remainder
    /// over. 250 ms gives two steps with 50 ms pending, and a later 60 ms gives one more step with
    /// 10 ms left. A long interval runs all its steps synchronously within this call.
    /// </summary>
    public static void Advance(WorldState world, TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));
        world.PendingMilliseconds += elapsed.TotalMilliseconds;
        while (world.PendingMilliseconds >= 100)
        {
            world.PendingMilliseconds -= 100;
            Step(world);
        }
    }

    /// <summary>
    /// Advances the world clock by one tick, updates each company in dictionary enumeration order,
    /// then steps the national battle. For each company: candidate refill, evacuation and national
    /// timers, troop timers, shipments, subsystem ticks and old-camp combat. Companies in
    /// Preparation or Defeated stop there; the others go on to setup expiry, economy, medical
    /// production, wave spawning, lane combat, final stand and recovery.
    /// </summary>
    static void Step(WorldState w)
    {
        w.ElapsedTicks++;
        foreach (var c in w.Companies.Values)
        {
            var phaseProfile = SimulationProfiler.Start();
            // Fires every refill interval whether or not a slot is free. A missing candidate is
            // filled with Military unless military candidates already outnumber economic ones: one
            // military and two economic adds a military, two and one adds an economic.
            if (w.ElapsedTicks >= c.NextCandidateTick)
            {
                if (c.Candidates.Count < 4)
                    c.Candidates.Add(Candidate(w, c.Candidates.Count(x => x.Career == "Military") <= c.Candidates.Count(x => x.Career == "Economic") ? "Military" : "Economic"));
                c.NextCandidateTick = w.ElapsedTicks + CandidateRefillTicks;
                c.Revision++;
            }
            EvacuationSystem.Tick(w, c);
            NationalSystem.Tick(w, c);
            var troopTimers = SimulationProfiler.Start();
            foreach (var troop in c.Troops)
                if (troop.Alive)
                {
                // Completion makes the trained job permanent, restores full health at the job's
                // maximum and leaves the troop idle until it is assigned.
                if (troop.TrainingJobId is not null && troop.TrainingUntilTick <= w.ElapsedTicks)
                {
                    var completed = GameContent.Jobs[troop.TrainingJobId];
                    troop.JobId = completed.Id;
                    troop.TrainingJobId = null;
                    troop.MaxHealth = completed.Health;
                    troop.Health = troop.MaxHealth;
                    troop.Assignment = "idle";
                    c.Revision++;
                    // New gear is worn in personally; reassignment between roles never changes it.
                    EquipmentSystem.OnJobTrained(w, c, c.Equipment, troop);
                    ProgressionSystem.OnJobTrained(troop);
                    troop.Abilities.LastActivityTick = w.ElapsedTicks;
                    EventLog.Log(w, c, $"{troop.Name} completed {completed.Name} training and awaits assignment.", "Completion", EventSubject.Troop(troop.Id));
                }
                // A tour timer of zero means the troop is not on tour; a positive value that has
                // passed marks a return worth two valor. National combat sets the timer to
                // long.MaxValue, which this check never reaches.
                if (troop.TourUntilTick > 0 && troop.TourUntilTick <= w.ElapsedTicks)
                {
                    troop.TourUntilTick = 0;
                    troop.Assignment = "idle";
                    c.Valor += 2;
                    ValorSystem.OnTourCompleted(c);
                    c.Revision++;
                    EventLog.Log(w, c, $"{troop.Name} returned from national service; earned 2 valor.", "National", EventSubject.Troop(troop.Id));
                }
                if (troop.Assignment == "national-travel" && w.ElapsedTicks >= troop.MusterArrivalTick)
                {
                    troop.Assignment = "national-muster";
                    c.Revision++;
                    EventLog.Log(w, c, $"{troop.Name} arrived at national muster with committed supplies.", "National", EventSubject.Troop(troop.Id));
                }
            }
            SimulationProfiler.Stop(SimulationProfiler.Section.CompanyTroopTimers, troopTimers);
            SimulationProfiler.Stop(SimulationProfiler.Section.CompanyTimers, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            // Iterates a copy because returned shipments are removed from the list during the
            // loop. Delivery and return are checked separately and in that order, so one pass can
            // credit cargo and then release the runner.
            foreach (var shipment in c.Shipments.ToArray())
            {
                if (!shipment.Delivered && shipment.ArrivalTick <= w.ElapsedTicks)
                {
                    // A home-loss shipment is handed to its exchange custodian;
                    // any replacement cannot spend in-transit supplies.
                    Add(shipment.ToExchange ? c.Exchange : c.Depot, shipment.Resource, shipment.Amount);
                    shipment.Delivered = true; c.Revision++;
                    var carrier = c.Troops.FirstOrDefault(x => x.Id == shipment.RunnerId);
                    if (shipment.StrandedAtExchange && carrier is { Alive: true })
                        carrier.Assignment = "exchange-refuge";
                    EventLog.Log(w, c, $"Shipment delivered {shipment.Amount} {shipment.Resource}; {(shipment.StrandedAtExchange ? "runner waits safely at the exchange for a replacement home" : "runner is returning")}.", "Completion", EventSubject.Troop(shipment.RunnerId));
                }
                // A ReturnTick of long.MaxValue, set on a home breach, keeps stranded shipments
                // and their runners here indefinitely.
                if (shipment.ReturnTick <= w.ElapsedTicks)
                {
                    if (c.Troops.FirstOrDefault(x => x.Id == shipment.RunnerId) is { Alive: true } runner)
                        runner.Assignment = "idle";
                    c.Shipments.Remove(shipment);
                    c.Revision++;
                    EventLog.Log(w, c, "Supply runner returned and is available for another shipment.");
                }
            }
            SimulationProfiler.Stop(SimulationProfiler.Section.Shipments, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            ProgressionSystem.Tick(w, c);
            SimulationProfiler.Stop(SimulationProfiler.Section.Progression, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            AbilitySystem.Tick(w, c);
            SimulationProfiler.Stop(SimulationProfiler.Section.Abilities, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            EquipmentSystem.Tick(w, c, c.Equipment);
            SimulationProfiler.Stop(SimulationProfiler.Section.Equipment, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            ConstructionSystem.Tick(w, c);
            SimulationProfiler.Stop(SimulationProfiler.Section.Construction, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            MedicalLogisticsSystem.Tick(w, c);
            CompanionSystem.Tick(w, c);
            SimulationProfiler.Stop(SimulationProfiler.Section.MedicalLogistics, phaseProfile);
            TransportSystem.Tick(w, c);
            WithdrawalSystem.Tick(w, c);
            // An evacuated old camp is still fought every tick between the evacuation hooks, even
            // while the company itself is in Preparation or Defeated.
            if (c.Evacuation.OldCamp is { } old)
            {
                EvacuationSystem.BeforeOldCamp(w, old);
                Combat(w, old);
                EvacuationSystem.AfterOldCamp(w, c, old);
            }
            // Preparation and Defeated companies skip economy, waves and lane combat.
            if (c.Phase is "Preparation" or "Defeated") continue;
            // When setup expires, the next wave is due now, and the spawn check below fires in
            // this same tick.
            if (c.Phase == "Setup" && c.SetupUntilTick <= w.ElapsedTicks)
            {
                c.Phase = "Defending"; c.NextWaveTick = w.ElapsedTicks; c.Revision++;
                EventLog.Log(w, c, "Setup finished; defense resumed.");
            }
            phaseProfile = SimulationProfiler.Start();
            Economy(w, c);
            SimulationProfiler.Stop(SimulationProfiler.Section.Economy, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            MedicalProduction.Tick(w, c, c.MedicalWork);
            SimulationProfiler.Stop(SimulationProfiler.Section.MedicalProduction, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            // NextWaveTick advances by a fixed interval rather than from now, keeping waves on
            // schedule. If spawning was held back across several intervals, one wave spawns per
            // tick until NextWaveTick passes the clock again.
            if (c.Phase == "Defending" && w.ElapsedTicks >= c.NextWaveTick && !EvacuationSystem.SpawnsStopped(c))
            {
                SpawnWave(w, c);
                c.NextWaveTick += WaveIntervalTicks;
            }
            SimulationProfiler.Stop(SimulationProfiler.Section.SpawnWave, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            Combat(w, c);
            SimulationProfiler.Stop(SimulationProfiler.Section.LaneCombat, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            FinalStandSystem.Tick(w, c);
            SimulationProfiler.Stop(SimulationProfiler.Section.FinalStand, phaseProfile);
            phaseProfile = SimulationProfiler.Start();
            RecoverySystem.Tick(w, c);
            SimulationProfiler.Stop(SimulationProfiler.Section.Recovery, phaseProfile);
        }
        // The national battle runs once per tick, after every company has been updated for that
        // tick.
        var nationalProfile = SimulationProfiler.Start();
        NationalCombat(w);
        SimulationProfiler.Stop(SimulationProfiler.Section.National, nationalProfile);
    }

    /// <summary>
    /// Starts a national battle when one is due, then steps each unsettled sector, syncs results
    /// back to the home troops and finalizes the battle once every sector is settled. Sector troops
    /// are copies inside each sector's own CompanyState. The originals get a tour end that is never
    /// reached, which keeps them out of home combat, production and the tour-return timer.
    /// </summary>
    static void NationalCombat(WorldState w)
    {
        var n = w.Nation;
        if (n.Battle is null && n.Collapse is null && w.ElapsedTicks >= n.NextBattleTick)
        {
            // The muster cutoff is 600 ticks (60 s) after the scheduled start.
            var cutoff = n.NextBattleTick + 600;
            int scheduled = n.EventsScheduled;
            // Each company's mustered troops form a queue, with companies in ordinal id order, and
            // the queues are drained round-robin: company A with three troops and B with one give
            // A1, B1, A2, A3. NationalSystem.Sectors receives this interleaved order.
            var queues = w.Companies.Values.OrderBy(c => c.Id, StringComparer.Ordinal)
                .Select(c => new Queue<NationalParticipant>(NationalSystem.Muster(w, c, cutoff).Select(t => new NationalParticipant(c.Id, t.Id, t.TourMedical, t.Experience)))).ToArray();
            var musters = new List<NationalParticipant>();
            while (queues.Any(q => q.Count > 0))
                foreach (var queue in queues)
                    if (queue.Count > 0) musters.Add(queue.Dequeue());
            if (musters.Count > 0) NationalSystem.BeginBattle(w, scheduled);
            // The post-increment decides the kind from the count before it: an even count gives
            // Assault and an odd count Defense, so events alternate. The count advances even when
            // no battle follows.
            var battle = new NationalBattleState { StartedTick = w.ElapsedTicks, Kind = n.EventsScheduled++ % 2 == 0 ? "Assault" : "Defense" };
            foreach (var (level, participants) in NationalSystem.Sectors(w, musters))
            {
                var sector = new NationalSectorState { Index = battle.Sectors.Count, Tier = level, Participants = [.. participants], Combat = new()
                {
                    Id = $"national-{w.ElapsedTicks}-{battle.Sectors.Count}", Name = "National sector", Phase = "Defending", Zone = n.Frontier, Wave = 1,
                    Depot = Resources.ToDictionary(x => x, _ => 0m)
                } };
                var used = new HashSet<int>();
                // Within a sector, troops are seated shortest range first, each taking the best
                // free cell that remains.
                foreach (var participant in participants.OrderBy(p => GameContent.Jobs[w.Companies[p.CompanyId].Troops.First(t => t.Id == p.TroopId).JobId].Range))
                {
                    var source = w.Companies[participant.CompanyId].Troops.First(t => t.Id == participant.TroopId);
                    var job = GameContent.Jobs[source.JobId];
                    // Cells run in rows of three (row = cell / 3). A row inside the job's range
                    // scores ten times its distance from a preferred row (2 for range 3 or more, 1
                    // for range 2, else 0) plus the column, and cells in rows out of range score
                    // 100 plus the cell. Range 1 prefers cells 0, 1, 2; range 3 prefers 6, 7, 8,
                    // then 3, 4, 5.
                    var cell = Enumerable.Range(0, FormationSystem.CellsPerSquad).Where(x => !used.Contains(x))
                        .OrderBy(x => x / 3 < job.Range ? Math.Abs(x / 3 - (job.Range >= 3 ? 2 : job.Range >= 2 ? 1 : 0)) * 10 + x % 3 : 100 + x).First();
                    used.Add(cell);
                    sector.Combat.Troops.Add(new()
                    {
                        Id = source.Id, OwnerCompanyId = participant.CompanyId, Name = source.Name, Career = source.Career,
                        JobId = source.JobId, Health = source.Health, MaxHealth = source.MaxHealth, Cell = cell,
                        Assignment = "defense", Experience = source.Experience, FoodDebtSeconds = source.FoodDebtSeconds,
                        WageDebtSeconds = source.WageDebtSeconds
                    });
                    // Each participant's tour medical supplies go into the sector depot, and the
                    // troop's own TourMedical is zeroed.
                    Add(sector.Combat.Depot, "medical", source.TourMedical);
                    source.TourMedical = 0; source.TourUntilTick = long.MaxValue; source.Assignment = "national-combat";
                }
                FormationSystem.RecordManualLayout(sector.Combat);
                // Combat medics draw packs in ordinal troop-id order, each up to the pack
                // capacity, so once the pool runs low later medics get less or nothing.
                foreach (var participant in participants.OrderBy(p => p.TroopId, StringComparer.Ordinal))
                {
                    var source = w.Companies[participant.CompanyId].Troops.First(t => t.Id == participant.TroopId);
                    if (AbilityContent.IsCombatMedic(source.JobId))
                    {
                        decimal relief = Math.Min(MedicalLogisticsContent.PackCapacity, sector.Combat.Depot["medical"]);
                        sector.Combat.Depot["medical"] -= relief;
                        source.CarriedMedical = relief;
                        source.ProtectedCarriedMedical = 0;
                    }
                }
                // Enemy count follows the sector level and participant count through OpposedCount.
                // Spawn positions are spaced by index, as in SpawnWave.
                var enemies = EnemyContent.ComposeSector(n.Frontier, n.EventsScheduled, battle.Sectors.Count, NationalSystem.OpposedCount(level, participants.Length), 73421);
                for (var i = 0; i < enemies.Count; i++) sector.Combat.Enemies.Add(EnemyBehaviorSystem.Spawn($"national-enemy-{w.NextEntityId++}", enemies[i], n.Frontier, BalanceContent.SpawnStartPosition + i * BalanceContent.SpawnSpacing, false, null));
                NationalSystem.PrepareSector(w, sector);
                battle.Sectors.Add(sector);
            }
            // The next event is scheduled 18000 ticks (30 minutes) after the previous schedule,
            // whether or not this one produced a battle.
            n.NextBattleTick += 18000;
            if (musters.Count > 0)
            {
                n.Battle = battle;
                foreach (var c in w.Companies.Values)
                    EventLog.Log(w, c, $"National {battle.Kind.ToLowerInvariant()} started: {musters.Count} soldiers across {battle.Sectors.Count} sectors.", "National", "nation");
            }
            else
            {
                // When nobody mustered, the assembled battle is discarded and the national step
                // ends here.
                NationalSystem.OnEventWithoutBattle(w, scheduled); return;
            }
        }
        if (n.Battle is not { } b) return;
        // Each unsettled sector runs the same lane combat and recovery as a home company, followed
        // by national support.
        foreach (var sector in b.Sectors.Where(x => !x.Settled))
        {
            Combat(w, sector.Combat);
            var recoveryProfile = SimulationProfiler.Start();
            RecoverySystem.Tick(w, sector.Combat);
            SimulationProfiler.Stop(SimulationProfiler.Section.NationalRecovery, recoveryProfile);
            var supportProfile = SimulationProfiler.Start();
            NationalSystem.SupportSector(w, sector);
            SimulationProfiler.Stop(SimulationProfiler.Section.NationalSupport, supportProfile);
            var syncProfile = SimulationProfiler.Start();
            foreach (var participant in sector.Participants)
            {
                var source = Troop(w.Companies[participant.CompanyId], participant.TroopId);
                var recovered = Troop(sector.Combat, participant.TroopId);
                // A loss is counted when the home troop was still alive at the previous sync and
                // the sector copy has just died. Copying health back afterwards keeps the same
                // death from being counted again.
                if (source.Health > 0 && recovered.Health <= 0)
                {
                    w.Companies[participant.CompanyId].Losses++;
                    EventLog.Log(w, w.Companies[participant.CompanyId], $"{source.Name} fell during national service.", "Loss", EventSubject.Troop(source.Id));
                }
                source.Health = recovered.Health; source.Experience = recovered.Experience;
                if (!source.Alive) MedicalLogisticsSystem.LoseCarried(source);
            }
            SimulationProfiler.Stop(SimulationProfiler.Section.NationalSync, syncProfile);
            // A sector settles on defeat, when its enemies are gone, or when the battle window
            // expires. Only a sector that is cleared and not defeated counts as won.
            if (sector.Combat.Phase == "Defeated" || sector.Combat.Enemies.Count == 0 || w.ElapsedTicks - b.StartedTick >= NationalContent.BattleWindowTicks)
            {
                sector.Settled = true; sector.Won = sector.Combat.Phase != "Defeated" && sector.Combat.Enemies.Count == 0;
                // Mustering supplies were removed from personal carry when the
                // sector pool was assembled. Restore surviving local relief to
                // the shared pool before computing each supplier's postwar gift.
                foreach (var participant in sector.Participants)
                {
                    var troop = w.Companies[participant.CompanyId].Troops.First(t => t.Id == participant.TroopId);
                    if (troop.Alive) Add(sector.Combat.Depot, "medical", troop.CarriedMedical);
                    MedicalLogisticsSystem.LoseCarried(troop);
                }
                // The reserve NationalSystem keeps is taken off the pool before any participant is
                // repaid.
                var poolMedical = sector.Combat.Depot["medical"];
                poolMedical -= NationalSystem.ReturnReserve(w, sector, poolMedical);
                // A troop's contribution is the experience it gained in the sector, floored at
                // zero.
                var contribution = sector.Participants.ToDictionary(p => p.TroopId, p => Math.Max(0, Troop(sector.Combat, p.TroopId).Experience - p.StartingExperience));
                var totalContribution = contribution.Values.Sum();
                foreach (var participant in sector.Participants)
                {
                    var source = w.Companies[participant.CompanyId];
                    var troop = Troop(source, participant.TroopId);
                    EquipmentSystem.SettleNational(source, source.Equipment, [participant.TroopId], sector.Won);
                    // Medical supplies are repaid in participant order, each capped at what that
                    // participant brought: a pool of 5 and two participants who brought 4 each
                    // repays 4 and then 1.
                    var medical = Math.Min(participant.Medical, poolMedical);
                    poolMedical -= medical;
                    Add(source.Exchange, "medical", medical);
                    // Gold is the battle's shared depot, split by each troop's
                    // share of the experience gained in the sector.
                    if (totalContribution > 0) Add(source.Exchange, "gold", Math.Floor(sector.Combat.Depot["gold"] * (decimal)(contribution[participant.TroopId] / totalContribution) * 100) / 100);
                    NationalSystem.OnSectorSettled(w, source, troop, sector.Won, contribution[participant.TroopId]);
                    source.Revision++;
                }
            }
        }
        // The battle waits until every sector is settled.
        if (b.Sectors.Any(x => !x.Settled)) return;
        var won = b.Sectors.Count(x => x.Won);
        var lost = b.Sectors.Count - won;
        int casualties = b.Sectors.Sum(s => s.Combat.Troops.Count(t => !t.Alive));
        // Winning every sector pushes the frontier one zone forward, capped at MaxZone. A defense
        // with no sector won pulls it back one zone, but not below zero. Anything else holds it,
        // including an assault in which every sector was lost.
        if (lost == 0) { n.Frontier = Math.Min(GameContent.MaxZone, n.Frontier + 1); n.EventsWon++; }
        else if (b.Kind == "Defense" && won == 0) { n.Frontier = Math.Max(0, n.Frontier - 1); n.EventsLost++; }
        else n.EventsHeld++;
        var summary = $"National {b.Kind.ToLowerInvariant()}: {won} sectors won, {lost} lost, {casualties} casualties. Frontier zone {n.Frontier}. Survivors return in one minute.";
        n.Reports.Add(new(w.ElapsedTicks, b.Kind, won, lost, b.Sectors.Sum(s => s.Participants.Count), casualties, n.Frontier, summary));
        // Only the latest 30 reports are kept.
        if (n.Reports.Count > 30) n.Reports.RemoveAt(0);
        foreach (var c in w.Companies.Values) EventLog.Log(w, c, summary, "National", "nation");
        NationalSystem.OnBattleSettled(w);
        n.Battle = null;
    }

    /// <summary>
    /// Increments the wave number, composes its enemies for the current zone and spawns them in a
    /// line from the spawn start, each one spacing further back. A final assault gets a pending
    /// record with a unique id that all of its enemies carry, which Combat later uses to tell when
    /// it is cleared.
    /// </summary>
    static void SpawnWave(WorldState w, CompanyState c)
    {
        c.Wave++;
        var finalAssault = EnemyContent.IsFinalAssault(c.Wave);
        string? assaultId = null;
        if (finalAssault)
        {
            assaultId = $"final-assault-{w.NextEntityId++}";
            c.PendingFinalAssaults.Add(new() { Id = assaultId, Zone = c.Zone, Wave = c.Wave });
        }
        var wave = EnemyContent.Compose(c.Zone, c.Wave, 73421);
        for (var i = 0; i < wave.Count; i++)
        {
            c.Enemies.Add(EnemyBehaviorSystem.Spawn($"enemy-{w.NextEntityId++}", wave[i], c.Zone, BalanceContent.SpawnStartPosition + i * BalanceContent.SpawnSpacing,
                finalAssault, assaultId));
        }
        EventLog.Log(w, c, finalAssault
            ? $"Final assault {c.Wave}: clear all enemies to qualify for advance."
            : $"Wave {c.Wave} approaches. Next arrival in three minutes.", "Combat", EventSubject.Zone(c.Zone));
        // News is supplemental; the spawn always becomes active immediately.
        if (c.Wave % 4 == 3) EventLog.Log(w, c, "Warning: the next arrival is a final assault.", "Combat", EventSubject.Zone(c.Zone));
    }

    /// <summary>
    /// One tick of lane combat for any CompanyState: a home company, an old camp or a national
    /// sector. Fielded defenders attack first; then enemies act, strike or move; then dead enemies
    /// are rewarded and removed and final assaults are checked. An enemy reaching position zero
    /// ends the tick early and skips that cleanup.
    /// </summary>
    static void Combat(WorldState w, CompanyState c)
    {
        var profileStage = SimulationProfiler.Start();
        FormationSystem.Update(w, c);
        SimulationProfiler.Stop(SimulationProfiler.Section.CombatFormation, profileStage);
        profileStage = SimulationProfiler.Start();
        EnemyBehaviorSystem.TickTroopEffects(w, c);
        SimulationProfiler.Stop(SimulationProfiler.Section.CombatTroopEffects, profileStage);
        profileStage = SimulationProfiler.Start();
        // Road width limits which troops count as fielded and, below, how many engaged enemies may
        // strike while a companion blocks.
        var supportedWidth = FormationSystem.RoadWidth(c);
        var defenders = new List<TroopState>();
        foreach (var troop in c.Troops)
            if (troop.Alive && troop.TourUntilTick == 0 && FormationSystem.IsFielded(c, troop, supportedWidth))
                defenders.Add(troop);
        FormationSystem.SortInCombatOrder(defenders);
        // Resolve each defender's owner once rather than re-dispatching on
        // every read.
        var owners = defenders.ToDictionary(t => t.Id, t => AbilityIntegration.Owner(w, c, t));
        var engaged = NoContact;
        // Collects living enemies inside the contact band in list order. An enemy's index in this
        // list decides whether it may strike while a companion holds the frontage.
        for (var i = 0; i < c.Enemies.Count; i++)
        {
            var enemy = c.Enemies[i];
            if (enemy.Health <= 0 || enemy.Position > EnemyBehaviorSystem.ContactBand) continue;
            if (engaged.Count == 0) engaged = [];
            engaged.Add(enemy);
        }
        // Once per simulated second while defending, each fielded person wears both weapon and
        // armor at the deployed duty rate, on top of the wear from actual blows.
        if (c.Phase == "Defending" && w.ElapsedTicks % TicksPerSecond == 0)
            foreach (var defender in defenders)
            {
                if (defender.Kind != "Person" || !defender.Alive) continue;
                var owner = owners[defender.Id];
                EquipmentSystem.RecordUse(owner.Company.Equipment, defender.Id, BalanceContent.DeployedDutyWearPerSecond, false, owner.Company, w.ElapsedTicks);
                EquipmentSystem.RecordUse(owner.Company.Equipment, defender.Id, BalanceContent.DeployedDutyWearPerSecond, true, owner.Company, w.ElapsedTicks);
            }
        SimulationProfiler.Stop(SimulationProfiler.Section.CombatSetup, profileStage);
        profileStage = SimulationProfiler.Start();
        // Defenders act in combat order. A person acts only if it is not disengaging, has a known
        // job, is alive, is off cooldown and is not stunned; companions act through
        // CompanionSystem instead.
        foreach (var defender in defenders)
        {
            if (WithdrawalSystem.IsDisengaging(defender)) continue;
            if (defender.Kind != "Person") { CompanionSystem.Act(w, c, defender); continue; }
            var job = GameContent.Jobs.GetValueOrDefault(defender.JobId);
            if (job is null || !defender.Alive || defender.AttackReadyTick > w.ElapsedTicks || EnemyBehaviorSystem.IsStunned(defender, w.ElapsedTicks)) continue;
            var owner = owners[defender.Id];
            var equipment = owner.Company.Equipment;
            var depth = FormationSystem.Depth(defender);
            // An ability action takes precedence. A basic attack follows only when no ability was
            // used and the worker's action timer is ready.
            if (!AbilitySystem.TryCombatAction(w, c, defender, owner.Company, owner.Worker, c.Enemies, defenders)
                && owner.Worker.Abilities.ActionReadyTick <= w.ElapsedTicks)
            {
                var hasCandidate = false;
                // Track only the nearest live contender during the same scan
                // the readiness pass already needs. Candidate order and the
                // later selection are unchanged; no order, list or second pass.
                var nearest = float.PositiveInfinity;
                // Refers to the live enemy list without copying it; neither loop below changes the
                // list itself.
                var candidates = c.Enemies;
                for (var i = 0; i < candidates.Count; i++)
                {
                    var contender = candidates[i];
                    if (contender.Health <= 0) continue;
                    hasCandidate = true;
                    if (contender.Position < nearest) nearest = contender.Position;
                }
                if (hasCandidate)
                {
                    // Ability range extends reach only for troops behind the front (depth greater
                    // than zero).
                    var abilityRange = depth > 0
                        ? AbilitySystem.Value(owner.Company, owner.Worker, "range", w.ElapsedTicks) : 0;
                    // Rows are geometry, not a hand-maintained table keyed to
                    // settings. Valor or equipment may legitimately add reach.
                    // Skipping is exact: no contender can be below the
                    // adjacent rule's 32 or beyond (extra-1)·8+32. An invalid
                    // reach (authored non-finite data) is a contender, so its
                    // targeting fault is preserved; a contender is never
                    // skipped. The skip is verified, and testability proves
                    // prevention.
                    var mayReach = MayReach(job.Range, abilityRange, depth, nearest);
                    // When MayReach rules the defender out, the scan is skipped and counted. With
                    // CrossCheck on, the scan runs anyway, and the throw below fires if it finds
                    // an attack that MayReach excluded.
                    if (!mayReach && !SimulationIndexes.CrossCheck) SimulationIndexes.DefenderReachSkips++;
                    else
                    {
                        var bonuses = EquipmentSystem.GetBonuses(equipment, defender.Id);
                        // Armed reach is the job range capped by the weapon's range, plus ability
                        // range. Unarmed troops have reach 1, so they strike only from depth 0 and
                        // only at enemies inside the contact band.
                        var extra = bonuses.HasWeapon ? Math.Min(job.Range, bonuses.WeaponRange) + abilityRange : 1;
                        EnemyState? target = null;
                        for (var i = 0; i < candidates.Count; i++)
                        {
                            var enemy = candidates[i];
                            // An enemy qualifies if it is alive and within the contact band plus
                            // one rank depth for each rank of reach beyond the first; reach 2
                            // extends one rank past the band.
                            if (enemy.Health <= 0 || enemy.Position > EnemyBehaviorSystem.ContactBand + (extra - 1) * EnemyBehaviorSystem.RankDepth) continue;
                            if (target is not null)
                            {
                                // Enemies are authored nearest-first, so the first contender
                                // is nearest; exact comparisons preserve that stable choice.
                                if (enemy.Position.CompareTo(target.Position) >= 0) continue;
                            }
                            target = enemy;
                        }
                        // Depth must be below reach: with reach 2, depths 0 and 1 may strike and
                        // depth 2 may not.
                        if (target is not null && depth < extra)
                        {
                            if (!mayReach) throw new InvalidOperationException(
                                $"Defender reach skip mismatch for '{defender.Id}'.");
                            // Damage is weapon damage plus bonus, or 2 when unarmed, times the
                            // supply multiplier, capped at the target's remaining health so
                            // overkill is never credited. Example: 8 × 0.5 = 4 against 3 health
                            // deals 3.
                            var raw = Math.Min(target.Health, (bonuses.HasWeapon ? job.Damage + bonuses.DamageBonus : 2d) * SupplySystem.CombatMultiplier(defender));
                            target.Health -= raw;
                            target.Contributions[defender.Id] = target.Contributions.GetValueOrDefault(defender.Id) + raw;
                            EquipmentSystem.RecordUse(equipment, defender.Id, job.AttackSeconds, false, owner.Company, w.ElapsedTicks);
                            owner.Worker.Abilities.LastActivityTick = w.ElapsedTicks;
                            // The cooldown converts seconds to ticks and truncates, so 1.25 s
                            // gives 12 ticks.
                            defender.AttackReadyTick = w.ElapsedTicks + (long)(job.AttackSeconds * TicksPerSecond);
                            c.LastCombatTick = w.ElapsedTicks;
                        }
                    }
                }
            }
        }
        SimulationProfiler.Stop(SimulationProfiler.Section.CombatDefenders, profileStage);
        profileStage = SimulationProfiler.Start();
        // Shared strike resolution for enemy attacks, used here and passed to
        // EnemyBehaviorSystem.Act. The target's health never drops below zero.
        Action<TroopState, double, double> resolveDamage = (target, raw, useSeconds) =>
        {
            // Resolve the owning company once: the equipment whose armor and
            // bonuses absorb the blow and the worker whose after-hit timers the
            // strike resets. The tuple carries both so no defense/armor branch
            // below re-dispatches on troop kind.
            var owner = owners[target.Id];
            var equipment = owner.Company.Equipment;
            var actual = AbilitySystem.IncomingDamage(owner.Company, owner.Worker,
                Math.Max(0.25, raw - EquipmentSystem.GetBonuses(equipment, target.Id).FlatArmor), w.ElapsedTicks);
            target.Health = Math.Max(0, target.Health - actual);
            owner.Worker.Abilities.LastActivityTick = w.ElapsedTicks;
            // Incoming damage is paired with a concurrent armor-use cue.
            EquipmentSystem.RecordUse(equipment, target.Id, useSeconds, true, owner.Company, w.ElapsedTicks);
            if (!target.Alive && CompanionSystem.OnFell(w, c, target))
            {
                // A consumed dependant changed the frontage and cannot absorb,
                // intercept or fall again. It departs covered; ranks close now.
                FormationSystem.Update(w, c); return;
            }
            // A person's death drops any carried medical supplies and counts as a company loss.
            if (!target.Alive)
            {
                MedicalLogisticsSystem.LoseCarried(owner.Worker); c.Losses++; c.Revision++;
                EventLog.Log(w, c, $"{target.Name} fell in battle.", "Loss", EventSubject.Troop(target.Id));
                // Later ranks close before the next spawn and before the rear
                // boundary can inspect the old depth-zero defender.
                FormationSystem.Update(w, c);
            }
        };
        var enemies = c.Enemies;
        for (var ei = 0; ei < enemies.Count; ei++)
        {
            var enemy = enemies[ei];
            if (enemy.Health <= 0) continue;
            // Expired effects are pruned every tick before the enemy is allowed to act.
            AbilitySystem.RemoveExpired(enemy.AbilityEffects, w.ElapsedTicks);
            if (!AbilitySystem.EnemyCanAct(w, c, enemy)) continue;
            var def = GameContent.Enemies[enemy.TemplateId];
            // A true result from Act means the behavior system handled this enemy completely;
            // otherwise the enemy either strikes at the frontage or advances.
            if (!EnemyBehaviorSystem.Act(w, c, enemy, defenders, resolveDamage))
            {
            // While a living blocking companion is fielded, an enemy at the contact position stops
            // advancing. It strikes only if its timer allows and it is among the first road-width
            // × 3 engaged enemies. The target is a troop taunting this enemy, or else the first
            // living defender in combat order.
            if (defenders.Any(t => t.Alive && CompanionSystem.Blocks(t)) && enemy.Position <= EnemyBehaviorSystem.ContactPosition)
            {
                // A covered companion may hold the frontage or give an allowed
                // royal intercept, but never replaces the living authored defender.
                if (enemy.AttackReadyTick <= w.ElapsedTicks && engaged.IndexOf(enemy) < supportedWidth * 3)
                {
                    TroopState? target = null;
                    foreach (var troop in defenders)
                        if (troop.Alive && KeywordActive(owners[troop.Id], "taunt", enemy.Id, w.ElapsedTicks)) { target = troop; break; }
                    target ??= FormationSystem.FirstLivingInCombatOrder(defenders);
                    if (target is not null)
                    {
                        var damage = EnemyBehaviorSystem.Damage(c, enemy, def.Damage, w.ElapsedTicks);
                        // A protector must be another living defender in the target's squad,
                        // within one rank of depth, holding an active interpose buff on the
                        // target.
                        TroopState? protector = null;
                        foreach (var troop in defenders)
                            if (troop.Id != target.Id && troop.Alive && troop.Squad == target.Squad &&
                                Math.Abs(FormationSystem.Depth(troop) - FormationSystem.Depth(target)) < 2 &&
                                KeywordActive(owners[troop.Id], "interpose", target.Id, w.ElapsedTicks))
                            { protector = troop; break; }
                        // Consume one charge at the attempted interception, not only on a
                        // successful block: a war-horn-boosted paladin who is out of depth,
                        // down or in cooldown must not bank infinite blocks over a real strike.
                        if (protector is not null)
                        {
                            var buff = owners[protector.Id].Worker.Abilities.Buffs.First(
                                b => b.Effect == "interpose" && b.TargetId == target.Id && b.UntilTick > w.ElapsedTicks
                                     && KeywordActive(owners[protector.Id], b));
                            // The buff's power, clamped to 0–0.8, sets the protector's share. 10
                            // damage at power 0.5 splits 5 and 5; at power 1.2 the clamp gives 8
                            // to the protector and 2 to the target. Each share still passes
                            // through its own troop's armor in resolveDamage.
                            var reduced = damage * Math.Clamp(buff.Power, 0, 0.8);
                            damage -= reduced;
                            ContributionExperience.CreditBlock(enemy, protector, reduced);
                            resolveDamage(protector, reduced, def.AttackSeconds);
                            owners[protector.Id].Worker.Abilities.Buffs.Remove(buff);
                        }
                        ContributionExperience.CreditBlock(enemy, target, damage);
                        resolveDamage(target, damage, def.AttackSeconds);
                        // The enemy's cooldown starts only once it has actually struck.
                        enemy.AttackReadyTick = w.ElapsedTicks + (long)(def.AttackSeconds * TicksPerSecond);
                        c.LastCombatTick = w.ElapsedTicks;
                    }
                }
            }
            else
            {
                if (c.Withdrawal.Current is not null) WithdrawalSystem.Pursue(w, c, enemy, defenders);
                // Speed is per second, so each tick moves a tenth of it, scaled by ability
                // effects: speed 4 at full rate moves 0.4 toward home.
                enemy.Position -= (float)(def.Speed * 0.1 * AbilitySystem.EnemySpeed(w, c, enemy));
            }
            }
            // Reaching position zero either overruns an old camp or, unless FinalStandSystem
            // catches the enemy, breaches home. Both end this combat tick at once.
            if (enemy.Position <= 0 && EvacuationSystem.IsOldCamp(c)) { EvacuationSystem.OldCampOverrun(c); return; }
            if (enemy.Position <= 0 && !FinalStandSystem.ReachHome(w, c, enemy)) { HomeBreached(w, c); return; }
        }
        SimulationProfiler.Stop(SimulationProfiler.Section.CombatEnemies, profileStage);
        profileStage = SimulationProfiler.Start();
        // Dead enemies are gathered into an array before removal. National sectors are not
        // registered companies, so their kills use sector participation slots.
        foreach (var enemy in c.Enemies.Where(x => x.Health <= 0).ToArray())
        {
            // Kill experience is awarded only to companies registered in the world.
            ContributionExperience.Award(c, enemy, defenders, w.Companies.ContainsKey(c.Id) ? BalanceContent.ParticipationSlots : BalanceContent.SectorParticipationSlots);
            // The bounty goes into this combat's own depot, so kills in a national sector feed the
            // gold that sector later splits.
            c.Kills++; Add(c.Depot, "gold", BalanceContent.KillBounty); c.Enemies.Remove(enemy);
        }
        // A final assault counts as cleared once none of its enemies is alive and transport no
        // longer holds it. Its zone joins the cleared set, the company qualifies if that zone is
        // current, and the assault bounty is paid.
        foreach (var assault in c.PendingFinalAssaults.Where(a =>
            !c.Enemies.Any(e => e.Health > 0 && e.FinalAssaultId == a.Id) &&
            !TransportSystem.HoldsAssault(c, a.Id)).ToArray())
        {
            c.PendingFinalAssaults.Remove(assault);
            c.ClearedZones.Add(assault.Zone);
            if (c.Zone == assault.Zone) c.Qualified = true;
            FinalStandSystem.OnFinalAssaultCleared(c);
            Add(c.Depot, "gold", BalanceContent.FinalAssaultBounty);
            EventLog.Log(w, c, $"Final assault {assault.Wave} cleared in zone {assault.Zone}. Qualification persists; clear all remaining enemies before advancing.", "Combat", EventSubject.Zone(assault.Zone));
            c.Revision++;
        }
        // Personal gear about to leave a cleared company with a returning
        // runner is settled only after cargo and return simulation complete.
        if (c.Enemies.Count == 0 && !TransportSystem.HasDiverted(c) && w.Companies.ContainsKey(c.Id))
            EquipmentSystem.RecoverDead(c, c.Equipment, false);
        SimulationProfiler.Stop(SimulationProfiler.Section.CombatCleanup, profileStage);
    }

    /// <summary>
    /// A buff counts only while its ability exists in content and the owner still meets the
    /// ability's prerequisite.
    /// </summary>
    internal static bool KeywordActive((CompanyState Company, TroopState Worker) owner, AbilityBuff buff) =>
        AbilityContent.Abilities.TryGetValue(buff.AbilityId, out var ability) &&
        AbilitySystem.HasPrerequisite(owner.Company, owner.Worker, ability);

    /// <summary>
    /// True when the owner's worker holds an unexpired buff with this effect, aimed at this target
    /// id, that still qualifies.
    /// </summary>
    internal static bool KeywordActive((CompanyState Company, TroopState Worker) owner, string effect, string targetId, long tick) => owner.Worker.Abilities.Buffs.Any(
        b => b.Effect == effect && b.TargetId == targetId && b.UntilTick > tick &&
             KeywordActive(owner, b));

    /// Conservative upper bound used only for exact skipping. Equal to the
    /// defense loop's own predicate from both sides: always true in depth 0, or
    /// when depth &lt; clamp(jobRange+extra,0..) with nearest &lt;= 32+(extra-1)·8.
    /// Reach is geometric (authored row distance), not settings-derived.
    static bool MayReach(double jobRange, double extra, int depth, float nearest)
        => (nearest <= EnemyBehaviorSystem.ContactBand && depth < 1) || (double.IsNaN(jobRange + extra) == false &&
           depth < jobRange + extra && nearest <= EnemyBehaviorSystem.ContactBand + (jobRange + extra - 1) * EnemyBehaviorSystem.RankDepth);

    /// <summary>
    /// Marks the company defeated and loses its home. Troops neither on tour nor travelling with a
    /// shipment, delivery, medical trip or escort die and drop their carried medical supplies.
    /// Shipments pass into exchange custody, the five home resources are zeroed, the subsystem
    /// home-loss hooks run, and medical batches and construction are cleared.
    /// </summary>
    internal static void HomeBreached(WorldState w, CompanyState c)
    {
        c.Phase = "Defeated"; FinalStandSystem.OnHomeLost(c);
        var travelingIds = c.Shipments.Select(s => s.RunnerId)
            .Concat(c.Equipment.Deliveries.Select(d => d.RunnerId))
            .Concat(c.MedicalLogistics.Trips.Select(d => d.RunnerId))
            .Concat(TransportSystem.TravelingEscorts(c)).ToHashSet(StringComparer.Ordinal);
        foreach (var t in c.Troops.Where(x => x.TourUntilTick == 0 && !travelingIds.Contains(x.Id))) { t.Health = 0; MedicalLogisticsSystem.LoseCarried(t); }
        foreach (var shipment in c.Shipments)
        {
            // Stranded runners never return on their own: ReturnTick becomes long.MaxValue, and
            // delivery parks them at the exchange.
            shipment.StrandedAtExchange = true; shipment.ReturnTick = long.MaxValue;
            // Undelivered home-bound cargo is redirected to the exchange and arrives 30 s from
            // now; exchange-bound cargo keeps its original arrival.
            if (!shipment.ToExchange && !shipment.Delivered) shipment.ArrivalTick = w.ElapsedTicks + 300;
            shipment.ToExchange = true;
            var carrier = c.Troops.FirstOrDefault(x => x.Id == shipment.RunnerId);
            if (carrier is { Alive: true })
                carrier.Assignment = shipment.Delivered ? "exchange-refuge" : "exchange-transit";
        }
        foreach (var r in Resources) c.Depot[r] = 0;
        EquipmentSystem.HomeLost(w, c, c.Equipment);
        MedicalLogisticsSystem.HomeLost(w, c);
        TransportSystem.HomeLost(w, c);
        NationalSystem.HomeLost(w, c);
        c.MedicalWork.Batches.Clear();
        c.Construction.Projects.Clear();
        EventLog.Log(w, c, "The rear boundary was breached. Home and stationed personnel were lost; traveling runners escape to exchange custody with undelivered cargo.", "Loss", EventSubject.Zone(0));
        c.Revision++;
    }

    /// <summary>
    /// One tick (0.1 s) of upkeep and gathering. Each gatherer needs its worksite built and its
    /// job's tool worn and functional; it fills the home depot at its hourly rate, scaled by its
    /// supply, tool, work techniques and the company's valor production multiplier.
    /// </summary>
    static void Economy(WorldState w, CompanyState c)
    {
        var profile = SimulationProfiler.Start();
        // Upkeep is charged for one tick, a tenth of a second.
        SupplySystem.Upkeep(w, c, 1m / TicksPerSecond);
        SimulationProfiler.Stop(SimulationProfiler.Section.EconomyUpkeep, profile);
        profile = SimulationProfiler.Start();
        // Reuses the thread's scratch list so that no list is allocated each tick.
        var producers = ProducerScratch ??= [];
        producers.Clear();
        // Only food, timber and iron assignments produce here, and only for troops that are
        // undeployed, home from tour, not in training and not busy.
        foreach (var t in c.Troops)
            if (t.Alive && t.Assignment is "food" or "timber" or "iron" && t.Cell < 0 && t.TourUntilTick == 0 && t.TrainingJobId is null && !AbilityIntegration.Busy(t)) producers.Add(t);
        var valor = ValorSystem.ProductionMultiplier(c, w.ElapsedTicks);
        foreach (var t in producers)
        {
            var (facility, perHour) = t.Assignment switch
            {
                "food" => ("food-plot", BalanceContent.FarmerFoodPerHour),
                "timber" => ("timber-worksite", BalanceContent.LumberjackTimberPerHour),
                _ => ("iron-worksite", BalanceContent.MinerIronPerHour)
            };
            // The gatherer must hold its job's starter tool in the main hand, functional and owned
            // by this company, and the worksite must be built. Otherwise it produces nothing and
            // its tool takes no wear.
            var tool = EquipmentContent.StarterTemplate(t.JobId);
            if (!c.Facilities.Contains(facility) || !c.Equipment.Items.Any(i => i.OwnerId == c.Id && i.Location == "Troop" && i.TroopId == t.Id && i.Slot == "main-hand" && i.TemplateId == tool && i.Functional)) continue;
            // The rate multiplies work techniques, supply state and equipment production bonus; a
            // non-finite or non-positive rate skips the troop.
            var rate = AbilityIntegration.WorkRate(w, c, t) * (double)SupplySystem.ProductionMultiplier(t) * EquipmentSystem.GetBonuses(c.Equipment, t.Id).ProductionMultiplier;
            if (!double.IsFinite(rate) || rate <= 0) continue;
            // Converts the hourly rate to one tick: 36 per hour gives 36 / 3600 / 10 = 0.001 per
            // tick at rate 1 and valor 1.
            Add(c.Depot, t.Assignment, perHour / 3600 / TicksPerSecond * (decimal)rate * valor);
            // Each productive tick wears the tool for a tenth of a second.
            EquipmentSystem.RecordUse(c.Equipment, t.Id, .1, false, c, w.ElapsedTicks);
            AbilityIntegration.Worked(w, t, rate);
        }
        // Cleared again so the scratch list holds no troop references between ticks.
        producers.Clear();
        RepairWorkSystem.Tick(w, c);
        SimulationProfiler.Stop(SimulationProfiler.Section.EconomyProduction, profile);
    }

    /// <summary>
    /// Finds a troop through SimulationIndexes and throws the same message LINQ's First gives when
    /// nothing matches.
    /// </summary>
    static TroopState Troop(CompanyState c, string id) => SimulationIndexes.FindTroop(c, id)
        ?? throw new InvalidOperationException("Sequence contains no matching element");
    static EquipmentState OwnedEquipment(WorldState world, CompanyState combat, TroopState troop)
        => world.Companies.GetValueOrDefault(troop.OwnerCompanyId)?.Equipment ?? combat.Equipment;
    /// <summary>
    /// Accepts invariant-culture numbers with a sign, thousands separators and decimals, e.g.
    /// "1,000.5", but no exponents. The value must be above zero and at most one billion.
    /// </summary>
    static bool Positive(string text, out decimal value) =>
        decimal.TryParse(text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0 && value <= 1_000_000_000;

    /// <summary>
    /// Draws a candidate from the next world entity id, which also fixes its name, trait and
    /// potential. Serial 12 gives name index 4, trait Patient (12 mod 3 = 0) and Promising
    /// potential (12 mod 4 = 0); serial 13 gives index 5, Diligent and Average.
    /// </summary>
    static RecruitCandidate Candidate(WorldState w, string career)
    {
        var serial = w.NextEntityId++;
        string[] names = ["Adair", "Rowan", "Iona", "Cedric", "Sable", "Tarin", "Rhea", "Alden"];
        return new()
        {
            Id = $"candidate-{serial}",
            Name = names[serial % names.Length],
            Career = career,
            Trait = serial % 3 == 0 ? "Patient" : serial % 3 == 1 ? "Diligent" : "Resolute",
            Potential = serial % 4 == 0 ? "Promising" : "Average"
        };
    }

    /// <summary>
    /// Removes from the home depot and lowers the matching fallback-protected amount by the same
    /// sum, not below zero. With 30 gold protected, spending 20 leaves 10 protected, so later
    /// income enlarges the exportable excess.
    /// </summary>
    static void Spend(CompanyState c, string resource, decimal amount)
    {
        Add(c.Depot, resource, -amount);
        // Fallback custody is exceeded only by income or production.
        if (c.RecoveryProtected.TryGetValue(resource, out var protectedAmount))
            c.RecoveryProtected[resource] = Math.Max(0, protectedAmount - amount);
    }
    /// <summary>
    /// A missing resource counts as zero, so any positive request against it fails.
    /// </summary>
    static bool Has(Dictionary<string, decimal> inventory, string resource, decimal amount) => inventory.GetValueOrDefault(resource) >= amount;
    /// <summary>
    /// Creates the key when it is missing; negative amounts subtract with no floor applied.
    /// </summary>
    static void Add(Dictionary<string, decimal> inventory, string resource, decimal amount) => inventory[resource] = inventory.GetValueOrDefault(resource) + amount;
}
