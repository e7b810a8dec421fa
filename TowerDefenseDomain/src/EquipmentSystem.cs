/*
 * Runs a company's equipment: starter kits, workshop crafting, home repairs, supplier purchases,
 * and moving items between the home depot, the exchange and troop slots with supply runners.
 * Execute checks a player command and either applies it at once or queues a craft, repair or
 * delivery. Tick then advances those queues on every simulation step. Each item's Location string
 * ("HomeDepot", "Troop", "Transit", "Exchange", "Repair", "Lost", "Retired") says where it is, and
 * SetLocation clears TroopId and Slot whenever an item leaves a troop. HomeLost and Restart
 * redirect deliveries still under way to the exchange when the home base falls and is rebuilt.
 */
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class EquipmentSystem {
    /// <summary>
    /// The six command types listed here are the six cases in Execute's switch.
    /// </summary>
    public static bool Handles(string type) => type is "equip" or "unequip" or "craft" or "repair" or "buy-gear" or "collect-gear";

    /// <summary>
    /// Counts a troop as busy while it is the smith of a queued craft or the runner of a delivery,
    /// even if its Assignment already reads idle. Dispatch uses it to pick runners, and the craft
    /// command uses it to check artisans.
    /// </summary>
    public static bool IsBusy(EquipmentState gear, string troopId) =>
        gear.Crafts.Any(e => e.SmithId == troopId) || gear.Deliveries.Any(d => d.RunnerId == troopId);

    /// <summary>
    /// An item with no listed jobs fits everyone. Otherwise the troop's job must be listed, or
    /// share a Discipline with a listed job. For example, a template listing only "weaponsmith"
    /// fits an armorsmith when both jobs have the same Discipline in AbilityContent. A jobId
    /// missing from AbilityContent passes only through the first two tests.
    /// </summary>
    public static bool CompatibleJob(EquipmentTemplate template, string jobId) {
        return template.Jobs.Length == 0 || template.Jobs.Contains(jobId) ||
            AbilityContent.Jobs.TryGetValue(jobId, out var current) &&
            template.Jobs.Any(id => AbilityContent.Jobs.TryGetValue(id, out var compatible) &&
                compatible.Discipline == current.Discipline);
    }

    /// <summary>
    /// Counts only functional items worn by this troop that its own company owns, or any owner's
    /// items when OwnerCompanyId is empty. A weapon means a sword, pike or bow, and any job not
    /// named in the switch yields false.
    /// </summary>
    public static bool HasRequiredTool(EquipmentState gear, TroopState troop, string nextJobId) {
        var items = gear.Items.Where(i => (i.OwnerId == troop.OwnerCompanyId || troop.OwnerCompanyId == "") &&
            i.Location == "Troop" && i.TroopId == troop.Id && i.Functional).ToArray();
        var weapon = items.Any(i => i.TemplateId is "sword" or "pike" or "bow");
        return nextJobId switch {
            "sentinel" => weapon && items.Any(i => i.TemplateId == "shield"),
            "rearguard" => weapon,
            "weaponsmith" or "armorsmith" or "repair-artisan" => items.Any(i => i.TemplateId == "smith-tools"),
            "bulwark" => weapon && items.Any(i => i.TemplateId == "shield"),
            "bondwarden" => weapon,
            "frost-adept" => items.Any(i => i.TemplateId == "focus"),
            "antidote-specialist" or "trauma-specialist" => items.Any(i => i.TemplateId == "medic-kit"),
            _ => false
        };
    }

    /// <summary>
    /// Issues each eligible living troop its starter kit at most once, so repeated calls from
    /// Restart skip troops already served. Starter gear is home-use-only in every generation after
    /// the first.
    /// </summary>
    public static void Bootstrap(WorldState w, CompanyState c, EquipmentState gear) {
        foreach (var troop in c.Troops.Where(t => t.IntroEligible && t.Alive)) {
            // HashSet.Add returns false for an id already recorded, which is the once-per-troop
            // guard.
            if (!gear.StarterIssued.Add(troop.Id)) continue;
            var weapon = Create(w, c, gear, troop.Career == "Military" ? "starter-weapon" : "starter-tool", "Troop");
            // StarterForTroopId reserves the item for this recruit; CanEquip refuses it to anyone
            // else until OnJobTrained clears the reservation.
            weapon.TroopId = troop.Id; weapon.Slot = "main-hand"; weapon.StarterForTroopId = troop.Id; weapon.HomeUseOnly = c.Generation > 0;
            if (troop.Career == "Military") {
                var armor = Create(w, c, gear, "leather-armor", "Troop"); armor.TroopId = troop.Id; armor.Slot = "armor"; armor.HomeUseOnly = c.Generation > 0;
            }
            // A troop that is already trained turns its fresh starter into job gear straight away.
            if (troop.JobId != "recruit") OnJobTrained(w, c, gear, troop);
        }
    }

    /// <summary>
    /// Finds the troop's still-reserved starter, either worn or at the home depot, and turns it
    /// into the job's starter template. It clears the reservation so the item is not converted
    /// twice. If no such item exists, nothing happens.
    /// </summary>
    public static void OnJobTrained(WorldState w, CompanyState c, EquipmentState gear, TroopState troop) {
        var old = gear.Items.FirstOrDefault(i => i.StarterForTroopId == troop.Id && (i.Location == "HomeDepot" ||
            i.Location == "Troop" && i.TroopId == troop.Id) && i.TemplateId is "starter-weapon" or "starter-tool");
        if (old is null) return;
        old.TemplateId = EquipmentContent.StarterTemplate(troop.JobId); old.StarterForTroopId = null;
        if (troop.JobId == "shield-bearer") {
            // The extra shield goes to the off-hand only when the starter is worn and that slot is
            // empty; otherwise it waits at the home depot.
            bool carried = old.Location == "Troop" && !gear.Items.Any(i => i.Location == "Troop" && i.TroopId == troop.Id && i.Slot == "off-hand");
            var shield = Create(w, c, gear, "shield", carried ? "Troop" : "HomeDepot"); shield.HomeUseOnly = old.HomeUseOnly;
            if (carried) { shield.TroopId = troop.Id; shield.Slot = "off-hand"; }
        }
    }

    /// <summary>
    /// Returns null on success or a refusal message for the player. Every refusal comes before any
    /// state change, so a refused command leaves the state untouched.
    /// </summary>
    public static string? Execute(WorldState w, CompanyState c, EquipmentState gear, GameCommand command) {
        if (c.Phase == "Defeated") return "Restart the company before issuing equipment orders.";
        // Only items owned by this company match. For craft and unequip the same TargetId names a
        // troop instead, and this lookup is unused.
        var item = gear.Items.FirstOrDefault(i => i.Id == command.TargetId && i.OwnerId == c.Id);
        switch (command.Type) {
            case "craft":
                if (c.Phase == "Preparation") return "Production begins when defense starts; prepare the workshop and artisan first.";
                var artisan = c.Troops.FirstOrDefault(t => t.Id == command.TargetId && t.Alive &&
                    t.JobId is "forge-artisan" or "weaponsmith" or "armorsmith" && t.TrainingJobId is null &&
                    t.Progression.Course is null && t.TourUntilTick == 0);
                // IsBusy also catches a smith or runner whose Assignment was reset while it is
                // still listed on a craft or delivery.
                if (artisan is null || artisan.Assignment != "idle" || IsBusy(gear, artisan.Id)) return "Select an idle trained forge artisan.";
                if (!HasSmithTool(gear, artisan.Id)) return "The artisan needs functional equipped smith's tools.";
                if (!c.Facilities.Contains("workshop")) return "Build an equipment workshop first.";
                // A null Value becomes "", which fails the lookup. Starter templates cannot be
                // crafted.
                if (!EquipmentContent.Templates.TryGetValue(command.Value ?? "", out var recipe) || recipe.Id.StartsWith("starter-", StringComparison.Ordinal)) return "Unknown craft recipe.";
                if (artisan.JobId == "weaponsmith" && recipe.Id is not ("sword" or "pike" or "bow")) return "A weaponsmith specializes in weapon recipes.";
                if (artisan.JobId == "armorsmith" && recipe.Slot is not ("armor" or "off-hand")) return "An armorsmith specializes in armor and shield recipes.";
                // The savings fractions cut the material cost. For example, TimberCost 10 with
                // savings 0.2 means 8 timber paid. The rate is fixed here, and Tick refunds the
                // difference if the savings later rise.
                decimal timberSavings = AbilityIntegration.MaterialSavings(c, artisan, recipe, "timber", w.ElapsedTicks);
                decimal ironSavings = AbilityIntegration.MaterialSavings(c, artisan, recipe, "iron", w.ElapsedTicks);
                decimal paidTimber = recipe.TimberCost * (1 - timberSavings);
                decimal paidIron = recipe.IronCost * (1 - ironSavings);
                if (c.Depot.GetValueOrDefault("timber") < paidTimber || c.Depot.GetValueOrDefault("iron") < paidIron) return "Insufficient delivered timber or iron.";
                // The protected shares are measured before Spend lowers RecoveryProtected. Tick
                // uses them to restore protection on refunds and to mark the finished item
                // home-use-only.
                decimal protectedTimber = Math.Min(c.RecoveryProtected.GetValueOrDefault("timber"), paidTimber);
                decimal protectedIron = Math.Min(c.RecoveryProtected.GetValueOrDefault("iron"), paidIron);
                Spend(c, "timber", paidTimber); Spend(c, "iron", paidIron);
                artisan.Assignment = "crafting";
                // The post-increment shares the counter with Create, so craft ids and gear ids
                // never collide.
                gear.Crafts.Add(new() { Id = "craft-" + w.NextEntityId++, SmithId = artisan.Id, TemplateId = recipe.Id,
                    CompletesTick = w.ElapsedTicks + EquipmentContent.CraftTicks, PaidTimber = paidTimber, PaidIron = paidIron,
                    ProtectedTimber = protectedTimber, ProtectedIron = protectedIron, TimberSavings = timberSavings,
                    IronSavings = ironSavings });
                EventLog.Log(w, c, artisan.Name + " began crafting " + recipe.Name + "; ten minutes.", subject: EventSubject.Troop(artisan.Id));
                return null;
            case "repair":
                if (item is null || item.Location != "HomeDepot") return "Repairs require an item physically at the home depot.";
                if (item.PermanentWear >= 100) return "Permanently retired equipment cannot be repaired.";
                if (item.Durability >= 100) return "This item does not need repairs.";
                // One gold for each started ten points of missing durability, with a minimum of
                // one. Durability 73 gives 27/10 = 2.7, which rounds up to 3 gold.
                var price = Math.Max(1m, Math.Ceiling((decimal)(100 - item.Durability) / 10));
                if (c.Depot.GetValueOrDefault("gold") < price) return $"The home repair service costs {price} gold.";
                // If any recovery-protected gold exists, the repaired item becomes home-use-only.
                // The flag is only ever set here, never cleared.
                item.HomeUseOnly |= c.RecoveryProtected.GetValueOrDefault("gold") > 0;
                Spend(c, "gold", price);
                // Parking the item at "Repair" keeps it out of equip and transport until Tick
                // returns it.
                item.Location = "Repair"; gear.Repairs.Add(new() { ItemId = item.Id, CompletesTick = w.ElapsedTicks + EquipmentContent.RepairTicks });
                EventLog.Log(w, c, $"Repair specialist received {item.Id}; {price} gold, one minute.", subject: EventSubject.Item(item.Id));
                return null;
            case "buy-gear":
                if (c.Phase == "Preparation") return "National supplier orders begin with defense.";
                if (!EquipmentContent.Templates.TryGetValue(command.Value ?? "", out var purchase) || purchase.Id.StartsWith("starter-", StringComparison.Ordinal)) return "Unknown supplier item.";
                // Supplier purchases are paid from exchange gold, not depot gold. The new item
                // waits at the exchange until a collect-gear run brings it home.
                if (c.Exchange.GetValueOrDefault("gold") < purchase.BuyPrice) return "Deposit supplier payment gold at the exchange first.";
                c.Exchange["gold"] -= purchase.BuyPrice;
                Create(w, c, gear, purchase.Id, "Exchange");
                EventLog.Log(w, c, "Supplier delivered " + purchase.Name + " at the exchange; physical collection required.", "Market");
                return null;
            case "collect-gear":
                if (c.Phase == "Preparation") return "Exchange transport begins with defense.";
                if (item is null || item.Location != "Exchange") return "Select owned equipment held at the exchange.";
                return Dispatch(w, c, gear, item, null, null, "Collect");
            case "equip":
                if (item is null || item.Location != "HomeDepot" || item.PermanentWear >= 100) return "Select usable owned equipment at the home depot.";
                // Expects "troopId:slot" or "troopId:slot:route", for example
                // "t7:off-hand:off-road"; without a route the road is used.
                var target = (command.Value ?? "").Split(':');
                if (target.Length is not (2 or 3)) return "Use troopId:slot[:road|off-road] for equipment placement.";
                string gearRoute = target.Length == 3 ? target[2] : "road";
                if (!TransportSystem.ValidRoute(gearRoute)) return "Forward gear route must be road or off-road.";
                var requested = c.Troops.FirstOrDefault(t => t.Id == target[0]);
                // A slot already promised to an incoming delivery is refused before the fuller
                // CanEquip checks.
                if (gear.Deliveries.Any(d => d.TroopId == target[0] && d.Slot == target[1])) return "A physical delivery already reserves this troop slot.";
                string? refusal = CanEquip(c, gear, item, requested, target[1]);
                if (refusal is not null) return refusal;
                // CanEquip has already refused a null troop, so requested is set here. A troop at
                // home in zone 0 is equipped at once, and whatever held the slot goes back to the
                // depot.
                if (requested!.Cell < 0 && c.Zone == 0) { Swap(gear, item, requested.Id, target[1], "HomeDepot"); return null; }
                return Dispatch(w, c, gear, item, requested.Id, target[1], "Equip", gearRoute);
            case "unequip":
                // The troop must be alive, off tour and not travelling. Items on a troop away in
                // national service cannot be pulled.
                var wearer = c.Troops.FirstOrDefault(t => t.Id == command.TargetId && t.Alive && t.TourUntilTick == 0 && !TransportSystem.IsTraveling(c, t.Id));
                // Value is "slot" or "slot:route"; more than two parts is refused below.
                var parts = (command.Value ?? "").Split(':'); string slotName = parts[0]; string returnRoute = parts.Length == 2 ? parts[1] : "road";
                if (wearer is null || parts.Length > 2 || !EquipmentContent.Slots.Contains(slotName)) return "Select an available troop and one of its four equipment slots.";
                if (!TransportSystem.ValidRoute(returnRoute)) return "Forward gear route must be road or off-road.";
                if (gear.Deliveries.Any(d => d.TroopId == wearer.Id && d.Slot == slotName)) return "A physical delivery already reserves this troop slot.";
                if (Engaged(c, wearer)) return "Gear changes wait until the squad is out of combat.";
                var slotItem = gear.Items.FirstOrDefault(i => i.Location == "Troop" && i.TroopId == wearer.Id && i.Slot == slotName);
                if (slotItem is null) return "That slot is empty.";
                // At home in zone 0 the item returns at once, with no runner needed.
                if (wearer.Cell < 0 && c.Zone == 0) { SetLocation(slotItem, "HomeDepot"); return null; }
                // For Unequip, Dispatch leaves the item worn; the runner lifts it only on arrival
                // in Tick.
                return Dispatch(w, c, gear, slotItem, wearer.Id, slotName, "Unequip", returnRoute);
            default: return "Unknown equipment command.";
        }
    }

    /// <summary>
    /// Deposit draws on the company's own equipment state and sends the item to the exchange. It
    /// also needs a runner who is at home, off tour, not in a course and ready to act.
    /// </summary>
    public static string? Deposit(WorldState w, CompanyState c, EquipmentItem item) =>
        Dispatch(w, c, c.Equipment, item, null, null, "Deposit");

    private static string? Dispatch(WorldState w, CompanyState c, EquipmentState gear, EquipmentItem item,
        string? troopId, string? slot, string purpose, string route = "road") {
        // Items heavier than 50 cannot be carried, whatever the purpose.
        if (EquipmentContent.Templates[item.TemplateId].Weight > 50) return "This item exceeds the runner's carrying capacity.";
        // Runners are ordered by ordinal id, so the same state always picks the same runner.
        // Runners tied up in shipments, crafts, gear deliveries or medical trips are skipped.
        var runner = c.Troops.Where(t => t.Alive && t.JobId == "supply-runner" && t.TrainingJobId is null && t.Assignment == "idle" &&
            !c.Shipments.Any(s => s.RunnerId == t.Id) && !IsBusy(gear, t.Id) && !MedicalLogisticsSystem.IsBusy(c, t.Id) &&
            (purpose != "Deposit" || (t.Cell < 0 && t.TourUntilTick == 0 && t.Progression.Course is null &&
                t.Abilities.ActionReadyTick <= w.ElapsedTicks))).OrderBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
        if (runner is null) return "An idle trained supply runner is required for physical gear transport.";
        if (gear.Deliveries.Any(d => d.TroopId == troopId && d.Slot == slot && troopId is not null)) return "A delivery already reserves that troop slot.";
        // The runner stays reserved through its Assignment and the delivery entry until Tick
        // removes it.
        runner.Assignment = "gear-transit"; if (purpose != "Unequip") SetLocation(item, "Transit");
        // Arrival comes one gear leg from now. Collect and Deposit keep this first ReturnTick; the
        // other purposes reset it when they arrive.
        var delivery = new GearDelivery { ItemId = item.Id, RunnerId = runner.Id, TroopId = troopId, Slot = slot, Purpose = purpose, ArrivalTick = w.ElapsedTicks + TransportSystem.GearLegTicks, ReturnTick = w.ElapsedTicks + 600 };
        gear.Deliveries.Add(delivery);
        // Outside zone 0, trips to a troop also travel through TransportSystem on the chosen
        // route.
        if (troopId is not null && c.Zone > 0 && purpose is "Equip" or "Unequip")
            TransportSystem.BeginGear(w, c, delivery, route);
        return null;
    }

    /// <summary>
    /// Each step runs crafts first, then repairs, then deliveries. Lists are copied with ToArray so
    /// entries can be removed during the loops.
    /// </summary>
    public static void Tick(WorldState w, CompanyState c, EquipmentState gear) {
        foreach (var order in gear.Crafts.ToArray()) {
            var smith = c.Troops.FirstOrDefault(t => t.Id == order.SmithId && t.Alive);
            // A lost smith or a defeated company drops the order without refunding its materials.
            if (smith is null || c.Phase == "Defeated") { gear.Crafts.Remove(order); continue; }
            // While paused, the completion tick moves one tick later on every tick, so no progress
            // is made.
            if (c.Phase == "Preparation" || !c.Facilities.Contains("workshop")) { order.CompletesTick++; continue; }
            if (!HasSmithTool(gear, smith.Id)) { order.CompletesTick++; continue; }
            double multiplier = AbilityIntegration.WorkRate(w, c, smith) * (double)SupplySystem.ProductionMultiplier(smith);
            // Fractional speed adds up here until it reaches a whole tick. At multiplier 1.25,
            // four ticks add 1.0, so completion comes one tick sooner. At 0.5, two ticks add -1.0,
            // which truncates to -1 and pushes completion one tick later.
            order.WorkAdjustment += multiplier - 1;
            long whole = (long)Math.Truncate(order.WorkAdjustment);
            order.CompletesTick -= whole; order.WorkAdjustment -= whole;
            AbilityIntegration.Worked(w, smith, multiplier);
            // The tools wear only while work is actually done, at 0.1 active seconds per tick.
            if (multiplier > 0) RecordUse(gear, smith.Id, .1, false, c, w.ElapsedTicks);
            var recipe = EquipmentContent.Templates[order.TemplateId];
            decimal timberSavings = AbilityIntegration.MaterialSavings(c, smith, recipe, "timber", w.ElapsedTicks);
            decimal ironSavings = AbilityIntegration.MaterialSavings(c, smith, recipe, "iron", w.ElapsedTicks);
            // If the savings rise during a craft, the extra share is refunded, capped at what is
            // still paid. Protected material is restored first. For example, TimberCost 10 with
            // savings going from 0.1 to 0.3 refunds 2 timber and lowers PaidTimber from 9 to 7.
            // Falling savings never charge more.
            if (timberSavings > order.TimberSavings) {
                decimal amount = Math.Min(order.PaidTimber, recipe.TimberCost * (timberSavings - order.TimberSavings));
                decimal protectedAmount = Math.Min(amount, order.ProtectedTimber);
                Refund(c, "timber", amount, protectedAmount);
                order.PaidTimber -= amount; order.ProtectedTimber -= protectedAmount; order.TimberSavings = timberSavings;
            }
            if (ironSavings > order.IronSavings) {
                decimal amount = Math.Min(order.PaidIron, recipe.IronCost * (ironSavings - order.IronSavings));
                decimal protectedAmount = Math.Min(amount, order.ProtectedIron);
                Refund(c, "iron", amount, protectedAmount);
                order.PaidIron -= amount; order.ProtectedIron -= protectedAmount; order.IronSavings = ironSavings;
            }
            if (w.ElapsedTicks < order.CompletesTick) continue;
            // Smith skill starts at 0 and rises by one with each finished craft, which feeds into
            // the quality roll.
            double skill = gear.SmithSkill.GetValueOrDefault(smith.Id);
            var made = Create(w, c, gear, order.TemplateId, "HomeDepot");
            double abilityQuality = AbilityIntegration.QualityBonus(c, smith, recipe, w.ElapsedTicks) +
                WornAffix(gear, smith.Id, "craft-reroll");
            var rolled = EquipmentRolls.Roll(made.Id, made.TemplateId, skill, abilityQuality);
            // The item stays home-use-only if any protected material is still inside the order
            // after refunds.
            made.HomeUseOnly = order.ProtectedTimber > 0 || order.ProtectedIron > 0; made.Quality = rolled.Quality; made.Affixes = rolled.Affixes;
            gear.SmithSkill[smith.Id] = skill + 1;
            string affixes = made.Affixes.Count == 0 ? "" : "; " + string.Join(", ", made.Affixes.Select(a => EquipmentContent.DescribeAffix(a.Id, a.Value)));
            smith.Assignment = "idle"; gear.Crafts.Remove(order); c.Revision++;
            EventLog.Log(w, c, $"Crafted {EquipmentContent.Templates[made.TemplateId].Name}, quality +{made.Quality}%{affixes}.", "Completion", EventSubject.Item(made.Id));
        }
        // A due repair entry is always removed. Its item is restored only if it is still parked at
        // "Repair", so an item lost meanwhile stays lost.
        foreach (var repair in gear.Repairs.Where(r => r.CompletesTick <= w.ElapsedTicks).ToArray()) {
            var item = gear.Items.FirstOrDefault(i => i.Id == repair.ItemId);
            if (item is not null && item.Location == "Repair") {
                item.Durability = 100; item.Location = "HomeDepot"; c.Revision++;
                EventLog.Log(w, c, "Repair finished: " + (EquipmentContent.Templates.GetValueOrDefault(item.TemplateId)?.Name ?? item.TemplateId) + " is back at the home depot.", "Completion", EventSubject.Item(item.Id));
            }
            gear.Repairs.Remove(repair);
        }
        foreach (var delivery in gear.Deliveries.ToArray()) {
            var item = gear.Items.FirstOrDefault(i => i.Id == delivery.ItemId);
            var troop = c.Troops.FirstOrDefault(t => t.Id == delivery.RunnerId);
            // The item was handed over and nothing comes back. The runner walks home and is freed
            // at ReturnTick, except after HomeLost, which strands it at the exchange.
            if (item is null && delivery.Delivered && delivery.ReturningItemId is null && troop is not null && troop.Alive) {
                if (!delivery.StrandedAtExchange && w.ElapsedTicks >= delivery.ReturnTick) {
                    troop.Assignment = "idle"; gear.Deliveries.Remove(delivery); c.Revision++;
                }
                continue;
            }
            // A vanished item or a dead runner ends the trip. Anything it was carrying in transit,
            // outbound or returning, is marked Lost.
            if (item is null || troop is null || !troop.Alive) {
                if (item?.Location == "Transit") SetLocation(item, "Lost");
                if (gear.Items.FirstOrDefault(i => i.Id == delivery.ReturningItemId) is { Location: "Transit" } lostReturn) SetLocation(lostReturn, "Lost");
                gear.Deliveries.Remove(delivery); continue;
            }
            if (!delivery.Delivered && w.ElapsedTicks >= delivery.ArrivalTick) {
                // After HomeLost, deliveries end at the exchange and the runner shelters there.
                // Their ReturnTick of long.MaxValue keeps the finish check below from ever firing
                // until Restart.
                if (delivery.StrandedAtExchange) {
                    if (item.Location == "Transit") SetLocation(item, "Exchange");
                    delivery.Delivered = true; troop.Assignment = "exchange-refuge";
                } else if (delivery.Purpose == "RefugeReturn") {
                    if (item.Location == "Transit") SetLocation(item, "Exchange");
                    delivery.Delivered = true; delivery.ReturnTick = w.ElapsedTicks + TransportSystem.GearLegTicks;
                } else if (delivery.Purpose == "Collect") { SetLocation(item, "HomeDepot"); delivery.Delivered = true; }
                else if (delivery.Purpose == "Deposit") { SetLocation(item, "Exchange"); delivery.Delivered = true; }
                else {
                    var recipient = c.Troops.FirstOrDefault(t => t.Id == delivery.TroopId);
                    // If the recipient is gone, dead or away on tour, the item turns around and
                    // rides back with the runner.
                    if (recipient is null || !recipient.Alive || recipient.TourUntilTick > 0) {
                        if (item.Location == "Transit") SetLocation(item, "Transit"); delivery.Delivered = true; delivery.ReturningItemId = item.Id;
                    } else {
                        // The runner waits beside a squad in combat and retries on each tick. The
                        // return time keeps moving forward meanwhile.
                        if (Engaged(c, recipient)) { delivery.ReturnTick = w.ElapsedTicks + TransportSystem.GearLegTicks; continue; }
                        if (delivery.Purpose == "Unequip") {
                            if (item.Location == "Troop" && item.TroopId == recipient.Id) { SetLocation(item, "Transit"); delivery.ReturningItemId = item.Id; }
                            delivery.Delivered = true;
                        } else if (CanEquip(c, gear, item, recipient, delivery.Slot) is null) {
                            var old = gear.Items.FirstOrDefault(i => i.Location == "Troop" && i.TroopId == recipient.Id && i.Slot == delivery.Slot);
                            // Whatever held the slot is swapped out and carried home by the
                            // runner.
                            if (old is not null) { SetLocation(old, "Transit"); delivery.ReturningItemId = old.Id; }
                            item.Location = "Troop"; item.TroopId = recipient.Id; item.Slot = delivery.Slot; delivery.Delivered = true;
                        } else { delivery.Delivered = true; delivery.ReturningItemId = item.Id; }
                    }
                    delivery.ReturnTick = w.ElapsedTicks + TransportSystem.GearLegTicks;
                }
                c.Revision++;
            }
            // Once the return leg ends, any item the runner carried back reaches the home depot
            // and the runner is freed.
            if (delivery.Delivered && !delivery.StrandedAtExchange && w.ElapsedTicks >= delivery.ReturnTick) {
                if (gear.Items.FirstOrDefault(i => i.Id == delivery.ReturningItemId) is { Location: "Transit" } onward) SetLocation(onward, "HomeDepot");
                troop.Assignment = "idle"; gear.Deliveries.Remove(delivery); c.Revision++;
            }
        }
    }

    /// <summary>
    /// Quality scales each template bonus by a percentage before affixes are added. FlatArmor 4 at
    /// Quality 25 gives 4 × 1.25 = 5, plus armor affixes. The first functional main-hand item sets
    /// the weapon, and its range defaults to 1 when there is none.
    /// </summary>
    public static EquipmentBonuses GetBonuses(EquipmentState gear, string troopId) {
        EquipmentItem? weapon = null; double damage = 0, armor = 0, production = 0;
        foreach (var item in Worn(gear, troopId)) {
            // The worn index is filtered again so only items still in this troop's slots and
            // functional count.
            if (item.Location != "Troop" || item.TroopId != troopId || !item.Functional) continue;
            if (weapon is null && item.Slot == "main-hand") weapon = item;
            var template = EquipmentContent.Templates[item.TemplateId];
            damage += template.DamageBonus * (1 + item.Quality / 100.0) + AffixTotal(item, "damage");
            armor += template.FlatArmor * (1 + item.Quality / 100.0) + AffixTotal(item, "armor");
            production += template.ProductionBonus * (1 + item.Quality / 100.0) + AffixTotal(item, "production");
        }
        var weaponTemplate = weapon is null ? null : EquipmentContent.Templates.GetValueOrDefault(weapon.TemplateId);
        bool weaponBacked = weaponTemplate?.Id is "sword" or "pike" or "bow";
        bool unarmed = weaponTemplate is not null && !weaponBacked && weaponTemplate.Id is not "starter-tool" and not "starter-weapon";
        return new(damage, armor, 1 + production, weaponBacked, unarmed, weaponTemplate?.Range ?? 1);
    }

    /// <summary>
    /// Sums only affixes whose definition exists, is marked implemented and targets this stat;
    /// unknown affix ids add nothing.
    /// </summary>
    public static double AffixTotal(EquipmentItem item, string stat) {
        double total = 0;
        foreach (var affix in item.Affixes)
            if (EquipmentContent.Affixes.TryGetValue(affix.Id, out var definition) && definition.Implemented && definition.Stat == stat)
                total += affix.Value;
        return total;
    }

    /// <summary>
    /// Sums a stat over every functional item the troop wears; the craft roll uses it for
    /// "craft-reroll".
    /// </summary>
    private static double WornAffix(EquipmentState gear, string troopId, string stat) =>
        gear.Items.Where(i => i.Location == "Troop" && i.TroopId == troopId && i.Functional).Sum(i => AffixTotal(i, stat));

    /// <summary>
    /// With armor true, the armor and off-hand slots wear; otherwise only the main hand does.
    /// Durability falls 100 points per RepairIntervalSeconds of effective use. Permanent wear rises
    /// 100 points per LifetimeSeconds, and an item that reaches 100 is retired and leaves the slot.
    /// </summary>
    public static void RecordUse(EquipmentState gear, string troopId, double activeSeconds, bool armor = false,
        CompanyState? abilityCompany = null, long abilityTick = 0) {
        // Zero, negative, NaN or infinite durations change nothing.
        if (activeSeconds <= 0 || !double.IsFinite(activeSeconds)) return;
        TroopState? worker = null; bool workerLoaded = false;
        foreach (var item in Worn(gear, troopId)) {
            if (item.Location != "Troop" || item.TroopId != troopId || !item.Functional || (armor ? item.Slot is not ("armor" or "off-hand") : item.Slot != "main-hand")) continue;
            // The troop is looked up only once, and only if an item actually wears.
            if (!workerLoaded) { worker = abilityCompany is null ? null : SimulationIndexes.FindTroop(abilityCompany, troopId); workerLoaded = true; }
            // Wear resistance affixes never lower wear below MinWearFactor.
            double resistance = Math.Max(EquipmentContent.MinWearFactor, 1 - AffixTotal(item, "wear-resistance"));
            double effective = activeSeconds * resistance * (worker is null ? 1 : AbilityIntegration.WearFactor(abilityCompany!, worker, item, abilityTick));
            item.Durability = Math.Max(0, item.Durability - effective / EquipmentContent.RepairIntervalSeconds * 100);
            item.PermanentWear = Math.Min(100, item.PermanentWear + effective / EquipmentContent.LifetimeSeconds * 100);
            if (item.PermanentWear >= 100) SetLocation(item, "Retired");
        }
    }

    /// <summary>
    /// Dead troops that are not on tour give back their worn items, either to the depot or to the
    /// exchange. The set makes sure a duplicate troop id is handled only once.
    /// </summary>
    public static void RecoverDead(CompanyState c, EquipmentState gear, bool toExchange = false) {
        HashSet<string>? recovered = null;
        foreach (var troop in c.Troops)
            if (!troop.Alive && troop.TourUntilTick == 0 && troop.Id is not null && (recovered ??= new(StringComparer.Ordinal)).Add(troop.Id))
                foreach (var item in Worn(gear, troop.Id)) if (item.Location == "Troop" && item.TroopId == troop.Id) SetLocation(item, toExchange ? "Exchange" : "HomeDepot");
    }

    public static void LoseCarried(EquipmentState gear, string troopId) {
        foreach (var item in Worn(gear, troopId))
            if (item.Location == "Troop" && item.TroopId == troopId) SetLocation(item, "Lost");
    }

    /// <summary>
    /// A null troopId returns the whole item list, not a per-troop index.
    /// </summary>
    internal static List<EquipmentItem> Worn(EquipmentState gear, string? troopId) => troopId is null ? gear.Items : SimulationIndexes.Worn(gear, troopId);

    /// <summary>
    /// Only dead participants give up their worn gear: it goes to the exchange when the mission was
    /// secured, and is lost otherwise. Living participants keep theirs.
    /// </summary>
    public static void SettleNational(CompanyState owner, EquipmentState gear, IEnumerable<string> participantIds, bool secured) {
        var selected = participantIds.ToHashSet(StringComparer.Ordinal);
        foreach (var item in gear.Items.Where(i => i.Location == "Troop" && i.TroopId is not null && selected.Contains(i.TroopId) &&
            owner.Troops.Any(t => t.Id == i.TroopId && !t.Alive)).ToArray()) SetLocation(item, secured ? "Exchange" : "Lost");
    }

    public static void HomeLost(WorldState w, CompanyState c, EquipmentState gear) {
        // Troops on the move are runners of shipments, gear deliveries and medical trips, plus
        // travelling escorts. Their worn gear survives the fall of the home base.
        var travelers = c.Shipments.Select(d => d.RunnerId).Concat(gear.Deliveries.Select(d => d.RunnerId))
            .Concat(c.MedicalLogistics.Trips.Select(d => d.RunnerId)).Concat(TransportSystem.TravelingEscorts(c))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var item in gear.Items) {
            // Everything at the depot or under repair is lost. Worn gear survives only on troops
            // away on tour or on the move.
            if (item.Location is "HomeDepot" or "Repair") SetLocation(item, "Lost");
            else if (item.Location == "Troop" && !c.Troops.Any(t => t.Id == item.TroopId && (t.TourUntilTick > 0 || travelers.Contains(t.Id)))) SetLocation(item, "Lost");
        }
        foreach (var delivery in gear.Deliveries) {
            // Every delivery now ends at the exchange. The maximum ReturnTick stops Tick from ever
            // finishing it until Restart.
            delivery.StrandedAtExchange = true; delivery.ReturnTick = long.MaxValue;
            var outbound = gear.Items.FirstOrDefault(i => i.Id == delivery.ItemId);
            // An outbound item still in transit must arrive again, at the exchange, one leg from
            // now.
            if (outbound?.Location == "Transit") { delivery.Delivered = false; delivery.ArrivalTick = w.ElapsedTicks + TransportSystem.GearLegTicks; }
            // An item being carried back home goes straight to the exchange instead.
            if (gear.Items.FirstOrDefault(i => i.Id == delivery.ReturningItemId) is { Location: "Transit" } returning) SetLocation(returning, "Exchange");
            var runner = c.Troops.FirstOrDefault(t => t.Id == delivery.RunnerId);
            if (runner is not null && runner.Alive) runner.Assignment = "exchange-refuge";
        }
        // Queued crafts and repairs are cancelled without refunds.
        gear.Crafts.Clear(); gear.Repairs.Clear();
    }

    /// <summary>
    /// Releases the runners stranded at the exchange: each delivery becomes a RefugeReturn that
    /// ends one leg after the later of now and its arrival. Bootstrap then serves only troops that
    /// have not yet received a starter kit.
    /// </summary>
    public static void Restart(WorldState w, CompanyState c, EquipmentState gear) {
        foreach (var delivery in gear.Deliveries) {
            delivery.StrandedAtExchange = false; delivery.Purpose = "RefugeReturn";
            delivery.ReturnTick = Math.Max(w.ElapsedTicks, delivery.ArrivalTick) + TransportSystem.GearLegTicks;
        }
        Bootstrap(w, c, gear);
    }

    /// <summary>
    /// The checks run in order and the first failure message is returned; null means the item may
    /// be worn.
    /// </summary>
    private static string? CanEquip(CompanyState c, EquipmentState gear, EquipmentItem item, TroopState? troop, string slot) {
        if (troop is null || !troop.Alive || troop.TourUntilTick > 0 || troop.TrainingJobId is not null || troop.Progression.Course is not null || troop.Assignment == "teaching" || TransportSystem.IsTraveling(c, troop.Id))
            return "Select a living available troop outside training and national service.";
        if (troop.Kind != "Person") return "Companions and summons have no human equipment slots.";
        if (item.StarterForTroopId is not null && item.StarterForTroopId != troop.Id)
            return "This unselected starter package is reserved for its original recruit until initial training selects its kit.";
        if (Engaged(c, troop)) return "Gear changes require the squad to be out of combat.";
        var template = EquipmentContent.Templates[item.TemplateId];
        // The slot name must be known and must equal the template's own slot.
        if (!EquipmentContent.Slots.Contains(slot) || slot != template.Slot) return "This item does not fit that equipment slot.";
        if (!CompatibleJob(template, troop.JobId)) return "This item is incompatible with the troop's current discipline.";
        if (template.TwoHanded && gear.Items.Any(i => i.Location == "Troop" && i.TroopId == troop.Id && i.Slot == "off-hand"))
            return "Unequip the off hand before using a two-handed item.";
        if (slot == "off-hand" && gear.Items.Any(i => i.Location == "Troop" && i.TroopId == troop.Id && i.Slot == "main-hand" && EquipmentContent.Templates[i.TemplateId].TwoHanded))
            return "A two-handed main weapon occupies both hands.";
        return null;
    }
    /// <summary>
    /// Combat is judged for the whole company: any living enemy within the contact band engages
    /// every troop on the field (Cell &gt;= 0). Troops at home never count as engaged.
    /// </summary>
    private static bool Engaged(CompanyState c, TroopState troop) => troop.Cell >= 0 && c.Enemies.Any(e => e.Health > 0 && e.Position <= EnemyBehaviorSystem.ContactBand);
    /// <summary>
    /// Crafting needs functional smith tools in the main hand; Tick stalls orders that lose them.
    /// </summary>
    private static bool HasSmithTool(EquipmentState gear, string troopId) => Worn(gear, troopId).Any(i => i.Location == "Troop" && i.TroopId == troopId && i.Slot == "main-hand" && i.TemplateId == "smith-tools" && i.Functional);
    private static void Swap(EquipmentState gear, EquipmentItem item, string troopId, string slot, string oldLocation) {
        // Everything in the slot is sent to oldLocation and cleared before the new item takes its
        // place.
        foreach (var old in gear.Items.Where(i => i.Location == "Troop" && i.TroopId == troopId && i.Slot == slot).ToArray()) SetLocation(old, oldLocation);
        item.Location = "Troop"; item.TroopId = troopId; item.Slot = slot;
    }
    /// <summary>
    /// Adds the item to the list with no troop or slot; callers that want it worn set TroopId and
    /// Slot themselves.
    /// </summary>
    private static EquipmentItem Create(WorldState w, CompanyState c, EquipmentState gear, string template, string location) {
        var item = new EquipmentItem { Id = "gear-" + w.NextEntityId++, TemplateId = template, OwnerId = c.Id, Location = location }; gear.Items.Add(item); return item;
    }
    private static void SetLocation(EquipmentItem item, string location) { item.Location = location; item.TroopId = null; item.Slot = null; }
    /// <summary>
    /// Protected stock shrinks by the same amount but never below zero. Depot 10 and protected 3
    /// minus 5 leaves depot 5 and protected 0.
    /// </summary>
    private static void Spend(CompanyState c, string resource, decimal amount) { c.Depot[resource] = c.Depot.GetValueOrDefault(resource) - amount; if (c.RecoveryProtected.TryGetValue(resource, out var old)) c.RecoveryProtected[resource] = Math.Max(0, old - amount); }
    /// <summary>
    /// Adds both amounts back, creating the entries if they are missing.
    /// </summary>
    private static void Refund(CompanyState c, string resource, decimal amount, decimal protectedAmount) { c.Depot[resource] = c.Depot.GetValueOrDefault(resource) + amount; c.RecoveryProtected[resource] = c.RecoveryProtected.GetValueOrDefault(resource) + protectedAmount; }
}

/// <summary>
/// What a troop's worn, functional gear adds. HasTool is a main-hand item that is neither a
/// weapon nor a starter item.
/// </summary>
public record EquipmentBonuses(double DamageBonus, double FlatArmor, double ProductionMultiplier, bool HasWeapon, bool HasTool, double WeaponRange);
