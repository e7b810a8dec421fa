using TowerDefense.Domain;

/// <summary>World, company and command plumbing shared by the domain tests; every order goes through
/// GameSimulation.Execute and time through GameSimulation.Advance, as the server joins them.</summary>
sealed class Kit
{
    public readonly WorldState W = GameSimulation.CreateWorld();
    public readonly CompanyState C;
    int next;

    public Kit(bool atHome = true) => C = Found("a", atHome);

    /// <summary>Founds a company. A new company holds zone 1; atHome puts it at the home zone, where
    /// restart and relocation found one, for the jobs that only run at home.</summary>
    public CompanyState Found(string id, bool atHome = true)
    {
        var c = GameSimulation.CreateCompany(W, id, "Company " + id);
        if (atHome) { c.Zone = 0; c.Wave = 0; c.ClearedZones.Clear(); }
        return c;
    }

    public TroopState T(int i) => C.Troops[i];

    public CommandResult Send(string type, string? target = null, string? value = null, CompanyState? c = null)
    {
        c ??= C;
        return GameSimulation.Execute(W, c.Id, new GameCommand($"cmd-{++next}", c.Revision, type, target, value));
    }

    public CommandResult Ok(string type, string? target = null, string? value = null, CompanyState? c = null)
    {
        var r = Send(type, target, value, c);
        Assert.True(r.Accepted, $"{type}: {r.Message}");
        return r;
    }

    public void Run(double seconds) => GameSimulation.Advance(W, TimeSpan.FromSeconds(seconds));

    /// <summary>Sends the free introductory course for each (troop index, job) and waits it out.</summary>
    public Kit Train(params (int Troop, string Job)[] courses)
    {
        foreach (var (i, job) in courses) Ok("train", T(i).Id, job);
        Run(GameSimulation.IntroTrainingTicks / 10 + 1);
        foreach (var (i, job) in courses) Assert.Equal(job, T(i).JobId);
        return this;
    }

    /// <summary>Deploys troop 0 (trained military) and starts defense; quiet holds back waves.</summary>
    public Kit Defend(bool quiet = true)
    {
        Ok("deploy", T(0).Id, "1");
        Ok("start-defense");
        if (quiet) C.NextWaveTick = long.MaxValue;
        return this;
    }

    public EquipmentItem Gear(TroopState t, string slot) =>
        C.Equipment.Items.Single(i => i.Location == "Troop" && i.TroopId == t.Id && i.Slot == slot);
}
