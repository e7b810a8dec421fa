/*
 * Draws the construction panel, the gear-trade panel, the equipment and resource market panels and
 * the evacuation toggle. Button presses become named Command calls; none of these methods changes
 * company state itself. Market panels read offers from the world JSON through MarketOffers, which
 * drops sold and cancelled listings. They then page the offers with DrawOfferPages, which clamps
 * the page field it is given by reference before the caller skips into the list. Trading buttons
 * are enabled only outside the Preparation and Defeated phases.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TowerDefense.Content;
using TowerDefense.Domain;
using TowerDefense.Engine;

internal sealed partial class MarchGame : Game
{
    /// <summary>
    /// BuilderUnavailable drives both the header colour and every button that needs a builder. The
    /// builder! dereferences sit behind an enable condition of unavailable == null, which
    /// BuilderUnavailable returns only for a non-null troop.
    /// </summary>
    private void DrawConstruction()
    {
        var builder = Selected;
        var unavailable = BuilderUnavailable(builder);
        canvas.Text(builder is null ? "SELECT A TRAINED BUILDER IN THE ROSTER" : builder.Name + " / " + (unavailable ?? "READY TO BUILD"), 353, 282, unavailable == null ? Green : Gold, 1, 155);
        canvas.Text("UPFRONT DEPOT COSTS / TWO MINUTES BASE WORK / CONSTRUCTION RUNS DURING PREPARATION", 353, 305, Muted, 1, 155);
        var index = 0;
        foreach (var facility in GameContent.Facilities.Values)
        {
            // Facilities fill a two-column grid with columns 497 px apart and rows 142 px apart.
            // For example, index 3 gives column 1 and row 1, so x = 850 and y = 474.
            int x = 353 + index % 2 * 497, y = 332 + index / 2 * 142;
            var built = company.Facilities.Contains(facility.Id);
            var recovery = facility.Id == "recovery-tent";
            var project = company.Construction.Projects.FirstOrDefault(p => p.FacilityId == facility.Id);
            var art = ArtSprite("buildings/" + facility.Id + ".png", 64);
            // Unbuilt facilities draw at 55% white alpha; built ones pass a null tint to draw with
            // default colour.
            if (art is not null) canvas.Sprite(art, new Vector2(x + 420, y + 92), 1f, built ? default(Color?) : Color.White * 0.55f, false);
            canvas.Text(facility.Name, x, y, built ? Green : Gold, 2, 38);
            canvas.Text($"{facility.Timber} TIMBER + {facility.Iron} IRON + {facility.Gold} GOLD UPFRONT", x, y + 24, Muted, 1, 76);
            if (recovery) canvas.Text("HOME RECOVERY / FOOD + MEDICAL REQUIRED", x, y + 34, Gold, 1, 76);
            if (project is not null)
            {
                // Clamping the phase index means an out-of-range index reads the first or last
                // phase instead of throwing.
                var phase = ConstructionContent.Phases[Math.Clamp(project.PhaseIndex, 0, ConstructionContent.Phases.Count - 1)];
                // The ratio is clamped to 0..1, so work past the phase total never shows above
                // 100%.
                var progress = Math.Clamp(project.CompletedPhaseTicks / phase.WorkTicks, 0d, 1d);
                var worker = company.Troops.FirstOrDefault(t => t.Id == project.BuilderId);
                var pause = ConstructionSystem.PauseReason(ticks, company, project);
                // Remaining ticks are floored at zero and divided by 10 before WorkTime formats
                // them.
                canvas.Text($"{phase.Name} / {progress * 100:0}% / {WorkTime(Math.Max(0d, phase.WorkTicks - project.CompletedPhaseTicks) / 10d)} BASE LEFT", x, y + 44, Ink, 1, 76);
                canvas.Text("BUILDER: " + (worker?.Name ?? "UNASSIGNED"), x, y + 61, Muted, 1, 76);
                canvas.Text(pause == null ? recovery ? "WORKING / CONSTRUCTION INCOMPLETE" : "WORKING / FACILITY NOT YET OPERATIONAL" : "PAUSED: " + pause, x, y + 78, pause == null ? Green : Gold, 1, 76);
                // RESUME assigns the currently selected builder, not the project's previous one,
                // so it stays disabled until the selection is a ready builder.
                if (Btn("RESUME", x, y + 97, 116, company.Phase != "Defeated" && unavailable == null, false, false)) Command("assign-construction", facility.Id, builder!.Id);
                // PAUSE is only offered while the project has a builder attached.
                if (Btn("PAUSE", x + 124, y + 97, 84, company.Phase != "Defeated" && !string.IsNullOrEmpty(project.BuilderId), false, false)) Command("pause-construction", facility.Id, null);
                // Cancel has no confirmation step; the footer line warns that committed inputs are
                // lost.
                if (Btn("CANCEL: LOSE INPUTS", x + 216, y + 97, 249, company.Phase != "Defeated", false, false)) Command("cancel-construction", facility.Id, null);
            }
            else
            {
                canvas.Text(built ? recovery ? "COMPLETE / PASSIVE CARE WHEN SUPPLIED" : "COMPLETE / OPERATIONAL" : "NOT BUILT / IDLE BUILDER WITH FUNCTIONAL TOOLS REQUIRED", x, y + 48, built ? Green : Muted, 1, 76);
                // Missing depot keys count as zero, and all three resources must cover the upfront
                // cost.
                var affordable = company.Depot.GetValueOrDefault("timber") >= facility.Timber && company.Depot.GetValueOrDefault("iron") >= facility.Iron && company.Depot.GetValueOrDefault("gold") >= facility.Gold;
                if (!built && !affordable) canvas.Text("INSUFFICIENT DELIVERED DEPOT RESOURCES", x, y + 72, Red, 1, 76);
                // The argument order here is builder id, then facility id. The project commands
                // above pass the facility id first.
                if (Btn(built ? "BUILT" : "QUEUE CONSTRUCTION", x, y + 97, 465, !built && company.Phase != "Defeated" && unavailable == null && affordable, false, false)) Command("build", builder!.Id, facility.Id);
            }
            index++;
        }
        canvas.Text("PAUSE RETAINS PHASE WORK. CANCELLATION DESTROYS ALL COMMITTED INPUTS WITHOUT A REFUND.", 353, 770, Muted, 1, 155);
    }

    /// <summary>
    /// Returns null when the troop can build; otherwise it returns the first failing reason as
    /// display text. Company defeat is checked before any troop condition, and tools are checked
    /// last.
    /// </summary>
    private string? BuilderUnavailable(TroopState? troop)
    {
        if (company.Phase == "Defeated") return "COMPANY DEFEATED";
        if (troop is null || !troop.Alive || troop.JobId != "builder") return "TRAINED LIVING BUILDER REQUIRED";
        // Any attached project makes the builder occupied, even a project on another facility, so
        // one builder cannot hold two projects at once.
        if (troop.Assignment != "idle" || troop.Cell >= 0 || troop.TrainingJobId != null || troop.Progression.Course is not null || troop.TourUntilTick > 0
            || EquipmentSystem.IsBusy(company.Equipment, troop.Id)
            || company.Shipments.Any(s => s.RunnerId == troop.Id)
            || company.Construction.Projects.Any(p => p.BuilderId == troop.Id))
            return "BUILDER OCCUPIED / PAUSE CURRENT PROJECT TO REASSIGN";
        // The tools must be owned by this company, carried by this troop in the main-hand slot,
        // use the builders-tools template and be functional.
        if (!company.Equipment.Items.Any(g => g.OwnerId == company.Id && g.Location == "Troop" && g.TroopId == troop.Id && g.Slot == "main-hand" && g.TemplateId == "builders-tools" && g.Functional))
            return "FUNCTIONAL BUILDER TOOLS REQUIRED";
        return null;
    }

    private void DrawGearTrade(EquipmentItem? item, bool runner)
    {
        // Gear can be traded in every phase except Preparation and Defeated.
        var trading = company.Phase is not ("Preparation" or "Defeated");
        canvas.Text("SELECT AN OWNED ITEM IN THE INVENTORY", 353, 269, Muted, 1, int.MaxValue);
        if (item is null) { canvas.Text("NO ITEM SELECTED", 353, 305, Gold, 2, int.MaxValue); return; }
        // An item counts as starter gear if it is tied to a troop or its template id starts with
        // "starter-".
        var starter = item.StarterForTroopId != null || item.TemplateId.StartsWith("starter-", StringComparison.Ordinal);
        var tradable = !item.HomeUseOnly && !starter && item.PermanentWear < 100d;
        canvas.Text(GearName(item.TemplateId), 353, 303, Ink, 2, 39);
        canvas.Text($"{item.Location} / DUR {item.Durability:0.0}% / WEAR {item.PermanentWear:0.0}% / Q{item.Quality}", 353, 333, Muted, 1, 79);
        // When several blockers apply, the note shows home-use first, then starter, then worn out.
        var note = item.HomeUseOnly ? "HOME-USE AID: CANNOT EXPORT OR SELL" : starter ? "SELECT A JOB TO UNPACK STARTER GEAR BEFORE TRADING" : item.PermanentWear >= 100d ? "PERMANENTLY WORN OUT: CANNOT TRADE" : "USED GEAR CAN BE SOLD. BUYERS MUST COLLECT IT.";
        canvas.Text(note, 353, 358, tradable ? Muted : Gold, 1, 79);
        // Sending requires a runner and an item at HomeDepot. Listing requires the item already at
        // Exchange, so an item must be sent before it can be listed.
        if (Btn("SEND TO EXCHANGE", 353, 383, 300, trading && runner && item.Location == "HomeDepot" && tradable, false, false)) Command("deposit-gear", item.Id, null);
        canvas.Text("PHYSICAL RUNNER DELIVERY / GOLD STAYS AT EXCHANGE", 353, 431, Muted, 1, 79);
        canvas.Text("SALE PRICE " + Amount(gearSalePrice) + " GOLD", 353, 458, Gold, 1, int.MaxValue);
        // The sale price field outlives the selected item and stays within 0.1..MaxPrice. For
        // example, 5.0 minus 10 clamps to 0.1.
        if (canvas.Button("-10", 550, 444, 65, 32, true, false, false)) gearSalePrice = Math.Max(0.1m, gearSalePrice - 10m);
        if (canvas.Button("-.1", 622, 444, 65, 32, true, false, false)) gearSalePrice = Math.Max(0.1m, gearSalePrice - 0.1m);
        if (canvas.Button("+.1", 694, 444, 65, 32, true, false, false)) gearSalePrice = Math.Min(EquipmentMarketContent.MaxPrice, gearSalePrice + 0.1m);
        if (canvas.Button("+10", 766, 444, 65, 32, true, false, false)) gearSalePrice = Math.Min(EquipmentMarketContent.MaxPrice, gearSalePrice + 10m);
        if (Btn("LIST SELECTED ITEM", 353, 488, 470, trading && item.Location == "Exchange" && tradable, false, false))
            Command("list-gear", item.Id, gearSalePrice.ToString(CultureInfo.InvariantCulture));
    }

    private void DrawEquipmentMarket()
    {
        canvas.Text("EXCHANGE GOLD " + Amount(company.Exchange.GetValueOrDefault("gold")) + " / PURCHASES STAY HERE UNTIL COLLECTED", 353, 311, Ink, 1, 155);
        var offers = MarketOffers("equipmentMarket");
        // Five offers fit on a page; the page index is clamped here before the Skip below uses it.
        DrawOfferPages("EQUIPMENT OFFERS", offers.Length, 5, ref equipmentMarketPage, 338);
        var y = 386;
        foreach (var offer in offers.Skip(equipmentMarketPage * 5).Take(5))
        {
            // For the company's own offers, the button becomes a cancel that needs no gold.
            var own = offer.GetProperty("sellerId").GetString() == company.Id;
            var price = offer.GetProperty("price").GetDecimal();
            canvas.Text(GearName(offer.GetProperty("templateId").GetString() ?? ""), 353, y, Ink, 2, 51);
            canvas.Text($"DUR {offer.GetProperty("durability").GetDouble():0.0}% / WEAR {offer.GetProperty("permanentWear").GetDouble():0.0}% / Q{offer.GetProperty("quality").GetInt32()} / {Amount(price)} GOLD{(own ? " / YOUR OFFER" : "")}", 353, y + 25, Muted, 1, 106);
            var trading = company.Phase is not ("Preparation" or "Defeated");
            if (Btn(own ? "CANCEL OFFER" : "BUY ITEM", 1050, y, 260, trading && (own || company.Exchange.GetValueOrDefault("gold") >= price), false, false))
                Command(own ? "cancel-gear-listing" : "buy-listed-gear", offer.GetProperty("id").GetString(), null);
            y += 74;
        }
        if (offers.Length == 0) canvas.Text("NO EQUIPMENT OFFERS. SEND AND LIST YOUR GEAR FROM GEAR / TRADE.", 353, 403, Muted, 1, 155);
        canvas.Text("GEAR / TRADE: SEND OR LIST / COLLECT GEAR: BRING PURCHASES HOME", 353, 779, Muted, 1, 155);
    }

    private void DrawResourceOffers()
    {
        var offers = MarketOffers("market");
        DrawOfferPages("RESOURCE OFFERS", offers.Length, 3, ref resourceMarketPage, 649);
        var y = 688;
        foreach (var offer in offers.Skip(resourceMarketPage * 3).Take(3))
        {
            var own = offer.GetProperty("sellerId").GetString() == company.Id;
            // Exchange gold must cover amount times unit price. For example, 20 units at 1.5 each
            // need 30 gold.
            var total = offer.GetProperty("amount").GetDecimal() * offer.GetProperty("unitPrice").GetDecimal();
            // Amount and unit price are interpolated as the raw JSON element text, not
            // reformatted.
            canvas.Text($"{offer.GetProperty("amount")} {offer.GetProperty("resource").GetString()} @ {offer.GetProperty("unitPrice")} GOLD EACH{(own ? " / YOUR OFFER" : "")}", 353, y + 10, Ink, 1, 110);
            // The company's own offers can never be bought, so their button stays disabled.
            var canBuy = !own && company.Phase is not ("Preparation" or "Defeated");
            if (Btn(own ? "YOUR OFFER" : "BUY", 1050, y, 260, canBuy && company.Exchange.GetValueOrDefault("gold") >= total, false, false))
                Command("buy", offer.GetProperty("id").GetString(), null);
            y += 40;
        }
        if (offers.Length == 0) canvas.Text("NO RESOURCE OFFERS", 353, 687, Muted, 1, int.MaxValue);
    }

    /// <summary>
    /// Returns an empty sequence when affixes is missing or not an array. A missing affix id
    /// becomes an empty string.
    /// </summary>
    private static IEnumerable<(string Id, double Value)> OfferAffixes(JsonElement offer)
    {
        if (!offer.TryGetProperty("affixes", out var affixes) || affixes.ValueKind != JsonValueKind.Array) return Array.Empty<(string, double)>();
        return affixes.EnumerateArray().Select(a => (a.GetProperty("id").GetString() ?? "", a.GetProperty("value").GetDouble())).ToArray();
    }

    private JsonElement[] MarketOffers(string name)
    {
        // Returns no offers unless world is a JSON object holding an array under the given name.
        if (world.ValueKind != JsonValueKind.Object || !world.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array) return Array.Empty<JsonElement>();
        // An offer is kept only if buyerId is absent or null and cancelled is absent or anything
        // but true.
        return list.EnumerateArray().Where(l =>
            (!l.TryGetProperty("buyerId", out var buyer) || buyer.ValueKind == JsonValueKind.Null)
            && (!l.TryGetProperty("cancelled", out var cancelled) || cancelled.ValueKind != JsonValueKind.True)).ToArray();
    }

    private void DrawOfferPages(string title, int count, int pageSize, ref int page, int y)
    {
        // Ceiling division: 7 offers at 3 per page give 3 pages. Zero offers still give one page.
        var pages = Math.Max(1, (count + pageSize - 1) / pageSize);
        // Clamping keeps the page valid after the offer list shrinks, so the caller's Skip never
        // passes the end.
        page = Math.Clamp(page, 0, pages - 1);
        canvas.Text($"{title} / {count} / PAGE {page + 1}/{pages}", 353, y + 12, Gold, 1, 100);
        // PREV and NEXT are disabled at the first and last page, so page never leaves the clamped
        // range.
        if (canvas.Button("PREV", 1080, y, 110, 32, page > 0, false, false)) page--;
        if (canvas.Button("NEXT", 1200, y, 110, 32, page + 1 < pages, false, false)) page++;
    }

    /// <summary>
    /// Returns whether the evacuation view is active, drawing it only when a company exists.
    /// </summary>
    private bool DrawEvacuationSwitch()
    {
        if (canvas.Button("EVACUATION", 850, 225, 150, 36, true, evacuationView, false)) evacuationView = true;
        if (!evacuationView) return false;
        // NATIONAL and LEGACY both leave the evacuation view; they differ only in the legacyView
        // flag they set.
        if (canvas.Button("NATIONAL", 1010, 225, 150, 36, true, false, false)) { evacuationView = false; legacyView = false; }
        if (canvas.Button("LEGACY", 1170, 225, 150, 36, true, false, false)) { evacuationView = false; legacyView = true; }
        if (company is not null) DrawEvacuation(company);
        return true;
    }
}
