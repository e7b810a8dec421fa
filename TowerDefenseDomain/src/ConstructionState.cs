/*
 * Holds a company's construction projects, each storing its facility, builder, current phase index
 * and ticks completed in that phase.
 */
namespace TowerDefense.Domain;

public class ConstructionState
{
    public List<ConstructionProject> Projects { get; set; } = [];
}

public class ConstructionProject
{
    public int PhaseIndex { get; set; }
    public double CompletedPhaseTicks { get; set; }
    public string FacilityId { get; set; } = "";
    public string BuilderId { get; set; } = "";
}
