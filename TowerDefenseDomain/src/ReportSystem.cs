using System.Globalization;
using TowerDefense.Content;

namespace TowerDefense.Domain;

/// <summary>
/// The company return report: what happened since the last acknowledgement, grouped by category,
/// and the dangers the live state shows now.
/// </summary>
public record CompanyReport(bool EverAcknowledged, long SinceTick, long Unacknowledged, int KillsSince, long ThroughSequence, IReadOnlyList<ReportDanger> Dangers, IReadOnlyList<ReportGroup> Groups);

public static class ReportSystem
{
    /// <summary>
    /// Acknowledging only marks events as read, so it is taken even when the sender's revision is
    /// stale: the server keeps running while the report is open.
    /// </summary>
    public static bool RevisionExempt(string type) => type == "acknowledge-report";

    /// <summary>
    /// Marks every event up to the given sequence as read. Events logged after that sequence, such
    /// as those arriving while the report was open, stay unread.
    /// </summary>
    public static string? Acknowledge(WorldState world, CompanyState company, string? value)
    {
        var report = company.Report;
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var through) || through > report.LastSequence)
            return "Acknowledge a report sequence the company has reached.";
        if (through <= report.AcknowledgedSequence) return "Those events are already acknowledged.";
        foreach (var (category, total) in report.Totals)
            report.AcknowledgedTotals[category] = total - company.Events.Count(e => e.Category == category && e.Sequence > through);
        report.AcknowledgedSequence = through;
        report.LastAcknowledgedTick = world.ElapsedTicks;
        report.KillsAtAcknowledge = company.Kills;
        return null;
    }

    /// <summary>World time in ticks as text, such as 45S, 12M 05S or 3H 20M.</summary>
    public static string Duration(long ticks)
    {
        var seconds = Math.Max(0, ticks) / GameSimulation.TicksPerSecond;
        return seconds >= 86400 ? $"{seconds / 86400}D {seconds % 86400 / 3600}H"
            : seconds >= 3600 ? $"{seconds / 3600}H {seconds % 3600 / 60:00}M"
            : seconds >= 60 ? $"{seconds / 60}M {seconds % 60:00}S" : $"{seconds}S";
    }

    public static CompanyReport Build(CompanyState company, long ticks, long? evacuationDeadline)
    {
        var report = company.Report;
        var unread = company.Events.Concat(report.Highlights).Where(e => e.Sequence > report.AcknowledgedSequence)
            .DistinctBy(e => e.Sequence).OrderByDescending(e => e.Sequence).ToList();
        var groups = EventCategory.Ordered
            .Select(category => new ReportGroup(category, report.Totals.GetValueOrDefault(category) - report.AcknowledgedTotals.GetValueOrDefault(category), unread.Where(e => e.Category == category).ToList()))
            .Where(g => g.Count > 0).ToList();
        return new(report.AcknowledgedSequence > 0, report.LastAcknowledgedTick, groups.Sum(g => g.Count), company.Kills - report.KillsAtAcknowledge,
            report.LastSequence, Dangers(company, ticks, evacuationDeadline), groups);
    }

    static List<ReportDanger> Dangers(CompanyState company, long ticks, long? evacuationDeadline)
    {
        var dangers = new List<ReportDanger>();
        if (company.Phase == "Defeated")
            dangers.Add(new("Critical", EventCategory.Combat, "The company was defeated. Restart it to defend again."));
        if (evacuationDeadline is { } deadline && !company.Evacuation.Committed)
            dangers.Add(new("Critical", EventCategory.Territory, $"The nation is collapsing. Commit to an evacuation within {Duration(deadline - ticks)}.", EventSubject.Nation));
        foreach (var troop in company.Troops.Where(t => t.Alive && t.Kind == "Person" && (t.FoodDebtSeconds > 0 || t.WageDebtSeconds > 0)))
            dangers.Add(new(SupplySystem.ProductionMultiplier(troop) < 1 ? "Critical" : "Warning", EventCategory.Supply,
                $"{troop.Name} is short of {(troop.FoodDebtSeconds > 0 ? "food" : "wage gold")}; restore the home depot before penalties and desertion.", EventSubject.Troop(troop.Id)));
        foreach (var troop in company.Troops.Where(t => t.Alive && t.Cell >= 0 && t.Health < t.MaxHealth * AbilityContent.UrgentThreshold))
            dangers.Add(new("Warning", EventCategory.Combat, $"{troop.Name} is badly wounded on the line.", EventSubject.Troop(troop.Id)));
        foreach (var lost in company.Territory.LostZones.Where(l => TerritorySystem.RecaptureOpen(l, ticks)))
            dangers.Add(new("Warning", EventCategory.Territory, $"Zone {lost.Zone} was overrun; its recapture window closes in {Duration(lost.RecaptureUntilTick - ticks)}.", EventSubject.Zone(lost.Zone)));
        return dangers;
    }
}
