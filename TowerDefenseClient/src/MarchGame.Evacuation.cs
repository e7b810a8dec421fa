/*
 * Draws the national evacuation screen from the parsed world JSON and the company's evacuation
 * state, and also formats final stand and equipment text. DrawEvacuation copies the world's
 * "nations" array into tuples and treats the first nation that lists destinations as the fallen
 * one. It then chooses sections from the company's Committed and DeadlineSettled flags: choosing a
 * destination, sending convoys, the at-risk or settled totals, and the army withdrawal. Buttons
 * only set the evacuationDestination field or call Command. Both the early return and the full
 * path end with DrawNationList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TowerDefense.Content;
using TowerDefense.Domain;
using TowerDefense.Engine;

sealed partial class MarchGame : Game
{
    void DrawEvacuation(CompanyState c)
    {
        canvas.Text("NATIONAL EVACUATION", 353, 234, Gold, 3, int.MaxValue);
        var nations = new List<(string Id, string Name, int Frontier, string Status, long DeadlineTick, string Stage, string[] Destinations)>();
        if (world.ValueKind == JsonValueKind.Object && world.TryGetProperty("nations", out var nationElements) && nationElements.ValueKind == JsonValueKind.Array)
            foreach (var nation in nationElements.EnumerateArray())
            {
                long deadline = 0; string stage = ""; string[] destinations = [];
                if (nation.TryGetProperty("collapse", out var collapse) && collapse.ValueKind == JsonValueKind.Object)
                {
                    // Inside a present collapse object, all three keys are required, because
                    // GetProperty throws when a key is absent.
                    deadline = collapse.GetProperty("deadlineTick").GetInt64();
                    stage = collapse.GetProperty("stage").GetString() ?? "";
                    destinations = collapse.GetProperty("destinations").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
                }
                nations.Add((nation.GetProperty("id").GetString() ?? "", nation.GetProperty("name").GetString() ?? "", nation.GetProperty("frontier").GetInt32(), nation.GetProperty("status").GetString() ?? "", deadline, stage, destinations));
            }
        // When no nation has destinations, FirstOrDefault returns the default tuple with every
        // field null or zero, so a null Id means nothing has fallen. When several nations have
        // destinations, only the first one is shown.
        var fallen = nations.FirstOrDefault(n => n.Destinations.Length > 0);
        // Builds a new EvacuationBoard from the tuple list on every call and lets it resolve the
        // display name for the id.
        string NationDisplayName(string id) => new EvacuationBoard { nations = [.. nations] }.NationDisplayName(id);
        var e = c.Evacuation;
        int y = 286;
        // With no allegiance, the first nation's name is used. With no nations at all, the default
        // tuple's Name is null and the fixed fallback text is shown.
        string ally = c.Allegiance.Length > 0 ? NationDisplayName(c.Allegiance) : (nations.FirstOrDefault().Name ?? "THE PRIMARY NATION");
        canvas.Text("ALLEGIANCE: " + ally.ToUpperInvariant(), 353, y, Ink, 1, 80);
        if (fallen.Id == null)
        {
            canvas.Text("YOUR NATION STANDS. A NATION FALLS ONLY IN A CONTROLLED SCENARIO IN THIS VERSION; NOTHING NEEDS EVACUATING.", 353, y + 28, Muted);
            DrawNationList(nations, y + 70);
            return;
        }
        // A stage id that is missing from EvacuationContent.Stages falls back to the first stage,
        // so stageInfo is never null while Stages has entries.
        var stageInfo = EvacuationContent.Stages.FirstOrDefault(s => s.Id == fallen.Stage) ?? EvacuationContent.Stages[0];
        // When ticks equals the deadline, the deadline counts as passed, which disables both
        // committing and new convoys.
        bool before = ticks < fallen.DeadlineTick;
        canvas.Text(before ? $"{fallen.Name.ToUpperInvariant()} HAS FALLEN / DEADLINE IN {Hours(fallen.DeadlineTick)} OF WORLD TIME / STAGE: {stageInfo.Name.ToUpperInvariant()}" : fallen.Name.ToUpperInvariant() + " HAS FALLEN / THE EVACUATION DEADLINE HAS PASSED", 353, y + 24, before ? Red : Muted);
        if (before) canvas.Text(stageInfo.Summary.ToUpperInvariant() + " THE CLOCK PAUSES ONLY WHILE THE SERVER IS STOPPED.", 353, y + 44, Muted);
        y += 72;
        if (!e.Committed && !e.DeadlineSettled)
        {
            // When no nation is "standing", the default tuple gives a frontier of 0.
            int frontier = nations.FirstOrDefault(n => n.Status == "standing").Frontier;
            canvas.Text($"NOT COMMITTED. NOTHING EVACUATES AUTOMATICALLY, EVEN WHILE YOU ARE AWAY. CHOOSE A DESTINATION (STARTING FRONTIER {frontier}):", 353, y, Gold);
            int x = 353;
            foreach (var id in fallen.Destinations)
            {
                var nation = nations.FirstOrDefault(n => n.Id == id);
                // A destination id not found among the nations has a null Name, so its raw id is
                // shown instead. The choice is stored in the evacuationDestination field, so it
                // lasts across frames and highlights the chosen button.
                if (canvas.Button(nation.Name?.ToUpperInvariant() ?? id, x, y + 18, 300, 32, true, evacuationDestination == id)) evacuationDestination = id;
                x += 310;
            }
            // Committing needs three things: the deadline still ahead, a destination chosen, and a
            // phase other than "Defeated".
            if (Btn("COMMIT TO EVACUATE", 353, y + 60, 300, before && evacuationDestination != null && c.Phase != "Defeated")) Command("commit-evacuation", null, evacuationDestination);
            canvas.Text("COMMITTING STOPS NEW SPAWNS IN THE OLD LANE; ENEMIES ALREADY ON THE ROAD REMAIN.", 665, y + 72, Muted, 1, 110);
            y += 110;
        }
        else if (e.Committed)
        {
            canvas.Text(e.Relocated ? "HEADQUARTERS MOVED TO " + NationDisplayName(e.Destination) + ": THE NEW CAMP IS THE PRIMARY HOME." : "COMMITTED TO " + NationDisplayName(e.Destination) + ". OLD-LANE SPAWNS STOPPED; THE FIRST ARRIVAL ESTABLISHES THE NEW HOME (10 MIN SETUP).", 353, y, Green);
            // Each convoy's capacity is the base amount scaled by the stage's Capacity, and
            // headcounts are floored. For example, 10 personnel × 0.55 gives 5.5, which floors to
            // 5.
            int convoyPeople = (int)Math.Floor(EvacuationContent.ConvoyPersonnel * stageInfo.Capacity);
            decimal convoyWeight = EvacuationContent.ConvoyCargoWeight * stageInfo.Capacity;
            int convoyItems = (int)Math.Floor(EvacuationContent.ConvoyStoredItems * stageInfo.Capacity);
            // A convoy is allowed only if it would arrive by the deadline. For example, with ticks
            // 1000, a 600-tick march and a deadline of 1500, the arrival at 1600 is too late and
            // both convoy buttons are disabled.
            bool canConvoy = before && e.Convoys.Count < EvacuationContent.MaxConvoysOnRoad && ticks + EvacuationContent.ConvoyTravelTicks <= fallen.DeadlineTick;
            // Both buttons send the same command. The second argument is "auto" for people plus
            // cargo, or "none" for people only.
            if (Btn("CONVOY: PEOPLE + CARGO", 353, y + 22, 300, canConvoy)) Command("send-evacuation-convoy", "auto", "auto");
            if (Btn("CONVOY: PEOPLE ONLY", 663, y + 22, 250, canConvoy)) Command("send-evacuation-convoy", "auto", "none");
            canvas.Text($"PER CONVOY: {convoyPeople} PERSONNEL / {convoyWeight:0} WEIGHT / {convoyItems} STORED ITEMS / {EvacuationSystem.Duration(EvacuationContent.ConvoyTravelTicks).ToUpperInvariant()} MARCH / 2 ON THE ROAD AT ONCE.", 353, y + 66, Muted);
            canvas.Text("AUTO TAKES IDLE OFF-LANE PEOPLE (LANE TROOPS ONCE NO ENEMIES REMAIN), EXCHANGE HOLDINGS FIRST, THEN STOCK, LEAVING 24H OF UPKEEP FOR THOSE WHO STAY.", 353, y + 84, Muted);
            y += 108;
            foreach (var convoy in e.Convoys)
            {
                canvas.Text($"CONVOY ON THE ROAD: {convoy.Troops.Count} PERSONNEL, {convoy.Cargo.Values.Sum():0.##} GOODS, {convoy.ItemIds.Count} ITEMS / ARRIVES {Remaining(convoy.ArrivalTick)} ({convoy.Stage.ToUpperInvariant()})", 353, y, Gold); y += 18;
            }
            y += 6;
        }
        canvas.Fill(345, y, 980, 1, new Color(55, 69, 69));
        y += 10;
        if (e.DeadlineSettled)
        {
            var t = e.Totals;
            canvas.Text($"DEADLINE SETTLED. ARRIVED {t.PersonnelArrived} PERSONNEL AND {t.CargoArrived:0.##} GOODS; LOST ON THE MARCH {t.PersonnelLostOnMarch} / {t.CargoLostOnMarch:0.##}; LOST AT THE DEADLINE {t.PersonnelLostAtDeadline} PERSONNEL, {t.GoodsLostAtDeadline:0.##} GOODS; {t.ItemsLost} ITEMS LOST.", 353, y, Muted);
            y += 40;
        }
        else
        {
            // Deconstructs EvacuationSystem.AtRisk into counts of personnel, stock, stored items,
            // exchange stock, exchange items and personnel already on the road.
            var (people, stock, items, exchangeStock, exchangeItems, onRoad) = EvacuationSystem.AtRisk(c);
            // Picks one of three headings. Before relocation it shows the fallen nation. After
            // relocation it shows the old camp's zone and living enemies, or, once OldCamp is
            // null, the recorded outcome of the old camp.
            canvas.Text(!e.Relocated ? "AT RISK IN THE FALLEN NATION:" : e.OldCamp != null ? $"STILL AT THE OLD CAMP (ZONE {e.OldCamp.Zone}, {e.OldCamp.Enemies.Count(x => x.Health > 0)} ENEMIES ON ITS ROAD, NO NEW SPAWNS):" : "OLD CAMP CLOSED (" + e.OldCampOutcome.ToUpperInvariant() + ").", 353, y, Gold);
            // Red whenever anything besides on-road personnel is still exposed. Green only when
            // people, items, stock, exchange stock and exchange items are all zero.
            canvas.Text($"PERSONNEL {people} / STOCK {stock:0.##} / STORED ITEMS {items}\nEXCHANGE HOLDINGS {exchangeStock:0.##} GOODS, {exchangeItems} ITEMS (COLLECT PHYSICALLY OR LOSE THEM)\nON THE ROAD {onRoad} PERSONNEL", 353, y + 20, people + items + exchangeItems > 0 || stock + exchangeStock > 0 ? Red : Green);
            canvas.Text("AT THE DEADLINE EVERYTHING STILL IN THE FALLEN NATION IS LOST. A RELOCATED COMPANY THEN RECEIVES MODEST HOME-USE RESETTLEMENT SUPPLIES, NO PERSONNEL.", 353, y + 76, Muted);
            y += 104;
        }
        if (e.ArmyWithdrawal.Count > 0)
        {
            canvas.Text("NATIONAL ARMY WITHDRAWAL", 353, y, Gold, 1, int.MaxValue); y += 20;
            // Shows at most six withdrawal outcomes.
            foreach (var outcome in e.ArmyWithdrawal.Take(6))
            {
                // The checks run in order. Not surviving outranks being reunited, which outranks
                // the arrival countdown. A survivor past its arrival tick that is not yet reunited
                // is shown as waiting.
                string state = !outcome.Survived ? "LOST DURING THE WITHDRAWAL" : outcome.Reunited ? "REUNITED" : ticks < outcome.ArrivalTick ? "WITHDRAWING / REACHES THE DESTINATION IN " + Hours(outcome.ArrivalTick) : "WAITING FOR A DESTINATION HOME";
                canvas.Text(outcome.Name.ToUpperInvariant() + ": " + state, 353, y, outcome.Survived ? Ink : Red); y += 18;
            }
        }
        // The nation list never starts above y = 700, however short the sections above it are.
        DrawNationList(nations, Math.Max(y + 8, 700));
    }

    void DrawNationList(List<(string Id, string Name, int Frontier, string Status, long DeadlineTick, string Stage, string[] Destinations)> nations, int y)
    {
        canvas.Text("NATIONS", 353, y, Gold, 1, int.MaxValue);
        // Standing nations are drawn in Ink and all others in Muted.
        foreach (var n in nations) { y += 18; canvas.Text($"{n.Name.ToUpperInvariant()} / {n.Status.ToUpperInvariant()} / FRONTIER {n.Frontier}", 353, y, n.Status == "standing" ? Ink : Muted); }
    }

    /// <summary>
    /// Returns a status line only in the "FinalStand" and "Recovering" phases, and null in any
    /// other phase.
    /// </summary>
    string FinalStandStatus(CompanyState c)
    {
        var stand = c.FinalStand;
        if (c.Phase == "FinalStand")
        {
            int home = stand.HomeEnemies.Count(e => e.Health > 0);
            // Lane enemies are the Breakthrough count minus living home enemies. For example, 7
            // breakthroughs with 3 living home enemies gives 4 lane.
            int lane = stand.Breakthrough.Count - home;
            return $"FINAL STAND {home} HOME/{lane} LANE / LINE {FinalStandSystem.Line(c).Count()}+{FinalStandSystem.Reserves(c).Count()}";
        }
        if (c.Phase == "Recovering") return $"RECOVERY {Remaining(stand.RecoveryUntilTick)} / +{stand.LastValorAwarded} VALOR";
        return null;
    }

    /// <summary>
    /// Falls back to the raw template id when the template is unknown or has a null Name.
    /// </summary>
    static string GearName(string template) => EquipmentContent.Templates.GetValueOrDefault(template)?.Name ?? template;

    static string AffixText(IEnumerable<(string Id, double Value)> affixes)
    {
        var items = affixes.Select(a => EquipmentContent.DescribeAffix(a.Id, a.Value)).ToArray();
        // An empty affix sequence gives "NO AFFIXES" rather than an empty string.
        return items.Length == 0 ? "NO AFFIXES" : string.Join(", ", items);
    }

    /// <summary>
    /// Projects the item's affixes to (Id, Value) tuples so that both overloads share one
    /// formatting path.
    /// </summary>
    static string AffixText(EquipmentItem item) => AffixText(item.Affixes.Select(a => (a.Id, a.Value)));
}
