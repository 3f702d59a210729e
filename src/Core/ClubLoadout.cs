using System;
using System.Collections.Generic;
using System.Linq;

namespace TrollCompanion.Core
{
	/// <summary>
	/// Selects native melee-club variants and their matching native attack animation.
	/// </summary>
	public static class ClubLoadout
	{
		/// <summary>
		/// Keeps only melee clubs, removes items whose native attack launches a projectile, and sorts by name.
		/// </summary>
		public static IReadOnlyList<T> Select<T>(IEnumerable<T> equipment, Func<T, string> name, Func<T, string> animation, Func<T, bool> hasProjectile)
		{
			// Matching by name is a case-insensitive substring, so any name containing "log" or
			// "club" qualifies; ordinal sorting makes the order deterministic.
			T[] clubs = equipment.Distinct()
				.Where(item => (name(item).IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0
					|| name(item).IndexOf("club", StringComparison.OrdinalIgnoreCase) >= 0)
					&& !string.IsNullOrWhiteSpace(animation(item))
					&& !hasProjectile(item))
				.OrderBy(name, StringComparer.Ordinal)
				.ToArray();
			if (clubs.Length == 0)
				throw new InvalidOperationException("No native melee club with a valid attack animation was verified.");
			return clubs;
		}

		/// <summary>
		/// Returns the native troll attack whose animation exactly matches the selected club.
		/// </summary>
		public static T MatchBaseline<T>(T attack, IEnumerable<T> forestAttacks, Func<T, string> animation)
		{
			string target = animation(attack);
			T[] matches = forestAttacks.Where(candidate => string.Equals(animation(candidate), target, StringComparison.Ordinal)).ToArray();
			// Zero matches or several matches both fail, since an ambiguous baseline cannot be
			// chosen.
			if (string.IsNullOrWhiteSpace(target) || matches.Length != 1)
				throw new InvalidOperationException($"Club animation '{target}' has {matches.Length} matching forest-troll attacks; exactly one match is required.");
			return matches[0];
		}
	}
}
