/*
 * Draws the in-game screen for a loaded company: the tab content over the battlefield, the troop
 * roster, the header and the bottom command bar. The DEFENSE tab does most of the work. It lays
 * out formation cells per squad, places troops and live enemies, and sorts their bodies by foot
 * height. It then draws the battlefield front and the queued overlays, adds brief attack effects,
 * and sends deploy, formation and phase commands through Command. Input is turned off while the
 * report is open and turned back on once drawing ends.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TowerDefense.Domain;
using TowerDefense.Content;
using TowerDefense.Engine;

internal sealed partial class MarchGame : Game
{
    void DrawGame()
    {
        canvas.InputEnabled = !reportOpen;
        var c = company!;
        // Roster and tab content use ContentOrigin coordinates; the origin is reset to zero before
        // the header, which uses screen coordinates.
        canvas.Origin = ContentOrigin;
        DrawBattlefield(c.Zone, tab!="DEFENSE");
        // Tabs other than DEFENSE get a panel over the battlefield, and the battlefield call is
        // told which case applies.
        if(tab!="DEFENSE")canvas.Panel(338,212,1000,612);
        switch(tab){case"DEFENSE":DrawDefense();break;case"PERSONNEL":DrawPersonnel();break;case"CAMP":DrawCamp();break;case"CAMPAIGN":DrawCampaign();break;case"EXCHANGE":DrawExchange();break;case"GEAR":DrawGear();break;case"ABILITIES":DrawAbilities();break;}
        canvas.Panel(28,214,298,570);
        canvas.Text("COMPANY ROSTER",42,232,Gold,2);
        var y=266;
        // Shows at most ten troops from rosterOffset in 49-pixel rows, so the list stays inside
        // the 570-pixel panel.
        foreach(var t in c.Troops.Skip(rosterOffset).Take(10))
        {
            var sel=t.Id==selected;
            if(canvas.Button(t.Name,40,y,274,43,true,sel))selected=t.Id;
            var art=ArtSprite(TroopArt(t),36);
            if(art!=null)canvas.Sprite(art,new(292,y+40),1f,t.Alive?null:Color.Gray*.6f,true);
            // For persons, the first matching state wins: deserted, fallen, training countdown,
            // course countdown, awaiting promotion, otherwise the job id. Any other kind takes its
            // text from CompanionSystem.Status.
            canvas.Text(t.Kind=="Person"?(t.Deserted?"DESERTED":t.Health<=0?"FALLEN":t.TrainingJobId!=null?$"TRAINING {Remaining(t.TrainingUntilTick)}":t.Progression.Course is {} course?$"COURSE {Remaining(course.CompletesTick)}":t.Progression.PendingPromotionJobId!=null?"AWAITING PROMOTION CONFIRMATION":t.JobId):CompanionSystem.Status(t,ticks),56,y+27,t.Health<=0?Red:Muted,1,34);
            y+=49;
        }
        // Shows the visible range once the roster is longer than ten. For example, offset 10 with
        // 23 troops reads "11-20 OF 23".
        if(c.Troops.Count>10)canvas.Text($"{rosterOffset+1}-{Math.Min(c.Troops.Count,rosterOffset+10)} OF {c.Troops.Count}",240,236,Muted);
        canvas.Text($"KILLS {c.Kills}  LOSSES {c.Losses}  VALOR {c.Valor}",42,766,Muted);
        canvas.Origin = Point.Zero;
        DrawHeader(c);
        canvas.InputEnabled = true;
    }

    void DrawHeaderFrame()
    {
        // If no "header" frame art is drawn, a plain filled bar takes its place.
        if(!canvas.Frame("header",new(0,0,1360,HeaderHeight)))
            canvas.Fill(0,0,1360,HeaderHeight,Panel);
    }

    void DrawHeader(CompanyState c)
    {
        DrawHeaderFrame();
        canvas.TextWithin(c.Name,24,15,Ink,3,400);
        canvas.Text($"ZONE {c.Zone:00} / {c.Phase}",24,44,Gold);
        int rx=440;foreach(var item in c.Depot)
        {
            var resource=ArtSprite($"resources/{item.Key}.png",24);
            if(resource!=null)canvas.Sprite(resource,new(rx+12,45));
            else canvas.Text(item.Key[..1],rx+6,25,Muted,2);
            // Amounts below 100 keep one decimal (7.2 shows "7.2") and larger ones are whole (250
            // shows "250"). Amounts below 1 turn red.
            canvas.TextWithin(item.Value.ToString(item.Value<100m?"0.0":"0",CultureInfo.InvariantCulture),rx+30,25,item.Value<1m?Red:Ink,2,76);
            rx+=112;
        }
        canvas.Text($"WAVE {c.Wave:00}",1012,18,Ink,2);
        canvas.Fill(1013,45,6,6,connected?Green:Red);canvas.Text(connected?"CONNECTED":"CONNECTION LOST",1024,42,connected?Muted:Red);
        // Pending counts every report total minus its acknowledged value; a key with no
        // acknowledgement counts in full. The button label stops at 999.
        var pending=c.Report.Totals.Sum(p=>p.Value-c.Report.AcknowledgedTotals.GetValueOrDefault(p.Key));
        if(canvas.Button(pending>0?$"REPORT {Math.Min(pending,999)}":"REPORT",1132,14,112,36,!reportOpen,pending>0))reportOpen=true;
        // Log out is only enabled while network is null and the report is closed.
        if(canvas.Button("LOG OUT",1252,14,92,36,network is null&&!reportOpen))
            Logout("SIGNED OUT. YOUR COMPANY CONTINUES ON THE SERVER.");
    }

    void DrawCommandBar()
    {
        if(!canvas.Frame("command-bar",new(0,CommandBarTop,1360,88)))
            canvas.Fill(0,CommandBarTop,1360,88,Panel);
        if(company!=null)
        {
            canvas.InputEnabled = !reportOpen;
            string[] tabs=["DEFENSE","PERSONNEL","CAMP","CAMPAIGN","EXCHANGE","GEAR","ABILITIES"];
            // Splits the width between the seven tabs: (1360-48)/7 = 187 pixels each, with 10 of
            // them used as a gap.
            int tabWidth=(1360-48)/tabs.Length;
            for(int i=0;i<tabs.Length;i++)
                if(canvas.Tab(tabs[i],24+i*tabWidth,784,tabWidth-10,38,tab==tabs[i]))tab=tabs[i];
            canvas.InputEnabled=true;
        }
        canvas.Text(status,28,834,networkFailed?Red:Muted,1,215);
    }
    /// <summary>
    /// Ten ticks make one second here. With 905 ticks left, seconds is 90 and the text is "01:30".
    /// A past deadline shows "00:00".
    /// </summary>
    string Remaining(long deadline){long seconds=Math.Max(0,(deadline-ticks)/10);return $"{seconds/60:00}:{seconds%60:00}";}
    /// <summary>
    /// Resolves the selected id to its troop, or null if nothing matches.
    /// </summary>
    TroopState? Selected=>company?.Troops.FirstOrDefault(t=>t.Id==selected);

    void DrawDefense()
    {
        var c=company!;
        var zone=GameContent.GenerateZone(c.Zone,73421);
        // Vertical offset of the lane centre from the road width. It is used later to pick targets
        // and to place the HOME and CORRUPTION labels.
        int lane=(zone.RoadWidth-1)*SquadSpacingY/2;
        var movingTroop=Selected;
        var occupants=new List<(float Foot,Action Draw)>();
        var overlays=new List<Action>();
        for(int squad=0;squad<FormationSystem.SquadPositions;squad++)
        {
            int row=FormationSystem.FormationRow(squad),column=FormationSystem.FormationColumn(squad);
            bool fits=column<zone.RoadWidth&&row<c.Formation.Ranks;
            var members=c.Troops.Where(t=>t.Alive&&t.Cell>=0&&t.Squad==squad).ToList();
            // A squad outside the road width or rank depth is still drawn, in red, while it holds
            // placed living troops; otherwise it is skipped.
            if(!fits&&members.Count==0)continue;
            var record=c.Formation.SquadRecord(squad);
            // Below 0.75 zoom each squad collapses into one marker with its troop count, anchored
            // at cell 4, and no per-cell drawing or deploy clicks happen.
            if(camera.Zoom<.75f)
            {
                var marker=SquadCellPoint(squad,4,zone.RoadWidth);int x=(int)marker.X,y=(int)marker.Y;
                if(x>=350&&x<=985&&y>=270&&y<=630)
                {
                    canvas.Fill(x-9,y-9,38,38,new(14,18,20,200));
                    Brackets(x-9,y-9,38,38,fits?Gold:Red,6);
                    canvas.Text($"{members.Count}",x+4,y+2,Ink,2);
                    MapText(SquadLabel(squad,zone.RoadWidth),x-12,y+40,Muted);
                }
                continue;
            }
            var cells=Enumerable.Range(0,FormationSystem.CellsPerSquad).Select(cell=>SquadCellPoint(squad,cell,zone.RoadWidth)).ToArray();
            // The squad label sits 54 pixels left of the squad's leftmost cell, at the average
            // height of its cells.
            int squadLabelX=(int)cells.Min(point=>point.X)-54,squadLabelY=(int)cells.Average(point=>point.Y)+4;
            string squadLabel=SquadLabel(squad,zone.RoadWidth);
            if(squadLabelX>=348&&squadLabelX<=985&&squadLabelY>=280&&squadLabelY<=630)
                overlays.Add(()=>MapText(squadLabel,squadLabelX,squadLabelY,Muted));
            for(int cell=0;cell<FormationSystem.CellsPerSquad;cell++)
            {
                var point=SquadCellPoint(squad,cell,zone.RoadWidth);
                int x=(int)point.X,y=(int)point.Y;
                // Cells outside the visible map area are neither drawn nor clickable.
                if(x<350||x>985||y<270||y>630)continue;
                var occupant=members.FirstOrDefault(t=>t.Cell==cell);
                bool chosen=record!=null&&record.ChosenCells.ContainsValue(cell);
                bool hover=movingTroop!=null&&fits&&new Rectangle(x-4,y-4,28,28).Contains(canvas.Pointer);
                // Border colour priority: red for a squad that does not fit, then the selected
                // occupant, then hover, then a chosen cell, otherwise faint ink.
                Brackets(x-4,y-4,28,28,
                    !fits?Red:occupant!=null&&occupant.Id==selected?Ink:hover?Ink*.8f:chosen?Gold:Ink*.35f,5);
                // A small dash marks an empty cell that the squad record does not list as chosen.
                if(occupant==null&&record!=null&&!chosen)canvas.Fill(x+7,y+8,6,2,Muted);
                if(occupant!=null)
                {
                    var foot=new Vector2(x+10,y+22);
                    occupants.Add((foot.Y,()=>LaneUnit(occupant,foot)));
                    overlays.Add(()=>Banner(foot.X,foot.Y,occupant,false));
                }
                var order=occupant?.Withdrawal;
                if(order!=null)
                {
                    // The badge shows the first letter of the withdrawal stage, in red while
                    // disengaging and gold otherwise.
                    var letter=order.Stage[..1];
                    var color=order.Stage=="Disengaging"?Red:Gold;
                    overlays.Add(()=>canvas.Rectangle(x-9,y-15,24,13,new(20,24,24,200)));
                    overlays.Add(()=>Brackets(x-9,y-15,24,13,color,5));
                    overlays.Add(()=>MapText(letter,x-4,y-12,color));
                }
                // Clicking a valid cell sends the selected troop's deploy command with a
                // "row:column:cell" argument.
                if(movingTroop!=null&&fits&&canvas.Hit(new(x-4,y-4,28,28)))
                    Command("deploy",movingTroop.Id,$"{row}:{column}:{cell}");
            }
        }
        foreach(var enemy in c.Enemies.Where(e=>e.Health>0&&e.Position>0))
        {
            var point=EnemyPoint(enemy);int x=(int)point.X,y=(int)point.Y;
            if(x<350||x>993||y<265||y>630)continue;
            var foot=new Vector2(x+8,y+19);
            var role=EnemyContent.Roles.GetValueOrDefault(enemy.TemplateId);
            // Sprite height depends on the template: 30 for blightling, 52 for ironhide and
            // husk-guard, 44 for the rest.
            int height=enemy.TemplateId=="blightling"?30:enemy.TemplateId is "ironhide" or "husk-guard"?52:44;
            var figure=new EnemyDrawArgs{Context=new(){Owner=this},enemy=enemy,foot=foot,height=height,role=role,BodyX=x,BodyY=y+2};
            occupants.Add((foot.Y,figure.DrawBody));overlays.Add(figure.DrawOverlay);
            overlays.Add(()=>{
                MapText(GameContent.Enemies[enemy.TemplateId].Name,x-5,y+20,enemy.IsFinalAssault?Gold:Red);
                // Health bar fill is 36*Health/MaxHealth pixels; 30 of 120 health gives 9 pixels.
                canvas.Rectangle(x,y-45,36,5,new(76,25,25));canvas.Rectangle(x,y-45,(int)(36*enemy.Health/enemy.MaxHealth),5,Green);
                MapText($"{enemy.Health:0}/{enemy.MaxHealth:0}",x-8,y-52,Muted);
            });
        }
        // Sorting by foot height draws lower, nearer figures over higher ones. The battlefield
        // front then covers the bodies, and the overlays come after it so labels and bars stay
        // visible.
        foreach(var pair in occupants.OrderBy(p=>p.Foot))pair.Draw();
        DrawBattlefieldFront(c.Zone);
        foreach(var draw in overlays)draw();
        if(camera.Zoom>=.75f)foreach(var troop in c.Troops.Where(t=>t.Alive&&t.AttackReadyTick>ticks))
        {
            // Effects only show during the first six ticks after an attack. With AttackSeconds 2
            // the cooldown is 20 ticks, so the effect is drawn while 15 to 20 ticks remain.
            if(!GameContent.Jobs.TryGetValue(troop.JobId,out var attack)||troop.AttackReadyTick-ticks<=attack.AttackSeconds*10-6)continue;
            var attackerPoint=SquadCellPoint(troop.Squad,troop.Cell,zone.RoadWidth)+new Vector2(10,4);
            if(attackerPoint.X<350||attackerPoint.X>985||attackerPoint.Y<270||attackerPoint.Y>630)continue;
            // Progress is elapsed ticks over 6. With 17 ticks remaining out of 20, progress is 3/6
            // = 0.5.
            float progress=Math.Clamp((float)(attack.AttackSeconds*10-(troop.AttackReadyTick-ticks))/6f,0,1);
            // Combat medics show a heal sprite that rises 8 pixels and fades, instead of a
            // projectile or impact.
            if(AbilityContent.IsCombatMedic(troop.JobId))
            {
                var healing=ArtSprite("effects/heal.png",22);
                if(healing!=null)canvas.Sprite(healing,attackerPoint-new Vector2(0,14+progress*8),camera.Zoom,Color.White*(1-progress*.6f));
                else canvas.Text("+",(int)attackerPoint.X+5,(int)attackerPoint.Y-16,Green,2);
                continue;
            }
            // The target is the live enemy with the lowest LaneBehind value for its position; with
            // none, no attack effect is drawn.
            var target=c.Enemies.Where(e=>e.Health>0).MinBy(e=>LaneBehind(e.Position,lane));
            if(target==null)continue;
            var targetPoint=EnemyPoint(target)+new Vector2(8,4);
            if(targetPoint.X<350||targetPoint.X>1005||targetPoint.Y<270||targetPoint.Y>630)continue;
            if(attack.Range>1)
            {
                var direction=targetPoint-attackerPoint;
                // The projectile moves along the line and is lifted on a sine arc whose peak is
                // 12% of the distance.
                var dart=attackerPoint+direction*progress-new Vector2(0,MathF.Sin(progress*MathF.PI)*direction.Length()*.12f);
                // The tilt goes from +0.35 radians at launch to -0.35 at arrival, so the missile
                // pitches over the arc.
                float angle=MathF.Cos(progress*MathF.PI)*.35f;
                // Job ids containing "cross" or "arbal" fire bolts; all other ranged jobs fire
                // arrows.
                string projectile=troop.JobId.Contains("cross")||troop.JobId.Contains("arbal")?"effects/bolt.png":"effects/arrow.png";
                var sprite=ArtSprite(projectile,6);
                if(sprite!=null)canvas.Draw(sprite,dart,new(camera.Zoom),MathF.Atan2(direction.Y,direction.X)-angle);
                else canvas.Line(attackerPoint,targetPoint,Gold);
            }
            else
            {
                var impact=ArtSprite("effects/melee-impact.png",22);
                if(impact!=null)canvas.Sprite(impact,targetPoint+new Vector2(-6,10),camera.Zoom,Color.White*(1-progress*.7f));
                else canvas.Line(attackerPoint,targetPoint,Ink,2);
            }
        }
        canvas.Panel(344,214,676,84);
        canvas.Text($"{zone.Faction} / ROAD WIDTH {zone.RoadWidth} / DEPTH {c.Formation.Ranks} / CAPACITY {FormationSystem.Capacity(zone.RoadWidth,c.Formation.Ranks)}",360,232,Ink);
        DrawFormationStatus(c);
        MapText("HOME",365,555+lane,Ink);MapText("CORRUPTION",902,555+lane,Red);
        canvas.Panel(344,640,676,58);
        canvas.Text("SCROLL: ZOOM  /  ARROWS: PAN  /  SELECT TROOP THEN CELL",360,653,Muted);
        if(movingTroop!=null)canvas.Text($"{movingTroop.Name}: ST {movingTroop.Abilities.Stamina:0} / MP {movingTroop.Abilities.Mana:0} / ACTION {(movingTroop.Abilities.ActionReadyTick>ticks?Remaining(movingTroop.Abilities.ActionReadyTick):"READY")}",360,676,Ink,1,105);
        canvas.Panel(1038,214,294,570);
        canvas.Text("FRONTLINE ORDERS",1050,235,Gold,2);
        if(movingTroop!=null&&AbilityContent.IsCombatMedic(movingTroop.JobId))
            canvas.Text($"POUCH {Amount(movingTroop.CarriedMedical)}/{Amount(MedicalLogisticsContent.PackCapacity)} / PROTECTED {Amount(movingTroop.ProtectedCarriedMedical)}",1050,738,movingTroop.CarriedMedical>0m?Green:Red,1,44);
        canvas.Text($"WAVE {c.Wave:00}",1050,282,Ink,2);canvas.Text(FinalStandStatus(c)??(c.Phase=="Setup"?$"SETUP {Remaining(c.SetupUntilTick)}":c.Phase=="Defending"?$"NEXT WAVE {Remaining(c.NextWaveTick)}":"PREPARATION"),1050,314,c.FinalStand.Active?Red:Muted);
        if(Btn("START DEFENSE",1046,350,278,c.Phase is "Preparation" or "Setup"))Command("start-defense",null,null);
        if(Btn("ADVANCE",1046,397,278,c.Qualified))Command("advance",null,null);
        // Falling back is only offered beyond zone 0.
        if(Btn("FALL BACK",1046,444,278,c.Zone>0,forceAccent:true))Command("retreat",null,null);
        if(c.Phase=="Defeated"&&Btn("FOUND SUCCESSOR",1046,491,278,true))Command("restart",null,null);
        // The lane counts as clear when no live enemy is at or inside ContactBand. Moving a troop
        // off the lane and changing depth both require this.
        bool laneClear=!c.Enemies.Any(enemy=>enemy.Health>0&&enemy.Position<=EnemyBehaviorSystem.ContactBand);
        // This shares its slot with FOUND SUCCESSOR, since the two depend on opposite Defeated
        // states. A cell of "-1" takes the troop off the lane.
        if(c.Phase!="Defeated"&&Btn("MOVE OFF LANE",1046,491,278,Selected is {Alive:true} and {Cell:>=0}&&laneClear))Command("deploy",Selected!.Id,"-1");
        // The button offers the other depth: one rank when the formation has two, otherwise two.
        int depth=c.Formation.Ranks==2?1:2;
        if(c.Phase!="Defeated"&&Btn($"DEPTH: {depth} RANK{(depth==1?"":"S")}",1046,538,278,laneClear))Command("formation-depth",null,depth.ToString());
        DrawWithdrawalOrders(c,1046,584);
        DrawEvents(344,705,676,3);
    }

    void DrawFormationStatus(CompanyState c)
    {
        var formation=c.Formation;
        if(formation.Squads.Count==0)
        {
            canvas.Text("SQUAD LAYOUT: SELECT A TRAINED TROOP THEN A CELL",360,260,Muted);
            return;
        }
        int roadWidth=GameContent.GenerateZone(c.Zone,73421).RoadWidth;
        var summaries=formation.Squads.Select(record=>
        {
            // Counts the squad's original front troops that are still alive, placed in that same
            // squad, and have TourUntilTick equal to zero.
            int original=record.OriginalFrontTroopIds.Count(id=>c.Troops.Any(t=>t.Id==id&&t.Alive&&t.Cell>=0&&t.Squad==record.Squad&&t.TourUntilTick==0));
            return $"{SquadLabel(record.Squad,roadWidth)} {(record.EmergencyReshaped?"EMERGENCY":"CHOSEN")} {original}/{record.OriginalFrontTroopIds.Count}";
        });
        // If any squad has been emergency reshaped, the summary turns gold and the hint switches
        // to the emergency wording.
        bool any=formation.Squads.Any(r=>r.EmergencyReshaped);
        canvas.Text("ORIGINAL FRONT: "+string.Join("  ",summaries),360,260,any?Gold:Ink,1,110);
        canvas.Text(any?"EMERGENCY SQUADS MAY USE ANY CELL. EDIT A SQUAD TO SET ITS NEW SHAPE.":"SURVIVORS FILL CHOSEN CELLS. WAVES KEEP EACH ORIGINAL FRONT.",360,280,Muted);
    }
}
