/*
 * Keeps each company's event history and report summary. Log numbers events in sequence, keeps the
 * last 100, counts every category and holds up to six non-Info highlights per category.
 * EventSubject builds and parses the kind:id subject tags.
 */
using System.Collections.Generic;
using System.Linq;

namespace TowerDefense.Domain;

public static class EventCategory
{
    public const string Loss = "Loss", Territory = "Territory", Supply = "Supply", Combat = "Combat", National = "National", Completion = "Completion", Market = "Market", Info = "Info";
    public static readonly string[] Ordered = [Loss, Territory, Supply, Combat, National, Completion, Market, Info];
}

public static class EventSubject
{
    public const string Nation = "nation";
    public static string Troop(string id) => $"troop:{id}";
    /// <summary>
    /// The invariant culture keeps zone tags identical whatever the machine's locale.
    /// </summary>
    public static string Zone(int zone) => $"zone:{zone.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    public static string Facility(string id) => $"facility:{id}";
    public static string Item(string id) => $"item:{id}";
    public static string Listing(string id) => $"listing:{id}";
    /// <summary>
    /// Splits at the first colon, so item:a:b gives (item, a:b) and a bare nation gives (nation,
    /// empty). Null or empty gives two empty strings.
    /// </summary>
    public static (string kind, string id) Parse(string? subject)
    {
        if (string.IsNullOrEmpty(subject)) return ("", "");
        int split = subject.IndexOf(':');
        return split < 0 ? (subject, "") : (subject[..split], subject[(split + 1)..]);
    }
}

public static class EventLog
{
    public const int RetainedEvents = 100, HighlightsPerCategory = 6;

    public static void Log(WorldState world, CompanyState company, string message, string category = EventCategory.Info, string? subject = null)
    {
        ReportState report = company.Report;
        // The sequence is incremented before use, so a company's first event gets 1.
        GameEvent item = new(world.ElapsedTicks, message, category, subject, ++report.LastSequence);
        company.Events.Add(item);
        // The oldest events are dropped first.
        if (company.Events.Count > RetainedEvents) company.Events.RemoveRange(0, company.Events.Count - RetainedEvents);
        report.Totals[category] = report.Totals.GetValueOrDefault(category) + 1;
        if (category == EventCategory.Info) return; // only player-facing lifecycle facts enter the bounded summary
        report.Highlights.Add(item);
        // Highlights are appended in order, so FindIndex removes the oldest entry of the category
        // that just went over six.
        if (report.Highlights.Count(e => e.Category == category) > HighlightsPerCategory) report.Highlights.RemoveAt(report.Highlights.FindIndex(e => e.Category == category));
    }
}

public class ReportState
{
    public long LastSequence { get; set; }
    public long AcknowledgedSequence { get; set; }
    public long LastAcknowledgedTick { get; set; }
    public int KillsAtAcknowledge { get; set; }
    public Dictionary<string, long> Totals { get; set; } = new();
    public Dictionary<string, long> AcknowledgedTotals { get; set; } = new();
    public List<GameEvent> Highlights { get; set; } = [];
}

public record ReportDanger(string Severity, string Category, string Text, string? Subject = null);
public record ReportGroup(string Category, long Count, IReadOnlyList<GameEvent> Lines);
