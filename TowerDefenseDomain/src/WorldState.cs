/*
 * Defines the root state: tick counters, an entity id counter, companies keyed by string, markets
 * and nations.
 */
namespace TowerDefense.Domain;

public class WorldState
{
    public string ContentVersion { get; set; } = "opening-0.21.0";
    public long NextEntityId { get; set; } = 1;
    public long ElapsedTicks { get; set; }
    public double PendingMilliseconds { get; set; }
    public Dictionary<string, CompanyState> Companies { get; set; } = new();
    public List<MarketListing> Market { get; set; } = new();
    public List<EquipmentListing> EquipmentMarket { get; set; } = new();
    /// <summary>
    /// A single Nation and a separate Nations dictionary coexist, and nothing here links them.
    /// </summary>
    public NationState Nation { get; set; } = new();
    public Dictionary<string, NationState> Nations { get; set; } = new();
}
