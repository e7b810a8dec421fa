/*
 * When an enemy dies, Award shares a fixed experience budget among troops. One part goes evenly to
 * living, fielded, non-summon troops, and the rest follows each troop's share of the enemy's
 * recorded contributions. CreditBlock and CreditCare build up those contributions during combat.
 */
using TowerDefense.Content;

namespace TowerDefense.Domain;
public static class ContributionExperience
{
    public static void Award(CompanyState company,EnemyState enemy,IReadOnlyList<TroopState>? fielded,int participationSlots=BalanceContent.ParticipationSlots)
    {
        double killReward=BalanceContent.KillExperienceBudget; List<TroopState>? credited=null;
        if(fielded!=null)foreach(TroopState troop in fielded)if(troop.Alive&&troop.Cell>=0&&troop.Kind!="Summon")(credited??=[]).Add(troop);
        var contributorTotal=enemy.Contributions.Values.Sum();
        // With no credited troops, the whole budget goes by contribution; with no contributions,
        // participation takes the whole budget.
        var participation=credited==null?0:contributorTotal>0?killReward*BalanceContent.ParticipationShare:killReward;
        // The divisor is at least participationSlots, so a small squad leaves part unawarded: 100
        // split across 2 troops with 4 slots gives 25 each, and 50 goes to no one.
        if(participation > 0)foreach(TroopState troop in credited!) troop.Experience += participation/Math.Max(credited.Count,participationSlots);
        var contribution=killReward-participation;
        if(contributorTotal <= 0 || contribution <= 0) return;
        // A contributor no longer in company.Troops gets nothing, and its share is not
        // redistributed.
        foreach(var(id,raw) in enemy.Contributions){var troop=Find(company.Troops,id);if(troop!=null)troop.Experience+=contribution*raw/contributorTotal;}
    }
    public static void CreditBlock(EnemyState enemy,TroopState blocker,double raw)
    {
        double reward=BalanceContent.BlockingCreditPerDamage;
        if(reward <= 0 || raw <= 0 || blocker.Kind=="Summon") return;
        enemy.Contributions[blocker.Id]=enemy.Contributions.GetValueOrDefault(blocker.Id)+raw*reward;
    }
    public static void CreditCare(CompanyState lane,TroopState healer,double healed)
    {
        double reward=BalanceContent.HealingCreditPerHealth;
        if(reward <= 0 || healed <= 0 || healer.Kind=="Summon") return;
        // Healing earns credit only while living enemies are within CareCreditReach, and it is
        // split evenly among them.
        int advancing=0;foreach(var enemy in lane.Enemies)if(enemy.Health>0&&enemy.Position<=BalanceContent.CareCreditReach)advancing++;if(advancing==0)return;
        var raw=healed*reward/advancing;
        foreach(var enemy in lane.Enemies)if(enemy.Health>0&&enemy.Position<=BalanceContent.CareCreditReach)enemy.Contributions[healer.Id]=enemy.Contributions.GetValueOrDefault(healer.Id)+raw;
    }
    static TroopState? Find(List<TroopState> troops,string id){foreach(TroopState troop in troops)if(troop.Id==id)return troop;return null;}
}
