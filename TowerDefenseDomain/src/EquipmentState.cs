using System.Text.Json.Serialization;

namespace TowerDefense.Domain;

/// <summary>Company-owned equipment and the timed orders that transform resources into usable inventory.</summary>
public class EquipmentState
{
    public List<EquipmentItem> Items { get; set; } = [];
    public List<CraftOrder> Crafts { get; set; } = [];
    public List<RepairOrder> Repairs { get; set; } = [];
    public List<GearDelivery> Deliveries { get; set; } = [];
    public HashSet<string> StarterIssued { get; set; } = [];
    public Dictionary<string,double> SmithSkill { get; set; } = [];
    /// <summary>
    /// This is a cached runtime index and is not serialized.
    /// </summary>
    [JsonIgnore] internal SimulationIndexes.WornIndex? wornIndex;
}

/// <summary>
/// A specific equipment instance owned by a company.
/// </summary>
public class EquipmentItem
{
    public string Id { get; set; } = ""; public string TemplateId { get; set; } = ""; public string OwnerId { get; set; } = "";
    private string location = "HomeDepot";
    // Any change of physical placement invalidates the gear placement index.
    public string Location { get => location; set { if (!string.Equals(location,value,StringComparison.Ordinal)) SimulationIndexes.GearPlacementChanged(); location=value; } }
    private string? troopId; public string? TroopId { get=>troopId; set { if (!string.Equals(troopId,value,StringComparison.Ordinal)) SimulationIndexes.GearPlacementChanged(); troopId=value; } }
    public string? Slot { get; set; }
    public double Durability { get; set; } = 100;
    /// <summary>Loss of maximum condition from deployed use. It is separate from temporary depot/flight wear.</summary>
    public double PermanentWear { get; set; }
    public int Quality { get; set; }
    public List<EquipmentAffix> Affixes { get; set; } = [];
    /// <summary>A physical starter package awaiting one troop's first catalog choice, otherwise null.</summary>
    public string? StarterForTroopId { get; set; }
    /// <summary>Recovery-funded reserve coverage may be claimed locally but can never become tradable or carried off-company.</summary>
    public bool HomeUseOnly { get; set; }
    /// <summary>
    /// Items in repair, lost, retired, fully worn or at zero durability are unusable even while
    /// still owned.
    /// </summary>
    public bool Functional => Durability > 0 && PermanentWear<100 && Location is not "Lost" and not "Retired" and not "Repair";
}
/// <summary>
/// A timed craft order.
/// </summary>
public class CraftOrder
{
    public string Id { get; set; } = ""; public string SmithId { get; set; } = ""; public string TemplateId { get; set; } = "";
    public long CompletesTick { get; set; }
    public double WorkAdjustment { get; set; }
    public decimal PaidTimber { get; set; }
    public decimal PaidIron { get; set; }
    public decimal ProtectedTimber { get; set; }
    public decimal ProtectedIron { get; set; }
    public decimal TimberSavings { get; set; }
    public decimal IronSavings { get; set; }
}
/// <summary>
/// A timed repair order; the item is back at the home depot at CompletesTick.
/// </summary>
public class RepairOrder
{
    public string ItemId { get; set; } = ""; public long CompletesTick { get; set; }
}
/// <summary>
/// One runner carrying one item, out by ArrivalTick and home again by ReturnTick.
/// </summary>
public class GearDelivery
{
    public string RunnerId { get; set; } = ""; public string ItemId { get; set; } = ""; public string? TroopId { get; set; } public string? Slot { get; set; }
    public string Purpose { get; set; } = "";
    public long ArrivalTick { get; set; }
    public long ReturnTick { get; set; }
    public bool Delivered { get; set; }
    public bool StrandedAtExchange { get; set; }
    public string? ReturningItemId { get; set; }
}
/// <summary>
/// A rolled affix: an EquipmentContent.Affixes id and its value.
/// </summary>
public class EquipmentAffix
{
    public string Id { get; set; } = ""; public double Value { get; set; }
    public EquipmentAffix Copy() => new() { Id = Id, Value = Value };
    public static bool Same(IReadOnlyList<EquipmentAffix> a, IReadOnlyList<EquipmentAffix> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First.Id == p.Second.Id && p.First.Value == p.Second.Value);
}
