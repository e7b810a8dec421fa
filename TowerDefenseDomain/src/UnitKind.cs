/*
 * Compile-time string constants naming unit kinds, so they work in switch cases and attribute
 * arguments.
 */
using TowerDefense.Content;

namespace TowerDefense.Domain
{
    public static class UnitKind
    {
        public const string Person = "Person";
        public const string Companion = "Companion";
        public const string Summon = "Summon";
    }
}
