namespace TowerDefense.Domain;

using System.Text.Json.Serialization;
using TowerDefense.Content;

/// <summary>
/// One withdrawal order: the zone it started from, its destination, whether
/// it was automatic, and when it was ordered.
/// </summary>
public class WithdrawalOrder
{
    /// <summary>The zone the operation ordered out from.</summary>
    public int FromZone { get; set; }
    /// <summary>
    /// The zone number the order withdraws to.
    /// </summary>
    public int Destination { get; set; }

    /// <summary>
    /// True when the order was triggered rather than commanded.
    /// </summary>
    public bool Automatic { get; set; }
    public long StartedTick { get; set; }

    /// <summary>
    /// Defaults match WithdrawalState.Mode. Stage counts from 1.
    /// </summary>
    public string Mode { get; set; } = "Staged";
    public int Stage { get; set; } = 1;
}

/// <summary>
/// The chain of withdrawal orders and the home-guard plan.
/// </summary>
public class WithdrawalState
{
    /// <summary>
    /// The level at which an automatic withdrawal is ordered.
    /// </summary>
    public int TriggerThreshold { get; set; }
    public string Mode { get; set; } = "Staged";
    /// <summary>
    /// Null while no withdrawal is underway.
    /// </summary>
    public WithdrawalOrder? Current { get; set; }
    /// <summary>
    /// Destination zones kept in order behind the current one.
    /// </summary>
    public List<int> Fallbacks { get; set; } = new();
    public string TriggerKind { get; set; } = "";
    public Dictionary<string, int> Stationed { get; set; } = new();
}

/// <summary>
/// One leg of a withdrawal: its stage and the ticks it still has to run.
/// </summary>
public class WithdrawalLeg
{
    /// <summary>
    /// Each leg starts in the Disengaging stage.
    /// </summary>
    public string Stage { get; set; } = "Disengaging";
    /// <summary>
    /// Counts down the ticks left in this stage.
    /// </summary>
    public long RemainingTicks { get; set; }

    /// <summary>
    /// Ticks this leg's stage had already delayed when it began.
    /// </summary>
    public long DelayedTicks { get; set; }
}
