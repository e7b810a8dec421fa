/*
 * Draws two parts of the game screen: the selected troop's ability and progression panel, and the
 * scrolling battlefield backdrop. DrawAbilities keeps its page, view and selection in fields
 * between frames, and turns button clicks into Command calls with a command name, troop id and
 * argument. Order changes go out through SendAbilityOrder as one serialized order. DrawBattlefield
 * paints ground, terrain overlay, road, the scenery whose foot lies above the road centre and the
 * home camp. DrawBattlefieldFront paints the scenery below the road centre, so whatever is drawn
 * between the two calls appears between those layers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TowerDefense.Content;
using TowerDefense.Domain;
using TowerDefense.Engine;

internal sealed partial class MarchGame : Game
{
 /// <summary>
 /// Zero-based page of the technique list, five abilities per page; it is reset to 0 whenever the
 /// selected troop changes.
 /// </summary>
 private int abilityPage;
 private bool progressionView;
 private const int ContentShift = -120;
 private const int HeaderHeight = 64;
 private const int CommandBarTop = 772;
 private const int RoadCenterY = 466;
 /// <summary>
 /// World size of one ground tile; it is also passed to art.Field when the grass texture is loaded.
 /// </summary>
 private const int FieldTile = 512;
 /// <summary>
 /// World rectangle that the terrain overlay and road textures are stretched across.
 /// </summary>
 private const int WorldLeft = -760, WorldTop = -180, WorldWidth = 2880, WorldHeight = 1580;
 private const int TroopHeight = 42;
 private const int BuildingHeight = 96;
 private const int FormationSpacingHalf = 48;
 private bool campOperations;
 private bool equipmentMarketView;
 private int equipmentMarketPage;
 private int resourceMarketPage;
 private bool evacuationView;
 private string evacuationDestination = "";
 private int gearOffset;
 private int recipeIndex;
 private bool gearTradeView;
 private bool gearOffRoad;
 private bool legacyView;
 private bool campLogistics;
 private bool refillEnabled;
 private bool refillOffRoad;
 private int medicalTripPage;
 private string nationalDuty = "";
 private string replaceFrom = "";
 private int donationResource = 2;
 private readonly GraphicsDeviceManager graphics;
 private readonly HttpClient http;
 private readonly string sessionPath;
 private readonly string screenshot;
 private readonly string backbufferScreenshot;
 private readonly string frameLog;
 private long drawnFrames;
 private bool screenshotCaptured;
 private readonly bool exitAfterFrame, presentationTest, skipReport;
 private readonly string initialTab;
 private PixelCanvas? canvas;
 private CompanyState company = null!;
 private JsonElement world;
 private Session session = new();
 private Task? network;
 private CompanyState? receivedCompany;
 private JsonElement receivedWorld;
 private long? receivedTicks;
 private string? receivedStatus;
 private bool networkFailed, connected, reportOpen, reportShown, credentialsRejected;
 private double pollAt, seconds;
 private long ticks;
 private int focus = -1;
 private readonly bool localServer;
 private int rosterOffset;
 private GameCommand? pending;
 private string companyTag = "";
 private string worldTag = "";
 private const int CellSpacingX = 35, CellSpacingY = 30;
 private const int SquadGapX = 12, SquadSpacingY = 96;
 private const int ReportX = 48, ReportY = 88, ReportW = 1264, ReportH = 730;
 /// <summary>
 /// Falls back to the raw id when the ability is not in the content table, so unknown ids still
 /// show text.
 /// </summary>
 private static string AbilityName(string id) => AbilityContent.Abilities.GetValueOrDefault(id)?.Name ?? id;
 private static string JobName(string id) => GameContent.Jobs.GetValueOrDefault(id)?.Name ?? id;

 private void DrawAbilities()
 {
  var troop = Selected; if (troop is null) return;
  // Clears the selection and page when a different troop is shown, so the previous troop's choice
  // does not carry over.
  if (abilityTroop != troop.Id) { abilityTroop = troop.Id; selectedAbility = ""; abilityPage = 0; }
  canvas!.Text(troop.Name, 353, 230, Gold, 2, 35);
  canvas.Text(JobName(troop.JobId) + " / " + (troop.Progression.Discipline ?? "UNCOMMITTED"), 353, 260, Muted, 1, 85);
  if (canvas.Button("TECHNIQUES", 997, 223, 153, 34, true, !progressionView)) progressionView = false;
  if (canvas.Button("PROGRESSION", 1162, 223, 165, 34, true, progressionView)) progressionView = true;
  // While ActionReadyTick is still ahead of the current tick, the time left is shown; otherwise
  // READY.
  canvas.Text($"STAMINA {troop.Abilities.Stamina:0}/{AbilitySystem.MaxStamina:0}  MANA {troop.Abilities.Mana:0}/{AbilitySystem.MaxMana:0}  ACTION {(troop.Abilities.ActionReadyTick > ticks ? Remaining(troop.Abilities.ActionReadyTick) : "READY")}", 353, 282, Ink, 1, 155);
  // The progression view replaces the whole technique list and loadout, so the method stops here.
  if (progressionView) { DrawProgression(troop); return; }
  // An ability is listed if it belongs to the troop's job or a held job, or is already known.
  // Sorting by job, kind, then name keeps page contents stable from frame to frame.
  var unlocked = AbilityContent.Abilities.Values.Where(a => a.JobId == troop.JobId || troop.Progression.HeldJobs.Contains(a.JobId) || troop.Abilities.Known.Contains(a.Id)).OrderBy(a => a.JobId).ThenBy(a => a.Kind).ThenBy(a => a.Name).ToArray();
  // Keeps the page in range for five per page: 11 abilities give a last page of (11-1)/5 = 2, and
  // an empty list gives 0.
  abilityPage = Math.Clamp(abilityPage, 0, Math.Max(0, (unlocked.Length - 1) / 5));
  // If the selection is not in the list, the first entry is chosen instead, or empty when nothing
  // is unlocked.
  if (unlocked.All(a => a.Id != selectedAbility)) selectedAbility = unlocked.FirstOrDefault()?.Id ?? "";
  canvas.Text("HELD-JOB CURRICULA / LEARNED ABILITIES", 353, 314, Gold);
  if (canvas.Button("PREV", 680, 304, 66, 30)) abilityPage = Math.Max(0, abilityPage - 1);
  if (canvas.Button("NEXT", 752, 304, 66, 30)) abilityPage = Math.Min(Math.Max(0, (unlocked.Length - 1) / 5), abilityPage + 1);
  int y = 348;
  foreach (var ability in unlocked.Skip(abilityPage * 5).Take(5))
  {
   if (canvas.Button(ability.Name, 353, y, 465, 36, true, ability.Id == selectedAbility)) selectedAbility = ability.Id;
   var learned = troop.Abilities.Known.Contains(ability.Id);
   canvas.Text($"{ability.Kind} / {(learned ? "LEARNED" : "UNLEARNED")} / {JobName(ability.JobId)}{(!ability.Supported?" / DEFERRED":"")}", 363, y+38, ability.Supported?Muted:Red, 1, 75);
   y += 63;
  }
  // Shows the page count rounded up, so 11 abilities give (11+4)/5 = 3, and at least 1 when the
  // list is empty.
  canvas.Text($"PAGE {abilityPage + 1}/{Math.Max(1,(unlocked.Length+4)/5)}", 353, 669, Muted);
  if (AbilityContent.Abilities.TryGetValue(selectedAbility, out var data))
  {
   canvas.Text($"{data.Effect} / {data.Power:0.##} / RANGE {data.Range:0.#}", 353, 696, Ink, 1, 77);
   // Tick counts are divided by ten and shown as seconds, so 25 cooldown ticks read as 2.5S.
   canvas.Text($"{data.Resource} {data.Cost:0.#} / CD {data.CooldownTicks / 10.0:0.#}S / ACTION {data.ActionTicks / 10.0:0.#}S", 353, 716, Muted, 1, 77);
   canvas.Text($"TOOL {data.RequiredTool ?? "NONE"} / MEDICAL {data.MedicalCost:0.##}", 353, 736, Muted, 1, 77);
   bool learned = troop.Abilities.Known.Contains(data.Id), equipped = troop.Abilities.Active.Contains(data.Id) || troop.Abilities.Passive.Contains(data.Id);
   // Training is offered only outside the Preparation and Defeated phases, for a live idle troop.
   // The troop must also be off the field (Cell < 0), not training a job, not on tour, and without
   // a course or pending promotion.
   bool stable = company.Phase is not ("Preparation" or "Defeated") && troop.Alive && troop.Cell < 0 && troop.Assignment == "idle" && troop.TrainingJobId is null && troop.TourUntilTick == 0 && troop.Progression.Course is null && troop.Progression.PendingPromotionJobId is null;
   if (Btn(learned ? "LEARNED" : "TRAIN ABILITY", 353, 752, 220, !learned && data.Supported && stable)) Command("train-ability", troop.Id, data.Id);
   // Loadout changes are allowed when the troop is off the field, or when no enemy has health
   // left.
   bool safe = troop.Cell < 0 || !company.Enemies.Any(e => e.Health > 0);
   if (Btn(equipped ? "UNEQUIP" : "EQUIP", 588, 752, 230, learned && troop.Alive && safe && troop.TourUntilTick == 0 && data.Supported)) Command(equipped ? "unequip-ability" : "equip-ability", troop.Id, data.Id);
   if (!data.Supported) DrawDeferredReason(data.DeferredReason ?? "This technique is deferred.");
   if (!learned && data.Supported) canvas.Text(company.Phase == "Preparation" ? "EXTRA INSTRUCTION BEGINS AFTER DEFENSE" : $"COURSE {ProgressionSystem.AbilityCourseGold:0} GOLD / 15-30 MIN BY INSTRUCTION", 853, 762, Muted);
  }
  canvas.Text("LOADOUT / 3 ACTIVE + 2 PASSIVE", 853, 314, Gold);
  // Slots 0-2 show Active entries 0-2 as A1-A3, and slots 3-4 show Passive entries 0-1 as P1-P2; a
  // missing entry shows EMPTY.
  for (int slot = 0; slot < 5; slot++)
  {
   var values = slot < 3 ? troop.Abilities.Active : troop.Abilities.Passive; var index = slot < 3 ? slot : slot - 3; string? id = index < values.Count ? values[index] : null;
   // Clicking an EMPTY slot does not change the selection, because selection needs a non-null id.
   int py = 342 + slot * 45; if (canvas.Button(($"{(slot < 3 ? "A" : "P")}{index + 1}  {(id is null ? "EMPTY" : AbilityName(id))}"), 853, py, 465, 35, true, id == selectedAbility) && id is not null) selectedAbility = id;
   if (id is not null && troop.Abilities.Cooldowns.TryGetValue(id, out var ready) && ready > ticks) canvas.Text("COOLDOWN " + Remaining(ready), 1090, py + 35, Muted);
  }
  // The automatic order can only be set for an active ability that is in the active loadout.
  if (AbilityContent.Abilities.TryGetValue(selectedAbility, out var selectedActive) && selectedActive.Kind == "Active" && troop.Abilities.Active.Contains(selectedActive.Id))
  {
   // When no order is stored yet, a default order is built with the ability's own trigger, and its
   // other fields keep AbilityOrder defaults.
   var order = troop.Abilities.Orders.GetValueOrDefault(selectedActive.Id) ?? new AbilityOrder { Trigger = selectedActive.Trigger };
   canvas.Text("AUTOMATIC ORDER / LOWER PRIORITY RUNS FIRST", 853, 582, Gold);
   if (Btn(order.Enabled ? "ENABLED" : "DISABLED", 853, 604, 180)) SendAbilityOrder(troop, selectedActive.Id, order, enabled: !order.Enabled);
   // Priority moves in steps of 10 within 0-100, so 5 minus 10 becomes 0 and 95 plus 10 becomes
   // 100.
   if (Btn("-10", 1045, 604, 130)) SendAbilityOrder(troop, selectedActive.Id, order, priority: Math.Max(0, order.Priority - 10));
   if (Btn("+", 1187, 604, 55)) SendAbilityOrder(troop, selectedActive.Id, order, priority: Math.Min(100, order.Priority + 10));
   canvas.Text(order.Priority.ToString(), 1260, 617, Ink);
   // Each click moves the trigger to the next entry in AbilitySystem.Triggers, wrapping at the
   // end.
   if (Btn("WHEN: " + order.Trigger, 853, 649, 465)) SendAbilityOrder(troop, selectedActive.Id, order, trigger: Next(AbilitySystem.Triggers, order.Trigger));
   if (Btn("TARGET: " + order.Target, 853, 694, 465)) SendAbilityOrder(troop, selectedActive.Id, order, target: Next(AbilitySystem.Targets, order.Target));
  }
  else canvas.Text("SELECT AN EQUIPPED ACTIVE TO CONFIGURE\nITS AUTOMATIC TRIGGER, PRIORITY AND TARGET.", 853, 593, Muted);
  canvas.Text("LOADOUT CHANGES REQUIRE THE SQUAD OUT OF COMBAT. BASIC ATTACKS USE NO SLOT.", 353, 803, Muted, 1, 155);
 }
 /// <summary>
 /// Returns the entry after current, wrapping to the first. An unknown current gives IndexOf -1, so
 /// the first entry is returned as well.
 /// </summary>
 private static string Next(string[] values, string current) => values[(Array.IndexOf(values, current) + 1) % values.Length];
 /// <summary>
 /// Word-wraps the reason into lines of at most about 76 characters, placed 18 pixels apart below
 /// the red heading.
 /// </summary>
 private void DrawDeferredReason(string reason)
 {
  canvas!.Text("DEFERRED TECHNIQUE", 853, 645, Red);
  var line = ""; int yy = 669;
  foreach (var word in reason.Split(' '))
  {
   // The line is flushed before a word that would push it past 76 characters, so a word is never
   // split.
   if (line.Length + word.Length > 76) { canvas.Text(line, 853, yy, Muted, 1, 77); yy += 18; line = ""; }
   line += word + " ";
  }
  canvas.Text(line, 853, yy, Muted, 1, 77);
 }
 /// <summary>
 /// Merges the changed value into the current order and sends the whole order as JSON with the
 /// shared serializer options. One click changes one field, and the server always gets all five.
 /// </summary>
 private void SendAbilityOrder(TroopState t, string id, AbilityOrder current, bool? enabled = null, int? priority = null, string? trigger = null, string? target = null) => Command("ability-order", t.Id, JsonSerializer.Serialize(new { AbilityId = id, Enabled = enabled ?? current.Enabled, Priority = priority ?? current.Priority, Trigger = trigger ?? current.Trigger, Target = target ?? current.Target }, json));

 /// <summary>
 /// Shows the permanent progression state: the current course, then either the pending promotion or
 /// up to three higher-rank courses.
 /// </summary>
 private void DrawProgression(TroopState t)
 {
  canvas!.Text("PERMANENT PROGRESSION", 353, 325, Gold, 2);
  canvas.Text($"COMBAT EXPERIENCE {t.Experience:0.0} / WORK EXPERIENCE {t.Progression.WorkExperience:0.0} / {t.Assignment}", 353, 362, Ink, 1, 155);
  canvas.Text("HELD JOBS: " + string.Join(", ", t.Progression.HeldJobs.Select(JobName)), 353, 387, Muted, 1, 155);
  if (t.Progression.Course is AbilityCourse course)
  {
   canvas.Text("COURSE: " + course.Kind + " / " + (course.Kind == "ability" ? AbilityName(course.TargetId) : JobName(course.TargetId)), 353, 426, Gold, 1, 155);
   var teacher = company.Troops.FirstOrDefault(p => p.Id == course.TeacherId);
   // Only a course with a teacher can pause, and it pauses when that teacher is missing, dead or
   // not assigned to teaching. A course without a teacher is shown as national or self-study.
   bool paused = course.TeacherId is not null && !(teacher?.Alive == true && teacher.Assignment == "teaching");
   canvas.Text($"{(paused ? "PAUSED / TEACHER UNAVAILABLE" : "REMAINING " + Remaining(course.CompletesTick))} / {course.Method} / {teacher?.Name ?? "NATIONAL / SELF-STUDY"}", 353, 450, paused ? Red : Muted, 1, 113);
   if (Btn("CANCEL COURSE", 1100, 414, 220, t.Alive)) Command("cancel-instruction", t.Id, null);
  }
  else canvas.Text("NO COURSE IN PROGRESS", 353, 426, Muted);
  // This local variable hides the pending command field of the same name within this method.
  var pending = t.Progression.PendingPromotionJobId;
  if (pending is not null)
  {
   canvas.Text("COURSE COMPLETE: " + JobName(pending) + " / CURRENT JOB REMAINS " + JobName(t.JobId), 353, 491, Gold, 1, 155);
   if (Btn("CONFIRM PERMANENT PROMOTION", 353, 520, 590, t.Alive)) Command("confirm-promotion", t.Id, null);
  }
  else
  {
   var current = AbilityContent.Jobs.GetValueOrDefault(t.JobId);
   // Candidates are jobs of the same discipline as the current job with a higher rank. If the
   // current job is not in AbilityContent.Jobs, there are none.
   var candidates = AbilityContent.Jobs.Values.Where(j => current is not null && j.Discipline == current.Discipline && j.Rank > current.Rank).ToArray(); int row = 480;
   // At most three courses are shown, lowest rank first, with ties broken by ordinal job id.
   foreach (var job in candidates.OrderBy(o => o.Rank).ThenBy(o => o.JobId, StringComparer.Ordinal).Take(3))
   {
    // Rank 3 and higher courses also show the discipline technique count and how many the troop
    // has learned.
    string prize = job.Rank >= 3 ? $" + {ProgressionSystem.RankThreeTechniques} {job.Discipline.ToUpperInvariant()} TECHNIQUES ({ProgressionSystem.DisciplineTechniques(t,job.Discipline)} LEARNED)" : "";
    // The experience type shown depends on career: combat XP for Military, work XP otherwise.
    canvas.Text($"RANK {job.Rank}: {JobName(job.JobId)} / {job.RequiredExperience:0} {(t.Career == "Military" ? "COMBAT" : "WORK")} XP{prize}", 353, row, Ink, 1, 155);
    // A null result means the troop qualifies; any other value is the reason text shown beside the
    // button.
    var blocked = ProgressionSystem.PromotionEligibility(t, job.JobId);
    string label = "BEGIN " + JobName(job.JobId);
    if (Btn(label, 353, row + 20, 455, company.Phase is not ("Preparation" or "Defeated") && t.Alive && t.Progression.Course is null && blocked is null)) Command("promote", t.Id, job.JobId);
    canvas.Text(blocked ?? "QUALIFIED / EQUIPMENT AND HOME INSTRUCTION CHECKED ON SUBMISSION", 825, row + 28, blocked is null ? Green : Muted, 1, 80);
    row += 72;
   }
   // When there are no candidates, row is still 480, so this message takes the first row position.
   if (candidates.Length == 0) canvas.Text("NO HIGHER-RANK COURSE IN THIS IMPLEMENTED DISCIPLINE.", 353, row, Muted);
  }
  canvas.Text("PROMOTION IS OPTIONAL AND PERMANENT. COMPLETED COURSES WAIT FOR YOUR CONFIRMATION.\nCOURSES: 15 GOLD / TEACHER 15 MIN, FAMILIARIZATION 20 MIN, PIONEERING 30 MIN.\nCANCEL RETAINS REMAINING WORK. FEES ARE LOST. CHOOSE THE SAME COURSE TO RESUME FOR 15 GOLD.\nPREVIOUSLY HELD JOB CURRICULA REMAIN AVAILABLE. LEARNED ABILITIES USE THE SAME 3 / 2 SLOTS.\nTHE SERVER CHECKS FACILITIES, EQUIPMENT, INSTRUCTION, RESOURCES AND AVAILABILITY.", 353, 709, Muted, 1, 155);
 }
 /// <summary>
 /// Returns null when no art is loaded, and callers skip drawing in that case.
 /// </summary>
 private Texture2D? ArtSprite(string path, int height) => canvas!.Art?.Sprite(path, height);
 /// <summary>
 /// Road half-height grows 48 per extra width step: width 1 gives 61 and width 3 gives 157.
 /// </summary>
 private static int RoadHalfHeight(int roadWidth) => 61 + (roadWidth - 1) * 48;
 /// <summary>
 /// Decreases 100 per zone within 500-1200: zone 0 gives 1200, zone 4 gives 800, and zone 7 or
 /// later gives 500.
 /// </summary>
 private static int AshStart(int zone) => Math.Clamp(1200 - zone * 100, 500, 1200);
 private Vector2 WorldToScreen(Vector2 world) => camera.Transform(world - CameraCenter, CameraCenter);
 /// <summary>
 /// The origin is floored and the scaled size is ceiled, so the pixel rectangle rounds outward.
 /// </summary>
 private Rectangle WorldRect(float x, float y, float w, float h) { var p = WorldToScreen(new(x, y)); return new((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Ceiling(w * camera.Zoom), (int)MathF.Ceiling(h * camera.Zoom)); }

 private void DrawBattlefield(int zoneIndex, bool dim)
 {
  // Uses the same arguments as DrawBattlefieldFront, so both layers are drawn from the same zone
  // values.
  var zone = GameContent.GenerateZone(zoneIndex, 73421);
  const int top = 184, bottom = 892;
  // A flat base colour fills the band under the tiles, and is all that shows where no texture is
  // drawn.
  canvas!.Fill(0, top, 1360, bottom - top, new Color(52, 60, 40));
  if (canvas.Art is { } art)
  {
   var tile = art.Field("ground/grass.png", FieldTile);
   if (tile is not null)
   {
    // Maps the visible band's screen corners back to world space, so only tiles that can appear on
    // screen are drawn.
    var topLeft = (new Vector2(0, top) - CameraCenter) / camera.Zoom + camera.Position + CameraCenter;
    var bottomRight = (new Vector2(1360, bottom) - CameraCenter) / camera.Zoom + camera.Position + CameraCenter;
    // Tile indices start at the tile containing the top-left corner, so -700 gives floor(-1.37) =
    // -2, a tile starting at -1024. The loop stops once a tile would start past the bottom-right
    // corner.
    for (int y = (int)MathF.Floor(topLeft.Y / FieldTile); y * FieldTile < bottomRight.Y; y++)
     for (int x = (int)MathF.Floor(topLeft.X / FieldTile); x * FieldTile < bottomRight.X; x++)
     {
      // Odd columns are mirrored horizontally and odd rows vertically, so neighbouring tiles meet
      // at matching edges.
      var effect = ((x & 1) == 0 ? SpriteEffects.None : SpriteEffects.FlipHorizontally) | ((y & 1) == 0 ? SpriteEffects.None : SpriteEffects.FlipVertically);
      var p = WorldToScreen(new(x * FieldTile, y * FieldTile)); var to = WorldToScreen(new((x + 1) * FieldTile, (y + 1) * FieldTile));
      // Size comes from projecting both corners, so each tile ends exactly where the next begins.
      canvas.Draw(tile, new Rectangle((int)p.X, (int)p.Y, (int)to.X - (int)p.X, (int)to.Y - (int)p.Y), null, effect);
     }
   }
   var overlay = TerrainOverlay(zoneIndex, zone.Seed);
   if (overlay is not null) canvas.Draw(overlay, WorldRect(WorldLeft, WorldTop, WorldWidth, WorldHeight), null, SpriteEffects.None);
   // The road texture extends 32 world units beyond the road's half-height on each side.
   var road = Road(zone.RoadWidth); if (road is not null) { int h = RoadHalfHeight(zone.RoadWidth) + 32; canvas.Draw(road, WorldRect(WorldLeft, RoadCenterY - h, WorldWidth, h * 2), null, SpriteEffects.None); }
  }
  else
  {
   // Without art, the road is drawn as a plain filled band with the computed half-height.
   int roadHalf = RoadHalfHeight(zone.RoadWidth);
   var road = WorldRect(WorldLeft, RoadCenterY - roadHalf, WorldWidth, roadHalf * 2);
   canvas.Fill(road.X, road.Y, road.Width, road.Height, new Color(82, 75, 57));
  }
  // Scenery whose foot lies above the road centre is drawn here, behind later layers; scenery
  // below it is drawn by DrawBattlefieldFront.
  foreach (var item in SceneryFor(zoneIndex, zone.Seed, zone.RoadWidth).Where(s => s.Foot.Y < RoadCenterY)) DrawScenery(item);
  DrawHomeCamp();
  // Darkens the whole band at 72% opacity when dim is set.
  if (dim) canvas.Fill(0, top, 1360, bottom - top, new Color(6, 8, 10) * 0.72f);
 }
 private void DrawBattlefieldFront(int zoneIndex)
 {
  var zone = GameContent.GenerateZone(zoneIndex, 73421);
  foreach (var item in SceneryFor(zoneIndex, zone.Seed, zone.RoadWidth).Where(s => s.Foot.Y > RoadCenterY)) DrawScenery(item);
 }
 private void DrawScenery(Scenery item)
 {
  var foot = WorldToScreen(item.Foot);
  // Skips scenery whose foot projects more than 120 pixels beyond either side of the 1360-pixel
  // screen.
  if (foot.X < -120 || foot.X > 1480) return;
  // The shadow sits slightly right of the foot and scales with both the scenery height and the
  // camera zoom.
  canvas!.Shadow(foot + new Vector2(4, -1) * camera.Zoom, item.Height * 0.62f * camera.Zoom, item.Height * 0.16f * camera.Zoom);
  var sprite = ArtSprite(item.Path, item.Height);
  if (sprite is not null) canvas.Sprite(sprite, foot, camera.Zoom);
 }
}
