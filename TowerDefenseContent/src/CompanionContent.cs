/*
 * Holds the content for two companion jobs: their creatures, summons, ability rows and curricula,
 * plus timing and cost constants. Creatures and summons are keyed by id, and SummonFor links a
 * summon back to the ability that casts it. Validate cross-checks this data against
 * GameContent.Jobs and AbilityContent.Abilities and returns readable problem messages instead of
 * throwing.
 */
namespace TowerDefense.Content;
public static class CompanionContent
{
    public const string Version="companions-0.1.0";
    public const string Handler="handler",Conjurer="conjurer";
    public static readonly IReadOnlyList<JobDefinition> Jobs=[new(Handler,"Handler","Military",100,9,2,2.2,.125m,.175m),new(Conjurer,"Conjurer","Military",75,4,1,2.5,1m,2m)];
    /// <summary>
    /// ToDictionary throws on a repeated Id, so duplicate creature ids fail when the class is first
    /// initialised rather than being reported by Validate; the same holds for Summons.
    /// </summary>
    public static readonly IReadOnlyDictionary<string,CreatureDefinition> Creatures=new[]{new CreatureDefinition("hound","Hound",70,7,1,1.6,1m,40,3,false,0,0,"Fast offensive companion with limited durability; never holds the road in this slice."),new("war-boar","War boar",150,6,1,2.4,2m,70,2,true,6000,15m,"Durable close-contact companion; blocks only after ten minutes of holding training.")}.ToDictionary(x=>x.Id);
    public static readonly IReadOnlyDictionary<string,SummonDefinition> Summons=new[]{new SummonDefinition("bound-shade","call-shade","Bound shade",40,5,2,1.5,300,Dissipates,[1,2],1,"Dissipates immediately if its conjurer falls."),new("bone-servant","bind-servant","Bone servant",70,6,2,2,450,Persists,[0,1],0,"Anchored: persists until its duration ends even if its conjurer falls.")}.ToDictionary(x=>x.Id);
    /// <summary>
    /// Linear scan by ability id; returns null when no summon uses that ability, and the first
    /// match if several do.
    /// </summary>
    public static SummonDefinition? SummonFor(string abilityId)=>Summons.Values.FirstOrDefault(s=>s.AbilityId==abilityId);
    public static readonly string[] Effects=["command","companion-guard","summon","companion-training","companion-upkeep","summon-duration"];
    /// <summary>
    /// Only three of the six Effects entries count as companion effects; companion-training,
    /// companion-upkeep and summon-duration return false here and are used by Passive abilities
    /// below.
    /// </summary>
    public static bool IsCompanionEffect(string effect)=>effect is "command" or "companion-guard" or "summon";
    public const long KennelDeliveryTicks=600,KennelRestockTicks=18000,BondingTicks=3000;
    public const decimal BondingFood=5m;
    public const double MaxCommandBonus=.5;
    public const string Dissipates="dissipates",Persists="persists";
    public const string MagicalAptitudePotential="Promising";
    public static IEnumerable<AbilityDefinition> Abilities()
    {
        // Each enumeration of this iterator creates new definition objects.
        yield return new AbilityDefinition("bond-command",Handler,"Bond command","Active","command",MaxCommandBonus,"Stamina",12,80,50,3,null,true,8,0m,0,true,null,"pressure");
        yield return new AbilityDefinition("heel-guard",Handler,"Heel guard","Active","companion-guard",.3,"Stamina",18,160,50,3,null,false,8,0m,0,true,null,"pressure");
        yield return new AbilityDefinition("track-quarry",Handler,"Track quarry","Active","deferred",0,"Stamina",12,BondingTicks,0,0,null,false,50,0m,0,false,"Requires per-enemy marking and pursuit target history.","working");
        yield return new AbilityDefinition("kennel-lore",Handler,"Kennel lore","Passive","companion-training",.2,"None",0,0,0,0,null,true,0,0m,0,true,null,"always");
        yield return new AbilityDefinition("field-rations",Handler,"Field rations","Passive","companion-upkeep",.25,"None",0,0,0,0,null,false,0,0m,0,true,null,"always");
        yield return new AbilityDefinition("call-shade",Conjurer,"Call shade","Active","summon",1,"Mana",40,KennelDeliveryTicks,300,3,"focus",true,15,0m,0,true,null,"pressure");
        yield return new AbilityDefinition("bind-servant",Conjurer,"Bind servant","Active","summon",1,"Mana",55,900,450,3,"focus",false,15,0m,0,true,null,"pressure");
        yield return new AbilityDefinition("unravel",Conjurer,"Unravel","Active","deferred",0,"Mana",30,BondingTicks,0,0,"focus",false,50,0m,0,false,"Requires enemy effect dispel categories and counter-magic rules.","working");
        yield return new AbilityDefinition("steady-binding",Conjurer,"Steady binding","Passive","summon-duration",.25,"None",0,0,0,0,"focus",true,0,0m,0,true,null,"always");
        yield return new AbilityDefinition("quiet-focus",Conjurer,"Quiet focus","Passive","mana-regen",1,"None",0,0,0,0,"focus",false,0,0m,0,true,null,"always");
    }
    /// <summary>
    /// Each curriculum pairs one Active and one Passive ability from the rows above, both belonging
    /// to its job.
    /// </summary>
    public static readonly IReadOnlyList<JobCurriculum> Curricula=[new(Handler,"Beast bonding",1,"bond-command","kennel-lore",0),new(Conjurer,"Conjuration",1,"call-shade","steady-binding",0)];
    public static IReadOnlyList<string> Validate()
    {
        var problems=new List<string>();
        foreach(var c in Creatures.Values) {
            if(c.Health<=0||c.Damage<0||c.Range<1||c.AttackSeconds<=0||c.FoodPerHour<0||c.Price<=0||c.MaxStock<1) problems.Add($"Invalid creature: {c.Id}");
            // A creature that can hold must have holding training ticks above zero, and one that
            // cannot hold must have none above zero.
            if(c.CanHold!=(c.HoldingTrainingTicks>0)) problems.Add($"Creature holding training must match holding eligibility: {c.Id}");
            if(GameContent.Jobs.ContainsKey(c.Id)) problems.Add($"Creature id collides with a job: {c.Id}");
        }
        foreach(var s in Summons.Values){
            // Every fault of a summon collapses into one message; ranks must be nonempty, each
            // between 0 and 2, and include the preferred rank.
            if(s.Health<=0||s.Damage<0||s.Range<1||s.AttackSeconds<=0||s.DurationTicks<=0||s.AllowedRanks.Length==0||s.AllowedRanks.Any(r=>r<0||r>2)||!s.AllowedRanks.Contains(s.PreferredRank)) problems.Add($"Invalid summon: {s.Id}");
            // Caster death must be one of the two constants and must come with a nonblank
            // disclosure text.
            if(s.CasterDeath is not (Dissipates or Persists)||string.IsNullOrWhiteSpace(s.Disclosure)) problems.Add($"Summon caster-death behavior must be disclosed: {s.Id}");
            // A missing ability, an effect other than summon, a job other than Conjurer or a
            // differing duration all produce this one mismatch message.
            if(!AbilityContent.Abilities.TryGetValue(s.AbilityId,out var a)||a.Effect!="summon"||a.JobId!=Conjurer||a.DurationTicks!=s.DurationTicks) problems.Add($"Summon ability mismatch: {s.Id}");
            if(GameContent.Jobs.ContainsKey(s.Id)||Creatures.ContainsKey(s.Id)) problems.Add($"Summon id collides: {s.Id}");
        }
        // Reverse of the ability check above, so the summon-to-ability link is checked in both
        // directions.
        foreach(var a in AbilityContent.Abilities.Values.Where(a=>a.Effect=="summon")) if(SummonFor(a.Id)==null) problems.Add($"Summon ability without a summon definition: {a.Id}");
        // An empty list means no problems were found.
        return problems;
    }
}
