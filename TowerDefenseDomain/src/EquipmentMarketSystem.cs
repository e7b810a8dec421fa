/*
 * Carries out the four exchange commands for equipment: depositing gear, listing it, buying a
 * listing and cancelling one. Each returns a player-facing error string, or null on success.
 * Listing keeps the item in the seller's inventory with location "Market" as escrow and copies its
 * condition into an EquipmentListing stored in the world. Buying re-checks the escrow against that
 * copy, debits the buyer's exchange gold, credits the seller's proceeds after commission and moves
 * the item into the buyer's inventory at the exchange.
 */
using System.Globalization;
using TowerDefense.Content;

namespace TowerDefense.Domain;

/// <summary>Exchange-only gear listings; money crosses records only when the buyer holds the item.</summary>
public class EquipmentListing
{
    /// <summary>
    /// Template, condition, quality and affixes are a snapshot taken at listing time and are
    /// compared with the escrowed item at purchase.
    /// </summary>
    public string Id { get; set; } = ""; public string SellerId { get; set; } = ""; public string ItemId { get; set; } = ""; public string TemplateId { get; set; } = "";
    public decimal Price { get; set; } public double Durability { get; set; } public double PermanentWear { get; set; } public int Quality { get; set; }
    /// <summary>
    /// A listing is active while BuyerId is null and Cancelled is false.
    /// </summary>
    public List<EquipmentAffix> Affixes { get; set; } = []; public string? BuyerId { get; set; } public bool Cancelled { get; set; }
}
public static class EquipmentMarketSystem
{
    public static bool Handles(string type) => type is "deposit-gear" or "list-gear" or "buy-listed-gear" or "cancel-gear-listing";
    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        // Rejected in the Preparation and Defeated phases.
        if (company.Phase is "Preparation" or "Defeated") return "Equipment trading and exchange transport require an active company after defense starts.";
        if (command.Type == "deposit-gear") {
            var item = company.Equipment.Items.FirstOrDefault(i => i.Id == command.TargetId && i.OwnerId == company.Id);
            // Depositing starts from the home depot; listing below requires the item already at
            // the exchange.
            if (item is null || item.Location != "HomeDepot") return "Select owned equipment physically at the home depot.";
            string? tradable = Tradable(item); if (tradable is not null) return tradable;
            return EquipmentSystem.Deposit(world, company, item);
        }
        if (command.Type == "list-gear") {
            var item = company.Equipment.Items.FirstOrDefault(i => i.Id == command.TargetId && i.OwnerId == company.Id);
            if (item is null || item.Location != "Exchange") return "Physically deposit owned equipment at the exchange before listing.";
            string? tradable = Tradable(item); if (tradable is not null) return tradable;
            // At most one active listing per item.
            if (world.EquipmentMarket.Any(l => l.ItemId == item.Id && l.BuyerId is null && !l.Cancelled)) return "This item already has an active listing.";
            // Only digits and a decimal point are accepted, with no sign, thousands separator or
            // exponent, and the price must lie in the range above zero up to MaxPrice.
            if (!decimal.TryParse(command.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal price) || price <= 0 || price > EquipmentMarketContent.MaxPrice) return "Enter a positive invariant-decimal price within the market limit.";
            // The id draws on the world's shared entity counter, and affixes are copied so later
            // edits to the item do not change the snapshot.
            var offer = new EquipmentListing { Id="gear-listing-" + world.NextEntityId++, SellerId=company.Id, ItemId=item.Id, TemplateId=item.TemplateId, Price=price, Durability=item.Durability, PermanentWear=item.PermanentWear, Quality=item.Quality, Affixes=item.Affixes.Select(a=>a.Copy()).ToList() };
            // Moving the item to "Market" unequips it and marks it as escrow while it stays in the
            // seller's list.
            item.Location = "Market"; item.TroopId = null; item.Slot = null; world.EquipmentMarket.Add(offer);
            EventLog.Log(world, company, $"Listed {EquipmentContent.Templates[item.TemplateId].Name} for {price} exchange gold.", "Market", EventSubject.Listing(offer.Id));
            return null;
        }
        // Cancel and buy share this lookup; other command types are rejected once the listing and
        // escrow are found.
        var listing = world.EquipmentMarket.FirstOrDefault(l => l.Id == command.TargetId);
        if (listing is null || listing.Cancelled || listing.BuyerId is not null) return "That equipment listing is no longer available.";
        if (!world.Companies.TryGetValue(listing.SellerId, out CompanyState? seller)) return "The listing seller is unavailable.";
        // Escrow must still belong to the seller and sit at "Market".
        EquipmentItem? escrow = seller.Equipment.Items.FirstOrDefault(i => i.Id == listing.ItemId && i.OwnerId == seller.Id && i.Location == "Market");
        if (escrow is null) return "The listed equipment is not in exchange escrow.";
        if (command.Type == "cancel-gear-listing") {
            if (seller.Id != company.Id) return "Only the seller may cancel this listing.";
            // The listing stays in the market marked cancelled, and the item returns to the
            // seller's exchange stock.
            listing.Cancelled = true; escrow.Location = "Exchange"; escrow.TroopId = null; escrow.Slot = null;
            EventLog.Log(world, company, "Equipment listing cancelled; the item remains at the exchange.", "Market", EventSubject.Item(escrow.Id)); return null;
        }
        if (command.Type != "buy-listed-gear") return "Unknown equipment market command.";
        if (seller.Id == company.Id) return "You cannot purchase your own listing.";
        string? invalid = Tradable(escrow); if (invalid is not null) return invalid;
        // Listing stores the item's exact advertised condition; altered escrow cannot be purchased under stale terms.
        if (listing.Price <= 0 || listing.Price > EquipmentMarketContent.MaxPrice || escrow.TemplateId != listing.TemplateId || escrow.Durability != listing.Durability || escrow.PermanentWear != listing.PermanentWear || escrow.Quality != listing.Quality || !EquipmentAffix.Same(escrow.Affixes, listing.Affixes)) return "The item no longer matches its advertised condition.";
        // A buyer that already holds an item with this id cannot receive it.
        if (company.Equipment.Items.Any(i => i.Id == escrow.Id)) return "The buyer already holds this equipment identity.";
        if (company.Exchange.GetValueOrDefault("gold") < listing.Price) return "Deposit enough buyer gold at the exchange before purchasing.";
        company.Exchange["gold"] -= listing.Price;
        // Settlement rounds the proceeds after commission down to two decimal places.
        decimal proceeds = decimal.Floor(listing.Price * (1 - EquipmentMarketContent.CommissionRate) * 100) / 100;
        // With a commission rate of 0.1, a 0.99 price gives 89.1 hundredths, floored to 0.89 gold;
        // a seller with no gold entry starts from zero.
        seller.Exchange["gold"] = seller.Exchange.GetValueOrDefault("gold") + proceeds;
        // The item object moves between inventories, takes the buyer as owner and sits unequipped
        // at the exchange, and the listing records the buyer so it no longer counts as active.
        seller.Equipment.Items.Remove(escrow); company.Equipment.Items.Add(escrow); escrow.OwnerId=company.Id; escrow.Location="Exchange"; escrow.TroopId=null; escrow.Slot=null; escrow.StarterForTroopId=null; listing.BuyerId=company.Id; seller.Revision++;
        EventLog.Log(world, seller, $"Equipment sold for {listing.Price} exchange gold; {proceeds} gold proceeds after commission remain at the exchange.", "Market", EventSubject.Listing(listing.Id));
        EventLog.Log(world, company, "Purchased " + EquipmentContent.Templates[escrow.TemplateId].Name + "; physical exchange collection required.", "Market", EventSubject.Item(escrow.Id));
        return null;
    }
    /// <summary>
    /// Returns the first failing check's message, or null when the item may be traded; deposit,
    /// listing and purchase all run it.
    /// </summary>
    private static string? Tradable(EquipmentItem item)
    {
        if (item.HomeUseOnly) return "Recovery-funded equipment is reserved for home use and cannot be exported or listed.";
        if (item.StarterForTroopId is not null || item.TemplateId.StartsWith("starter-", StringComparison.Ordinal)) return "Unselected starter packages cannot be traded.";
        if (!EquipmentContent.Templates.ContainsKey(item.TemplateId) || item.PermanentWear>=100 || item.Location is "Lost" or "Retired") return "Lost or permanently retired equipment cannot be traded.";
        // Durability must be finite and within 0 to 100, and permanent wear finite and not
        // negative.
        if (!double.IsFinite(item.Durability) || !double.IsFinite(item.PermanentWear) || item.Durability<0 || item.Durability>100 || item.PermanentWear<0) return "Invalid equipment condition.";
        return item.Affixes.Any(a=>!EquipmentContent.Affixes.ContainsKey(a.Id) || !double.IsFinite(a.Value))?"Invalid equipment affixes.":null;
    }
}
