using TowerDefense.Content;

namespace TowerDefense.Domain;

/// <summary>One lost zone: its cause and, for an overrun one, when the 24-hour world-time recapture chance closes.</summary>
public class LostZone
{
    /// <summary>
    /// Each zone has at most one record, as Record enforces.
    /// </summary>
    public int Zone { get; set; }
    public string Cause { get; set; } = TerritorySystem.Surrendered;
    public long LostTick { get; set; }
    /// <summary>
    /// Zero for surrendered zones, so RecaptureOpen is false for them regardless of this value.
    /// </summary>
    public long RecaptureUntilTick { get; set; }
}

/// <summary>The territory a company holds: the zones it holds, the zones it has lost, and how many
/// it has recaptured.</summary>
public class TerritoryState
{
    public List<int> HeldZones { get; set; } = [];
    public List<LostZone> LostZones { get; set; } = [];
    public int Recaptures { get; set; }
}

public static class TerritorySystem
{
    public const string Surrendered = "Surrendered";
    public const string Overrun = "Overrun";

    /// <summary>The overrun-zone recapture chance, in world ticks (24 hours).</summary>
    public const long RecaptureWindowTicks = 24L * 3600 * 10;

    /// <summary>The company's live frontier. A defeated company holds nothing; an active Final Stand
    /// has no forward zones; otherwise it is the zone it has reached.</summary>
    public static int FrontZone(CompanyState company) => company.Phase == "Defeated" ? -1 : company.FinalStand.Active ? 0 : company.Zone;

    /// <summary>
    /// Zone 0 is always held unless the company is defeated.
    /// </summary>
    public static IEnumerable<int> Held(CompanyState company) => Enumerable.Range(0, FrontZone(company) + 1);

    /// <summary>The nationally controlled frontier limit, capped at the available content.</summary>
    public static int NationalLimit(WorldState world) => Math.Min(GameContent.MaxZone, world.Nation.Frontier);

    /// <summary>The frontier limit of the company's own nation, capped at the available content.</summary>
    public static int NationalLimit(WorldState world, CompanyState company) => Math.Min(GameContent.MaxZone, EvacuationSystem.NationOf(world, company).Frontier);

    /// <summary>The record of zone <paramref name="zone"/>, if the company lost it.</summary>
    public static LostZone? Lost(CompanyState company, int zone) => company.Territory.LostZones.FirstOrDefault(l => l.Zone == zone);

    /// <summary>True while <paramref name="lost"/> can still be recovered at <paramref name="tick"/>. Only overrun
    /// zones are recoverable, and only inside their 24-hour recapture window.</summary>
    public static bool RecaptureOpen(LostZone lost, long tick) => lost.Cause == Overrun && tick < lost.RecaptureUntilTick;

    /// <summary>The advance preflight refusal, or null when the next zone may be attempted. The national
    /// frontier applies, except the deliberate overrun-recapture exception; the available content caps
    /// every advance.</summary>
    public static string? AdvanceBlock(WorldState world, CompanyState company)
    {
        var next = company.Zone + 1;
        // 12 is the last zone with content; NationalLimit uses the same cap.
        if (next > GameContent.MaxZone) return "Available content limits further advance.";
        var limit = NationalLimit(world, company);   // the company's own nation's frontier
        if (next <= limit) return null;
        var lost = Lost(company, next);
        if (lost is not null && RecaptureOpen(lost, world.ElapsedTicks)) return null;   // recapture exception
        return lost?.Cause == Overrun ? $"The recapture window for overrun zone {next} has expired; the national frontier at zone {limit} limits further advance."
            : lost?.Cause == Surrendered ? $"Zone {next} was surrendered deliberately and has no recapture exception; the national frontier at zone {limit} limits further advance."
            : "The national frontier or available content limits further advance.";
    }

    /// <summary>Recaptures the current zone after a successful assault; the recapture is recorded.</summary>
    public static LostZone? OnCaptured(WorldState world, CompanyState company)
    {
        var lost = Lost(company, company.Zone);
        if (lost is not null)
        {
            // The lost record is removed here, and Sync would also prune it once the front reaches
            // it.
            company.Territory.LostZones.Remove(lost);
            company.Territory.Recaptures++;
        }
        Sync(company);
        return lost;
    }

    /// <summary>Surrenders <paramref name="zone"/> deliberately: permanent, no recapture chance.</summary>
    public static void OnSurrendered(WorldState world, CompanyState company, int zone)
    {
        Record(company, new LostZone { Zone = zone, Cause = Surrendered, LostTick = world.ElapsedTicks });
        Sync(company);
        TransportSystem.OnZonesLost(world, company, zone, zone);
    }

    /// <summary>The breakthrough overran the company: every zone from 1 up to its front is recorded as
    /// overrun with a 24-hour recapture window. Overrun supersedes any surrender record those zones had
    /// (the record holds one entry per zone).</summary>
    public static void OnOverrun(WorldState world, CompanyState company)
    {
        // Zone 0 is never recorded as lost.
        for (var z = 1; z <= company.Zone; z++)
            Record(company, new LostZone { Zone = z, Cause = Overrun, LostTick = world.ElapsedTicks, RecaptureUntilTick = world.ElapsedTicks + RecaptureWindowTicks });
        if (company.Zone >= 1) EventLog.Log(world, company, $"Zone{(company.Zone > 1 ? "s 1-" + company.Zone : " 1")} overrun by the breakthrough; recapture within 24 hours of world time to retake beyond the national frontier.", "Territory", EventSubject.Zone(company.Zone));
        Sync(company);
        // Transport is notified only after the territory records are updated.
        if (company.Zone >= 1) TransportSystem.OnZonesLost(world, company, 1, company.Zone);
    }

    /// <summary>Refreshes the sorted held zones and prunes lost records the company again holds.</summary>
    public static void Sync(CompanyState company)
    {
        var territory = company.Territory;
        territory.HeldZones = Held(company).ToList();
        var front = FrontZone(company);
        // Any record at or behind the front counts as held again and is dropped.
        territory.LostZones.RemoveAll(l => l.Zone <= front);
        territory.LostZones.Sort((a, b) => a.Zone.CompareTo(b.Zone));
    }

    /// <summary>Clears the record to its new-game shape.</summary>
    public static void Reset(CompanyState company) => company.Territory = new();

    private static void Record(CompanyState company, LostZone lost)
    {
        // Replacing the record keeps one entry per zone; the newest cause wins.
        company.Territory.LostZones.RemoveAll(l => l.Zone == lost.Zone);
        company.Territory.LostZones.Add(lost);
    }
}
