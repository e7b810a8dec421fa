/*
 * Builds the game's ability catalog and job curricula once, when AbilityContent is first
 * initialized. Hand-written definitions are merged with entries from CompanionContent and from a
 * roster of later jobs, into dictionaries keyed by ability id and by job id. Small factory helpers
 * fill the positional AbilityDefinition record with kind, resource, trigger and support defaults,
 * so each table line states only what differs. Validate cross-checks the merged tables against
 * GameContent.Jobs, EquipmentContent.Templates, the known effect names and the expected counts,
 * and returns the problems as a list rather than throwing. Lookup helpers such as InDiscipline
 * read the same Jobs dictionary.
 */
using System.Diagnostics.CodeAnalysis;
namespace TowerDefense.Content;
public static class AbilityContent
{
    /// <summary>
    /// RankTwoExperience and RankThreeExperience feed the curriculum thresholds below, and the
    /// Expected counts are what Validate compares against. ExpectedSupportedActive is also passed
    /// as a duration argument in several definitions, so those durations are 30 ticks and would
    /// change with it. UrgentThreshold likewise supplies arrest-advance's secondary power of 0.35.
    /// </summary>
    public const string Version="abilities-0.4.0"; public const double RankThreeExperience=600,RankTwoExperience=200; public const long QuietResponseTicks=100; public const double UrgentThreshold=.35,LowCostMana=10,TenacityHealthThreshold=.5,RepairDurabilityPerSecond=.5; public const int ExpectedCurricula=25,ExpectedSupportedActive=30,ExpectedSupportedPassive=29;
    public const string ElementalNovice="elemental-novice",FrostAdept="frost-adept",AntidoteSpecialist="antidote-specialist",TraumaSpecialist="trauma-specialist",Bulwark="bulwark",Bondwarden="bondwarden",RepairArtisan="repair-artisan";
    /// <summary>
    /// Four job definitions whose ids match the four rank-two curricula listed in Jobs.
    /// </summary>
    public static readonly IReadOnlyList<JobDefinition> AdvancedJobs=new[]{new JobDefinition("sentinel","Sentinel","Military",195,7,1,2.2,1.6m,2.5m),new JobDefinition("rearguard","Rearguard","Military",155,10,1,2,1.5m,2.5m),new JobDefinition("weaponsmith","Weaponsmith","Economic",70,2,1,3,1,2m),new JobDefinition("armorsmith","Armorsmith","Economic",75,2,1,3,1,2m)};
    /// <summary>
    /// Built at type initialization from three sources. ToDictionary throws on a repeated ability
    /// id, and that surfaces as a TypeInitializationException the first time the class is touched.
    /// Ids must therefore be unique across all three sources, not just within one.
    /// </summary>
    public static readonly IReadOnlyDictionary<string,AbilityDefinition> Abilities=CreateAbilities().Concat(CompanionContent.Abilities()).Concat(RosterAbilities()).ToDictionary(x=>x.Id);
    /// <summary>
    /// Keyed by JobId, so a job listed twice in any of the three sources throws during type
    /// initialization. Rank-two entries take their threshold from RankTwoExperience, and Validate
    /// only checks that rank one is zero and higher ranks are positive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string,JobCurriculum> Jobs=new[]{J("shield-bearer","Infantry","brace","guard-recovery"),J("pikeman","Infantry","set-pike","ranked-reach"),J("archer","Ranged combat","aimed-arrow","clear-arc"),J("field-medic","Field medicine","dress-wounds","careful-use"),J("farmer","Food Production","tend-row","patient-cultivation"),J("lumberjack","Resource Extraction","select-stand","forest-pace"),J("miner","Resource Extraction","clean-extraction","rockcraft"),J("builder","Construction","stage-materials","field-carpentry"),J("forge-artisan","Smithing","forge-rhythm","workshop-practice"),J("medical-supplier","Medical production","pack-doses","bench-practice"),J("medical-attendant","Medical production","focused-nursing","bedside-routine"),J("supply-runner","Logistics","rapid-refill","supply-awareness"),J("sentinel","Infantry","watchful-guard","vigilance",2,RankTwoExperience),J("rearguard","Infantry","cover-withdrawal","rear-discipline",2,RankTwoExperience),J("weaponsmith","Smithing","balance-weapon","edge-knowledge",2,RankTwoExperience),J("armorsmith","Smithing","fit-plates","coverage-craft",2,RankTwoExperience)}.Concat(CompanionContent.Curricula).Concat(RosterCurricula()).ToDictionary(x=>x.JobId);
    /// <summary>
    /// Alias that returns the same Jobs dictionary instance, not a copy.
    /// </summary>
    public static IReadOnlyDictionary<string,JobCurriculum> Curricula=>Jobs;
    /// <summary>
    /// Curriculum shorthand whose defaults, rank 1 and zero experience, match the rule Validate
    /// enforces for rank one. Advanced entries must pass both a rank and a positive threshold.
    /// </summary>
    static JobCurriculum J(string job,string discipline,string active,string passive,int rank=1,double experience=0)=>new(job,discipline,rank,active,passive,experience);
    /// <summary>
    /// Iterator consumed once when Abilities is built. Each job contributes five consecutive
    /// entries, and Validate requires exactly three active and two passive per job, with one basic
    /// of each matching its curriculum.
    /// </summary>
    static IEnumerable<AbilityDefinition> CreateAbilities()
    {
        // Feature code must branch on these stable effect names rather than display names.
        yield return A("shield-bearer","brace","Brace","guard",.25,"shield",12,8,80,40,1,"pressure",true);
        yield return A("shield-bearer","shield-check","Shield check","damage-stun",1.1,"shield",24,12,160,15,1,"pressure");
        yield return A("shield-bearer","interpose","Interpose","interpose",.3,"shield",24,12,160,50,2,"injured");
        // Deferred entries are kept, not dropped, so the per-job three-active/two-passive count
        // and the basic-passive lookup still succeed. This one is the shield-bearer basic passive.
        yield return U("shield-bearer","guard-recovery","Guard recovery",false,true,"Successful block events and per-second stamina refund caps are not represented.","shield");
        yield return P("shield-bearer","shield-husbandry","Shield husbandry","tool-wear",.15,"shield");

        // Through U, an active deferred entry gets effect deferred, power 0, 12 stamina, a
        // 3000-tick cooldown, 50 action ticks and trigger working, and it stays Supported false.
        yield return U("pikeman","set-pike","Set pike",true,true,"Requires a next-thrust charge and newly contacting target history.","pike");
        yield return U("pikeman","sweeping-thrust","Sweeping thrust",true,false,"Requires a narrow-line geometry and launch-time friendly-fire policy.","pike");
        // Slow effect with a 30-tick duration from ExpectedSupportedActive and range 2.
        // decimal.Zero fills the medical slot so that the next positional argument lands in
        // secondary.
        yield return A("pikeman","arrest-advance","Arrest advance","damage-slow",1.15,"pike",24,12,160,ExpectedSupportedActive,2,"pressure",false,decimal.Zero,UrgentThreshold);
        yield return U("pikeman","ranked-reach","Ranked reach",false,true,"No obstruction damage penalty exists to reduce.","pike");
        yield return U("pikeman","first-contact","First contact",false,false,"Requires first-contact threat attribution.","pike");

        yield return A("archer","aimed-arrow","Aimed arrow","damage",1.8,"bow",24,12,160,0,3,"pressure",true);
        yield return U("archer","scatter-volley","Scatter volley",true,false,"Requires area launch geometry and friendly-fire settings.","bow");
        // Slow with secondary power 0.3, a 30-tick duration and range 3, reached the same way
        // through the earlier positional slots.
        yield return A("archer","pinning-arrow","Pinning arrow","damage-slow",1.1,"bow",24,12,160,ExpectedSupportedActive,3,"pressure",false,decimal.Zero,.3);
        yield return P("archer","clear-arc","Clear arc","range",.5,"bow",true);
        yield return P("archer","fletcher-care","Fletcher care","tool-wear",.12,"bow");

        // Heal power 18 with a medical cost of 1m; this is the only entry in CreateAbilities with
        // a nonzero medical cost.
        yield return A("field-medic","dress-wounds","Dress wounds","heal",18,"medic-kit",12,10,80,0,3,"injured",true,1m);
        yield return U("field-medic","sustained-treatment","Sustained treatment",true,false,"Requires four-second channel ticks, target-reach interruption and per-step healing.","medic-kit");
        yield return U("field-medic","bind-bleeding","Bind bleeding",true,false,"There are no eligible bleeding status effects to cleanse.","medic-kit");
        yield return P("field-medic","careful-use","Careful use","heal-efficiency",.15,"medic-kit",true);
        yield return U("field-medic","field-routine","Field routine",false,false,"Requires repeated-squad treatment history and a capped ramp.","medic-kit");

        // Work abilities use a longer cycle: 50 action ticks, a 3000-tick cooldown and a 600-tick
        // duration for 12 stamina, with trigger working instead of pressure.
        yield return A("farmer","tend-row","Tend row","work",.2,"farm-tool",12,50,3000,600,1,"working",true);
        yield return U("farmer","bulk-harvest","Bulk harvest",true,false,"Gathering has no reserved batch or destination-capacity phase.","farm-tool");
        // Rotate work trades a higher price, 18 stamina and 100 action ticks, for power 0.1 over
        // an 1800-tick duration.
        yield return A("farmer","rotate-work","Rotate work","work",.1,"farm-tool",18,100,3000,1800,1,"working");
        yield return P("farmer","patient-cultivation","Patient cultivation","work",.05,"farm-tool",true);
        yield return U("farmer","field-footing","Field footing",false,false,"Local walking time is not simulated.","farm-tool");

        yield return U("lumberjack","select-stand","Select stand",true,true,"Local forestry travel/setup phases are not simulated.","logging-axe");
        yield return U("lumberjack","size-loads","Size loads",true,false,"Local timber loading phases are not simulated.","logging-axe");
        yield return U("lumberjack","careful-felling","Careful felling",true,false,"Requires paired slower-work and reduced-wear modifiers on a bounded timber batch.","logging-axe");
        yield return U("lumberjack","forest-pace","Forest pace",false,true,"Local forestry movement overhead is not simulated.","logging-axe");
        yield return P("lumberjack","felling-rhythm","Felling rhythm","work",.06,"logging-axe");

        yield return U("miner","clean-extraction","Clean extraction",true,true,"Requires a higher-yield batch with additional total work, not a free rate multiplier.","pickaxe");
        yield return A("miner","measured-cut","Measured cut","tool-wear",.25,"pickaxe",12,50,3000,600,1,"working");
        yield return U("miner","bulk-lift","Bulk lift",true,false,"Requires a reserved pickup route and physical buffer capacity.","pickaxe");
        yield return P("miner","rockcraft","Rockcraft","work",.07,"pickaxe",true);
        yield return U("miner","hard-hands","Hard hands",false,false,"Ordinary mining currently has no stamina cost to reduce.","pickaxe");

        yield return U("builder","stage-materials","Stage materials",true,true,"Per-phase handling reduction with a paid occupied action is not implemented.","builders-tools");
        yield return U("builder","overtime-build","Overtime build",true,false,"Extra construction inputs require an explicit player spending policy and per-phase tradeoff.","builders-tools");
        yield return U("builder","careful-measure","Careful measure",true,false,"Paired longer construction work and reduced phase material consumption is not implemented.","builders-tools");
        yield return P("builder","field-carpentry","Field carpentry","construction-work",.08,"builders-tools",true);
        yield return U("builder","tools-on-site","Tools on site",false,false,"Retained same-site setup continuity across construction orders is not implemented.","builders-tools");

        yield return A("forge-artisan","forge-rhythm","Forge rhythm","work",.2,"smith-tools",12,50,3000,600,1,"working",true);
        yield return U("forge-artisan","deliberate-finish","Deliberate finish",true,false,"Requires additional batch work paired with improved quality odds.","smith-tools");
        yield return A("forge-artisan","recover-offcuts","Recover offcuts","material-efficiency",.05,"smith-tools",12,50,3000,600,1,"working");
        yield return P("forge-artisan","workshop-practice","Workshop practice","work",.08,"smith-tools",true);
        yield return P("forge-artisan","heat-control","Heat control","quality",.08,"smith-tools");

        yield return U("medical-supplier","pack-doses","Pack doses",true,true,"Requires extra work paired with increased dose yield on one batch.","compounding-kit");
        yield return U("medical-supplier","fast-compounding","Fast compounding",true,false,"Requires explicit extra-input spending permission and bounded batch acceleration.","compounding-kit");
        yield return U("medical-supplier","dispatch-preparation","Dispatch preparation",true,false,"Medical output has no next-loading-delay state.","compounding-kit");
        yield return P("medical-supplier","bench-practice","Bench practice","medical-work",.08,"compounding-kit",true);
        yield return P("medical-supplier","measured-ingredients","Measured ingredients","material-efficiency",.04,"compounding-kit");

        yield return U("medical-attendant","focused-nursing","Focused nursing",true,true,"Single-patient nursing with a paid occupied service action is not implemented.","nursing-kit");
        yield return U("medical-attendant","recovery-rounds","Recovery rounds",true,false,"A bounded multi-patient attendance period with split throughput is not implemented.","nursing-kit");
        yield return U("medical-attendant","quiet-rest","Quiet rest",true,false,"Per-patient quiet-entry reductions that preserve combat safety are not implemented.","nursing-kit");
        yield return P("medical-attendant","bedside-routine","Bedside routine","attendance",.15,"nursing-kit",true);
        yield return P("medical-attendant","conserve-supplies","Conserve supplies","recovery-efficiency",.1,"nursing-kit");

        // Expands five supply-runner entries that share one reason and one tool. Three are active
        // and two passive, with rapid-refill and supply-awareness as the basic pair the curriculum
        // names.
        foreach(var (id,name,active,basic) in new[]{("rapid-refill","Rapid refill",true,true),("emergency-route","Emergency route",true,false),("batch-refill","Batch refill",true,false),("supply-awareness","Supply awareness",false,true),("reserved-satchel","Reserved satchel",false,false)})
            yield return U("supply-runner",id,name,active,basic,"Requires physical depot-to-medic refill orders, reserved carried doses and route permissions; exchange transport is not field refill.","carrying-frame");

        // Rank-two sentinel basic active; its duration is also the 30 from
        // ExpectedSupportedActive.
        yield return A("sentinel","watchful-guard","Watchful guard","interpose",.2,"shield",12,8,80,ExpectedSupportedActive,2,"injured",true);
        yield return A("sentinel","challenge","Challenge","taunt",1,"shield",24,12,160,ExpectedSupportedActive,1,"pressure");
        yield return U("sentinel","shield-link","Shield link",true,false,"Requires consenting adjacent shield participants and shared damage allocation.","shield");
        yield return U("sentinel","vigilance","Vigilance",false,true,"Guard/interception contribution threat multipliers require event attribution.","shield");
        yield return U("sentinel","measured-protection","Measured protection",false,false,"Requires mitigation specifically on intercepted damage, not all incoming hits.","shield");

        yield return U("rearguard","cover-withdrawal","Cover withdrawal",true,true,"Engaged squad disengagement timers are not yet simulated.","sword");
        // Rearguard mixes tools: this entry and most others need sword, while screening-step needs
        // shield. Validate checks each tool against EquipmentContent.Templates separately.
        yield return A("rearguard","check-pursuit","Check pursuit","damage-slow",1.2,"sword",24,12,160,40,1,"pressure",false,decimal.Zero,.4);
        yield return U("rearguard","screening-step","Screening step",true,false,"Requires fallback paths and moving ally protection.","shield");
        yield return U("rearguard","rear-discipline","Rear discipline",false,true,"Requires staged withdrawal combat-state modifiers.","sword");
        yield return U("rearguard","safe-footwork","Safe footwork",false,false,"Requires ordered fallback movement and movement-impairment accounting.","sword");

        yield return U("weaponsmith","balance-weapon","Balance weapon",true,true,"Handling attributes and their reproducible random rolls are not implemented.","smith-tools");
        yield return U("weaponsmith","fast-quench","Fast quench",true,false,"Requires a per-order shorter-work/lower-initial-durability tradeoff.","smith-tools");
        yield return U("weaponsmith","long-forging","Long forging",true,false,"Requires explicit extra inputs and longer per-order work for quality odds.","smith-tools");
        yield return P("weaponsmith","edge-knowledge","Edge knowledge","quality",.12,"smith-tools",true);
        yield return U("weaponsmith","production-setup","Production setup",false,false,"Successive same-type orders have no separate setup phase.","smith-tools");

        yield return U("armorsmith","fit-plates","Fit plates",true,true,"Protective-attribute rolls and paired extra work are not implemented.","smith-tools");
        yield return U("armorsmith","lighten-fit","Lighten fit",true,false,"Requires per-item weight/protection roll tradeoffs.","smith-tools");
        yield return U("armorsmith","reinforce-seams","Reinforce seams",true,false,"Requires extra iron permission and initial-durability random rolls.","smith-tools");
        yield return P("armorsmith","coverage-craft","Coverage craft","quality",.1,"smith-tools",true);
        yield return P("armorsmith","iron-care","Iron care","material-efficiency",.06,"smith-tools");
    }
    /// <summary>
    /// Reports each failed rule as a message and returns an empty list when all checks pass;
    /// content errors are returned, not thrown.
    /// </summary>
    public static IReadOnlyList<string> Validate()
    {
        // Known effect names are the 25 base names plus the companion and roster effects. Only
        // supported abilities are checked against this list, so deferred entries may keep the
        // placeholder effect deferred.
        var e=new List<string>(); var effects=new List<string>{"damage","heal","guard","slow","stun","damage-guard","damage-slow","damage-stun","taunt","interpose","work","construction-work","attendance","recovery-efficiency","tool-wear","material-efficiency","quality","medical-yield","medical-work","armor","regen","stamina-regen","mana-regen","range","heal-efficiency"}; effects.AddRange(CompanionContent.Effects); effects.AddRange(RosterEffects);var known=effects.ToArray();
        // 125 is 25 curricula times the five abilities each job must own; a mismatch in either
        // count yields one combined message.
        if(Jobs.Count!=ExpectedCurricula||Abilities.Count!=125)e.Add($"Ability subset must contain {ExpectedCurricula} curricula and {125} definitions.");
        // Counts only Supported entries, so turning a deferred U entry into an A or P entry
        // changes these totals, and the expected constants must follow.
        if(Abilities.Values.Count(a=>a.Supported&&a.Kind=="Active")!=ExpectedSupportedActive||Abilities.Values.Count(a=>a.Supported&&a.Kind=="Passive")!=ExpectedSupportedPassive)e.Add($"Supported subset must contain {ExpectedSupportedActive} active and {ExpectedSupportedPassive} passive definitions.");
        // Per curriculum: the job must exist in GameContent.Jobs and own three active and two
        // passive abilities. Both basic ids must resolve to abilities of that job with the right
        // kind and Basic set. Rank one needs zero experience, ranks two and three a positive
        // threshold, and an advanced rank needs a lower-rank entry in the same discipline. For
        // rank three, DefaultIfEmpty makes the rank-two maximum 0 when none exists;
        // trauma-specialist's 600 beats antidote-specialist's 200.
        foreach(var j in Jobs.Values){var a=Abilities.Values.Where(x=>x.JobId==j.JobId).ToArray();if(!GameContent.Jobs.ContainsKey(j.JobId)||a.Count(x=>x.Kind=="Active")!=3||a.Count(x=>x.Kind=="Passive")!=2)e.Add("Invalid curriculum: "+j.JobId);if(!Abilities.TryGetValue(j.BasicActiveId,out var ba)||ba.JobId!=j.JobId||ba.Kind!="Active"||!ba.Basic||!Abilities.TryGetValue(j.BasicPassiveId,out var bp)||bp.JobId!=j.JobId||bp.Kind!="Passive"||!bp.Basic)e.Add("Invalid foundational grants: "+j.JobId);if(j.Rank is<1 or>3||j.RequiredExperience<0||j.Rank==1&&j.RequiredExperience!=0||j.Rank>1&&j.RequiredExperience<=0)e.Add("Invalid qualification: "+j.JobId);if(j.Rank>1&&!Jobs.Values.Any(o=>o.Discipline==j.Discipline&&o.Rank<j.Rank))e.Add("Advanced job has no lower-rank entry in its discipline: "+j.JobId);if(j.Rank==3&&j.RequiredExperience<=Jobs.Values.Where(o=>o.Discipline==j.Discipline&&o.Rank==2).Select(o=>o.RequiredExperience).DefaultIfEmpty().Max())e.Add("Rank-three threshold must exceed rank two: "+j.JobId);}
        // Because && binds tighter than ||, the support check fails a supported entry with an
        // unknown effect, or an unsupported entry without a reason. A null RequiredTool skips the
        // equipment lookup, which is how the Bondwarden entries pass.
        foreach(var a in Abilities.Values){if(!Jobs.ContainsKey(a.JobId)||!double.IsFinite(a.Power)||a.Cost<0||a.ActionTicks<0||a.CooldownTicks<0||a.DurationTicks<0||a.MedicalCost<0)e.Add("Invalid ability: "+a.Id);if(a.Supported&&!known.Contains(a.Effect)||!a.Supported&&string.IsNullOrWhiteSpace(a.DeferredReason))e.Add("Invalid effect support: "+a.Id);if(a.RequiredTool!=null&&!EquipmentContent.Templates.ContainsKey(a.RequiredTool))e.Add("Invalid required equipment: "+a.Id);}
        return e;
    }
    /// <summary>
    /// Argument order differs from the record's: action comes before cooldown here but after Basic
    /// in AbilityDefinition. The helper maps action to ActionTicks and cooldown to CooldownTicks.
    /// The result is active, stamina-paid and supported.
    /// </summary>
    internal static AbilityDefinition A(string job,string id,string name,string effect,double power,string tool,int cost=12,int action=8,int cooldown=80,int duration=0,int range=1,string trigger="pressure",bool basic=false,decimal medical=0,double secondary=0)
        =>new(id,job,name,"Active",effect,power,"Stamina",cost,cooldown,duration,range,tool,basic,action,medical,secondary,true,null,trigger);
    /// <summary>
    /// Passive supported entry with no resource, zero cost and timing, and trigger always; only
    /// effect, power, tool and the basic flag vary.
    /// </summary>
    internal static AbilityDefinition P(string job,string id,string name,string effect,double power,string tool,bool basic=false)
        =>new(id,job,name,"Passive",effect,power,"None",0,0,0,0,tool,basic,0,0,0,true,null,"always");
    /// <summary>
    /// Placeholder for an ability whose mechanics are not simulated: Supported is false and the
    /// reason is stored as DeferredReason, which Validate requires to be non-blank. Active
    /// placeholders get a fixed 12 stamina, a 3000-tick cooldown, 50 action ticks and trigger
    /// working; passive ones get zeros and trigger always.
    /// </summary>
    internal static AbilityDefinition U(string job,string id,string name,bool active,bool basic,string reason,string tool=null)
        =>new(id,job,name,active?"Active":"Passive","deferred",0,active?"Stamina":"None",active?12:0,active?3000:0,0,0,tool,basic,active?50:0,0,0,false,reason,active?"working":"always");
    /// <summary>
    /// Same mapping as A, but cost, action and cooldown have no defaults and the tool may be null.
    /// </summary>
    internal static AbilityDefinition CE(string job,string id,string name,string effect,double power,string tool,int cost,int action,int cooldown,int duration=0,int range=1,string trigger="pressure",bool basic=false,decimal medical=0,double secondary=0)
        =>new(id,job,name,"Active",effect,power,"Stamina",cost,cooldown,duration,range,tool,basic,action,medical,secondary,true,null,trigger);
    /// <summary>
    /// Spell shorthand: resource Mana, tool focus, default range 3, no medical cost and trigger
    /// pressure in every case.
    /// </summary>
    internal static AbilityDefinition CS(string job,string id,string name,string effect,double power,int cost,int action,int cooldown,int duration=0,int range=3,bool basic=false,double secondary=0)
        =>new(id,job,name,"Active",effect,power,"Mana",cost,cooldown,duration,range,"focus",basic,action,0,secondary,true,null,"pressure");
    /// <summary>
    /// Produces exactly what P produces for the same arguments.
    /// </summary>
    internal static AbilityDefinition CM(string job,string id,string name,string effect,double power,string tool,bool basic=false)
        =>new(id,job,name,"Passive",effect,power,"None",0,0,0,0,tool,basic,0,0,0,true,null,"always");
    /// <summary>
    /// Like U, but active entries take a chosen resource. A passive entry gets None whatever
    /// resource is passed, as with channel-discipline below.
    /// </summary>
    internal static AbilityDefinition CR(string job,string id,string name,bool active,bool basic,string reason,string tool,string resource="Stamina")
        =>new(id,job,name,active?"Active":"Passive","deferred",0,active?resource:"None",active?12:0,active?3000:0,0,0,tool,basic,active?50:0,0,0,false,reason,active?"working":"always");
    /// <summary>
    /// Seven roster jobs of five entries each, built mostly with the C-prefixed helpers. Ids use
    /// the string constants so that curricula and abilities share the same job keys.
    /// </summary>
    static IEnumerable<AbilityDefinition> RosterAbilities()
    {
        // Through CS: 8 mana, 12 action ticks, an 80-tick cooldown, no duration, range 3 and Basic
        // true.
        yield return CS(ElementalNovice,"spark-bolt","Spark bolt","damage",1.6,8,12,80,0,3,true);
        yield return CR(ElementalNovice,"ember-fan","Ember fan",true,false,"Requires cone launch geometry, an enemy burning damage-over-time and launch-time friendly-fire checks.","focus","Mana");
        yield return CR(ElementalNovice,"gather-focus","Gather focus",true,false,"Requires a stored next-cast potency charge that persists until the next legal elemental cast.","focus","Mana");
        yield return P(ElementalNovice,"arcane-basics","Arcane basics","mana-efficiency",.25,"focus",true);
        // Passes resource Stamina, but as a passive deferred entry CR stores None.
        yield return CR(ElementalNovice,"channel-discipline","Channel discipline",false,false,"Damage never interrupts actions in this slice, so there is no interruption to reduce.","focus","Stamina");
        yield return CS(FrostAdept,"chilling-shard","Chilling shard","damage-slow",1.3,8,12,80,ExpectedSupportedActive,3,true,.3);
        yield return CS(FrostAdept,"freezing-word","Freezing word","stun",1.0,20,18,180,15,3);
        yield return CR(FrostAdept,"rime-ring","Rime ring",true,false,"Requires a delayed area cast, occupancy checks and friendly fire against damageable allies.","focus","Mana");
        yield return CR(FrostAdept,"cold-study","Cold study",false,true,"Enemies have no control resistance in this slice, so there is no resisted frost duration to retain.","focus","Stamina");
        yield return P(FrostAdept,"rime-edge","Rime edge","frost-bonus",.2,"focus");
        // Medical cost 1 and range 3. As the antidote-specialist basic active, it must keep Basic
        // true for Validate.
        yield return A(AntidoteSpecialist,"detoxify","Detoxify","cleanse-poison",1,"medic-kit",12,8,80,0,3,"pressure",true,1);
        yield return CR(AntidoteSpecialist,"preventive-dose","Preventive dose",true,false,"Requires per-ally poison-application resistance applied when an enemy poisons that ally.","medic-kit","Stamina");
        yield return CR(AntidoteSpecialist,"antitoxic-care","Antitoxic care",true,false,"Requires per-ally recent-cleanse history for its conditional bonus; a plain heal would only duplicate Dress wounds.","medic-kit","Stamina");
        yield return P(AntidoteSpecialist,"efficient-dosing","Efficient dosing","cleanse-efficiency",.25,"medic-kit",true);
        yield return CR(AntidoteSpecialist,"toxicology","Toxicology",false,false,"Its prevention bonus needs the deferred poison-resistance state; harm-ranked poison targeting is already Detoxify's rule.","medic-kit","Stamina");
        // Medical cost 2 with secondary power 0.75; the trigger is injured rather than pressure.
        yield return A(TraumaSpecialist,"urgent-treatment","Urgent treatment","urgent-heal",16,"medic-kit",24,12,160,0,3,"injured",true,2,.75);
        yield return A(TraumaSpecialist,"rouse","Rouse","cleanse-stun",1,"medic-kit",24,12,160,0,3,"pressure",false,1);
        yield return CR(TraumaSpecialist,"triage-round","Triage round",true,false,"Requires a sequential multi-patient action whose steps each occupy action time and spend one dose.","medic-kit","Stamina");
        yield return CR(TraumaSpecialist,"field-triage","Field triage",false,true,"Healer threat is not modeled; enemies never select targets by treatment threat.","medic-kit","Stamina");
        yield return P(TraumaSpecialist,"on-call","On call","quick-response",.5,"medic-kit");
        yield return A(Bulwark,"heavy-brace","Heavy brace","guard",.45,"shield",24,12,160,50,1,"pressure",true);
        // The only cluster trigger in this class; the 30-tick duration again comes from
        // ExpectedSupportedActive.
        yield return A(Bulwark,"crowd-challenge","Crowd challenge","taunt-group",3,"shield",40,20,300,ExpectedSupportedActive,1,"cluster");
        yield return CR(Bulwark,"fortress-cover","Fortress cover",true,false,"Requires interception across an adjacent squad and cross-squad protection rules.","shield","Stamina");
        yield return CR(Bulwark,"set-foundation","Set foundation",false,true,"Defensive threat generation is not modeled; enemies target by formation order and explicit taunts only.","shield","Stamina");
        yield return P(Bulwark,"staunch","Staunch","stun-resistance",.4,"shield");
        // Tool is null, so no equipment is required, and Validate skips its template check for
        // this and the other Bondwarden entries.
        yield return CE(Bondwarden,"beast-bulwark","Beast bulwark","companion-bulwark",.45,null,24,12,160,60,3,"pressure",true);
        yield return CE(Bondwarden,"handlers-shelter","Handler's shelter","shelter",.35,null,40,20,300,50,3,"pressure");
        yield return CE(Bondwarden,"release-grip","Release grip","release-companion",1,null,24,12,160,0,3);
        yield return CM(Bondwarden,"bonded-tenacity","Bonded tenacity","companion-tenacity",.3,null,true);
        yield return CM(Bondwarden,"covering-bond","Covering bond","covering-bond",.15,null);
        // Repair artisan's basic active is a deferred placeholder; Validate needs only Basic and
        // kind to match, not support.
        yield return U(RepairArtisan,"careful-repair","Careful repair",true,true,"Company repairs incur no new permanent wear in this slice, so a slower careful mode would have nothing to reduce.","smith-tools");
        yield return U(RepairArtisan,"rapid-service","Rapid service",true,false,"Requires an explicit standing permission for faster repair that adds permanent wear.","smith-tools");
        yield return U(RepairArtisan,"field-patch","Field patch",true,false,"Requires carried repair inputs and a short-lived durability-effectiveness limit on forward items.","smith-tools");
        yield return P(RepairArtisan,"material-judgment","Material judgment","repair-efficiency",.2,"smith-tools",true);
        yield return U(RepairArtisan,"restoration-sense","Restoration sense",false,false,"Company repair is a continuous assignment with no order-acceptance step to preview.","smith-tools");
    }
    /// <summary>
    /// Seven JobDefinition entries keyed by the same constants as the roster curricula and
    /// abilities.
    /// </summary>
    public static IEnumerable<JobDefinition> RosterJobs()=>[new(ElementalNovice,"Elemental novice","Military",70,6,1,2.5,1m,2m),new(FrostAdept,"Frost adept","Military",75,7,1,2.5,1m,2.5m),new(AntidoteSpecialist,"Antidote specialist","Military",85,0,3,3,1m,2.25m),new(TraumaSpecialist,"Trauma specialist","Military",80,0,3,3,1.25m,3m),new(Bulwark,"Bulwark","Military",235,5,1,2.6,1.75m,3m),new(Bondwarden,"Bondwarden","Military",130,8,2,2.4,1.5m,3m),new(RepairArtisan,"Repair artisan","Economic",70,2,1,3,1m,2.5m)];
    /// <summary>
    /// Roster thresholds: elemental-novice is rank one at 0, frost-adept and antidote-specialist
    /// are rank two at 200, and the rest are rank three at 600. Validate checks each against lower
    /// ranks in its discipline.
    /// </summary>
    static IEnumerable<JobCurriculum> RosterCurricula()=>new[]{J(ElementalNovice,"Spellcraft","spark-bolt","arcane-basics",1,0),J(FrostAdept,"Spellcraft","chilling-shard","cold-study",2,RankTwoExperience),J(AntidoteSpecialist,"Field medicine","detoxify","efficient-dosing",2,RankTwoExperience),J(TraumaSpecialist,"Field medicine","urgent-treatment","field-triage",3,RankThreeExperience),J(Bulwark,"Infantry","heavy-brace","set-foundation",3,RankThreeExperience),J(Bondwarden,"Beast bonding","beast-bulwark","bonded-tenacity",3,RankThreeExperience),J(RepairArtisan,"Smithing","careful-repair","material-judgment",3,RankThreeExperience)};
    /// <summary>
    /// Returns false for null or an unknown job id rather than throwing. Otherwise it compares the
    /// curriculum's discipline by exact, case-sensitive string equality.
    /// </summary>
    public static bool InDiscipline(string? jobId,string discipline)=>jobId is not null&&Jobs.TryGetValue(jobId,out var j)&&j.Discipline==discipline;
    /// <summary>
    /// Among the entries listed here, true for field-medic, antidote-specialist and
    /// trauma-specialist.
    /// </summary>
    public static bool IsCombatMedic(string? jobId)=>InDiscipline(jobId,"Field medicine");
    public const decimal RepairIronPerDurability=0.05m;
    /// <summary>
    /// Effect names used by roster abilities, added to Validate's known list. Validate reads it at
    /// call time, so its place after Abilities and Jobs does not matter for initialization. A new
    /// supported roster effect must be added here to pass validation.
    /// </summary>
    public static readonly string[] RosterEffects=["cleanse-poison","cleanse-stun","cleanse-efficiency","urgent-heal","quick-response","taunt-group","stun-resistance","companion-bulwark","shelter","release-companion","companion-tenacity","covering-bond","mana-efficiency","frost-bonus","repair-efficiency"];
}
/// <summary>
/// Kind is compared as the literal strings Active and Passive, and Supported false requires a
/// non-blank DeferredReason. The helpers above must match this positional order.
/// </summary>
public record AbilityDefinition(string Id,string JobId,string Name,string Kind,string Effect,double Power,string Resource,int Cost,long CooldownTicks,long DurationTicks,int Range,string? RequiredTool,bool Basic,int ActionTicks,decimal MedicalCost,double SecondaryPower,bool Supported,string? DeferredReason,string Trigger);
/// <summary>
/// Per Validate, Rank runs from 1 to 3 and RequiredExperience is zero only at rank one.
/// BasicActiveId and BasicPassiveId must name abilities of the same JobId.
/// </summary>
public record JobCurriculum(string JobId,string Discipline,int Rank,string BasicActiveId,string BasicPassiveId,double RequiredExperience);
