/*
 * Holds the per-troop ability and progression data that the simulation reads and mutates. It is
 * serialized with System.Text.Json, except for the members marked JsonIgnore.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TowerDefense.Domain;

public class AbilityState
{
    /// <summary>
    /// AbilityIntegration applies passive ids only when they also appear in Known.
    /// </summary>
    public HashSet<string> Known { get; set; } = new();
    public List<string> Active { get; set; } = new();
    public List<string> Passive { get; set; } = new();
    public Dictionary<string, AbilityOrder> Orders { get; set; } = new();
    public Dictionary<string, long> Cooldowns { get; set; } = new();
    public List<AbilityBuff> Buffs { get; set; } = new();
    /// <summary>
    /// Stamina and Mana both start at 100 for a new troop.
    /// </summary>
    public double Stamina { get; set; } = 100;
    public double Mana { get; set; } = 100;
    public long ActionReadyTick { get; set; }
    /// <summary>
    /// Starts at -1, before any elapsed tick.
    /// </summary>
    public long LastRegenTick { get; set; } = -1;
    public long LastActivityTick { get; set; }
    /// <summary>
    /// These working fields are internal and excluded from serialization, so they are never saved.
    /// </summary>
    [JsonIgnore] internal List<string> regenPassiveList;
    [JsonIgnore] internal int regenPassiveVersion;
    [JsonIgnore] internal bool regenPassive;
}

/// <summary>
/// By default an order is enabled, has priority 50, trigger "pressure" and target "nearest".
/// </summary>
public class AbilityOrder { public bool Enabled { get; set; } = true; public int Priority { get; set; } = 50; public string Trigger { get; set; } = "pressure"; public string Target { get; set; } = "nearest"; }
/// <summary>
/// A buff applies only while UntilTick is later than the current tick. When applied, it uses its
/// own Power rather than the ability definition's power.
/// </summary>
public class AbilityBuff { public string AbilityId { get; set; } = ""; public string Effect { get; set; } = ""; public string TargetId { get; set; } public double Power { get; set; } public long UntilTick { get; set; } }

public class ProgressionState
{
    public string Discipline { get; set; }
    public HashSet<string> HeldJobs { get; set; } = new();
    /// <summary>
    /// While Course is non-null, AbilityIntegration.Busy reports the troop as busy.
    /// </summary>
    public AbilityCourse Course { get; set; }
    public string PendingPromotionJobId { get; set; }
    public Dictionary<string, long> RetainedCourseTicks { get; set; } = new();
    /// <summary>
    /// Grows by one point for every 600 effective ticks passed to AbilityIntegration.Worked.
    /// </summary>
    public double WorkExperience { get; set; }
}

public class AbilityCourse
{
    /// <summary>
    /// Defaults are Kind "ability", Method "national" and an empty TargetId.
    /// </summary>
    public string Kind { get; set; } = "ability";
    public string TargetId { get; set; } = "";
    public long CompletesTick { get; set; }
    public string Method { get; set; } = "national";
    public string TeacherId { get; set; }
}
