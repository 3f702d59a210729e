/*
 * Defines the four companion order values, starting with Follow.
 */
namespace TrollCompanion.Gameplay;

public enum CompanionOrder
{
    Follow,
    AttackMove,
    FocusTarget,
    Hold
}
