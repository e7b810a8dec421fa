using System.Text.Json;
using System.Text.Json.Nodes;
using TowerDefense.Content;
using TowerDefense.Domain;

/// <summary>Rules the jobs rest on: founding, revisions and receipts, refusals, reports, economy, rolls.</summary>
public class DomainRuleTests
{
    [Fact]
    public void FoundedCompanyPreparesWithItsTrainingArea()
    {
        var k = new Kit(atHome: false);
        // Like restart and relocation, founding leaves the company in Preparation with a training area.
        Assert.Equal(("Preparation", true), (k.C.Phase, k.C.Facilities.Contains("training-area")));
        k.Train((0, "shield-bearer")).Defend();
        Assert.Equal("Defending", k.C.Phase);
    }

    /// <summary>
    /// With no revision given, the command carries the current revision, so it is fresh.
    /// </summary>
    static GameCommand Hire(CompanyState c, string id = "hire-1", long? revision = null) =>
        new(id, revision ?? c.Revision, "hire", c.Candidates[0].Id);

    [Fact]
    public void StaleRevisionIsRefusedAndRecorded()
    {
        var k = new Kit();
        var stale = Hire(k.C, revision: k.C.Revision - 1);
        var first = GameSimulation.Execute(k.W, k.C.Id, stale);
        // The refusal reports the company's current revision.
        Assert.Equal((false, k.C.Revision), (first.Accepted, first.Revision));
        Assert.Equal(10, k.C.Troops.Count);
        // Refusals are recorded too, so the same stale command gets back the very same receipt.
        Assert.Same(first, GameSimulation.Execute(k.W, k.C.Id, stale));
        Assert.True(GameSimulation.Execute(k.W, k.C.Id, Hire(k.C, "hire-2")).Accepted);
    }

    [Fact]
    public void ReplayedCommandReturnsTheFirstReceiptWithoutApplyingAgain()
    {
        var k = new Kit();
        var hire = Hire(k.C);
        var first = GameSimulation.Execute(k.W, k.C.Id, hire);
        Assert.True(first.Accepted);
        k.Run(600); // the company moves on: candidates refill, revision grows
        var again = GameSimulation.Execute(k.W, k.C.Id, hire);
        // 575 is 600 minus one hire, so the replay applied nothing.
        Assert.Equal(first, again);
        Assert.Equal(11, k.C.Troops.Count);
        Assert.Equal(575m, k.C.Depot["gold"]);
    }

    [Fact]
    public void ReusedIdWithAnotherPayloadIsRefusedWithoutChange()
    {
        var k = new Kit();
        Assert.True(GameSimulation.Execute(k.W, k.C.Id, Hire(k.C)).Accepted);
        var revision = k.C.Revision;
        // Same id but a different payload, because Candidates[0] is now the next candidate.
        var reused = GameSimulation.Execute(k.W, k.C.Id, Hire(k.C)); // same id, next candidate
        Assert.Equal((false, revision, 11, 575m), (reused.Accepted, k.C.Revision, k.C.Troops.Count, k.C.Depot["gold"]));
    }

    [Theory]
    [InlineData(false, "bogus", null, null)]
    [InlineData(false, "hire", "candidate-none", null)]
    [InlineData(false, "train", "a-troop-1", "no-such-job")]
    [InlineData(false, "train", "a-troop-1", "farmer")]
    [InlineData(false, "train", "a-troop-1", "sentinel")]
    [InlineData(false, "deploy", "a-troop-1", "1")]
    [InlineData(false, "start-defense", null, null)]
    [InlineData(false, "deposit", null, "food:10")]
    [InlineData(false, "build", null, "food-plot")]
    [InlineData(false, "promote", "a-troop-1", "sentinel")]
    [InlineData(false, "formation-depth", null, "3")]
    [InlineData(false, "enroll", "a-troop-1", null)]
    [InlineData(false, "buy-valor", null, "production-lore")]
    [InlineData(false, "buy-companion", null, "dragon")]
    [InlineData(false, "commit-evacuation", null, "anywhere")]
    [InlineData(false, "acknowledge-report", null, "999")]
    [InlineData(true, "start-defense", null, null)]
    [InlineData(true, "advance", null, null)]
    [InlineData(true, "retreat", null, null)]
    [InlineData(true, "deploy", "a-troop-1", "0:1:0")]
    [InlineData(true, "deposit", null, "iron:20")]
    [InlineData(true, "deposit", null, "food:0")]
    [InlineData(true, "collect", null, "food:1")]
    [InlineData(true, "list", null, "gold:1:1")]
    [InlineData(true, "list", null, "food:1:1")]
    [InlineData(true, "buy-gear", null, "sword")]
    [InlineData(true, "buy-gear", null, "starter-weapon")]
    [InlineData(true, "craft", "a-troop-5", "sword")]
    [InlineData(true, "enroll", "a-troop-2", null)]
    [InlineData(true, "donate", null, "reserve:timber:1")]
    [InlineData(true, "station", "a-troop-1", "1")]
    public void RefusedOrdersLeaveTheCompanyUntouched(bool defending, string type, string? target, string? value)
    {
        var k = new Kit();
        if (defending) k.Train((0, "shield-bearer"), (4, "supply-runner")).Defend();
        // Snapshot drops the receipt fields, since a refusal still writes a receipt.
        var before = Snapshot(k.C);
        var result = k.Send(type, target, value);
        Assert.False(result.Accepted);
        // Every refusal must explain itself.
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
        Assert.Equal(before, Snapshot(k.C));
    }

    [Fact]
    public void OnlyTheNewestReceiptsAreKept()
    {
        var k = new Kit();
        var hire = Hire(k.C, "old");
        Assert.True(GameSimulation.Execute(k.W, k.C.Id, hire).Accepted);
        // Fills the receipt store with refusals until the "old" receipt is pushed out.
        for (var n = 0; n < GameSimulation.RetainedCommandReceipts; n++) k.Send("bogus");
        var latest = k.C.CommandReceiptOrder[^1];
        Assert.Equal(GameSimulation.RetainedCommandReceipts, k.C.CommandResults.Count);
        // The newest retained command replays to its stored receipt object.
        Assert.Same(k.C.CommandResults[latest], GameSimulation.Execute(k.W, k.C.Id, k.C.AcceptedCommandPayloads[latest]));
        var replay = GameSimulation.Execute(k.W, k.C.Id, hire); // pruned, so checked anew: now stale
        Assert.Equal((false, 11), (replay.Accepted, k.C.Troops.Count));
        Assert.StartsWith("State changed", replay.Message);
    }

    static string Snapshot(CompanyState c)
    {
        var node = JsonSerializer.SerializeToNode(c)!.AsObject();
        // Removed because refused orders record receipts, while the test checks everything else.
        foreach (var receipts in new[] { "CommandResults", "AcceptedCommandPayloads", "CommandReceiptOrder" }) node.Remove(receipts);
        return node.ToJsonString();
    }

    [Fact]
    public void AcknowledgingWithAStaleRevisionLeavesLaterEventsUnread()
    {
        var k = new Kit().Train((0, "shield-bearer"));
        var seen = (Revision: k.C.Revision, Through: k.C.Report.LastSequence);
        k.Ok("hire", k.C.Candidates[0].Id); // logged while the report is open
        // Accepted even though its revision predates the hire. It acknowledges only up to the
        // sequence that was seen.
        var ack = GameSimulation.Execute(k.W, k.C.Id, new("ack", seen.Revision, "acknowledge-report", null, seen.Through.ToString()));
        Assert.True(ack.Accepted, ack.Message);
        var report = ReportSystem.Build(k.C, k.W.ElapsedTicks, null);
        Assert.Equal((1L, seen.Through), (report.Unacknowledged, k.C.Report.AcknowledgedSequence));
        var info = Assert.Single(report.Groups);
        Assert.Equal((EventCategory.Info, 1L), (info.Category, info.Count));
        Assert.StartsWith("Hired ", Assert.Single(info.Lines).Message);
        Assert.False(k.Send("acknowledge-report", null, seen.Through.ToString()).Accepted);
    }

    [Fact]
    public void ReportGroupsUnreadEventsByCategory()
    {
        var k = new Kit();
        k.Ok("acknowledge-report", null, k.C.Report.LastSequence.ToString());
        k.Ok("train", k.T(0).Id, "archer");
        k.Run(301);
        var report = ReportSystem.Build(k.C, k.W.ElapsedTicks, null);
        // Groups come out with Completion before Info.
        Assert.Equal([EventCategory.Completion, EventCategory.Info], report.Groups.Select(g => g.Category));
        Assert.All(report.Groups, g => Assert.Equal(g.Count, g.Lines.Count));
        Assert.Equal(report.Groups.Sum(g => g.Count), report.Unacknowledged);
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    public void GatherersNeedTheirWorksiteAndTool(bool worksite, bool tool, bool produces)
    {
        var k = new Kit().Train((0, "shield-bearer"), (4, "miner"));
        if (worksite) k.C.Facilities.Add("iron-worksite");
        if (!tool) k.Ok("unequip", k.T(4).Id, "main-hand");
        k.Defend().Ok("assign", k.T(4).Id, "iron");
        k.Run(600);
        // Iron starts at 80 and rises only with both the worksite and the tool.
        Assert.Equal(produces, k.C.Depot["iron"] > 80m);
    }

    [Fact]
    public void UpkeepIsChargedOnlyOnceDefenseStarts()
    {
        var k = new Kit().Train((0, "shield-bearer"));
        k.Run(600);
        // No upkeep is charged in Preparation, so the 600 gold and 300 food stand after 600 steps.
        Assert.Equal((600m, 300m), (k.C.Depot["gold"], k.C.Depot["food"]));
        k.Defend();
        k.Run(360);
        var jobs = k.C.Troops.Select(t => GameContent.Jobs.GetValueOrDefault(t.JobId)).ToList();
        // 360 one-second steps are a tenth of an hour, so hourly upkeep is divided by 10. A job
        // missing from the catalogue counts as 1 per hour.
        Assert.Equal(600m - jobs.Sum(j => j?.GoldPerHour ?? 1m) / 10, k.C.Depot["gold"], 6);
        Assert.Equal(300m - jobs.Sum(j => j?.FoodPerHour ?? 1m) / 10, k.C.Depot["food"], 6);
    }

    [Fact]
    public void EquipmentRollsAreFixedPerItemAndWithinBounds()
    {
        foreach (var (template, skill) in new[] { ("sword", 0d), ("leather-armor", 150d), ("smith-tools", 900d) })
            for (var n = 0; n < 300; n++)
            {
                var id = $"gear-{n}";
                var (quality, affixes) = EquipmentRolls.Roll(id, template, skill, .5);
                // The same id gives the same roll, so the result depends only on its inputs.
                var again = EquipmentRolls.Roll(id, template, skill, .5);
                Assert.Equal(quality, again.Quality);
                Assert.True(EquipmentAffix.Same(affixes, again.Affixes));
                // The upper bound is the quality roll maximum plus a skill bonus that is capped at
                // MaxSkillQuality.
                Assert.InRange(quality, 0, EquipmentContent.QualityRollMax + Math.Min(EquipmentContent.MaxSkillQuality, (int)skill / EquipmentContent.SkillPerQuality));
                Assert.InRange(affixes.Count, 0, EquipmentContent.MaxAffixes);
                Assert.Equal(affixes.Count, affixes.Select(a => a.Id).Distinct().Count());
                Assert.All(affixes, a => Assert.InRange(a.Value, EquipmentContent.Affixes[a.Id].Min, EquipmentContent.Affixes[a.Id].Max));
                Assert.All(affixes, a => Assert.Contains(template, EquipmentContent.Affixes[a.Id].Templates));
            }
        // Different ids at zero skill must give more than five distinct qualities, so rolls vary
        // by item.
        Assert.True(Enumerable.Range(0, 50).Select(n => EquipmentRolls.Roll($"gear-{n}", "sword", 0, 0).Quality).Distinct().Count() > 5);
    }
}
