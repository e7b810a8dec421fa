/*
 * Manages a company pulling its front line back to a rear zone. Execute parses the mode, fallback,
 * trigger and station orders into the shared company.Withdrawal state, and Rejects blocks
 * conflicting orders. Retreat, or EvaluateTrigger when a conditional retreat fires, calls Start,
 * which gives each withdrawing troop a leg. Tick then moves each leg from Covering through
 * Disengaging and Traveling to Arrived, and passes a staged order from stage 1 to stage 2. Once no
 * leg is still on the way, Complete either sends survivors on to a farther fallback or re-forms
 * them and calls FallBack, which moves the company's zone and engages soldiers stationed there.
 * Pursue lets enemies in the pursuit band strike troops on the road.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

/// <summary>
/// Conditional retreat, designated fallback positions, staged withdrawal
/// and fallback-position stationing.
/// </summary>
public static class WithdrawalSystem
{
    /// <summary>
    /// Mode values kept in WithdrawalState.Mode and copied into each order by Start; the mode order
    /// maps trimmed, lowercased input onto them.
    /// </summary>
    public const string Staged = "Staged";
    public const string Simultaneous = "Simultaneous";

    /// <summary>Trigger metric: troops alive in the front squad rank.</summary>
    public const string AliveTrigger = "alive";
    /// <summary>Trigger metric: the front squad rank's health as a share of
    /// its maximum health.</summary>
    public const string HealthTrigger = "health";

    /// <summary>The front element holds while the rear disengages.</summary>
    public const string Covering = "Covering";
    /// <summary>Breaking contact before the march back.</summary>
    public const string Disengaging = "Disengaging";
    /// <summary>
    /// HasLeftLine treats both of these stages as out of the line, and Abort sends troops in either
    /// stage home idle; Arrived legs wait until every other leg stops traveling.
    /// </summary>
    public const string Traveling = "Traveling";
    public const string Arrived = "Arrived";

    /// <summary>
    /// Command type strings. Handles does not include RetreatCommand; retreats go through Retreat,
    /// and Rejects refuses a second one while a withdrawal is active. StationedAssignment is the
    /// troop Assignment written by Station, and Release resets it to idle only while it is
    /// unchanged.
    /// </summary>
    public const string RetreatCommand = "retreat";
    public const string ModeCommand = "withdrawal-mode";
    public const string FallbackCommand = "fallback";
    public const string TriggerCommand = "retreat-trigger";
    public const string StationCommand = "station";
    public const string StationedAssignment = "stationed";

    /// <summary>Ticks a breaking-contact element spends disengaging
    /// before it can move on.</summary>
    public const int DisengageTicks = 80;

    /// <summary>Ticks a traveling element spends per zone of distance.
    /// Elements that have arrived wait for the formation to re-form.</summary>
    public const int TravelTicksPerZone = 200;

    /// <summary>Enemy position at or below which enemies can strike
    /// withdrawing troops.</summary>
    public const float PursuitBand = 32f;

    /// <summary>
    /// Highest count an alive trigger accepts; the trigger order checks thresholds against the
    /// range 1 to this value.
    /// </summary>
    public const int MaxAliveThreshold = 14;

    /// <summary>Whether a command belongs to this system.</summary>
    public static bool Handles(string type) =>
        type == ModeCommand || type == FallbackCommand ||
        type == TriggerCommand || type == StationCommand;

    /// <summary>
    /// Start sets Current. Abort clears it, and so does Complete, unless survivors are sent on to a
    /// farther fallback.
    /// </summary>
    public static bool Active(CompanyState company) =>
        company.Withdrawal.Current != null;

    /// <summary>Whether a troop is breaking contact.</summary>
    public static bool IsDisengaging(TroopState troop) =>
        troop.Withdrawal is { Stage: Disengaging };

    /// <summary>Out of the front line already: on the road or arrived.</summary>
    public static bool HasLeftLine(TroopState troop) =>
        troop.Withdrawal is { Stage: Traveling or Arrived };

    /// <summary>Home (zone 0) and any designated fallback position are
    /// always valid withdrawal destinations; home is implicit, never
    /// recorded in <see cref="WithdrawalState.Fallbacks"/>.</summary>
    public static bool IsDesignated(CompanyState company, int zone) =>
        zone == 0 || company.Withdrawal.Fallbacks.Contains(zone);

    /// <summary>Whether a troop is parked at a designated fallback
    /// position instead of its current-zone assignment; see
    /// <see cref="WithdrawalState.Stationed"/>.</summary>
    public static bool IsStationed(CompanyState company, TroopState troop) =>
        company.Withdrawal.Stationed.ContainsKey(troop.Id);

    /// <summary>The reason a command cannot be accepted while a withdrawal
    /// is under way or its target is stationed, or null.</summary>
    public static string? Rejects(CompanyState company, GameCommand command)
    {
        // While an order is active, a second retreat and any deploy, formation-depth, advance or
        // station order are refused until the formation re-forms.
        if (Active(company))
        {
            if (command.Type == RetreatCommand)
                return "A withdrawal is already under way.";
            if (command.Type is "deploy" or "formation-depth" or "advance"
                or StationCommand)
                return "A withdrawal is under way. Wait until the formation re-forms.";
        }
        // Station orders are excluded here so that a stationed soldier can still be released with
        // a negative zone. Any other order aimed at a stationed soldier is refused.
        if (command.TargetId is { } targetId && command.Type != StationCommand &&
            company.Withdrawal.Stationed.ContainsKey(targetId))
            return "This soldier is stationed at a fallback position. Release it first.";
        return null;
    }

    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        // A defeated company refuses every withdrawal order before its value is parsed.
        if (company.Phase == "Defeated") return "This company has fallen.";
        var withdrawal = company.Withdrawal;
        switch (command.Type)
        {
            case ModeCommand:
            {
                // A null value counts as empty. For example " STAGED " becomes Staged, while
                // anything unrecognised yields null and the usage message.
                var mode = (command.Value ?? "").Trim().ToLowerInvariant() switch
                {
                    "staged" => Staged,
                    "simultaneous" => Simultaneous,
                    _ => null,
                };
                if (mode == null) return "Use staged or simultaneous.";
                // Re-issuing the current mode is refused instead of logging a duplicate event.
                if (mode == withdrawal.Mode) return $"Withdrawal is already {mode.ToLowerInvariant()}.";
                withdrawal.Mode = mode;
                EventLog.Log(world, company, mode == Staged
                    ? "Withdrawal orders: staged. Rear elements withdraw first while the front covers them."
                    : "Withdrawal orders: simultaneous. The whole formation disengages at once.", "Info");
                return null;
            }
            case FallbackCommand:
            {
                // Expects "zone:on" or "zone:off", for example "3:on". Exactly two parts are
                // required, so "3:on:x" fails, and the on/off part is matched exactly, without
                // trimming or lowercasing.
                var parts = (command.Value ?? "").Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var zone) ||
                    parts[1] is not ("on" or "off"))
                    return "Use zone:on or zone:off.";
                // Zone 0 cannot be designated because IsDesignated already counts home as a
                // fallback.
                if (zone is < 1 or > GameContent.MaxZone)
                    return $"Fallback positions are zones 1 to {GameContent.MaxZone}; home is always a fallback.";
                if (parts[1] == "on")
                {
                    if (withdrawal.Fallbacks.Contains(zone))
                        return $"Zone {zone} is already a designated fallback.";
                    withdrawal.Fallbacks.Add(zone);
                    // The list is kept ascending after each addition; the rest of the code takes
                    // the nearest fallback with Max over a filtered list, so it does not depend on
                    // this order.
                    withdrawal.Fallbacks.Sort();
                    EventLog.Log(world, company,
                        $"Zone {zone} designated as a fallback position. Automatic retreats may re-form there.", "Info",
                        EventSubject.Zone(zone));
                    return null;
                }
                // Remove returns false when the zone was never designated, which gives the error
                // without changing anything.
                if (!withdrawal.Fallbacks.Remove(zone))
                    return $"Zone {zone} is not a designated fallback.";
                // Un-designating a zone also releases every soldier stationed there; the count is
                // only used in the log text.
                var released = Release(company, s => s == zone);
                EventLog.Log(world, company, $"Zone {zone} is no longer a fallback position" +
                    (released > 0 ? $"; {released} stationed soldier{(released == 1 ? "" : "s")} returned home" : "") + ".", "Info",
                    EventSubject.Zone(zone));
                return null;
            }
            case TriggerCommand:
            {
                // Lowercased before splitting, so "Health:40" is read as "health:40".
                var text = (command.Value ?? "").Trim().ToLowerInvariant();
                if (text == "off")
                {
                    if (withdrawal.TriggerKind == "") return "No conditional retreat is set.";
                    // An empty TriggerKind means no conditional retreat; EvaluateTrigger returns
                    // at once in that case.
                    withdrawal.TriggerKind = "";
                    withdrawal.TriggerThreshold = 0;
                    EventLog.Log(world, company, "Conditional retreat cleared.", "Info");
                    return null;
                }
                var parts = text.Split(':');
                if (parts.Length != 2 || parts[0] is not (AliveTrigger or HealthTrigger) ||
                    !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var threshold))
                    return "Use off, alive:count or health:percent.";
                // The pattern "is < 1 or > MaxAliveThreshold" binds before &&, so each range check
                // applies only to its own trigger kind.
                if (parts[0] == AliveTrigger && threshold is < 1 or > MaxAliveThreshold)
                    return $"An alive threshold must be 1 to {MaxAliveThreshold}.";
                // Health thresholds are whole percentages from 1 to 99. For example "health:40"
                // fires once the front rank holds less than 40% of its maximum health.
                if (parts[0] == HealthTrigger && threshold is < 1 or > 99)
                    return "A health threshold must be 1 to 99 percent.";
                // Setting a new trigger replaces any previous one; EvaluateTrigger clears both
                // fields when the trigger fires, so it acts only once.
                withdrawal.TriggerKind = parts[0];
                withdrawal.TriggerThreshold = threshold;
                EventLog.Log(world, company,
                    "Conditional retreat set: withdraw to the nearest designated fallback when the front squad rank " +
                    (parts[0] == AliveTrigger ? $"has fewer than {threshold} alive" : $"falls below {threshold}% health") +
                    ". It fires once.", "Info");
                return null;
            }
            case StationCommand:
                return Station(world, company, command);
            default:
                return "Unknown withdrawal order.";
        }
    }

    private static string? Station(WorldState world, CompanyState company, GameCommand command)
    {
        // The target is looked up by Id among the company's troops; only a living troop of kind
        // "Person" can be stationed or released.
        var troop = company.Troops.FirstOrDefault(t => t.Id == command.TargetId);
        if (troop == null || !troop.Alive || troop.Kind != "Person")
            return "Select a living soldier.";
        // The value is a zone number, and any negative number, such as "-1", releases the soldier.
        if (!int.TryParse(command.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone))
            return "Use a fallback zone, or -1 to release.";
        var withdrawal = company.Withdrawal;
        // Release is handled before the phase and final-stand checks, so a soldier can be released
        // at any time. Its assignment is set straight to idle.
        if (zone < 0)
        {
            if (!withdrawal.Stationed.Remove(troop.Id)) return "This soldier is not stationed.";
            troop.Assignment = "idle";
            EventLog.Log(world, company, $"{troop.Name} left the fallback station and returned home.", "Info", EventSubject.Troop(troop.Id));
            return null;
        }
        if (company.FinalStand.Active) return "The home base is in a final stand.";
        if (company.Phase == "Preparation") return "Fallback stations begin once defense starts.";
        if (withdrawal.Stationed.ContainsKey(troop.Id))
            return "This soldier is already stationed. Release it first.";
        // Every condition must hold: a trained military soldier not in training, not on tour, not
        // standing in a formation cell, idle, and not busy with abilities, equipment, transport or
        // the final-stand line.
        if (troop.Career != "Military" ||
            troop.JobId == "recruit" || troop.TrainingJobId != null ||
            troop.TourUntilTick > 0 || troop.Cell >= 0 || troop.Assignment != "idle" ||
            troop.Deserted || AbilityIntegration.Busy(troop) ||
            EquipmentSystem.IsBusy(company.Equipment, troop.Id) ||
            TransportSystem.IsTraveling(company, troop.Id) || company.FinalStand.LineIds.Contains(troop.Id))
            return "Only a trained, idle off-lane soldier can be stationed.";
        // Only zones behind the front qualify. With the front at zone 4, zones 1 to 3 are allowed;
        // home cannot be a station.
        if (zone is < 1 || zone >= company.Zone)
            return "Station soldiers at a zone behind the current front.";
        if (!withdrawal.Fallbacks.Contains(zone))
            return $"Designate zone {zone} as a fallback before stationing soldiers there.";
        // Entries already at this zone are counted against FormationSystem.Capacity(2, 2), one
        // entry per soldier.
        if (withdrawal.Stationed.Count(s => s.Value == zone) >= FormationSystem.Capacity(2, 2))
            return "That fallback position is full.";
        // Stationed maps a troop Id to its fallback zone. IsStationed, StationClamp,
        // EngageStationed and Release all read this map.
        withdrawal.Stationed[troop.Id] = zone;
        troop.Assignment = StationedAssignment;
        EventLog.Log(world, company, $"{troop.Name} is stationed at fallback zone {zone}. Stationed soldiers join the line automatically if the front falls back to them; nobody else deploys automatically.",
            "Info", EventSubject.Troop(troop.Id));
        return null;
    }

    /// <summary>Orders the front line to withdraw. The destination zone
    /// defaults to one behind the front; a command value may name a
    /// farther one.</summary>
    public static string? Retreat(WorldState world, CompanyState company, string? value)
    {
        // At zone 0 there is nothing behind the front, and a defeated company cannot retreat.
        if (company.Zone == 0 || company.Phase == "Defeated")
            return "There is no rear zone to retreat to.";
        // The default is one zone back. A given value overrides it and must lie from 0 to Zone-1:
        // with the front at 5, "2" is accepted and "5" is refused.
        var destination = company.Zone - 1;
        if (!string.IsNullOrWhiteSpace(value) &&
            (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out destination) ||
             destination < 0 || destination >= company.Zone))
            return $"Choose a destination zone from 0 to {company.Zone - 1}.";
        // StationClamp may move the destination forward so that no living stationed soldier is
        // left behind. For example, from zone 5 toward 1 with a soldier stationed at 3, the
        // company retreats to 3.
        destination = StationClamp(company, company.Zone, destination);
        var withdrawers = Withdrawers(company);
        // A contested withdrawal only when an enemy is within the pursuit band.
        var advancing = company.Enemies.Any(e => e.Position <= PursuitBand);
        // With no enemy inside the pursuit band, or nobody standing in a formation cell, the
        // company falls back at once without any legs, and FallBack reports no survivor count.
        if (!advancing || withdrawers.Count == 0)
        {
            FallBack(world, company, destination, null);
            return null;
        }
        // A contested retreat ordered by the player is started as non-automatic, so Complete never
        // sends its survivors on past an undesignated destination.
        Start(world, company, destination, false, withdrawers);
        return null;
    }

    /// <summary>
    /// Replaces the whole withdrawal state, which drops fallbacks, stationed entries, the trigger,
    /// the mode and any current order; troop legs and assignments are not touched here.
    /// </summary>
    public static void Reset(CompanyState company) => company.Withdrawal = new WithdrawalState();

    public static void Tick(WorldState world, CompanyState company)
    {
        var withdrawal = company.Withdrawal;
        // Entries whose troop is missing or dead are pruned every tick. The keys are copied with
        // ToList first because entries are removed during the loop.
        if (withdrawal.Stationed.Count > 0)
            foreach (var id in withdrawal.Stationed.Keys.ToList())
            {
                var troop = company.Troops.FirstOrDefault(t => t.Id == id);
                if (troop == null || !troop.Alive)
                {
                    withdrawal.Stationed.Remove(id);
                    company.Revision++;
                }
            }
        // With no order under way, the tick only checks the conditional retreat; an order it
        // starts has its legs advanced from the next tick on.
        var order = withdrawal.Current;
        if (order == null)
        {
            EvaluateTrigger(world, company);
            return;
        }
        // A defeat or final stand overtakes the withdrawal.
        if (company.FinalStand.Active || company.Phase is "Defeated" or "FinalStand" or "Recovering")
        {
            Abort(world, company);
            return;
        }
        // Legs of dead troops are cleared, so they can neither block stage changes nor completion.
        var now = world.ElapsedTicks;
        var legs = new List<TroopState>();
        foreach (var troop in company.Troops)
            if (troop.Withdrawal != null)
            {
                if (!troop.Alive) troop.Withdrawal = null;
                else legs.Add(troop);
            }
        foreach (var troop in legs)
        {
            var leg = troop.Withdrawal!;
            // A stunned troop does not count down; DelayedTicks only records the delay. Otherwise,
            // after DisengageTicks (80) ticks, it travels for 200 ticks per zone crossed. For
            // example, from zone 5 to zone 3 it travels for 400 ticks.
            if (leg.Stage == Disengaging)
            {
                if (EnemyBehaviorSystem.IsStunned(troop, now)) leg.DelayedTicks++;
                else if (--leg.RemainingTicks <= 0)
                {
                    leg.Stage = Traveling;
                    leg.RemainingTicks = TravelTicksPerZone * (order.FromZone - order.Destination);
                    company.Revision++;
                }
            }
            else if (leg.Stage == Traveling && --leg.RemainingTicks <= 0)
            {
                // An arrived leg stays in place until no other leg is Covering, Disengaging or
                // Traveling.
                leg.Stage = Arrived;
                leg.RemainingTicks = 0;
                company.Revision++;
            }
        }
        // In a staged order, once no rear leg is still disengaging, whether because they are
        // traveling or because they died, the covering front starts its own DisengageTicks
        // countdown. Simultaneous orders begin at stage 2 and never take this path.
        if (order.Stage == 1 && !legs.Any(t => t.Withdrawal!.Stage == Disengaging))
        {
            order.Stage = 2;
            foreach (var troop in legs.Where(t => t.Withdrawal!.Stage == Covering))
            {
                troop.Withdrawal!.Stage = Disengaging;
                troop.Withdrawal.RemainingTicks = DisengageTicks;
            }
            company.Revision++;
            EventLog.Log(world, company, "The rear element has disengaged. The covering front element now disengages.",
                "Combat", EventSubject.Zone(order.FromZone));
        }
        // Completes when every remaining leg has Arrived, or when no living legs remain at all;
        // Complete then reports a failed withdrawal unless a soldier is stationed at the
        // destination.
        if (!legs.Any(t => t.Withdrawal!.Stage is Covering or Disengaging or Traveling))
            Complete(world, company, order, legs);
    }

    /// <summary>An enemy within the pursuit band whose attack is ready
    /// strikes the traveling troop with the most distance left, unless a
    /// living defender blocks it.</summary>
    public static void Pursue(WorldState world, CompanyState company, EnemyState enemy,
        IReadOnlyList<TroopState> defenders)
    {
        // Strikes only while an order is active, from an enemy at or inside PursuitBand whose
        // attack is ready this tick.
        if (company.Withdrawal.Current == null ||
            enemy.Position > PursuitBand || enemy.AttackReadyTick > world.ElapsedTicks)
            return;
        // Any living defender that CompanionSystem.Blocks accepts stops the strike altogether.
        if (defenders.Any(d => d.Alive && CompanionSystem.Blocks(d)))
            return;
        // Only Traveling legs can be targeted. The one with the most RemainingTicks is chosen, and
        // a tie goes to the ordinal-smallest Id: with "A" and "B" both at 300, "A" is struck.
        TroopState? target = null;
        foreach (var troop in company.Troops)
            if (troop.Alive && troop.Withdrawal is { Stage: Traveling } leg &&
                (target == null || leg.RemainingTicks > target.Withdrawal!.RemainingTicks ||
                 (leg.RemainingTicks == target.Withdrawal!.RemainingTicks && string.CompareOrdinal(troop.Id, target.Id) < 0)))
                target = troop;
        if (target == null) return;
        // Damage comes from the enemy template through EnemyBehaviorSystem.Damage. The attack
        // cooldown is then reset to AttackSeconds times TicksPerSecond, so each enemy strikes at
        // most once per cooldown.
        var template = GameContent.Enemies[enemy.TemplateId];
        var raw = EnemyBehaviorSystem.Damage(company, enemy, template.Damage, world.ElapsedTicks);
        HitTraveler(world, company, target, raw, template.AttackSeconds);
        enemy.AttackReadyTick = world.ElapsedTicks + (long)(template.AttackSeconds * GameSimulation.TicksPerSecond);
        company.LastCombatTick = world.ElapsedTicks;
    }

    private static void HitTraveler(WorldState world, CompanyState company, TroopState target,
        double raw, double useSeconds)
    {
        // The owning company and vessel may adjust the incoming damage.
        var (owner, vessel) = AbilityIntegration.Owner(world, company, target);
        // Flat armor from equipment is subtracted first, with a floor of 0.25 before abilities
        // adjust the amount. For example, raw 5 against armor 6 becomes 0.25.
        var equipment = owner.Equipment;
        var amount = AbilitySystem.IncomingDamage(owner, vessel,
            Math.Max(0.25, raw - EquipmentSystem.GetBonuses(equipment, target.Id).FlatArmor),
            world.ElapsedTicks);
        // Health is clamped at 0, so it never goes negative.
        target.Health = Math.Max(0, target.Health - amount);
        vessel.Abilities.LastActivityTick = world.ElapsedTicks;
        EquipmentSystem.RecordUse(equipment, target.Id, useSeconds, true, owner, world.ElapsedTicks);
        // A surviving troop, or one for which CompanionSystem.OnFell returns true, skips the loss
        // bookkeeping below.
        if (target.Alive || CompanionSystem.OnFell(world, company, target)) return;
        // A fallen traveler counts as a company loss, and the vessel's carried items are given up
        // through MedicalLogisticsSystem.LoseCarried.
        MedicalLogisticsSystem.LoseCarried(vessel);
        company.Losses++;
        company.Revision++;
        EventLog.Log(world, company, $"{target.Name} was cut down while withdrawing along the road.", "Loss",
            EventSubject.Troop(target.Id));
    }

    /// <summary>Fires the conditional retreat once, when a living enemy is
    /// within the pursuit band and the front squad rank is below the
    /// threshold. Summons do not count.</summary>
    private static void EvaluateTrigger(WorldState world, CompanyState company)
    {
        var withdrawal = company.Withdrawal;
        // Checked only with a trigger set, away from home, in the Defending phase and outside a
        // final stand.
        if (withdrawal.TriggerKind == "" || company.Zone == 0 ||
            company.Phase != "Defending" || company.FinalStand.Active) return;
        // Needs a living enemy within the pursuit band, the same band that makes a manual retreat
        // contested.
        var contactEnemy = company.Enemies.Any(e => e.Health > 0 && e.Position <= PursuitBand);
        if (!contactEnemy) return;
        var roadWidth = FormationSystem.RoadWidth(company);
        // The front rank is the set of living troops that are not on tour, are not summons, are
        // fielded and stand in formation row 0.
        var front = company.Troops.Where(t => t.Alive && t.TourUntilTick == 0 &&
            t.Kind != "Summon" && FormationSystem.IsFielded(company, t, roadWidth) &&
            FormationSystem.FormationRow(t.Squad) == 0).ToList();
        // Alive fires when the count is below the threshold: with threshold 3, two troops fire it.
        // Health compares sums without division: 35 of 100 health against 40% gives 3500 < 4000,
        // which fires. An empty front rank fires either kind.
        var fires = withdrawal.TriggerKind == AliveTrigger
            ? front.Count < withdrawal.TriggerThreshold
            : front.Count == 0 || front.Sum(t => t.Health) * 100 < withdrawal.TriggerThreshold * front.Sum(t => t.MaxHealth);
        if (!fires) return;
        var withdrawers = Withdrawers(company);
        // With nobody to withdraw, the trigger is not cleared and stays armed for later ticks.
        if (withdrawers.Count == 0) return;
        var alive = withdrawal.TriggerKind == AliveTrigger
            ? $"fewer than {withdrawal.TriggerThreshold} alive"
            : $"below {withdrawal.TriggerThreshold}% health";
        // Cleared before Start so that the retreat fires only once.
        withdrawal.TriggerKind = "";
        withdrawal.TriggerThreshold = 0;
        // The highest fallback below the front is chosen, or 0 when there is none, because
        // DefaultIfEmpty yields 0 for int. For example, front 6 with fallbacks {2,4,7} gives 4,
        // and StationClamp then applies.
        var destination = StationClamp(company, company.Zone,
            withdrawal.Fallbacks.Where(z => z < company.Zone).DefaultIfEmpty().Max());
        EventLog.Log(world, company, $"Conditional retreat fired: the front squad rank is {alive}.",
            "Combat", EventSubject.Zone(company.Zone));
        Start(world, company, destination, true, withdrawers);
        company.Revision++;
    }

    private static void Start(WorldState world, CompanyState company, int destination,
        bool automatic, List<TroopState> withdrawers)
    {
        // The order snapshots the front zone and the current mode, so changing the mode later does
        // not affect an order already under way.
        var order = new WithdrawalOrder
        {
            FromZone = company.Zone,
            Destination = destination,
            Automatic = automatic,
            Mode = company.Withdrawal.Mode,
            StartedTick = world.ElapsedTicks,
            Stage = 1,
        };
        var covering = FrontElement(company, withdrawers);
        // A staged order needs a front element that is neither empty nor every withdrawer;
        // otherwise everyone disengages at once. For example, with 6 withdrawers and 2 in front, 4
        // disengage while 2 cover.
        var staged = order.Mode == Staged && covering.Count > 0 && covering.Count < withdrawers.Count;
        foreach (var troop in withdrawers)
        {
            // Covering legs start with 0 ticks and wait for Tick to move them to Disengaging at
            // stage 2.
            var asCover = staged && covering.Contains(troop);
            troop.Withdrawal = new WithdrawalLeg
            {
                Stage = asCover ? Covering : Disengaging,
                RemainingTicks = asCover ? 0 : DisengageTicks,
            };
        }
        // Unstaged orders start at stage 2 so that Tick's staged handover never runs for them.
        if (!staged) order.Stage = 2;
        company.Withdrawal.Current = order;
        // For example, from 5 to 2 gives "passing zones 3-4", from 4 to 2 gives "passing zone 3",
        // and a one-zone retreat adds nothing.
        var passing = order.FromZone - destination > 2
            ? $", passing zones {destination + 1}-{order.FromZone - 1}"
            : order.FromZone - destination == 2 ? $", passing zone {destination + 1}" : "";
        EventLog.Log(world, company, $"{(automatic ? "Automatic" : "Ordered")} {(staged ? "staged" : "simultaneous")} withdrawal toward zone {destination}{passing}: {(staged ? $"{withdrawers.Count - covering.Count} rear disengage while {covering.Count} cover" : $"{withdrawers.Count} disengage")} under attack. Zone {order.FromZone} is held until the withdrawal completes.",
            "Combat", EventSubject.Zone(order.FromZone));
    }

    /// <summary>All elements have left the road. If an automatic retreat's
    /// destination is no longer designated, survivors continue to the next
    /// designated position behind it; otherwise survivors re-form and the
    /// company falls back, provided someone arrived or is stationed there.</summary>
    private static void Complete(WorldState world, CompanyState company, WithdrawalOrder order,
        List<TroopState> legs)
    {
        // Survivors are living troops whose leg reached Arrived.
        var survivors = legs.Where(t => t.Alive && t.Withdrawal is { Stage: Arrived }).ToList();
        // Applies only to automatic orders whose destination was un-designated after they started;
        // zone 0 always counts as designated. For example, with destination 4 and fallbacks {2},
        // survivors travel on for 400 ticks toward 2, and the order stays current.
        if (order.Automatic && !IsDesignated(company, order.Destination) && survivors.Count > 0)
        {
            // The destination is no longer a fallback: the survivors
            // continue to the next designated position behind it (or home).
            var next = StationClamp(company, order.Destination,
                company.Withdrawal.Fallbacks.Where(z => z < order.Destination).DefaultIfEmpty().Max());
            foreach (var troop in survivors)
            {
                troop.Withdrawal!.Stage = Traveling;
                troop.Withdrawal.RemainingTicks = TravelTicksPerZone * (order.Destination - next);
            }
            EventLog.Log(world, company, $"Zone {order.Destination} is not a designated fallback. Survivors continue toward zone {next} without forming.",
                "Combat", EventSubject.Zone(order.Destination));
            order.Destination = next;
            company.Revision++;
            return;
        }
        // From here the order is finished: Current and every leg are cleared whether it succeeds
        // or fails.
        company.Withdrawal.Current = null;
        foreach (var troop in legs) troop.Withdrawal = null;
        // Soldiers stationed at the destination count as a presence there, so the fall-back can go
        // ahead even when no walker survived.
        var stationedSurvivors = company.Withdrawal.Stationed.Count(s => s.Value == order.Destination);
        // When nobody reached the destination and nobody is stationed there, the company keeps its
        // zone and no fall-back happens.
        if (survivors.Count == 0 && stationedSurvivors == 0)
        {
            company.Revision++;
            EventLog.Log(world, company, $"The withdrawal failed: nobody reached zone {order.Destination}. Zone {order.FromZone} is still held but undefended.",
                "Loss", EventSubject.Zone(order.FromZone));
            return;
        }
        // Survivors are re-formed before FallBack, so EngageStationed afterwards places stationed
        // soldiers only in positions the survivors left free.
        Reform(company, survivors);
        company.Revision++;
        FallBack(world, company, order.Destination, survivors.Count);
    }

    /// <summary>The withdrawal is overtaken. Troops that left the line go
    /// home idle, stationed soldiers are released, and those still in line
    /// hold where they stand.</summary>
    private static void Abort(WorldState world, CompanyState company)
    {
        foreach (var troop in company.Troops)
            if (troop.Withdrawal != null)
            {
                // Troops already on the road are taken out of the formation and sent home idle
                // with their enemy effects cleared; Covering or Disengaging troops keep their
                // cells and only lose their leg.
                if (troop.Alive && HasLeftLine(troop))
                {
                    troop.Cell = -1;
                    troop.Squad = 0;
                    troop.Assignment = "idle";
                    troop.EnemyEffects.Clear();
                }
                troop.Withdrawal = null;
            }
        company.Withdrawal.Current = null;
        // Every stationed soldier is released, whatever its zone.
        Release(company, _ => true);
        company.Revision++;
        EventLog.Log(world, company, "The withdrawal was overtaken by the breakthrough. Troops on the road and stationed soldiers reached home; those still in line hold where they stand.",
            "Combat", EventSubject.Zone(0));
    }

    /// <summary>The company falls back to the destination zone, surrendering
    /// the zones in between. Stationed soldiers there engage automatically;
    /// those stationed beyond the new front are released.</summary>
    private static void FallBack(WorldState world, CompanyState company, int destination,
        int? survivors)
    {
        var from = company.Zone;
        // A qualified company records the zone it leaves as cleared, and Qualified is then
        // recomputed for the new zone.
        if (company.Qualified) company.ClearedZones.Add(from);
        company.Zone = destination;
        company.Phase = "Setup";
        // Setup lasts 6000 ticks, the next wave is due when setup ends, and the wave counter
        // starts over.
        company.SetupUntilTick = world.ElapsedTicks + 6000L;
        company.NextWaveTick = company.SetupUntilTick;
        company.Wave = 0;
        company.Qualified = company.ClearedZones.Contains(company.Zone);
        foreach (var troop in company.Troops.Where(t => t.Alive && t.TourUntilTick == 0))
            troop.Abilities.LastActivityTick = world.ElapsedTicks;
        // Each zone from the old front down to one before the destination is surrendered. For
        // example, 5 to 2 surrenders zones 5, 4 and 3.
        for (var lost = from; lost > destination; lost--)
            TerritorySystem.OnSurrendered(world, company, lost);
        var range = from - destination == 1 ? $"zone {from}" : $"zones {destination + 1}-{from}";
        var outcome = survivors is { } count
            ? $"Withdrawal complete: {count} survivor{(count == 1 ? "" : "s")} re-formed at zone {destination}, surrendering {range}"
            : $"Fell back to zone {destination}, surrendering {range}";
        EventLog.Log(world, company, $"{outcome}. New waves use zone {destination} difficulty; existing enemies retain their strength. Surrendered territory must be recaptured and has no exception beyond the national frontier.",
            "Territory", EventSubject.Zone(from));
        // Runs after Zone is updated, so the stationed soldiers compared here are those at the new
        // front.
        EngageStationed(world, company);
    }

    private static void EngageStationed(WorldState world, CompanyState company)
    {
        var withdrawal = company.Withdrawal;
        // Releases entries stationed ahead of the new front, then takes the soldiers stationed
        // exactly at it.
        Release(company, zone => zone > company.Zone);
        // Sorting Ids ordinally makes the placement order the same on every run.
        var engaging = withdrawal.Stationed
            .Where(s => s.Value == company.Zone)
            .Select(s => s.Key)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        if (engaging.Count == 0) return;
        var roadWidth = FormationSystem.RoadWidth(company);
        var placedCount = 0;
        foreach (var id in engaging)
        {
            var troop = company.Troops.First(t => t.Id == id);
            var place = FreePlacement(company, roadWidth, true);
            // Placement stops at the first soldier with no free position; that soldier and the
            // ones after it remain stationed.
            if (place == null) break;
            withdrawal.Stationed.Remove(id);
            (troop.Squad, troop.Cell) = place.Value;
            // An engaged soldier leaves the Stationed map and joins the line on defense.
            troop.Assignment = "defense";
            troop.Abilities.LastActivityTick = world.ElapsedTicks;
            placedCount++;
        }
        if (placedCount == 0) return;
        company.Revision++;
        EventLog.Log(world, company, $"{placedCount} soldier{(placedCount == 1 ? "" : "s")} stationed at zone {company.Zone} engaged automatically as the front reached them.", "Combat", EventSubject.Zone(company.Zone));
    }

    private static void Reform(CompanyState company, List<TroopState> survivors)
    {
        var roadWidth = FormationSystem.RoadWidth(company);
        var placed = new List<TroopState>();
        // Troops are kept in FormationSystem.InCombatOrder, so earlier ones keep their own squad
        // and cell, and later ones resolve any clash.
        foreach (var troop in FormationSystem.InCombatOrder(survivors).ToList())
        {
            if (!placed.Any(p => p.Squad == troop.Squad && p.Cell == troop.Cell))
            {
                placed.Add(troop);
                continue;
            }
            // If the cell is taken but fewer than MaxSquadMembers survivors are already placed in
            // that squad, the troop moves to the squad's lowest-numbered free cell.
            if (placed.Count(p => p.Squad == troop.Squad) < FormationSystem.MaxSquadMembers)
            {
                // The cell is taken: the member moves to the squad's
                // first free cell.
                var free = Enumerable.Range(0, FormationSystem.CellsPerSquad)
                    .First(c => !placed.Any(p => p.Squad == troop.Squad && p.Cell == c));
                troop.Cell = free;
                placed.Add(troop);
                continue;
            }
            // Failing that, it takes any free position among the placed survivors; if none is
            // left, it leaves the formation idle.
            if (FreePlacement(company, roadWidth, false, placed) is { } place)
            {
                (troop.Squad, troop.Cell) = place;
                placed.Add(troop);
            }
            else
            {
                troop.Cell = -1;
                troop.Squad = 0;
                troop.Assignment = "idle";
            }
        }
    }

    /// <summary>A formation position (squad, cell) with nobody standing
    /// in it among the fielded squads, trying chosen cells first when
    /// asked. Null when no position is free.</summary>
    private static (int Squad, int Cell)? FreePlacement(CompanyState company, int roadWidth,
        bool preferChosen, List<TroopState>? occupants = null)
    {
        // When occupants are given, only they count as standing, as Reform does with its placed
        // survivors. Otherwise every living troop not on tour that stands in a valid cell counts.
        var standing = occupants ?? company.Troops
            .Where(t => t.Alive && t.TourUntilTick == 0 && t.Cell is >= 0 and < FormationSystem.CellsPerSquad)
            .ToList();
        // Only squads whose column fits the road width and whose row lies within the formation's
        // ranks are used.
        var squads = Enumerable.Range(0, FormationSystem.SquadPositions)
            .Where(s => FormationSystem.FormationColumn(s) < roadWidth &&
                        FormationSystem.FormationRow(s) < company.Formation.Ranks)
            .ToList();
        // With preferChosen, the squad record's chosen cells are tried first, in ascending order,
        // in any squad that is not full.
        if (preferChosen)
            foreach (var squad in squads)
                if (company.Formation.SquadRecord(squad) is { } record &&
                    standing.Count(t => t.Squad == squad) < FormationSystem.MaxSquadMembers)
                    foreach (var cell in record.ChosenCells.Values.Distinct().Order())
                        if (!standing.Any(t => t.Squad == squad && t.Cell == cell))
                            return (squad, cell);
        // Otherwise the first unoccupied cell is returned, scanning by lowest squad index and then
        // lowest cell.
        foreach (var squad in squads)
            if (standing.Count(t => t.Squad == squad) < FormationSystem.MaxSquadMembers)
                for (var cell = 0; cell < FormationSystem.CellsPerSquad; cell++)
                    if (!standing.Any(t => t.Squad == squad && t.Cell == cell))
                        return (squad, cell);
        return null;
    }

    /// <summary>Releases stationed soldiers at the affected fallback
    /// positions; returns how many entries were released.</summary>
    private static int Release(CompanyState company, Func<int, bool> zones)
    {
        // Ids are collected first so that entries can be removed without changing the dictionary
        // during enumeration. The returned count includes entries whose troop no longer exists.
        var ids = company.Withdrawal.Stationed.Where(s => zones(s.Value)).Select(s => s.Key).ToList();
        foreach (var id in ids)
        {
            company.Withdrawal.Stationed.Remove(id);
            var troop = company.Troops.FirstOrDefault(t => t.Id == id);
            // Only undo the stationing: a soldier given another
            // assignment since keeps it.
            if (troop != null && troop.Assignment == StationedAssignment) troop.Assignment = "idle";
        }
        return ids.Count;
    }

    /// <summary>A destination that would strand a stationed soldier is
    /// pushed back to the nearest zone still holding one.</summary>
    private static int StationClamp(CompanyState company, int from, int destination)
    {
        // Each living stationed entry strictly between destination and from raises the
        // destination, so the result is the highest such zone, whatever the order of iteration.
        // For example, from 6 toward 1 with soldiers at 2 and 4, the result is 4.
        foreach (var entry in company.Withdrawal.Stationed)
            if (entry.Value > destination && entry.Value < from &&
                company.Troops.Any(t => t.Id == entry.Key && t.Alive))
                destination = entry.Value;
        return destination;
    }

    /// <summary>Troops standing in a formation cell and not away on tour.</summary>
    private static List<TroopState> Withdrawers(CompanyState company)
    {
        // Living, not on tour, and standing in a cell from 0 to CellsPerSquad-1; summons are
        // included.
        return company.Troops.Where(t => t.Alive && t.TourUntilTick == 0 &&
            t.Cell is >= 0 and < FormationSystem.CellsPerSquad).ToList();
    }

    /// <summary>The most forward element of the fielded withdrawers: the
    /// front formation row when several rows are fielded, otherwise the
    /// front cell rank.</summary>
    private static HashSet<TroopState> FrontElement(CompanyState company, List<TroopState> withdrawers)
    {
        var roadWidth = FormationSystem.RoadWidth(company);
        // Only fielded withdrawers can form the front element; with none, the empty set makes
        // Start run a simultaneous withdrawal.
        var fielded = withdrawers.Where(t => FormationSystem.IsFielded(company, t, roadWidth)).ToList();
        if (fielded.Count == 0) return new HashSet<TroopState>();
        var rowList = fielded.Select(t => FormationSystem.FormationRow(t.Squad)).Distinct().ToList();
        // With several formation rows fielded, the front element is every troop in the lowest row
        // index.
        if (rowList.Count > 1)
        {
            var frontRow = rowList.Min();
            return fielded.Where(t => FormationSystem.FormationRow(t.Squad) == frontRow).ToHashSet();
        }
        // With a single row, ranks are Cell / 3, so cells 0 to 2 form rank 0 and cells 3 to 5 form
        // rank 1. The lowest occupied rank covers.
        var rank = fielded.Min(t => t.Cell / 3);
        return fielded.Where(t => t.Cell / 3 == rank).ToHashSet();
    }
}
