/*
 * Runs every content catalogue's validation and expects an empty problem list; equipment is
 * checked through its affix validation.
 */
using TowerDefense.Content;

public class ContentTests
{
    [Fact]
    public void CataloguesReportNoProblems()
    {
        Assert.Empty(GameContent.Validate());
        Assert.Empty(AbilityContent.Validate());
        Assert.Empty(CompanionContent.Validate());
        Assert.Empty(ConstructionContent.Validate());
        Assert.Empty(EnemyContent.Validate());
        Assert.Empty(EquipmentContent.ValidateAffixes());
        Assert.Empty(NationalContent.Validate());
        Assert.Empty(RecoveryContent.Validate());
        Assert.Empty(ValorContent.Validate());
    }
}
