/*
 * Keeps each company's troops on a grid of squad positions and validates player commands that
 * change formation depth or place a troop. A position is up to two squad columns across the road
 * and one or two squad ranks deep, and each squad is a 3×3 block of cells. Deploy and
 * RecordManualLayout store each squad's chosen layout as a SquadFormationState record. Update
 * compares the living, fielded troops against those records and moves rear troops forward into
 * vacancies. It reshapes a squad whose whole original front row is gone, and pulls a troop from a
 * rear squad into a front squad's gap. The combat-order helpers rank troops front-to-rear, then
 * left-to-right, then by ordinal id.
 */
using TowerDefense.Content;
namespace TowerDefense.Domain;
public static class FormationSystem
{
    /// <summary>
    /// A squad has nine cells but holds at most seven individuals. Within a squad, cell/3 is the
    /// row (0 is frontmost) and cell%3 the column. SquadPositions is the two columns times the two
    /// ranks.
    /// </summary>
    public const int SquadRanks = 3; public const int SquadColumns = 3; public const int CellsPerSquad = 9; public const int MaxSquadMembers = 7; public const int MaxFormationColumns = 2; public const int MinRanks = 1; public const int MaxRanks = 2; public const int SquadPositions = 4;
    /// <summary>
    /// Caps Update's fixed-point loop at 256 passes.
    /// </summary>
    private const int MaxReplacementPasses = SquadPositions * 64;
    /// <summary>
    /// Squad indices run row-major across two columns: row 1, column 0 gives squad 2, and squad 3
    /// is row 1, column 1.
    /// </summary>
    public static int SquadIndex(int row,int column)=>row*MaxFormationColumns+column; public static int FormationRow(int squad)=>squad/MaxFormationColumns; public static int FormationColumn(int squad)=>squad%MaxFormationColumns;
    /// <summary>
    /// Flattens squad and cell into company-wide coordinates. For squad 2 (row 1, column 0) and
    /// cell 5, depth is 1*3+5/3=4 and lane column is 0*3+5%3=2.
    /// </summary>
    public static int Depth(TroopState troop)=>FormationRow(troop.Squad)*SquadRanks+troop.Cell/SquadColumns; public static int LaneColumn(TroopState troop)=>FormationColumn(troop.Squad)*SquadColumns+troop.Cell%SquadColumns;
    /// <summary>
    /// Example: a road width of 2 with 2 ranks gives 2*2*7=28 troops.
    /// </summary>
    public static int RoadWidth(CompanyState company)=>GameContent.RoadWidth(company.Zone); public static int Capacity(int roadWidth,int ranks)=>roadWidth*ranks*MaxSquadMembers;
    /// <summary>
    /// A troop on a valid cell is still unfielded when its squad's column or row falls outside the
    /// current road width or formation depth.
    /// </summary>
    public static bool IsFielded(CompanyState company,TroopState troop,int roadWidth)=>troop.Cell is >=0 and < CellsPerSquad && troop.Squad>=0 && FormationColumn(troop.Squad)<roadWidth && FormationRow(troop.Squad)<company.Formation.Ranks && !WithdrawalSystem.HasLeftLine(troop);
    /// <summary>Front-to-rear depth first, then left-to-right; ties break on troop identity.</summary>
    public static IOrderedEnumerable<TroopState> InCombatOrder(IEnumerable<TroopState> troops)=>troops.OrderBy(Depth).ThenBy(LaneColumn).ThenBy(t=>t.Id,StringComparer.Ordinal);
    /// <summary>
    /// Uses the same ordering as InCombatOrder, as a comparison for the list-based helpers below.
    /// </summary>
    private static int CombatOrderCompare(TroopState a,TroopState b)
    {
        var depth=Depth(a).CompareTo(Depth(b)); if(depth!=0)return depth;
        var lane=LaneColumn(a).CompareTo(LaneColumn(b)); if(lane!=0)return lane;
        return StringComparer.Ordinal.Compare(a.Id,b.Id);
    }
    /// <summary>In-place insertion sort by <see cref="CombatOrderCompare"/> (stable; lists are a handful of living troops).</summary>
    internal static void SortInCombatOrder(List<TroopState> troops)
    {
        for(var i=1;i<troops.Count;i++)
        {
            var key=troops[i];var j=i-1;
            // The strict ">" stops at equal keys, so troops that compare equal keep their list
            // order.
            while(j>=0 && CombatOrderCompare(troops[j],key)>0){troops[j+1]=troops[j];j--;}
            troops[j+1]=key;
        }
    }
    /// <summary>First living troop in combat order: the minimum under <see cref="CombatOrderCompare"/> (no allocation).</summary>
    internal static TroopState? FirstLivingInCombatOrder(List<TroopState> troops)
    {
        // Returns null for an empty list or one with no living troop.
        TroopState? best=null;
        foreach(var troop in troops)
            if(troop.Alive && (best==null || CombatOrderCompare(troop,best)<0)) best=troop;
        return best;
    }
    /// <summary>
    /// Holds a per-thread, per-element-type stack of reusable lists. ThreadStatic fields start null
    /// on each thread, hence "??=". Return clears a list before pooling it, so Rent always hands
    /// out an empty list.
    /// </summary>
    private static class Scratch<T>
    {
        [ThreadStatic] private static Stack<List<T>> pool;
        public static List<T> Rent()=>(pool??=new()).Count>0?pool.Pop():new();
        public static void Return(List<T> list){list.Clear();(pool??=new()).Push(list);}
    }
    public static bool Handles(string type)=>type=="formation-depth";
    /// <summary>
    /// Returns null on success, otherwise the message to show. Only a reduction in depth is blocked
    /// by troops in the rear rank, and any living deployed troop counts here, fielded or not. For
    /// example, going from 2 ranks to 1 while a troop stands in squad 2 (row 1) is refused.
    /// </summary>
    public static string? Execute(WorldState world,CompanyState company,GameCommand command)
    {
        if(company.Phase=="Defeated")return "This company has fallen.";
        if(!int.TryParse(command.Value,out var ranks)||ranks is< MinRanks or> MaxRanks)return $"Formation depth must be {MinRanks} or {MaxRanks} squad ranks.";
        if(InContact(company))return "Formation changes require the formation to be out of combat.";
        if(ranks<company.Formation.Ranks&&Deployed(company).Any(t=>FormationRow(t.Squad)>=ranks))return "Move the rear squads off lane or forward before reducing formation depth.";
        if(ranks==company.Formation.Ranks)return "The formation already has that depth.";
        company.Formation.Ranks=ranks;EventLog.Log(world,company,$"Formation depth set to {ranks} squad rank{(ranks==1?"":"s")}.","Info");return null;
    }
    /// <summary>
    /// The value is parsed by TryParsePlacement, and -1 takes the troop off lane. Returns null on
    /// success, otherwise a refusal message.
    /// </summary>
    public static string? Deploy(WorldState world,CompanyState company,TroopState troop,string value)
    {
        // A companion is part of a squad's permitted seven; readiness (living, fielded, no tour) replaces the roster rules.
        if(troop!=null&&troop.Kind!="Person"){var reason=CompanionSystem.DeployBlock(company,troop);if(reason!=null)return reason;}
        else if(troop==null||!troop.Alive||troop.Career!="Military"||troop.JobId=="recruit"||troop.TrainingJobId!=null||troop.TourUntilTick>0)return "Select a trained, available military troop.";
        if(InContact(company))return "Deployment changes require the squad to be out of combat.";
        if(!TryParsePlacement(value,out var squad,out var cell))return "Use -1 (off lane), a cell 0–8, or row:column:cell with row 0–1 and column 0–1.";
        if(cell>=0)
        {
            var roadWidth=RoadWidth(company);
            if(FormationColumn(squad)>=roadWidth)return $"This road fits {roadWidth} squad position{(roadWidth==1?"":"s")} across.";
            if(FormationRow(squad)>=company.Formation.Ranks)return "Set the formation to two squad ranks before deploying the rear squads.";
            // Occupants exclude the troop being placed, so a troop moving within its own squad
            // does not count against itself. Summoned cells count both as occupied and toward the
            // seven. With six others plus one summon, the squad is refused.
            var occupants=Deployed(company).Where(t=>t.Id!=troop.Id&&t.Squad==squad).ToList();
            var summons=CompanionSystem.SummonCells(company,squad);
            if(occupants.Any(t=>t.Cell==cell)||summons.Contains(cell))return "That squad cell is occupied.";
            if(occupants.Count+summons.Count>=MaxSquadMembers)return "A squad permits seven individuals.";
        }
        // Null means the troop was off lane before this call.
        var previousSquad=troop.Cell<0?(int?)null:troop.Squad;
        // The activity tick changes only when the position really changes. For an off-lane target,
        // a different squad number alone does not count.
        if(troop.Cell!=cell||cell>=0&&troop.Squad!=squad)troop.Abilities.LastActivityTick=world.ElapsedTicks;
        // Off-lane troops are reset to squad 0.
        troop.Cell=cell;troop.Squad=cell<0?0:squad;troop.Assignment=cell<0?"idle":"defense";
        // Both the squad left and the squad joined are re-recorded. A squad left empty loses its
        // record, because RecordManualLayout skips empty squads after removing their entry.
        if(previousSquad is {} old)RecordManualLayout(company,old);
        if(cell>=0&&previousSquad!=squad)RecordManualLayout(company,squad);
        return null;
    }
    /// <summary>Records the squads' current, fully chosen layout.</summary>
    public static void RecordManualLayout(CompanyState company,int? squad=null)
    {
        // Includes living deployed troops on squads outside the current road width or depth.
        var living=Deployed(company).ToList();
        var squads=squad is int one?new List<int>{one}:living.Select(t=>t.Squad).Distinct().ToList();
        // A full rebuild also drops records of squads that are now empty.
        if(squad is null)company.Formation.Squads.Clear();
        foreach(var index in squads)
        {
            company.Formation.Squads.RemoveAll(s=>s.Squad==index);
            var members=living.Where(t=>t.Squad==index).OrderBy(t=>t.Cell).ThenBy(t=>t.Id,StringComparer.Ordinal).ToArray();
            if(members.Length==0)continue;
            var front=members.Min(t=>t.Cell/SquadColumns);
            company.Formation.Squads.Add(new(){
                Squad=index,
                ChosenCells=members.ToDictionary(t=>t.Id,t=>t.Cell),
                OriginalFrontTroopIds=members.Where(t=>t.Cell/SquadColumns==front).Select(t=>t.Id).ToList()});
        }
        company.Formation.Squads.Sort((a,b)=>a.Squad.CompareTo(b.Squad));
    }
    public static void Update(WorldState world,CompanyState company)
    {
        // The three lists are returned in the finally block even if the inner update throws.
        var members=Scratch<TroopState>.Rent();var records=Scratch<SquadFormationState>.Rent();var squad=Scratch<TroopState>.Rent();
        try{Update(world,company,members,records,squad);}
        finally{Scratch<TroopState>.Return(members);Scratch<SquadFormationState>.Return(records);Scratch<TroopState>.Return(squad);}
    }
    private static void Update(WorldState world,CompanyState company,List<TroopState> members,List<SquadFormationState> records,List<TroopState> squad)
    {
        var roadWidth=RoadWidth(company);
        // Withdrawing troops and troops outside the current road width or depth take no part in
        // vacancy filling.
        foreach(var troop in company.Troops) if(IsDeployed(troop)&&IsFielded(company,troop,roadWidth)&&troop.Withdrawal==null)members.Add(troop);
        // Squads without a recorded layout get one first.
        // Recording it does not refill vacancies — they fill later, as a casualty.
        List<int>? unchosen=null;
        foreach(var troop in members)
            if(unchosen?.Contains(troop.Squad)!=true&&!company.Formation.Squads.Exists(s=>s.Squad==troop.Squad))(unchosen??=[]).Add(troop.Squad);
        if(unchosen!=null){unchosen.Sort();foreach(var b in unchosen)RecordManualLayout(company,b);}
        // Records are still made before this early return when nobody is fielded.
        if(members.Count==0)return;
        // Snapshots every member's position, so the end of the update can tell exactly which
        // troops moved.
        var starting=new(int Squad,int Cell)[members.Count];
        for(var i=0;i<members.Count;i++)starting[i]=(members[i].Squad,members[i].Cell);
        // Records for positions outside the current width or depth are kept but not acted on.
        foreach(var r in company.Formation.Squads)if(FormationColumn(r.Squad)<roadWidth&&FormationRow(r.Squad)<company.Formation.Ranks)records.Add(r);
        StableSort(records,(a,b)=>a.Squad.CompareTo(b.Squad));
        var emergency=false;var advancedFromRear=false;
        // In each pass, every squad either reshapes or steps forward. A single draw from a rear
        // squad happens only in a pass where no squad changed, so in-squad moves take priority.
        for(var pass=0;pass<MaxReplacementPasses;pass++)
        {
            var changed=false;
            foreach(var record in records)
            {
                squad.Clear();foreach(var troop in members)if(troop.Squad==record.Squad)squad.Add(troop);
                if(squad.Count==0)continue;
                // Reshape fires at most once per record, when none of the original front-row ids
                // is among the squad's current fielded members. Those troops may have died,
                // withdrawn or been drawn elsewhere.
                if(!record.EmergencyReshaped&&record.OriginalFrontTroopIds.Count>0&&!AnyMember(record.OriginalFrontTroopIds,squad))
                {Reshape(world,company,record,squad);emergency=changed=true;}
                else changed|=StepForward(TargetCells(record),squad);
            }
            // A shifted soldier may also free a cell in the squad behind, so iterate to a fixed point (bounded by MaxReplacementPasses).
            if(!changed&&DrawFromSquadBehind(records,members)){changed=true;advancedFromRear=true;}
            if(!changed)break;
        }
        List<TroopState>? moved=null;
        for(var i=0;i<members.Count;i++)
        {
            var before=starting[i];var troop=members[i];
            if(before.Squad!=troop.Squad||before.Cell!=troop.Cell)
                (moved??=[]).Add(troop);
        }
        // An emergency reshape is logged even if it left every troop on its starting cell.
        if((moved==null||moved.Count==0)&&!emergency)return;
        // The activity tick is written on the owning worker's abilities, as resolved by
        // AbilityIntegration.Owner.
        foreach(var troop in moved??[])AbilityIntegration.Owner(world,company,troop).Worker.Abilities.LastActivityTick=world.ElapsedTicks;
        company.Revision++;EventLog.Log(world,company,emergency?"An original front row was lost. Surviving squad members reshaped for their equipment and roles.":advancedFromRear?"Members of a rear squad stepped forward into the front squad's vacancies.":"Surviving squad members stepped forward into casualty vacancies.","Combat");
    }
    /// <summary>
    /// After a reshape, the targets are the emergency cells; otherwise they are the distinct chosen
    /// cells, including those of fallen troops. Ascending order puts front-row vacancies first.
    /// </summary>
    private static List<int> TargetCells(SquadFormationState record)
    {
        var cells=record.EmergencyReshaped?record.EmergencyCells.ToList():new List<int>(record.ChosenCells.Count);
        if(!record.EmergencyReshaped)foreach(var cell in record.ChosenCells.Values)if(!cells.Contains(cell))cells.Add(cell);
        cells.Sort();return cells;
    }
    /// <summary>
    /// Fills each empty target cell with a troop from a strictly rearward row of the same squad,
    /// preferring the lowest cell, then the id. Troops never move sideways or backward. For targets
    /// {0,1,3,4} with troops at 3 and 4, the troop at 3 takes 0, the troop at 4 takes 1, and 3 and
    /// 4 stay empty because nobody stands behind them.
    /// </summary>
    private static bool StepForward(List<int> cells,List<TroopState> squad)
    {
        var changed=false;
        foreach(var cell in cells)
        {
            if(HasCell(squad,cell))continue;
            TroopState? best=null;
            foreach(var troop in squad)
                if(troop.Cell/SquadColumns>cell/SquadColumns && (best==null||troop.Cell<best.Cell||(troop.Cell==best.Cell&&string.CompareOrdinal(troop.Id,best.Id)<0)))
                    best=troop;
            if(best!=null){best.Cell=cell;changed=true;}
        }
        return changed;
    }
    private static bool HasCell(List<TroopState> troops,int cell){foreach(var t in troops)if(t.Cell==cell)return true;return false;}
    private static bool AnyMember(List<string> ids,List<TroopState> squad){foreach(var id in ids)foreach(var troop in squad)if(troop.Id==id)return true;return false;}
    /// <summary>
    /// Insertion sort that keeps the original order of equal items.
    /// </summary>
    private static void StableSort<T>(List<T> items,Comparison<T> comparison)
    {
        for(var i=1;i<items.Count;i++)
        {
            var key=items[i];var j=i-1;
            while(j>=0&&comparison(items[j],key)>0){items[j+1]=items[j];j--;}
            items[j+1]=key;
        }
    }
    /// <summary>Refills the first vacancy found from a surviving member of a squad further back, if one exists.</summary>
    private static bool DrawFromSquadBehind(List<SquadFormationState> records,List<TroopState> members)
    {
        // Works on a copy, so the caller's record order is left unchanged. Squads are visited
        // front rank first, then left to right.
        var ordered=new List<SquadFormationState>(records);
        StableSort(ordered,(a,b)=>{var row=FormationRow(a.Squad).CompareTo(FormationRow(b.Squad));return row==0?FormationColumn(a.Squad).CompareTo(FormationColumn(b.Squad)):row;});
        foreach(var g in ordered)
        {
            var row=FormationRow(g.Squad);var column=FormationColumn(g.Squad);
            int? gap=default;
            // The gap is the first unoccupied target cell in ascending order. A squad with no
            // members left still has gaps to fill.
            foreach(var c in TargetCells(g))
            {
                var found=false;foreach(var u in members)if(u.Squad==g.Squad&&u.Cell==c){found=true;break;}
                if(!found){gap=c;break;}
            }
            if(gap is not {} cell)continue;
            TroopState? donor=null;
            // Donors come only from rows strictly behind the gap's squad, so with two ranks only
            // front-rank squads can receive.
            foreach(var candidate in members)if(FormationRow(candidate.Squad)>row&&(donor==null||DonorCompare(candidate,donor,column)<0))donor=candidate;
            // Moves one troop per call. The caller's next passes let both squads step forward
            // again.
            if(donor!=null){donor.Squad=g.Squad;donor.Cell=cell;return true;}
        }
        return false;
    }
    /// <summary>
    /// Ranks donors by nearest row first, then same column as the gap, then the lower column index,
    /// then the frontmost cell, then the id.
    /// </summary>
    private static int DonorCompare(TroopState a,TroopState b,int column)
    {
        var row=FormationRow(a.Squad).CompareTo(FormationRow(b.Squad));if(row!=0)return row;
        var sameColumn=(FormationColumn(a.Squad)==column?0:1).CompareTo(FormationColumn(b.Squad)==column?0:1);if(sameColumn!=0)return sameColumn;
        var nearest=FormationColumn(a.Squad).CompareTo(FormationColumn(b.Squad));if(nearest!=0)return nearest;
        var cell=a.Cell.CompareTo(b.Cell);if(cell!=0)return cell;
        return string.CompareOrdinal(a.Id,b.Id);
    }
    /// <summary>
    /// Discards the chosen layout and places survivors by role. Durable troops come first, then
    /// shorter reach, higher flat armor, higher max health, and finally the id. Summoned cells are
    /// excluded from placement.
    /// </summary>
    private static void Reshape(WorldState world,CompanyState company,SquadFormationState record,List<TroopState> squad)
    {
        record.EmergencyReshaped=true;
        var order=squad.OrderByDescending(IsDurable).ThenBy(t=>Reach(world,company,t)).ThenByDescending(t=>EquipmentSystem.GetBonuses(AbilityIntegration.Owner(world,company,t).Company.Equipment,t.Id).FlatArmor).ThenByDescending(t=>t.MaxHealth).ThenBy(t=>t.Id,StringComparer.Ordinal).ToArray();
        var free=Enumerable.Range(0,CellsPerSquad).ToHashSet();free.ExceptWith(CompanionSystem.SummonCells(company,record.Squad));for(var i=0;i<order.Length;i++)
        {
            var troop=order[i];
            // Durable troops aim for the front row. Others aim for row reach-1, clamped to 0–2, so
            // a reach of 3 points them to the rear row.
            var preferred=IsDurable(troop)?0:Math.Clamp((int)Reach(world,company,troop)-1,0,2);
            // The first troop takes cell 0 when it is free. Others take the free cell whose row is
            // nearest the preferred row, lowest first. For a shield-bearer, a reach-1 troop and a
            // reach-3 troop, the cells are 0, 1 and 6.
            var cell=i==0&&free.Contains(0)?0:free.OrderBy(c=>Math.Abs(c/SquadColumns-preferred)).ThenBy(c=>c).First();
            troop.Cell=cell;free.Remove(cell);
        }
        // These cells become the squad's targets from now on, in place of the chosen cells.
        record.EmergencyCells=order.Select(t=>t.Cell).Order().ToList();
    }
    private static bool IsDurable(TroopState troop)
    {
        var job=troop.JobId;
        return job=="shield-bearer"||job=="sentinel"||job=="bulwark"||CompanionSystem.IsHoldingCompanion(troop);
    }
    /// <summary>
    /// The formation counts as in contact when any enemy's position is at or inside the contact
    /// band.
    /// </summary>
    private static bool InContact(CompanyState company)=>company.Enemies.Any(e=>e.Position<=EnemyBehaviorSystem.ContactBand);
    private static IEnumerable<TroopState> Deployed(CompanyState company)=>company.Troops.Where(IsDeployed);
    // A living military troop or companion on a squad cell and not away on a tour.
    private static bool IsDeployed(TroopState t)=>t.Alive&&(t.Career=="Military"||t.Kind=="Companion")&&t.Cell is >= 0 and < CellsPerSquad&&t.TourUntilTick==0;
    private static bool TryParsePlacement(string value,out int squad,out int cell)
    {
        // Examples: "4" gives squad 0, cell 4; "1:0:5" gives squad 2, cell 5; "-1" is off lane;
        // "1:0:-1" is rejected. A null value parses as empty and fails.
        squad=0;cell=-1;var parts=(value??"").Split(':');
        if(parts.Length==1)return int.TryParse(parts[0],out cell)&&cell is >= -1 and < CellsPerSquad;
        if(parts.Length!=3||!int.TryParse(parts[0],out var row)||!int.TryParse(parts[1],out var column)||!int.TryParse(parts[2],out cell)||row is< 0 or >= MaxRanks||column is< 0 or >= MaxFormationColumns||cell is< 0 or >= CellsPerSquad)return false;
        squad=SquadIndex(row,column);return true;
    }
    private static double Reach(WorldState world,CompanyState company,TroopState troop)
    {var bonuses=EquipmentSystem.GetBonuses(AbilityIntegration.Owner(world,company,troop).Company.Equipment,troop.Id);return bonuses.HasWeapon?Math.Min(GameContent.Jobs.GetValueOrDefault(troop.JobId)?.Range??1d,bonuses.WeaponRange):AbilityContent.IsCombatMedic(troop.JobId)&&bonuses.HasTool?3:1;}
}
