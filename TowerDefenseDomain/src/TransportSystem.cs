using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class TransportSystem
{
    public const string GearKind = "gear";
    public const string MedicalKind = "medical";
    public const int GearLegTicks = 300;
    public const string EscortTransit = "escort-transit";
    public const string EscortRefuge = "escort-refuge";
    public const string AssignEscortCommand = "assign-escort";
    public const string ResponseCommand = "transport-response";

    public static bool Handles(string type) =>
        type is AssignEscortCommand or ResponseCommand;

    public static bool ValidRoute(string route) => route is "road" or "off-road";

    public static bool IsTraveling(CompanyState company, string troopId) =>
        company.Transport.Legs.Any(l => l.EscortIds.Contains(troopId));

    public static IEnumerable<string> TravelingEscorts(CompanyState company) =>
        company.Transport.Legs.SelectMany(l => l.EscortIds);

    // Lane enemies a transport has diverted into an encounter.
    public static IEnumerable<EnemyState> Diverted(CompanyState company) =>
        company.Transport.Legs
            .Where(l => l.Encounter != null)
            .SelectMany(l => l.Encounter!.Enemies);

    public static bool HasDiverted(CompanyState company)
    {
        foreach (var leg in company.Transport.Legs)
        {
            if (leg.Encounter?.Enemies is { Count: > 0 }) return true;
        }
        return false;
    }

    // Whether a living diverted enemy belongs to the given assault.
    public static bool HoldsAssault(CompanyState company, string assaultId)
    {
        foreach (var leg in company.Transport.Legs)
        {
            var encounter = leg.Encounter;
            if (encounter == null) continue;
            foreach (var enemy in encounter.Enemies)
            {
                if (enemy.Health > 0 && enemy.FinalAssaultId == assaultId) return true;
            }
        }
        return false;
    }

    public static TransportLeg? Leg(CompanyState company, string runnerId) =>
        company.Transport.Legs.FirstOrDefault(l => l.RunnerId == runnerId);

    // A lane enemy is across the home line when the final stand is live or an
    // enemy is inside the line. Such an enemy blocks any stretch of the route.
    public static bool Breached(CompanyState company)
    {
        if (company.FinalStand.Active) return true;
        foreach (var enemy in company.Enemies)
            if (enemy.Health > 0 && enemy.Position <= TransportContent.RouteAccessPosition) return true;
        return false;
    }

    // An off-road crew slips between positions; only an actual breach of the
    // home line removes its cover. The road is exposed by any living enemy
    // close to the line.
    public static bool RouteExposed(CompanyState company, string route)
    {
        if (route == "off-road") return Breached(company);
        foreach (var enemy in company.Enemies)
            if (enemy.Health > 0 && enemy.Position <= TransportContent.RoadSegmentEnd) return true;
        return false;
    }

    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        if (company.Phase == "Defeated")
        {
            return "Restart the company before issuing transport orders.";
        }
        var transport = company.Transport;
        if (command.Type == ResponseCommand)
        {
            var response = command.Value ?? "";
            if (!TransportContent.Responses.Contains(response))
            {
                return "Use continue, return or reroute as the transport danger response.";
            }
            // Without a crew selection, the response becomes the standing
            // order for transports dispatched afterwards.
            if (string.IsNullOrEmpty(command.TargetId))
            {
                transport.DefaultResponse = response;
                return null;
            }
            var leg = transport.Legs.FirstOrDefault(l =>
                l.RunnerId == command.TargetId && !l.Refuge && !l.Orphaned);
            if (leg == null)
            {
                return "Select a supply runner with forward transport in flight.";
            }
            leg.Response = response;
            // An already threatened transport outside an encounter applies the
            // new order at once.
            if (leg.Threatened && leg.Encounter == null && !leg.Returning)
            {
                var custody = Custody.Find(company, leg);
                if (custody != null) ApplyResponse(world, company, leg, custody);
            }
            return null;
        }
        var troop = company.Troops.FirstOrDefault(t => t.Id == command.TargetId);
        if (troop == null || !troop.Alive)
        {
            return "Select a living company troop to escort.";
        }
        // Travelling escorts cannot be reassigned while they are out on the route.
        if (IsTraveling(company, troop.Id))
        {
            return "This escort is travelling with a transport and can be reassigned after it returns home.";
        }
        if (command.Value == "none")
        {
            if (!transport.Escorts.Remove(troop.Id))
            {
                return "This troop has no escort assignment.";
            }
            return null;
        }
        if (troop.Career != "Military" || troop.JobId == "recruit" ||
            troop.TrainingJobId != null || troop.Progression.Course != null || troop.TourUntilTick > 0)
        {
            return "Escorts must be trained military troops outside instruction and national service.";
        }
        if (troop.Cell >= 0 || troop.Assignment != "idle" || company.FinalStand.LineIds.Contains(troop.Id))
        {
            return "Escorts must be idle off lane and out of combat.";
        }
        var runner = company.Troops.FirstOrDefault(t =>
            t.Id == command.Value && t.Alive && t.JobId == "supply-runner");
        if (runner == null)
        {
            return "Escort a living trained supply runner.";
        }
        // Re-assigning the same runner is refused; a new assignment must not
        // exceed the four-escort cap, which counts the living escorts already
        // assigned to that runner.
        if (transport.Escorts.GetValueOrDefault(troop.Id) == runner.Id)
        {
            return "This escort is already assigned to that runner.";
        }
        var escortCount = transport.Escorts.Count(p =>
            p.Value == runner.Id && company.Troops.Any(t => t.Id == p.Key && t.Alive));
        if (escortCount >= TransportContent.MaxEscortsPerRunner)
        {
            return "A supply runner takes at most 4 escorts.";
        }
        transport.Escorts[troop.Id] = runner.Id;
        return null;
    }

    public static void BeginGear(WorldState world, CompanyState company, GearDelivery delivery, string route)
    {
        // Outbound and return legs each take the route-scaled base time, so the return tick is two
        // legs after dispatch.
        delivery.ArrivalTick = world.ElapsedTicks + TransportContent.LegTicks(GearLegTicks, route);
        delivery.ReturnTick = delivery.ArrivalTick + TransportContent.LegTicks(GearLegTicks, route);
        Begin(world, company, GearKind, delivery.RunnerId, route);
    }

    public static void BeginMedical(WorldState world, CompanyState company, MedicalRefillTrip trip, string route)
    {
        // Medical runs use a 150-tick base leg, half the gear leg; BaseTicks must agree with this
        // figure.
        trip.ArrivalTick = world.ElapsedTicks + TransportContent.LegTicks(MedicalLogisticsContent.DeliveryTicks, route);
        trip.ReturnTick = trip.ArrivalTick + TransportContent.LegTicks(MedicalLogisticsContent.ReturnTicks, route);
        Begin(world, company, MedicalKind, trip.RunnerId, route);
    }

    private static void Begin(WorldState world, CompanyState company, string kind,
        string runnerId, string route)
    {
        var transport = company.Transport;
        var now = world.ElapsedTicks;
        // Prune escort assignments whose escort is no longer alive.
        foreach (var troopId in transport.Escorts
            .Where(p => !company.Troops.Any(t => t.Id == p.Key && t.Alive))
            .Select(p => p.Key).ToArray())
            transport.Escorts.Remove(troopId);
        // The id combines runner and dispatch tick, so one runner dispatched twice in the same
        // tick would produce the same leg id.
        var leg = new TransportLeg
        {
            Id = $"leg-{runnerId}-{now}",
            Kind = kind,
            RunnerId = runnerId,
            Zone = company.Zone,
            Route = route,
            Response = transport.DefaultResponse,
            OutStartTick = now
        };
        // Ordinal ordering by troop id fixes the escort order, and Fight and the enemy targeting
        // follow that order.
        foreach (var pair in transport.Escorts
            .Where(p => p.Value == runnerId)
            .OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var troop = company.Troops.FirstOrDefault(t => t.Id == pair.Key);
            // Assigned troops that are not ready stay in the Escorts map for a later dispatch but
            // do not travel on this leg.
            if (troop == null || !EscortReady(world, company, troop)) continue;
            troop.Assignment = EscortTransit;
            troop.Abilities.LastActivityTick = now;
            leg.EscortIds.Add(troop.Id);
        }
        transport.Legs.Add(leg);
    }

    // An escort is ready when alive, in military service, idle off lane,
    // outside instruction and national service, off the final stand line and
    // not already travelling.
    private static bool EscortReady(WorldState world, CompanyState company, TroopState t) =>
        t.Alive && !t.Deserted && t.Career == "Military" && t.JobId != "recruit" &&
        t.Cell < 0 && t.Assignment == "idle" && t.TourUntilTick == 0 &&
        t.TrainingJobId == null && t.Progression.Course == null &&
        t.Abilities.ActionReadyTick <= world.ElapsedTicks &&
        !company.FinalStand.LineIds.Contains(t.Id) &&
        !IsTraveling(company, t.Id);

    public static void Tick(WorldState world, CompanyState company)
    {
        var legs = company.Transport.Legs;
        if (legs.Count == 0) return;
        // Snapshot: Step may cull a leg (crew lost) from the list.
        foreach (var leg in legs.ToArray())
            Step(world, company, leg);
    }

    private static void Step(WorldState world, CompanyState company, TransportLeg leg)
    {
        var now = world.ElapsedTicks;
        var custody = Custody.Find(company, leg);
        var runner = company.Troops.FirstOrDefault(t => t.Id == leg.RunnerId);
        // The crew died, or the custody is gone: end any encounter and wind
        // the leg down.
        if (custody == null || runner == null || !runner.Alive)
        {
            // This returns diverted enemies that are still living to the lane before the leg is
            // dropped or orphaned.
            if (leg.Encounter != null)
                EndEncounter(company, leg);
            PruneDead(company, leg);
            if (runner != null && runner.Alive)
            {
                // the custody is gone while the runner lives: release escorts
                // and leave the route
                Release(world, company, leg);
                company.Transport.Legs.Remove(leg);
                company.Revision++;
                return;
            }
            if (!leg.Orphaned)
            {
                leg.Orphaned = true;
                // A leg in refuge holds its escorts with no end time until Restart assigns a
                // return time; otherwise escorts come home after one route-scaled base leg.
                leg.EscortReturnTick = leg.Refuge
                    ? long.MaxValue
                    : now + TransportContent.LegTicks(BaseTicks(leg), leg.Route);
                company.Revision++;
            }
            // An orphan with no escorts left is dropped at once instead of waiting out its return
            // time.
            if (leg.EscortIds.Count == 0 || now >= leg.EscortReturnTick)
            {
                Release(world, company, leg);
                company.Transport.Legs.Remove(leg);
                company.Revision++;
            }
            return;
        }
        // Refuge is checked before the phase gate, so a refuge still takes effect during
        // Preparation or Defeated.
        if (custody.Refuge)
        {
            if (leg.Refuge) return;
            leg.Refuge = true;
            // an in-flight encounter ends; survivors return to the lane
            if (leg.Encounter != null)
                EndEncounter(company, leg);
            // surviving escorts stay with the custody
            foreach (var escort in LivingEscorts(company, leg))
                escort.Assignment = EscortRefuge;
            company.Revision++;
            return;
        }
        if (company.Phase is "Defeated" or "Preparation") return;
        PruneDead(company, leg);
        // A delivered custody starts the homeward leg from the leg's full zone distance; this
        // covers the normal turnaround, as an aborted run is already Returning.
        if (custody.Delivered && !leg.Returning)
        {
            leg.Returning = true;
            leg.ReturnStartTick = now;
            leg.TurnDistance = leg.Zone;
            // For example, a gear run on a route with a multiplier of 1 returns 300 ticks after
            // delivery.
            custody.Return = now + TransportContent.LegTicks(BaseTicks(leg), leg.Route);
        }
        // An enemy fight freezes the transport until it is won or escaped.
        if (leg.Encounter != null)
        {
            // Pause runs before Fight, so the tick on which an encounter ends is also frozen.
            Pause(leg, custody);
            Fight(world, company, leg, custody, runner);
            return;
        }
        var threatened = Threatened(company, leg, custody, now);
        // Threatened is set before ApplyResponse, which may turn the leg around; the next line
        // then keeps the current exposure state so a fresh window can trigger again.
        if (threatened && !leg.Threatened)
        {
            leg.Threatened = true;
            // the response decision lands once per threat window
            ApplyResponse(world, company, leg, custody);
        }
        leg.Threatened = threatened;
        // a transport that already escaped is not intercepted again
        if (!leg.Escaped && Intercepts(company, leg, custody, now, out var position))
        {
            StartEncounter(world, company, leg, custody, runner, position);
            Pause(leg, custody);
            Fight(world, company, leg, custody, runner);
        }
    }

    // The terrain a transport may be held on is about to fall: a gear crew
    // caught in the ceded zones standing still is lost with its custody. One
    // already marching home survives; a crew caught mid-encounter is left to
    // the encounter.
    public static void OnZonesLost(WorldState world, CompanyState company, int fromZone, int toZone)
    {
        var now = world.ElapsedTicks;
        var legs = company.Transport.Legs.ToArray();
        for (var i = 0; i < legs.Length; i++)
        {
            var leg = legs[i];
            // Legs already returning, in refuge, orphaned or in an encounter are exempt from
            // capture.
            if (leg.Refuge || leg.Orphaned || leg.Encounter != null || leg.Returning) continue;
            if (leg.Zone < fromZone || leg.Zone > toZone) continue;
            var custody = Custody.Find(company, leg);
            // a gear consignment that has arrived but is not yet delivered sits
            // at the crew's stationary position with its escorts when the zone
            // is lost: it is captured on the spot. A medical run simply keeps on.
            if (custody?.Gear is { } gear && !gear.Delivered && now >= gear.ArrivalTick)
            {
                var runner = company.Troops.FirstOrDefault(t => t.Id == leg.RunnerId);
                if (runner != null && runner.Alive)
                {
                    // The runner and its whole escort die in place with any
                    // carried medical custody.
                    foreach (var troop in LivingEscorts(company, leg).Prepend(runner).ToArray())
                    {
                        // Escorts are cleared after the kills, so the next Step finds a dead
                        // runner with no escorts and removes the leg.
                        troop.Health = 0;
                        MedicalLogisticsSystem.LoseCarried(troop);
                        company.Losses++;
                        EventLog.Log(world, company,
                            $"{troop.Name} remained stationary with transport custody in lost zone {leg.Zone} and was lost.",
                            "Loss", EventSubject.Troop(troop.Id));
                    }
                    leg.EscortIds.Clear();
                    company.Revision++;
                }
            }
        }
    }

    // the home is lost: every in-flight leg takes refuge and its escorts stay
    // with it; an orphaned leg's escorts are held indefinitely
    public static void HomeLost(WorldState world, CompanyState company)
    {
        foreach (var leg in company.Transport.Legs)
        {
            if (leg.Encounter != null)
                EndEncounter(company, leg);
            leg.Refuge = true;
            foreach (var escort in LivingEscorts(company, leg))
                escort.Assignment = EscortRefuge;
            // A non-orphan keeps its escort return time here; Step's refuge branch does not read
            // it.
            if (leg.Orphaned) leg.EscortReturnTick = long.MaxValue;
        }
    }

    // the company restarts: drop escort assignments whose escort or runner is
    // dead; the remaining assignments carry over to the next dispatch.
    public static void Restart(WorldState world, CompanyState company)
    {
        var transport = company.Transport;
        // An assignment is dropped when either the escort or its runner is dead.
        foreach (var troopId in transport.Escorts
            .Where(p => !company.Troops.Any(t => t.Id == p.Key && t.Alive) ||
                        !company.Troops.Any(t => t.Id == p.Value && t.Alive))
            .Select(p => p.Key).ToArray())
            transport.Escorts.Remove(troopId);
        // An orphan held indefinitely gets a fresh escort return time.
        foreach (var leg in transport.Legs.Where(l => l.Orphaned && l.EscortReturnTick == long.MaxValue))
            leg.EscortReturnTick = world.ElapsedTicks + TransportContent.LegTicks(BaseTicks(leg), leg.Route);
    }

    // The runner's distance from home in zones: the route travels from zero
    // toward its zone, or back after a turn-back. Continuous so line movement
    // re-evaluates it every tick.
    public static double Distance(TransportLeg leg, long arrivalTick, long returnTick, long now)
    {
        if (!leg.Returning)
        {
            // For example, with Zone 4, start 1000 and arrival 1400, the distance at tick 1100 is
            // 4 × 100/400 = 1 zone.
            var total = arrivalTick - leg.OutStartTick;
            // A leg with no outbound time is treated as already at its zone.
            return total > 0 ? leg.Zone * Math.Clamp(
                (double)(now - leg.OutStartTick) / total, 0, 1) : leg.Zone;
        }
        var homeTotal = returnTick - leg.ReturnStartTick;
        // Homeward, the distance shrinks linearly from TurnDistance to 0 over the return window.
        return homeTotal > 0 ? leg.TurnDistance * (1 - Math.Clamp(
            (double)(now - leg.ReturnStartTick) / homeTotal, 0, 1)) : 0;
    }

    private static double Distance(TransportLeg leg, Custody custody, long now) =>
        Distance(leg, custody.Arrival, custody.Return, now);

    // The outbound leg is threatened once it has reached the front line's
    // zone and its route is exposed. Continuous.
    private static bool Threatened(CompanyState company, TransportLeg leg, Custody custody, long now)
    {
        // Only outbound legs whose destination zone reaches the front line can be threatened, and
        // only once the runner has not passed it.
        if (leg.Returning || company.Zone <= 0 || leg.Zone < company.Zone) return false;
        if (Distance(leg, custody, now) > company.Zone) return false;
        return RouteExposed(company, leg.Route);
    }

    // The transport meets the line while it is inside the front line's zone
    // and a lane enemy is there to intercept it. Continuous, so tactical
    // movement places it exactly when the line reaches its path.
    private static bool Intercepts(CompanyState company, TransportLeg leg, Custody custody,
        long now, out float position)
    {
        position = 0;
        var frontLine = company.Zone;
        if (frontLine <= 0) return false;
        var d = Distance(leg, custody, now);
        // The interception window is the one zone just inside the front line, from frontLine - 1
        // to frontLine.
        if (d < frontLine - 1 || d > frontLine) return false;
        // Distance in that zone maps to 0–32 lane units; for example, front line 3 and d = 2.5
        // give position 16.
        position = (float)((d - (frontLine - 1)) * TransportContent.RoadSegmentEnd);
        return Candidates(company, leg.Route, position).Any();
    }

    private static IEnumerable<EnemyState> Candidates(CompanyState company, string route, float position)
    {
        if (route == "off-road")
        {
            // only enemies inside the home line reach the off-road route
            if (!Breached(company)) return [];
            return company.Enemies
                .Where(e => e.Health > 0 && e.Position > 0 && e.Position <= TransportContent.RouteAccessPosition)
                .OrderBy(e => e.Position)
                .ThenBy(e => e.Id, StringComparer.Ordinal);
        }
        return company.Enemies
            .Where(e => e.Health > 0 && e.Position > 0 && e.Position <= position + TransportContent.InterceptReach)
            .OrderBy(e => Math.Abs(e.Position - position))
            .ThenBy(e => e.Id, StringComparer.Ordinal);
    }

    private static void ApplyResponse(WorldState world, CompanyState company, TransportLeg leg,
        Custody custody)
    {
        var runnerName = company.Troops.FirstOrDefault(t => t.Id == leg.RunnerId)?.Name ?? "A runner";
        // The name is resolved before the early return only for the log text; "continue" and legs
        // already returning keep their current order.
        if (leg.Response == "continue" || leg.Returning) return;
        // Rerouting only helps a road crew before a breach; otherwise it turns back.
        if (leg.Response == "reroute" && leg.Route == "road" && !Breached(company))
        {
            SwitchOffRoad(world, leg, custody);
            company.Revision++;
            EventLog.Log(world, company, $"{runnerName} left the exposed road for the slower off-road route.",
                "Combat", EventSubject.Troop(leg.RunnerId));
            return;
        }
        TurnBack(world, leg, custody);
        company.Revision++;
        EventLog.Log(world, company, $"{runnerName} turned back with its cargo as the {leg.Route} route became exposed.",
            "Combat", EventSubject.Troop(leg.RunnerId));
    }

    // Swapping routes mid-leg scales the remaining journey: the share already
    // walked is kept and the untravelled time stretches by half.
    private static void SwitchOffRoad(WorldState world, TransportLeg leg, Custody custody)
    {
        var now = world.ElapsedTicks;
        var walked = now - leg.OutStartTick;
        // Past arrival, only the return time is recomputed.
        var remaining = custody.Arrival - now;
        if (remaining > 0)
        {
            // For example, with 100 ticks walked and 200 remaining, the new remaining time is 300
            // and the start moves back to 150 before now, so the walked share stays at 100/300 =
            // 150/450 and Distance does not jump.
            var newRemaining = (long)Math.Ceiling(remaining * TransportContent.OffRoadTravelFactor);
            leg.OutStartTick = now - (long)Math.Round(walked * (double)newRemaining / remaining);
            custody.Arrival = now + newRemaining;
        }
        // the return leg follows the new arrival on the off-road route
        custody.Return = custody.Arrival + TransportContent.LegTicks(BaseTicks(leg), "off-road");
        leg.Route = "off-road";
    }

    private static void TurnBack(WorldState world, TransportLeg leg, Custody custody)
    {
        var now = world.ElapsedTicks;
        // the outbound distance now becomes the return's starting point
        var atTurn = Distance(leg, custody, now);
        // the way home takes as long as the outbound walked so far, at least
        // one tick
        var walkedSteps = Math.Max(1, Math.Min(now, custody.Arrival) - leg.OutStartTick);
        // Abort marks the custody delivered; since Returning is set first and before the next
        // Step, the Delivered branch there does not restart the return.
        custody.Abort(now + walkedSteps);
        leg.Returning = true;
        leg.ReturnStartTick = now;
        leg.TurnDistance = atTurn;
    }

    private static void StartEncounter(WorldState world, CompanyState company, TransportLeg leg,
        Custody custody, TroopState runner, float position)
    {
        var now = world.ElapsedTicks;
        // At most three candidates are pulled out of the lane; while diverted they are invisible
        // to lane logic and are counted through Diverted and HoldsAssault.
        var enemies = Candidates(company, leg.Route, position).Take(TransportContent.MaxDivertedEnemies).ToList();
        foreach (var enemy in enemies)
        {
            company.Enemies.Remove(enemy);
        }
        leg.Encounter = new TransportEncounter
        {
            StartedTick = now,
            EscapeTick = now + (long)Math.Ceiling(
                TransportContent.EscapeTicks * (1 + TransportContent.LoadedEscapePenalty * (double)Math.Min(1m, custody.Weight(company) / GameContent.RunnerCarryWeight)) *
                    (leg.Route == "off-road" ? TransportContent.OffRoadEscapeFactor : 1)),
            Enemies = enemies
        };
        company.Transport.Interceptions++;
        company.Revision++;
        var escorts = leg.EscortIds.Count;
        EventLog.Log(world, company,
            $"{enemies.Count} lane enem{(enemies.Count == 1 ? "y" : "ies")} diverted to intercept {runner.Name} on the {leg.Route} route in zone {company.Zone}; " +
            $"{(escorts > 0 ? $"{escorts} escort{(escorts == 1 ? "" : "s")} engage while the crew" : "the unescorted crew")} attempts escape with its cargo.",
            "Combat", EventSubject.Troop(runner.Id));
    }

    // Hesitation: the transport is stationary while engaged, so its journey
    // must not progress — the custody schedule slides forward by the ticks
    // spent fighting, and so does the leg's own start tick for the distance
    // estimate.
    private static void Pause(TransportLeg leg, Custody custody)
    {
        if (!leg.Returning)
        {
            // Every engaged tick adds one to each schedule field, so a 40-tick fight delays
            // arrival and return by 40 ticks.
            custody.Arrival++;
            custody.Return++;
            leg.OutStartTick++;
        }
        else
        {
            custody.Return++;
            leg.ReturnStartTick++;
        }
    }

    private static void Fight(WorldState world, CompanyState company, TransportLeg leg, Custody custody,
        TroopState runner)
    {
        var tick = world.ElapsedTicks;
        var encounter = leg.Encounter!;
        foreach (var troop in LivingEscorts(company, leg).ToArray())
        {
            // an escort still reloading skips this tick
            if (troop.AttackReadyTick > tick) continue;
            var target = encounter.Enemies.FirstOrDefault(e => e.Health > 0);
            if (target == null) break;
            var definition = GameContent.Jobs.GetValueOrDefault(troop.JobId);
            if (definition == null) continue;
            var bonuses = EquipmentSystem.GetBonuses(company.Equipment, troop.Id);
            // An unarmed escort hits for 2 before its multiplier; damage is capped at the target's
            // remaining health so contributions never exceed it.
            var damage = Math.Min(target.Health, ((bonuses.HasWeapon ? definition.Damage + bonuses.DamageBonus : TransportContent.UnarmedDamage)
                * SupplySystem.CombatMultiplier(troop)));
            target.Health -= damage;
            target.Contributions[troop.Id] = target.Contributions.GetValueOrDefault(troop.Id) + damage;
            EquipmentSystem.RecordUse(company.Equipment, troop.Id, definition.AttackSeconds, false, company, tick);
            troop.Abilities.LastActivityTick = tick;
            // AttackSeconds converts to ticks at ten per second; for example, 1.5 s gives a
            // 15-tick reload.
            troop.AttackReadyTick = tick + (long)(definition.AttackSeconds * GameSimulation.TicksPerSecond);
            company.LastCombatTick = tick;
        }
        // Fallen enemies are removed from the encounter here, so EndEncounter never returns them
        // to the lane.
        var fallen = encounter.Enemies.Where(e => e.Health <= 0).ToArray();
        foreach (var enemy in fallen)
        {
            ContributionExperience.Award(company, enemy, null, BalanceContent.ParticipationSlots);
            company.Kills++;
            // Each kill adds 0.15 gold to the depot.
            company.Depot["gold"] = company.Depot.GetValueOrDefault("gold") + BalanceContent.KillBounty;
            encounter.Enemies.Remove(enemy);
            company.Revision++;
        }
        if (encounter.Enemies.Count == 0)
        {
            leg.Encounter = null;
            company.Transport.EncountersWon++;
            company.Revision++;
            EventLog.Log(world, company,
                $"Escorts defeated every enemy intercepting {runner.Name}; the transport resumes its route.",
                "Combat", EventSubject.Troop(runner.Id));
            return;
        }
        // the surviving diverted enemies fight the escorts back — or the crew,
        // when the runner travels unescorted
        foreach (var enemy in encounter.Enemies.ToArray())
        {
            enemy.AbilityEffects.RemoveAll(effect => effect.UntilTick <= tick);
            if (enemy.AttackReadyTick > tick || !AbilitySystem.EnemyCanAct(world, company, enemy)) continue;
            // Enemies strike the first living escort in id order, and the runner only when no
            // escort is alive.
            var target = LivingEscorts(company, leg).FirstOrDefault() ?? (runner.Alive ? runner : null);
            if (target == null) break;
            var enemyDefinition = GameContent.Enemies[enemy.TemplateId];
            var incoming = EnemyBehaviorSystem.Damage(company, enemy, enemyDefinition.Damage, tick);
            var applied = AbilitySystem.IncomingDamage(company, target,
                Math.Max(0.25,
                    incoming - EquipmentSystem.GetBonuses(company.Equipment, target.Id).FlatArmor), tick);
            target.Health = Math.Max(0, target.Health - applied);
            target.Abilities.LastActivityTick = tick;
            EquipmentSystem.RecordUse(company.Equipment, target.Id, enemyDefinition.AttackSeconds, true,
                company, tick);
            enemy.AttackReadyTick = tick + (long)(enemyDefinition.AttackSeconds * GameSimulation.TicksPerSecond);
            company.LastCombatTick = tick;
            if (!target.Alive)
            {
                MedicalLogisticsSystem.LoseCarried(target);
                company.Losses++;
                company.Revision++;
                // A dead runner is not in EscortIds, so this removal affects only escorts.
                leg.EscortIds.Remove(target.Id);
                EventLog.Log(world, company, ReferenceEquals(target, runner)
                    ? $"{runner.Name} was caught and killed; the carried cargo is lost."
                    : $"{target.Name} fell escorting {runner.Name}.", "Loss", EventSubject.Troop(target.Id));
            }
        }
        // When the runner dies, the leg is left for the next Step, which sees the dead runner and
        // orphans the leg.
        if (!runner.Alive)
        {
            company.Transport.CrewsCaught++;
            EndEncounter(company, leg);
            return;
        }
        if (tick < encounter.EscapeTick) return;
        company.Transport.Escapes++;
        // the escape is marked so the transport is not intercepted again
        leg.Escaped = true;
        EndEncounter(company, leg);
        // A leg already heading home keeps its current schedule instead of turning back again.
        if (!leg.Returning) TurnBack(world, leg, custody);
        EventLog.Log(world, company, $"{runner.Name} escaped the interception with its cargo and heads home; " +
            $"surviving enemies resume their advance.", "Combat", EventSubject.Troop(runner.Id));
    }

    private static void EndEncounter(CompanyState company, TransportLeg leg)
    {
        // surviving diverted enemies return to the lane
        foreach (var enemy in leg.Encounter!.Enemies)
        {
            // Survivors rejoin the lane with their current health and positions.
            if (enemy.Health <= 0) continue;
            company.Enemies.Add(enemy);
        }
        leg.Encounter = null;
        company.Revision++;
    }

    private static long BaseTicks(TransportLeg leg) =>
        leg.Kind == GearKind ? GearLegTicks : 150;

    private static IEnumerable<TroopState> LivingEscorts(CompanyState company, TransportLeg leg) =>
        leg.EscortIds.Select(id => company.Troops.FirstOrDefault(t => t.Id == id)).OfType<TroopState>()
            .Where(t => t.Alive);

    private static void PruneDead(CompanyState company, TransportLeg leg) =>
        leg.EscortIds.RemoveAll(id => company.Troops.FirstOrDefault(t => t.Id == id) is not { Alive: true });

    private static void Release(WorldState world, CompanyState company, TransportLeg leg)
    {
        foreach (var escort in LivingEscorts(company, leg))
        {
            escort.Assignment = "idle";
            escort.Abilities.LastActivityTick = world.ElapsedTicks;
        }
        leg.EscortIds.Clear();
    }

    private sealed class Custody
    {
        public GearDelivery? Gear;
        public MedicalRefillTrip? Medical;

        public static Custody? Find(CompanyState company, TransportLeg leg)
        {
            if (leg.Kind == GearKind)
            {
                var delivery = company.Equipment.Deliveries.FirstOrDefault(d => d.RunnerId == leg.RunnerId);
                // A missing delivery or trip yields null; Step treats that as lost custody.
                return delivery == null ? null : new() { Gear = delivery };
            }
            var trip = company.MedicalLogistics.Trips.FirstOrDefault(t => t.RunnerId == leg.RunnerId);
            return trip == null ? null : new() { Medical = trip };
        }

        public long Arrival
        {
            // Exactly one of Gear and Medical is set, so the null-forgiving fallback holds for
            // objects built by Find.
            get => Gear?.ArrivalTick ?? Medical!.ArrivalTick;
            set { if (Gear != null) Gear.ArrivalTick = value; else Medical!.ArrivalTick = value; }
        }

        public long Return
        {
            get => Gear?.ReturnTick ?? Medical!.ReturnTick;
            set { if (Gear != null) Gear.ReturnTick = value; else Medical!.ReturnTick = value; }
        }

        public bool Delivered => Gear?.Delivered ?? Medical!.Delivered;

        public bool Refuge => Gear != null
            ? Gear.StrandedAtExchange || Gear.Purpose == "RefugeReturn"
            : Medical!.Refuge;

        public decimal Weight(CompanyState company)
        {
            if (Medical != null)
            {
                // Medical weight is the amount times the per-unit weight for the medical resource.
                return Medical.Amount * GameContent.ResourceWeights[TransportSystem.MedicalKind];
            }
            var weight = 0m;
            foreach (var id in new[] { Gear!.ItemId, Gear.ReturningItemId }.Distinct())
            {
                var item = company.Equipment.Items.FirstOrDefault(i => i.Id == id);
                // Only items still in transit count toward the weight; the outbound item and any
                // item being brought back are both considered, an item that is both only once.
                if (item != null && item.Location == "Transit" &&
                    EquipmentContent.Templates.TryGetValue(item.TemplateId, out var template))
                {
                    weight += template.Weight;
                }
            }
            return weight;
        }

        public void Abort(long returnTick)
        {
            if (Medical != null)
            {
                Medical.Delivered = true;
                Medical.ReturnTick = returnTick;
                return;
            }
            var delivery = Gear!;
            // An aborted equip run brings its item back by marking it as the returning item.
            if (delivery.Purpose == "Equip") delivery.ReturningItemId = delivery.ItemId;
            delivery.Delivered = true;
            delivery.ReturnTick = returnTick;
        }
    }
}
