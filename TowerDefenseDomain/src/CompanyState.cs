/*
 * Defines the mutable, JSON-serializable state of a company, its troops and enemies, plus market
 * listings, shipments, recruits and national battle records. Every class is a property bag with
 * defaults, so a freshly constructed object is already a starting state: zone 1, wave 1,
 * "Preparation" phase, and troops at 60 of 60 health. Objects hold each other by reference. A
 * company owns lists of TroopState and EnemyState, and each national sector embeds a whole
 * CompanyState for its combat. Behavior is limited to the computed TroopState.Alive, the id-change
 * signal in TroopState.Id, and two JsonIgnore caches on CompanyState.
 */
using System.Text.Json.Serialization;

namespace TowerDefense.Domain;

public class CompanyState
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Revision { get; set; }
    public int Generation { get; set; }
    /// <summary>
    /// Phase is a plain string, so any comparison must match its spelling exactly, including the
    /// default "Preparation".
    /// </summary>
    public string Phase { get; set; } = "Preparation";
    public int Zone { get; set; } = 1;
    public int Wave { get; set; } = 1;
    public bool Qualified { get; set; }
    /// <summary>
    /// The set starts with zone 1, matching the Zone default of 1, so a new company's starting zone
    /// already counts as cleared. As a HashSet, it ignores a repeated add of the same zone.
    /// </summary>
    public HashSet<int> ClearedZones { get; set; } = new() { 1 };
    public List<FinalAssaultState> PendingFinalAssaults { get; set; } = new();
    public long NextWaveTick { get; set; }
    public long SetupUntilTick { get; set; }
    public int Kills { get; set; }
    public int Losses { get; set; }
    public int Desertions { get; set; }
    public int Valor { get; set; }
    public long LastCombatTick { get; set; }
    public List<TroopState> Troops { get; set; } = new();
    public List<EnemyState> Enemies { get; set; } = new();
    /// <summary>
    /// Resource amounts are keyed by name and held as decimal, so repeated additions stay exact. A
    /// resource never stored is absent rather than zero, and the Dictionary indexer throws for a
    /// missing key, so reads need TryGetValue or GetValueOrDefault.
    /// </summary>
    public Dictionary<string, decimal> Depot { get; set; } = new();
    public Dictionary<string, decimal> Exchange { get; set; } = new();
    public List<string> Facilities { get; set; } = new();
    public List<GameEvent> Events { get; set; } = new();
    /// <summary>
    /// CommandResults and AcceptedCommandPayloads are keyed by string. Dictionary enumeration order
    /// is not guaranteed, so the list below is the only place here that holds an order for those
    /// entries.
    /// </summary>
    public Dictionary<string, CommandResult> CommandResults { get; set; } = new();
    public Dictionary<string, GameCommand> AcceptedCommandPayloads { get; set; } = new();
    public List<string> CommandReceiptOrder { get; set; } = new();
    public List<ShipmentState> Shipments { get; set; } = new();
    public List<RecruitCandidate> Candidates { get; set; } = new();
    public long NextCandidateTick { get; set; }
    public Dictionary<string, decimal> RecoveryProtected { get; set; } = new();
    public EquipmentState Equipment { get; set; } = new();
    public MedicalWorkState MedicalWork { get; set; } = new();
    public MedicalLogisticsState MedicalLogistics { get; set; } = new();
    public ConstructionState Construction { get; set; } = new();
    public FormationState Formation { get; set; } = new();
    /// <summary>
    /// A new company starts with "ScatteredWounded" already in the set.
    /// </summary>
    public HashSet<string> ProvenMethods { get; set; } = new() { "ScatteredWounded" };
    public FinalStandState FinalStand { get; set; } = new();
    public TerritoryState Territory { get; set; } = new();
    public ReportState Report { get; set; } = new();
    public LegacyState Legacy { get; set; } = new();
    public TransportState Transport { get; set; } = new();
    public KennelState Kennel { get; set; } = new();
    public WithdrawalState Withdrawal { get; set; } = new();
    public NationalCompanyState National { get; set; } = new();
    public string Allegiance { get; set; } = "";
    public EvacuationState Evacuation { get; set; } = new();

    /// <summary>
    /// System.Text.Json neither writes nor reads these two fields. After loading a company they are
    /// null, and anything cached in them does not survive a save and load.
    /// </summary>
    [JsonIgnore] internal SimulationIndexes.TroopIndex? troopIndex;
    [JsonIgnore] internal SupplySystem.UpkeepMemo? upkeepMemo;
}

public class TroopState
{
    /// <summary>
    /// A backing field is required because the Id setter has a side effect.
    /// </summary>
    string id = "";
    public string Id
    {
        get => id;
        set
        {
            // The comparison is ordinal, so assigning the same id again sends no signal, while a
            // case-only change does. The first assignment from "" to "t1" also signals, and the
            // signal fires before the new id is stored.
            if (!string.Equals(id, value, StringComparison.Ordinal)) SimulationIndexes.TroopIdChanged();
            id = value;
        }
    }
    public string Name { get; set; } = "";
    public string Career { get; set; } = "Military";
    public string OwnerCompanyId { get; set; } = "";
    public string JobId { get; set; } = "recruit";
    public string Trait { get; set; } = "Steady";
    public string Potential { get; set; } = "Average";
    /// <summary>
    /// Health and MaxHealth both default to 60, so a new troop is alive. Alive tests Health &gt; 0,
    /// so a troop at exactly 0 health counts as not alive.
    /// </summary>
    public double Health { get; set; } = 60;
    public double MaxHealth { get; set; } = 60;
    /// <summary>
    /// Cell defaults to -1 rather than 0, so a new troop does not carry the same value as cell 0.
    /// </summary>
    public int Cell { get; set; } = -1;
    public string Assignment { get; set; } = "idle";
    public bool IntroEligible { get; set; }
    public string? TrainingJobId { get; set; }
    public long TrainingUntilTick { get; set; }
    public long AttackReadyTick { get; set; }
    public AbilityState Abilities { get; set; } = new();
    public double Experience { get; set; }
    public ProgressionState Progression { get; set; } = new();
    public double FoodDebtSeconds { get; set; }
    public double WageDebtSeconds { get; set; }
    public bool Deserted { get; set; }
    public long TourUntilTick { get; set; }
    public int Squad { get; set; }
    /// <summary>
    /// The medical amounts are decimal like the depot, so moving them between troop and company
    /// stays exact.
    /// </summary>
    public decimal TourMedical { get; set; }
    public decimal CarriedMedical { get; set; }
    public decimal ProtectedCarriedMedical { get; set; }
    public long MusterArrivalTick { get; set; }
    public bool Alive => Health > 0;
    public List<CombatEffect> EnemyEffects { get; set; } = new();
    /// <summary>
    /// Kind defaults to "Person". HandlerId, CasterId and SummonAbilityId are nullable and stay
    /// null unless set.
    /// </summary>
    public string Kind { get; set; } = "Person";
    public string? HandlerId { get; set; }
    public bool Bonded { get; set; }
    public bool HoldingTrained { get; set; }
    public long CompanionReadyTick { get; set; }
    public string? CasterId { get; set; }
    public string? SummonAbilityId { get; set; }
    public long ExpiresAtTick { get; set; }
    public WithdrawalLeg? Withdrawal { get; set; }
}

public class EnemyState
{
    public string Id { get; set; } = "";
    public string TemplateId { get; set; } = "blightling";
    /// <summary>
    /// Position is a float defaulting to 100, unlike the double health values.
    /// </summary>
    public float Position { get; set; } = 100;
    /// <summary>
    /// Enemy Health and MaxHealth default to 0, unlike troops, so whoever creates an enemy has to
    /// set both.
    /// </summary>
    public double Health { get; set; }
    public double MaxHealth { get; set; }
    public long AttackReadyTick { get; set; }
    /// <summary>
    /// Contributions maps a string key to a double total. Keys are added only when written, so an
    /// absent key means nothing has been recorded.
    /// </summary>
    public Dictionary<string, double> Contributions { get; set; } = new();
    public List<AbilityBuff> AbilityEffects { get; set; } = new();
    public List<CombatEffect> RoleEffects { get; set; } = new();
    public bool IsFinalAssault { get; set; }
    public string? FinalAssaultId { get; set; }
    public bool Elite { get; set; }
    public long RoleReadyTick { get; set; }
}

public class FinalAssaultState
{
    public string Id { get; set; } = "";
    public int Zone { get; set; }
    public int Wave { get; set; }
}

public class MarketListing
{
    public string Id { get; set; } = "";
    public string SellerId { get; set; } = "";
    public string Resource { get; set; } = "food";
    public decimal Amount { get; set; }
    public decimal UnitPrice { get; set; }
    public string? BuyerId { get; set; }
}

public class NationState
{
    public string Id { get; set; } = "ashen-march";
    public string Name { get; set; } = "The Ashen March";
    public int Frontier { get; set; } = 3;
    public int EventsWon { get; set; }
    public int EventsHeld { get; set; }
    public int EventsLost { get; set; }
    public int EventsScheduled { get; set; }
    /// <summary>
    /// The first battle tick defaults to 18000 rather than zero.
    /// </summary>
    public long NextBattleTick { get; set; } = 18000;
    public NationalBattleState? Battle { get; set; }
    public List<NationalBattleReport> Reports { get; set; } = new();
    public List<NationalEventState> Events { get; set; } = new();
    public NationCollapseState? Collapse { get; set; }
}

public class NationalBattleState
{
    public string Kind { get; set; } = "Assault";
    public long StartedTick { get; set; }
    public List<NationalSectorState> Sectors { get; set; } = new();
}

public class NationalSectorState
{
    public int Index { get; set; }
    public string Tier { get; set; } = "standard";
    public bool Settled { get; set; }
    public bool Won { get; set; }
    public decimal ReserveDrawn { get; set; }
    /// <summary>
    /// Each sector gets its own full CompanyState, so sector combat uses the same model and
    /// defaults as a company.
    /// </summary>
    public CompanyState Combat { get; set; } = new();
    public List<NationalParticipant> Participants { get; set; } = new();
}

/// <summary>
/// As a positional record, a participant compares by value. Medical and StartingExperience default
/// to 0 when omitted.
/// </summary>
public record NationalParticipant(string CompanyId, string TroopId, decimal Medical = 0, double StartingExperience = 0);

/// <summary>
/// The report is an immutable positional record, so its counts cannot change after it is created.
/// </summary>
public record NationalBattleReport(
    long Tick, string Kind,
    int SectorsWon, int SectorsLost,
    int Participants, int Casualties,
    int Frontier, string Summary);

public class ShipmentState
{
    public string RunnerId { get; set; } = "";
    public string Resource { get; set; } = "food";
    public decimal Amount { get; set; }
    public bool ToExchange { get; set; }
    public long ArrivalTick { get; set; }
    public long ReturnTick { get; set; }
    /// <summary>
    /// Delivered and StrandedAtExchange are independent flags, so all four combinations can be
    /// stored.
    /// </summary>
    public bool Delivered { get; set; }
    public bool StrandedAtExchange { get; set; }
}

public class RecruitCandidate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Career { get; set; } = "Military";
    public string Trait { get; set; } = "Steady";
    public string Potential { get; set; } = "Average";
    /// <summary>
    /// A candidate's Cost defaults to 25 as a decimal.
    /// </summary>
    public decimal Cost { get; set; } = 25;
}

public class NationalCompanyState
{
    public List<TourEnrollment> Tours { get; set; } = new();
    public List<NationalDonation> Donations { get; set; } = new();
}
