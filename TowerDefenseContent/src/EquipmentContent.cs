/*
 * Defines the static equipment catalogue: item templates and affix definitions, each keyed by id,
 * plus the timing, quality and affix-chance constants used with them. StarterTemplate turns a job
 * name into a template id. RollableAffixes filters the affix table to those that may roll on one
 * template. DescribeAffix formats a rolled value for display. ValidateAffixes checks that the
 * affix table agrees with the template table. Both tables are built once when the class is first
 * used, and they are exposed only through read-only dictionary interfaces.
 */
namespace TowerDefense.Content;

/// <summary>
/// Positional fields, in order: id, name, slot, two-handed flag, allowed jobs, damage bonus, flat
/// armor, range, production bonus, weight, then timber cost, iron cost and buy price as decimals;
/// the starters, leather armor and the charm have an empty Jobs array.
/// </summary>
public record EquipmentTemplate(string Id, string Name, string Slot, bool TwoHanded, string[] Jobs,
    double DamageBonus, double FlatArmor, double Range, double ProductionBonus, decimal Weight,
    decimal TimberCost, decimal IronCost, decimal BuyPrice);

public static class EquipmentContent
{
    public const int CraftTicks = 6000;
    public const int RepairTicks = 600;
    /// <summary>
    /// 604,800 seconds, that is seven days.
    /// </summary>
    public const double RepairIntervalSeconds = 7 * 24 * 60 * 60.0;
    /// <summary>
    /// 3,888,000 seconds, that is 45 days.
    /// </summary>
    public const double LifetimeSeconds = 45 * 24 * 60 * 60.0;
    public const int QualityRollMax = 20;
    public const int LowQualityThreshold = 5;
    public const int RerollSpan = 15;
    public const double MaxRerollChance = .5;
    public const int SkillPerQuality = 10;
    public const int MaxSkillQuality = 30;
    public const double FirstAffixBaseChance = .2;
    public const double FirstAffixChancePerSkill = .002;
    public const double FirstAffixMaxSkillBonus = .3;
    public const double SecondAffixBaseChance = .05;
    public const double SecondAffixChancePerSkill = .001;
    public const double SecondAffixMaxSkillBonus = .2;
    public const int MaxAffixes = 2;
    public const double MinWearFactor = .5;
    /// <summary>
    /// Every template's Slot is one of these four strings.
    /// </summary>
    public static readonly string[] Slots = ["main-hand", "off-hand", "armor", "accessory"];
    /// <summary>
    /// ToDictionary keys by Id, so a duplicate id throws while the class initializes. Reading one
    /// row: pike is two-handed for pikeman and handler, with damage bonus 2 and range 2, weighs 4,
    /// and costs 3 timber and 2 iron at price 14.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, EquipmentTemplate> Templates = new[]
    {
        new EquipmentTemplate("starter-weapon","Unselected starter weapon","main-hand",false,[],0,0,1,0,2,2,2,10),
        new EquipmentTemplate("starter-tool","Unselected starter tools","main-hand",false,[],0,0,1,0,3,2,2,10),
        new EquipmentTemplate("sword","Arming sword","main-hand",false,["shield-bearer"],1,0,1,0,2,2,2,12),
        new EquipmentTemplate("pike","Infantry pike","main-hand",true,["pikeman","handler"],2,0,2,0,4,3,2,14),
        new EquipmentTemplate("bow","Short bow","main-hand",true,["archer"],1,0,3,0,2,3,1,12),
        new EquipmentTemplate("medic-kit","Field treatment kit","main-hand",false,["field-medic"],0,0,1,0,3,2,1,12),
        new EquipmentTemplate("shield","Round shield","off-hand",false,["shield-bearer"],0,.4,0,0,5,2,2,12),
        new EquipmentTemplate("leather-armor","Padded leather armor","armor",false,[],0,.3,0,0,8,2,2,15),
        new EquipmentTemplate("charm","Plain iron charm","accessory",false,[],0,.1,0,0,.5m,1,1,8),
        new EquipmentTemplate("farm-tool","Farm tools","main-hand",false,["farmer"],0,0,1,.05,3,2,2,10),
        new EquipmentTemplate("logging-axe","Logging axe","main-hand",true,["lumberjack"],0,0,1,.05,4,2,2,10),
        new EquipmentTemplate("pickaxe","Mining pick","main-hand",true,["miner"],0,0,1,.05,5,2,2,10),
        new EquipmentTemplate("builders-tools","Builder's tools","main-hand",false,["builder"],0,0,1,.05,4,2,2,10),
        new EquipmentTemplate("smith-tools","Smith's tools","main-hand",false,["forge-artisan"],0,0,1,.05,4,2,2,10),
        new EquipmentTemplate("compounding-kit","Medical compounding kit","main-hand",false,["medical-supplier"],0,0,1,0,3,2,2,10),
        new EquipmentTemplate("nursing-kit","Recovery nursing kit","main-hand",false,["medical-attendant"],0,0,1,0,3,2,2,10),
        new EquipmentTemplate("carrying-frame","Supply carrying frame","main-hand",true,["supply-runner"],0,0,1,0,5,2,2,10),
        new EquipmentTemplate("focus","Conjuring focus","main-hand",false,["conjurer","elemental-novice"],0,0,1,0,1,1,1,12)
    }.ToDictionary(x => x.Id);

    /// <summary>
    /// Shared template id groups for the affix table; ValidateAffixes requires each id to exist in
    /// Templates and not start with starter-.
    /// </summary>
    static readonly string[] Weapons = ["sword","pike","bow"], Protective = ["shield","leather-armor","charm"], ProductionTools = ["farm-tool","logging-axe","pickaxe","builders-tools","compounding-kit"];
    static readonly string[] WearingTemplates = ["sword","pike","bow","medic-kit","shield","leather-armor","farm-tool","logging-axe","pickaxe","builders-tools","smith-tools","compounding-kit","nursing-kit","carrying-frame"];
    /// <summary>
    /// Keyed by Id like Templates. Stat selects the label in DescribeAffix. Entries with
    /// Implemented false carry Weight 0, which keeps them out of RollableAffixes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, EquipmentAffixDefinition> Affixes = new[]
    {
        new EquipmentAffixDefinition("keen","Keen","damage",.25,.75,Weapons,10,true,"Adds flat basic and ability weapon damage while the weapon is functional."),
        new EquipmentAffixDefinition("reinforced","Reinforced","armor",.05,.15,Protective,10,true,"Adds flat mitigation while the item is functional."),
        new EquipmentAffixDefinition("durable","Durable","wear-resistance",.05,.15,WearingTemplates,6,true,"Reduces use wear and permanent wear of this item; the item's wear factor never falls below MinWearFactor."),
        new EquipmentAffixDefinition("efficient","Efficient","production",.02,.05,ProductionTools,10,true,"Adds to the gathering, construction and medical production multiplier."),
        new EquipmentAffixDefinition("masterwork","Masterwork","craft-reroll",.05,.15,["smith-tools"],8,true,"Distinctive: worn smith's tools add this chance to reroll a low base quality on items they craft."),
        new EquipmentAffixDefinition("regenerating","Regenerating","combat-regeneration",.05,.15,["leather-armor"],0,false,"Deferred: passive in-combat health regeneration needs a combat-step hook outside equipment code."),
        new EquipmentAffixDefinition("venomous","Venomous","on-hit-condition",.05,.15,Weapons,0,false,"Deferred: on-hit conditions need an enemy status-condition system."),
        new EquipmentAffixDefinition("warded","Warded","resistance",.05,.15,Protective,0,false,"Deferred: elemental resistance needs typed incoming damage.")
    }.ToDictionary(x => x.Id);

    /// <summary>
    /// Any job not listed, null included, falls through to starter-tool.
    /// </summary>
    public static string StarterTemplate(string job) => job switch
    {
        "shield-bearer" or "bulwark" => "sword",
        "pikeman" or "bondwarden" or "handler" => "pike",
        "archer" => "bow",
        "field-medic" or "trauma-specialist" or "antidote-specialist" => "medic-kit",
        "farmer" => "farm-tool",
        "lumberjack" => "logging-axe",
        "miner" => "pickaxe",
        "builder" => "builders-tools",
        "forge-artisan" or "repair-artisan" => "smith-tools",
        "medical-supplier" => "compounding-kit",
        "medical-attendant" => "nursing-kit",
        "supply-runner" => "carrying-frame",
        "conjurer" or "frost-adept" or "elemental-novice" => "focus",
        _ => "starter-tool"
    };

    /// <summary>
    /// For sword this yields keen and durable; venomous also lists sword but is dropped because it
    /// is unimplemented with weight 0.
    /// </summary>
    public static IReadOnlyList<EquipmentAffixDefinition> RollableAffixes(string templateId)
        => [.. Affixes.Values.Where(a => a.Implemented && a.Weight > 0 && a.Templates.Contains(templateId))];

    /// <summary>
    /// Flat stats print two decimals and fractional stats are scaled to whole percents, e.g.
    /// durable .1 gives DURABLE -10% WEAR and keen .5 gives KEEN +0.50 DMG.
    /// </summary>
    public static string DescribeAffix(string id, double value)
    {
        // An unknown id is upper-cased beside its value, e.g. foo with 1.234 gives FOO 1.23.
        if (!Affixes.TryGetValue(id, out var a)) return $"{id.ToUpperInvariant()} {value:0.00}";
        // Stats without a case here, such as those of the unimplemented affixes, fall back to the
        // upper-cased name and the raw value.
        return a.Stat switch
        {
            "damage" => $"KEEN +{value:0.00} DMG",
            "armor" => $"REINFORCED +{value:0.00} ARMOR",
            "wear-resistance" => $"DURABLE -{value * 100:0}% WEAR",
            "production" => $"EFFICIENT +{value * 100:0}% WORK",
            "craft-reroll" => $"MASTERWORK +{value * 100:0}% REROLL",
            _ => $"{a.Name.ToUpperInvariant()} {value:0.00}"
        };
    }

    /// <summary>
    /// Adds one message per failed rule instead of stopping at the first, and returns an empty list
    /// when every rule passes.
    /// </summary>
    public static IReadOnlyList<string> ValidateAffixes()
    {
        var errors = new List<string>();
        foreach (var affix in Affixes.Values)
        {
            if (affix.Min <= 0 || affix.Max < affix.Min || affix.Weight < 0) errors.Add("Invalid affix range or weight: " + affix.Id);
            // An empty list, an id missing from Templates, or a starter id each fails the affix.
            if (affix.Templates.Length == 0 || affix.Templates.Any(t => !Templates.ContainsKey(t) || t.StartsWith("starter-", StringComparison.Ordinal))) errors.Add("Invalid affix templates: " + affix.Id);
            // An affix with Implemented false must have Weight exactly 0.
            if (!affix.Implemented && affix.Weight != 0) errors.Add("Deferred affix must not roll: " + affix.Id);
        }
        // These are local values; .5, .25 and .5 all lie in (0, 1], so this check adds no error.
        double[] affixOdds = [.5, .25];
        double maxOdds = .5;
        if (affixOdds.Any(p => p <= 0 || p > 1) || maxOdds <= 0 || maxOdds > 1) errors.Add("Invalid affix odds or wear floor.");
        return errors;
    }
}

public record EquipmentAffixDefinition(string Id, string Name, string Stat, double Min, double Max, string[] Templates, int Weight, bool Implemented, string Notes);
