using System.Collections.Generic;

namespace TowerDefense.Domain;

/// <summary>
/// Persisted state for the root of the collapse chain. The capital's fall
/// starts the evacuation clock; this remembers the deadline so the host can
/// display it on every return to the map.
/// </summary>
public class NationCollapseState
{
    public long CollapsedTick { get; set; }
    public long DeadlineTick { get; set; }
    public int SurvivingDepth { get; set; }
    public int SurvivingCompanies { get; set; }
    /// <summary>
    /// The player's evacuation choice is stored as one string in EvacuationState.Destination.
    /// </summary>
    public List<string> Destinations { get; set; } = new();
}
