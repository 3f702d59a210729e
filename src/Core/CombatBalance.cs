/*
 * Validates and computes companion combat numbers with plain float arithmetic and no shared state.
 * Every check rejects NaN, infinity or out-of-range input by throwing ArgumentOutOfRangeException
 * rather than clamping it. Both calculations work in double so overflow is caught before the cast
 * back to float. CompanionHealthResult is a read-only pair of current and maximum health.
 */
using System;

namespace TrollCompanion.Core
{
	/// <summary>
	/// Pure numeric helpers for configurable companion combat.
	/// </summary>
	public static class CombatBalance
	{
		public const float DefaultHealthMultiplier = 2f;
		public const float DefaultDamageMultiplier = 2f;
		/// <summary>
		/// Both defaults lie inside what Validate accepts: penetration 0.75 is within zero to one,
		/// and the boss multiplier 0.5 is within zero to 1000000.
		/// </summary>
		public const float DefaultResistancePenetration = 0.75f;
		public const float DefaultBossDamageMultiplier = 0.5f;

		/// <summary>
		/// Rejects impossible effectiveness values before they can make a companion invulnerable or self-damaging.
		/// </summary>
		public static void Validate(float resistancePenetration, float bossDamageMultiplier)
		{
			ValidatePenetration(resistancePenetration, nameof(resistancePenetration));
			if (!Finite(bossDamageMultiplier) || bossDamageMultiplier < 0 || bossDamageMultiplier > 1000000)
				throw new ArgumentOutOfRangeException(nameof(bossDamageMultiplier), "The boss damage multiplier must be finite and between zero and 1000000.");
		}

		/// <summary>
		/// Applies a bounded per-star damage or health multiplier.
		/// </summary>
		public static float StarMultiplier(float baseMultiplier, int stars, float additionalPerStar)
		{
			if (!Finite(baseMultiplier) || baseMultiplier <= 0)
				throw new ArgumentOutOfRangeException(nameof(baseMultiplier), "The base multiplier must be positive and finite.");
			if (stars < 0)
				throw new ArgumentOutOfRangeException(nameof(stars), "Stars cannot be negative.");
			if (!Finite(additionalPerStar) || additionalPerStar < 0)
				throw new ArgumentOutOfRangeException(nameof(additionalPerStar), "The extra multiplier per star must be nonnegative and finite.");
			// Example: base 2 with 2 stars at 0.5 per star gives 2 × (1 + 1) = 4. Zero stars
			// returns the base unchanged.
			double result = baseMultiplier * (1d + stars * (double)additionalPerStar);
			if (result > float.MaxValue)
				throw new ArgumentOutOfRangeException(nameof(baseMultiplier), "The combined star multiplier exceeds the supported range.");
			return (float)result;
		}

		/// <summary>
		/// Counteracts only native coefficients between zero and one before Valheim applies its flat reduction.
		/// </summary>
		public static float CompensateResistance(float nativeCoefficient, float penetration)
		{
			if (!Finite(nativeCoefficient))
				throw new ArgumentOutOfRangeException(nameof(nativeCoefficient), "The native coefficient must be finite.");
			ValidatePenetration(penetration, nameof(penetration));
			// These cases return the neutral factor 1, which also guarantees that the division
			// below never divides by zero or a negative number.
			if (nativeCoefficient <= 0 || nativeCoefficient >= 1 || penetration == 0)
				return 1;
			// Moves the effective coefficient that fraction of the way toward 1. For example,
			// coefficient 0.5 with penetration 0.75 gives (0.5 + 0.375) / 0.5 = 1.75, and 0.5 ×
			// 1.75 = 0.875.
			double compensated = (nativeCoefficient + (1d - nativeCoefficient) * penetration) / nativeCoefficient;
			// Only tiny coefficients get here; for example, 1e-40 with penetration 1 gives about
			// 1e40, which is above float.MaxValue.
			if (compensated > float.MaxValue)
				throw new ArgumentOutOfRangeException(nameof(nativeCoefficient), "Resistance compensation exceeds the supported range.");
			return (float)compensated;
		}

		static void ValidatePenetration(float value, string parameter)
		{
			if (!Finite(value) || value < 0 || value > 1)
				throw new ArgumentOutOfRangeException(parameter, "Penetration must be finite and between zero and one.");
		}

		static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
	}

	/// <summary>
	/// Immutable health values of a companion.
	/// </summary>
	public readonly struct CompanionHealthResult
	{
		public CompanionHealthResult(float health, float maxHealth)
		{
			Health = health;
			MaxHealth = maxHealth;
		}

		public float Health { get; }
		public float MaxHealth { get; }
	}
}
