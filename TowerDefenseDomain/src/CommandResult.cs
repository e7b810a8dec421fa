/*
 * Defines the immutable outcome of one command: acceptance flag, message and revision number.
 */
namespace TowerDefense.Domain;

public record CommandResult(bool Accepted, string Message, long Revision);
