/*
 * Draws the company's gear screen and legacy screen, turning button clicks into string commands
 * sent through Command. On every call DrawGear rebuilds its view from company state. It keeps
 * selectedGear pointing at an existing item, switches between the equip and trade views through
 * gearTradeView, and enables each button only when phase, troop availability and depot or exchange
 * stock allow it. CanPlaceGear and RouteSuffix shape the equip and unequip commands, and
 * TransportNote formats a runner's transport leg. DrawLegacySwitch returns true when it drew the
 * legacy view, and PurchaseStatus gives DrawLegacy the label and enabled state for each valor
 * purchase.
 */
using Microsoft.Xna.Framework;
using TowerDefense.Content;
using TowerDefense.Domain;
using TowerDefense.Engine;
using Color = Microsoft.Xna.Framework.Color;

sealed partial class MarchGame : Game
{
    void DrawGear()
    {
        var c = company!;
        var gear = c.Equipment;
        var troop = Selected;
        // If the selected id matches no item, selection falls back to the first home-depot item,
        // then to the first item of any kind, then to an empty id. This keeps the selection valid
        // after items move or disappear.
        if (!gear.Items.Any(i=>i.Id==selectedGear))selectedGear=gear.Items.FirstOrDefault(i=>i.Location=="HomeDepot")?.Id??gear.Items.FirstOrDefault()?.Id??"";
        var item=gear.Items.FirstOrDefault(i=>i.Id==selectedGear);var operating=c.Phase!="Defeated";
        // A troop counts as blocked when it stands on a cell (Cell >= 0) and any living enemy is
        // at or inside the contact band.
        var blocked=troop!=null&&troop.Cell>=0&&c.Enemies.Any(e=>e.Health>0&&e.Position<=EnemyBehaviorSystem.ContactBand);
        // gearOpen checks only the selected troop: alive, not on tour, not training and not
        // blocked. anyGearOpen applies the same test to every troop and gates the equip, unequip
        // and collect actions.
        var gearOpen=troop!=null&&troop.Alive&&troop.TourUntilTick==0&&troop.TrainingJobId==null&&!blocked;var anyGearOpen=c.Troops.Any(t=>t.Alive&&t.TourUntilTick==0&&t.TrainingJobId==null&&!(t.Cell>=0&&c.Enemies.Any(e=>e.Health>0&&e.Position<=EnemyBehaviorSystem.ContactBand)));
        // Direct control means the selected troop is off the grid (Cell < 0) while the company is
        // in zone 0.
        var directControl=troop!=null&&troop.Cell<0&&c.Zone==0;
        canvas.Text(troop?.Name??"SELECT A TROOP",353,232,Gold,2,20);
        if(canvas.Button("EQUIP",600,225,110,32,true,!gearTradeView))gearTradeView=false;
        if(canvas.Button("TRADE",720,225,110,32,true,gearTradeView))gearTradeView=true;
        if(gearTradeView){DrawGearTrade(item,anyGearOpen);}else{
        canvas.Text("EQUIPPED / CURRENT DURABILITY / PERMANENT WEAR",353,263,Muted);
        for(int s=0;s<EquipmentContent.Slots.Length;s++)
        {
            var slot=EquipmentContent.Slots[s];var y=285+s*60;var equipped=gear.Items.FirstOrDefault(i=>i.Location=="Troop"&&i.TroopId==troop?.Id&&i.Slot==slot);
            canvas.Text(slot,353,y,Muted);if(equipped!=null)GearIcon(equipped.TemplateId,560,y+38,30);
            canvas.Text(equipped==null?"EMPTY":GearName(equipped.TemplateId),353,y+17,equipped!=null&&!equipped.Functional?Red:Ink,1,37);
            if(equipped!=null)canvas.Text($"DUR {equipped.Durability:0.0}% / WEAR {equipped.PermanentWear:0.0}%",353,y+33,Muted);
            var gearMoving=troop!=null&&gear.Deliveries.Any(d=>d.TroopId==troop.Id);
            // The EQUIP argument is "troopId:slot" plus the route suffix, so troop t1 equipping
            // main-hand off-road outside zone 0 sends "t1:main-hand:off-road". The button is
            // disabled while a delivery for this troop is pending.
            if(Btn("EQUIP",590,y+3,105,operating&&gearOpen&&!gearMoving&&(directControl||anyGearOpen)&&CanPlaceGear(item,troop!,slot),false))Command("equip",item!.Id,$"{troop!.Id}:{slot}{RouteSuffix()}");
            if(Btn("UNEQUIP",705,y+3,130,operating&&gearOpen&&!gearMoving&&equipped!=null&&(directControl||anyGearOpen),false))Command("unequip",troop!.Id,$"{slot}{RouteSuffix()}");
        }}
        // Repair costs one gold for each started 10 points of missing durability, with a minimum
        // of 1. Durability 73.5 gives ceil(2.65) = 3, and 99.5 gives ceil(0.05) = 1.
        var repairCost=item==null?0m:Math.Max(1,Math.Ceiling(((decimal)(100-item.Durability))/10m));
        if(Btn($"REPAIR {repairCost:0} GOLD",353,538,230,operating&&item!=null&&item.Location=="HomeDepot"&&item.Durability<100&&item.PermanentWear<100&&c.Depot.GetValueOrDefault("gold")>=repairCost,false))Command("repair",item!.Id,null);
        if(Btn("COLLECT GEAR",595,538,240,operating&&c.Phase!="Preparation"&&anyGearOpen&&item?.Location=="Exchange",false))Command("collect-gear",item!.Id,null);
        if(canvas.Button(gearOffRoad?"ROUTE OFF-ROAD":"ROUTE ROAD",353,578,150,22,true,gearOffRoad))gearOffRoad=!gearOffRoad;
        var danger=c.Transport.DefaultResponse;
        // Each click advances the default response to the next entry of TransportContent.Responses
        // and wraps at the end. With three responses, index 2 goes to 0. An unrecognised current
        // value gives IndexOf -1, which is clamped to 0, so the next pick is index 1.
        if(canvas.Button("DANGER "+danger.ToUpperInvariant(),510,578,190,22,operating&&network==null&&connected))
            Command("transport-response",null,TransportContent.Responses[(Math.Max(0,TransportContent.Responses.ToList().IndexOf(danger))+1)%TransportContent.Responses.Count]);
        var escortTarget=troop==null?null:c.Transport.Escorts.GetValueOrDefault(troop.Id);
        // The escort target is the living supply runner with the ordinally lowest id, so repeated
        // clicks pick the same runner.
        var escortChoice=c.Troops.Where(t=>t.Alive&&t.JobId=="supply-runner").OrderBy(t=>t.Id,StringComparer.Ordinal).FirstOrDefault();
        var canEscort=troop!=null&&troop.Alive&&troop.Career=="Military"&&troop.Cell<0&&troop.Assignment=="idle"&&troop.TourUntilTick==0&&troop.JobId!="recruit";
        if(canvas.Button(escortTarget!=null?"UNESCORT":"ESCORT",707,578,138,22,operating&&network==null&&connected&&(escortTarget!=null||(canEscort&&escortChoice!=null))))
            Command("assign-escort",troop!.Id,escortTarget!=null?"none":escortChoice!.Id);
        if(item!=null)canvas.Text($"SELECTED Q{item.Quality} / {AffixText(item)}",353,601,item.Affixes.Count>0?Green:Muted,1,155);
        canvas.Text("OWNED INVENTORY",853,235,Gold,2,int.MaxValue);
        if(canvas.Button("-",1175,225,48,32,true))gearOffset=Math.Max(0,gearOffset-8);
        // The offset stops at Count-8 so the last page stays full. With 20 items, clicking "+"
        // goes 0, 8, 12.
        if(canvas.Button("+",1233,225,48,32,true))gearOffset=Math.Min(Math.Max(0,gear.Items.Count-8),gearOffset+8);
        canvas.Text($"{gearOffset+1}-{Math.Min(gearOffset+8,gear.Items.Count)} / {gear.Items.Count} / SCROLL",853,260,Muted);
        int invY=279;foreach(var owned in gear.Items.Skip(gearOffset).Take(8)){
            if(canvas.Button(GearName(owned.TemplateId),853,invY,465,36,true,owned.Id==selectedGear))selectedGear=owned.Id;
            GearIcon(owned.TemplateId,1296,invY+33,28);
            // The location label is the carrying troop's name, "TROOP" if no troop has that id, or
            // the raw location string for items not on a troop.
            var where=owned.Location=="Troop"?c.Troops.FirstOrDefault(t=>t.Id==owned.TroopId)?.Name??"TROOP":owned.Location;
            canvas.Text($"{where} / DUR {owned.Durability:0}% / WEAR {owned.PermanentWear:0}% / Q{owned.Quality}{(owned.Affixes.Count>0?$" / {owned.Affixes.Count} AFFIX":"")}",862,invY+25,owned.Functional?Muted:Red,1,73);invY+=39;
        }
        canvas.Text("RECIPE / NATIONAL SUPPLIER",353,619,Gold,2,int.MaxValue);
        // Templates whose id starts with "starter-" are left out of the recipe list.
        var recipes=EquipmentContent.Templates.Values.Where(t=>!t.Id.StartsWith("starter-", StringComparison.Ordinal)).ToArray();
        // The recipe list is rebuilt on every call, so the stored index is clamped back into its
        // range before use.
        recipeIndex=Math.Clamp(recipeIndex,0,recipes.Length-1);
        // Adding Length-1 instead of subtracting 1 keeps the modulo non-negative: index 0 of 5
        // recipes goes to 4.
        if(canvas.Button("PREV",353,645,100,36,true))recipeIndex=(recipeIndex+recipes.Length-1)%recipes.Length;
        if(canvas.Button("NEXT",780,645,100,36,true))recipeIndex=(recipeIndex+1)%recipes.Length;
        var recipe=recipes[recipeIndex];canvas.Text(recipe.Name,465,656,Ink,1,48);
        // A crafter must be idle, untrained, off tour, have no course and hold a smith job.
        // EquipmentSystem must not report it busy, and the home depot must hold at least one
        // functional item with wear and durability both below 100.
        var crafter=troop!=null&&troop.Alive&&troop.Assignment=="idle"&&troop.TrainingJobId==null&&troop.TourUntilTick==0&&troop.Progression.Course==null&&troop.JobId is "forge-artisan" or "weaponsmith" or "armorsmith"&&!EquipmentSystem.IsBusy(gear,troop.Id)&&gear.Items.Any(i=>i.Location=="HomeDepot"&&i.Functional&&i.PermanentWear<100&&i.Durability<100);
        // Weaponsmiths match only sword, pike and bow, and armorsmiths match only armor or
        // off-hand slots. Every other job, and no selected troop, matches any recipe.
        var specialtyMatch=troop?.JobId switch{"weaponsmith"=>recipe.Id is "sword" or "pike" or "bow",
            "armorsmith"=>recipe.Slot is "armor" or "off-hand",
            _=>true};
        if(Btn("CRAFT 10 MIN",895,645,200,operating&&c.Phase!="Preparation"&&crafter&&specialtyMatch&&c.Facilities.Contains("workshop")&&c.Depot.GetValueOrDefault("timber")>=recipe.TimberCost&&c.Depot.GetValueOrDefault("iron")>=recipe.IronCost,false))Command("craft",troop!.Id,recipe.Id);
        if(Btn($"BUY {recipe.BuyPrice:0} GOLD",1110,645,200,operating&&c.Phase!="Preparation"&&c.Exchange.GetValueOrDefault("gold")>=recipe.BuyPrice,false))Command("buy-gear",null,recipe.Id);
        canvas.Text($"CRAFT {recipe.TimberCost} TIMBER + {recipe.IronCost} IRON / {recipe.Slot} / {(recipe.TwoHanded?"TWO HANDS":"ONE SLOT")} / WEIGHT {recipe.Weight}",353,693,Muted,1,155);
        canvas.Text("IDLE SMITH REQUIRED. WEAPONSMITH: WEAPONS / ARMORSMITH: ARMOR, SHIELDS. SUPPLIER USES EXCHANGE GOLD.",353,713,Muted,1,155);
        // Crafts come first, then repairs, then deliveries, and only the first three lines are
        // shown. A repair whose item can no longer be found shows its raw item id.
        var orders=gear.Crafts.Select(o=>$"CRAFT {EquipmentContent.Templates[o.TemplateId].Name.ToUpperInvariant()} / {Remaining(o.CompletesTick)}")
            .Concat(gear.Repairs.Select(o=>$"REPAIR {(gear.Items.FirstOrDefault(i=>i.Id==o.ItemId)is {} ri?EquipmentContent.Templates[ri.TemplateId].Name.ToUpperInvariant():o.ItemId.ToUpperInvariant())} / {Remaining(o.CompletesTick)}"))
            .Concat(gear.Deliveries.Select(new GearDrawContext{Game=this,Company=c,gear=gear,troop=troop!}.DescribeGearDelivery))
            .Take(3).ToArray();
        // If noteY is still 738, no order line was drawn, so the placeholder takes that row.
        int noteY=738;foreach(var note in orders){canvas.Text(note,353,noteY,Green,1,155);noteY+=18;}if(noteY==738)canvas.Text("NO EQUIPMENT WORK OR DELIVERIES IN PROGRESS",353,noteY,Muted);
    }

    /// <summary>
    /// The off-road suffix is added only outside zone 0 and only when the route toggle is set.
    /// </summary>
    string RouteSuffix()=>company!.Zone>0&&gearOffRoad?":off-road":"";
    string TransportNote(string runnerId)
    {
        // A runner with no transport leg gets an empty note.
        var leg=company!.Transport.Legs.FirstOrDefault(l=>l.RunnerId==runnerId);if(leg==null)return "";
        // The state is chosen in priority order: an active encounter, then refuge, carrier lost,
        // returning (noting an escape), exposed with its response, and finally safe.
        var state=leg.Encounter is {} fight?$"INTERCEPTED BY {fight.Enemies.Count} / ESCAPE {Remaining(fight.EscapeTick)}":leg.Refuge?"REFUGE":leg.Orphaned?"CARRIER LOST":leg.Returning?(leg.Escaped?"ESCAPED, RETURNING":"RETURNING"):leg.Threatened?"EXPOSED / "+leg.Response.ToUpperInvariant():"SAFE";
        // For example, a road leg that is safe with two escorts gives " / ROAD / SAFE / 2
        // ESCORTS".
        return $" / {leg.Route.ToUpperInvariant()} / {state}{(leg.EscortIds.Count>0?$" / {leg.EscortIds.Count} ESCORT{(leg.EscortIds.Count==1?"":"S")}":"")}";
    }
    /// <summary>
    /// Placement requires a home-depot item with wear below 100 whose template exists, fits this
    /// slot and suits the troop's job per EquipmentSystem.CompatibleJob.
    /// </summary>
    bool CanPlaceGear(EquipmentItem? item,TroopState troop,string slot)
    {
        if(item==null||item.Location!="HomeDepot"||item.PermanentWear>=100||troop==null||!EquipmentContent.Templates.TryGetValue(item.TemplateId,out var template)||template.Slot!=slot)return false;
        if(!EquipmentSystem.CompatibleJob(template,troop.JobId))return false;
        var carried=company!.Equipment.Items.Where(g=>g.Location=="Troop"&&g.TroopId==troop.Id);
        // A two-handed item is refused while the off-hand is occupied, and the off-hand is refused
        // while the main hand holds a two-handed item.
        if(template.TwoHanded&&carried.Any(g=>g.Slot=="off-hand"))return false;if(slot=="off-hand")return!carried.Any(g=>g.Slot=="main-hand"&&EquipmentContent.Templates[g.TemplateId].TwoHanded);return true;
    }

    bool DrawLegacySwitch()
    {
        if(canvas.Button("NATIONAL",1010,225,150,36,true,!legacyView))legacyView=false;
        if(canvas.Button("LEGACY",1170,225,150,36,true,legacyView))legacyView=true;
        // A false return tells the caller the legacy view was not drawn.
        if(!legacyView)return false;
        DrawLegacy(company!);return true;
    }
    void DrawLegacy(CompanyState c)
    {
        canvas.Text("COMPANY LEGACY",353,234,Gold,3);
        canvas.Text($"VALOR {c.Valor} / EARNED {ValorSystem.Earned(c)} / SPENT {c.Legacy.ValorSpent} / GENERATION {ValorSystem.CompaniesFounded(c)}",353,282,Ink,1,155);
        canvas.Text("REBUILDING PURCHASES",353,310,Gold);
        canvas.Text("PERMANENT UPGRADES / KEPT BY EVERY FUTURE COMPANY",845,310,Gold);
        int y=336,uy=336;
        foreach(var purchase in ValorContent.Catalog.Values)
        {
            // Upgrades go in the right column with their own y counter uy, and all other kinds go
            // left. Each row takes 62 pixels.
            bool right=purchase.Kind=="upgrade";int x=right?845:353,py=right?uy:y;
            var cost=ValorSystem.NextCost(c,purchase);var (status,available)=PurchaseStatus(c,purchase,cost);
            // A null cost means no further level can be bought, so the label drops the valor
            // price.
            if(canvas.Button(cost is {} nextValor?$"{purchase.Name.ToUpperInvariant()} {nextValor}V":purchase.Name.ToUpperInvariant(),x,py,270,30,available&&network==null&&connected))Command("buy-valor",null,purchase.Id);
            // Available rows are green, and active boosts or completed levels are gold.
            canvas.Text(status,x+282,py+10,available?Green:status.StartsWith("ACTIVE",StringComparison.Ordinal)||status.StartsWith("LEVEL",StringComparison.Ordinal)?Gold:Muted,1,34);
            canvas.Text(purchase.Summary,x+4,py+38,Muted,1,right?80:78);
            if(right)uy+=62;else y+=62;
        }
        canvas.Fill(345,588,980,1,new(55,69,69));
        var record=c.Legacy.Record;
        canvas.Text("LEGACY RECORD",353,602,Gold);
        var facts=new[]{$"COMPANIES FOUNDED {ValorSystem.CompaniesFounded(c)}",$"FINAL STANDS WON {record.FinalStandsWon} / LOST {record.FinalStandsLost}",$"HIGHEST ZONE {ValorSystem.HighestZone(c)} / TOTAL KILLS {c.Kills}",$"NATIONAL TOURS COMPLETED {record.ToursCompleted}",$"REBUILD BUNDLES {record.BundlesBought} / BOOSTS {record.BoostsBought}"};
        for(int i=0;i<facts.Length;i++)canvas.Text(facts[i],353,628+i*21,Ink,1,78);
        canvas.Text("ACTIVE BOOSTS",845,602,Gold);
        var active=c.Legacy.Boosts.Where(b=>b.UntilTick>ticks).ToList();
        if(active.Count==0)canvas.Text("NONE",845,628,Muted);
        for(int i=0;i<active.Count;i++)canvas.Text($"{ValorContent.Catalog.GetValueOrDefault(active[i].Id)?.Name.ToUpperInvariant()??active[i].Id} / {Hours(active[i].UntilTick)} LEFT",845,628+i*21,Green,1,80);
        // The recent list starts below the boost rows and reserves one row even when no boost is
        // active, where "NONE" is drawn.
        int ry=628+Math.Max(1,active.Count)*21+12;
        canvas.Text("RECENT PURCHASES",845,ry,Gold);
        // History is shown newest first, as many rows as fit above y 760 at 21 pixels each: ry 661
        // gives (760-661)/21 = 4 rows.
        var recent=c.Legacy.History.AsEnumerable().Reverse().Take(Math.Max(0,(760-ry)/21)).ToList();
        if(recent.Count==0)canvas.Text("NONE YET",845,ry+26,Muted);
        for(int i=0;i<recent.Count;i++)
        {
            var r=recent[i];
            // Generations are stored from zero and shown from one.
            canvas.Text($"G{r.Generation+1} {ValorContent.Catalog.GetValueOrDefault(r.PurchaseId)?.Name.ToUpperInvariant()??r.PurchaseId}{(r.Level>1?$" L{r.Level}":"")} / {r.Cost} V",845,ry+26+i*21,Muted,1,80);
        }
        canvas.Text("BOOST TIMERS RUN ON WORLD TIME AND PAUSE ONLY WHEN THE SERVER STOPS. BUNDLES LAND IN THE HOME DEPOT.\nA MINIMAL FALLBACK START NEVER COSTS VALOR; THE FULLER REBUILD BUNDLE IS LIMITED TO ONE PER GENERATION.",353,768,Muted,1,160);
    }
    (string Status,bool Available) PurchaseStatus(CompanyState c,ValorPurchase p,int? cost)
    {
        // A null cost means every level in Costs has been bought.
        if(cost==null)return($"LEVEL {ValorSystem.Level(c,p.Id)}/{p.Costs.Length} COMPLETE",false);
        if(p.Kind=="boost"&&ValorSystem.Boost(c,p.Id,ticks)is {} boost)return("ACTIVE "+Hours(boost.UntilTick),false);
        // Bundles are blocked, in order, by a lost home, an active final stand, a bundle already
        // used this generation, or a first-generation company with no final stand won. Boosts are
        // blocked only by a lost home.
        var gated=p.Kind switch{"bundle"=>
                    c.Phase=="Defeated"?"HOME LOST":c.FinalStand.Active?"FINAL STAND":c.Legacy.BundleGeneration==c.Generation?"USED THIS GENERATION":
                            (c.Generation==0&&c.FinalStand.StandsWon==0)?"AFTER A SETBACK":null,
                "boost"=>c.Phase=="Defeated"?"HOME LOST":null,_=>null};
        if(gated!=null)return(gated,false);
        var level=p.Kind=="upgrade"?$"LEVEL {ValorSystem.Level(c,p.Id)}/{p.Costs.Length} / ":"";
        // Upgrades prefix their level. Otherwise the purchase is available only when current valor
        // covers the cost.
        return c.Valor>=cost!.Value?(level+"AVAILABLE",true):($"{level}NEED {cost} VALOR",false);
    }
}
