/*
 * Runs a company's side of shared national events: enrolling troops for tours, donating goods
 * toward event advantages, and settling both afterwards. A tour record goes from Enrolled to
 * Traveling when Tick reaches the cutoff, to Accepted in Muster, then to Served in
 * OnSectorSettled, and is removed with valor by Tick through SettleTour. It can instead become
 * Cancelled or Rejected and be refunded once its ReturnTick passes. Donations pool per event in
 * the world-wide NationalEventState. BeginBattle turns that funding into completed advantages and
 * hospital and reserve stocks, which the sector hooks use while the event is active, and
 * SettleDonations consumes donations against what was used, returns the rest to each exchange and
 * converts used goods into valor.
 */
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class NationalSystem
{
    /// <summary>
    /// Order types carried in GameCommand.Type; Execute switches on the last three of these.
    /// </summary>
    public const string EnrollCommand = "enroll";
    public const string CancelCommand = "cancel-enrollment";
    public const string ReplaceCommand = "replace-enrollment";
    public const string DonateCommand = "donate";
    public const string ReservePurpose = "reserve";
    /// <summary>
    /// Tour record statuses. Enrolled, Traveling, Accepted and Served count as an open commitment;
    /// Rejected and Cancelled records remain only until the troop's march home ends and Tick clears
    /// them.
    /// </summary>
    public const string Enrolled = "enrolled";
    public const string Traveling = "traveling";
    public const string Accepted = "accepted";
    public const string Served = "served";
    public const string Rejected = "rejected";
    public const string Cancelled = "cancelled";
    /// <summary>
    /// SettleDonations keeps at most this many settled donations per company, removing the oldest
    /// from the front of the list.
    /// </summary>
    public const int RetainedSettledDonations = 12;
    /// <summary>
    /// SettleDonations keeps at most this many settled events in the world's list, removing the
    /// oldest first.
    /// </summary>
    public const int RetainedEvents = 5;

    /// <summary>
    /// True only for the three orders Execute dispatches; enrollment is not among them and goes
    /// through Enroll, which takes a resolved troop.
    /// </summary>
    public static bool Handles(string type) =>
        type == CancelCommand || type == ReplaceCommand || type == DonateCommand;

    /// <summary>
    /// Derives the timing of event number EventsScheduled from NextBattleTick: Cutoff is
    /// MusterMarchTicks earlier, Muster is the battle tick itself, and Battle is 12600 ticks later
    /// and serves as the tour return tick. An unscheduled tick of long.MaxValue stays long.MaxValue
    /// in all three through the saturating Sub and Add.
    /// </summary>
    public static (int Number, long Cutoff, long Muster, long Battle) NextEvent(WorldState world)
    {
        var battle = world.Nation.NextBattleTick;
        return (world.Nation.EventsScheduled, Sub(battle, NationalContent.MusterMarchTicks), battle, Add(battle, 12600L));
    }

    /// <summary>
    /// Splits "tier:duty" into trimmed parts. An empty or missing tier means "standard" and an
    /// empty or missing duty falls back to DefaultDuty, so "" and ":" both give the standard tier
    /// and default duty. The out values are looked up before the checks and can be null, so callers
    /// use them only when null is returned. Checks run as too many parts, then unknown tier, then
    /// unknown duty.
    /// </summary>
    public static string? Parse(string value, TroopState troop, out NationalTier tier, out NationalDuty duty)
    {
        var parts = (value ?? "").Split(':', StringSplitOptions.TrimEntries);
        var tierId = parts.Length > 0 && parts[0].Length > 0 ? parts[0] : "standard";
        var dutyId = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : DefaultDuty(troop.JobId);
        tier = NationalContent.Tiers.GetValueOrDefault(tierId)!;
        duty = NationalContent.Duties.GetValueOrDefault(dutyId)!;
        if (parts.Length > 2) return "Use tier or tier:duty.";
        if (tier is null) return "Unknown risk tier. Choose " + string.Join(", ", NationalContent.Tiers.Keys) + ".";
        if (duty is null) return "Unknown duty. Choose " + string.Join(", ", NationalContent.Duties.Keys) + ".";
        return null;
    }

    /// <summary>
    /// Picks the first duty, in Duties enumeration order, whose job list contains the job, and
    /// "frontline" when none does.
    /// </summary>
    public static string DefaultDuty(string jobId) =>
        NationalContent.Duties.Values.FirstOrDefault(d => d.Jobs.Contains(jobId))?.Id ?? "frontline";

    /// <summary>
    /// Returns the first failing rule as a message, or null when the troop may serve; the order is
    /// kind, availability, duty job, main-hand item, experience, health, then debts. The item needs
    /// a known template with a non-empty job list that is compatible with the troop's job. Health
    /// must reach MinReadiness as a fraction of MaxHealth, so 0.6 with 80 max health needs 48. A
    /// food or wage debt of 3600 seconds or more blocks service.
    /// </summary>
    public static string? Ineligible(CompanyState owner, TroopState troop, NationalTier tier, NationalDuty duty) =>
        troop.Kind != "Person" ? "Only people serve national tours." :
        !troop.Alive || troop.Deserted ? "The troop is not available." :
        !duty.Jobs.Contains(troop.JobId) ? $"{duty.Name} duty requires one of: {string.Join(", ", duty.Jobs)}." :
        MainHand(owner, troop) is not EquipmentItem equipped ||
        !EquipmentContent.Templates.TryGetValue(equipped.TemplateId, out var template) ||
        template.Jobs.Length == 0 || !EquipmentSystem.CompatibleJob(template, troop.JobId) ?
            "Requires a functional job-compatible main-hand item equipped." :
        troop.Experience < tier.MinExperience ? $"{tier.Name} requires {tier.MinExperience:0.#} experience (has {troop.Experience:0.#})." :
        troop.Health < tier.MinReadiness * troop.MaxHealth ? $"{tier.Name} requires at least {tier.MinReadiness * 100:0}% health." :
        troop.FoodDebtSeconds >= 3600d || troop.WageDebtSeconds >= 3600d ? "Not ready: the troop is suffering a food or wage shortage penalty." :
        null;

    /// <summary>
    /// Returns the first functional item sitting on this troop in the main-hand slot, or null.
    /// </summary>
    static EquipmentItem? MainHand(CompanyState owner, TroopState troop)
    {
        foreach (var item in owner.Equipment.Items)
            if (item.Location == "Troop" && item.TroopId == troop.Id && item.Slot == "main-hand" && item.Functional) return item;
        return null;
    }

    /// <summary>
    /// Valor a tour earns whatever its outcome; SettleTour adds victories and a capped contribution
    /// award on top.
    /// </summary>
    public static int CommittedValor(NationalTier tier, NationalDuty duty) => tier.CompletionValor + duty.CompletionBonus;

    /// <summary>
    /// Gives the reason, phrased to follow the troop's name, why a troop cannot leave for muster,
    /// or null; only the first matching reason is reported. A null troop is reported as gone, which
    /// lets Tick use the troop after a null result.
    /// </summary>
    public static string? DepartureBlock(CompanyState c, TroopState t)
    {
        if (t is null || !t.Alive || t.Deserted) return "is no longer with the company";
        if (c.Phase == "Defeated") return "lost its home";
        if (c.FinalStand.Active) return "is holding the home line in a final stand";
        if (t.Cell >= 0) return "was still deployed on the lane";
        if (t.TrainingJobId is not null || AbilityIntegration.Busy(t)) return "was occupied by training, instruction or other work";
        if (t.Withdrawal is not null || c.Withdrawal.Stationed.ContainsKey(t.Id)) return "was withdrawing or stationed at a fallback position";
        if (c.Shipments.Any(s => s.RunnerId == t.Id) || EquipmentSystem.IsBusy(c.Equipment, t.Id) || MedicalLogisticsSystem.IsBusy(c, t.Id) || TransportSystem.IsTraveling(c, t.Id))
            return "was away on another task";
        if (t.CarriedMedical > 0m) return "still carried a private medical pouch";
        return null;
    }

    /// <summary>
    /// Open record for the troop; Rejected and Cancelled records still marching home are not
    /// counted.
    /// </summary>
    public static TourEnrollment? Commitment(CompanyState c, string troopId) =>
        c.National.Tours.FirstOrDefault(r => r.TroopId == troopId && r.Status is Enrolled or Traveling or Accepted or Served);

    /// <summary>
    /// Checks phase, troop, timing and the tier:duty choice, then moves the prepaid food and gold
    /// out of the depot through Take and sets aside the troop's medical share. The new record
    /// starts Enrolled for the next event, and Tick later sends the troop off.
    /// </summary>
    public static string? Enroll(WorldState w, CompanyState c, TroopState t, string value)
    {
        if (c.Phase is "Preparation" or "Defeated")
            return "National enrollment begins with defense.";
        if (t is null || !t.Alive || t.Career != "Military" || t.JobId == "recruit" || t.TrainingJobId is not null || t.TourUntilTick > 0L)
            return "Select a trained military troop at home.";
        // Any record at all blocks, including a Rejected or Cancelled one not yet cleared after
        // its return march.
        if (Commitment(c, t.Id) is not null || c.National.Tours.Any(r => r.TroopId == t.Id))
            return "This troop is already committed to a national tour.";
        if (t.CarriedMedical > 0m) return "Unload the private medical pouch at home before committing to national service.";
        var (number, cutoff, muster, battle) = NextEvent(w);
        // Muster equals the battle tick, so this refuses once the cutoff, MusterMarchTicks before
        // it, has passed.
        if (muster - w.ElapsedTicks < NationalContent.MusterMarchTicks) return "The next muster cutoff is too close for a thirty-second march.";
        var choiceError = Parse(value, t, out var tier, out var duty);
        if (choiceError is not null) return choiceError;
        // Parse returned null, so tier and duty are both non-null here.
        if (Ineligible(c, t, tier!, duty!) is { } why) return why;
        // Compares against the whole depot, protected stock included; Take records how much of the
        // protected reserve the prepayment used so refunds can restore it.
        if (c.Depot.GetValueOrDefault("food") < NationalContent.PrepaidFood || c.Depot.GetValueOrDefault("gold") < NationalContent.PrepaidGold)
            return "Tour requires five food and five gold prepaid.";
        var record = new TourEnrollment
        {
            Id = $"tour-{w.NextEntityId++}", TroopId = t.Id, Event = number, Tier = tier!.Id, Duty = duty!.Id,
            Status = Enrolled, PrepaidFood = NationalContent.PrepaidFood, PrepaidGold = NationalContent.PrepaidGold,
            ProtectedFood = Take(c, "food", NationalContent.PrepaidFood),
            ProtectedGold = Take(c, "gold", NationalContent.PrepaidGold),
            StartTick = muster, ReturnTick = battle
        };
        // The medical share is depot medical above the protected amount, never negative and capped
        // at PrepaidMedicalCap; 40 in the depot with 25 protected gives 15 if the cap allows. It
        // is held on the troop rather than the record, which is why Replace moves it between
        // troops.
        t.TourMedical = Math.Min(Math.Max(0m, c.Depot.GetValueOrDefault("medical") - c.RecoveryProtected.GetValueOrDefault("medical")), NationalContent.PrepaidMedicalCap);
        c.Depot["medical"] = c.Depot.GetValueOrDefault("medical") - t.TourMedical;
        c.National.Tours.Add(record);
        EventLog.Log(w, c, $"{t.Name} committed to national event {number} ({tier.Name.ToLowerInvariant()}, {duty.Name.ToLowerInvariant()} duty) for {CommittedValor(tier, duty)} committed-tour valor. Usable until departure {Clock(cutoff)}; tour returns at {Clock(record.ReturnTick)}.", "National", EventSubject.Troop(t.Id));
        return null;
    }

    /// <summary>
    /// Unknown types return an error message instead of throwing.
    /// </summary>
    public static string? Execute(WorldState w, CompanyState c, GameCommand cmd) =>
        cmd.Type switch
        {
            CancelCommand => Cancel(w, c, cmd.TargetId),
            ReplaceCommand => Replace(w, c, cmd.TargetId, cmd.Value),
            DonateCommand => Donate(w, c, cmd.TargetId, cmd.Value),
            _ => "Unknown national order."
        };

    /// <summary>
    /// Before departure the supplies go straight back and the record is deleted. While Traveling,
    /// the record becomes Cancelled with a march home, and Tick refunds it once ReturnTick passes.
    /// Accepted or Served tours cannot be cancelled.
    /// </summary>
    static string? Cancel(WorldState w, CompanyState c, string troopId)
    {
        var record = c.National.Tours.FirstOrDefault(r => r.TroopId == troopId && r.Status is Enrolled or Traveling or Accepted or Served);
        if (record is null) return "This troop has no open national commitment.";
        if (record.Status is Accepted or Served) return "No ordinary recall after muster: the troop serves its tour.";
        var troop = c.Troops.FirstOrDefault(x => x.Id == record.TroopId);
        if (record.Status == Enrolled)
        {
            RefundHome(c, record, troop);
            c.National.Tours.Remove(record);
            EventLog.Log(w, c, $"{troop?.Name ?? "A troop"} withdrew from national event {record.Event}; prepaid supplies returned to the home depot.", "National", troop is null ? null : EventSubject.Troop(troop.Id));
            return null;
        }
        MarchHome(w, record, troop, Cancelled, "cancelled before the cutoff");
        EventLog.Log(w, c, $"{troop?.Name ?? "A troop"} cancelled national event {record.Event} before the cutoff and marches home with its prepaid supplies by {Clock(record.ReturnTick)}.", "National", troop is null ? null : EventSubject.Troop(troop.Id));
        return null;
    }

    /// <summary>
    /// Hands an Enrolled record to another troop by rewriting its TroopId; event, tier, duty and
    /// prepaid food and gold stay on the record. The replacement is checked much like Enroll checks
    /// a troop, without the prepayment, and must also differ from the old troop and not be busy
    /// with abilities.
    /// </summary>
    static string? Replace(WorldState w, CompanyState c, string oldId, string newId)
    {
        var record = c.National.Tours.FirstOrDefault(r => r.TroopId == oldId && r.Status is Enrolled or Traveling or Accepted or Served);
        if (record is null) return "This troop has no open national commitment.";
        if (record.Status != Enrolled) return "Only a commitment that has not departed for muster can be handed to a replacement.";
        var old = c.Troops.FirstOrDefault(x => x.Id == oldId);
        var replacement = c.Troops.FirstOrDefault(x => x.Id == newId);
        if (replacement is null || replacement.Id == oldId || !replacement.Alive || replacement.Career != "Military" || replacement.JobId == "recruit" || replacement.TrainingJobId is not null || replacement.TourUntilTick > 0L)
            return "Select a different trained military troop at home as the replacement.";
        if (Commitment(c, replacement.Id) is not null || c.National.Tours.Any(r => r.TroopId == replacement.Id))
            return "The replacement is already committed to a national tour.";
        if (replacement.CarriedMedical > 0m) return "Unload the replacement's private medical pouch first.";
        if (AbilityIntegration.Busy(replacement)) return "The replacement is occupied by instruction, teaching or construction.";
        if (NextEvent(w).Muster - w.ElapsedTicks < NationalContent.MusterMarchTicks)
            return "Too late: the replacement cannot reach the muster point before the cutoff.";
        // Eligibility is tested against the tier and duty already stored on the record, since a
        // replacement cannot change them.
        if (Ineligible(c, replacement, NationalContent.Tiers[record.Tier], NationalContent.Duties[record.Duty]) is { } why) return why;
        record.TroopId = replacement.Id;
        // The medical share moves with the commitment and the old troop keeps none, so a later
        // refund comes from the troop now on the record.
        if (old is not null) { replacement.TourMedical = old.TourMedical; old.TourMedical = 0m; }
        EventLog.Log(w, c, $"{replacement.Name} replaced {old?.Name ?? "a troop"} in the national event {record.Event} commitment; prepaid supplies transfer unchanged.", "National", EventSubject.Troop(replacement.Id));
        return null;
    }

    /// <summary>
    /// Pools goods into the next event only. The value "palisade:timber:60" parses into purpose,
    /// resource and an invariant-culture amount, which must be above 0 and at most 1,000,000.
    /// </summary>
    static string? Donate(WorldState w, CompanyState c, string target, string value)
    {
        if (c.Phase is "Preparation" or "Defeated") return "National donations begin with defense.";
        var (number, _, muster, _) = NextEvent(w);
        // An empty target means the next event; any other target must equal its number written in
        // invariant culture.
        if (!string.IsNullOrEmpty(target) && target != number.ToString(System.Globalization.CultureInfo.InvariantCulture))
            return $"Donations are assigned to one upcoming event; the next is event {number}.";
        if (muster - w.ElapsedTicks < NationalContent.MusterMarchTicks) return "The next muster cutoff is too close to deliver donated goods.";
        var parts = (value ?? "").Split(':', StringSplitOptions.TrimEntries);
        if (parts.Length != 3 || !decimal.TryParse(parts[2], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0m || amount > 1_000_000m)
            return "Use purpose:resource:positiveAmount, for example palisade:timber:60 or reserve:medical:100.";
        var (purpose, resource) = (parts[0], parts[1]);
        // Null means either a known purpose that does not take this resource or an unknown
        // purpose; the two cases get different messages.
        var capacity = Capacity(purpose, resource);
        if (capacity is null) return purpose == ReservePurpose || NationalContent.Advantages.ContainsKey(purpose)
            ? "That purpose does not accept this resource."
            : "Unknown purpose. Choose " + string.Join(", ", NationalContent.Advantages.Keys.Append(ReservePurpose)) + ".";
        // Creates the shared event entry on first use; funding is pooled across all companies.
        var ev = EventState(w, number);
        if (ev.Status != "open") return "This event no longer accepts donations.";
        // A donation cannot exceed the room left: capacity 60 with 45 funded leaves 15, so a
        // donation of 20 is refused with that figure rather than trimmed.
        var remaining = capacity.Value - Funded(ev, purpose, resource);
        if (remaining <= 0m) return "This purpose is already fully funded for the event.";
        if (amount > remaining) return $"Only {remaining:0.##} more {resource} can fund this purpose for the event.";
        // Only stock above the recovery reserve can be donated, unlike Enroll's prepayment.
        if (c.Depot.GetValueOrDefault(resource) - c.RecoveryProtected.GetValueOrDefault(resource) < amount)
            return "Insufficient donatable home stock; fallback recovery supplies are reserved for home use.";
        c.Depot[resource] = c.Depot.GetValueOrDefault(resource) - amount;
        // Id and Sequence take the same counter value; Sequence sets the order in which
        // SettleDonations consumes donations across companies.
        var donation = new NationalDonation { Id = $"donation-{w.NextEntityId}", Sequence = w.NextEntityId++, Event = number, Purpose = purpose, Resource = resource, Amount = amount };
        c.National.Donations.Add(donation);
        if (!ev.Funded.TryGetValue(purpose, out var lot)) ev.Funded[purpose] = lot = new();
        lot[resource] = lot.GetValueOrDefault(resource) + amount;
        EventLog.Log(w, c, $"Donated {amount:0.##} {resource} to national event {number} for {PurposeName(purpose)}. Unused goods return to the exchange afterward without donation valor.", "National", "nation");
        return null;
    }

    /// <summary>
    /// The reserve takes any resource in ReserveResources up to ReserveCap, and an advantage takes
    /// only resources in its Cost, up to that cost; anything else gives null.
    /// </summary>
    public static decimal? Capacity(string purpose, string resource)
    {
        if (purpose == ReservePurpose) return NationalContent.ReserveResources.Contains(resource) ? NationalContent.ReserveCap : null;
        if (!NationalContent.Advantages.TryGetValue(purpose, out var adv) || !adv.Cost.TryGetValue(resource, out var amount)) return null;
        return amount;
    }

    /// <summary>
    /// An unknown purpose is shown by its raw id.
    /// </summary>
    public static string PurposeName(string purpose) => purpose == ReservePurpose ? "the army reserve" :
        NationalContent.Advantages.TryGetValue(purpose, out var a) ? a.Name.ToLowerInvariant() : purpose;

    /// <summary>
    /// Pooled amount donated for that purpose and resource, 0 when nothing was.
    /// </summary>
    public static decimal Funded(NationalEventState ev, string purpose, string resource) =>
        ev.Funded.TryGetValue(purpose, out var lot) ? lot.GetValueOrDefault(resource) : 0m;

    /// <summary>
    /// Get-or-create: a missing event number is added to the world's list, so even a lookup can
    /// change state.
    /// </summary>
    public static NationalEventState EventState(WorldState w, int number)
    {
        var state = w.Nation.Events.FirstOrDefault(e => e.Number == number);
        if (state is null) w.Nation.Events.Add(state = new NationalEventState { Number = number });
        return state;
    }

    /// <summary>
    /// Only the event numbered one below EventsScheduled and marked "active" counts; without it the
    /// sector hooks and ReturnReserve do nothing.
    /// </summary>
    static NationalEventState? ActiveEvent(WorldState w) =>
        w.Nation.Events.FirstOrDefault(e => e.Number == w.Nation.EventsScheduled - 1 && e.Status == "active");

    /// <summary>
    /// Advances one company's tour records: sends Enrolled troops off at the cutoff, clears
    /// Rejected and Cancelled records once their march ends, then settles due Served records. It
    /// loops over a copy because records are removed along the way.
    /// </summary>
    public static void Tick(WorldState w, CompanyState c)
    {
        var tours = c.National.Tours;
        if (tours.Count == 0) return;
        var next = NextEvent(w);
        foreach (var record in tours.ToArray())
        {
            var troop = SimulationIndexes.FindTroop(c, record.TroopId);
            // An Enrolled record for another event number, or any Enrolled record once the cutoff
            // is reached, is decided now.
            if (record.Status == Enrolled && (record.Event != next.Number || w.ElapsedTicks >= next.Cutoff))
            {
                // A missed event is refunded without checking the troop; otherwise the first
                // DepartureBlock reason, if any, ends the enrollment.
                var why = record.Event != next.Number ? "missed its event" : DepartureBlock(c, troop!);
                if (why is not null) { RefundHome(c, record, troop); tours.Remove(record); c.Revision++; EventLog.Log(w, c, $"{troop?.Name ?? "A committed troop"} {why} when it had to leave for national muster; no tour reward. Prepaid supplies stay at home.", "National", troop is null ? null : EventSubject.Troop(troop.Id)); continue; }
                // Departure refreshes timing from the current schedule; with a scheduled battle,
                // MusterArrivalTick works out to the battle tick because Cutoff is
                // MusterMarchTicks before it.
                record.Status = Traveling; record.StartTick = next.Muster; record.ReturnTick = next.Battle;
                troop!.Assignment = "national-travel"; troop.MusterArrivalTick = next.Cutoff + NationalContent.MusterMarchTicks;
                troop.TourUntilTick = record.ReturnTick; troop.Abilities.LastActivityTick = w.ElapsedTicks;
                c.Revision++; EventLog.Log(w, c, $"{troop.Name} departed for the national muster point with its prepaid supplies.", "National", EventSubject.Troop(troop.Id));
            }
            else if (record.Status is Rejected or Cancelled && w.ElapsedTicks >= record.ReturnTick)
            {
                // Only a living troop is released; a fallen one keeps its state.
                if (troop is not null && troop.Alive) { troop.TourUntilTick = 0L; troop.Assignment = "idle"; }
                // Supplies go to the home depot, or to the exchange when the home is Defeated.
                var destination = RefundReturn(c, record, troop);
                tours.Remove(record); c.Revision++;
                EventLog.Log(w, c, $"{troop?.Name ?? "A troop"} returned without a tour reward ({record.Reason}); prepaid supplies returned to the {destination}.", "National", troop is null ? null : EventSubject.Troop(troop.Id));
            }
        }
        // Served records are settled, grouped by event, once their return tick passes.
        if (AnyServedDue(w, tours)) SettleDue(w, c, tours);
    }

    /// <summary>
    /// Quick scan so the grouping in SettleDue runs only when something is due.
    /// </summary>
    static bool AnyServedDue(WorldState w, List<TourEnrollment> tours)
    {
        foreach (var r in tours)
            if (r.Status == Served && w.ElapsedTicks >= r.ReturnTick) return true;
        return false;
    }

    static void SettleDue(WorldState w, CompanyState c, List<TourEnrollment> tours)
    {
        // Groups are materialized first because SettleTour removes records from the same list.
        foreach (var group in tours.Where(r => r.Status == Served && w.ElapsedTicks >= r.ReturnTick).GroupBy(r => r.Event).ToArray())
            SettleTour(w, c, group.ToList());
    }

    /// <summary>
    /// Settles the due Served records of one event together: each adds its committed valor, each
    /// won sector adds one, and the summed contribution buys one valor per
    /// ContributionExperiencePerValor, capped at one per record. Contribution 250 at 100 per valor
    /// gives 2 units, which two or more records keep and a single record cuts to 1.
    /// </summary>
    static void SettleTour(WorldState w, CompanyState c, List<TourEnrollment> records)
    {
        var committed = 0; var victories = 0; double contribution = 0;
        foreach (var record in records)
        {
            committed += CommittedValor(NationalContent.Tiers[record.Tier], NationalContent.Duties[record.Duty]);
            if (record.SectorWon) victories++;
            contribution += record.Contribution;
            var troop = c.Troops.FirstOrDefault(x => x.Id == record.TroopId);
            // Fallen troops were already marked by OnSectorSettled; only survivors are released
            // here.
            if (troop is not null && troop.Alive && !record.Fallen)
            {
                troop.TourUntilTick = 0L; troop.Assignment = "idle";
                EventLog.Log(w, c, $"{troop.Name} returned from national service.", "National", EventSubject.Troop(troop.Id));
            }
            // Counted for every record, fallen ones included.
            ValorSystem.OnTourCompleted(c);
            c.National.Tours.Remove(record);
        }
        var maximumUnits = (int)Math.Floor(contribution / NationalContent.ContributionExperiencePerValor);
        var award = Math.Min(maximumUnits, records.Count);
        var total = committed + victories + award;
        c.Valor += total; c.Revision++;
        var fallen = records.Count(r => r.Fallen);
        // records is never empty because it comes from a GroupBy group.
        EventLog.Log(w, c, $"National tour for event {records[0].Event} settled: {records.Count} committed troop{(records.Count == 1 ? "" : "s")}{(fallen > 0 ? $" ({fallen} fell)" : "")} earned {total} valor ({committed} committed-tour, {victories} victory, {award} contribution).", "National", "nation");
    }

    /// <summary>
    /// Drops Enrolled records when the home is lost, without refund: the prepaid food and gold stay
    /// spent and the troop's medical share is cleared. Traveling and later records are left to
    /// their normal paths.
    /// </summary>
    public static void HomeLost(WorldState w, CompanyState c)
    {
        foreach (var record in c.National.Tours.Where(r => r.Status == Enrolled).ToArray())
        {
            var troop = c.Troops.FirstOrDefault(x => x.Id == record.TroopId);
            if (troop is not null) troop.TourMedical = 0m;
            c.National.Tours.Remove(record);
        }
    }

    /// <summary>
    /// Runs muster for event EventsScheduled and returns the accepted troops. A Traveling troop is
    /// accepted if alive, assigned "national-muster" and still eligible; otherwise it is Rejected
    /// and marches home. An Enrolled record at this point never departed and is refunded. A living
    /// troop with no record whose TourUntilTick equals legacyMarker gets a Legacy record at
    /// standard tier and default duty, which skips the eligibility check and is accepted directly.
    /// </summary>
    public static List<TroopState> Muster(WorldState w, CompanyState c, long legacyMarker)
    {
        var number = w.Nation.EventsScheduled;
        var accepted = new List<TroopState>();
        // Enrolled records whose troop left the company are unreachable by the per-troop loop, so
        // they are removed first, without refund.
        foreach (var stale in c.National.Tours.Where(r => r.Event == number && r.Status == Enrolled &&
            c.Troops.All(t => t.Id != r.TroopId)).ToArray()) c.National.Tours.Remove(stale);
        foreach (var t in c.Troops)
        {
            var record = c.National.Tours.FirstOrDefault(r => r.TroopId == t.Id && r.Event == number && r.Status is Enrolled or Traveling);
            if (record is null)
            {
                if (!t.Alive || t.TourUntilTick != legacyMarker || c.National.Tours.Any(r => r.TroopId == t.Id)) continue;
                record = new TourEnrollment { Id = $"tour-{w.NextEntityId++}", TroopId = t.Id, Event = number, Tier = "standard", Duty = DefaultDuty(t.JobId), Legacy = true, Status = Traveling };
                c.National.Tours.Add(record);
            }
            else
            {
                if (record.Status == Enrolled)
                {
                    RefundHome(c, record, t); c.National.Tours.Remove(record);
                    EventLog.Log(w, c, $"{t.Name} never left for national muster; no tour reward.", "National", EventSubject.Troop(t.Id));
                    continue;
                }
                // The reason comes from a literal or from Ineligible; its trailing period is
                // trimmed before it becomes the record's reason.
                var why = !t.Alive ? "fell before muster" :
                    t.Assignment != "national-muster" ? "did not reach the muster point before the cutoff" :
                    Ineligible(c, t, NationalContent.Tiers[record.Tier], NationalContent.Duties[record.Duty]);
                if (why is not null)
                {
                    MarchHome(w, record, t, Rejected, why.TrimEnd('.'));
                    EventState(w, number).RejectedTroops++;
                    EventLog.Log(w, c, $"{t.Name} was rejected at national muster: {why.TrimEnd('.')}. No tour reward; the troop marches home with its prepaid supplies.", "National", EventSubject.Troop(t.Id));
                    continue;
                }
            }
            // Accepted tours return 12600 ticks after muster, saturating at long.MaxValue.
            record.Status = Accepted; record.StartTick = w.ElapsedTicks; record.ReturnTick = Add(w.ElapsedTicks, 12600L);
            // Zeroing the prepaid and protected amounts marks the supplies as used, so no later
            // refund returns them.
            record.PrepaidFood = 0m; record.PrepaidGold = 0m; record.ProtectedFood = 0m; record.ProtectedGold = 0m;
            t.TourUntilTick = record.ReturnTick; EventState(w, number).AcceptedTroops++;
            accepted.Add(t);
        }
        return accepted;
    }

    /// <summary>
    /// Falls back to "standard" when the troop has no Accepted record.
    /// </summary>
    public static string TierOf(CompanyState c, string troopId) =>
        c.National.Tours.FirstOrDefault(r => r.TroopId == troopId && r.Status == Accepted)?.Tier ?? "standard";

    /// <summary>
    /// Lazily yields sectors tier by tier in ascending EnemyMargin, each with up to seven
    /// participants of that tier in roster order; nine standard participants give sectors of seven
    /// and two. A participant whose tier matches no Tiers entry lands in no sector.
    /// </summary>
    public static IEnumerable<(string Tier, NationalParticipant[] Group)> Sectors(WorldState w, List<NationalParticipant> roster)
    {
        foreach (var tier in NationalContent.Tiers.Values.OrderBy(t => t.EnemyMargin))
            foreach (var group in roster.Where(p => TierOf(w.Companies[p.CompanyId], p.TroopId) == tier.Id).Chunk(7))
                yield return (tier.Id, group);
    }

    /// <summary>
    /// Participants plus the tier's margin minus two, floored at zero: seven participants at margin
    /// 1 face 6, one participant at margin 0 faces 0.
    /// </summary>
    public static int OpposedCount(string tier, int participants) =>
        Math.Max(0, participants + NationalContent.Tiers[tier].EnemyMargin - 2);

    /// <summary>
    /// Marks the event active, completes each threshold advantage whose every cost is fully funded,
    /// and opens the hospital and reserve stocks from their funded medical. Funding short of an
    /// advantage's cost completes nothing and is returned later by SettleDonations.
    /// </summary>
    public static void BeginBattle(WorldState w, int number)
    {
        var ev = EventState(w, number); ev.Status = "active";
        foreach (var adv in NationalContent.Advantages.Values.Where(a => a.Threshold))
            if (adv.Cost.All(cost => Funded(ev, adv.Id, cost.Key) >= cost.Value)) ev.Completed.Add(adv.Id);
        ev.HospitalStock = Funded(ev, "field-hospital", "medical");
        ev.ReserveStock = Funded(ev, ReservePurpose, "medical");
        // Each company is told only when at least one advantage completed.
        foreach (var c in w.Companies.Values)
            if (ev.Completed.Count > 0)
                EventLog.Log(w, c, $"National event {number}: completed shared advantages {string.Join(", ", ev.Completed.Select(PurposeName))} support every sector.", "National", "nation");
    }

    /// <summary>
    /// Applies completed advantages to the sector's enemies: palisade shifts each enemy's Position
    /// by its Power, and siege-battery cuts Health by that fraction but not below 1. Power 0.25
    /// turns 80 health into 60 and leaves 1 health at 1. Other completed ids have no effect here.
    /// </summary>
    public static void PrepareSector(WorldState w, NationalSectorState sector)
    {
        var ev = ActiveEvent(w);
        if (ev is null) return;
        foreach (var id in ev.Completed)
        {
            var adv = NationalContent.Advantages[id];
            foreach (var enemy in sector.Combat.Enemies)
            {
                if (id == "palisade") enemy.Position += (float)adv.Power;
                else if (id == "siege-battery") enemy.Health = Math.Max(1d, enemy.Health * (1d - adv.Power));
            }
        }
    }

    /// <summary>
    /// Spends the shared stocks on one sector: first the field hospital heals wounded, deployed
    /// people in combat-list order until its stock runs out, then the reserve refills combat medics
    /// in ordinal troop-id order.
    /// </summary>
    public static void SupportSector(WorldState w, NationalSectorState sector)
    {
        var ev = ActiveEvent(w);
        if (ev is null || (ev.HospitalStock <= 0m && ev.ReserveStock <= 0m)) return;
        foreach (var t in sector.Combat.Troops)
        {
            if (ev.HospitalStock <= 0m) break;
            if (!t.Alive || t.Cell < 0 || t.Kind != "Person" || t.Health >= t.MaxHealth) continue;
            // The heal is capped by HospitalHealPerTick and the missing health, the dose is
            // rounded to six decimals and limited by the stock, and the heal is then cut to what
            // that dose pays for. With 2 per tick, 5 missing, 0.5 doses per health and 0.4 stock,
            // 0.4 is used and 0.8 healed.
            var amount = Math.Min(NationalContent.HospitalHealPerTick, t.MaxHealth - t.Health);
            var consumed = Math.Min(ev.HospitalStock, decimal.Round((decimal)amount * NationalContent.HospitalDosesPerHealth, 6));
            if (consumed <= 0m) break;
            amount = Math.Min(amount, (double)(consumed / NationalContent.HospitalDosesPerHealth));
            ev.HospitalStock -= consumed; t.Health += amount;
        }
        foreach (var p in sector.Participants.OrderBy(p => p.TroopId, StringComparer.Ordinal))
        {
            // An empty reserve ends the whole call, not just this troop.
            if (ev.ReserveStock <= 0m) return;
            var t = w.Companies[p.CompanyId].Troops.First(t => t.Id == p.TroopId);
            // Only living combat medics carrying no more than ReserveRefillThreshold are topped up
            // to PackCapacity; ReserveDrawn keeps the sector's total so ReturnReserve can cap
            // refunds.
            if (!t.Alive || !AbilityContent.IsCombatMedic(t.JobId) || t.CarriedMedical > NationalContent.ReserveRefillThreshold) continue;
            var amount = Math.Min(MedicalLogisticsContent.PackCapacity - t.CarriedMedical, ev.ReserveStock);
            if (amount <= 0m) continue;
            t.CarriedMedical += amount; ev.ReserveStock -= amount; sector.ReserveDrawn += amount;
        }
    }

    /// <summary>
    /// Puts unused medical back into the event reserve, at most what this sector drew, and returns
    /// the amount credited: drawn 30 with 45 unused returns 30. Without a draw or an active event
    /// it returns 0.
    /// </summary>
    public static decimal ReturnReserve(WorldState w, NationalSectorState sector, decimal unused)
    {
        if (sector.ReserveDrawn <= 0m) return 0m;
        var ev = ActiveEvent(w);
        if (ev is null) return 0m;
        var amount = Math.Min(unused, sector.ReserveDrawn);
        ev.ReserveStock += amount; sector.ReserveDrawn -= amount;
        return amount;
    }

    /// <summary>
    /// Records one troop's sector result. With an Accepted record, the record becomes Served with
    /// its win, contribution and death, and valor waits for Tick; a living troop stays away until
    /// the record's ReturnTick and at least one tick past now. Without one, a survivor marches home
    /// for ReturnMarchTicks and a fallen troop earns the company 2 valor at once.
    /// </summary>
    public static void OnSectorSettled(WorldState w, CompanyState c, TroopState t, bool won, double contribution)
    {
        var record = c.National.Tours.FirstOrDefault(r => r.TroopId == t.Id && r.Status == Accepted);
        if (record is null)
        {
            if (t.Alive) { t.TourUntilTick = w.ElapsedTicks + NationalContent.ReturnMarchTicks; t.Assignment = "returning-national"; }
            else { t.TourUntilTick = 0L; t.Assignment = "fallen"; c.Valor += 2; ValorSystem.OnTourCompleted(c); }
            return;
        }
        record.Status = Served; record.SectorWon = won; record.Contribution = contribution; record.Fallen = !t.Alive;
        if (t.Alive) { t.TourUntilTick = Math.Max(record.ReturnTick, w.ElapsedTicks + 1L); t.Assignment = "returning-national"; }
        else { t.TourUntilTick = 0L; t.Assignment = "fallen"; }
    }

    /// <summary>
    /// Settles donations of the active event, counting what the battle used.
    /// </summary>
    public static void OnBattleSettled(WorldState w)
    {
        var ev = ActiveEvent(w);
        if (ev is not null) SettleDonations(w, ev, true);
    }

    /// <summary>
    /// Settles an event that had no battle: nothing counts as used, so every unsettled donation
    /// goes back to the exchange. An event already settled is skipped.
    /// </summary>
    public static void OnEventWithoutBattle(WorldState w, int number)
    {
        var ev = w.Nation.Events.FirstOrDefault(e => e.Number == number);
        if (ev is not null && ev.Status != "settled") SettleDonations(w, ev, false);
    }

    /// <summary>
    /// Builds how much of each purpose and resource was used, then consumes unsettled donations
    /// from all companies in Sequence order against it.
    /// </summary>
    static void SettleDonations(WorldState w, NationalEventState ev, bool battle)
    {
        var remainingNeed = new Dictionary<(string, string), decimal>();
        if (battle)
        {
            foreach (var id in ev.Completed)
                foreach (var cost in NationalContent.Advantages[id].Cost)
                    remainingNeed[(id, cost.Key)] = cost.Value;
            // Hospital and reserve usage is funding minus remaining stock, so medical returned
            // through ReturnReserve counts only if it arrives before settlement ends the active
            // status.
            remainingNeed[("field-hospital", "medical")] = Funded(ev, "field-hospital", "medical") - ev.HospitalStock;
            remainingNeed[(ReservePurpose, "medical")] = Funded(ev, ReservePurpose, "medical") - ev.ReserveStock;
        }
        var points = new Dictionary<string, decimal>();
        foreach (var (c, donation) in w.Companies.Values.OrderBy(c => c.Id, StringComparer.Ordinal)
            .SelectMany(c => c.National.Donations.Where(d => d.Event == ev.Number && !d.Settled).Select(d => (c, d)))
            .OrderBy(x => x.d.Sequence))
        {
            var key = (donation.Purpose, donation.Resource);
            // Earlier donations are used first: a need of 60 timber with donations of 40 and then
            // 30 consumes 40 and 20, returning 10 to the second donor.
            var consumed = Math.Min(donation.Amount, Math.Max(0m, remainingNeed.GetValueOrDefault(key)));
            remainingNeed[key] = remainingNeed.GetValueOrDefault(key) - consumed;
            donation.Consumed = consumed; donation.Returned = donation.Amount - consumed; donation.Settled = true;
            // Unused goods go to the exchange, not the depot.
            if (donation.Returned > 0m) c.Exchange[donation.Resource] = c.Exchange.GetValueOrDefault(donation.Resource) + donation.Returned;
            ev.Consumed += donation.Consumed; ev.Returned += donation.Returned;
            // Points accrue only for consumed goods, weighted by the resource's DonationPoints; a
            // company with unsettled donations gets an entry even when nothing was consumed.
            points[c.Id] = points.GetValueOrDefault(c.Id) + donation.Consumed * NationalContent.DonationPoints[donation.Resource];
            c.Revision++;
        }
        foreach (var (companyId, total) in points)
        {
            // Valor is points divided by DonationPointsPerValor and floored, and the remainder is
            // not carried to a later event.
            var c = w.Companies[companyId]; var earned = (int)decimal.Floor(total / NationalContent.DonationPointsPerValor); c.Valor += earned;
            var settled = c.National.Donations.Where(d => d.Event == ev.Number).ToList();
            EventLog.Log(w, c, $"National event {ev.Number} donations settled: {settled.Sum(d => d.Consumed):0.##} goods used, {settled.Sum(d => d.Returned):0.##} returned unused to the exchange; {earned} donation valor.", "National", "nation");
            var old = c.National.Donations.Where(d => d.Settled).ToList();
            foreach (var stale in old.Take(Math.Max(0, old.Count - RetainedSettledDonations))) c.National.Donations.Remove(stale);
        }
        // Clearing the stocks and the active status leaves later sector hooks and ReturnReserve
        // nothing to work with for this event.
        ev.Status = "settled"; ev.HospitalStock = 0m; ev.ReserveStock = 0m;
        var events = w.Nation.Events.Where(e => e.Status == "settled").ToList();
        foreach (var stale in events.Take(Math.Max(0, events.Count - RetainedEvents))) w.Nation.Events.Remove(stale);
    }

    /// <summary>
    /// Projects every event into an anonymous object with lowercase property names, collected into
    /// a list.
    /// </summary>
    public static object PublicEvents(WorldState w) => w.Nation.Events.Select(e => new
    {
        number = e.Number, status = e.Status, funded = e.Funded, completed = e.Completed,
        reserve = e.ReserveStock, hospital = e.HospitalStock, consumed = e.Consumed, returned = e.Returned,
        accepted = e.AcceptedTroops, rejected = e.RejectedTroops
    }).ToList();

    /// <summary>
    /// The full amount leaves the depot, unprotected stock first; only the part that the
    /// unprotected stock cannot cover also leaves RecoveryProtected. Returns that protected part,
    /// which is 0 when nothing was reserved.
    /// </summary>
    static decimal Take(CompanyState c, string resource, decimal amount)
    {
        c.Depot[resource] = c.Depot.GetValueOrDefault(resource) - amount;
        if (!c.RecoveryProtected.TryGetValue(resource, out var reserved)) return 0m;
        // Depot 8 food with 6 reserved, taking 5: the depot drops to 3, the protected part is
        // min(6, 6 − 3) = 3, the reserve becomes 3 and 3 is returned.
        var protect = Math.Min(reserved, Math.Max(0m, reserved - c.Depot[resource]));
        c.RecoveryProtected[resource] = reserved - protect;
        return protect;
    }

    /// <summary>
    /// Undoes Take: the full prepaid food and gold return to the depot, the protected shares return
    /// to RecoveryProtected, and the troop's medical share returns too. Zeroing the amounts makes a
    /// second refund add nothing.
    /// </summary>
    static void RefundHome(CompanyState c, TourEnrollment record, TroopState? t)
    {
        Give(c.Depot, "food", record.PrepaidFood); Give(c.Depot, "gold", record.PrepaidGold);
        if (record.ProtectedFood > 0m) c.RecoveryProtected["food"] = c.RecoveryProtected.GetValueOrDefault("food") + record.ProtectedFood;
        if (record.ProtectedGold > 0m) c.RecoveryProtected["gold"] = c.RecoveryProtected.GetValueOrDefault("gold") + record.ProtectedGold;
        if (t is not null) { Give(c.Depot, "medical", t.TourMedical); t.TourMedical = 0m; }
        record.PrepaidFood = record.PrepaidGold = record.ProtectedFood = record.ProtectedGold = 0m;
    }

    /// <summary>
    /// While the home stands this is RefundHome. After defeat, only the prepaid amounts above their
    /// protected shares go to the exchange, with the medical share, and the record is zeroed.
    /// </summary>
    static string RefundReturn(CompanyState c, TourEnrollment record, TroopState? t)
    {
        if (c.Phase != "Defeated") { RefundHome(c, record, t); return "home depot"; }
        Give(c.Exchange, "food", record.PrepaidFood - record.ProtectedFood);
        Give(c.Exchange, "gold", record.PrepaidGold - record.ProtectedGold);
        if (t is not null) { Give(c.Exchange, "medical", t.TourMedical); t.TourMedical = 0m; }
        record.PrepaidFood = record.PrepaidGold = record.ProtectedFood = record.ProtectedGold = 0m;
        return "exchange (home lost)";
    }

    /// <summary>
    /// Ends a record early with a status, a reason and a return 300 ticks from now, which is 30
    /// seconds at Clock's ten ticks per second; a living troop stays away until then. Tick refunds
    /// the record afterwards.
    /// </summary>
    static void MarchHome(WorldState w, TourEnrollment record, TroopState? t, string status, string reason)
    {
        record.Status = status; record.Reason = reason; record.ReturnTick = w.ElapsedTicks + 300L;
        if (t is not null && t.Alive) { t.TourUntilTick = record.ReturnTick; t.Assignment = "returning-national"; }
    }

    /// <summary>
    /// Non-positive amounts leave the inventory untouched and create no key.
    /// </summary>
    static void Give(Dictionary<string, decimal> inventory, string resource, decimal amount)
    {
        if (amount > 0m) inventory[resource] = inventory.GetValueOrDefault(resource) + amount;
    }

    /// <summary>
    /// Clamps at long.MaxValue instead of overflowing for a positive delta, so the unscheduled
    /// value stays long.MaxValue.
    /// </summary>
    static long Add(long tick, long delta) => tick > long.MaxValue - delta ? long.MaxValue : tick + delta;
    /// <summary>
    /// Leaves long.MaxValue unchanged so an unscheduled tick stays unscheduled.
    /// </summary>
    static long Sub(long tick, long delta) => tick == long.MaxValue ? long.MaxValue : tick - delta;
    /// <summary>
    /// Ten ticks per second: minutes are tick / 600 and seconds (tick / 10) mod 60, so 1234 shows
    /// as 2:03 and 12600 as 21:00.
    /// </summary>
    static string Clock(long tick) => tick == long.MaxValue ? "unscheduled" : $"{tick / 600}:{(tick / 10) % 60:00}";
}
