/*
 * Buys, bonds and trains companion animals, times their states, and runs summoned creatures.
 * Execute validates each order and changes state only once every check passes. Tick then moves the
 * timed states (kennel delivery, bonding, holding training) to idle when CompanionReadyTick
 * passes, keeps handlers and animals in step, and removes expired or excess summons. Act resolves
 * one attack for a companion or summon and uses up any "command" buff that TryAbility put on the
 * handler. TryAbility also adds guard buffs and places summons in free cells chosen by SummonCell.
 * Shared state lives on TroopState fields: Assignment, HandlerId, Bonded, HoldingTrained and the
 * tick deadlines.
 */
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class CompanionSystem
{
    /// <summary>
    /// Order type strings; Handles recognises only these three, and Execute switches on them.
    /// </summary>
    public const string BuyCommand = "buy-companion";
    public const string BondCommand = "bond-companion";
    public const string TrainCommand = "train-companion";
    /// <summary>
    /// Values stored in TroopState.Assignment for the timed companion states; Tick, DeployBlock and
    /// Status match on them.
    /// </summary>
    public const string KennelDelivery = "kennel-delivery";
    public const string Bonding = "bonding";
    public const string HoldingTraining = "companion-training";
    public const string Summoned = "summoned";

    public static bool Handles(string type) => type is BuyCommand or BondCommand or TrainCommand;
    public static bool IsPerson(TroopState t) => t.Kind == "Person";
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so every person blocks. A companion blocks only after
    /// holding training, and only if its creature definition has CanHold.
    /// </summary>
    public static bool Blocks(TroopState t) => t.Kind == "Person" || t.Kind == "Companion" && t.HoldingTrained && CompanionContent.Creatures.TryGetValue(t.JobId, out var c) && c.CanHold;
    public static bool IsHoldingCompanion(TroopState t) => t.Kind == "Companion" && Blocks(t);
    /// <summary>
    /// A companion still in kennel delivery draws no home food; every other companion does.
    /// </summary>
    public static bool EatsAtHome(TroopState t) => t.Kind == "Companion" && t.Assignment != KennelDelivery;
    /// <summary>
    /// Tick uses this to release a handler whose Bonding or HoldingTraining has no living companion
    /// with the same HandlerId and the same assignment.
    /// </summary>
    private static bool HasWorkingCompanion(CompanyState company, TroopState handler) => company.Troops.Any(x => x.Alive && x.Kind == "Companion" && x.HandlerId == handler.Id && x.Assignment == handler.Assignment);
    private static TroopState? Find(CompanyState company, string? id) => id is null ? null : SimulationIndexes.FindTroop(company, id);
    /// <summary>
    /// Takes the first living companion bound to the handler; the bond order refuses a second while
    /// one lives.
    /// </summary>
    public static TroopState? CompanionOf(CompanyState company, TroopState handler) => company.Troops.FirstOrDefault(t => t.Alive && t.Kind == "Companion" && t.HandlerId == handler.Id);

    /// <summary>
    /// Reads stock without changing it: it adds the whole restock intervals since RestockedTick to
    /// the stored count and caps the sum at MaxStock. Example: stored 1, 2.7 intervals elapsed,
    /// MaxStock 2 gives min(2, 1+2) = 2. Unknown creature ids give 0, and a tick before
    /// RestockedTick counts as zero intervals.
    /// </summary>
    public static int Available(KennelState kennel, string creatureId, long tick)
    {
        if (!CompanionContent.Creatures.TryGetValue(creatureId, out var c)) return 0;
        var intervals = Math.Max(0L, (tick - kennel.RestockedTick) / CompanionContent.KennelRestockTicks);
        return (int)Math.Min(c.MaxStock, kennel.Stock.GetValueOrDefault(creatureId) + intervals);
    }

    /// <summary>
    /// Writes Available's values into Stock and advances RestockedTick by whole intervals only, so
    /// a partial interval still counts toward the next restock.
    /// </summary>
    private static void Restock(KennelState kennel, long tick)
    {
        var intervals = (tick - kennel.RestockedTick) / CompanionContent.KennelRestockTicks;
        if (intervals <= 0) return;
        foreach (var c in CompanionContent.Creatures.Values)
            kennel.Stock[c.Id] = Available(kennel, c.Id, tick);
        kennel.RestockedTick += intervals * CompanionContent.KennelRestockTicks;
    }

    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        // Returns an error message on rejection and null on success.
        if (company.Phase == "Defeated") return "Restart the defeated company before kennel or bonding orders.";
        var tick = world.ElapsedTicks;
        switch (command.Type)
        {
            case BuyCommand:
                // Every check runs before any state changes, so a rejected order leaves the
                // company untouched.
                if (!CompanionContent.Creatures.TryGetValue(command.Value ?? "", out var animal)) return "Unknown kennel animal.";
                if (Available(company.Kennel, animal.Id, tick) < 1) return $"The national kennel has no {animal.Name.ToLowerInvariant()} allotted to this company; one more arrives every thirty minutes.";
                if (company.Depot.GetValueOrDefault("gold") < animal.Price) return $"A {animal.Name.ToLowerInvariant()} costs {animal.Price} home gold.";
                // Stock is restocked first, so the decrement applies to the capped, up-to-date
                // count instead of the stale stored value.
                Restock(company.Kennel, tick);
                company.Kennel.Stock[animal.Id]--;
                company.Kennel.Purchased++;
                Spend(company, "gold", animal.Price);
                // The world-wide entity counter makes the id unique and also picks the name
                // through AnimalName.
                var sequence = world.NextEntityId++;
                // The animal starts in KennelDelivery; Tick sets it idle once CompanionReadyTick
                // is reached.
                var creature = new TroopState
                {
                    Id = $"{company.Id}-companion-{sequence}", OwnerCompanyId = company.Id, Name = AnimalName(animal.Id, sequence),
                    Career = "Companion", Kind = "Companion", JobId = animal.Id, Health = animal.Health, MaxHealth = animal.Health,
                    Assignment = KennelDelivery, CompanionReadyTick = tick + CompanionContent.KennelDeliveryTicks, Trait = "Untrained", Potential = "Natural"
                };
                creature.Abilities.LastActivityTick = tick;
                company.Troops.Add(creature);
                EventLog.Log(world, company, $"Bought {creature.Name}, an untrained {animal.Name.ToLowerInvariant()}, for {animal.Price} gold; kennel keepers deliver it to the home depot in sixty seconds.", "Market", EventSubject.Troop(creature.Id));
                return null;
            case BondCommand:
                // TargetId names the handler and Value names the animal.
                var handler = company.Troops.FirstOrDefault(t => t.Id == command.TargetId);
                if (HandlerBlock(company, handler) is { } blocked) return blocked;
                // HandlerBlock returning null means the handler was found, hence the
                // null-forgiving operators.
                var existingCompanion = CompanionOf(company, handler!);
                if (existingCompanion is not null) return $"{handler!.Name} is already bonded to {existingCompanion.Name}; a handler keeps one companion until it dies.";
                var creatureTroop = company.Troops.FirstOrDefault(t => t.Id == command.Value);
                if (creatureTroop is null || !creatureTroop.Alive || creatureTroop.Kind != "Companion") return "Select a living kennel animal.";
                if (creatureTroop.HandlerId is not null) return "This animal is already bonded to another handler.";
                // An idle animal with a negative Cell has finished delivery and is not on the
                // lane.
                if (creatureTroop.Assignment != "idle" || creatureTroop.Cell >= 0) return "The animal must have arrived at the home depot and be idle.";
                if (company.Depot.GetValueOrDefault("food") < CompanionContent.BondingFood) return $"Bonding uses {CompanionContent.BondingFood} delivered home food.";
                Spend(company, "food", CompanionContent.BondingFood);
                // The base bonding time is shortened by the handler's ability value; see Duration.
                var bondDuration = Duration(company, handler!, CompanionContent.BondingTicks, tick);
                // Animal and handler both take the Bonding assignment. Tick completes both
                // together, and frees the handler if the animal stops matching.
                creatureTroop.HandlerId = handler!.Id; creatureTroop.Assignment = Bonding; creatureTroop.CompanionReadyTick = tick + bondDuration;
                handler.Assignment = Bonding;
                handler.Abilities.LastActivityTick = tick; creatureTroop.Abilities.LastActivityTick = tick;
                EventLog.Log(world, company, $"{handler.Name} began bonding with {creatureTroop.Name} ({bondDuration / 600d:0.#} minutes at home).", "Info", EventSubject.Troop(creatureTroop.Id));
                return null;
            case TrainCommand:
                var trained = company.Troops.FirstOrDefault(t => t.Id == command.TargetId);
                if (trained is null || !trained.Alive || trained.Kind != "Companion") return "Select a living companion.";
                // Bonded is set only when Tick completes bonding, so an animal that is still
                // bonding has a HandlerId but is not yet Bonded.
                if (!trained.Bonded) return "Bond this animal with a handler before training it.";
                var trainedAnimal = CompanionContent.Creatures[trained.JobId];
                if (!trainedAnimal.CanHold) return $"A {trainedAnimal.Name.ToLowerInvariant()} cannot be trained to hold the road in this slice.";
                if (trained.HoldingTrained) return "This companion already completed holding training.";
                if (trained.Assignment != "idle" || trained.Cell >= 0) return "Holding training needs the companion idle at home, off lane.";
                // Training runs through the bonded handler, who must pass the same idleness checks
                // as for bonding.
                var trainer = Find(company, trained.HandlerId);
                if (HandlerBlock(company, trainer) is { } trainBlocked) return trainBlocked;
                if (company.Depot.GetValueOrDefault("gold") < trainedAnimal.HoldingTrainingGold) return $"Holding training costs {trainedAnimal.HoldingTrainingGold} home gold.";
                Spend(company, "gold", trainedAnimal.HoldingTrainingGold);
                var duration = Duration(company, trainer!, trainedAnimal.HoldingTrainingTicks, tick);
                trained.Assignment = HoldingTraining; trained.CompanionReadyTick = tick + duration;
                trainer!.Assignment = HoldingTraining; trainer.Abilities.LastActivityTick = tick; trained.Abilities.LastActivityTick = tick;
                EventLog.Log(world, company, $"{trainer.Name} began holding training with {trained.Name} ({duration / 600d:0.#} minutes at home).", "Info", EventSubject.Troop(trained.Id));
                return null;
            default: return "Unknown companion order.";
        }
    }

    /// <summary>
    /// Returns the first failing reason, or null when the handler can start. First it checks that
    /// the handler exists, is alive, has a Beast bonding job and takes no course. Then it checks
    /// that the handler is off lane, not touring, idle and free of abilities, equipment work,
    /// shipment running and medical duty.
    /// </summary>
    private static string? HandlerBlock(CompanyState company, TroopState? handler)
    {
        if (handler is null || !handler.Alive || !IsBeastBonder(handler) || handler.TrainingJobId is not null) return "Select a living trained Handler or Bondwarden.";
        if (handler.Cell >= 0 || handler.TourUntilTick > 0 || handler.Assignment != "idle" || AbilityIntegration.Busy(handler) ||
            EquipmentSystem.IsBusy(company.Equipment, handler.Id) || company.Shipments.Any(s => s.RunnerId == handler.Id) || MedicalLogisticsSystem.IsBusy(company, handler.Id))
            return "The handler must be idle at home, off lane, with no course, work or travel.";
        return null;
    }

    /// <summary>
    /// Cuts the base ticks by the ability value clamped to [0, 0.5], rounds up, and never goes
    /// below 1. Example: 3000 ticks with value 0.2 gives 2400; a value of 0.8 is clamped to 0.5 and
    /// gives 1500.
    /// </summary>
    private static long Duration(CompanyState company, TroopState handler, long baseTicks, long tick) =>
        Math.Max(1L, (long)Math.Ceiling(baseTicks * (1d - Math.Clamp(AbilitySystem.Value(company, handler, CompanionSystem.HoldingTraining, tick), 0d, 0.5))));

    /// <summary>
    /// Subtracts with no floor, because callers check the balance first. It also lowers any
    /// recovery-protected amount of the resource by the same sum, floored at zero: protected 30,
    /// spend 50 leaves 0.
    /// </summary>
    private static void Spend(CompanyState company, string resource, decimal amount)
    {
        company.Depot[resource] = company.Depot.GetValueOrDefault(resource) - amount;
        if (company.RecoveryProtected.TryGetValue(resource, out var protectedAmount))
            company.RecoveryProtected[resource] = Math.Max(0m, protectedAmount - amount);
    }

    private static string AnimalName(string creatureId, long sequence)
    {
        // "hound" gets the first list; every other creature id gets the second.
        var names = creatureId == "hound" ? new[] { "Ash", "Bramble", "Cinder", "Dusk", "Ember", "Flint" } : new[] { "Tusk", "Bristle", "Mudlark", "Rook", "Thistle", "Gorse" };
        // The sequence is the global entity counter modulo six, so names repeat.
        return names[sequence % names.Length];
    }

    /// <summary>
    /// Blocks orders aimed at any non-person troop, except deploy and train-companion, which
    /// companions take; untargeted orders pass.
    /// </summary>
    public static string? RejectsNonPerson(CompanyState company, GameCommand command)
    {
        if (command.TargetId is null || command.Type is "deploy" or "train-companion") return null;
        foreach (var troop in company.Troops) if (troop.Id == command.TargetId) return troop.Kind == "Person"
            ? null : "Companions and summons cannot take person-only orders such as training, work, instruction, loadouts or national service.";
        return null;
    }
    /// <summary>
    /// Conjurer jobs and Spellcraft jobs are refused unless the troop's Potential is "Promising";
    /// all other jobs pass.
    /// </summary>
    public static string? TrainBlock(TroopState troop, string jobId) =>
        (jobId == "conjurer" || AbilityContent.InDiscipline(jobId, "Spellcraft")) && troop.Potential != "Promising"
            ? (jobId == "conjurer" ? "Conjuration" : "Spellcraft") + " requires rare magical aptitude; provisionally only " + "Promising".ToLowerInvariant() + " military recruits qualify."
            : null;
    public static bool IsBeastBonder(TroopState troop) => troop.Kind == "Person" && AbilityContent.InDiscipline(troop.JobId, "Beast bonding");
    /// <summary>
    /// Checks in order and returns the first reason. Summons are always refused. A companion needs
    /// to be alive and Bonded, free of delivery, bonding and training, and have a living handler.
    /// </summary>
    public static string? DeployBlock(CompanyState company, TroopState unit)
    {
        if (unit.Kind == "Summon") return "Summons appear only through their conjurer's ability.";
        if (!unit.Alive) return "Select a living companion.";
        if (!unit.Bonded) return "Bond this animal with a handler before deploying it.";
        if (unit.Assignment is KennelDelivery or Bonding or HoldingTraining) return "This companion is occupied by delivery, bonding or training.";
        if (Find(company, unit.HandlerId) is not { Alive: true }) return "This companion has no living handler.";
        return null;
    }

    /// <summary>
    /// Returns zero for an animal in delivery or an unknown creature. Otherwise the base rate is
    /// cut by the handler's "companion-upkeep" value clamped to [0, 0.5]. Example: 2 food per hour
    /// with value 0.25 gives 1.5. A missing or dead handler gives no discount.
    /// </summary>
    public static decimal FoodPerHour(CompanyState company, TroopState unit, long tick)
    {
        if (!EatsAtHome(unit) || !CompanionContent.Creatures.TryGetValue(unit.JobId, out var c)) return 0;
        var handler = Find(company, unit.HandlerId);
        var discount = handler is { Alive: true } ? Math.Clamp(AbilitySystem.Value(company, handler, "companion-upkeep", tick), 0d, 0.5d) : 0d;
        return c.FoodPerHour * (1 - (decimal)discount);
    }

    /// <summary>
    /// Summons to remove are collected in a list and removed after the loop, because removing from
    /// Troops inside the foreach would break the enumeration.
    /// </summary>
    public static void Tick(WorldState world, CompanyState company)
    {
        var tick = world.ElapsedTicks;
        List<TroopState>? removed = null; var anySummon = false;
        foreach (var unit in company.Troops)
        {
            if (unit.Kind == "Person")
            {
                // A handler stays in Bonding or HoldingTraining only while a living companion
                // shares that assignment; otherwise it goes back to idle.
                if (unit.Alive && unit.Assignment is Bonding or HoldingTraining && !HasWorkingCompanion(company, unit))
                {
                    unit.Assignment = "idle";
                    company.Revision++;
                }
                continue;
            }
            if (unit.Kind == "Summon")
            {
                anySummon = true;
                // A summon ends when it has died or its ExpiresAtTick has passed.
                var expired = !unit.Alive || tick >= unit.ExpiresAtTick;
                var summon = CompanionContent.Summons.GetValueOrDefault(unit.JobId);
                // Caster death ends a live summon only when its definition says "dissipates".
                if (!expired && summon?.CasterDeath == "dissipates")
                {
                    var caster = Find(company, unit.CasterId);
                    if (caster is not { Alive: true })
                    {
                        expired = true;
                        EventLog.Log(world, company, unit.Name + " dissipated as its conjurer fell.", "Combat", EventSubject.Troop(unit.CasterId ?? unit.Id));
                    }
                }
                // The list is created only when the first removal is needed.
                if (expired) (removed ??= []).Add(unit);
                continue;
            }
            if (!unit.Alive) continue;
            if (unit.Assignment == KennelDelivery)
            {
                if (tick < unit.CompanionReadyTick) continue;
                unit.Assignment = "idle"; unit.Abilities.LastActivityTick = tick; company.Revision++;
                EventLog.Log(world, company, unit.Name + " arrived at the home depot from the national kennel, untrained and awaiting a handler.", "Completion", EventSubject.Troop(unit.Id));
                continue;
            }
            // An animal with no handler is idle at home and needs no timing.
            if (unit.HandlerId is null) continue;
            var handler = Find(company, unit.HandlerId);
            // If the handler is gone, a Bonded animal dies with it: health 0, off lane, with
            // "lost" shown by Status. An animal still bonding returns to unbonded idle. Because
            // Bonded is set before training starts, an animal in holding training is lost.
            if (handler is null || !handler.Alive)
            {
                if (unit.Bonded)
                {
                    unit.Health = 0; unit.Cell = -1; unit.Assignment = "lost"; unit.EnemyEffects.Clear(); company.Revision++;
                    EventLog.Log(world, company, unit.Name + " was lost with " + (handler?.Name ?? "its handler") + "; a companion does not outlive its bond.", "Loss", EventSubject.Troop(unit.Id));
                }
                else
                {
                    unit.HandlerId = null; unit.Assignment = "idle"; unit.CompanionReadyTick = 0; company.Revision++;
                    EventLog.Log(world, company, unit.Name + "'s bonding stopped when its handler fell; it remains unbonded at home.", "Loss", EventSubject.Troop(unit.Id));
                }
                continue;
            }
            // Finishing bonding sets Bonded, finishing training sets HoldingTrained, and both
            // animal and handler return to idle.
            if (unit.Assignment is Bonding or HoldingTraining && tick >= unit.CompanionReadyTick)
            {
                var bonding = unit.Assignment == Bonding; if (bonding) unit.Bonded = true; else unit.HoldingTrained = true;
                unit.Assignment = "idle"; handler.Assignment = "idle"; unit.Abilities.LastActivityTick = tick; handler.Abilities.LastActivityTick = tick;
                company.Revision++;
                EventLog.Log(world, company, bonding ? handler.Name + " bonded with " + unit.Name + "; it may now deploy beside the company."
                    : unit.Name + " completed holding training and can now block the road.", "Completion", EventSubject.Troop(unit.Id));
            }
        }
        // Squad capacity is checked only in ticks where summons exist.
        if (anySummon) EnforceCapacity(company, ref removed);
        if (removed is null) return;
        foreach (var summon in removed) company.Troops.Remove(summon);
        company.Revision++;
    }

    /// <summary>
    /// Counts the units holding a cell in each squad, leaving out those already marked for removal.
    /// It then walks Troops backwards and marks living summons while their squad is over
    /// MaxSquadMembers. Summons are appended when created, so the newest go first. Example: cap 6
    /// with 7 occupiers, two of them summons, removes only the last-added summon.
    /// </summary>
    private static void EnforceCapacity(CompanyState company, ref List<TroopState>? removed)
    {
        var counts = new Dictionary<int, int>();
        foreach (var unit in company.Troops) if (Occupies(unit) && removed?.Contains(unit) != true) counts[unit.Squad] = counts.GetValueOrDefault(unit.Squad) + 1;
        for (var index = company.Troops.Count - 1; index >= 0; index--)
        {
            var unit = company.Troops[index];
            if (unit.Kind != "Summon" || !unit.Alive || removed?.Contains(unit) == true || counts.GetValueOrDefault(unit.Squad) <= FormationSystem.MaxSquadMembers) continue;
            counts[unit.Squad]--; (removed ??= []).Add(unit);
        }
    }

    /// <summary>
    /// A unit holds a cell when it is alive, its cell lies inside the squad grid, and it is not
    /// touring. Persons count only with a Military career.
    /// </summary>
    private static bool Occupies(TroopState t) => t.Alive && t.Cell is >= 0 and < FormationSystem.CellsPerSquad && t.TourUntilTick == 0 && (t.Kind != "Person" || t.Career == "Military");

    /// <summary>
    /// Makes one attack attempt. A companion needs Bonded and a living handler, and the damage is
    /// credited to itself. Any other unit is treated as a summon, whose damage is credited to its
    /// caster.
    /// </summary>
    public static void Act(WorldState world, CompanyState company, TroopState unit)
    {
        var tick = world.ElapsedTicks;
        if (!unit.Alive || unit.AttackReadyTick > tick || EnemyBehaviorSystem.IsStunned(unit, tick)) return;
        double damage, seconds; int range; string? sourceId; TroopState? handler = null;
        if (unit.Kind == "Companion")
        {
            if (!unit.Bonded || !CompanionContent.Creatures.TryGetValue(unit.JobId, out var creature)) return;
            handler = Find(company, unit.HandlerId);
            if (handler is not { Alive: true }) return;
            damage = creature.Damage; seconds = creature.AttackSeconds; range = creature.Range; sourceId = unit.Id;
        }
        else
        {
            if (!CompanionContent.Summons.TryGetValue(unit.JobId, out var summon) || tick >= unit.ExpiresAtTick) return;
            damage = summon.Damage; seconds = summon.AttackSeconds; range = summon.Range; sourceId = unit.CasterId;
        }
        // The unit's depth must be less than its range, and it strikes the nearest enemy within
        // reach.
        if (sourceId is null || FormationSystem.Depth(unit) >= range || NearestInReach(company, range) is not { } target) return;
        // Base damage is scaled by the supply multiplier before any command boost.
        double baseDamage = damage * SupplySystem.CombatMultiplier(unit), boost = 0;
        if (handler is not null)
        {
            // A pending command buff adds base × power, capped at MaxCommandBonus, and is removed
            // on use, so it boosts only one attack.
            var command = handler.Abilities.Buffs.FirstOrDefault(b => b.Effect == "command" && b.TargetId == unit.Id && b.UntilTick > tick);
            if (command is not null) { boost = baseDamage * Math.Clamp(command.Power, 0, CompanionContent.MaxCommandBonus); handler.Abilities.Buffs.Remove(command); }
        }
        // Damage is capped at the target's remaining health, so the credited contributions never
        // exceed the health removed.
        double total = Math.Min(target.Health, baseDamage + boost);
        if (total <= 0) return;
        // The boost's part of the dealt damage is credited to the handler in proportion. Example:
        // base 10, boost 5, target health 9 gives total 9, boostShare 3, so the source gets 6 and
        // the handler 3.
        double boostShare = boost > 0 ? total * boost / (baseDamage + boost) : 0;
        target.Health -= total;
        target.Contributions[sourceId] = target.Contributions.GetValueOrDefault(sourceId) + (total - boostShare);
        if (boostShare > 0) target.Contributions[handler!.Id] = target.Contributions.GetValueOrDefault(handler.Id) + boostShare;
        unit.AttackReadyTick = tick + (long)(seconds * GameSimulation.TicksPerSecond); unit.Abilities.LastActivityTick = tick; company.LastCombatTick = tick;
    }

    /// <summary>
    /// Picks the living enemy with the lowest Position within ContactBand + (range − 1) ×
    /// RankDepth, so range 1 reaches only the contact band.
    /// </summary>
    private static EnemyState? NearestInReach(CompanyState company, int range)
    {
        EnemyState? result = null;
        foreach (var enemy in company.Enemies)
            if (enemy.Health > 0 && enemy.Position <= EnemyBehaviorSystem.ContactBand + (range - 1) * EnemyBehaviorSystem.RankDepth &&
                (result is null || enemy.Position < result.Position)) result = enemy;
        return result;
    }

    /// <summary>
    /// Returns true only when the ability took effect. Unhandled effects, or a field company
    /// different from the owner company, return false.
    /// </summary>
    public static bool TryAbility(WorldState world, CompanyState fieldCompany, TroopState field, CompanyState ownerCompany, TroopState owner, AbilityDefinition ability, int enemiesInReach)
    {
        if (!ReferenceEquals(fieldCompany, ownerCompany)) return false;
        var tick = world.ElapsedTicks; var width = FormationSystem.RoadWidth(fieldCompany);
        switch (ability.Effect)
        {
            // Needs a bonded, fielded companion with a target in reach, and no unexpired command
            // buff already pending for it. The buff sits on the handler until Act uses it up.
            case "command": // ready companion attack slot receives a damage boost
                {
                    var companion = CompanionOf(fieldCompany, owner);
                    if (companion is not { Bonded: true } || !FormationSystem.IsFielded(fieldCompany, companion, width)) return false;
                    var range = CompanionContent.Creatures[companion.JobId].Range;
                    if (FormationSystem.Depth(companion) >= range || NearestInReach(fieldCompany, range) is null) return false;
                    if (owner.Abilities.Buffs.Any(b => b.Effect == "command" && b.TargetId == companion.Id && b.UntilTick > tick)) return false;
                    owner.Abilities.Buffs.Add(new AbilityBuff { AbilityId = ability.Id, TargetId = companion.Id, Effect = "command", Power = Math.Clamp(ability.Power, 0, CompanionContent.MaxCommandBonus), UntilTick = tick + Math.Max(1, ability.DurationTicks) });
                    return true;
                }
            // Needs a bonded, fielded companion and a living enemy in the contact band. The guard
            // buff goes on the companion, and its power adds the handler's covering bond value.
            case "companion-guard":
                {
                    var companion = CompanionOf(fieldCompany, owner);
                    if (companion is not { Bonded: true } || !FormationSystem.IsFielded(fieldCompany, companion, width)) return false;
                    if (!fieldCompany.Enemies.Any(e => e.Health > 0 && e.Position <= EnemyBehaviorSystem.ContactBand)) return false;
                    if (companion.Abilities.Buffs.Any(b => b.AbilityId == ability.Id && b.UntilTick > tick)) return false;
                    companion.Abilities.Buffs.Add(new AbilityBuff { AbilityId = ability.Id, TargetId = companion.Id, Effect = "guard", Power = ability.Power + AbilitySystem.CoveringBond(ownerCompany, owner, companion, tick), UntilTick = tick + Math.Max(1, ability.DurationTicks) });
                    return true;
                }
            // Needs an enemy in reach, a summon definition for the ability, a fielded caster and a
            // free cell in the caster's squad.
            case "summon":
                {
                    if (enemiesInReach < 1 || CompanionContent.SummonFor(ability.Id) is not { } summon || !FormationSystem.IsFielded(fieldCompany, field, width)) return false;
                    if (SummonCell(fieldCompany, field.Squad, summon) is not { } cell) return false;
                    // The ability value, clamped to [0, 1], lengthens the duration by up to 100%.
                    // Example: 600 ticks with value 0.25 gives 750.
                    var duration = (long)Math.Ceiling(summon.DurationTicks * (1 + Math.Clamp(AbilitySystem.Value(ownerCompany, owner, "summon-duration", tick), 0, 1)));
                    // AttackReadyTick is set one tick ahead, so the new summon can attack from the
                    // next tick.
                    var entity = new TroopState
                    {
                        Id = $"{fieldCompany.Id}-summon-{world.NextEntityId++}", OwnerCompanyId = owner.OwnerCompanyId, Name = summon.Name,
                        Career = "Summon", Kind = "Summon", JobId = summon.Id, Health = summon.Health, MaxHealth = summon.Health,
                        Squad = field.Squad, Cell = cell, Assignment = Summoned, CasterId = owner.Id, SummonAbilityId = ability.Id,
                        ExpiresAtTick = tick + duration, AttackReadyTick = tick + 1, Trait = "Summoned", Potential = "None"
                    };
                    entity.Abilities.LastActivityTick = tick;
                    fieldCompany.Troops.Add(entity);
                    return true;
                }
            default: return false;
        }
    }

    /// <summary>
    /// Returns null when the squad already has MaxSquadMembers occupiers. Cells are reserved from
    /// the emergency shape when reshaped, otherwise from the chosen cells. Free cells whose rank
    /// (cell / SquadColumns) is allowed are ordered by distance from the preferred rank, then by
    /// index. The cast to int? makes an empty result give null instead of 0.
    /// </summary>
    public static int? SummonCell(CompanyState company, int squad, SummonDefinition summon)
    {
        var occupied = new HashSet<int>();
        foreach (var unit in company.Troops) if (Occupies(unit) && unit.Squad == squad) occupied.Add(unit.Cell);
        if (occupied.Count >= FormationSystem.MaxSquadMembers) return null;
        var record = company.Formation.SquadRecord(squad);
        var reserved = record is null ? [] : record.EmergencyReshaped ? record.EmergencyCells.ToHashSet() : record.ChosenCells.Values.ToHashSet();
        return Enumerable.Range(0, FormationSystem.CellsPerSquad)
            .Where(cell => !occupied.Contains(cell) && !reserved.Contains(cell) && summon.AllowedRanks.Contains(cell / FormationSystem.SquadColumns))
            .OrderBy(cell => Math.Abs(cell / FormationSystem.SquadColumns - summon.PreferredRank)).ThenBy(cell => cell)
            .Cast<int?>().FirstOrDefault();
    }

    /// <summary>
    /// Cells taken by living on-lane summons in the given squad.
    /// </summary>
    public static HashSet<int> SummonCells(CompanyState company, int squad)
    {
        var result = new HashSet<int>();
        foreach (var unit in company.Troops)
            if (unit.Kind == "Summon" && unit.Alive && unit.Cell >= 0 && unit.Squad == squad) result.Add(unit.Cell);
        return result;
    }

    /// <summary>
    /// Persons return false and are left to the caller. Companions and summons return true and have
    /// their enemy effects cleared; dead summons are removed later by Tick.
    /// </summary>
    public static bool OnFell(WorldState world, CompanyState company, TroopState unit)
    {
        if (unit.Kind == "Person") return false;
        unit.EnemyEffects.Clear();
        if (unit.Kind == "Companion")
        {
            company.Revision++;
            EventLog.Log(world, company, unit.Name + ", a companion, fell in battle; its experience is lost. A surviving handler may bond a replacement.", "Loss", EventSubject.Troop(unit.Id));
        }
        return true; // summons dissipate through Tick
    }

    public static string Status(TroopState unit, long tick)
    {
        // Formats the remaining ticks as mm:ss, with negatives shown as 00:00. Example: 75 seconds
        // shows "01:15".
        static string Clock(long ticks) { var seconds = Math.Max(0L, ticks / GameSimulation.TicksPerSecond); return $"{seconds / 60:00}:{seconds % 60:00}"; }
        if (unit.Kind == "Summon") return "SUMMON " + Clock(unit.ExpiresAtTick - tick);
        // "lost" is set by Tick when a bonded animal's handler is gone; any other death shows as
        // fallen.
        if (!unit.Alive) return unit.Assignment == "lost" ? "LOST WITH HANDLER" : "FALLEN";
        var name = CompanionContent.Creatures.GetValueOrDefault(unit.JobId)?.Name.ToUpperInvariant() ?? unit.JobId;
        return unit.Assignment switch
        {
            KennelDelivery => $"{name} ARRIVING {Clock(unit.CompanionReadyTick - tick)}",
            Bonding => $"{name} BONDING {Clock(unit.CompanionReadyTick - tick)}",
            HoldingTraining => $"{name} TRAINING {Clock(unit.CompanionReadyTick - tick)}",
            _ => unit.Bonded ? $"{name} BONDED{(IsHoldingCompanion(unit) ? " / HOLDS" : "")}" : $"{name} UNBONDED"
        };
    }
}
