/*
 * Holds combat frame data per thread: Current is thread-static, so each thread sees its own Frame,
 * and ScopeState holds a reference to a previous Frame.
 */
using System;

namespace TrollCompanion.Gameplay;

internal static class CompanionCombatContext
{
    [ThreadStatic] internal static Frame? Current;

    internal sealed class Frame
    {
        internal Character? Victim;
        internal HitData? Hit;
        internal float ResistancePenetration;
        internal bool BodyResistanceReady;
        internal bool WeakSpot;
        internal bool Applied;
        internal int BlockDepth;
        /// <summary>
        /// Starts at 1, the neutral value for a multiplier.
        /// </summary>
        internal float BossMultiplier = 1f;
    }

    internal sealed class ScopeState
    {
        internal Frame? Previous;
    }
}
