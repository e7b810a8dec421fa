/*
 * Defines the national campaign's constant tables (risk tiers, duties by job, regional advantages,
 * donation points, tour timings and prepaid supplies) and a Validate pass that checks them against
 * one another and against GameContent's jobs and resource weights. Tiers, duties and advantages
 * are dictionaries keyed by their Id constants. Validate returns every problem as a message and
 * never throws, so an empty list means all checks passed.
 */
namespace TowerDefense.Content;

using System.Collections.Generic;
using System.Linq;

public static class NationalContent
{
    public const string Low = "low";
    public const string Standard = "standard";
    public const string High = "high";

    // More valor for more of a committed national effort: low one,
    // standard two, high four.
    public static readonly IReadOnlyDictionary<string, NationalTier> Tiers =
        new[]
        {
            new NationalTier(
                Low, "Low risk", 1, 0d, 0.5, 1,
                "REAR SECTORS: +1 ENEMY PER SECTOR. 1 VALOR PER TROOP. 50% HEALTH."),
            new NationalTier(
                Standard, "Standard risk", 2, 0d, 0.75, 2,
                "LINE SECTORS: +2 ENEMIES PER SECTOR. 2 VALOR PER TROOP. 75% HEALTH."),
            new NationalTier(
                High, "High risk", 4, 20d, 0.9, 4,
                "SPEARHEAD: +4 ENEMIES PER SECTOR. 4 VALOR PER TROOP. 90% HEALTH, 20 EXPERIENCE.")
        }.ToDictionary(x => x.Id);

    /// <summary>
    /// Changing any phase length means updating TourTicks too, or Validate reports that the sum no
    /// longer matches.
    /// </summary>
    public const long MusterMarchTicks = 300L;
    public const long BattleWindowTicks = 12000L;
    public const long ReturnMarchTicks = 600L;
    /// <summary>
    /// The tour is the muster march, battle window and return march together: 300 + 12000 + 600 =
    /// 12900 ticks. Validate checks that sum and that it outlasts the window.
    /// </summary>
    public const long TourTicks = 12900L;

    public const string Frontline = "frontline";
    public const string Support = "support";

    // Frontline holds the road; support covers the ranged, medical, beast and
    // spell jobs.
    public static readonly IReadOnlyDictionary<string, NationalDuty> Duties =
        new[]
        {
            new NationalDuty(
                Frontline, "Frontline",
                [
                    "shield-bearer", "pikeman", "sentinel", "rearguard",
                    "bulwark"
                ],
                1, "HOLD THE ROAD. +1 VALOR PER TROOP. MELEE JOBS WITH A WORKING WEAPON."),
            new NationalDuty(
                Support, "Support",
                [
                    "archer", "field-medic", "antidote-specialist",
                    "trauma-specialist", "handler", "bondwarden",
                    "conjurer", "elemental-novice", "frost-adept"
                ],
                0, "RANGED, MEDICAL, BEAST AND SPELL JOBS WITH THEIR WORKING MAIN-HAND ITEM.")
        }.ToDictionary(x => x.Id);

    public const int VictoryValorPerTroop = 1;
    public const double ContributionExperiencePerValor = 0.35;
    public const int ContributionValorCapPerTroop = 1;

    public const string Palisade = "palisade";
    public const string SiegeBattery = "siege-battery";
    public const string FieldHospital = "field-hospital";
    public const string Reserve = "reserve";

    // Standalone regional buildings, not part of the valor-upgrade catalogue.
    public static readonly IReadOnlyDictionary<string, NationalAdvantage> Advantages =
        new[]
        {
            new NationalAdvantage(
                Palisade, "Palisade line", true,
                new Dictionary<string, decimal> { ["timber"] = 60m }, 30d,
                "60 TIMBER. EVERY SECTOR'S ENEMIES START 30 FARTHER FROM THE LINE."),
            new NationalAdvantage(
                SiegeBattery, "Siege battery", true,
                new Dictionary<string, decimal>
                { ["timber"] = 40m, ["iron"] = 30m }, 0.15,
                "40 TIMBER + 30 IRON. OPENING BOMBARDMENT REMOVES 15% OF EVERY SECTOR ENEMY'S HEALTH."),
            new NationalAdvantage(
                FieldHospital, "Field hospital", false,
                new Dictionary<string, decimal>
                { ["medical"] = ReserveCap }, 0.05,
                "MEDICINE, UP TO 2000 DOSES. HEALS WOUNDED FIELDED TROOPS 0.5 HP/S FOR 0.1 DOSE PER HP.")
        }.ToDictionary(x => x.Id);

    public const double HospitalHealPerTick = 0.05;
    public const decimal HospitalDosesPerHealth = 0.1m;

    /// <summary>
    /// Each reserve resource must also be a DonationPoints key.
    /// </summary>
    public static readonly IReadOnlyList<string> ReserveResources = ["medical"];
    public const decimal ReserveRefillThreshold = 5m;

    /// <summary>
    /// Values must be positive and keys must also appear in GameContent.ResourceWeights. At 50
    /// points per valor, 50 points equals 50 food, 25 iron or 1000 medical.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, decimal> DonationPoints =
        new Dictionary<string, decimal>
        {
            ["food"] = 1m,
            ["timber"] = 1m,
            ["iron"] = 2m,
            ["gold"] = 1m,
            ["medical"] = 0.05m
        };

    public const decimal DonationPointsPerValor = 50m;
    public const decimal ReserveCap = 2000m;

    /// <summary>
    /// Validate reports if this is not a key of Tiers.
    /// </summary>
    public const string DefaultTier = Standard;

    public const decimal PrepaidFood = 5m;
    public const decimal PrepaidGold = 5m;
    public const decimal PrepaidMedicalCap = 20m;

    public static IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        if (!Tiers.ContainsKey(DefaultTier)) problems.Add("National default tier missing.");
        foreach (var t in Tiers.Values)
            if (t.CompletionValor <= 0 || t.MinExperience < 0 || t.MinReadiness is <= 0 or > 1 ||
                t.EnemyMargin < 1)
                problems.Add("Invalid national tier: " + t.Id);
        var orderedTiers = Tiers.Values.OrderBy(t => t.EnemyMargin)
            .Select(t => t.CompletionValor);
        // Zip with Skip(1) pairs each valor with the next higher-margin one, e.g. (1,2) and (2,4);
        // any pair that does not strictly rise is a failure.
        if (orderedTiers.Zip(orderedTiers.Skip(1)).Any(p => p.First >= p.Second))
            problems.Add("Higher national risk must pay strictly more committed-tour valor.");

        // Flattening all duties' job lists and comparing with the distinct count catches a job
        // listed twice, even within one duty.
        var jobs = Duties.Values.SelectMany(d => d.Jobs).ToList();
        if (jobs.Count != jobs.Distinct().Count())
            problems.Add("A job belongs to more than one national duty.");
        foreach (var d in Duties.Values)
            if (d.Jobs.Length == 0 || d.CompletionBonus < 0 ||
                d.Jobs.Any(j => !GameContent.Jobs.TryGetValue(j, out var job) || job.Career != "Military"))
                problems.Add("Invalid national duty: " + d.Id);

        foreach (var a in Advantages.Values)
            if (a.Cost.Count == 0 || a.Power <= 0 ||
                a.Cost.Any(c => c.Value <= 0m || !DonationPoints.ContainsKey(c.Key)))
                problems.Add("Invalid national advantage: " + a.Id);

        // Reserve is an Id constant but must stay out of Advantages.
        if (Advantages.ContainsKey(Reserve)) problems.Add("The army reserve is not an advantage.");
        if (ReserveResources.Any(r => !DonationPoints.ContainsKey(r)))
            problems.Add("Invalid army reserve.");
        if (DonationPoints.Any(p => p.Value <= 0m || !GameContent.ResourceWeights.ContainsKey(p.Key)))
            problems.Add("Invalid donation points.");

        // Local constants mirror the class constants; the hospitalMinimum of 5 is defined only
        // here.
        const long tourTicks = TourTicks,
            windowTicks = BattleWindowTicks,
            marchTicks = MusterMarchTicks,
            returnTicks = ReturnMarchTicks;
        const decimal prepaidFood = PrepaidFood,
            prepaidGold = PrepaidGold,
            prepaidMedicalCap = PrepaidMedicalCap,
            hospitalMinimum = 5m,
            hospitalDosesPerHealth = HospitalDosesPerHealth;
        // With current values the tour is 12900 ticks against a 12000-tick window, and both
        // marches are positive.
        if (tourTicks <= windowTicks || marchTicks <= 0 || returnTicks <= 0)
            problems.Add("National tour must outlast its battle window.");
        if (tourTicks != marchTicks + windowTicks + returnTicks)
            problems.Add("National tour must be its muster march, battle window and return march.");
        if (prepaidFood <= 0m || prepaidGold <= 0m || prepaidMedicalCap <= 0m)
            problems.Add("Invalid national prepaid supplies.");
        // The minimum must fit below the prepaid medical cap of 20, and doses per health must be
        // positive.
        if (hospitalMinimum < 0m || hospitalMinimum >= prepaidMedicalCap ||
            hospitalDosesPerHealth <= 0m)
            problems.Add("Invalid national medical support values.");
        return problems;
    }
}

/// <summary>
/// Cost maps resource names to amounts; Validate needs each name in DonationPoints and each amount
/// positive.
/// </summary>
public record NationalAdvantage(
    string Id,
    string Name,
    bool Threshold,
    IReadOnlyDictionary<string, decimal> Cost,
    double Power,
    string Summary);
