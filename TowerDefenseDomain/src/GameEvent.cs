/*
 * Defines an immutable log entry: tick, message, category (default "Info"), optional subject and
 * sequence.
 */
namespace TowerDefense.Domain;

public record GameEvent(long Tick, string Message, string Category = "Info", string? Subject = null, long Sequence = 0);
