/*
 * Holds fixed game data for an evacuation phase, plus records for jobs, facilities and enemies.
 * Durations are tick counts at ten ticks per second, so a day is 864,000 ticks and the evacuation
 * window is 6,048,000. StageFor maps the remaining ticks onto the evacuation stages.
 */
namespace TowerDefense.Content;

/// <summary>
/// StartsWithRemainingTicks is an inclusive upper bound on remaining ticks for the stage to apply,
/// and Capacity and CargoLossFraction are fractions of one.
/// </summary>
public record EvacuationStage(
    string Id,
    string Name,
    long StartsWithRemainingTicks,
    decimal Capacity,
    double PersonnelLossChance,
    decimal CargoLossFraction,
    string Summary);

public static class EvacuationContent
{
    /// <summary>
    /// Every duration below is built from this rate, so changing it rescales them all.
    /// </summary>
    private const long TicksPerSecond = 10;
    private const long Minute = 60 * TicksPerSecond;
    private const long Hour = 60 * Minute;
    private const long Day = 24 * Hour;

    public const long EvacuationTicks = 7 * Day;
    public const long ConvoyTravelTicks = 15 * Minute;
    public const long ArmyWithdrawalTicks = 1 * Day;
    public const double ArmyWithdrawalLossChance = 0.10;
    public const long NewHomeSetupTicks = 10 * Minute;
    public const int ConvoyPersonnel = 10;
    public const decimal ConvoyCargoWeight = 400m;
    public const int ConvoyStoredItems = 12;
    public const int MaxConvoysOnRoad = 2;
    public const int MinimumDestinationFrontier = 1;
    public const decimal AutoReserveHours = 24m;
    public const decimal DestinationDepthFraction = 0.75m;

    public static readonly IReadOnlyDictionary<string, decimal> ResettlementSupplies
        = new Dictionary<string, decimal>
        {
            ["food"] = 60m, ["gold"] = 40m, ["timber"] = 60m,
            ["iron"] = 20m, ["medical"] = 600m
        };
    public static readonly string[] CargoPriority
        = ["gold", "medical", "food", "iron", "timber"];

    /// <summary>
    /// Thresholds must descend, because StageFor keeps the last stage whose threshold the remaining
    /// time does not exceed.
    /// </summary>
    public static readonly EvacuationStage[] Stages =
    [
        new("orderly", "Orderly", long.MaxValue, 1m, 0, 0,
            "Full convoy capacity and no march losses."),
        new("strained", "Strained", 3 * Day, 0.75m, 0.05, 0.10m,
            "Three days or less remain: convoys carry 75% and risk 5% of personnel and 10% of cargo."),
        new("desperate", "Desperate", 1 * Day, 0.5m, 0.15, 0.25m,
            "One day or less remains: convoys carry half and risk 15% of personnel and 25% of cargo.")
    ];

    /// <summary>
    /// With two days left (1,728,000 ticks), orderly and strained match but desperate does not, so
    /// strained is returned, while exactly one day gives desperate. The first stage's long.MaxValue
    /// threshold matches any input, and an empty array would throw.
    /// </summary>
    public static EvacuationStage StageFor(long remainingTicks)
    {
        var current = Stages[0];

        foreach (var stage in Stages)
        {
            if (remainingTicks <= stage.StartsWithRemainingTicks)
                current = stage;
        }

        return current;
    }

    public static readonly string[] DestinationNames =
    ["The Verdant Reach", "The Iron Coast", "The Lantern Isles"];
}

public record JobDefinition(
    string Id,
    string Name,
    string Career,
    double Health,
    double Damage,
    double Range,
    double AttackSeconds,
    decimal FoodPerHour,
    decimal GoldPerHour);

public record FacilityDefinition(
    string Id,
    string Name,
    decimal Timber,
    decimal Iron,
    decimal Gold);

public record EnemyDefinition(
    string Id,
    string Name,
    double Health,
    double Damage,
    double Speed,
    double AttackSeconds);
