/*
 * Applies a troop's known passive abilities and unexpired buffs to work and crafting figures:
 * whether it can act, its work rate, tool wear, material savings and quality. A passive counts
 * only if it is also in Known. Passives and buffs both need a supported definition in
 * AbilityContent and a prerequisite that AbilitySystem.HasPrerequisite accepts. Each bonus is
 * summed and then clamped, so stacking stops at a fixed cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class AbilityIntegration
{
    /// <summary>
    /// Uses the company registered under the actor's owner id, and that company's stored copy of
    /// the troop. If either lookup returns null, it falls back to the passed field company or the
    /// actor itself.
    /// </summary>
    public static (CompanyState Company, TroopState Worker) Owner(WorldState world, CompanyState field, TroopState actor)
    {
        var company = world.Companies.GetValueOrDefault(actor.OwnerCompanyId) ?? field;
        return (company, SimulationIndexes.FindTroop(company, actor.Id) ?? actor);
    }

    /// <summary>
    /// A troop is busy while it has a course in progress or while its assignment is one of these
    /// long-running tasks. Any other assignment, including null, counts as free.
    /// </summary>
    public static bool Busy(TroopState troop) =>
        troop.Progression.Course != null ||
        troop.Assignment is "teaching" or "construction" or "medical-transit" or "medical-return" or
            "medical-refuge" or "escort-transit" or "escort-refuge" or "bonding" or "companion-training";

    public static double WorkRate(WorldState world, CompanyState company, TroopState troop)
    {
        var multiplier = AbilitySystem.WorkMultiplier(world, company, troop);
        // The rate stays zero until the elapsed tick reaches ActionReadyTick, so no work is done
        // during an action delay.
        return troop.Abilities.ActionReadyTick > world.ElapsedTicks ? 0 : multiplier;
    }

    public static void Worked(WorldState world, TroopState troop, double effectiveTicks)
    {
        if (effectiveTicks <= 0) return;
        // Every 600 effective ticks add one point of work experience; for example, 150 ticks add
        // 0.25.
        troop.Progression.WorkExperience += effectiveTicks / 600;
        troop.Abilities.LastActivityTick = world.ElapsedTicks;
    }

    public static double WearFactor(CompanyState company, TroopState troop, EquipmentItem item, long tick)
    {
        var reduction = 0d;
        var abilities = troop.Abilities;
        for (var index = 0; index < abilities.Passive.Count; index++)
        {
            var id = abilities.Passive[index];
            // The IndexOf check skips a repeated passive id, so a duplicate entry adds its power
            // only once.
            if (abilities.Passive.IndexOf(id) < index || !abilities.Known.Contains(id) ||
                !AbilityContent.Abilities.TryGetValue(id, out var ability) || !ability.Supported ||
                ability.Effect != "tool-wear" || !AbilitySystem.HasPrerequisite(company, troop, ability)) continue;
            // A passive reduces wear only for the exact tool template it names.
            if (ability.RequiredTool == item.TemplateId) reduction += ability.Power;
        }
        foreach (var buff in abilities.Buffs)
        {
            if (buff.UntilTick <= tick || buff.Effect != "tool-wear" ||
                !AbilityContent.Abilities.TryGetValue(buff.AbilityId, out var ability) || !ability.Supported ||
                !AbilitySystem.HasPrerequisite(company, troop, ability) || ability.RequiredTool != item.TemplateId) continue;
            reduction += buff.Power;
        }
        // Total reduction is clamped to 0..0.8, so the factor stays between 0.2 and 1. For
        // example, powers 0.5 and 0.4 give 1 - 0.8 = 0.2.
        return 1 - Math.Clamp(reduction, 0, 0.8);
    }

    /// <summary>
    /// Only forge-artisan effects on timber or iron count, plus armorsmith effects on iron for
    /// armor or off-hand recipes. Total savings are capped at 0.25.
    /// </summary>
    public static decimal MaterialSavings(CompanyState company, TroopState troop, EquipmentTemplate recipe, string resource, long tick) =>
        (decimal)Math.Clamp(Effects(company, troop, "material-efficiency", tick)
            .Where(x => x.Ability.JobId switch
            {
                "forge-artisan" => resource is "timber" or "iron",
                "armorsmith" => resource == "iron" && recipe.Slot is "armor" or "off-hand",
                _ => false
            })
            .Sum(x => x.Power), 0, .25);

    /// <summary>
    /// This counts the same material-efficiency effects, but only from medical-supplier abilities,
    /// and also caps them at 0.25.
    /// </summary>
    public static decimal MedicalSavings(CompanyState company, TroopState troop, long tick) =>
        (decimal)Math.Clamp(Effects(company, troop, "material-efficiency", tick).Where(x => x.Ability.JobId == "medical-supplier").Sum(x => x.Power), 0, .25);

    /// <summary>
    /// Weaponsmith counts only for sword, pike and bow recipes, armorsmith for armor or off-hand
    /// slots, and forge-artisan for any recipe. The sum is capped at 0.5.
    /// </summary>
    public static double QualityBonus(CompanyState company, TroopState troop, EquipmentTemplate recipe, long tick) =>
        Math.Clamp(Effects(company, troop, "quality", tick).Where(x => x.Ability.JobId switch
        {
            "weaponsmith" => recipe.Id is "sword" or "pike" or "bow",
            "armorsmith" => recipe.Slot is "armor" or "off-hand",
            "forge-artisan" => true,
            _ => false
        }).Sum(x => x.Power), 0, .5);

    /// <summary>
    /// Yields passives at their definition's power, then active buffs at the buff's own power.
    /// Distinct stops duplicate passives from counting twice. A buff has expired once its UntilTick
    /// is at or before tick.
    /// </summary>
    private static IEnumerable<(AbilityDefinition Ability, double Power)> Effects(CompanyState company, TroopState troop, string effect, long tick)
    {
        foreach (var id in troop.Abilities.Passive.Distinct())
            if (troop.Abilities.Known.Contains(id) && AbilityContent.Abilities.TryGetValue(id, out var ability) && ability.Supported &&
                ability.Effect == effect && AbilitySystem.HasPrerequisite(company, troop, ability)) yield return (ability, ability.Power);
        foreach (var buff in troop.Abilities.Buffs)
        {
            if (buff.UntilTick <= tick || buff.Effect != effect || !AbilityContent.Abilities.TryGetValue(buff.AbilityId, out var ability) ||
                !ability.Supported || !AbilitySystem.HasPrerequisite(company, troop, ability)) continue;
            yield return (ability, buff.Power);
        }
    }
}
