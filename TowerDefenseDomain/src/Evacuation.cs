using System.Collections.Generic;

namespace TowerDefense.Domain;

/// <summary>
/// Persisted progress through the evacuation chain. Set once the player
/// commits to a destination.
/// </summary>
public class EvacuationState
{
    public bool Committed { get; set; }
    public string Destination { get; set; } = "";
    public long CommittedTick { get; set; }
    /// <summary>
    /// Each convoy records its own stage, departure and arrival ticks.
    /// </summary>
    public List<EvacuationConvoy> Convoys { get; set; } = new();
    public bool Relocated { get; set; }
    public long EstablishedTick { get; set; }

    /// <summary>
    /// The old camp, kept aside when the camp slot is refilled by the new one.
    /// </summary>
    public CompanyState? OldCamp { get; set; }
    /// <summary>
    /// Guards a one-shot step, since the deadline may only be resolved once.
    /// </summary>
    public bool DeadlineSettled { get; set; }
    public string OldCampOutcome { get; set; } = "";

    /// <summary>
    /// The mobile field army's march to the new camp.
    /// </summary>
    public List<ArmyWithdrawalEntry> ArmyWithdrawal { get; set; } = new();

    /// <summary>
    /// Personnel are counted as whole units, while cargo and goods use decimal amounts.
    /// </summary>
    public EvacuationTotals Totals { get; set; } = new();
}

public class EvacuationConvoy
{
    public string Id { get; set; } = "";
    public List<TroopState> Troops { get; set; } = new();
    public Dictionary<string, decimal> Cargo { get; set; } = new();
    /// <summary>
    /// Kept apart from Cargo, so the amounts here are tracked separately from ordinary goods.
    /// </summary>
    public Dictionary<string, decimal> ProtectedCargo { get; set; } = new();

    /// <summary>
    /// Items are counted one by one in Totals.ItemsLost, not weighed as cargo.
    /// </summary>
    public List<string> ItemIds { get; set; } = new();

    public string Stage { get; set; } = "";
    public long DepartedTick { get; set; }
    public long ArrivalTick { get; set; }
}

public class ArmyWithdrawalEntry
{
    public string TroopId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Survived { get; set; }
    public long ArrivalTick { get; set; }

    /// <summary>
    /// An entry can arrive without being reunited, so survival and rejoining are tracked apart.
    /// </summary>
    public bool Reunited { get; set; }
}

public class EvacuationTotals
{
    public int PersonnelArrived { get; set; }

    /// <summary>Lost on the road.</summary>
    public int PersonnelLostOnMarch { get; set; }

    /// <summary>Left in the old camp when the clock ran out.</summary>
    public int PersonnelLostAtDeadline { get; set; }

    public int ArmyLosses { get; set; }
    public decimal CargoArrived { get; set; }
    public decimal CargoLostOnMarch { get; set; }
    public decimal GoodsLostAtDeadline { get; set; }
    public int ItemsLost { get; set; }
}
