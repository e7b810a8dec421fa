/*
 * Plain data types for a company's convoys: a leg records its runner, escorts, route, outbound and
 * return ticks and encounter flags. An encounter records the enemies met and the ticks it started
 * and can be escaped. TransportState holds the legs in flight, the default response and
 * per-company counters. Kind defaults to "gear", Route to "road", and both Response and
 * DefaultResponse to "continue".
 */
namespace TowerDefense.Domain;

/// <summary>A convoy leg in flight.</summary>
public class TransportLeg
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "gear";
    public string RunnerId { get; set; } = "";
    public int Zone { get; set; }
    public string Route { get; set; } = "road";
    public long OutStartTick { get; set; }
    public List<string> EscortIds { get; set; } = [];
    public string Response { get; set; } = "continue";
    public bool Returning { get; set; }
    public long ReturnStartTick { get; set; }
    public double TurnDistance { get; set; }
    public bool Threatened { get; set; }
    /// <summary>
    /// A leg holds at most one encounter at a time; the property is null when none is set.
    /// </summary>
    public TransportEncounter? Encounter { get; set; }
    public bool Escaped { get; set; }
    public bool Refuge { get; set; }
    public bool Orphaned { get; set; }
    public long EscortReturnTick { get; set; }
}

public class TransportEncounter
{
    public List<EnemyState> Enemies { get; set; } = [];
    public long StartedTick { get; set; }
    public long EscapeTick { get; set; }
}

/// <summary>Convoys in flight and the company's transport statistics.</summary>
public class TransportState
{
    public string DefaultResponse { get; set; } = "continue";
    public Dictionary<string, string> Escorts { get; set; } = new();
    public List<TransportLeg> Legs { get; set; } = [];
    public int Interceptions { get; set; }
    public int Escapes { get; set; }
    public int CrewsCaught { get; set; }
    public int EncountersWon { get; set; }
}
