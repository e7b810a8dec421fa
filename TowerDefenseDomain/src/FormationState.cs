/*
 * Holds per-company formation settings: a rank count plus per-squad records, each found by its
 * squad number through SquadRecord.
 */
using System.Linq;

namespace TowerDefense.Domain;

public class FormationState
{
    public int Ranks { get; set; } = 1;
    public List<SquadFormationState> Squads { get; set; } = [];

    /// <summary>
    /// Returns the first record with a matching squad number, or null when none exists.
    /// </summary>
    public SquadFormationState? SquadRecord(int squad) => Squads.FirstOrDefault(s => s.Squad == squad);
}

public class SquadFormationState
{
    public int Squad { get; set; }
    public Dictionary<string, int> ChosenCells { get; set; } = [];
    public bool EmergencyReshaped { get; set; }
    public List<string> OriginalFrontTroopIds { get; set; } = [];
    public List<int> EmergencyCells { get; set; } = [];
}
