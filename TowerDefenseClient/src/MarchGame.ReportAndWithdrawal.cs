using System.Globalization;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TowerDefense.Content;
using TowerDefense.Domain;
using TowerDefense.Engine;

internal sealed partial class MarchGame : Game
{
    private static readonly Point ContentOrigin = new(0, ContentShift);
    private static readonly Vector2 CameraCenter = new(680, 465);

    private static readonly Color Ink = new(229, 220, 198);
    private static readonly Color Muted = new(176, 182, 170);
    private static readonly Color Gold = new(201, 168, 112);
    private static readonly Color Green = new(126, 170, 146);
    private static readonly Color Red = new(214, 132, 116);
    private static readonly Color Panel = new(14, 18, 20);

    private void DrawDangers(IReadOnlyList<ReportDanger> dangers, int x, int y, int width, int bottom)
    {
        canvas.Text("CURRENT DANGER", x, y, Red, 2);
        canvas.Text("LIVE STATE NOW", x + 200, y + 4, Muted);
        y += 26;

        if (dangers.Count == 0)
        {
            canvas.Text("NO CURRENT DANGER FOUND IN LIVE STATE.\nHISTORY BELOW MAY STILL NEED ACTION.", x, y, Green);
            return;
        }

        var width_chars = width / 6 - 2;

        foreach (var danger in dangers)
        {
            var lines = Wrap(danger.Text, width_chars).Take(3).ToList();

            var height = 18 + lines.Count * 14 + 8;

            if (y + height > bottom)
            {
                canvas.Text("MORE DANGERS NOT SHOWN; RESOLVE THE ABOVE FIRST.", x, y, Muted);
                return;
            }

            var area = new Rectangle(x - 6, y - 4, width + 6, height);
            var critical = danger.Severity == "Critical";

            if (area.Contains(canvas.Pointer))
            {
                canvas.Fill(area.X, area.Y, area.Width, area.Height, new Color(35, 44, 48));
            }

            canvas.Fill(x - 6, y - 4, 3, height, critical ? Red : Gold);
            canvas.Text($"{(critical ? "CRITICAL" : "WARNING")} / {Label(danger.Category)}", x, y, critical ? Red : Gold);
            canvas.Text($"OPEN {LinkTab(danger.Category, danger.Subject)} >", x + width - 130, y, Muted);

            var lineY = y + 18;

            foreach (var line in lines)
            {
                canvas.Text(line, x, lineY, Ink);
                lineY += 14;
            }

            if (canvas.Hit(area))
            {
                OpenLink(danger.Category, danger.Subject);
            }

            y += height + 6;
        }
    }

    private void DrawHistory(IReadOnlyList<ReportGroup> groups, int x, int y, int width, int bottom)
    {
        canvas.Text("SINCE LAST ACKNOWLEDGED", x, y, Gold, 2);
        canvas.Text("HISTORY", x + 300, y + 4, Muted);
        y += 26;

        if (groups.Count == 0)
        {
            canvas.Text("NO NEW EVENTS.", x, y, Muted);
            return;
        }

        var perGroup = Math.Clamp(Math.Max(groups.Count, (bottom - y - groups.Count * 26) / 15) / groups.Count, 1, 4);
        var widthChars = width / 6 - 2;

        foreach (var group in groups)
        {
            if (y + 22 > bottom)
            {
                return;
            }

            var shown = group.Lines.Take(perGroup).ToList();
            var groupArea = new Rectangle(x - 6, y - 3, width + 6, 20);

            canvas.Fill(
                groupArea.X,
                groupArea.Y,
                groupArea.Width,
                groupArea.Height,
                groupArea.Contains(canvas.Pointer) ? new Color(58, 68, 68) : new Color(35, 44, 48));

            var color = group.Category == "Loss" ? Red : group.Category == "Supply" ? Gold : Ink;

            canvas.Text($"{Label(group.Category)} {group.Count}", x, y, color);

            if (group.Count > shown.Count)
            {
                canvas.Text($"NEWEST {shown.Count} OF {group.Count}", x + 220, y, Muted);
            }

            canvas.Text($"OPEN {LinkTab(group.Category, null)} >", x + width - 130, y, Muted);

            if (canvas.Hit(groupArea))
            {
                OpenLink(group.Category, null);
            }

            y += 21;

            foreach (var e in shown)
            {
                if (y + 14 > bottom)
                {
                    break;
                }

                var row = new Rectangle(x - 6, y - 2, width + 6, 15);
                var rowHover = row.Contains(canvas.Pointer);

                canvas.Text(
                    $"{ReportSystem.Duration(ticks - e.Tick)} AGO",
                    x,
                    y,
                    Muted);

                canvas.Text(e.Message, x + 90, y, rowHover ? Gold : Ink, 1, widthChars - 15);

                if (canvas.Hit(row))
                {
                    OpenLink(e.Category, e.Subject);
                }

                y += 15;
            }

            y += 5;
        }
    }

    private void Acknowledge(long through)
    {
        if (company is null || network is not null || pending is not null || !connected)
        {
            return;
        }

        pending = new GameCommand(
            Guid.NewGuid().ToString("N"),
            company.Revision,
            "acknowledge-report",
            null,
            through.ToString(CultureInfo.InvariantCulture));

        network = Poll();
        status = "ACKNOWLEDGING REPORT. THE COMPANY KEEPS RUNNING.";
        reportOpen = false;
    }

    private void OpenLink(string category, string? subject)
    {
        var (kind, id) = EventSubject.Parse(subject);

        tab = LinkTab(category, subject);

        if (kind == "troop" && company!.Troops.Any(troop => troop.Id == id))
        {
            selected = id;
        }

        if (tab == "CAMP")
        {
            campOperations = category == "Supply";
            campLogistics = false;
        }

        if (tab == "EXCHANGE")
        {
            equipmentMarketView = id!.StartsWith("gear-listing-", StringComparison.Ordinal);
        }

        if (tab == "GEAR")
        {
            gearTradeView = false;
        }

        reportOpen = false;
    }

    private static string LinkTab(string category, string? subject)
    {
        var (kind, _) = EventSubject.Parse(subject);

        if (kind == "item")
        {
            return "GEAR";
        }

        if (kind == "facility")
        {
            return "CAMP";
        }

        if (kind == "listing")
        {
            return "EXCHANGE";
        }

        return category switch
        {
            "Loss" => "PERSONNEL",
            "Territory" or "National" => "CAMPAIGN",
            "Supply" => "CAMP",
            "Completion" => "PERSONNEL",
            "Market" => "EXCHANGE",
            "Gear" => "GEAR",
            _ => "DEFENSE"
        };
    }

    private static string Label(string category) => category switch
    {
        "Loss" => "LOSSES",
        "Territory" => "TERRITORY",
        "Supply" => "SUPPLY",
        "Combat" => "BATTLES",
        "National" => "NATIONAL",
        "Completion" => "COMPLETED",
        "Market" => "MARKET",
        "Info" => "ROUTINE",
        _ => category.ToUpperInvariant()
    };

    private static IEnumerable<string> Wrap(string text, int width)
    {
        var current = "";

        foreach (var word in text.Split(' '))
        {
            if (current.Length > 0 && current.Length + 1 + word.Length > width)
            {
                yield return current;
                current = word;
            }
            else
            {
                current = current.Length == 0 ? word : current + " " + word;
            }
        }

        if (current.Length > 0)
        {
            yield return current;
        }
    }

    private string TerritoryStatus(CompanyState state)
    {
        var held = state.Territory.HeldZones;
        var text = held.Count == 0
            ? "TERRITORY: NONE HELD"
            : held.Count == 1
                ? "HOLDING HOME ONLY"
                : $"HOLDING ZONES 0-{held[^1]}";

        foreach (var lost in state.Territory.LostZones)
        {
            if (lost.Cause == "Surrendered")
            {
                text += $" / Z{lost.Zone} SURRENDERED";
            }
            else if (TerritorySystem.RecaptureOpen(lost, ticks))
            {
                text += $" / Z{lost.Zone} OVERRUN, RECAPTURE {Hours(lost.RecaptureUntilTick)}";
            }
            else
            {
                text += $" / Z{lost.Zone} OVERRUN, WINDOW EXPIRED";
            }
        }

        return text;
    }

    private string Hours(long deadline)
    {
        // Ten simulation ticks are one second.
        var seconds = Math.Max(0, (deadline - ticks) / 10);
        return $"{seconds / 3600}H {(seconds / 60) % 60:00}M";
    }

    private void DrawWithdrawalOrders(CompanyState state, int x, int y)
    {
        var order = state.Withdrawal;
        var view = new WithdrawalView { Company = state, state = order };
        var active = state.Phase != "Defeated";
        var nextMode = order.Mode == "Staged" ? "simultaneous" : "staged";

        if (Btn(order.Mode == "Staged" ? "STAGED" : "TOGETHER", x, y, 136, active))
        {
            Command("withdrawal-mode", null, nextMode);
        }

        var triggerLabel = order.TriggerKind == "alive"
            ? $"ALIVE<{order.TriggerThreshold}"
            : order.TriggerKind == "health"
                ? $"HP<{order.TriggerThreshold}%"
                : "AUTO OFF";

        var nextTrigger = order.TriggerKind == ""
            ? "alive:3"
            : order.TriggerKind == "alive" && order.TriggerThreshold > 1
                ? "alive:1"
                : order.TriggerKind == "alive" ? "health:40" : "off";

        if (Btn(triggerLabel, x + 142, y, 136, active))
        {
            Command("retreat-trigger", null, nextTrigger);
        }

        var current = state.Zone - 1;
        var posted = current >= 1 && order.Fallbacks.Contains(current);

        if (Btn(current < 1 ? "HOME ONLY" : $"Z{current}: {(posted ? "HOLD" : "OPEN")}", x, y + 42, 136, active && current >= 1))
        {
            Command("fallback", null, $"{current}:{(posted ? "off" : "on")}");
        }

        var troop = Selected;
        var defended = order.Fallbacks.Where(zone => zone < state.Zone).DefaultIfEmpty(0).Max();

        if (troop is not null && WithdrawalSystem.IsStationed(state, troop))
        {
            if (Btn("RELEASE", x + 142, y + 42, 136, active))
            {
                Command("station", troop.Id, "-1");
            }
        }
        else if (Btn(defended > 0 ? $"POST Z{defended}" : "NO POST", x + 142, y + 42, 136, active && defended > 0 && troop is { Alive: true, Cell: < 0, Career: "Military" }))
        {
            Command("station", troop!.Id, defended.ToString());
        }

        var fallbacks = "FALLBACKS: HOME" + string.Concat(order.Fallbacks.Select(zone => $" / Z{zone}"));
        canvas.Text(fallbacks, x + 4, y + 90, Ink, 1, 44);

        if (order.Current is { } withdrawal)
        {
            canvas.Text(
                $"{(withdrawal.Automatic ? "AUTO " : "")}WITHDRAWING Z{withdrawal.FromZone} TO Z{withdrawal.Destination}",
                x + 4,
                y + 110,
                Red,
                1,
                44);

            canvas.Text(
                $"COVER {view.CountTroopsAtStage("Covering")} / DISENGAGE {view.CountTroopsAtStage("Disengaging")} / ROAD {view.CountTroopsAtStage("Traveling")} / SAFE {view.CountTroopsAtStage("Arrived")}",
                x + 4,
                y + 128,
                Gold,
                1,
                44);
        }
        else
        {
            canvas.Text(
                "HOLD: FALLBACK ZONE. POST: STATION SOLDIER.\nFALL BACK IN CONTACT STARTS A WITHDRAWAL:\nDISENGAGE UNDER ATTACK, THEN THE ROAD.\nAUTO RETREATS RE-FORM ONLY AT FALLBACKS.\nNO FRESH RESERVES DEPLOY AUTOMATICALLY.",
                x + 4,
                y + 110,
                Muted,
                1,
                44);
        }
    }

    private bool IsSelected(TroopState troop)
    {
        return troop.Id == this.selected;
    }

    private static bool IsBlockedPoint(Vector2 p, ref SceneryBuffer scene)
    {
        if (Math.Abs(p.Y - RoadCenterY) < scene.clear)
        {
            return true;
        }

        if (p.X > 300 && p.X < 1240 && p.Y > 705 && p.Y < 910)
        {
            return true;
        }

        return p.X > 240 && p.X < 420 && p.Y < RoadCenterY && p.Y > RoadCenterY - scene.clear - 70;
    }

    private static string PickSceneryPath(float x, ref SceneryBuffer scene)
    {
        var r = scene.random.NextDouble();

        if (x > scene.AshStart + 60)
        {
            return r < 0.32
                ? "foliage/dead-tree.png"
                : r < 0.50
                    ? "foliage/rock-cluster.png"
                    : r < 0.64
                        ? "foliage/boulder.png"
                        : r < 0.70
                            ? "props/ruined-standing-stone.png"
                            : r < 0.80
                                ? "props/rubble.png"
                                : "foliage/pine.png";
        }

        return r < 0.50
            ? "foliage/pine.png"
            : r < 0.64
                ? "foliage/oak.png"
                : r < 0.80
                    ? "foliage/shrub.png"
                    : r < 0.90 ? "foliage/boulder.png" : "foliage/rock-cluster.png";
    }

    internal static int SceneryHeight(string path)
    {
        return path switch
        {
            "foliage/pine.png" => 84,
            "foliage/oak.png" => 78,
            "foliage/dead-tree.png" => 72,

            "foliage/shrub.png" => 22,
            "foliage/boulder.png" => 26,
            "foliage/rock-cluster.png" => 30,

            "props/ruined-standing-stone.png" => 62,
            "props/rubble.png" => 22,

            _ => 40
        };
    }

    private static void PlaceScenery(Vector2 p, ref SceneryBuffer scene)
    {
        if (IsBlockedPoint(p, ref scene))
        {
            return;
        }

        var path = PickSceneryPath(p.X, ref scene);
        var height = SceneryHeight(path);

        if (scene.random.Next(3) == 0)
        {
            height = (int)(height * 0.82f);
        }

        scene.list.Add(new Scenery(path, p, height));
    }

    private sealed record Scenery(string Path, Vector2 Foot, int Height);
    private sealed record Session(string CompanyId = "", string Token = "");
}
