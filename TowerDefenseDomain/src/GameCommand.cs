/*
 * Carries one player order plus the company revision it expects to act on.
 */
namespace TowerDefense.Domain;

public record GameCommand(string Id, long ExpectedRevision, string Type, string? TargetId = null, string? Value = null);
