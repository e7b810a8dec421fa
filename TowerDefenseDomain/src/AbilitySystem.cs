/*
 * Runs troop techniques. It applies loadout and order commands, regenerates stamina and mana each
 * tick, sums passive and buff effect values into damage, speed and work modifiers, and fires at
 * most one combat action per call. Execute edits a troop's Known/Active/Passive lists and Orders
 * map, and Tick, Value and the combat and work paths then read that state. TryCombatAction checks
 * readiness, runs a cheap precheck, orders the equipped actives by priority and tries each until
 * one fires; Spend then sets the cooldown and the action delay. Under
 * SimulationIndexes.CrossCheck, memoized and skipped paths run in full and throw if the results
 * disagree.
 */
using System.Text.Json;
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class AbilitySystem
{
    /// <summary>
    /// Upper bounds for the clamps in Tick; both pools start from zero at the low end.
    /// </summary>
    public const double MaxStamina = 100, MaxMana = 100;
    /// <summary>
    /// Legal trigger names; Execute rejects an ability order whose Trigger is not in this list.
    /// </summary>
    public static readonly string[] Triggers = ["pressure", "injured", "self-injured", "cluster", "always", "working"];
    /// <summary>
    /// Legal target-selection names, checked by Execute the same way; combat treats any value other
    /// than the first two named cases as "nearest".
    /// </summary>
    public static readonly string[] Targets = ["nearest", "lowest-health", "strongest"];
    /// <summary>
    /// Deserialized from the JSON in an "ability-order" command. Properties missing from the JSON
    /// keep these defaults, so "{\"abilityId\":\"x\"}" yields an enabled order at priority 50 with
    /// trigger "pressure" and target "nearest".
    /// </summary>
    public sealed class AbilityOrderRequest { public string AbilityId { get; set; } = ""; public bool Enabled { get; set; } = true; public int Priority { get; set; } = 50; public string Trigger { get; set; } = "pressure"; public string Target { get; set; } = "nearest"; }

    /// <summary>
    /// The three command types that Execute understands; any other type is left to other systems.
    /// </summary>
    public static bool Handles(string type) => type is "equip-ability" or "unequip-ability" or "ability-order";

    /// <summary>
    /// True when the ability needs no tool, or when the troop wears a functional item of the
    /// required template that is owned by this company, assigned to this troop and located on the
    /// troop rather than in storage.
    /// </summary>
    public static bool HasPrerequisite(CompanyState company, TroopState troop, AbilityDefinition ability)
        => ability.RequiredTool is null || EquipmentSystem.Worn(company.Equipment, troop.Id).Any(e => e.OwnerId == company.Id && e.TroopId == troop.Id && e.Location == "Troop" && e.Functional && e.TemplateId == ability.RequiredTool);

    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        // Only a living troop of the issuing company can be targeted; the defeated-company check
        // follows in the same return.
        var troop = company.Troops.FirstOrDefault(t => t.Id == command.TargetId && t.Alive);
        if (troop is null || company.Phase == "Defeated") return "Select a living company troop.";
        var state = troop.Abilities;
        // Order edits return before the tour and combat checks below, so priorities and triggers
        // can change mid-fight.
        if (command.Type == "ability-order")
        {
            AbilityOrderRequest? r;
            // Command.Value holds JSON here but a plain ability id for equip and unequip. Property
            // names match case-insensitively, and malformed JSON becomes a message instead of an
            // exception.
            try { r = JsonSerializer.Deserialize<AbilityOrderRequest>(command.Value ?? "", new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException) { return "Invalid ability order."; }
            // Orders may only name an ability currently in the Active list. A null deserialization
            // result, for example from the JSON literal null, is rejected here as well.
            if (r is null || !state.Active.Contains(r.AbilityId) || !Triggers.Contains(r.Trigger) || !Targets.Contains(r.Target) || r.Priority is < 0 or > 100) return "Select an equipped active, legal trigger/target, and priority 0–100.";
            // Replaces any earlier order for the same ability, so each ability holds at most one
            // order.
            state.Orders[r.AbilityId] = new AbilityOrder { Enabled = r.Enabled, Priority = r.Priority, Trigger = r.Trigger, Target = r.Target };
            return null;
        }
        if (troop.TourUntilTick > 0) return "National participants cannot change their home loadout.";
        // The lock applies while any living enemy exists and any living, fielded troop (Cell >= 0)
        // shares this troop's squad, including the troop itself.
        if (company.Enemies.Any(e => e.Health > 0) && company.Troops.Any(t => t.Alive && t.Cell >= 0 && t.Squad == troop.Squad)) return "Loadout changes wait until the squad is out of combat.";
        var id = command.Value ?? "";
        // Unequip does no validation and removes the id from both lists, so an unknown or
        // unequipped id is a silent no-op that still succeeds.
        if (command.Type == "unequip-ability") { state.Active.Remove(id); state.Passive.Remove(id); return null; }
        // The ability must be learned by this troop and also defined in content.
        if (!state.Known.Contains(id) || !AbilityContent.Abilities.TryGetValue(id, out var a)) return "Learn this ability before equipping it.";
        if (!a.Supported) return a.DeferredReason ?? "This technique is unavailable.";
        if (!HasPrerequisite(company, troop, a)) return "Functional prerequisite equipment is required.";
        var list = a.Kind == "Active" ? state.Active : state.Passive;
        // Slot limits depend on Kind: Active holds 3 and everything else goes to Passive, which
        // holds 2. A duplicate is rejected before the capacity check.
        if (list.Contains(id)) return "Already equipped."; if (list.Count >= (a.Kind == "Active" ? 3 : 2)) return "This ability loadout has no free slot.";
        list.Add(id);
        return null;
    }

    /// <summary>
    /// Scans first and calls RemoveAll only when at least one buff has expired. The method returns
    /// right after that call because the list changed under the running foreach, and continuing the
    /// loop would throw.
    /// </summary>
    internal static void RemoveExpired(List<AbilityBuff> buffs, long tick)
    {
        foreach (var buff in buffs)
            if (buff.UntilTick <= tick) { RemoveExpiredNow(buffs, tick); return; }
    }

    private static void RemoveExpiredNow(List<AbilityBuff> buffs, long tick) => buffs.RemoveAll(x => x.UntilTick <= tick);

    /// <summary>
    /// Advances stamina and mana once per world tick for each living troop. LastRegenTick guards
    /// against a second call in the same tick adding the gain twice.
    /// </summary>
    public static void Tick(WorldState world, CompanyState company)
    {
        long tick = world.ElapsedTicks;
        foreach (var t in company.Troops.Where(t => t.Alive))
        {
            // Expired troop buffs are pruned here before MayRegenerate and Value inspect the buff
            // list.
            var s = t.Abilities; if (s.LastRegenTick == tick) continue; s.LastRegenTick = tick; RemoveExpired(s.Buffs, tick);
            bool regenerates = MayRegenerate(s);
            // Regen passives and buffs add to the base gain only when MayRegenerate finds one;
            // otherwise only the base rate applies.
            double stamina = regenerates ? Value(company, t, "stamina-regen", tick) : 0, mana = regenerates ? Value(company, t, "mana-regen", tick) : 0;
            // A full troop is skipped unless a regen value is negative, so a negative regen effect
            // can still drain a troop that is already full.
            if (s.Stamina == MaxStamina && s.Mana == MaxMana && stamina >= 0 && mana >= 0) continue;
            bool resting = RecoverySystem.IsResting(tick, company, t);
            // Per tick, stamina gains .3 when resting and .1 otherwise, plus a tenth of the
            // stamina-regen value. Example: not resting with stamina-regen 2 gives .1 + .2 = .3
            // per tick, clamped to 0..100.
            s.Stamina = Math.Clamp(s.Stamina + (resting ? .3 : .1) + stamina * .1, 0, MaxStamina);
            // Mana follows the same shape with smaller bases (.2 resting, .05 otherwise).
            s.Mana = Math.Clamp(s.Mana + (resting ? .2 : .05) + mana * .1, 0, MaxMana);
        }
    }

    /// <summary>
    /// Ids of every content ability whose effect is a regen effect, built once when the class is
    /// initialized.
    /// </summary>
    private static readonly HashSet<string> RegenerationAbilityIds = AbilityContent.Abilities.Values.Where(a => a.Effect is "stamina-regen" or "mana-regen").Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Reports whether any regen passive is equipped or any regen buff is present. The passive half
    /// is memoized on AbilityState and keyed by the list instance and its SimulationIndexes
    /// version.
    /// </summary>
    private static bool MayRegenerate(AbilityState s)
    {
        var v = s.Passive;
        // Recomputes when the Passive list was replaced, when its version changed, or always under
        // CrossCheck.
        if (!ReferenceEquals(s.regenPassiveList, v) || s.regenPassiveVersion != SimulationIndexes.VersionOf(v) || SimulationIndexes.CrossCheck)
        {
            bool actual = false; foreach (var id in v) if (id is not null && RegenerationAbilityIds.Contains(id)) { actual = true; break; }
            // Under CrossCheck, a memo that still looks current but disagrees with the fresh scan
            // raises instead of being overwritten silently.
            if (SimulationIndexes.CrossCheck && ReferenceEquals(s.regenPassiveList, v) && s.regenPassiveVersion == SimulationIndexes.VersionOf(v) && s.regenPassive != actual) throw new InvalidOperationException("Regeneration memo mismatch.");
            s.regenPassive = actual; s.regenPassiveList = v; s.regenPassiveVersion = SimulationIndexes.VersionOf(v);
        }
        // Buffs are checked on every call without the memo, and their UntilTick is not compared
        // here; Tick prunes expired buffs just before calling this.
        return s.regenPassive || s.Buffs.Any(b => b.Effect is "stamina-regen" or "mana-regen");
    }

    /// <summary>
    /// Sums the effect without a company, so prerequisite tools are not checked for passives or
    /// buffs.
    /// </summary>
    public static double Value(TroopState owner, string effect, long tick) => Value(null, owner, effect, tick);

    /// <summary>
    /// Total strength of one named effect: the Power of each qualifying equipped passive plus the
    /// Power of each live buff with that effect. Both parts are added without caps, so callers
    /// clamp the result.
    /// </summary>
    public static double Value(CompanyState? company, TroopState owner, string effect, long tick)
    {
        var s = owner.Abilities;
        var passives = s.Passive;
        double passive = 0;
        for (int i = 0; i < passives.Count; i++)
        {
            string id = passives[i];
            // IndexOf(id) >= i counts only the first copy of a repeated id, so Passive [a, a]
            // contributes a.Power once. The passive must also be known, supported, and, when a
            // company is given, backed by its prerequisite tool.
            if (id is not null && AbilityContent.Abilities.TryGetValue(id, out var a) && a.Supported && a.Effect == effect && passives.IndexOf(id) >= i && s.Known.Contains(id) && (company is null || HasPrerequisite(company, owner, a)))
                passive += a.Power;
        }
        double buff = 0;
        // A buff counts only while UntilTick > tick. With a company, the buff's source ability
        // must exist in content and its tool must still be worn; without one, any matching buff
        // counts.
        foreach (var b in s.Buffs) if (b.Effect == effect && b.UntilTick > tick && (company is null || AbilityContent.Abilities.TryGetValue(b.AbilityId, out var a) && HasPrerequisite(company, owner, a))) buff += b.Power;
        return passive + buff;
    }

    /// <summary>
    /// Armor subtracts first, then guard (clamped 0..0.8) scales the rest, then the company's valor
    /// multiplier applies, with a floor of .25. Example: hit 10, armor 3, guard .5 and multiplier 1
    /// give 7 * .5 = 3.5; armor 12 would give the floor .25.
    /// </summary>
    public static double IncomingDamage(CompanyState company, TroopState owner, double hit, long tick) => Math.Max(.25, (hit - Value(company, owner, "armor", tick)) * (1 - Math.Clamp(Value(company, owner, "guard", tick), 0, .8)) * ValorSystem.DamageTakenMultiplier(company));

    /// <summary>
    /// Same formula without valor and without the prerequisite checks that need a company.
    /// </summary>
    public static double IncomingDamage(TroopState owner, double hit, long tick) => Math.Max(.25, (hit - Value(owner, "armor", tick)) * (1 - Math.Clamp(Value(owner, "guard", tick), 0, .8)));

    /// <summary>
    /// Movement factor from the strongest live slow on the enemy. Slows do not stack: .3 and .5
    /// give 1 - .5 = .5, and the slow is capped at .9, so speed never drops below .1.
    /// </summary>
    public static double EnemySpeed(WorldState world, CompanyState company, EnemyState enemy)
    {
        bool found = false; double slow = 0;
        foreach (var buff in enemy.AbilityEffects) if (buff.Effect == "slow" && buff.UntilTick > world.ElapsedTicks)
        {
            double power = buff.Power;
            if (!found) { slow = power; found = true; }
            else if (power > slow || double.IsNaN(slow)) slow = power;
        }
        return 1 - Math.Clamp(slow, 0, .9);
    }
    /// <summary>
    /// An enemy acts unless it carries a stun whose UntilTick is still ahead of the world clock.
    /// </summary>
    public static bool EnemyCanAct(WorldState world, CompanyState company, EnemyState enemy) => !enemy.AbilityEffects.Any(a => a.Effect == "stun" && a.UntilTick > world.ElapsedTicks);

    /// <summary>
    /// Allocates a fresh list sized to the Active count; the combat and work paths pass rented
    /// scratch lists to the overload instead.
    /// </summary>
    private static List<AbilityDefinition> Ordered(TroopState t) => Ordered(t, new List<AbilityDefinition>(t.Abilities.Active.Count));

    /// <summary>
    /// Appends the troop's usable actives (first copy of each id, known, defined and supported) to
    /// result in firing order.
    /// </summary>
    private static List<AbilityDefinition> Ordered(TroopState t, List<AbilityDefinition> result)
    {
        var s = t.Abilities; var ids = s.Active;
        for (int i = 0; i < ids.Count; i++) { var id = ids[i]; if (ids.IndexOf(id) >= i && s.Known.Contains(id) && AbilityContent.Abilities.TryGetValue(id, out var a) && a.Supported) result.Add(a); }
        // Sorting is skipped for zero or one entries since the order cannot change.
        if (result.Count > 1) SortByOrder(result, s);
        return result;
    }

    private static void SortByOrder(List<AbilityDefinition> result, AbilityState abilities)
    {
        result.Sort((x, y) =>
        {
            // Lower Priority fires first, and abilities without an order count as 50. Ties fall
            // back to ordinal id comparison, so for example priorities 20, 50 and 50 with ids "b"
            // and "a" sort as 20, "a", "b".
            int c = (abilities.Orders.GetValueOrDefault(x.Id)?.Priority ?? 50).CompareTo(abilities.Orders.GetValueOrDefault(y.Id)?.Priority ?? 50);
            return c == 0 ? string.CompareOrdinal(x.Id, y.Id) : c;
        });
    }

    /// <summary>
    /// Uses the troop's explicit order if one exists, otherwise the shared default built from
    /// content, which carries the ability's own trigger; an ability missing from the defaults gets
    /// a new order with that trigger.
    /// </summary>
    private static AbilityOrder Order(TroopState t, AbilityDefinition a) => t.Abilities.Orders.GetValueOrDefault(a.Id) is { } o ? o : DefaultOrders.TryGetValue(a.Id, out var d) && d.Trigger == a.Trigger ? d : new AbilityOrder { Trigger = a.Trigger };

    /// <summary>
    /// One default order per content ability, keyed by id with ordinal comparison.
    /// </summary>
    private static readonly Dictionary<string, AbilityOrder> DefaultOrders = AbilityContent.Abilities.Values.ToDictionary(a => a.Id, a => new AbilityOrder { Trigger = a.Trigger }, StringComparer.Ordinal);

    /// <summary>
    /// Ready needs a supported ability, its prerequisite tool, an expired action delay, an expired
    /// cooldown (a missing entry reads as 0) and enough of the ability's resource. Mana is compared
    /// against the discounted Cost, while stamina uses the raw Cost.
    /// </summary>
    private static bool Ready(long tick, CompanyState c, TroopState owner, AbilityDefinition a) => a.Supported && HasPrerequisite(c, owner, a) && owner.Abilities.ActionReadyTick <= tick && owner.Abilities.Cooldowns.GetValueOrDefault(a.Id) <= tick &&
        (a.Resource != "Stamina" || owner.Abilities.Stamina >= a.Cost) && (a.Resource != "Mana" || owner.Abilities.Mana >= Cost(owner, a, tick));

    /// <summary>
    /// Effective resource cost. Only mana abilities whose cost is at or below
    /// AbilityContent.LowCostMana get a mana-efficiency discount, capped at 50%. Example: cost 10
    /// with efficiency .2 costs 8.
    /// </summary>
    public static double Cost(TroopState owner, AbilityDefinition a, long tick)
    {
        if (a.Resource != "Mana" || a.Cost > AbilityContent.LowCostMana) return a.Cost;
        // The discount uses the company-less Value, so the prerequisites of mana-efficiency
        // passives are not checked here.
        double discount = Math.Clamp(Value(owner, "mana-efficiency", tick), 0, .5);
        return discount > 0 ? a.Cost * (1 - discount) : a.Cost;
    }

    /// <summary>
    /// Deducts the resource and stamps the cooldown and action delay, each at least one tick, so an
    /// ability with 0 CooldownTicks still cannot fire twice in one tick.
    /// </summary>
    private static void Spend(long tick, TroopState owner, AbilityDefinition a)
    {
        if (a.Resource == "Stamina") owner.Abilities.Stamina -= a.Cost;
        if (a.Resource == "Mana") owner.Abilities.Mana -= Cost(owner, a, tick);
        owner.Abilities.Cooldowns[a.Id] = tick + Math.Max(1, a.CooldownTicks);
        owner.Abilities.ActionReadyTick = tick + Math.Max(1, a.ActionTicks);
        // LastActivityTick feeds the quiet-period check in the combat path, which reads it before
        // this call overwrites it.
        owner.Abilities.LastActivityTick = tick;
    }

    /// <summary>
    /// Tries to fire one technique for the fielded troop. owner is the troop whose loadout and
    /// resources are used, which may be a different record from field. Returns true only when an
    /// action was taken.
    /// </summary>
    public static bool TryCombatAction(WorldState world, CompanyState fieldCompany, TroopState field, CompanyState ownerCompany, TroopState owner, IEnumerable<EnemyState> reachableEnemies, IEnumerable<TroopState> fieldAllies)
    {
        // Bails out when the field troop is dead, unfielded or still in its attack delay, or when
        // the owner's action delay has not passed.
        if (!field.Alive || field.Cell < 0 || field.AttackReadyTick > world.ElapsedTicks || owner.Abilities.ActionReadyTick > world.ElapsedTicks) return false;
        // Expired slows and stuns are pruned from every enemy of the field company before targets
        // are evaluated.
        foreach (var enemy in fieldCompany.Enemies) RemoveExpired(enemy.AbilityEffects, world.ElapsedTicks);
        // This is a cheap precheck that no technique can fire. Under CrossCheck the full path
        // still runs, and the check after it throws if the precheck said skip but an action happened.
        bool guaranteedSkip = NoTechniqueCanAct(field, owner, reachableEnemies);
        // The counter records each time the precheck avoided the full evaluation.
        if (guaranteedSkip && !SimulationIndexes.CrossCheck) { SimulationIndexes.CombatTechniqueSkips++; return false; }
        // Three per-thread scratch lists are rented here and returned in the finally block, so
        // exceptions, including the CrossCheck mismatch, still give them back.
        var allies = Scratch<TroopState>.Rent();
        var ordered = Scratch<AbilityDefinition>.Rent();
        var enemies = Scratch<EnemyState>.Rent();
        try
        {
            // Both branches keep only living, fielded allies; the List branch loops over the
            // concrete list type.
            if (fieldAllies is List<TroopState> allyList) foreach (var ally in allyList) { if (ally.Alive && ally.Cell >= 0) allies.Add(ally); }
            else foreach (var ally in fieldAllies) if (ally.Alive && ally.Cell >= 0) allies.Add(ally);
            // Ordered fills the rented list with the owner's actives in priority order.
            bool result = TryCombatAction(world, fieldCompany, field, ownerCompany, owner, reachableEnemies, allies, Ordered(owner, ordered), enemies);
            if (guaranteedSkip && result) throw new InvalidOperationException($"Combat technique skip mismatch for '{owner.Id}'.");
            return result;
        }
        finally { Scratch<TroopState>.Return(allies); Scratch<AbilityDefinition>.Return(ordered); Scratch<EnemyState>.Return(enemies); }
    }

    /// <summary>
    /// Returns true only when every supported active has an effect that needs an enemy in reach and
    /// no living enemy is close enough for any of them. Returning false just means the full path
    /// must run.
    /// </summary>
    private static bool NoTechniqueCanAct(TroopState field, TroopState owner, IEnumerable<EnemyState> reachableEnemies)
    {
        // With no actives, nothing can fire.
        if (owner.Abilities.Active.Count == 0) return true;
        float nearest = float.PositiveInfinity; bool anyEnemy = false;
        if (reachableEnemies is List<EnemyState> items) foreach (var enemy in items) TrackNearest(enemy, ref nearest, ref anyEnemy);
        else foreach (var enemy in reachableEnemies) TrackNearest(enemy, ref nearest, ref anyEnemy);
        int depth = FormationSystem.Depth(field);
        foreach (var id in owner.Abilities.Active)
        {
            if (id is null || !AbilityContent.Abilities.TryGetValue(id, out var ability) || !ability.Supported) continue;
            // Heals, cleanses, companion techniques and any other effect can fire without enemies
            // in reach, so any one of them forces the full path.
            if (ability.Effect is not "guard" and not "taunt" and not "interpose" and not "taunt-group" and not "damage-slow" and not "damage-stun" and not "damage" and not "slow" and not "stun" and not "damage-guard") return false;
            // Uses the same reach rule as target collection in the full path, applied to the
            // nearest living enemy.
            if (anyEnemy && nearest <= EnemyBehaviorSystem.ContactBand + Math.Max(0, ability.Range - 1) * EnemyBehaviorSystem.RankDepth && depth < ability.Range) return false;
        }
        return true;
    }

    /// <summary>
    /// Walks the priority-ordered actives and performs the first one whose order is enabled, which
    /// is Ready, whose trigger condition holds and whose effect branch succeeds. Every failure
    /// continues with the next ability, so at most one ability fires per call.
    /// </summary>
    private static bool TryCombatAction(WorldState world, CompanyState fieldCompany, TroopState field, CompanyState ownerCompany, TroopState owner, IEnumerable<EnemyState> reachableEnemies, List<TroopState> allies, List<AbilityDefinition> ordered, List<EnemyState> enemies)
    {
        foreach (var ability in ordered)
        {
            var order = Order(owner, ability);
            if (!order.Enabled || !Ready(world.ElapsedTicks, ownerCompany, owner, ability)) continue;
            enemies.Clear();
            if (reachableEnemies is List<EnemyState> items)
                foreach (var enemy in items)
                {
                    // Reach rule: position within ContactBand plus (Range - 1) ranks, and the
                    // field troop's depth below Range. Example: Range 2 reaches enemies up to
                    // ContactBand + RankDepth, from depth 0 or 1 only. A Range of 0 or less fails
                    // the depth test for every enemy.
                    if (enemy.Health > 0 && enemy.Position <= EnemyBehaviorSystem.ContactBand + Math.Max(0, ability.Range - 1) * EnemyBehaviorSystem.RankDepth && FormationSystem.Depth(field) < ability.Range)
                        enemies.Add(enemy);
                }
            else
                foreach (var enemy in reachableEnemies)
                {
                    if (enemy.Health > 0 && enemy.Position <= EnemyBehaviorSystem.ContactBand + Math.Max(0, ability.Range - 1) * EnemyBehaviorSystem.RankDepth && FormationSystem.Depth(field) < ability.Range)
                        enemies.Add(enemy);
                }
            // Finds the ally with the lowest health fraction among injured allies within the
            // ability's depth range, with ties broken by the ordinal-smaller id.
            TroopState? injured = null; double critical = 0;
            foreach (var ally in allies)
            {
                // Full-health allies never qualify, and interpose excludes the caster itself.
                if (ally.Health >= ally.MaxHealth || ability.Effect == "interpose" && ally.Id == field.Id || Math.Abs(FormationSystem.Depth(ally) - FormationSystem.Depth(field)) >= Math.Max(1, ability.Range)) continue;
                double percent = ally.Health / ally.MaxHealth;
                if (injured is null) { injured = ally; critical = percent; continue; }
                int c = percent.CompareTo(critical);
                if (c < 0 || (c == 0 && string.CompareOrdinal(ally.Id, injured.Id) < 0)) { injured = ally; critical = percent; }
            }
            // Trigger gates: "working" never fires in combat, "injured" needs an injured ally in
            // range, "self-injured" needs field health below 70%, and "cluster" needs at least two
            // enemies in reach. "pressure" and "always" add no condition.
            if (order.Trigger == "working" || order.Trigger == "injured" && injured is null || order.Trigger == "self-injured" && field.Health >= field.MaxHealth * .7 || order.Trigger == "cluster" && enemies.Count < 2) continue;
            EnemyState? target = null;
            foreach (var enemy in enemies)
            {
                if (target is null) { target = enemy; continue; }
                // Negative c means the candidate wins. "strongest" picks the highest absolute
                // health, "lowest-health" the lowest health fraction, and anything else the lowest
                // position; ties go to the ordinal-smaller id.
                int c = order.Target switch { "strongest" => -enemy.Health.CompareTo(target.Health), "lowest-health" => (enemy.Health / enemy.MaxHealth).CompareTo(target.Health / target.MaxHealth), _ => enemy.Position.CompareTo(target.Position) };
                if (c < 0 || (c == 0 && string.CompareOrdinal(enemy.Id, target.Id) < 0)) target = enemy;
            }
            if (ability.Effect == "heal")
            {
                // Medical cost is reduced by heal-efficiency, capped at 80%. Example: MedicalCost
                // 4 with efficiency .25 costs 3.
                decimal cost = ability.MedicalCost * (decimal)(1 - Math.Clamp(Value(ownerCompany, owner, "heal-efficiency", world.ElapsedTicks), 0, .8));
                if (injured is null || owner.CarriedMedical < cost) continue;
                // Healing is capped at the missing health, so a nearly full ally takes only what
                // it lacks while the full cost is still paid.
                double healed = Math.Min(injured.MaxHealth - injured.Health, ability.Power);
                if (healed <= 0) continue;
                injured.Health += healed; owner.CarriedMedical -= cost; ContributionExperience.CreditCare(fieldCompany, field, healed);
                // The protected medical amount shrinks by the same cost but never goes below zero.
                owner.ProtectedCarriedMedical = Math.Max(0, owner.ProtectedCarriedMedical - cost);
            }
            else if (ability.Effect is "guard" or "taunt" or "interpose")
            {
                // These buffs require an enemy in reach. Interpose also needs an injured ally
                // other than the caster, which was already excluded above, so the null-forgiving
                // operator on injured below holds.
                if (enemies.Count == 0 || ability.Effect == "interpose" && (injured is null || injured.Id == field.Id)) continue;
                // Recasting replaces this ability's previous buff instead of stacking a second
                // one.
                RemoveFrom(owner.Abilities.Buffs, ability.Id);
                // Taunt stores the chosen target's id, which is non-null because enemies is
                // non-empty. Interpose stores the protected ally, and guard stores no target.
                owner.Abilities.Buffs.Add(new AbilityBuff { AbilityId = ability.Id, TargetId = ability.Effect == "interpose" ? injured!.Id : ability.Effect == "taunt" ? target!.Id : null, Effect = ability.Effect, Power = ability.Power, UntilTick = world.ElapsedTicks + Math.Max(1, ability.DurationTicks) });
            }
            else if (ability.Effect == "urgent-heal")
            {
                decimal cost = ability.MedicalCost * (decimal)(1 - Math.Clamp(Value(ownerCompany, owner, "heal-efficiency", world.ElapsedTicks), 0, .8));
                if (injured is null || owner.CarriedMedical < cost) continue;
                // Below UrgentThreshold the heal is multiplied by 1 + SecondaryPower, with a
                // negative SecondaryPower treated as 0. Example: Power 10 and SecondaryPower .5
                // heal up to 15.
                double power = ability.Power * (injured.Health < injured.MaxHealth * AbilityContent.UrgentThreshold ? 1 + Math.Max(0, ability.SecondaryPower) : 1);
                double healed = Math.Min(injured.MaxHealth - injured.Health, power);
                if (healed <= 0) continue;
                injured.Health += healed; owner.CarriedMedical -= cost; ContributionExperience.CreditCare(fieldCompany, field, healed);
                owner.ProtectedCarriedMedical = Math.Max(0, owner.ProtectedCarriedMedical - cost);
            }
            else if (ability.Effect is "cleanse-poison" or "cleanse-stun")
            {
                string type = ability.Effect == "cleanse-poison" ? "poison" : "stun";
                // Only poison cleansing gets the cleanse-efficiency discount, capped at 80%; stun
                // cleansing pays the full cost.
                double efficiency = ability.Effect == "cleanse-poison" ? Math.Clamp(Value(ownerCompany, owner, "cleanse-efficiency", world.ElapsedTicks), 0, .8) : 0;
                decimal cost = ability.MedicalCost * (decimal)(1 - efficiency);
                if (owner.CarriedMedical < cost) continue;
                TroopState? recipient = null; double severity = 0;
                foreach (var ally in allies)
                {
                    if (ally.Cell < 0 || Math.Abs(FormationSystem.Depth(ally) - FormationSystem.Depth(field)) >= Math.Max(1, ability.Range)) continue;
                    foreach (var e in ally.EnemyEffects)
                    {
                        if (e.Type != type || e.UntilTick < world.ElapsedTicks) continue;
                        // Severity is power times the ticks left (inclusive) for poison, and only
                        // the ticks left for stun. Example: poison power 2 with 4 ticks left
                        // scores 2 * 5 = 10.
                        double s = (type == "poison" ? e.Power : 1) * (e.UntilTick - world.ElapsedTicks + 1);
                        // The ally carrying the single most severe effect wins, with ties going to
                        // the ordinal-smaller id. Unlike the heal search, health does not matter
                        // here.
                        if (recipient is null || s > severity || (s == severity && string.CompareOrdinal(ally.Id, recipient.Id) < 0)) { recipient = ally; severity = s; }
                    }
                }
                if (recipient is null) continue;
                // Removes every effect of that type from the recipient, not only the one that
                // scored highest.
                recipient.EnemyEffects.RemoveAll(e => e.Type == type);
                owner.CarriedMedical -= cost; owner.ProtectedCarriedMedical = Math.Max(0, owner.ProtectedCarriedMedical - cost);
            }
            else if (ability.Effect == "taunt-group")
            {
                if (enemies.Count == 0) continue;
                RemoveFrom(owner.Abilities.Buffs, ability.Id);
                // Taunts the nearest enemies in reach, at least one and at most the integer part
                // of Power, ordered by position and then id. Each taunt is a separate buff with
                // power 1 sharing this ability's id, so the next cast clears them all together.
                foreach (var tauntedEnemy in enemies.OrderBy(e => e.Position).ThenBy(e => e.Id, StringComparer.Ordinal).Take(Math.Max(1, (int)ability.Power)))
                    owner.Abilities.Buffs.Add(new AbilityBuff { AbilityId = ability.Id, TargetId = tauntedEnemy.Id, Effect = "taunt", Power = 1, UntilTick = world.ElapsedTicks + Math.Max(1, ability.DurationTicks) });
            }
            else if (ability.Effect is "companion-bulwark" or "shelter" or "release-companion")
            {
                // Companion techniques run only through TryBondwarden; a false result means no
                // action and no cost.
                if (!TryBondwarden(world, fieldCompany, field, ownerCompany, owner, ability)) continue;
            }
            else if (ability.Effect is "damage" or "slow" or "stun" or "damage-guard" or "damage-slow" or "damage-stun")
            {
                if (target is null) continue;
                if (ability.Effect.StartsWith("damage", StringComparison.Ordinal))
                {
                    // Mana techniques scale from the job's base damage alone. Others add the
                    // weapon bonus when a weapon is worn and otherwise fall back to the unarmed
                    // value.
                    double raw = ability.Resource == "Mana"
                        ? GameContent.Jobs[owner.JobId].Damage
                        : EquipmentSystem.GetBonuses(ownerCompany.Equipment, owner.Id).HasWeapon ? GameContent.Jobs[owner.JobId].Damage + EquipmentSystem.GetBonuses(ownerCompany.Equipment, owner.Id).DamageBonus : TransportContent.UnarmedDamage;
                    // Example: Power 1.5, raw 10 and supply multiplier 1 deal 15; a frost bonus of
                    // .2 raises that to 18.
                    double dealt = Math.Max(0, ability.Power) * raw * SupplySystem.CombatMultiplier(field);
                    double frost = FrostBonus(world, ownerCompany, owner, target);
                    if (frost > 0) dealt *= 1 + frost;
                    // Damage is capped at the remaining health, and only the amount actually
                    // removed is credited to the field troop's contribution.
                    var actual = Math.Min(target.Health, dealt); target.Health -= actual;
                    target.Contributions[field.Id] = target.Contributions.GetValueOrDefault(field.Id) + actual;
                }
                // Strips the "damage-" prefix to get the secondary effect; plain "damage" stays
                // "damage" and adds nothing further.
                string effect = ability.Effect.Replace("damage-", "");
                if (effect is "slow" or "stun")
                {
                    RemoveFrom(target.AbilityEffects, ability.Id);
                    // Combined damage techniques use SecondaryPower for the slow or stun, pure
                    // ones use Power, and a recast replaces the previous effect from the same
                    // ability.
                    target.AbilityEffects.Add(new AbilityBuff { AbilityId = ability.Id, Effect = effect, Power = ability.Effect.StartsWith("damage-") ? ability.SecondaryPower : ability.Power, UntilTick = world.ElapsedTicks + Math.Max(1, ability.DurationTicks) });
                }
                // A damage-guard technique also gives the owner a guard buff of SecondaryPower,
                // replacing any earlier one from the same ability.
                if (effect == "guard") { RemoveFrom(owner.Abilities.Buffs, ability.Id); owner.Abilities.Buffs.Add(new AbilityBuff { AbilityId = ability.Id, Effect = "guard", Power = ability.SecondaryPower, UntilTick = world.ElapsedTicks + Math.Max(1, ability.DurationTicks) }); }
            }
            else if (!CompanionContent.IsCompanionEffect(ability.Effect) || !CompanionSystem.TryAbility(world, fieldCompany, field, ownerCompany, owner, ability, enemies.Count)) continue;
            // Must be read before Spend overwrites LastActivityTick. A heal after at least
            // QuietResponseTicks of inactivity qualifies for the shorter action delay.
            bool covering = ability.Effect is "heal" or "urgent-heal" && world.ElapsedTicks - owner.Abilities.LastActivityTick >= AbilityContent.QuietResponseTicks;
            Spend(world.ElapsedTicks, owner, ability); if (covering) QuickResponse(world.ElapsedTicks, ownerCompany, owner, ability);
            // The field troop's next attack waits for the owner's action delay and always at least
            // one tick.
            field.AttackReadyTick = Math.Max(world.ElapsedTicks + 1, owner.Abilities.ActionReadyTick); fieldCompany.LastCombatTick = world.ElapsedTicks;
            // Equipment wear scales with action time at a tenth per tick, with a minimum of .1.
            EquipmentSystem.RecordUse(ownerCompany.Equipment, owner.Id, Math.Max(.1, ability.ActionTicks * .1), false, ownerCompany, world.ElapsedTicks);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears every buff or effect that came from the given ability, including the several taunts
    /// one taunt-group cast can leave.
    /// </summary>
    private static void RemoveFrom(List<AbilityBuff> buffs, string abilityId) => buffs.RemoveAll(b => b.AbilityId == abilityId);

    private static void QuickResponse(long tick, CompanyState company, TroopState owner, AbilityDefinition a)
    {
        double reduction = Math.Clamp(Value(company, owner, "quick-response", tick), 0, .5);
        // Shortens the action delay that Spend just set. Example: ActionTicks 10 with reduction .3
        // makes it ceil(7) = 7 ticks, and the reduction is capped at 50%.
        if (reduction > 0) owner.Abilities.ActionReadyTick = tick + Math.Max(1, (long)Math.Ceiling(Math.Max(1, a.ActionTicks) * (1 - reduction)));
    }

    /// <summary>
    /// Extra damage fraction, capped at .5, that applies only while the target has a live slow from
    /// an ability in the Spellcraft discipline.
    /// </summary>
    private static double FrostBonus(WorldState world, CompanyState company, TroopState owner, EnemyState enemy)
    {
        double bonus = Math.Clamp(Value(company, owner, "frost-bonus", world.ElapsedTicks), 0, .5);
        if (bonus <= 0) return 0;
        foreach (var e in enemy.AbilityEffects)
            if (e.Effect == "slow" && e.UntilTick > world.ElapsedTicks && AbilityContent.Abilities.TryGetValue(e.AbilityId, out var a) && AbilityContent.InDiscipline(a.JobId, "Spellcraft")) return bonus;
        return 0;
    }

    public static double StunReduction(WorldState world, CompanyState company, TroopState target, long tick)
    {
        // People resist stuns through the owner record that AbilityIntegration resolves, capped at
        // 60%.
        if (target.Kind == "Person") { var (owner, t) = AbilityIntegration.Owner(world, company, target); return Math.Clamp(Value(owner, t, "stun-resistance", tick), 0, .6); }
        // Companions get resistance only while above the tenacity health threshold; any other kind
        // gets none.
        if (target.Kind != "Companion" || target.MaxHealth <= 0 || target.Health <= target.MaxHealth * AbilityContent.TenacityHealthThreshold) return 0;
        // The value comes from the first troop whose id matches the handler id; a dead handler
        // provides nothing.
        foreach (var handler in company.Troops) if (handler.Id == target.HandlerId) return handler.Alive ? Math.Clamp(Value(company, handler, "companion-tenacity", tick), 0, .6) : 0;
        return 0;
    }

    /// <summary>
    /// Extra guard, capped at .3, that a handler gives its companion while both are fielded, in the
    /// same squad and at most one depth apart.
    /// </summary>
    public static double CoveringBond(CompanyState company, TroopState handler, TroopState companion, long tick)
    {
        double value = Value(company, handler, "covering-bond", tick);
        if (value <= 0 || !handler.Alive || handler.Cell < 0 || companion.Cell < 0 || handler.Squad != companion.Squad) return 0;
        return Math.Abs(FormationSystem.Depth(handler) - FormationSystem.Depth(companion)) <= 1 ? Math.Clamp(value, 0, .3) : 0;
    }

    /// <summary>
    /// Companion techniques that need the owner's own companion to be bonded, fielded and within
    /// the ability's depth range of the field troop. Returns true only when an effect was applied,
    /// and only then does the caller spend resources.
    /// </summary>
    private static bool TryBondwarden(WorldState world, CompanyState fieldCompany, TroopState field, CompanyState ownerCompany, TroopState owner, AbilityDefinition a)
    {
        // Borrowed or cross-company troops cannot use these techniques.
        if (!ReferenceEquals(fieldCompany, ownerCompany)) return false;
        long tick = world.ElapsedTicks;
        var companion = CompanionSystem.CompanionOf(fieldCompany, owner);
        if (companion is null || !companion.Bonded || !FormationSystem.IsFielded(fieldCompany, companion, FormationSystem.RoadWidth(fieldCompany)) || Math.Abs(FormationSystem.Depth(companion) - FormationSystem.Depth(field)) >= Math.Max(1, a.Range)) return false;
        // "body" means a living enemy has reached the contact band; bulwark and shelter need one.
        bool body = fieldCompany.Enemies.Any(e => e.Health > 0 && e.Position <= EnemyBehaviorSystem.ContactBand);
        switch (a.Effect)
        {
            case "companion-bulwark":
                // Bulwark is not recast while its previous guard on the companion is still live,
                // and the companion must be holding.
                if (!body || !CompanionSystem.IsHoldingCompanion(companion) || companion.Abilities.Buffs.Any(b => b.AbilityId == a.Id && b.UntilTick > tick)) return false;
                // Guard power is the ability's power plus the handler's covering-bond value for
                // this companion.
                companion.Abilities.Buffs.Add(new AbilityBuff { AbilityId = a.Id, TargetId = companion.Id, Effect = "guard", Power = a.Power + CoveringBond(ownerCompany, owner, companion, tick), UntilTick = tick + Math.Max(1, a.DurationTicks) });
                return true;
            case "shelter":
                // Shelter needs an injured companion in the field troop's squad within one depth
                // step, which is narrower than the range check above.
                if (!body || companion.Health >= companion.MaxHealth || companion.Squad != field.Squad || Math.Abs(FormationSystem.Depth(companion) - FormationSystem.Depth(field)) >= 2) return false;
                owner.Abilities.Buffs.RemoveAll(b => b.AbilityId == a.Id);
                // The interpose buff goes on the owner and targets the companion, replacing any
                // earlier shelter buff.
                owner.Abilities.Buffs.Add(new AbilityBuff { AbilityId = a.Id, TargetId = companion.Id, Effect = "interpose", Power = a.Power, UntilTick = tick + Math.Max(1, a.DurationTicks) });
                return true;
            case "release-companion":
                // Fires only on a stunned companion and removes every stun it carries.
                if (!EnemyBehaviorSystem.IsStunned(companion, tick)) return false;
                companion.EnemyEffects.RemoveAll(e => e.Type == "stun"); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Output multiplier for an economic troop doing real work. Training, course, tour, idle and
    /// awaiting-promotion states all return 1 without starting any technique.
    /// </summary>
    public static double WorkMultiplier(WorldState world, CompanyState company, TroopState troop)
    {
        if (!troop.Alive || troop.Career != "Economic" || troop.TrainingJobId is not null || troop.Progression.Course is not null || troop.TourUntilTick > 0 || troop.Assignment is "idle" or "training" or "awaiting-promotion") return 1;
        var ordered = Scratch<AbilityDefinition>.Rent();
        // Side effect: may start one work technique, which spends resources and adds a buff before
        // the value is read.
        try { StartWorkTechnique(world, company, troop, Ordered(troop, ordered)); }
        finally { Scratch<AbilityDefinition>.Return(ordered); }

        // Example: a work value of .4 gives 1.4; the result always stays within .1 to 3.
        return Math.Clamp(1 + Value(company, troop, "work", world.ElapsedTicks), .1, 3);
    }

    /// <summary>
    /// Starts the first work-type technique in priority order whose order is enabled with a
    /// working, always or pressure trigger, that is Ready, and that has no live buff yet, then
    /// stops after that one.
    /// </summary>
    private static void StartWorkTechnique(WorldState world, CompanyState company, TroopState troop, List<AbilityDefinition> ordered)
    {
        foreach (var a in ordered)
            if (a.Effect is "work" or "tool-wear" or "quality" or "material-efficiency" or "medical-work" or "medical-yield" && Order(troop, a) is { Enabled: true } o && o.Trigger is "working" or "always" or "pressure" && Ready(world.ElapsedTicks, company, troop, a) && !HasLiveBuff(troop.Abilities.Buffs, a.Id, world.ElapsedTicks))
            {
                // The buff stores the ability's own effect name, so Value picks it up under that
                // effect.
                troop.Abilities.Buffs.Add(new AbilityBuff { AbilityId = a.Id, Effect = a.Effect, Power = a.Power, UntilTick = world.ElapsedTicks + Math.Max(1, a.DurationTicks) });
                Spend(world.ElapsedTicks, troop, a); return;
            }
    }

    /// <summary>
    /// Live means UntilTick is still ahead of the tick; an expired but unpruned buff does not block
    /// a recast.
    /// </summary>
    private static bool HasLiveBuff(List<AbilityBuff> buffs, string abilityId, long tick)
    {
        foreach (var buff in buffs) if (buff.AbilityId == abilityId && buff.UntilTick > tick) return true;
        return false;
    }

    /// <summary>
    /// Per-thread stack of reusable lists. Each Rent must be matched by one Return, and nested
    /// rentals receive distinct lists because the stack is popped.
    /// </summary>
    private static class Scratch<T>
    {
        [ThreadStatic] private static Stack<List<T>>? pool;
        /// <summary>
        /// The ??= covers threads where the thread-static field is still null.
        /// </summary>
        public static List<T> Rent() { return (pool ??= new()).Count > 0 ? pool.Pop() : new(); }
        /// <summary>
        /// Clears the list before pooling so the next renter starts empty.
        /// </summary>
        public static void Return(List<T> list) { list.Clear(); (pool ??= new()).Push(list); }
    }
    internal static void TrackNearest(EnemyState e, ref float nearest, ref bool anyEnemy)
    {
        // Dead enemies and NaN positions are ignored, and the first valid enemy always sets
        // nearest.
        if (e.Health > 0 && !float.IsNaN(e.Position) && (!anyEnemy || e.Position < nearest)) { nearest = e.Position; anyEnemy = true; }
    }
}
