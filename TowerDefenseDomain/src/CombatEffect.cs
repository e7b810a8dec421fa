/*
 * Holds a typed, powered combat effect with its source and an end tick.
 */
namespace TowerDefense.Domain;

public class CombatEffect
{
    public string Type { get; set; } = "";
    public double Power { get; set; }
    public long UntilTick { get; set; }
    public string SourceId { get; set; } = "";
}
