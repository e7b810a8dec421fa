/*
 * Runs the fall of the home nation (w.Nation) and the evacuation of its companies. Collapse founds
 * the destination nations and sets a deadline on the world clock. Commit and SendConvoy then move
 * people, cargo and stored gear off the camp into timed convoys. Tick takes one company at a time:
 * it lands due convoys, relocates the company on the first arrival and settles the deadline once.
 * On that first arrival Establish splits the company: the original CompanyState becomes the new
 * home, and a separate old-camp CompanyState in Evacuation.OldCamp keeps the lane, its enemies and
 * its depot, so later convoys leave from there. Random losses come from Roll, a hash of ids, so a
 * given convoy and troop always get the same outcome.
 */
using System.Globalization;
using TowerDefense.Content;

namespace TowerDefense.Domain;

// When a nation falls, its companies may commit to evacuate to one of the newly
// founded destination nations: convoys carry personnel, goods and stored gear
// from the old camp before a world-clock deadline; whatever remains is lost.
public static class EvacuationSystem
{
    /// <summary>
    /// Resource keys accepted in convoy cargo tokens, and the keys of the zero-filled depot and
    /// exchange dictionaries built in Establish.
    /// </summary>
    static readonly string[] Resources = ["food", "gold", "timber", "iron", "medical"];
    /// <summary>
    /// Ineligible lets a troop join a convoy only when its current assignment is one of these; any
    /// other assignment counts as busy.
    /// </summary>
    static readonly string[] ConvoyAssignments = ["idle", "defense", "food", "timber", "iron", "recovery"];
    /// <summary>
    /// These two strings are the cmd.Type values that Handles accepts and Execute dispatches on.
    /// </summary>
    public const string CommitCommand = "commit-evacuation";
    public const string ConvoyCommand = "send-evacuation-convoy";
    /// <summary>
    /// Equipment item Location values: OldCamp marks gear left behind after relocation, and
    /// Evacuating marks gear riding in a convoy until Arrive moves it to HomeDepot or Lost.
    /// </summary>
    public const string OldCampLocation = "OldCamp";
    public const string EvacuatingLocation = "Evacuating";
    public const string OldCampSuffix = ":old-camp";
    /// <summary>
    /// Values written to Evacuation.OldCampOutcome by CloseOldCamp and Establish; Emptied also
    /// decides which category the closing log entry gets.
    /// </summary>
    public const string Emptied = "emptied";
    public const string OverrunOutcome = "overrun";
    public const string DeadlineOutcome = "deadline";
    /// <summary>
    /// Values returned by Status. Evacuating doubles as the assignment of troops aboard a convoy,
    /// and Fallen as the assignment of troops lost in the army withdrawal.
    /// </summary>
    public const string Standing = "standing";
    public const string Evacuating = "evacuating";
    public const string Fallen = "fallen";

    /// <summary>
    /// Lets the caller route only the two evacuation commands here; Execute rejects any other type.
    /// </summary>
    public static bool Handles(string type) => type == CommitCommand || type == ConvoyCommand;

    /// <summary>
    /// A company with an empty allegiance, or with an id that matches no secondary nation, counts
    /// as a member of the home nation. The fallback keeps every company attached to some nation.
    /// </summary>
    public static NationState NationOf(WorldState w, CompanyState c) =>
        c.Allegiance.Length == 0 || c.Allegiance == w.Nation.Id
            ? w.Nation
            : w.Nations.GetValueOrDefault(c.Allegiance) ?? w.Nation;

    /// <summary>
    /// Returns null when the id matches neither the home nation nor a key in w.Nations; Commit and
    /// the destination picks rely on that null.
    /// </summary>
    public static NationState? FindNation(WorldState w, string id) =>
        id == w.Nation.Id ? w.Nation : w.Nations.GetValueOrDefault(id);

    /// <summary>
    /// The home nation comes first, then the others in ordinal id order, so listings and
    /// PublicNations are in a stable order.
    /// </summary>
    public static IEnumerable<NationState> AllNations(WorldState w) =>
        new[] { w.Nation }.Concat(w.Nations.Values.OrderBy(n => n.Id, StringComparer.Ordinal));

    // standing / evacuating / fallen, derived.
    public static string Status(NationState n, long tick) =>
        n.Collapse == null ? Standing
        : tick >= n.Collapse.DeadlineTick ? Fallen
        : Evacuating;

    /// <summary>
    /// True only while the home nation's collapse deadline has not yet passed and the company still
    /// belongs to the home nation. Establish moves a relocated company's allegiance away, so this
    /// turns false for it after the first convoy lands.
    /// </summary>
    public static bool InFallingNation(WorldState w, CompanyState c) =>
        w.Nation.Collapse is { } col && w.ElapsedTicks < col.DeadlineTick
        && NationOf(w, c) == w.Nation;

    // Ordinary per-player oversight (spawns, advancing, defence commands) yields
    // while the old lane is being evacuated; destination holding is untouched.
    public static bool SpawnsStopped(CompanyState c) =>
        c.Evacuation.Committed && !c.Evacuation.Relocated;

    // The company left behind at the old camp carries this id suffix.
    public static bool IsOldCamp(CompanyState c) => c.Id.EndsWith(OldCampSuffix, StringComparison.Ordinal);

    /// <summary>
    /// Without a collapse this returns the first stage. Otherwise the remaining ticks to the
    /// deadline pick the stage, clamped at 0 so a passed deadline asks for the zero-tick stage
    /// rather than a negative count.
    /// </summary>
    public static EvacuationStage Stage(WorldState w)
    {
        var col = w.Nation.Collapse;
        return col == null
            ? EvacuationContent.Stages[0]
            : EvacuationContent.StageFor(Math.Max(0, col.DeadlineTick - w.ElapsedTicks));
    }

    // A newly founded company joins the most central settlement left standing.
    public static void OnFounded(WorldState w, CompanyState c)
    {
        // Before any collapse a new company keeps its default allegiance and evacuation flags.
        var col = w.Nation.Collapse;
        if (col == null) return;
        // Takes the first listed destination that has not itself collapsed. If every destination
        // has collapsed, the allegiance is left as it was.
        var pick = col.Destinations.Select(id => FindNation(w, id)).FirstOrDefault(n => n is { Collapse: null });
        if (pick != null) c.Allegiance = pick.Id;
        // With this flag set, Tick never runs SettleDeadline for the company and AtRisk reports
        // zeros for it.
        c.Evacuation.DeadlineSettled = true; // founded after the collapse: nothing to settle
    }

    // Resolution of the nation fall: refugee destinations, sector collapse,
    // live exchange and stale-listing handling, national events closed.
    public static string? Collapse(WorldState w, IReadOnlyList<string>? destinationNames = null)
    {
        // Returns an error message or null on success; a second call after a collapse changes
        // nothing.
        var nation = w.Nation;
        if (nation.Collapse != null) return "The nation has already fallen.";
        // With no names given, a single destination named from the first content entry is founded.
        var names = destinationNames is { Count: > 0 } ? destinationNames : [EvacuationContent.DestinationNames[0]];
        // The duplicate check ignores case, so "North" and "north" are rejected together. Slugs
        // can still collide after punctuation is stripped, and the loop below handles that.
        if (names.Any(string.IsNullOrWhiteSpace) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
            return "Destination names must be distinct and non-empty.";

        // Depths of the home nation's companies that are not defeated, sorted ascending; their
        // count becomes SurvivingCompanies.
        var depths = w.Companies.Values
            .Where(c => NationOf(w, c) == nation && c.Phase != "Defeated")
            .Select(EstablishedDepth).OrderBy(d => d).ToList();
        // Lower median: for sorted depths [2, 5, 7, 9] the index is (4 - 1) / 2 = 1, giving 5, and
        // for [3, 4, 8] the index is 1, giving 4. With no survivors it is 0.
        var median = depths.Count == 0 ? 0 : depths[(depths.Count - 1) / 2];
        // The new nations' frontier is the floored fraction of the median depth, kept between the
        // content minimum and GameContent.MaxZone, so a nation with no survivors still gets the
        // minimum.
        var frontier = Math.Clamp((int)Math.Floor(median * EvacuationContent.DestinationDepthFraction), EvacuationContent.MinimumDestinationFrontier, GameContent.MaxZone);

        var ids = new List<string>();
        foreach (var name in names)
        {
            // A slug that equals the home id or an existing nation key gets "-new" appended until
            // it is unique, e.g. "haven" becomes "haven-new" and then "haven-new-new".
            var id = Slug(name);
            while (id == nation.Id || w.Nations.ContainsKey(id)) id += "-new";
            w.Nations[id] = new NationState
            {
                Id = id,
                Name = name.Trim(),
                Frontier = frontier,
                NextBattleTick = long.MaxValue
            };
            ids.Add(id);
        }
        // The deadline is fixed here from the collapse tick. Status, Stage, InFallingNation and
        // the convoy timing checks all derive from these two ticks.
        nation.Collapse = new NationCollapseState
        {
            CollapsedTick = w.ElapsedTicks,
            DeadlineTick = w.ElapsedTicks + EvacuationContent.EvacuationTicks,
            Destinations = ids,
            SurvivingDepth = median,
            SurvivingCompanies = depths.Count
        };
        // Unsettled sectors of the home nation's current battle are marked Defeated, so they take
        // no further part in resolving it.
        if (nation.Battle is { } battle)
            foreach (var sector in battle.Sectors.Where(s => !s.Settled))
                sector.Combat.Phase = "Defeated"; // removed from ongoing battle resolution
        // The open events are copied to an array first, so closing them through NationalSystem
        // does not change the sequence being looped over.
        foreach (var @event in nation.Events.Where(e => e.Status == "open").ToArray())
            NationalSystem.OnEventWithoutBattle(w, @event.Number);
        // Unsold resource listings of home-nation sellers go back into the seller's exchange
        // holdings, where they must be collected physically or are lost at the deadline.
        foreach (var listing in w.Market.Where(l => l.BuyerId == null).ToArray())
            if (w.Companies.TryGetValue(listing.SellerId, out var seller) && NationOf(w, seller) == nation)
            {
                // Adds the listed amount to whatever the seller already holds at the exchange; a
                // missing key counts as 0.
                seller.Exchange[listing.Resource] = seller.Exchange.GetValueOrDefault(listing.Resource) + listing.Amount;
                w.Market.Remove(listing);
                seller.Revision++;
            }
        // Open gear offers are cancelled rather than removed, and the listed item moves from
        // Market back to the seller's Exchange location.
        foreach (var offer in w.EquipmentMarket.Where(l => l.BuyerId == null && !l.Cancelled).ToArray())
            if (w.Companies.TryGetValue(offer.SellerId, out var seller) && NationOf(w, seller) == nation)
            {
                offer.Cancelled = true;
                if (seller.Equipment.Items.FirstOrDefault(i => i.Id == offer.ItemId && i.Location == "Market") is { } item)
                    item.Location = "Exchange";
                seller.Revision++;
            }
        var destinationList = string.Join(" or ", ids.Select(id => w.Nations[id].Name));
        // Visits the home nation's companies in ordinal id order, so enrollment cancellations and
        // log entries are produced in the same order on every run.
        foreach (var c in w.Companies.Values.Where(c => NationOf(w, c) == nation).OrderBy(c => c.Id, StringComparer.Ordinal))
        {
            // Pending national-service enrollments are cancelled.
            foreach (var record in c.National.Tours.Where(r => r.Status is "enrolled" or "traveling").ToArray())
                NationalSystem.Execute(w, c, new("national-collapse", c.Revision, "cancel-enrollment", record.TroopId, null));
            // The cancellation commands above are built with the revision current at that time;
            // the company's revision is bumped only after them.
            c.Revision++;
            EventLog.Log(w, c,
                $"{nation.Name} has fallen. Evacuate to {destinationList} within " +
                $"{Duration(EvacuationContent.EvacuationTicks)} of world time: commit manually, then " +
                "send convoys. Exchange holdings must be collected physically; whatever remains at the deadline is lost.",
                "National", "nation");
        }
        // Null signals success, matching the error-or-null convention of the other commands here.
        return null;
    }

    // The company's own depth (0-based, matching Zone numbering); used by the
    // median-of-survivors frontier rule.
    public static int EstablishedDepth(CompanyState c) => Math.Max(0, c.Zone);

    // -- Inbound constraints while collapsing --
    // Returns a rejection, or null when the command may proceed.
    public static string? Rejects(WorldState w, CompanyState c, GameCommand cmd)
    {
        // With no collapse and an empty allegiance, nothing is restricted, so ordinary play costs
        // no further checks.
        if (w.Nation.Collapse == null && c.Allegiance.Length == 0) return null;
        var falling = InFallingNation(w, c);
        // A company that has relocated but whose deadline is not yet settled still has holdings at
        // the fallen exchange. After settlement this is false and the restrictions lift.
        var relocated = c.Evacuation.Relocated && !c.Evacuation.DeadlineSettled;
        switch (cmd.Type)
        {
            // National service and donations are refused whenever the company belongs to another
            // nation, and also for everyone once the home nation has collapsed.
            case "enroll" or "donate" or "replace-enrollment":
                // Service and donations address a company's current nation;
                // after reallocation the destination has none.
                if (NationOf(w, c) != w.Nation || w.Nation.Collapse != null)
                    return "No national events are scheduled for your nation in this version.";
                break;
            // New exchange or market business is blocked both for companies still in the falling
            // nation and for relocated ones until their deadline settles.
            case "deposit" or "list" or "buy" or "deposit-gear" or "list-gear" or "buy-listed-gear" or "buy-gear":
                if (falling || relocated)
                    return "The fallen nation's exchange and market accept no new business; collect holdings physically before the deadline.";
                break;
            // Collecting is allowed before relocation, but afterwards exchange holdings can leave
            // only as convoy cargo, which SendConvoy draws from c.Exchange.
            case "collect" or "collect-gear":
                if (relocated)
                    return "Headquarters has moved: holdings at the fallen nation's exchange can only leave in an evacuation convoy from the old camp.";
                break;
            // Advancing is blocked between commitment and relocation, the same window in which
            // SpawnsStopped holds.
            case "advance":
                if (SpawnsStopped(c))
                    return "The old lane is being evacuated and cannot advance.";
                break;
        }
        return null;
    }

    /// <summary>
    /// Commit takes the destination id from cmd.Value. SendConvoy takes the personnel list from
    /// TargetId and the cargo list from Value.
    /// </summary>
    public static string? Execute(WorldState w, CompanyState c, GameCommand cmd) => cmd.Type switch
    {
        CommitCommand => Commit(w, c, cmd.Value),
        ConvoyCommand => SendConvoy(w, c, cmd.TargetId, cmd.Value),
        _ => "Unknown evacuation order."
    };

    static string? Commit(WorldState w, CompanyState c, string? destinationId)
    {
        // This rejects companies of other nations and also calls after the deadline, since
        // InFallingNation turns false once the deadline tick is reached.
        if (!InFallingNation(w, c)) return "Your nation is not falling; there is nothing to evacuate.";
        var col = w.Nation.Collapse!;
        if (c.Evacuation.Committed) return "This company is already committed to evacuation.";
        if (c.Phase == "Defeated") return "Restart the defeated company before committing it to evacuation.";
        var destination = FindNation(w, destinationId ?? "");
        // The destination must be one of the collapse's listed nations and must not have collapsed
        // itself. A null or unknown id falls to the same message, which lists the valid ids.
        if (destination == null || !col.Destinations.Contains(destination.Id) || destination.Collapse != null)
            return "Choose a destination nation: " + string.Join(", ", col.Destinations) + ".";
        // Once committed, SpawnsStopped becomes true and SendConvoy accepts this company; no shown
        // code clears the flag again.
        c.Evacuation.Committed = true;
        c.Evacuation.Destination = destination.Id;
        c.Evacuation.CommittedTick = w.ElapsedTicks;
        EventLog.Log(w, c,
            $"Committed to evacuate to {destination.Name}. New spawns in the old lane have stopped; enemies already on the road remain. Send convoys before the deadline.",
            "National", "nation");
        return null;
    }

    // Form a convoy from the old camp. Target: comma-separated personnel troop
    // ids or "none"; auto (default) fills to capacity in id order, handlers with
    // their companions. Value: comma-separated "resource:amount",
    // "exchange:resource:amount" and "item:<itemId>" tokens; auto loads exchange
    // holdings and spare depot stock in cargo priority, keeping a day's food and
    // gold upkeep for those who stay, then stored gear.
    static string? SendConvoy(WorldState w, CompanyState c, string? target, string? value)
    {
        // The checks run in order: commitment, deadline, travel time, road limit, then the state
        // of the camp. The first failure is returned.
        var e = c.Evacuation;
        var col = w.Nation.Collapse;
        if (col == null || !e.Committed) return "Commit to evacuation and choose a destination first.";
        if (w.ElapsedTicks >= col.DeadlineTick) return "The evacuation deadline has passed.";
        // A convoy must arrive no later than the deadline tick. In Tick, arrivals are handled
        // before SettleDeadline, so a convoy landing exactly on the deadline still counts.
        if (w.ElapsedTicks + EvacuationContent.ConvoyTravelTicks > col.DeadlineTick)
            return "Too late: a convoy leaving now cannot reach the destination before the deadline.";
        // Convoys stay in the list until Tick removes them on arrival, so this counts convoys
        // still travelling.
        if (e.Convoys.Count >= EvacuationContent.MaxConvoysOnRoad)
            return $"At most {EvacuationContent.MaxConvoysOnRoad} convoys can be on the road at once.";
        // Before relocation the company's own camp is the origin. Afterwards it is the separate
        // old-camp company, which is null once CloseOldCamp has run.
        var origin = e.Relocated ? e.OldCamp : c;
        if (origin == null || origin.Phase == "Defeated") return "Nothing remains at the old camp to evacuate.";
        if (origin.FinalStand.Active) return "A final stand is in progress at the old camp.";
        if (origin.Withdrawal.Current != null) return "Wait for the frontline withdrawal to finish before forming a convoy.";
        var stage = Stage(w);
        // The three limits scale with the stage's capacity and are floored for whole people and
        // items. For example, 10 personnel at capacity 0.75 gives 7.
        var maxPeople = (int)Math.Floor(EvacuationContent.ConvoyPersonnel * stage.Capacity);
        var maxWeight = EvacuationContent.ConvoyCargoWeight * stage.Capacity;
        var maxItems = (int)Math.Floor(EvacuationContent.ConvoyStoredItems * stage.Capacity);
        var people = new List<TroopState>();
        var trimmedTarget = (target ?? "").Trim();
        // In auto mode, persons are taken in ordinal id order together with their companions, and
        // only whole groups that still fit are added. With a limit of 5: A with two companions
        // adds 3, B alone brings the total to 4, C with one companion would make 6 and is skipped,
        // and D alone makes 5.
        if (trimmedTarget.Length == 0 || trimmedTarget == "auto")
        {
            foreach (var t in origin.Troops.Where(t => t.Kind == "Person" && Ineligible(w, c, origin, t) == null).OrderBy(t => t.Id, StringComparer.Ordinal))
            {
                var group = Group(w, c, origin, t);
                // Group returns null when one of the person's companions is ineligible, so that
                // person is skipped entirely.
                if (group != null && people.Count + group.Count <= maxPeople) people.AddRange(group);
            }
            // Companions without a handler fill any seats left over, one each, in id order.
            foreach (var t in origin.Troops.Where(t => t.Kind == "Companion" && t.HandlerId == null && Ineligible(w, c, origin, t) == null)
                .OrderBy(t => t.Id, StringComparer.Ordinal))
                if (people.Count < maxPeople) people.Add(t);
        }
        else if (trimmedTarget != "none")
        {
            // Explicit ids are deduplicated. Any unknown or ineligible id rejects the whole convoy
            // rather than being skipped.
            foreach (var id in trimmedTarget.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct())
            {
                var troop = origin.Troops.FirstOrDefault(x => x.Id == id);
                if (troop == null) return id + " is not at the old camp.";
                // A person listed earlier may already have brought this troop in as a companion;
                // it is not added twice.
                if (people.Contains(troop)) continue;
                if (Ineligible(w, c, origin, troop) is { } why) return troop.Name + " cannot join the convoy: " + why + ".";
                // A companion with a handler may be listed only when its handler's id is in the
                // same list. The handler's Group then brings it along.
                if (troop.Kind == "Companion" && troop.HandlerId is { } handler
                    && !trimmedTarget.Split(',').Select(x => x.Trim()).Contains(handler)) return troop.Name + " travels only with its handler.";
                var group = Group(w, c, origin, troop);
                if (group == null) return troop.Name + "'s companion is busy and cannot travel.";
                people.AddRange(group.Where(g => !people.Contains(g)));
            }
        }
        // "none" as the target, or an auto pass that found no one, gives an empty list, and every
        // convoy needs at least one traveller.
        if (people.Count == 0) return "A convoy needs at least one available person at the old camp; deployed troops can leave only when the lane is clear.";
        // Only explicit lists can exceed the limit, because the auto pass never adds past
        // maxPeople.
        if (people.Count > maxPeople) return $"{stage.Name} stage: a convoy carries at most {maxPeople} personnel.";
        // Stored gear sits at HomeDepot before relocation and at the OldCamp location afterwards.
        // Exchange gear is drawn from the company's own exchange in both cases.
        string storedAt = origin == c ? "HomeDepot" : OldCampLocation;
        var cargo = new List<(bool FromExchange, string Resource, decimal Amount)>();
        var items = new List<EquipmentItem>();
        var trimmedValue = (value ?? "").Trim();
        if (trimmedValue.Length == 0 || trimmedValue == "auto")
        {
            // Auto cargo fills weight capacity greedily in CargoPriority order. For each resource
            // the exchange holding is taken first, then the depot stock above the reserve.
            var capacity = maxWeight;
            // Those who stay are the living persons not on tour and not boarding this convoy;
            // their hourly food and gold needs set the reserve.
            var remaining = origin.Troops
                .Where(t => t.Alive && t.TourUntilTick == 0 && t.Kind == "Person" && !people.Contains(t)).ToList();
            // Those who stay keep a day's food and gold upkeep at the depot.
            var reserve = new Dictionary<string, decimal>
            {
                ["food"] = remaining.Sum(t => GameContent.Jobs.GetValueOrDefault(t.JobId)?.FoodPerHour ?? 1m) * EvacuationContent.AutoReserveHours,
                ["gold"] = remaining.Sum(t => GameContent.Jobs.GetValueOrDefault(t.JobId)?.GoldPerHour ?? 1m) * EvacuationContent.AutoReserveHours
            };
            foreach (var resource in EvacuationContent.CargoPriority)
            {
                foreach (var exchange in new[] { true, false })
                {
                    // The reserve is subtracted only from depot stock, never from exchange
                    // holdings, and the result is clamped at 0.
                    var available = exchange
                        ? c.Exchange.GetValueOrDefault(resource)
                        : Math.Max(0, origin.Depot.GetValueOrDefault(resource) - reserve.GetValueOrDefault(resource));
                    // The allocation is the smaller of the stock and what the remaining capacity
                    // can carry, floored to cents. For example, with capacity 100 and weight 2: 30
                    // at the exchange takes 30 and leaves capacity 40; then 50 in the depot less a
                    // 10 reserve offers 40, but only 40 / 2 = 20 fits.
                    var allocation = Cents(Math.Min(available, capacity / GameContent.ResourceWeights[resource]));
                    if (allocation <= 0) continue;
                    cargo.Add((exchange, resource, allocation));
                    capacity -= allocation * GameContent.ResourceWeights[resource];
                }
            }
            // Auto gear takes owned items at the camp before those at the exchange, each group in
            // id order, up to maxItems.
            items = c.Equipment.Items
                .Where(i => i.OwnerId == c.Id && (i.Location == storedAt || i.Location == "Exchange"))
                .OrderBy(i => i.Location == "Exchange" ? 1 : 0).ThenBy(i => i.Id, StringComparer.Ordinal)
                .Take(maxItems).ToList();
        }
        else if (trimmedValue != "none")
        {
            // Explicit cargo tokens are checked one at a time, and the first malformed token
            // rejects the whole command.
            foreach (var token in trimmedValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = token.Split(':', StringSplitOptions.TrimEntries);
                // Matches exactly two parts with the first being "item". The item must be owned by
                // the company and be either at the camp or at the exchange.
                if (parts is ["item", var itemId])
                {
                    var item = c.Equipment.Items.FirstOrDefault(i => i.Id == itemId && i.OwnerId == c.Id
                        && (i.Location == storedAt || i.Location == "Exchange"));
                    if (item == null) return "Item " + itemId + " is not stored at the old camp or the exchange.";
                    // A repeated item token is ignored rather than rejected.
                    if (!items.Contains(item)) items.Add(item);
                }
                else if (!((parts.Length == 2 && Resources.Contains(parts[0]))
                    || (parts.Length == 3 && parts[0] == "exchange" && Resources.Contains(parts[1])))
                    || !decimal.TryParse(parts[^1], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
                    || amount <= 0 || amount > 1_000_000_000m)
                    return "Use resource:amount, exchange:resource:amount or item:id, separated by commas.";
                else cargo.Add((parts.Length == 3, parts[^2], amount));
            }
            // Amounts for the same source and resource are summed before being checked. For
            // example, "food:10,food:15" needs 25 food in the depot. Explicit depot cargo is not
            // reduced by any reserve.
            foreach (var group in cargo.GroupBy(x => (x.FromExchange, x.Resource)))
            {
                var available = group.Key.FromExchange
                    ? c.Exchange.GetValueOrDefault(group.Key.Resource)
                    : origin.Depot.GetValueOrDefault(group.Key.Resource);
                if (group.Sum(x => x.Amount) > available)
                    return $"Insufficient {group.Key.Resource} at the {(group.Key.FromExchange ? "exchange" : "old camp")}.";
            }
        }
        // Both modes are checked against the stage limits here, though auto cargo is already built
        // to fit.
        var cargoWeight = cargo.Sum(x => x.Amount * GameContent.ResourceWeights[x.Resource]);
        if (cargoWeight > maxWeight)
            return $"{stage.Name} stage: a convoy carries at most {maxWeight:0.##} weight (this load weighs {cargoWeight:0.##}).";
        if (items.Count > maxItems) return $"{stage.Name} stage: a convoy carries at most {maxItems} stored items.";
        // Convoy ids come from the world's shared entity counter, so Roll values keyed on them
        // differ between convoys.
        var convoy = new EvacuationConvoy
        {
            Id = "convoy-" + w.NextEntityId++, DepartedTick = w.ElapsedTicks,
            ArrivalTick = w.ElapsedTicks + EvacuationContent.ConvoyTravelTicks, Stage = stage.Id
        };
        foreach (var t in people)
        {
            // Each traveller is taken out of the camp's troop list, enemy contribution records,
            // escort pairs (as either member), and medical policies, so no other system at the old
            // camp refers to it while it travels.
            origin.Troops.Remove(t);
            foreach (var x in origin.Enemies) x.Contributions.Remove(t.Id);
            foreach (var id in origin.Transport.Escorts.Where(p => p.Key == t.Id || p.Value == t.Id).Select(p => p.Key).ToArray())
                origin.Transport.Escorts.Remove(id);
            origin.MedicalLogistics.Policies.Remove(t.Id);
            // A Cell of -1 takes the troop off the lane. Arrive resets the same fields when it
            // rejoins the company.
            t.Cell = -1; t.Squad = 0; t.Assignment = Evacuating;
            t.Abilities.LastActivityTick = w.ElapsedTicks;
            convoy.Troops.Add(t);
        }
        foreach (var (fromExchange, resource, amount) in cargo)
        {
            if (fromExchange) c.Exchange[resource] -= amount;
            else
            {
                // Depot stock marked as recovery-protected moves its protection onto the convoy.
                // For example, 30 protected and 50 shipped leaves 0 protected at the camp and 30
                // protected in the convoy; Arrive restores protection at the new home for up to
                // the amount delivered.
                origin.Depot[resource] -= amount;
                if (origin.RecoveryProtected.TryGetValue(resource, out var reserved) && reserved > 0)
                {
                    var covered = Math.Min(reserved, amount);
                    origin.RecoveryProtected[resource] = reserved - covered;
                    convoy.ProtectedCargo[resource] = convoy.ProtectedCargo.GetValueOrDefault(resource) + covered;
                }
            }
            convoy.Cargo[resource] = convoy.Cargo.GetValueOrDefault(resource) + amount;
        }
        // Items are unequipped and marked Evacuating, and only their ids travel. Arrive looks the
        // items up again in the company's equipment.
        foreach (var item in items) { item.Location = EvacuatingLocation; item.TroopId = null; item.Slot = null; convoy.ItemIds.Add(item.Id); }
        e.Convoys.Add(convoy);
        EventLog.Log(w, c,
            $"Evacuation convoy left the old camp with {people.Count} personnel, {cargoWeight:0.##} weight of goods and {items.Count} stored items ({stage.Name.ToLowerInvariant()} stage); arrives in {Duration(EvacuationContent.ConvoyTravelTicks)}.",
            "National", "nation");
        return null;
    }

    // Why a troop cannot join a convoy from the given camp, or null when it can.
    public static string? Ineligible(WorldState w, CompanyState c, CompanyState origin, TroopState t)
    {
        // The checks run in order and the first matching reason is returned. Ineligible itself
        // looks only at the troop and the camp and never changes state.
        if (!t.Alive || t.Deserted) return "not available";
        if (t.Kind == "Summon") return "temporary summons do not travel";
        if (t.TourUntilTick > 0 || NationalSystem.Commitment(c, t.Id) != null) return "committed to national service";
        if (t.TrainingJobId != null || AbilityIntegration.Busy(t)) return "occupied by training, instruction or other work; pause it first";
        if (t.Withdrawal != null || origin.Withdrawal.Stationed.ContainsKey(t.Id)) return "withdrawing or stationed at a fallback position";
        if (!ConvoyAssignments.Contains(t.Assignment)) return "busy with another task";
        // A troop placed on the lane (Cell of 0 or more) must stay while any enemy at the camp
        // still has health.
        if (t.Cell >= 0 && origin.Enemies.Any(x => x.Health > 0))
            return "holding the lane while enemies remain";
        if (origin.Shipments.Any(s => s.RunnerId == t.Id) || EquipmentSystem.IsBusy(c.Equipment, t.Id)
            || MedicalLogisticsSystem.IsBusy(origin, t.Id) || TransportSystem.IsTraveling(origin, t.Id))
            return "away on another task";
        return null;
    }

    // A person travels with its companions; null when one of them cannot.
    static List<TroopState>? Group(WorldState w, CompanyState c, CompanyState origin, TroopState t)
    {
        // Anyone other than a person travels alone. A person's living companions must all be
        // eligible, or the whole group is refused.
        if (t.Kind != "Person") return [t];
        var group = new List<TroopState> { t };
        foreach (var companion in origin.Troops.Where(x => x.Kind == "Companion" && x.Alive && x.HandlerId == t.Id))
            if (Ineligible(w, c, origin, companion) != null) return null;
            else group.Add(companion);
        return group;
    }

    // -- Per-tick evacuation: army withdrawal, convoy arrivals, deadline --
    public static void Tick(WorldState w, CompanyState c)
    {
        // Does nothing before the home nation collapses. After that it runs every tick for the
        // company, even for companies of other nations.
        var col = w.Nation.Collapse;
        if (col == null) return;
        var e = c.Evacuation;
        // The withdrawal pass also runs while earlier entries await reunion, even if no tours
        // remain.
        if (c.National.Tours.Count > 0 || e.ArmyWithdrawal.Count > 0) ArmyWithdrawal(w, c, col);
        for (var i = 0; i < e.Convoys.Count; i++)
        {
            var convoy = e.Convoys[i];
            // Due convoys are removed in list order, and i-- keeps the index on the next convoy
            // after RemoveAt.
            if (convoy.ArrivalTick > w.ElapsedTicks) continue;
            e.Convoys.RemoveAt(i--);
            // Establish must run before Arrive. It moves everyone not travelling to the old camp,
            // so the arriving troops added to c.Troops afterwards stay at the new home.
            if (!e.Relocated) Establish(w, c);
            Arrive(w, c, convoy);
        }
        // DeadlineSettled is set inside SettleDeadline, so this runs once per company.
        if (!e.DeadlineSettled && w.ElapsedTicks >= col.DeadlineTick)
            SettleDeadline(w, c, col);
    }

    // First convoy arrival: relocate the company. The destination home takes
    // primary state; the old camp, if anything remains there, is an independent
    // lane company evacuees left behind.
    static void Establish(WorldState w, CompanyState c)
    {
        // Only the first arriving convoy triggers this; it sets Relocated and switches the
        // company's allegiance.
        var e = c.Evacuation;
        // If the destination id is unknown, the company is re-homed under the fallen nation
        // itself.
        var destination = FindNation(w, e.Destination) ?? w.Nation;
        // Runners and escorts currently on a trip stay with the relocated company, so their
        // shipments and deliveries still resolve against it.
        var travelers = c.Shipments.Select(s => s.RunnerId)
            .Concat(c.Equipment.Deliveries.Select(d => d.RunnerId))
            .Concat(c.MedicalLogistics.Trips.Select(d => d.RunnerId))
            .Concat(TransportSystem.TravelingEscorts(c)).ToHashSet(StringComparer.Ordinal);
        if (c.Phase != "Defeated")
        {
            // The old camp takes over the current Enemies, Depot, RecoveryProtected, Facilities
            // and Formation objects by reference. The relocated company is then given fresh ones
            // below, so from here each object belongs to one side only.
            var old = new CompanyState
            {
                Id = c.Id + OldCampSuffix,
                Name = c.Name + " old camp",
                Phase = c.Phase == "Preparation" ? "Preparation" : "Defending",
                Generation = c.Generation,
                Zone = c.Zone, Wave = c.Wave,
                NextWaveTick = long.MaxValue, NextCandidateTick = long.MaxValue,
                Troops = c.Troops.Where(t => !(t.TourUntilTick > 0 || travelers.Contains(t.Id))).ToList(),
                Enemies = c.Enemies,
                Depot = c.Depot,
                RecoveryProtected = c.RecoveryProtected,
                Facilities = c.Facilities,
                Formation = c.Formation,
                Exchange = Resources.ToDictionary(x => x, _ => 0m)
            };
            // Staying troops have their withdrawal cleared, and assignments tied to home
            // facilities reset to idle.
            foreach (var t in old.Troops)
            {
                t.Withdrawal = null;
                if (t.Assignment is "construction" or "medical" or "teaching" or "exchange-refuge") t.Assignment = "idle";
            }
            // Enemies drop contributions from troops that did not stay at the old camp.
            foreach (var enemy in old.Enemies)
            {
                // Contribution keys for troops that are no longer at the old camp are removed,
                // leaving each enemy's records pointing at troops present there.
                var orphaned = enemy.Contributions.Keys
                    .Where(k => old.Troops.All(t => t.Id != k)).ToArray();
                foreach (var id in orphaned) enemy.Contributions.Remove(id);
            }
            // Craft orders of smiths left at the old camp are dropped; gear under
            // repair and stored at home stays at the old camp.
            var oldIds = old.Troops.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
            // Craft orders by smiths who stayed behind are dropped. Orders by travelling smiths
            // remain.
            c.Equipment.Crafts.RemoveAll(order => oldIds.Contains(order.SmithId));
            // Every repair order is removed, and its item, if found, is parked at the old camp
            // location.
            foreach (var repair in c.Equipment.Repairs.ToArray())
            {
                if (c.Equipment.Items.FirstOrDefault(i => i.Id == repair.ItemId) is not { } item) continue;
                item.Location = OldCampLocation;
                c.Equipment.Repairs.Remove(repair);
            }
            // Gear stored at home moves with the camp and can then leave only as convoy cargo from
            // the old camp.
            foreach (var item in c.Equipment.Items.Where(i => i.Location == "HomeDepot")) item.Location = OldCampLocation;
            e.OldCamp = old;
            // The relocated company keeps only troops on tour and troops on a trip; the convoy's
            // troops are added back by Arrive.
            c.Troops = c.Troops.Where(t => t.TourUntilTick > 0 || travelers.Contains(t.Id)).ToList();
        }
        else
        {
            // A defeated company gets no old camp: its stored gear is lost, dead troops are
            // dropped, and the outcome is recorded as overrun.
            e.OldCampOutcome = OverrunOutcome;
            foreach (var item in c.Equipment.Items.Where(i => i.Location == "HomeDepot")) item.Location = "Lost";
            c.Troops = c.Troops.Where(t => t.Alive && (t.TourUntilTick > 0 || travelers.Contains(t.Id))).ToList();
        }

        // Shipments stranded at the exchange turn back.
        foreach (var stranded in c.Shipments.Where(s => s.StrandedAtExchange).ToArray())
        {
            // Shipments waiting at the fallen exchange are sent back, due no earlier than 300
            // ticks after now or after their own arrival, whichever is later.
            stranded.StrandedAtExchange = false;
            // The runner's assignment follows whether the goods were already delivered, so it
            // travels back as a returning or an in-transit courier.
            stranded.ReturnTick = Math.Max(w.ElapsedTicks, stranded.ArrivalTick) + 300;
            if (c.Troops.FirstOrDefault(t => t.Id == stranded.RunnerId) is { Alive: true } runner)
                runner.Assignment = stranded.Delivered ? "exchange-return" : "exchange-transit";
        }
        // The new home starts from a clean lane: zone 0, no enemies, no cleared zones and reset
        // territory and withdrawal state.
        c.Enemies = [];
        c.Zone = 0;
        c.Wave = 0;
        c.Qualified = false;
        c.ClearedZones = [];
        c.PendingFinalAssaults = [];
        c.Formation = new();
        c.FinalStand = new();
        TerritorySystem.Reset(c);
        WithdrawalSystem.Reset(c);
        c.Facilities = ["depot", "training-area"];
        // The new depot starts with every resource at zero, so convoy cargo and resettlement
        // supplies are its only stock at first.
        c.Depot = Resources.ToDictionary(x => x, _ => 0m);
        c.RecoveryProtected = [];
        c.Construction.Projects.Clear();
        c.MedicalWork.Batches.Clear();
        // Setup lasts NewHomeSetupTicks, and the first wave is scheduled for when setup ends.
        c.Phase = "Setup";
        c.SetupUntilTick = w.ElapsedTicks + EvacuationContent.NewHomeSetupTicks;
        c.NextWaveTick = c.SetupUntilTick;
        // From here NationOf returns the destination, so InFallingNation is false and Rejects uses
        // the relocated rule instead.
        c.Allegiance = destination.Id;
        e.Relocated = true;
        e.EstablishedTick = w.ElapsedTicks;
        c.Revision++;
        EventLog.Log(w, c,
            $"The first evacuees reached {destination.Name}: the new camp (depot and training area) is now the " +
            "primary home. Ten minutes of setup; " +
            "Start Defense can begin earlier. " + (e.OldCamp == null
                ? "Nothing remains at the old camp."
                : "The old camp keeps its remaining personnel, stock and lane enemies until they leave, fall or the deadline passes."),
            "Territory", EventSubject.Zone(0));
    }

    // Resolve a convoy at the destination: personnel and stored items roll
    // deterministically against the stage's loss rates; cargo loses the stage's
    // transit fraction.
    static void Arrive(WorldState w, CompanyState c, EvacuationConvoy convoy)
    {
        // An unknown stage id falls back to the first stage.
        var stage = EvacuationContent.Stages.FirstOrDefault(s => s.Id == convoy.Stage) ?? EvacuationContent.Stages[0];
        var totals = c.Evacuation.Totals;
        var arrived = 0;
        var lost = 0;
        foreach (var t in convoy.Troops)
        {
            // Each traveller's fate is fixed by the convoy id and troop id. A lost troop dies with
            // its carried gear and does not join the company.
            if (Roll(convoy.Id, t.Id) < stage.PersonnelLossChance)
            {
                t.Health = 0;
                MedicalLogisticsSystem.LoseCarried(t);
                EquipmentSystem.LoseCarried(c.Equipment, t.Id);
                lost++;
                c.Losses++;
                EventLog.Log(w, c, t.Name + " was lost on the evacuation march with the gear they carried.",
                    "Loss", EventSubject.Troop(t.Id));
                continue;
            }
            // A survivor rejoins idle and off the lane, with its activity clock restarted at
            // arrival.
            t.Assignment = "idle"; t.Cell = -1; t.Squad = 0; t.Abilities.LastActivityTick = w.ElapsedTicks;
            c.Troops.Add(t);
            arrived++;
        }
        decimal cargoArrived = 0, cargoLost = 0;
        foreach (var (resource, amount) in convoy.Cargo.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Each cargo line loses the transit fraction; the rest is deposited.
            var transitLost = Cents(amount * stage.CargoLossFraction);
            // Each line loses its floored cent share. For example, 100 food at a 0.05 loss
            // fraction loses 5.00 and delivers 95.00, and 12.34 at the same fraction loses 0.61
            // and delivers 11.73.
            var delivered = amount - transitLost;
            c.Depot[resource] = c.Depot.GetValueOrDefault(resource) + delivered;
            // Protection carried over from the old depot is limited to what actually arrived.
            var preserved = Math.Min(convoy.ProtectedCargo.GetValueOrDefault(resource), delivered);
            if (preserved > 0) c.RecoveryProtected[resource] = c.RecoveryProtected.GetValueOrDefault(resource) + preserved;
            cargoArrived += delivered;
            cargoLost += transitLost;
        }
        var itemsLost = 0;
        foreach (var id in convoy.ItemIds)
            if (c.Equipment.Items.FirstOrDefault(i => i.Id == id) is { } item)
            {
                // Items are rolled against the cargo loss fraction only when it is positive. A
                // surviving item is stored at HomeDepot, and an item id that cannot be found is
                // skipped.
                var itemLost = (double)stage.CargoLossFraction > 0 && Roll(convoy.Id, id) < (double)stage.CargoLossFraction;
                item.Location = itemLost ? "Lost" : "HomeDepot";
                if (itemLost) itemsLost++;
            }
        totals.PersonnelArrived += arrived;
        totals.PersonnelLostOnMarch += lost;
        totals.CargoArrived += cargoArrived;
        totals.CargoLostOnMarch += cargoLost;
        totals.ItemsLost += itemsLost;
        c.Revision++;
        EventLog.Log(w, c,
            $"Evacuation convoy arrived: {arrived} personnel, {cargoArrived:0.##} goods and {convoy.ItemIds.Count - itemsLost} stored items joined the new home" +
            (lost + itemsLost > 0 || cargoLost > 0
                ? $"; lost on the march: {lost} personnel, {cargoLost:0.##} goods, {itemsLost} items"
                : "") + ".",
            "National", "nation");
    }

    // Hooks around the old camp's simulation as a separate company.
    internal static void BeforeOldCamp(WorldState w, CompanyState old) =>
        SupplySystem.Upkeep(w, old, 0.1m);

    /// <summary>
    /// Marks the camp defeated. On its next call AfterOldCamp sees this phase and closes the camp
    /// as overrun.
    /// </summary>
    internal static void OldCampOverrun(CompanyState old) => old.Phase = "Defeated";

    internal static void AfterOldCamp(WorldState w, CompanyState c, CompanyState old)
    {
        // Forward the old camp's own log entries into the relocated company's
        // history under old-camp labels.
        if (old.Events.Count > 0)
        {
            // Entries are re-logged under the relocated company with an "Old camp:" prefix.
            // Clearing them afterwards stops the next call from forwarding them again.
            foreach (var @event in old.Events)
                EventLog.Log(w, c, "Old camp: " + @event.Message, @event.Category, @event.Subject);
            old.Events.Clear();
            old.Report = new();
            c.Revision++;
        }
        // Kills, losses and desertions at the old camp count toward the company.
        if (old.Kills > 0 || old.Losses > 0 || old.Desertions > 0)
        {
            // The counters are added to the relocated company and then zeroed, so each kill, loss
            // or desertion is counted once.
            c.Kills += old.Kills;
            c.Losses += old.Losses;
            c.Desertions += old.Desertions;
            if (old.Desertions > 0) // deserters leave whatever they carried with them
                foreach (var t in old.Troops.Where(t => t.Deserted))
                    EquipmentSystem.LoseCarried(c.Equipment, t.Id);
            old.Kills = old.Losses = old.Desertions = 0;
        }
        // Closing order: an overrun comes first. Otherwise the camp closes as emptied only when it
        // has no living troops, no positive stock, and no company gear left at the old camp
        // location.
        if (old.Phase == "Defeated") { CloseOldCamp(w, c, OverrunOutcome); return; }
        if (old.Troops.Any(t => t.Alive) || old.Depot.Values.Any(v => v > 0)) return;
        foreach (var item in c.Equipment.Items) if (item.Location == OldCampLocation) return;
        CloseOldCamp(w, c, Emptied);
    }

    /// <summary>
    /// Kills every living troop still at the old camp, loses all carried and stored gear there,
    /// then drops the camp.
    /// </summary>
    static void CloseOldCamp(WorldState w, CompanyState c, string outcome)
    {
        var e = c.Evacuation;
        // Returns at once when there is no old camp, so a second close, or a deadline after the
        // camp was emptied, changes nothing.
        if (e.OldCamp is not { } old) return;
        int lost = 0;
        foreach (var t in old.Troops)
        {
            if (t.Alive) { t.Health = 0; lost++; }
            MedicalLogisticsSystem.LoseCarried(t);
            EquipmentSystem.LoseCarried(c.Equipment, t.Id);
        }
        var goods = old.Depot.Values.Sum();
        var items = 0;
        foreach (var item in c.Equipment.Items.Where(i => i.Location == OldCampLocation))
        {
            item.Location = "Lost";
            items++;
        }
        c.Losses += lost;
        // Personnel and goods are added to the deadline totals only for the deadline outcome. Item
        // losses are added for every outcome.
        if (outcome == DeadlineOutcome)
        {
            e.Totals.PersonnelLostAtDeadline += lost;
            e.Totals.GoodsLostAtDeadline += goods;
        }
        e.Totals.ItemsLost += items;
        e.OldCamp = null;
        e.OldCampOutcome = outcome;
        c.Revision++;
        EventLog.Log(w, c, outcome switch
        {
            OverrunOutcome => $"The old camp was overrun: {lost} personnel, {goods:0.##} goods and {items} stored items still there were lost. The relocated company continues.",
            DeadlineOutcome => $"The evacuation deadline passed: {lost} personnel, {goods:0.##} goods and {items} stored items left at the old camp were lost.",
            _ => "The old camp is empty and has been abandoned; its lane is no longer held."
        }, outcome == Emptied ? "Territory" : "Loss", EventSubject.Zone(0));
    }

    /// <summary>
    /// Called once per company when the deadline tick is reached. Exchange holdings are lost for
    /// everyone; what else happens depends on whether the company relocated.
    /// </summary>
    static void SettleDeadline(WorldState w, CompanyState c, NationCollapseState col)
    {
        var e = c.Evacuation;
        // The flag is set before anything else, so the early return below still marks the company
        // as settled.
        e.DeadlineSettled = true;
        // A company that never relocated and belongs to another nation only gets the flag.
        if (!e.Relocated && NationOf(w, c) != w.Nation) return; // already reallocated elsewhere
        // Whatever was not collected from the exchange is lost.
        var lostGoods = c.Exchange.Values.Sum();
        foreach (var r in c.Exchange.Keys.ToArray()) c.Exchange[r] = 0;
        var lostItems = 0;
        foreach (var item in c.Equipment.Items.Where(i => i.OwnerId == c.Id
            && i.Location is "Exchange" or "Market"))
        {
            item.Location = "Lost";
            lostItems++;
        }
        // Open gear listings are cancelled, and unsold resource listings are removed outright,
        // without being returned to the exchange.
        foreach (var listing in w.EquipmentMarket.Where(l => l.SellerId == c.Id && l.BuyerId == null && !l.Cancelled))
            listing.Cancelled = true;
        w.Market.RemoveAll(l => l.SellerId == c.Id && l.BuyerId == null);
        e.Totals.GoodsLostAtDeadline += lostGoods;
        e.Totals.ItemsLost += lostItems;
        // A relocated company loses only what is still at the old camp, then receives
        // ResettlementSupplies as protected stock.
        if (e.Relocated)
        {
            CloseOldCamp(w, c, DeadlineOutcome);
            // Resettlement supplies arrive at the new home as protected stock.
            foreach (var (resource, amount) in EvacuationContent.ResettlementSupplies)
            {
                c.Depot[resource] = c.Depot.GetValueOrDefault(resource) + amount;
                c.RecoveryProtected[resource] = c.RecoveryProtected.GetValueOrDefault(resource) + amount;
            }
            c.Revision++;
            EventLog.Log(w, c,
                $"{w.Nation.Name}'s evacuation deadline passed. Uncollected exchange holdings ({lostGoods:0.##} goods, {lostItems} items) were lost. " +
                "Resettlement supplies reached the new home for home use; no personnel are provided.",
                "National", "nation");
            return;
        }
        // A company that never relocated loses every troop not on tour, all depot stock, and gear
        // at home, in transit, under repair or at the old camp. All pending work is then cleared
        // and the company is defeated.
        int left = 0;
        foreach (var t in c.Troops.Where(t => t.TourUntilTick == 0))
        {
            if (t.Alive) { t.Health = 0; left++; }
            MedicalLogisticsSystem.LoseCarried(t);
            EquipmentSystem.LoseCarried(c.Equipment, t.Id);
        }
        var homeGoods = c.Depot.Values.Sum();
        foreach (var r in c.Depot.Keys.ToArray()) c.Depot[r] = 0;
        c.RecoveryProtected.Clear();
        foreach (var item in c.Equipment.Items.Where(i => i.Location is "HomeDepot" or "Transit" or "Repair" or OldCampLocation))
        {
            item.Location = "Lost";
            e.Totals.ItemsLost++;
        }
        c.Shipments.Clear();
        c.Equipment.Deliveries.Clear();
        c.Equipment.Crafts.Clear();
        c.Equipment.Repairs.Clear();
        c.MedicalLogistics.Trips.Clear();
        c.Transport.Legs.Clear();
        c.Construction.Projects.Clear();
        c.MedicalWork.Batches.Clear();
        c.Enemies.Clear();
        c.PendingFinalAssaults.Clear();
        c.Formation = new();
        c.FinalStand = new();
        WithdrawalSystem.Reset(c);
        c.Phase = "Defeated";
        c.Losses += left;
        e.Totals.PersonnelLostAtDeadline += left;
        e.Totals.GoodsLostAtDeadline += homeGoods;
        // Troops on tour remain; the company joins the first destination still standing.
        var others = col.Destinations.Select(id => FindNation(w, id))
            .Where(n => n is { Collapse: null }).ToList();
        // The company joins the first destination that has not collapsed. If none is standing, its
        // allegiance is left unchanged.
        if (others.FirstOrDefault() is { } pick) c.Allegiance = pick.Id;
        c.Revision++;
        EventLog.Log(w, c,
            $"{w.Nation.Name} fell before this company evacuated: {left} personnel, {homeGoods + lostGoods:0.##} goods and " +
            "every stored item were lost. Legacy and national-service troops remain; a fallback company joins " +
            $"{NationOf(w, c).Name}.", "Loss", "nation");
    }

    // Army withdrawal: troops whose served tours are still running at collapse
    // cross back with the national army after a transfer delay, at a risk of
    // loss. A survivor reunites only once the company has a standing home;
    // until then its tour return is pushed back tick by tick.
    static void ArmyWithdrawal(WorldState w, CompanyState c, NationCollapseState col)
    {
        // Runs in two passes. The first creates one entry per served tour whose troop is alive and
        // not yet tracked; the second reunites survivors or holds them.
        var e = c.Evacuation;
        foreach (var record in c.National.Tours)
        {
            // A troop that already has an entry is skipped, so each troop is rolled once however
            // often Tick runs.
            if (record.Status != "served" || record.Fallen || e.ArmyWithdrawal.Any(x => x.TroopId == record.TroopId)) continue;
            if (c.Troops.FirstOrDefault(x => x.Id == record.TroopId) is not { } troop || !troop.Alive) continue;
            var entry = new ArmyWithdrawalEntry
            {
                TroopId = troop.Id, Name = troop.Name,
                ArrivalTick = Math.Max(w.ElapsedTicks,
                    col.CollapsedTick + EvacuationContent.ArmyWithdrawalTicks)
            };
            // The roll is keyed on the collapse tick and the troop id, so a given troop's fate
            // does not depend on when Tick first runs.
            if (Roll("army-withdrawal:" + col.CollapsedTick.ToString(CultureInfo.InvariantCulture), troop.Id) < EvacuationContent.ArmyWithdrawalLossChance)
            {
                troop.Health = 0; troop.TourUntilTick = 0; troop.Assignment = Fallen;
                record.Fallen = true;
                MedicalLogisticsSystem.LoseCarried(troop);
                EquipmentSystem.LoseCarried(c.Equipment, troop.Id);
                c.Losses++; e.Totals.ArmyLosses++;
                EventLog.Log(w, c, troop.Name + " was lost during the national army's withdrawal; the committed tour reward still settles.",
                    "Loss", EventSubject.Troop(troop.Id));
            }
            else
            {
                entry.Survived = true;
                troop.Assignment = "army-withdrawal";
                EventLog.Log(w, c, troop.Name + " withdraws with the national army and will reunite with the company at its destination home.",
                    "National", EventSubject.Troop(troop.Id));
            }
            // The tour's return is pushed to at least the withdrawal arrival and never moved
            // earlier; a living troop's tour end mirrors it.
            record.ReturnTick = Math.Max(record.ReturnTick, entry.ArrivalTick);
            if (troop.Alive) troop.TourUntilTick = record.ReturnTick;
            e.ArmyWithdrawal.Add(entry);
            c.Revision++;
        }
        // A company that has not relocated still belongs to the fallen nation, so its survivors
        // are held until it has a standing home.
        var destinationReady = NationOf(w, c).Collapse == null && c.Phase != "Defeated";
        foreach (var entry in e.ArmyWithdrawal)
        {
            if (!entry.Survived || entry.Reunited) continue;
            var record = c.National.Tours.FirstOrDefault(r => r.TroopId == entry.TroopId && r.Status == "served");
            var troop = c.Troops.FirstOrDefault(x => x.Id == entry.TroopId);
            // If the tour record or the troop has gone or died, the entry is marked reunited only
            // to stop tracking it.
            if (record == null || troop == null || !troop.Alive) { entry.Reunited = true; continue; }
            if (w.ElapsedTicks < entry.ArrivalTick) continue;
            if (!destinationReady)
            {
                // While no home is ready, the return is kept one tick ahead of now on every pass,
                // so the tour cannot end early.
                record.ReturnTick = w.ElapsedTicks + 1; // settles on the next natural service pass
                troop.TourUntilTick = record.ReturnTick;
                continue;
            }
            entry.Reunited = true;
            EventLog.Log(w, c, troop.Name + " reunited with the company after the national army's withdrawal.",
                "National", EventSubject.Troop(troop.Id));
        }
    }

    // At-risk inventory for the world overview's evacuation row: living
    // personnel, goods and stored gear still at the old home, exchange holdings
    // and troops on the road. All zero once the deadline has been settled.
    public static (int People, decimal Goods, int Items, decimal Exchange, int ExchangeItems, int Convoys) AtRisk(CompanyState c)
    {
        // Returns (people, depot goods, stored items, exchange goods, exchange and market items,
        // troops aboard convoys). The last value counts troops across convoys, not convoys.
        var e = c.Evacuation;
        if (e.DeadlineSettled) return (0, 0m, 0, 0m, 0, 0);
        // After relocation the camp figures come from the old camp, and are zero once it is
        // closed.
        var camp = e.Relocated ? e.OldCamp : c;
        string storedAt = e.Relocated ? OldCampLocation : "HomeDepot";
        return (
            camp?.Troops.Count(t => t.Alive && t.TourUntilTick == 0) ?? 0,
            camp?.Depot.Values.Sum() ?? 0m,
            c.Equipment.Items.Count(i => i.Location == storedAt),
            c.Exchange.Values.Sum(),
            c.Equipment.Items.Count(i => i.Location is "Exchange" or "Market"),
            e.Convoys.Sum(x => x.Troops.Count));
    }

    // Public projection of every nation: status and collapse summary derived
    // against the world clock, never from a stored field.
    public static object PublicNations(WorldState w) => AllNations(w).Select(n => new
    {
        id = n.Id, name = n.Name, frontier = n.Frontier, status = Status(n, w.ElapsedTicks),
        companies = w.Companies.Values.Count(c => NationOf(w, c) == n),
        collapse = n.Collapse is { } col ? new
        {
            collapsedTick = col.CollapsedTick, deadlineTick = col.DeadlineTick,
            destinations = col.Destinations, survivingDepth = col.SurvivingDepth,
            stage = EvacuationContent.StageFor(Math.Max(0, col.DeadlineTick - w.ElapsedTicks)).Id
        } : null
    }).ToList();

    // Deterministic roll in [0, 1): 64-bit FNV-1a over "a|b", top 53 bits.
    public static double Roll(string a, string b)
    {
        // FNV-1a over the UTF-16 characters of a + "|" + b. The same pair of strings always gives
        // the same hash.
        var h = (a + "|" + b).Aggregate(14695981039346656037, (m, ch) => (m ^ ch) * 1099511628211);
        // Shifting right by 11 keeps the top 53 bits. Multiplying by 2^-53 maps them to a double
        // in [0, 1), which is exact because a double has a 53-bit significand.
        return (h >> 11) * (1.0 / (1UL << 53));
    }

    /// <summary>
    /// Floors positive values to whole cents, e.g. 12.349 gives 12.34. Zero and negative values
    /// give 0.
    /// </summary>
    static decimal Cents(decimal value) => value > 0 ? Math.Floor(value * 100m) / 100m : 0m;

    static string Slug(string name)
    {
        // Lowercases the name, turns every character that is not a letter or digit into a dash,
        // then collapses runs of dashes and trims them from the ends. For example, "  New  Haven!
        // " becomes "new-haven".
        var slug = string.Join('-', new string(name.Trim().ToLowerInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray())
            .Split('-', StringSplitOptions.RemoveEmptyEntries));
        return slug.Length == 0 ? "nation" : slug;
    }

    public static string Duration(long ticks)
    {
        // Divides ticks by 600 for whole minutes, then picks minutes, hours or days. For example,
        // 90000 ticks gives 150 minutes, shown as "2 hours 30 minutes", and 1,080,000 ticks gives
        // 1800 minutes, shown as "1 days 6 hours"; a leftover under an hour is dropped from the
        // day form.
        var minutes = ticks / 600;
        return minutes < 1440
            ? minutes < 60 ? $"{minutes} minutes" : $"{minutes / 60} hours{(minutes % 60 > 0 ? $" {minutes % 60} minutes" : "")}"
            : $"{minutes / 1440} days{(minutes % 1440 >= 60 ? $" {minutes % 1440 / 60} hours" : "")}";
    }
}
