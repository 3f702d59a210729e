/*
 * Keeps a companion's saved health consistent with its maximum when the health formula or star
 * count changes, and decides which health data to accept. Calculate rescales saved health from the
 * stored maximum onto the new formula, and Apply writes that result and its basis back into a
 * CompanionRecord. Maximum is the shared formula, floored at 1. AcceptsSample filters incoming
 * samples by generation, revision and sequence, and HasValidBasis rechecks a loaded record's basis
 * for RosterData.Validate.
 */
using System;

namespace TrollCompanion.Core
{
    public static class CompanionHealth
    {
        public static CompanionHealthResult Calculate(float health, float oldMax, int oldStars, float newBase, float newPerStar, int newStars)
        {
            if (!Finite(health)) throw new ArgumentOutOfRangeException("health");
            // A stored maximum of 0 with stars -1 marks an unknown legacy basis; then health is
            // only capped at the new maximum, with no rescaling.
            if (!Finite(oldMax) || oldMax < 0f || (oldMax == 0f ? oldStars != -1 : (oldStars < 0 || oldStars > 100))) throw new ArgumentException("Use a positive known maximum and 0..100 stars, or maximum 0 and stars -1 for an unknown legacy basis.");
            float newMax = Maximum(newBase, newPerStar, newStars);
            // The old star count is re-priced with the new formula, so health is rescaled by a
            // formula change, not by gaining stars: with oldMax 100, health 50 and this basis at
            // 200, health becomes 50 / 100 * 200 = 100, then is capped at newMax.
            float oldBasis = oldMax > 0f ? Maximum(newBase, newPerStar, oldStars) : newMax;
            // Negative health comes back as -1; the maximums are computed first so that bad new
            // parameters still throw.
            if (health < 0f) return new CompanionHealthResult(-1f, newMax);
            double scaled = health;
            if (oldMax > 0f)
            {
                scaled = Math.Min(scaled, oldMax);
                if (oldMax != oldBasis) scaled = scaled / oldMax * oldBasis;
            }
            return new CompanionHealthResult((float)Math.Min(scaled, newMax), newMax);
        }

        public static void Apply(CompanionRecord record, float newBase, float newPerStar, int newStars)
        {
            if (record == null) throw new ArgumentNullException("record");
            var result = Calculate(record.Health, record.StoredMaxHealth, record.AppliedStars, newBase, newPerStar, newStars);
            // AppliedStars takes newStars so the next Calculate treats this star count as the old
            // basis.
            record.Health = result.Health; record.StoredMaxHealth = result.MaxHealth; record.AppliedStars = newStars;
            record.AppliedBaseHealth = newBase; record.AppliedHealthPerStar = newPerStar;
        }
        public static float Maximum(float baseHealth, float healthPerStar, int stars)
        {
            if (stars < 0 || stars > 100) throw new ArgumentOutOfRangeException("stars");
            return Math.Max(1f, CombatBalance.StarMultiplier(baseHealth, stars, healthPerStar));
        }
        public static bool AcceptsSample(CompanionRecord record, int generation, long revision, long sampleSequence)
        {
            if (record == null) throw new ArgumentNullException("record");
            if (generation <= 0 || generation != record.Generation || revision < 0 || sampleSequence < 0 || record.AppliedStateRevision < 0 || record.AppliedHealthSequence < 0 || revision < record.AppliedStateRevision) return false;
            // A newer revision is accepted at any sequence, but within one revision only a higher
            // sequence is. With revision 3 and sequence 7 applied, a 3/7 sample fails while 3/8
            // and 4/1 pass; a zero maximum also accepts repeats.
            return revision > record.AppliedStateRevision || sampleSequence > record.AppliedHealthSequence || record.StoredMaxHealth == 0f;
        }

        internal static bool HasValidBasis(CompanionRecord record)
        {
            if (record.AppliedStateRevision < 0 || record.AppliedHealthSequence < 0) return false;
            if (record.StoredMaxHealth == 0f) return record.AppliedStars == -1 && record.AppliedBaseHealth == 0f && record.AppliedHealthPerStar == 0f;
            if (!Finite(record.StoredMaxHealth) || record.StoredMaxHealth < 1f || !Finite(record.AppliedBaseHealth) || record.AppliedBaseHealth <= 0f || !Finite(record.AppliedHealthPerStar) || record.AppliedHealthPerStar < 0f || record.AppliedStars < 0 || record.AppliedStars > 100) return false;
            try
            {
                float expected = Maximum(record.AppliedBaseHealth, record.AppliedHealthPerStar, record.AppliedStars);
                // Exact equality can hold because Apply stores the output of this same Maximum
                // call for the same inputs.
                return record.StoredMaxHealth == expected && record.Health <= expected;
            }
            catch (ArgumentException) { return false; }
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
