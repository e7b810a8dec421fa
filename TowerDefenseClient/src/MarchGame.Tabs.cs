/*
 * Draws the client's tab screens (personnel, home camp, national front, exchange and the return
 * report) and places squads and enemies on the battlefield through the camera. Each Draw method
 * reads shared state (`company`, the `world` JSON, `ticks`, `Selected`) every frame and writes
 * text and buttons to `canvas`. A pressed button sends `Command` with an action name, an optional
 * troop id and an argument string. The view toggles (`campOperations`, `campLogistics`,
 * `equipmentMarketView`) and the exchange quantity and price live in fields, so they persist
 * across frames. `Dispose` releases the canvas and the HTTP client.
 */
using System.Globalization; using System.Net.Http.Json; using System.Text; using System.Text.Json;
using Microsoft.Xna.Framework; using Microsoft.Xna.Framework.Input; using TowerDefense.Domain;
using TowerDefense.Content;
using TowerDefense.Engine;
sealed partial class MarchGame:Game{
/// <summary>
/// Cells fill a squad three per file, and depth counts files back from the front. For formation row
/// 1, cell 5, depth is 1*3+5/3=4, so x is 510-4*CellSpacingX-SquadGapX. Subtracting
/// (roadWidth-1)*SquadSpacingY/2 centres the squad columns on the road. The point is shifted by
/// (680,465) before the camera transform, so it is relative to the camera centre.
/// </summary>
Vector2 SquadCellPoint(int squad,int cell,int roadWidth){
int depth=FormationSystem.FormationRow(squad)*3+cell/3;
int x=510-depth*CellSpacingX-FormationSystem.FormationRow(squad)*SquadGapX;
int y=437+cell%3*CellSpacingY+FormationSystem.FormationColumn(squad)*SquadSpacingY-(roadWidth-1)*SquadSpacingY/2;
return camera.Transform(new Vector2(x-680,y-465),CameraCenter);
}
/// <summary>
/// The -A/-B column suffix appears only when the road is wider than one squad or the squad sits
/// beyond column 0. On a one-wide road, front-row column 0 is just "FRONT".
/// </summary>
static string SquadLabel(int squad,int roadWidth)=>(FormationSystem.FormationRow(squad)==0?"FRONT":"REAR")+(roadWidth>1||FormationSystem.FormationColumn(squad)>0?FormationSystem.FormationColumn(squad)==0?"-A":"-B":"");
/// <summary>
/// This is 32-bit FNV-1a. Unlike string.GetHashCode, which is randomized per process in .NET, it
/// gives the same value on every run, so an enemy keeps its lane between frames and sessions.
/// </summary>
static uint StableHash(string s){uint h=2166136261;foreach(char c in s)h=(h^c)*16777619;return h;}
/// <summary>
/// Lane offset is (hash%3)*28, so 0, 28 or 56 pixels. Each unit of Position moves the enemy 6.2
/// pixels along the road.
/// </summary>
Vector2 EnemyPoint(EnemyState enemy)=>camera.Transform(new Vector2(350+(int)(enemy.Position*6.2f)-680,438+(int)(StableHash(enemy.Id)%3*28)-465),CameraCenter);
void Soldier(TroopState t,Vector2 foot){
// Flat rectangles are drawn only when UnitSprite reports it could not draw art for this troop.
if(UnitSprite(TroopArt(t),foot,TroopHeight,true))return;
int x=(int)foot.X-6,y=(int)foot.Y-20;var body=t.JobId=="archer"?new Color(143,173,114):AbilityContent.IsCombatMedic(t.JobId)?new Color(0xBF,0xCA,0xB3):new Color(116,157,169);
canvas.Fill(x,y,12,14,body);canvas.Fill(x+2,y-6,8,8,new Color(199,169,129));canvas.Fill(x+1,y+14,4,5,new Color(29,33,37));canvas.Fill(x+8,y+14,4,5,new Color(29,33,37));
}
void DrawPersonnel(){
TroopState? t=Selected;if(t is null)return;
// Non-person troops get their own panel, and every field below assumes a person.
if(t.Kind!="Person"){DrawUnitPersonnel(t);return;}
Portrait(t);
canvas.Text(t.Name,353,232,Ink,3);canvas.Text(t.Career+" / "+t.JobId,353,273,Gold,2);
canvas.Text(t.Trait+" / "+(t.Potential!)+" POTENTIAL",353,307,Muted);
canvas.Text($"HEALTH {t.Health:0}/{t.MaxHealth:0}  EXPERIENCE {t.Experience:0.0}  {t.Assignment}",353,333,Muted);
// Desertion outranks debt, so only one red line shows. Debt seconds are shown as hours: 5400
// seconds reads 1.50H.
if(t.Deserted)canvas.Text("DESERTED / CARRIED EQUIPMENT LOST",353,355,Red);
else if(t.FoodDebtSeconds>0||t.WageDebtSeconds>0)canvas.Text($"SHORTAGE DEBT: FOOD {t.FoodDebtSeconds/3600d:0.00}H / WAGES {t.WageDebtSeconds/3600d:0.00}H",353,355,Red);
if(CompanionSystem.IsBeastBonder(t))DrawKennel(t);
else if(t.JobId=="conjurer")DrawSummonDisclosures();
else canvas.Text("CHOOSE A PERMANENT SPECIALTY",353,377,Gold,2);
// The filter's troop conditions are the same for every job, so conjurers and beast bonders get no
// specialty buttons at all. Everyone else sees rank-1 jobs of their own career.
int options=0;foreach(var j in GameContent.Jobs.Values.Where(j=>j.Career==t.Career&&AbilityContent.Jobs[j.Id].Rank==1&&t.JobId!="conjurer"&&!CompanionSystem.IsBeastBonder(t))){
// Buttons form a two-column grid. Option 3 lands at x=353+340=693, y=410+64=474. A button is
// enabled only for a living recruit with no course already in progress.
int x=353+options%2*340,y=410+options/2*64;if(Btn(j.Name,x,y,315,t.Alive&&t.JobId=="recruit"&&t.TrainingJobId==null)){Command("train",t.Id,j.Id);}
canvas.Text($"{j.FoodPerHour} FOOD/H  {j.GoldPerHour} GOLD/H",x+4,y+43,Muted);
options++;}
// The action readout counts down until ActionReadyTick passes, then shows READY.
canvas.Text($"STAMINA {t.Abilities.Stamina:0} / MANA {t.Abilities.Mana:0} / ACTION {(t.Abilities.ActionReadyTick>ticks?Remaining(t.Abilities.ActionReadyTick):"READY")}",353,674);
canvas.Text(t.IntroEligible?"INTRODUCTORY COURSE: FREE / FIVE MINUTES":"ORDINARY COURSE: 20 GOLD / TWENTY MINUTES",353,698,Muted);
canvas.Text("TRAINING OCCUPIES THE RECRUIT. DEPLOY AFTER COMPLETION.",353,722,Muted);
canvas.Text("OPEN ABILITIES FOR LOADOUTS, EXTRA TRAINING AND PROMOTION.",353,745,Gold);
// The pouch line turns green once the medic carries any medical supply.
if(AbilityContent.IsCombatMedic(t.JobId)) canvas.Text($"MEDICAL POUCH {Amount(t.CarriedMedical)}/{Amount(MedicalLogisticsContent.PackCapacity)} / PROTECTED {Amount(t.ProtectedCarriedMedical)} / CAMP: MEDIC BAGS",353,775,t.CarriedMedical>0?Green:Gold,1,109);
/* PRIVATE RECRUIT POOL */
canvas.Text("PRIVATE RECRUIT POOL",1050,233,Gold);int row=268;foreach(var c in company.Candidates.Take(4)){canvas.Text(c.Name,1050,row);canvas.Text(c.Career+" / "+c.Potential,1050,row+19,Muted);if(Btn($"HIRE {c.Cost} GOLD",1050,row+38,275))Command("hire",c.Id);row+=113;}
}
void DrawCamp(){
/* FACILITY CONSTRUCTION AND CAMP OPERATIONS */
canvas.Text("HOME CAMP",353,234,Gold,3);
// FACILITIES clears both flags. OPERATIONS sets only campOperations. MEDIC BAGS sets only
// campLogistics, which is checked first, so it overrides whichever of the other two was last
// chosen.
if(canvas.Button("FACILITIES",797,223,165,34,true,!campOperations&&!campLogistics)){campOperations=false;campLogistics=false;}
if(canvas.Button("OPERATIONS",974,223,165,34,true,campOperations&&!campLogistics)){campOperations=true;campLogistics=false;}
if(canvas.Button("MEDIC BAGS",1151,223,180,34,true,campLogistics))campLogistics=true;
if(campLogistics){DrawMedicalLogistics();return;}
if(!campOperations){DrawConstruction();return;}
/* WORK TAB */
canvas.Text("WORK ASSIGNMENT FOR SELECTED TROOP",353,306,Gold,2);
string[] jobs={"food","timber","iron","medical","recovery","repair","idle"};
// The work buttons take Selected!=null as their enable flag. The assignment is sent as the raw key
// in the jobs array.
for(int i=0;i<jobs.Length;i++)if(Btn(jobs[i],353+i*140,346,130,Selected!=null)){Command("assign",Selected!.Id,jobs[i]);}
var diagnosticWorker=Selected;
// The repair diagnosis is added only for repair workers. A null Blocker means repair is actually
// running, so the positive message is shown instead.
string repairDiagnosis=diagnosticWorker?.Assignment=="repair"?" / "+(RepairWorkSystem.Blocker(company,diagnosticWorker)??"REPAIRING HOME-DEPOT GEAR WITH IRON"):"";
canvas.Text(Selected is not null?Selected.Name+" / "+Selected.Assignment+repairDiagnosis:"SELECT A TRAINED WORKER IN THE ROSTER",353,402,Ink,1,155);
DrawRecovery();
DrawMedicalWork();
canvas.Text("PRODUCTION BEGINS WITH DEFENSE. RESOURCES MUST REACH THE DEPOT.\n\nTRAIN WORKERS TO MATCH THEIR FACILITIES AND KEEP THEIR TOOLS FUNCTIONAL.",353,719,Muted);
}
void DrawMedicalWork(){
var c=company;canvas.Text("MEDICAL WORKSHOP / ONE PRODUCTION SEAT",353,626,Gold);
var batch=c.MedicalWork.Batches.FirstOrDefault();
if(batch is not null){
var worker=c.Troops.FirstOrDefault(t=>t.Id==batch.WorkerId);
bool equipped=worker is not null&&c.Equipment.Items.Any(g=>g.OwnerId==c.Id&&g.Location=="Troop"&&g.TroopId==worker.Id&&g.TemplateId=="compounding-kit"&&g.Slot=="main-hand"&&g.Functional);
// The first matching reason wins, in this order: phase, missing workshop, worker gone, reassigned,
// no working compounding kit in the main hand, busy with training/course/tour/equipment, then
// ability cooldown.
string? blocker=c.Phase is "Preparation" or "Defeated"?"OPERATIONS INACTIVE":!c.Facilities.Contains("medical-workshop")?"WORKSHOP MISSING":worker is null||!worker.Alive?"WORKER UNAVAILABLE":worker.Assignment!="medical"?"WORKER REASSIGNED":!equipped?"COMPOUNDING KIT UNAVAILABLE":worker.TrainingJobId!=null||worker.Progression.Course!=null||worker.TourUntilTick>0||EquipmentSystem.IsBusy(c.Equipment,worker.Id)?"WORKER BUSY":worker.Abilities.ActionReadyTick>ticks?"PERFORMING WORK TECHNIQUE":null;
// The rate is the product of supply and equipment multipliers, a work factor clamped to 0.1–3, and
// a medical-work factor clamped to 1–2. With multipliers 1 and 1, work 0.5 and medical-work 0.2,
// the rate is 1.5*1.2=1.8.
double rate=worker is null?0:(double)SupplySystem.ProductionMultiplier(worker)*EquipmentSystem.GetBonuses(c.Equipment,worker.Id).ProductionMultiplier*Math.Clamp(1+AbilitySystem.Value(c,worker,"work",ticks),.1,3)*(1+Math.Clamp(AbilitySystem.Value(c,worker,"medical-work",ticks),0,1));
// `??=` keeps any earlier, more specific reason and adds this one only when nothing else blocked.
if(!double.IsFinite(rate)||rate<=0)blocker??="NO PRODUCTION RATE";
// Remaining ticks are divided by 10 to get seconds, then by the rate. 6000 ticks at rate 1.5 is
// 600/1.5=400 seconds, shown as "06:40".
string cadence=blocker is not null?"PAUSED / "+blocker:"COMPLETES "+WorkTime(batch.RemainingTicks/10d/rate)+" AT CURRENT RATE";
canvas.Text($"{worker?.Name??"WORKER"}: 100 DOSES / WORK LEFT {WorkTime(batch.RemainingTicks/10d)} / {cadence}",353,651,blocker is null?Green:Gold,1,155);
}else canvas.Text(c.Phase=="Preparation"?"PRODUCTION WAITS FOR DEFENSE":!c.Facilities.Contains("medical-workshop")?"BUILD THE MEDICAL-SUPPLY WORKSHOP":c.Depot.GetValueOrDefault("timber")<1||c.Depot.GetValueOrDefault("gold")<1?"WAITING FOR DELIVERED TIMBER AND GOLD":"ASSIGN A MEDICAL SUPPLIER WITH A FUNCTIONAL COMPOUNDING KIT",353,651,Muted,1,155);
canvas.Text("BATCH RESERVES 1 TIMBER + 1 GOLD / 100 DOSES / 10 MINUTES BASE WORK. IDLING RETAINS PROGRESS.",353,678,Muted,1,155);
}
/// <summary>
/// Clamping to 0–8.64e8 seconds keeps the long cast in range. Hours are not split out, so 3725.2
/// seconds rounds up to 3726 and shows "62:06".
/// </summary>
static string WorkTime(double seconds){if(!double.IsFinite(seconds))return "UNAVAILABLE";long total=(long)Math.Ceiling(Math.Clamp(seconds,0,8.64e8));return $"{total/60:00}:{total%60:00}";}
void DrawCampaign(){
// Either switch screen, when it draws, replaces the whole campaign tab for this frame.
if(DrawEvacuationSwitch())return;
if(DrawLegacySwitch())return;
/* GLOBAL CAMPAIGN STATE */
canvas.Text("THE NATIONAL FRONT",353,234,Gold,3);
// Nation data is read only when the world snapshot is a JSON object that carries a "nation" entry.
if(world.ValueKind==JsonValueKind.Object&&world.TryGetProperty("nation",out var n)){
canvas.Text(n.GetProperty("name").GetString(),353,286,Ink,2);canvas.Text($"FRONTIER {n.GetProperty("frontier").GetInt32()} / NEXT EVENT {Remaining(n.GetProperty("nextBattleTick").GetInt64())}",353,328,Muted,2);
// The five most recent reports are shown 30 pixels apart from y=580.
if(n.TryGetProperty("reports",out var r)){int y=580;foreach(var e in r.EnumerateArray().TakeLast(5)){canvas.Text(e.GetProperty("summary").GetString(),353,y,Muted,1,145);y+=30;}}
}
if(company is not null)canvas.Text(TerritoryStatus(company),353,358,Muted,1,145);
if(company is not null)DrawNationalService(company);
}
void DrawExchange(){
/* SHARED ECONOMY */
canvas.Text("THE NATIONAL EXCHANGE",353,234,Gold,3);
canvas.Text("PLAYER LISTINGS / FIVE PERCENT COMPLETED-SALE COMMISSION",353,280,Muted);
if(canvas.Button("RESOURCES",1010,225,150,36,true,!equipmentMarketView))equipmentMarketView=false;
if(canvas.Button("EQUIPMENT",1170,225,150,36,true,equipmentMarketView))equipmentMarketView=true;
if(equipmentMarketView){DrawEquipmentMarket();return;}
// Quantity steps by 1 within 1–100000. The price below steps by 0.1 within 0.1–100000 as decimal,
// so repeated steps add no binary rounding drift.
canvas.Text("QUANTITY "+Amount(exchangeQuantity),353,312);if(canvas.Button("-",480,300,38,30,true,false))exchangeQuantity=Math.Max(1,exchangeQuantity-1);if(canvas.Button("+",525,300,38,30,true,false))exchangeQuantity=Math.Min(100000,exchangeQuantity+1);
canvas.Text("UNIT PRICE "+Amount(exchangeUnitPrice)+" GOLD",590,312,Gold);if(canvas.Button("-",820,300,38,30,true))exchangeUnitPrice=Math.Max(0.1m,exchangeUnitPrice-0.1m);if(canvas.Button("+",865,300,38,30,true))exchangeUnitPrice=Math.Min(100000,exchangeUnitPrice+0.1m);
canvas.Text("APPLIES TO SEND, COLLECT AND LIST",935,312,Muted);
// Arguments are "resource:quantity" for send and collect, and "resource:quantity:price" for list,
// formatted with the invariant culture. Gold has no list button.
int y=350;foreach(string res in new[]{"food","timber","iron","gold","medical"}){canvas.Text($"{res} HELD {company.Exchange.GetValueOrDefault(res):0.00}",353,y);if(Btn("SEND",630,y-7,155))Command("deposit",null,res+":"+Amount(exchangeQuantity));if(Btn("COLLECT",798,y-7,190))Command("collect",null,res+":"+Amount(exchangeQuantity));if(res!="gold"&&Btn("LIST @ "+Amount(exchangeUnitPrice)+"G",1000,y-7,310))Command("list",null,res+":"+Amount(exchangeQuantity)+":"+Amount(exchangeUnitPrice));y+=45;}
canvas.Text("RUNNER REQUIRED / 50 WEIGHT / 30S OUT, 30S RETURN",353,577,Muted);
// At most three shipments are listed, 17 pixels apart. Status is chosen as stranded first, then
// delivered (runner returning), then still travelling.
y=598;foreach(var shipment in company.Shipments.Take(3)){
var runner=company.Troops.FirstOrDefault(t=>t.Id==shipment.RunnerId)?.Name??"RUNNER";
string status=shipment.StrandedAtExchange?"WAITING AT EXCHANGE FOR RECOVERY":shipment.Delivered?"RUNNER RETURNS "+Remaining(shipment.ReturnTick):"ARRIVES "+Remaining(shipment.ArrivalTick);
canvas.Text($"{runner}: {Amount(shipment.Amount)} {shipment.Resource} {(shipment.ToExchange?"TO EXCHANGE":"TO HOME")} / {status}",353,y,shipment.StrandedAtExchange?Gold:Green,1,155);
y+=17;
}
if(company.Shipments.Count==0)canvas.Text("NO SHIPMENTS IN TRANSIT",353,598,Muted);
DrawResourceOffers();
}
/// <summary>
/// "0.##" drops trailing zeros, so 2.50 prints "2.5" and 3 prints "3", always with a '.' separator.
/// </summary>
static string Amount(decimal value)=>value.ToString("0.##",CultureInfo.InvariantCulture);
void DrawEvents(int x,int y,int width,int count){
// EVENT FEED
canvas.Panel(x,y,width,80);int row=y+14;
foreach(var e in company.Events.TakeLast(count)){canvas.Text(e.Message,x+10,row,Muted,1,(width-20)/6);row+=22;}
}
/// <summary>
/// `canvas` may be null here, so it is disposed conditionally; `http` is disposed unconditionally.
/// Both are disposed only on an explicit Dispose.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){canvas?.Dispose();http.Dispose();}base.Dispose(disposing);}
void DrawRecovery(){
var c=company;
canvas.Text("AUTOMATIC REST / HOME RECOVERY",353,438,Gold);
var selected=Selected;
if(selected is not null){
string selectedReason=RecoverySystem.HealthPauseReason(ticks,c,selected);
bool selectedResting=RecoverySystem.IsResting(ticks,c,selected);
canvas.Text($"{selected.Name}: {selected.Health:0.0}/{selected.MaxHealth:0.0} HP / {(selectedResting?"RESTING":"NOT RESTING")} / {selectedReason??"HEALTH RECOVERING"}",353,462,selectedReason is null?Green:Gold,1,155);
}else canvas.Text("SELECT A TROOP TO SEE REST AND HEALTH RECOVERY STATUS",353,462,Muted);
bool tent=c.Facilities.Contains("recovery-tent");
// Tent care is blocked by the first failing check: inactive phase, no tent, away from zone 0,
// empty food, then empty medical.
string? tentBlocker=c.Phase is "Preparation" or "Defeated"?"WAITS FOR ACTIVE DEFENSE":!tent?"TENT NOT BUILT":c.Zone!=0?"OUTSIDE HOME ZONE":c.Depot.GetValueOrDefault("food")<=0?"FOOD REQUIRED":c.Depot.GetValueOrDefault("medical")<=0?"MEDICAL SUPPLIES REQUIRED":null;
canvas.Text($"TENT: {tentBlocker??"PASSIVE CARE AVAILABLE"} / HOME CAMP + 3 FORMATION ROWS",353,486,tentBlocker is null?Green:Muted,1,155);
// Only the first troop that qualifies as an attendant is reported, even if several are assigned.
var worker=c.Troops.FirstOrDefault(t=>RecoverySystem.EligibleAttendant(c,t));
// The bonus counts only while the attendant's action is ready. The attendance ability is clamped
// to 0–1, so at most it doubles: base*1*1.5 when attendance is 0.5.
double bonus=worker is not null&&worker.Abilities.ActionReadyTick<=ticks?RecoveryContent.AttendantBonusHealthPerSecond*(double)SupplySystem.ProductionMultiplier(worker)*(1+Math.Clamp(AbilitySystem.Value(c,worker,"attendance",ticks),0,1)):0;
// Recovery-efficiency is clamped to 0–0.25, so medical cost per bonus HP falls by at most a
// quarter.
var medicalPerHealth=RecoveryContent.MedicalPerBonusHealth*(1-(decimal)(worker is not null&&worker.Abilities.ActionReadyTick<=ticks?Math.Clamp(AbilitySystem.Value(c,worker,"recovery-efficiency",ticks),0,.25):0));
string bonusText=worker is not null?$"{worker.Name} / {bonus:0.00} TOTAL BONUS HP/S SHARED ACROSS PATIENTS":c.Troops.Any(t=>t.Alive&&t.Assignment=="recovery")?"ASSIGNED STAFF UNAVAILABLE / CHECK TOOLS AND OTHER DUTIES":"UNSTAFFED / ASSIGN ONE TRAINED MEDICAL ATTENDANT WITH A FUNCTIONAL NURSING KIT";
canvas.Text("ATTENDANT: "+bonusText,353,510,worker is not null&&tentBlocker is null?Green:Muted,1,155);
canvas.Text($"BASE HP/S: NATURAL {RecoveryContent.NaturalHealthPerSecond:0.0} + TENT {RecoveryContent.TentBonusHealthPerSecond:0.0} PER PATIENT / ATTENDANT {RecoveryContent.AttendantBonusHealthPerSecond:0.0} TOTAL",353,534,Ink,1,155);
// The discounted medical cost is shown only for a built tent in zone 0. Otherwise the base cost is
// shown.
canvas.Text($"COST / HP RESTORED: {RecoveryContent.FoodPerHealth:0.00} FOOD / BONUS HP ALSO COSTS {(tent&&c.Zone==0?medicalPerHealth:RecoveryContent.MedicalPerBonusHealth):0.000} MEDICAL",353,558,Muted,1,155);
canvas.Text("REST AFTER 10 QUIET SECONDS. SAFE OFF-LANE TROOPS NEED NO PATIENT ASSIGNMENT.\nLANE HEALTH RECOVERY WAITS UNTIL ALL LIVING ENEMIES ARE CLEARED. RATES ARE SUPPLY-LIMITED.",353,582,Muted,1,155);
}
/// <summary>
/// Returns the first collapsing nation's deadline that concerns this company. That means any nation
/// while the allegiance is empty or evacuation is committed, otherwise only the allied nation.
/// Returns null when none applies.
/// </summary>
long? EvacuationDeadline(CompanyState c){
if(world.ValueKind!=JsonValueKind.Object||!world.TryGetProperty("nations",out var nations))return null;
foreach(var nation in nations.EnumerateArray()){
if(nation.TryGetProperty("collapse",out var collapse)&&collapse.ValueKind==JsonValueKind.Object){var id=nation.GetProperty("id").GetString();if(c.Allegiance==""||c.Allegiance==id||c.Evacuation.Committed)return collapse.GetProperty("deadlineTick").GetInt64();}
}
return null;
}
void DrawReport(){
var c=company;
// The report is rebuilt every frame from the current tick, so its counts change while it is open.
var report=ReportSystem.Build(c,ticks,EvacuationDeadline(c));
canvas.Fill(0,75,1360,752,new Color(6,10,12,235));canvas.Panel(ReportX,ReportY,ReportW,ReportH,true);
int x=72,y=108;
canvas.Text("COMPANY RETURN REPORT",x,y,Gold,3);
// Elapsed time is measured from SinceTick to now in world ticks.
canvas.Text(report.EverAcknowledged?"SINCE YOUR LAST ACKNOWLEDGEMENT "+ReportSystem.Duration(ticks-report.SinceTick)+" AGO (WORLD TIME)":"SINCE THE COMPANY WAS FOUNDED",x,y+36,Ink,1);
canvas.Text("THE SERVER KEEPS RUNNING WHILE YOU READ. ACKNOWLEDGING MARKS THESE EVENTS AS READ; NOTHING PAUSES OR WAITS.",x,y+52,Muted,1,200);
canvas.Text($"ZONE {c.Zone} / {c.Phase} / {report.Unacknowledged} NEW EVENTS / {report.KillsSince} KILLS SINCE",x,y+74,Ink,2);
int contentY=216,footerY=746;
DrawDangers(report.Dangers,x,contentY,480,footerY);
DrawHistory(report.Groups,576,contentY,712,footerY);
int actionY=762;
// Acknowledging sends the report's last sequence number, so events arriving after this frame stay
// unread. The button is disabled when nothing is new.
if(Btn($"ACKNOWLEDGE {report.Unacknowledged} EVENTS AND CLOSE",x,actionY,560,report.Unacknowledged>0))Acknowledge(report.ThroughSequence);
// Closing here clears only `reportOpen` and leaves every event unread.
if(canvas.Button("CLOSE, KEEP UNREAD",x+576,actionY,300,36))reportOpen=false;
canvas.Text("SELECT A LINE TO OPEN\nITS TAB AND TROOP",x+896,actionY+4,Muted);
}
}
