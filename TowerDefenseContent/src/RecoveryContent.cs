/*
 * Holds constant recovery tuning values (healing rates per second, food and medical cost per
 * health point, tick and row counts); Validate has no checks and always returns an empty list.
 */
namespace TowerDefense.Content;

using System.Collections.Generic;

public static class RecoveryContent
{
    public const int QuietTicks = 100;

    public const double NaturalHealthPerSecond = 0.3;
    public const double TentBonusHealthPerSecond = 0.5;
    public const double AttendantBonusHealthPerSecond = 0.4;
    public static readonly decimal FoodPerHealth = 0.01m;
    public static readonly decimal MedicalPerBonusHealth = 0.02m;

    public const int HomeRadiusRows = 3;

    public static IReadOnlyList<string> Validate()
    {
        return [];
    }
}
