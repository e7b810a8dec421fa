/*
 * Drives non-melee enemy roles against a company's defender lane and ticks the lingering effects
 * those roles leave on troops. Spawn and Damage scale template health and role power by growth
 * depth and the elite flag, and Damage also adds the strongest live empower bonus. Act runs per
 * enemy per tick: it prunes the enemy's expired role effects, requires a blocking defender, tries
 * the role's action through TryRoleAction, and sets both cooldowns only on success.
 * TickTroopEffects separately expires troop effects and turns poison and spores into per-tick
 * damage. Repeated applications merge into one CombatEffect per type through ApplyDot or
 * ApplyStrongest.
 */
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class EnemyBehaviorSystem
{
    public const string Poison = "poison"; public const string Spores = "spores"; public const string Stunned = "stun"; public const string Empowered = "empower";
    /// <summary>
    /// Positions shrink toward the wall; each extra rank of range adds RankDepth, so a Range 3 role
    /// reaches from 32 + 2 * 8 = 48 and holds at 30 + 2 * 8 = 46.
    /// </summary>
    public const float ContactPosition = 30f, ContactBand = 32f, RankDepth = 8f;
    public const double MaxDotDurationMultiplier = 3;
    public const int MinimumClusterSize = 2;
    /// <summary>
    /// Every duration in seconds is converted with this rate, so 1 second is 10 ticks.
    /// </summary>
    private static int TicksPerSecond => 10;
    public static EnemyRoleDefinition Role(EnemyState enemy) => EnemyContent.Roles[enemy.TemplateId];
    public static bool IsMelee(EnemyState enemy) => Role(enemy).Behavior == "melee";
    public static EnemyState Spawn(string id, EnemySpawn spawn, int depth, float position, bool finalAssault, string assaultId)
    {
        // Starting health is template health times the growth multiplier, times the elite
        // multiplier for elites; MaxHealth starts equal to it.
        double growth = EnemyContent.HealthMultiplier(EnemyContent.GrowthDepth(depth, finalAssault));
        double health = GameContent.Enemies[spawn.TemplateId].Health * growth * (spawn.Elite ? EnemyContent.EliteHealthMultiplier : 1);
        return new EnemyState { Id = id, TemplateId = spawn.TemplateId, Health = health, MaxHealth = health, Position = position, IsFinalAssault = finalAssault, FinalAssaultId = assaultId, Elite = spawn.Elite };
    }
    public static double Damage(CompanyState company, EnemyState enemy, double basePower, long tick)
    {
        // Only the single strongest unexpired empower counts, and DefaultIfEmpty makes the factor
        // 1 when there is none; an empower of 0.25 multiplies damage by 1.25.
        double empower = enemy.RoleEffects.Where(e=>e.Type==Empowered&&e.UntilTick>=tick).Select(e=>e.Power).DefaultIfEmpty(0).Max();
        // Growth depth here comes from the company's zone, not the spawn depth used for health.
        return basePower * EnemyContent.DamageMultiplier(EnemyContent.GrowthDepth(company.Zone, enemy.IsFinalAssault)) * (enemy.Elite ? EnemyContent.EliteDamageMultiplier : 1) * (1 + empower);
    }
    public static bool IsStunned(TroopState troop, long tick) => troop.EnemyEffects.Any(e => e.Type == Stunned && e.UntilTick >= tick);
    public static float ReachPosition(EnemyRoleDefinition role) => ContactBand + (role.Range - 1) * RankDepth;
    public static float HoldPosition(EnemyRoleDefinition role) => ContactPosition + (role.Range - 1) * RankDepth;
    public static void TickTroopEffects(WorldState world, CompanyState company)
    {
        long tick = world.ElapsedTicks;
        foreach (TroopState troop in company.Troops.Where(t => t.EnemyEffects.Count > 0))
        {
            // Expired entries go first so the damage sum below sees only live effects.
            troop.EnemyEffects.RemoveAll(e => e.UntilTick < tick);
            // Dead troops, troops off the grid (negative cell) and troops on tour keep no effects
            // and take no damage.
            if (!troop.Alive || troop.Cell < 0 || troop.TourUntilTick != 0) { troop.EnemyEffects.Clear(); continue; }
            // Poison and spore powers are per second and summed; poison 5 plus spores 3 deals 0.8
            // health each tick.
            double dot = troop.EnemyEffects.Where(e=>e.Type==Poison||e.Type==Spores).Sum(e=>e.Power)/TicksPerSecond;
            if (dot <= 0) continue;
            troop.Health = Math.Max(0, troop.Health - dot);
            company.LastCombatTick = tick;
            if (!troop.Alive)
            {
                // When CompanionSystem.OnFell returns true, only the formation is refreshed;
                // otherwise the troop is counted as a loss below.
                if (CompanionSystem.OnFell(world, company, troop))
                    FormationSystem.Update(world, company);
                else
                {
                    MedicalLogisticsSystem.LoseCarried(AbilityIntegration.Owner(world, company, troop).Worker);
                    troop.EnemyEffects.Clear();
                    company.Losses++; company.Revision++;
                    EventLog.Log(world, company, troop.Name + " succumbed to lingering wounds.", "Loss", EventSubject.Troop(troop.Id));
                    FormationSystem.Update(world, company);
                }
            }
        }
    }
    /// <summary>
    /// Returns false for melee roles or when no lane defender blocks; otherwise returns true when
    /// the role acted, when it holds behind a melee ally, or when a direct or poison shooter is at
    /// contact.
    /// </summary>
    public static bool Act(WorldState world, CompanyState company, EnemyState enemy, IReadOnlyList<TroopState> defenders, Action<TroopState,double,double> hit)
    {
        long tick = world.ElapsedTicks;
        enemy.RoleEffects.RemoveAll(e => e.UntilTick < tick);
        EnemyRoleDefinition role = Role(enemy);
        if (role.Behavior == "melee") return false;
        var lane = defenders.Where(t => t.Alive && t.Cell >= 0).ToList();
        // Only a real defender in the wall band suppresses advance/abilities. A guard who walks
        // to objective and waits for the supervised turn must be reachable by ranged pressure.
        if (!lane.Exists(CompanionSystem.Blocks)) return false;
        // Both the attack timer and the role timer must be ready. A failed attempt sets neither,
        // so it is retried on the next tick.
        if (enemy.AttackReadyTick <= tick && enemy.RoleReadyTick <= tick && TryRoleAction(world, company, enemy, role, lane, hit, tick))
        {
            var definition = GameContent.Enemies[enemy.TemplateId];
            // The cast truncates, so 4.55 seconds gives 45 ticks.
            enemy.RoleReadyTick = tick + (long)(role.CooldownSeconds * TicksPerSecond);
            enemy.AttackReadyTick = tick + (long)(definition.AttackSeconds * TicksPerSecond);
            return true;
        }
        // Another living melee enemy inside the contact band makes this enemy stop at its hold
        // position.
        if (company.Enemies.Any(e => !ReferenceEquals(e,enemy) && e.Health>0 && e.Position<=ContactBand && IsMelee(e)) && enemy.Position<=HoldPosition(role))
            return true;
        return enemy.Position <= ContactPosition && role.Behavior is "ranged-poison" or "ranged-direct";
    }
    private static bool TryRoleAction(WorldState world, CompanyState company, EnemyState enemy, EnemyRoleDefinition role, List<TroopState> lane, Action<TroopState, double, double> hit, long tick)
    {
        var definition = GameContent.Enemies[enemy.TemplateId];
        switch (role.Behavior)
        {
            case "ranged-poison":
            {
                // Picks the troop with the lowest health fraction, then the shallowest depth, then
                // the lowest column, then the ordinal id, so the choice is repeatable.
                var target = Reachable(enemy,role,lane).OrderBy(t=>t.Health/t.MaxHealth).ThenBy(Depth).ThenBy(LaneColumn).ThenBy(t=>t.Id,StringComparer.Ordinal).FirstOrDefault();
                if (target is null) return false;
                hit(target, Damage(company,enemy,role.Power,tick), definition.AttackSeconds);
                // Poison lands only on a troop that survived the hit, and its power is scaled
                // through Damage like the hit.
                if (target.Alive) ApplyDot(target, Poison, enemy.Id, Damage(company,enemy,role.SecondaryPower,tick), role.DurationSeconds, tick);
                company.LastCombatTick=tick;
                return true;
            }
            case "ranged-direct":
            {
                // Keeps only troops with no living lane troop in front of them in the same column,
                // then takes the deepest of those.
                var target = Reachable(enemy,role,lane)
                    .Where(t => !lane.Any(o => o.Alive && LaneColumn(o)==LaneColumn(t) && Depth(o)<Depth(t)))
                    .OrderByDescending(Depth).ThenBy(LaneColumn).ThenBy(t=>t.Id,StringComparer.Ordinal).FirstOrDefault();
                if (target is null) return false;
                hit(target, Damage(company,enemy,role.Power,tick), definition.AttackSeconds);
                company.LastCombatTick=tick;
                return true;
            }
            case "area-dot":
            {
                int radius = (int)role.Radius;
                // For every reachable troop as center, gathers living lane troops within the
                // truncated radius in both depth and column, a square area, and picks the largest
                // group, with ties going to the shallowest center and then the lowest column.
                var center = Reachable(enemy,role,lane).Select(center=>(center,area:lane.Where(t=>t.Alive && Math.Abs(Depth(t)-Depth(center))<=radius && Math.Abs(LaneColumn(t)-LaneColumn(center))<=radius).ToList())).OrderByDescending(x=>x.area.Count).ThenBy(x=>Depth(x.center)).ThenBy(x=>LaneColumn(x.center)).FirstOrDefault();
                // With no reachable troop FirstOrDefault yields a default tuple whose area is
                // null; a lone troop does not count as a cluster.
                if (center.area is null || center.area.Count<MinimumClusterSize) return false;
                foreach (var troop in center.area) ApplyDot(troop, Spores, enemy.Id, Damage(company,enemy,role.Power,tick), role.DurationSeconds, tick);
                company.LastCombatTick=tick;
                return true;
            }
            case "stun":
            {
                var target = FormationSystem.InCombatOrder(Reachable(enemy,role,lane).Where(t=>!IsStunned(t,tick))).FirstOrDefault();
                if (target is null) return false;
                // A reduction of 0.25 turns a 4 second stun into 3 seconds, 30 ticks.
                double reduction = AbilitySystem.StunReduction(world, company, target, tick);
                ApplyStun(target, enemy.Id, reduction>0 ? role.DurationSeconds*(1-reduction) : role.DurationSeconds, tick); company.LastCombatTick=tick; return true;
            }
            case "heal-ally":
            {
                // Heals the most-damaged living ally within the radius by the flat role power,
                // capped at its maximum; this branch does not touch LastCombatTick.
                var ally = company.Enemies.Where(e=>e!=enemy && e.Health>0 && Math.Abs(e.Position-enemy.Position)<=role.Radius && e.Health<e.MaxHealth).OrderBy(e=>e.Health/e.MaxHealth).ThenBy(e=>e.Id,StringComparer.Ordinal).FirstOrDefault();
                if (ally is null) return false;
                ally.Health=Math.Min(ally.MaxHealth, ally.Health+role.Power);
                return true;
            }
            case "empower-allies":
            {
                var allies = Allies(company, enemy, role).ToList();
                if (allies.Count==0) return false;
                // Each ally keeps one empower entry, holding the stronger power and the later
                // expiry.
                foreach (var ally in allies) ApplyStrongest(ally.RoleEffects, Empowered, enemy.Id, role.Power, tick, tick+Ticks(role.DurationSeconds));
                return true;
            }
            default: return false;
        }
    }
    /// <summary>
    /// Nothing is reachable until the enemy is at or inside its reach position, and then only
    /// troops shallower than the role's range.
    /// </summary>
    private static IEnumerable<TroopState> Reachable(EnemyState enemy, EnemyRoleDefinition role, List<TroopState> lane)
        => enemy.Position <= ReachPosition(role) ? lane.Where(t => t.Alive && Depth(t) < role.Range) : [];
    private static int Depth(TroopState troop)=>FormationSystem.Depth(troop);
    private static int LaneColumn(TroopState troop)=>FormationSystem.LaneColumn(troop);
    private static IEnumerable<EnemyState> Allies(CompanyState company, EnemyState enemy, EnemyRoleDefinition role) => company.Enemies.Where(e=>e!=enemy && e.Health>0 && Math.Abs(e.Position-enemy.Position)<=role.Radius);
    // Equal severity restores bounded life; greater severity replaces the malus without bonus stacking.
    public static void ApplyDot(TroopState troop, string type, string sourceId, double power, double durationSeconds, long tick)
    {
        // A new application may extend a live effect to at most three durations past the current
        // tick.
        long add = Ticks(durationSeconds), max=tick+(long)(add*MaxDotDurationMultiplier);
        var effect = troop.EnemyEffects.FirstOrDefault(e=>e.Type==type && e.UntilTick>=tick);
        if (effect is null) {
            // With no live effect of this type, any stale entry is dropped and a fresh one lasts
            // exactly one duration.
            troop.EnemyEffects.RemoveAll(e=>e.Type==type);
            troop.EnemyEffects.Add(new CombatEffect{Type=type,SourceId=sourceId,Power=power,UntilTick=tick+add});
        } else {
            if (power>effect.Power) { effect.Power=power; effect.SourceId=sourceId; }
            // Extends by one duration but caps at the limit, and never shortens an effect already
            // past it; with a 5 second duration the limit is tick + 150, so a live effect ending
            // at tick + 120 moves to tick + 150, not tick + 170.
            effect.UntilTick=Math.Min(effect.UntilTick+add, Math.Max(max, effect.UntilTick));
        }
    }
    /// <summary>
    /// Stuns all carry power 1, so a repeat stun only lengthens the stun when it would end later.
    /// </summary>
    public static void ApplyStun(TroopState troop, string sourceId, double durationSeconds, long tick) => ApplyStrongest(troop.EnemyEffects, Stunned, sourceId, 1, tick, tick+Ticks(durationSeconds));
    private static void ApplyStrongest(List<CombatEffect> effects, string type, string sourceId, double power, long tick, long untilTick)
    {
        effects.RemoveAll(e=>e.Type==type && e.UntilTick<tick);
        var effect = effects.FirstOrDefault(e=>e.Type==type);
        if (effect is null) effects.Add(new CombatEffect{Type=type,SourceId=sourceId,Power=power,UntilTick=untilTick});
        else { if (power>effect.Power) { effect.Power=power; effect.SourceId=sourceId; } effect.UntilTick=Math.Max(effect.UntilTick,untilTick); }
    }
    /// <summary>
    /// Math.Round rounds halves to even, so 0.25 seconds becomes 2 ticks and 0.35 seconds becomes
    /// 4.
    /// </summary>
    private static long Ticks(double seconds) => (long)Math.Round(seconds * TicksPerSecond);
}
