/*
 * Declares the record types for national risk tiers and duties that NationalContent builds.
 */
namespace TowerDefense.Content;

public record NationalTier(string Id,string Name,int CompletionValor,double MinExperience,double MinReadiness,int EnemyMargin,string Summary);
public record NationalDuty(string Id,string Name,string[] Jobs,int CompletionBonus,string Summary);
