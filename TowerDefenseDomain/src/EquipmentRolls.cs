using TowerDefense.Content;

namespace TowerDefense.Domain;

/// <summary>
/// The quality and affixes of a crafted item. The draws are seeded by the item id, so the same
/// item always rolls the same way.
/// </summary>
public static class EquipmentRolls
{
    public static (int Quality, List<EquipmentAffix> Affixes) Roll(string itemId, string templateId, double skill, double abilityQuality)
    {
        var rng = new Random(itemId.Aggregate(-2128831035, (hash, ch) => (hash ^ ch) * 16777619));
        int quality = rng.Next(EquipmentContent.QualityRollMax + 1);
        // A low base roll may be rerolled into the span above the threshold; the smith's quality
        // abilities and worn masterwork tools give the chance, capped at MaxRerollChance.
        if (quality <= EquipmentContent.LowQualityThreshold && rng.NextDouble() < Math.Min(EquipmentContent.MaxRerollChance, abilityQuality))
            quality = EquipmentContent.LowQualityThreshold + rng.Next(EquipmentContent.RerollSpan + 1);
        quality += Math.Min(EquipmentContent.MaxSkillQuality, (int)(skill / EquipmentContent.SkillPerQuality));
        // The second affix is only tried once the first has rolled, and never repeats it.
        double[] chances = [EquipmentContent.FirstAffixBaseChance + Math.Min(EquipmentContent.FirstAffixMaxSkillBonus, EquipmentContent.FirstAffixChancePerSkill * skill),
            EquipmentContent.SecondAffixBaseChance + Math.Min(EquipmentContent.SecondAffixMaxSkillBonus, EquipmentContent.SecondAffixChancePerSkill * skill)];
        var pool = EquipmentContent.RollableAffixes(templateId).ToList();
        var affixes = new List<EquipmentAffix>();
        foreach (var chance in chances.Take(EquipmentContent.MaxAffixes))
        {
            if (pool.Count == 0 || rng.NextDouble() >= chance) break;
            int pick = rng.Next(pool.Sum(a => a.Weight));
            var definition = pool.First(a => (pick -= a.Weight) < 0);
            pool.Remove(definition);
            affixes.Add(new() { Id = definition.Id, Value = definition.Min + rng.NextDouble() * (definition.Max - definition.Min) });
        }
        return (quality, affixes);
    }
}
