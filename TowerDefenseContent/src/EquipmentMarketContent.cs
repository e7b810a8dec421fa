/*
 * Holds the equipment market's 5% commission rate and price cap; Validate always returns empty.
 */
namespace TowerDefense.Content;

public static class EquipmentMarketContent
{
    public const decimal CommissionRate = .05m;
    public const decimal MaxPrice = 1_000_000m;

    public static IReadOnlyList<string> Validate() => [];
}
