/*
 * Runs the home base's last defense once enemies reach home. ReachHome starts it once,
 * snapshotting every living lane and diverted enemy as the breakthrough. After that, each Tick
 * moves enemies at position 0 or below into a home melee. There, up to seven eligible troops hold
 * a line that is refilled from ranked reserves, and the home is breached if enemies remain with
 * nobody left to stand. Breakthrough entries drop off as their enemies disappear. When both lists
 * empty, Victory grants capped valor and starts a recovery period, which a later Tick ends by
 * resuming defense.
 */
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

/// <summary>
/// Per-company stand record shared by every call below. Start resets it, Victory or OnHomeLost
/// closes it, and RecoveryAllowance and StandsWon carry over between stands.
/// </summary>
public class FinalStandState
{
    public bool Active { get; set; }
    public long StartedTick { get; set; }
    public int StartZone { get; set; }
    /// <summary>
    /// Cleared zones above zero at the moment the stand began; these are wiped and reported as
    /// needing recapture.
    /// </summary>
    public int OverrunZones { get; set; }
    public int HomeCasualties { get; set; }
    public int ReservesCommitted { get; set; }
    public double StrongestThreat { get; set; }
    public string? StrongestTemplateId { get; set; }
    /// <summary>
    /// Zero whenever no recovery period is running.
    /// </summary>
    public long RecoveryUntilTick { get; set; }
    public int StandsWon { get; set; }
    public int LastValorAwarded { get; set; }
    /// <summary>
    /// Snapshot taken at Start; entries are removed only once their enemy is gone from lane, home
    /// and diversion alike.
    /// </summary>
    public List<BreakthroughEnemy> Breakthrough { get; set; } = [];
    /// <summary>
    /// Enemies pulled out of company.Enemies after reaching position 0 or below; they fight here
    /// until killed.
    /// </summary>
    public List<EnemyState> HomeEnemies { get; set; } = [];
    /// <summary>
    /// Order matters: Line yields troops in this order, and every enemy strike hits the first
    /// eligible one.
    /// </summary>
    public List<string> LineIds { get; set; } = [];
    /// <summary>
    /// Budget that caps valor per victory; it is spent by Victory and topped up by
    /// OnFinalAssaultCleared. Example: allowance 6 with valor 9 earned awards 6 and leaves 0.
    /// </summary>
    public int RecoveryAllowance { get; set; } = FinalStandSystem.InitialRecoveryAllowance;
}

/// <summary>
/// Frozen record of one enemy at stand start; Threat is computed once from max health, so damage
/// taken later does not change it.
/// </summary>
public class BreakthroughEnemy
{
    public string Id { get; set; } = "";
    public string TemplateId { get; set; } = "";
    public double Threat { get; set; }
}

public static class FinalStandSystem
{
    public const string FinalStandPhase = "FinalStand";
    public const string RecoveringPhase = "Recovering";
    public const string DefendingPhase = "Defending";
    /// <summary>
    /// Most troops the home line holds at once.
    /// </summary>
    public const int HomeSquadCapacity = 7;
    /// <summary>
    /// Most enemy strikes that land on the line in a single tick.
    /// </summary>
    public const int HomeFrontage = 7;
    public const double MilitiaBaseDamage = 3;
    public const double MilitiaAttackSeconds = 3;
    public const int RecoveryTicks = 90 * 100;
    public const int InitialRecoveryAllowance = 6;
    public const int MaxRecoveryAllowance = 12;
    public const int AllowancePerFinalAssault = 2;
    /// <summary>
    /// ValorFor rounds up, so threat 45 gives ceil(2.25) = 3 valor.
    /// </summary>
    public const double ThreatPerValor = 20;
    /// <summary>
    /// Lower tier is committed first from reserves.
    /// </summary>
    const int ArmedTier = 0, SoldierTier = 1, MilitiaTier = 2;

    /// <summary>
    /// Returns a rejection message, or null when the command may proceed; only retreat and enroll
    /// are blocked, and only while a stand is active.
    /// </summary>
    public static string? Rejects(CompanyState company, string commandType)
    {
        if (company.FinalStand.Active && commandType is "retreat" or "enroll")
            return "The home base is in a final stand. Clear the breakthrough first.";
        return null;
    }

    /// <summary>
    /// Acts only when the company is the very instance registered under its Id. Calls made while a
    /// stand is active do not restart it, yet still return true.
    /// </summary>
    internal static bool ReachHome(WorldState world, CompanyState company, EnemyState enemy)
    {
        if (!world.Companies.TryGetValue(company.Id, out var current) || current != company)
            return false;
        if (!company.FinalStand.Active)
            Start(world, company);
        return true;
    }

    /// <summary>
    /// A troop counts only while alive, a person, at home (Cell &lt; 0), off tour, and not running
    /// a shipment, a delivery, medical work or travel. Because this is rechecked on every call, a
    /// troop drops out of the line the moment any of these changes.
    /// </summary>
    public static bool Eligible(CompanyState company, TroopState troop)
    {
        return troop.Alive && !troop.Deserted && troop.Kind == "Person" && troop.Cell < 0 && troop.TourUntilTick == 0
            && !company.Shipments.Any(s => s.RunnerId == troop.Id)
            && !company.Equipment.Deliveries.Any(d => d.RunnerId == troop.Id)
            && !MedicalLogisticsSystem.IsBusy(company, troop.Id) && !TransportSystem.IsTraveling(company, troop.Id);
    }

    /// <summary>
    /// Lazy and re-evaluated on each enumeration. It keeps LineIds order and silently skips ids
    /// whose troop is missing or ineligible.
    /// </summary>
    public static IEnumerable<TroopState> Line(CompanyState company) =>
        company.FinalStand.LineIds.Select(id => company.Troops.FirstOrDefault(t => t.Id == id))
            .OfType<TroopState>().Where(t => Eligible(company, t));

    /// <summary>
    /// Eligible troops outside the line, best first: armed, then soldier, then militia; higher
    /// health first within a tier; ordinal Id breaks ties so refills are deterministic.
    /// </summary>
    public static IEnumerable<TroopState> Reserves(CompanyState company) =>
        company.Troops.Where(t => Eligible(company, t) && !company.FinalStand.LineIds.Contains(t.Id))
            .OrderBy(t => Tier(company, t)).ThenByDescending(t => t.Health)
            .ThenBy(t => t.Id, StringComparer.Ordinal);

    /// <summary>
    /// Zero or negative threat yields no valor.
    /// </summary>
    public static int ValorFor(double threat) => threat <= 0 ? 0 : (int)Math.Ceiling(threat / ThreatPerValor);

    /// <summary>
    /// Max health times damage per second, with the elite multiplier applied. For example, 100
    /// health, 5 damage, a 2 s attack and no elite status gives 250. An unknown template or
    /// non-positive AttackSeconds falls back to max health and avoids dividing by zero.
    /// </summary>
    public static double Threat(EnemyState enemy)
    {
        if (!GameContent.Enemies.TryGetValue(enemy.TemplateId, out var definition) || definition.AttackSeconds <= 0)
            return enemy.MaxHealth;
        return enemy.MaxHealth * definition.Damage * (enemy.Elite ? EnemyContent.EliteDamageMultiplier : 1) / definition.AttackSeconds;
    }

    /// <summary>
    /// Adds 2, capped at 12: 6 becomes 8, and 11 becomes 12.
    /// </summary>
    public static void OnFinalAssaultCleared(CompanyState company) =>
        company.FinalStand.RecoveryAllowance = Math.Min(MaxRecoveryAllowance, company.FinalStand.RecoveryAllowance + AllowancePerFinalAssault);

    /// <summary>
    /// Ends the stand without any award and clears all lists; Phase is left unchanged here.
    /// </summary>
    public static void OnHomeLost(CompanyState company)
    {
        var stand = company.FinalStand;
        stand.Active = false; stand.HomeEnemies.Clear(); stand.LineIds.Clear(); stand.Breakthrough.Clear();
        stand.RecoveryUntilTick = 0;
        TerritorySystem.Sync(company);
    }

    public static void Tick(WorldState world, CompanyState company)
    {
        var stand = company.FinalStand;
        // Recovery is checked before Active because Victory has already cleared Active by then.
        if (company.Phase == RecoveringPhase)
        {
            if (world.ElapsedTicks >= stand.RecoveryUntilTick) ResumeDefense(world, company);
            return;
        }
        if (!stand.Active || company.Phase != FinalStandPhase) return;

        // Snapshot via ToList because the loop removes from company.Enemies; dead enemies at home
        // are left behind.
        foreach (var enemy in company.Enemies.Where(e => e.Health > 0 && e.Position <= 0).ToList())
        {
            company.Enemies.Remove(enemy);
            stand.HomeEnemies.Add(enemy);
            company.Revision++;
        }
        // Combat runs only with enemies at home; false means enemies remain but the line is empty
        // after refilling.
        if (stand.HomeEnemies.Count > 0 && !HomeCombat(world, company))
        {
            EventLog.Log(world, company, "Every final-stand defender and reserve has fallen.", "Loss", EventSubject.Zone(0));
            ValorSystem.OnStandLost(company);
            GameSimulation.HomeBreached(world, company);
            return;
        }

        // An entry resolves once no living lane enemy, home enemy or living diverted enemy has its
        // Id. Home kills are purged earlier in this tick, so they resolve at once.
        foreach (var entry in stand.Breakthrough.ToList())
        {
            if (company.Enemies.Any(e => e.Id == entry.Id && e.Health > 0) ||
                stand.HomeEnemies.Any(e => e.Id == entry.Id) ||
                TransportSystem.Diverted(company).Any(e => e.Id == entry.Id && e.Health > 0))
                continue;
            // StrongestThreat tracks the maximum over resolved entries only, which is what Victory
            // turns into valor.
            if (entry.Threat > stand.StrongestThreat)
            {
                stand.StrongestThreat = entry.Threat;
                stand.StrongestTemplateId = entry.TemplateId;
            }
            stand.Breakthrough.Remove(entry);
            company.Revision++;
        }
        if (stand.Breakthrough.Count == 0 && stand.HomeEnemies.Count == 0)
            Victory(world, company);
    }

    static void Start(WorldState world, CompanyState company)
    {
        var stand = company.FinalStand;
        stand.Active = true; stand.StartedTick = world.ElapsedTicks; stand.StartZone = company.Zone;
        // Diverted enemies are included, so they must also be cleared before victory.
        stand.Breakthrough = company.Enemies.Concat(TransportSystem.Diverted(company)).Where(e => e.Health > 0)
            .Select(e => new BreakthroughEnemy { Id = e.Id, TemplateId = e.TemplateId, Threat = Threat(e) })
            .ToList();
        stand.HomeEnemies.Clear(); stand.LineIds.Clear(); stand.HomeCasualties = 0; stand.ReservesCommitted = 0;
        stand.StrongestThreat = 0; stand.StrongestTemplateId = null;
        stand.RecoveryUntilTick = 0;
        // Counted before OnOverrun runs and before zones above zero are removed; zone 0 stays
        // cleared.
        stand.OverrunZones = company.ClearedZones.Count(z => z > 0);
        TerritorySystem.OnOverrun(world, company);
        company.ClearedZones.RemoveWhere(z => z > 0);
        company.PendingFinalAssaults.Clear();
        company.Qualified = false; company.Phase = FinalStandPhase; company.Revision++;
        EventLog.Log(world, company, $"Enemies reached home. FINAL STAND: {stand.Breakthrough.Count} breakthrough enemies must be cleared across the lane; new arrivals are paused.", "Combat", EventSubject.Zone(0));
    }

    /// <summary>
    /// Works in three passes: ready defenders hit the first living home enemy, kills are paid out,
    /// then up to HomeFrontage ready enemies strike the head of the line. Returns true when no
    /// enemies remain or someone still stands.
    /// </summary>
    static bool HomeCombat(WorldState world, CompanyState company)
    {
        var stand = company.FinalStand;
        var tick = world.ElapsedTicks;
        // Forms or repairs the line before any troop attacks.
        Refill(world, company);
        foreach (var troop in Line(company).ToList())
        {
            if (troop.AttackReadyTick > tick) continue;
            // Picked per troop, so once a target dies the next troop moves on to the next living
            // enemy.
            var target = stand.HomeEnemies.FirstOrDefault(e => e.Health > 0);
            if (target is null) break;
            var (damage, attackSeconds) = Attack(company, troop);
            // Capped at remaining health, so contributions never exceed the damage the enemy could
            // take; overkill is lost.
            var dealt = Math.Min(target.Health, damage);
            target.Health -= dealt;
            target.Contributions[troop.Id] = target.Contributions.GetValueOrDefault(troop.Id) + dealt;
            EquipmentSystem.RecordUse(company.Equipment, troop.Id, attackSeconds, false, company, tick);
            troop.Abilities.LastActivityTick = tick;
            troop.AttackReadyTick = tick + (long)(attackSeconds * GameSimulation.TicksPerSecond); company.LastCombatTick = tick;
        }
        // Each kill grants contribution experience, a kill count and the gold bounty before
        // removal.
        foreach (var enemy in stand.HomeEnemies.Where(e => e.Health <= 0).ToList())
        {
            ContributionExperience.Award(company, enemy, null, BalanceContent.ParticipationSlots);
            company.Kills++; company.Depot["gold"] = company.Depot.GetValueOrDefault("gold") + BalanceContent.KillBounty;
            stand.HomeEnemies.Remove(enemy); company.Revision++;
        }
        var attackers = stand.HomeEnemies.Where(e => e.Health > 0).ToList();
        var strikes = 0;
        foreach (var enemy in attackers)
        {
            // Only landed strikes count, so enemies that are on cooldown or unable to act do not
            // use up frontage.
            if (strikes >= FinalStandSystem.HomeFrontage) break;
            enemy.AbilityEffects.RemoveAll(effect => effect.UntilTick <= tick);
            if (enemy.AttackReadyTick > tick || !AbilitySystem.EnemyCanAct(world, company, enemy))
                continue;
            // Focus fire: every strike hits the current first line troop.
            var troop = Line(company).FirstOrDefault();
            if (troop is null) break;
            var definition = GameContent.Enemies[enemy.TemplateId];
            var raw = EnemyBehaviorSystem.Damage(company, enemy, definition.Damage, tick);
            var armor = EquipmentSystem.GetBonuses(company.Equipment, troop.Id).FlatArmor;
            // Armor cannot reduce a hit below 0.25 before abilities adjust it. Raw 4 against armor
            // 5 gives 0.25.
            var final = AbilitySystem.IncomingDamage(company, troop, Math.Max(.25, raw - armor), tick);
            troop.Health = Math.Max(0, troop.Health - final);
            troop.Abilities.LastActivityTick = tick;
            EquipmentSystem.RecordUse(company.Equipment, troop.Id, definition.AttackSeconds, true, company, tick);
            enemy.AttackReadyTick = tick + (long)(definition.AttackSeconds * GameSimulation.TicksPerSecond); company.LastCombatTick = tick;
            strikes++;
            // A fallen defender is replaced right away, so the next enemy strikes the replacement.
            if (!troop.Alive)
            {
                MedicalLogisticsSystem.LoseCarried(troop);
                company.Losses++; stand.HomeCasualties++; company.Revision++;
                EventLog.Log(world, company, $"{troop.Name} fell defending home.", "Loss", EventSubject.Troop(troop.Id));
                Refill(world, company);
            }
        }
        Refill(world, company);
        return stand.HomeEnemies.Count == 0 || Line(company).Any();
    }

    static void Refill(WorldState world, CompanyState company)
    {
        var stand = company.FinalStand;
        // The first fill of a stand (an empty line with no casualties) is not counted as reserves
        // committed and is logged once as a summary.
        var forming = stand.LineIds.Count == 0 && stand.HomeCasualties == 0;
        stand.LineIds.RemoveAll(id => company.Troops.FirstOrDefault(t => t.Id == id) is not TroopState troop || !Eligible(company, troop));
        // Tops up to capacity from the best reserve, stopping early when reserves run out.
        while (stand.LineIds.Count < FinalStandSystem.HomeSquadCapacity)
        {
            var reserve = Reserves(company).FirstOrDefault();
            if (reserve is null) break;
            stand.LineIds.Add(reserve.Id); company.Revision++;
            if (!forming)
            {
                stand.ReservesCommitted++;
                EventLog.Log(world, company, $"Reserve {reserve.Name} steps into the home line.", "Combat", EventSubject.Troop(reserve.Id));
            }
        }
        if (forming && stand.LineIds.Count > 0)
            EventLog.Log(world, company, $"{stand.LineIds.Count} defenders hold the home line; {Reserves(company).Count()} wait in reserve.", "Combat", EventSubject.Zone(0));
    }

    static int Tier(CompanyState company, TroopState troop)
    {
        // Non-military troops and recruits always rank last.
        if (troop.Career != "Military" || troop.JobId == "recruit") return MilitiaTier;
        if (Armed(troop, out var job) && EquipmentSystem.GetBonuses(company.Equipment, troop.Id).HasWeapon) return ArmedTier;
        return SoldierTier;
    }

    /// <summary>
    /// The job must exist, the troop's career must be Military and the job's damage must be
    /// positive.
    /// </summary>
    static bool Armed(TroopState troop, out JobDefinition job) =>
        GameContent.Jobs.TryGetValue(troop.JobId, out job!) && troop.Career == "Military" && job.Damage > 0;

    /// <summary>
    /// Armed troops with a weapon use their job's damage and attack speed; everyone else fights as
    /// militia with 3 damage every 3 s. The gear bonus applies either way and is scaled by supply.
    /// For example, militia with a +1 bonus at supply 0.5 deal 2.
    /// </summary>
    static (double Damage, double Seconds) Attack(CompanyState company, TroopState troop)
    {
        var gear = EquipmentSystem.GetBonuses(company.Equipment, troop.Id);
        var supply = SupplySystem.CombatMultiplier(troop);
        if (gear.HasWeapon && Armed(troop, out var job))
            return ((job.Damage + gear.DamageBonus) * supply, job.AttackSeconds);
        return ((FinalStandSystem.MilitiaBaseDamage + gear.DamageBonus) * supply, FinalStandSystem.MilitiaAttackSeconds);
    }

    static void Victory(WorldState world, CompanyState company)
    {
        var stand = company.FinalStand;
        var valor = ValorFor(stand.StrongestThreat);
        // Valor 9 with allowance 4 awards 4 and leaves 0, and the log notes the limit.
        var awarded = Math.Min(valor, stand.RecoveryAllowance);
        company.Valor += awarded;
        stand.RecoveryAllowance -= awarded;
        stand.LastValorAwarded = awarded;
        stand.StandsWon++;
        ValorSystem.OnStandWon(company);
        // HomeEnemies is already empty here, since Tick calls this only then.
        stand.Active = false; stand.LineIds.Clear(); stand.Breakthrough.Clear();
        EquipmentSystem.RecoverDead(company, company.Equipment, false);
        company.Zone = 0; TerritorySystem.Sync(company); company.Wave = 0;
        // Qualified only if zone 0 is still among the cleared zones.
        company.Qualified = company.ClearedZones.Contains(0);
        company.SetupUntilTick = 0; company.Phase = RecoveringPhase;
        stand.RecoveryUntilTick = world.ElapsedTicks + FinalStandSystem.RecoveryTicks;
        // Waves stay paused until recovery ends.
        company.NextWaveTick = stand.RecoveryUntilTick;
        company.Revision++;
        var limited = awarded < valor ? $" (limited by the recovery allowance from {valor})" : "";
        EventLog.Log(world, company, $"Final stand won. The breakthrough is cleared; earned {awarded} recovery valor{limited}. Defense resumes at home; {stand.OverrunZones} overrun zones require recapture. Waves resume in 15 minutes.", "Combat", EventSubject.Zone(0));
    }

    static void ResumeDefense(WorldState world, CompanyState company)
    {
        company.Phase = DefendingPhase;
        // The next wave is due immediately.
        company.NextWaveTick = world.ElapsedTicks;
        company.FinalStand.RecoveryUntilTick = 0;
        company.Revision++;
        EventLog.Log(world, company, "Recovery period ended; home-difficulty waves resume.", "Combat", EventSubject.Zone(0));
    }
}
