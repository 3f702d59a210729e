/*
 * Turns skill and kill counts into progression values: slot capacity from a milestone table, stars
 * from a growing kill curve, the cumulative kill total for the next star, and the death cooldown.
 * Skill inputs throw on NaN or infinity and are otherwise clamped to 0..100. Both star methods
 * validate through ValidateStarCurve, so they walk the same curve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TrollCompanion.Core
{
    public static class Progression
    {
        /// <summary>
        /// The table is parsed again on every call. With the default, skill 49.9 gives 2, 50 gives
        /// 3 and 100 gives 4, and a blank part such as a trailing comma throws.
        /// </summary>
        public static int Capacity(float bloodMagic, string milestones = "0:2,50:3,100:4")
        {
            float skill = ClampSkill(bloodMagic);
            if (String.IsNullOrWhiteSpace(milestones)) throw new ArgumentException("Capacity milestones must start at 0.", "milestones");
            var parsed = new List<KeyValuePair<float, int>>();
            float lastSkill = -1; int lastCapacity = -1;
            foreach (string part in milestones.Split(','))
            {
                string[] pair = part.Split(':'); float step; int cap;
                // Skills must strictly rise and capacities may not fall, which lets the lookup
                // loop stop at the first milestone above the skill.
                if (pair.Length != 2 || !Single.TryParse(pair[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out step) || !Int32.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cap) || Single.IsNaN(step) || Single.IsInfinity(step) || step < 0 || step > 100 || step <= lastSkill || cap < 0 || cap > 64 || cap < lastCapacity) throw new ArgumentException("Use increasing skill:capacity milestones, starting at 0; skill 0..100 and capacity 0..64.", "milestones");
                parsed.Add(new KeyValuePair<float, int>(step, cap)); lastSkill = step; lastCapacity = cap;
            }
            if (parsed[0].Key != 0) throw new ArgumentException("Capacity milestones must start at 0.", "milestones");
            int capacity = parsed[0].Value;
            foreach (KeyValuePair<float, int> step in parsed)
            {
                if (step.Key > skill) break;
                capacity = step.Value;
            }
            return capacity;
        }

        public static int Stars(long kills, int firstKills, double growth, int maxStars)
        {
            ValidateStarCurve(kills, firstKills, growth, maxStars);
            long remainder = kills;
            double requirement = firstKills;
            int stars = 0;
            while (stars < maxStars)
            {
                // Each star costs the current requirement rounded up, and the requirement then
                // grows by growth. With firstKills 10 and growth 1.5 the costs are 10, 15, 23 and
                // 34, so 30 kills pay 10 and 15, fall 5 short of 23, and give 2 stars.
                double rounded = Math.Ceiling(requirement);
                // Requirements at or above 2^63 don't fit in a long, so that star and every later
                // one count as unreachable.
                if (Double.IsInfinity(rounded) || rounded >= 9223372036854775808.0) break;
                long needed = (long)rounded;
                if (remainder < needed) break;
                remainder -= needed;
                stars++;
                requirement *= growth;
            }
            return stars;
        }

        public static long? NextStarThreshold(long kills, int firstKills, double growth, int maxStars)
        {
            ValidateStarCurve(kills, firstKills, growth, maxStars);
            long total = 0; double requirement = firstKills;
            for (int star = 0; star < maxStars; star++)
            {
                double rounded = Math.Ceiling(requirement);
                if (Double.IsInfinity(rounded) || rounded >= 9223372036854775808.0) return null;
                long needed = (long)rounded;
                if (needed > Int64.MaxValue - total) return null;
                total += needed;
                // Returns the running total, not the kills still missing: on the curve above the
                // totals are 10, 25 and 48, so 30 kills give 48. Null means every allowed star is
                // earned or the total would overflow.
                if (total > kills) return total;
                requirement *= growth;
            }
            return null;
        }

        public static double DeathCooldown(float skill, double start, double minimum)
        {
            float clampedSkill = ClampSkill(skill);
            if (!Finite(start) || !Finite(minimum) || minimum < 0 || start < minimum) throw new ArgumentException("Cooldown values must be finite and start >= minimum >= 0.");
            // Linear from start at skill 0 down to minimum at skill 100: start 600, minimum 60 and
            // skill 50 give 600 - 540 * 0.5 = 330.
            return start + (minimum - start) * (clampedSkill / 100.0);
        }

        private static float ClampSkill(float skill)
        {
            if (Single.IsNaN(skill) || Single.IsInfinity(skill)) throw new ArgumentOutOfRangeException("skill", "Blood magic must be finite.");
            return Math.Max(0f, Math.Min(100f, skill));
        }
        private static bool Finite(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
        private static void ValidateStarCurve(long kills, int firstKills, double growth, int maxStars)
        {
            if (kills < 0) throw new ArgumentOutOfRangeException("kills");
            if (firstKills < 1) throw new ArgumentOutOfRangeException("firstKills");
            // Growth of at least 1 means no star ever costs less than the one before it.
            if (!Finite(growth) || growth < 1) throw new ArgumentOutOfRangeException("growth", "Growth must be finite and at least 1.");
            if (maxStars < 0 || maxStars > 100) throw new ArgumentOutOfRangeException("maxStars", "Star maximum must be 0..100.");
        }
    }
}
