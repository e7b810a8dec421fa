/*
 * Each test builds a fresh Kit, sends one kind of order by its command name with a target and an
 * argument string, and asserts the company or world state that follows, often after k.Run lets
 * simulated time pass. Several tests set fields by hand, such as Qualified, Phase, Valor,
 * Experience or exchange gold, to reach the situation an order needs without playing up to it.
 * Others first check that an order is refused before its condition holds. Argument strings pack
 * several values with colons, such as "food:10:2" or "palisade:timber:60".
 */
using TowerDefense.Domain;

/// <summary>One test per client job: the order as the client sends it, then its observable effect.</summary>
public class DomainJobTests
{
    [Fact]
    public void Hire()
    {
        var k = new Kit();
        var candidate = k.C.Candidates[0];
        k.Ok("hire", candidate.Id);
        // The hired troop is matched by name and career rather than by identity with the
        // candidate, and must start as a recruit; its cost comes off the 600 gold of a fresh kit.
        Assert.DoesNotContain(candidate, k.C.Candidates);
        Assert.Contains(k.C.Troops, t => t.Name == candidate.Name && t.Career == candidate.Career && t.JobId == "recruit");
        Assert.Equal(600 - candidate.Cost, k.C.Depot["gold"]);
    }

    [Fact]
    public void TrainRunsTheIntroCourseAndIssuesTheJobKit()
    {
        var k = new Kit();
        k.Ok("train", k.T(0).Id, "shield-bearer");
        Assert.Equal("training", k.T(0).Assignment);
        // Still a recruit after Run(299) but a shield-bearer after two more, so the course ends
        // between those points; finishing sets max health 180, returns the troop to idle and puts
        // a sword and shield in its hands.
        k.Run(299);
        Assert.Equal("recruit", k.T(0).JobId);
        k.Run(2);
        Assert.Equal(("shield-bearer", 180d, "idle"), (k.T(0).JobId, k.T(0).MaxHealth, k.T(0).Assignment));
        Assert.Equal(("sword", "shield"), (k.Gear(k.T(0), "main-hand").TemplateId, k.Gear(k.T(0), "off-hand").TemplateId));
    }

    [Fact]
    public void DeployAndFormationDepth()
    {
        var k = new Kit().Train((0, "shield-bearer"), (1, "archer"));
        k.Ok("deploy", k.T(0).Id, "0:0:4");
        // Deploying to a spot whose first field is 1 is refused while the formation is one rank
        // deep; after formation-depth 2 sets Ranks to 2, the same order is accepted.
        Assert.False(k.Send("deploy", k.T(1).Id, "1:0:1").Accepted);
        k.Ok("formation-depth", null, "2");
        k.Ok("deploy", k.T(1).Id, "1:0:1");
        Assert.Equal((4, 0, "defense"), (k.T(0).Cell, k.T(0).Squad, k.T(0).Assignment));
        Assert.Equal((1, 2, 2), (k.T(1).Cell, k.T(1).Squad, k.C.Formation.Ranks));
        // Deploying to "-1" takes the troop off the line: cell -1 and assignment idle.
        k.Ok("deploy", k.T(1).Id, "-1");
        Assert.Equal((-1, "idle"), (k.T(1).Cell, k.T(1).Assignment));
    }

    [Fact]
    public void StartDefenseSpawnsWavesThatTheLineFights()
    {
        // With quiet false, waves arrive: one Run brings wave 1 and its enemies, and 150 more give
        // the company kills and the shield-bearer experience.
        var k = new Kit().Train((0, "shield-bearer")).Defend(quiet: false);
        Assert.Equal("Defending", k.C.Phase);
        k.Run(1);
        Assert.Equal(1, k.C.Wave);
        Assert.NotEmpty(k.C.Enemies);
        k.Run(150);
        Assert.True(k.C.Kills > 0);
        Assert.True(k.T(0).Experience > 0);
    }

    [Fact]
    public void AdvanceAndRetreat()
    {
        var k = new Kit().Train((0, "shield-bearer")).Defend();
        // Advance is refused until Qualified is set; advancing enters zone 1 in Setup, and
        // retreating back to 0 records zone 1 as lost with the Surrendered cause.
        Assert.False(k.Send("advance").Accepted);
        k.C.Qualified = true; // stands for a cleared final assault
        k.Ok("advance");
        Assert.Equal((1, "Setup"), (k.C.Zone, k.C.Phase));
        k.Ok("retreat");
        Assert.Equal((0, "Setup"), (k.C.Zone, k.C.Phase));
        Assert.Contains(k.C.Territory.LostZones, l => l.Zone == 1 && l.Cause == TerritorySystem.Surrendered);
    }

    [Fact]
    public void RestartAfterDefeat()
    {
        var k = new Kit();
        // Restart is refused outside Defeated; afterwards generation 1 starts in Preparation at
        // zone 0 with ten living recruits whose ids carry "-generation-1-", 50 gold and a training
        // area.
        Assert.False(k.Send("restart").Accepted);
        k.C.Phase = "Defeated"; // the home was breached
        k.Ok("restart");
        Assert.Equal(("Preparation", 1, 0), (k.C.Phase, k.C.Generation, k.C.Zone));
        Assert.Equal(10, k.C.Troops.Count);
        Assert.All(k.C.Troops, t => Assert.Equal((true, "recruit", true), (t.Id.Contains("-generation-1-"), t.JobId, t.Alive)));
        Assert.Equal(50m, k.C.Depot["gold"]);
        Assert.Contains("training-area", k.C.Facilities);
    }

    [Fact]
    public void WithdrawalOrders()
    {
        var k = new Kit().Train((0, "shield-bearer"), (1, "pikeman")).Defend();
        // Two passes reach zone 2, each setting Qualified, advancing and restarting defense;
        // NextWaveTick at long.MaxValue pushes the next wave out of reach so that no fight
        // disturbs the orders.
        for (var zone = 1; zone <= 2; zone++) { k.C.Qualified = true; k.Ok("advance"); k.Ok("start-defense"); k.C.NextWaveTick = long.MaxValue; }
        k.Ok("withdrawal-mode", null, "simultaneous");
        k.Ok("fallback", null, "1:on");
        k.Ok("retreat-trigger", null, "alive:2");
        k.Ok("station", k.T(1).Id, "1");
        Assert.Equal(("Simultaneous", "alive", 2), (k.C.Withdrawal.Mode, k.C.Withdrawal.TriggerKind, k.C.Withdrawal.TriggerThreshold));
        Assert.Equal(("stationed", 1), (k.T(1).Assignment, k.C.Withdrawal.Stationed[k.T(1).Id]));
        // Retreating from zone 2 with "1" lands in zone 1, where the pikeman stationed at 1 must
        // get a line cell of 0 or more.
        k.Ok("retreat", null, "1");
        Assert.Equal(1, k.C.Zone);
        Assert.True(k.T(1).Cell >= 0, "the soldier stationed at the new front joins the line");
    }

    [Fact]
    public void BuildPauseResumeAndCancelConstruction()
    {
        var k = new Kit().Train((4, "builder"));
        var builder = k.T(4);
        k.Ok("build", builder.Id, "food-plot");
        // The build order takes its timber and gold at once, before any work is done, and puts the
        // builder on construction.
        Assert.Equal((180m, 590m, "construction"), (k.C.Depot["timber"], k.C.Depot["gold"], builder.Assignment));
        k.Run(10);
        k.Ok("pause-construction", "food-plot");
        var project = k.C.Construction.Projects.Single();
        // Pausing frees the builder, and CompletedPhaseTicks must not move during the next 10
        // runs.
        var done = project.CompletedPhaseTicks;
        k.Run(10);
        Assert.Equal(("idle", done), (builder.Assignment, project.CompletedPhaseTicks));
        // Reassigning the builder resumes the paused project; 120 more runs finish it, add the
        // facility and empty the project list.
        k.Ok("assign-construction", "food-plot", builder.Id);
        k.Run(120);
        Assert.Contains("food-plot", k.C.Facilities);
        Assert.Empty(k.C.Construction.Projects);
        k.Ok("build", builder.Id, "timber-worksite");
        k.Ok("cancel-construction", "timber-worksite");
        // Cancelling the second project leaves timber at 160, 20 below the 180 held before that
        // build order, and frees the builder.
        Assert.Equal((160m, "idle"), (k.C.Depot["timber"], builder.Assignment));
        Assert.Empty(k.C.Construction.Projects);
    }

    [Fact]
    public void AssignWorkAndProduction()
    {
        var k = new Kit().Train((0, "shield-bearer"), (4, "lumberjack"), (5, "medical-supplier")).Defend();
        k.C.Facilities.AddRange(["timber-worksite", "medical-workshop"]);
        // The lumberjack is refused food work but accepted for timber.
        Assert.False(k.Send("assign", k.T(4).Id, "food").Accepted);
        k.Ok("assign", k.T(4).Id, "timber");
        k.Ok("assign", k.T(5).Id, "medical");
        k.Run(601);
        Assert.Equal(("timber", "medical"), (k.T(4).Assignment, k.T(5).Assignment));
        // 12 timber an hour with the axe's 5% for 601 s, less one timber for each of two medical batches
        Assert.Equal(200m + 12m * 1.05m * 601 / 3600 - 2, k.C.Depot["timber"], 6);
        // A fresh kit holds 480 medical (MedicalLogistics ends at 477 after 3 are carried off), so
        // the two batches add 100.
        Assert.Equal(580m, k.C.Depot["medical"]);
    }

    [Fact]
    public void MedicalLogistics()
    {
        var k = new Kit().Train((0, "shield-bearer"), (1, "field-medic"), (4, "supply-runner"));
        var medic = k.T(1);
        k.Ok("load-medical", medic.Id, "5");
        k.Ok("unload-medical", medic.Id, "2");
        // Loading 5 and unloading 2 leaves the medic carrying 3 and the depot at 480 - 3 = 477.
        Assert.Equal((3m, 477m), (medic.CarriedMedical, k.C.Depot["medical"]));
        k.Ok("medical-refill-policy", medic.Id, """{"Enabled":true,"Threshold":5,"Load":20}""");
        k.Ok("deploy", medic.Id, "4");
        k.Defend();
        k.Run(1);
        // With 3 carried against a threshold of 5, the first Run sends the supply runner out on
        // one medical trip; 16 more bring the medic up to the policy's load of 20.
        Assert.Equal(("medical-transit", 1), (k.T(4).Assignment, k.C.MedicalLogistics.Trips.Count));
        k.Run(16);
        Assert.Equal(20m, medic.CarriedMedical);
    }

    [Fact]
    public void DepositCollectListAndBuyOnTheExchange()
    {
        var k = new Kit().Train((0, "shield-bearer"), (4, "supply-runner")).Defend();
        k.Ok("deposit", null, "food:20");
        // The deposit takes 20 food from the depot at once (300 to 280), but it reaches the
        // exchange only after the next 31 runs.
        Assert.Equal(280m, k.C.Depot["food"]);
        k.Run(31);
        Assert.Equal(20m, k.C.Exchange["food"]);
        k.Run(30);
        var food = k.C.Depot["food"];
        k.Ok("collect", null, "food:5");
        k.Run(31);
        Assert.Equal(15m, k.C.Exchange["food"]);
        // Collecting 5 leaves 15 on the exchange; the depot check is only a lower bound, just
        // under the 5 collected.
        Assert.True(k.C.Depot["food"] > food + 4.9m);
        // "food:10:2" lists 10 food at 2 gold each; buyer b pays 20, leaving 0, and the seller's
        // exchange gold rises from 0 to 19, one gold less than the price.
        k.Ok("list", null, "food:10:2");
        var listing = k.W.Market.Single();
        var b = k.Found("b");
        // The second company is put in Defending with no wave due and 20 exchange gold so that it
        // can buy the listing.
        b.Phase = "Defending"; b.NextWaveTick = long.MaxValue; b.Exchange["gold"] = 20;
        k.Ok("buy", listing.Id, c: b);
        Assert.Equal((10m, 0m, "b"), (b.Exchange["food"], b.Exchange["gold"], listing.BuyerId));
        Assert.Equal(19m, k.C.Exchange["gold"]);
    }

    [Fact]
    public void GearDepositListCancelAndBuy()
    {
        var k = new Kit().Train((0, "shield-bearer"), (4, "supply-runner")).Defend();
        var armor = k.Gear(k.T(1), "armor");
        k.Ok("unequip", k.T(1).Id, "armor");
        k.Ok("deposit-gear", armor.Id);
        k.Run(31);
        Assert.Equal("Exchange", armor.Location);
        k.Ok("list-gear", armor.Id, "10");
        k.Ok("cancel-gear-listing", k.W.EquipmentMarket.Single().Id);
        // Cancelling the first listing leaves the armor on the exchange, ready to be listed again
        // at 12.
        Assert.Equal("Exchange", armor.Location);
        k.Ok("list-gear", armor.Id, "12");
        var b = k.Found("b");
        b.Phase = "Defending"; b.NextWaveTick = long.MaxValue; b.Exchange["gold"] = 12;
        k.Ok("buy-listed-gear", k.W.EquipmentMarket.Last().Id, c: b);
        Assert.Equal(("b", "Exchange"), (armor.OwnerId, armor.Location));
        Assert.Contains(armor, b.Equipment.Items);
        Assert.DoesNotContain(armor, k.C.Equipment.Items);
        // The seller gets 11.4 of the 12 paid, the same 5% cut as the 19 of 20 on food; the armor
        // moves to b's items but stays on the exchange.
        Assert.Equal(11.4m, k.C.Exchange["gold"]);
    }

    [Fact]
    public void EquipAndUnequipAtHome()
    {
        var k = new Kit();
        var armor = k.Gear(k.T(1), "armor");
        k.Ok("unequip", k.T(1).Id, "armor");
        // At home, unequipping puts the armor in HomeDepot at once with no troop, and equip with
        // "troopId:slot" puts it straight on troop 2.
        Assert.Equal(("HomeDepot", null), (armor.Location, armor.TroopId));
        k.Ok("equip", armor.Id, $"{k.T(2).Id}:armor");
        Assert.Equal(("Troop", k.T(2).Id, "armor"), (armor.Location, armor.TroopId, armor.Slot));
    }

    /// <summary>In a field zone gear moves by runner, to an off-lane troop as well; a lane enemy that
    /// meets the runner before it arrives turns the run back with its cargo.</summary>
    [Fact]
    public void EquipByRunnerInTheField()
    {
        var k = new Kit(atHome: false).Train((0, "shield-bearer"), (4, "supply-runner")).Defend();
        var armor = k.Gear(k.T(2), "armor");
        k.Ok("unequip", k.T(2).Id, "armor");
        k.Run(61);
        Assert.Equal("HomeDepot", armor.Location);
        k.Ok("equip", armor.Id, $"{k.T(8).Id}:armor");
        // An enemy added by hand before the runner sets out; after 61 runs the interception count
        // is 1 and the armor is back home with no troop.
        k.C.Enemies.Add(EnemyBehaviorSystem.Spawn("enemy-near", new("blightling"), 1, 40f, false, ""));
        k.Run(61);
        Assert.Equal((1, "HomeDepot", null), (k.C.Transport.Interceptions, armor.Location, armor.TroopId));
        k.C.Enemies.Clear();
        k.Ok("equip", armor.Id, $"{k.T(8).Id}:armor");
        // With the lane clear, the same order sends the armor into Transit at once, and it reaches
        // troop 8's armor slot within 31 runs.
        Assert.Equal("Transit", armor.Location);
        k.Run(31);
        Assert.Equal(("Troop", k.T(8).Id, "armor"), (armor.Location, armor.TroopId, armor.Slot));
    }

    [Fact]
    public void CraftAndRepair()
    {
        var k = new Kit().Train((0, "shield-bearer"), (5, "forge-artisan")).Defend();
        k.C.Facilities.Add("workshop");
        k.Ok("craft", k.T(5).Id, "sword");
        // Crafting takes its materials at once, with timber 200 to 198, and puts the artisan on
        // crafting; the sword's quality is only checked to lie between 0 and 20.
        Assert.Equal((198m, 78m, "crafting"), (k.C.Depot["timber"], k.C.Depot["iron"], k.T(5).Assignment));
        k.Run(601);
        var sword = k.C.Equipment.Items.Single(i => i.TemplateId == "sword" && i.Location == "HomeDepot");
        Assert.InRange(sword.Quality, 0, 20);
        sword.Durability = 55; // worn by use
        var gold = k.C.Depot["gold"];
        k.Ok("repair", sword.Id);
        // Repair costs 5 gold and moves the sword to Repair; within 61 runs it is home at
        // durability 100.
        Assert.Equal(("Repair", gold - 5), (sword.Location, k.C.Depot["gold"]));
        k.Run(61);
        Assert.Equal(("HomeDepot", 100d), (sword.Location, sword.Durability));
    }

    [Fact]
    public void BuyAndCollectGear()
    {
        var k = new Kit().Train((0, "shield-bearer"), (4, "supply-runner")).Defend();
        k.C.Exchange["gold"] = 20; // deposited earlier
        k.Ok("buy-gear", null, "bow");
        var bow = k.C.Equipment.Items.Single(i => i.TemplateId == "bow");
        // The bow costs 12 of the 20 exchange gold, leaving 8, and waits on the exchange until
        // collect-gear brings it home within 31 runs.
        Assert.Equal(("Exchange", 8m), (bow.Location, k.C.Exchange["gold"]));
        k.Ok("collect-gear", bow.Id);
        k.Run(31);
        Assert.Equal("HomeDepot", bow.Location);
    }

    [Fact]
    public void TrainEquipAndOrderAnAbility()
    {
        var k = new Kit().Train((0, "shield-bearer"), (1, "shield-bearer")).Defend();
        k.Ok("train-ability", k.T(1).Id, "shield-check");
        Assert.Equal(585m, k.C.Depot["gold"]);
        // The Run count is the course length in ticks divided by 10, plus one; the same conversion
        // is used for the promotion course below.
        k.Run(ProgressionSystem.AbilityCourseTicks / 10 + 1);
        Assert.Contains("shield-check", k.T(1).Abilities.Known);
        k.Ok("equip-ability", k.T(1).Id, "shield-check");
        Assert.Contains("shield-check", k.T(1).Abilities.Active);
        k.Ok("ability-order", k.T(1).Id, """{"AbilityId":"shield-check","Enabled":false,"Priority":10,"Trigger":"always","Target":"strongest"}""");
        var order = k.T(1).Abilities.Orders["shield-check"];
        // Each field of the JSON order is read back from the troop's order for that ability.
        Assert.Equal((false, 10, "always", "strongest"), (order.Enabled, order.Priority, order.Trigger, order.Target));
    }

    [Fact]
    public void PromoteCancelAndConfirmPromotion()
    {
        var k = new Kit().Train((0, "shield-bearer"), (1, "shield-bearer")).Defend();
        var t = k.T(1);
        t.Experience = 250; // earned in combat
        k.Ok("promote", t.Id, "sentinel");
        Assert.Equal(("promotion", "sentinel", "training"), (t.Progression.Course!.Kind, t.Progression.Course.TargetId, t.Assignment));
        k.Run(60);
        k.Ok("cancel-instruction", t.Id);
        Assert.Null(t.Progression.Course);
        Assert.Equal("idle", t.Assignment);
        k.Ok("promote", t.Id, "sentinel");
        var remaining = t.Progression.Course!.CompletesTick - k.W.ElapsedTicks;
        // A fresh course would not pass this bound, so a lower remaining time shows the cancelled
        // course resumed.
        Assert.True(remaining < 18000, "the cancelled course resumes with its remaining time");
        k.Run(remaining / 10 + 1);
        Assert.Equal("sentinel", t.Progression.PendingPromotionJobId);
        // A finished promotion only waits as pending; confirming it sets the job to sentinel with
        // max health 195.
        k.Ok("confirm-promotion", t.Id);
        Assert.Equal(("sentinel", 195d), (t.JobId, t.MaxHealth));
    }

    [Fact]
    public void Companions()
    {
        var k = new Kit().Train((0, "shield-bearer"), (1, "handler")).Defend();
        k.Ok("buy-companion", null, "war-boar");
        var boar = k.C.Troops.Single(t => t.Kind == "Companion");
        // A bought companion arrives as a troop of kind Companion in kennel delivery, idle after
        // 61 runs; bonding takes 301 runs and holding training 601 before it can be deployed to
        // cell 5.
        Assert.Equal(("kennel-delivery", 530m), (boar.Assignment, k.C.Depot["gold"]));
        k.Run(61);
        Assert.Equal("idle", boar.Assignment);
        k.Ok("bond-companion", k.T(1).Id, boar.Id);
        k.Run(301);
        Assert.True(boar.Bonded);
        k.Ok("train-companion", boar.Id);
        k.Run(601);
        Assert.True(boar.HoldingTrained);
        k.Ok("deploy", boar.Id, "5");
        Assert.Equal(5, boar.Cell);
    }

    [Fact]
    public void EnrollReplaceCancelAndDonate()
    {
        var k = new Kit().Train((0, "shield-bearer"), (1, "shield-bearer"), (2, "pikeman")).Defend();
        var (food, gold) = (k.C.Depot["food"], k.C.Depot["gold"]);
        k.Ok("enroll", k.T(1).Id, "standard");
        // Enrolling costs 5 food and 5 gold; replacing moves the single tour to troop 2, and
        // cancelling empties the tours and refunds both.
        Assert.Equal((food - 5, gold - 5), (k.C.Depot["food"], k.C.Depot["gold"]));
        k.Ok("replace-enrollment", k.T(1).Id, k.T(2).Id);
        Assert.Equal(k.T(2).Id, k.C.National.Tours.Single().TroopId);
        k.Ok("cancel-enrollment", k.T(2).Id);
        Assert.Empty(k.C.National.Tours);
        Assert.Equal((food, gold), (k.C.Depot["food"], k.C.Depot["gold"]));
        k.Ok("donate", null, "palisade:timber:60");
        Assert.Equal(140m, k.C.Depot["timber"]);
        // Donating 60 timber leaves 200 - 60 = 140, and the palisade of national event 0 shows 60
        // timber funded.
        Assert.Equal(60m, NationalSystem.Funded(NationalSystem.EventState(k.W, 0), "palisade", "timber"));
    }

    [Fact]
    public void BuyValor()
    {
        var k = new Kit();
        k.C.Valor = 5; // earned on tours and final stands
        k.Ok("buy-valor", null, "production-lore");
        Assert.Equal((1, 1), (k.C.Valor, ValorSystem.Level(k.C, "production-lore")));
        // Buying the first level leaves 1 of the 5 valor, and the same purchase is then refused.
        Assert.False(k.Send("buy-valor", null, "production-lore").Accepted);
    }

    [Fact]
    public void CommitEvacuationAndSendConvoy()
    {
        var k = new Kit().Train((0, "shield-bearer")).Defend();
        // Collapse returns null when it accepts; its only destination is then committed to.
        Assert.Null(EvacuationSystem.Collapse(k.W, ["The Verdant Reach"])); // the server's /collapse
        var destination = k.W.Nation.Collapse!.Destinations.Single();
        k.Ok("commit-evacuation", null, destination);
        Assert.True(k.C.Evacuation.Committed);
        k.Ok("send-evacuation-convoy", "auto", "auto");
        Assert.Single(k.C.Evacuation.Convoys);
        k.Run(901);
        // After 901 runs the convoy has relocated the company: allegiance is the destination, the
        // phase is Setup and at least ten troops are alive.
        Assert.Equal((true, destination, "Setup"), (k.C.Evacuation.Relocated, k.C.Allegiance, k.C.Phase));
        Assert.True(k.C.Troops.Count(t => t.Alive) >= 10);
    }

    [Fact]
    public void AcknowledgeReport()
    {
        var k = new Kit();
        var through = k.C.Report.LastSequence;
        Assert.True(ReportSystem.Build(k.C, k.W.ElapsedTicks, null).Unacknowledged > 0);
        k.Ok("acknowledge-report", null, through.ToString());
        var report = ReportSystem.Build(k.C, k.W.ElapsedTicks, null);
        // Acknowledging through the last sequence leaves no unacknowledged entries and records
        // that sequence as ThroughSequence.
        Assert.Equal((true, 0L, through), (report.EverAcknowledged, report.Unacknowledged, report.ThroughSequence));
    }
}
