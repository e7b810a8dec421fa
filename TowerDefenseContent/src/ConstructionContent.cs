/*
 * Defines the ordered construction phases with their work ticks, and Validate reports phase or
 * facility-cost problems as messages; enemy role and spawn records are also declared here.
 */
namespace TowerDefense.Content;
public record ConstructionPhaseDefinition(string Id,string Name,int WorkTicks);
public static class ConstructionContent
{
    public static readonly IReadOnlyList<ConstructionPhaseDefinition> Phases=[new("handling","Stage delivered materials",200),new("building","Build structure",900),new("finishing","Finish and commission",100)];
    public static IReadOnlyList<string> Validate()
    {
        var p=new List<string>();
        // One message covers an empty list, a nonpositive work tick count, a blank id or a
        // repeated id.
        if(Phases.Count==0||Phases.Any(x=>x.WorkTicks<=0||string.IsNullOrWhiteSpace(x.Id))||Phases.Select(x=>x.Id).Distinct().Count()!=Phases.Count)p.Add("Invalid construction phases.");
        foreach(var f in GameContent.Facilities.Values)if(f.Timber<0||f.Iron<0||f.Gold<0)p.Add("Invalid facility costs: "+f.Id);
        return p;
    }
}
public record EnemyRoleDefinition(string TemplateId,string Faction,EnemySlot Slot,string Behavior,int Range=1,double CooldownSeconds=0,double Power=0,double SecondaryPower=0,double DurationSeconds=0,double Radius=0);
public record EnemySpawn(string TemplateId,bool Elite=false);
