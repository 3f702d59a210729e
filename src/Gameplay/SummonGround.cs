/*
 * Finds a standing point for a summoned troll by raycasting down onto ground layers. The found
 * point must be within command range, outdoors, above water, not too steep and clear of blockers.
 * TryFind tries the requested point and then 16 ring points with a 2.5 m height tolerance.
 * TryExact tries only the requested point, with 0.5 m. Both return hit.point, not the raised
 * standing point, and report a reason on failure.
 */
using UnityEngine;
using TrollCompanion.Runtime;

namespace TrollCompanion.Gameplay
{
	/// <summary>Finds a physically usable, clear summon point for a newly spawned companion.</summary>
	public static class SummonGround
	{
		const float MaximumSearchHeightDifference = 2.5f;
		const float MaximumArrivalHeightDifference = 0.5f;
		/// <summary>
		/// This raised point is used only for the water and clearance checks.
		/// </summary>
		const float StandingOffset = 0.1f;
		/// <summary>
		/// Approximately 1/√2, so the diagonal directions also have unit length.
		/// </summary>
		const float Diagonal = 0.7071067f;
		/// <summary>
		/// Starts at +z and turns toward +x, every 45 degrees.
		/// </summary>
		static readonly Vector3[] Directions =
		{
			new Vector3(0, 0, 1), new Vector3(Diagonal, 0, Diagonal), new Vector3(1, 0, 0), new Vector3(Diagonal, 0, -Diagonal),
			new Vector3(0, 0, -1), new Vector3(-Diagonal, 0, -Diagonal), new Vector3(-1, 0, 0), new Vector3(-Diagonal, 0, Diagonal)
		};

		/// <summary>Returns ground for the requested point or the first clear point within the nearest 3 m.</summary>
		public static bool TryFind(Vector3 requested, Vector3 ownerPosition, out Vector3 ground, out string reason)
		{
			ground = default;
			if (!ValidatePosition(requested, ownerPosition, out reason))
				return false;

			// The central point's failure reason is kept for the final message; the ring failures
			// are discarded.
			if (TryCandidate(requested, ownerPosition, MaximumSearchHeightDifference, out ground, out string centralCause))
			{
				reason = "";
				return true;
			}

			// Search two rings of eight points around the requested point.
			for (int ring = 1; ring <= 2; ring++)
			{
				// Ring 1 is 1.5 m out and ring 2 is 3 m out. Ring points still pass the
				// owner-range check inside TryCandidate.
				float distance = ring * 1.5f;
				foreach (Vector3 direction in Directions)
				{
					if (TryCandidate(requested + direction * distance, ownerPosition, MaximumSearchHeightDifference, out ground, out string cause))
					{
						reason = "";
						return true;
					}
				}
			}

			ground = default;
			reason = "No clear summon location within 3 m. " + centralCause;
			return false;
		}

		/// <summary>Returns ground only for the exact requested point.</summary>
		public static bool TryExact(Vector3 requested, Vector3 ownerPosition, out Vector3 ground, out string reason)
		{
			return TryCandidate(requested, ownerPosition, MaximumArrivalHeightDifference, out ground, out reason);
		}

		static bool TryCandidate(Vector3 requested, Vector3 ownerPosition, float maximumHeightDifference, out Vector3 ground, out string reason)
		{
			ground = default;
			if (!ValidatePosition(requested, ownerPosition, out reason))
				return false;

			// An unknown layer name makes the mask 0, which would silently raycast nothing.
			int groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
			// The ray starts 8 m above the target and is 24 m long, so it finds ground from 8 m
			// above to 16 m below. Trigger colliders are ignored.
			if (groundMask == 0 || !Physics.Raycast(requested + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 24f, groundMask, QueryTriggerInteraction.Ignore))
			{
				reason = "No solid ground found at the target.";
				return false;
			}
			if (!Finite(hit.point) || !Finite(hit.normal))
			{
				reason = "Invalid ground data at the target.";
				return false;
			}
			// Example: requested y = 10 and hit y = 12 gives a 2 m difference. This passes
			// TryFind's 2.5 m limit but fails TryExact's 0.5 m.
			if (Mathf.Abs(hit.point.y - requested.y) > maximumHeightDifference)
			{
				reason = "The ground is at a different height from the target point.";
				return false;
			}
			// A normal with y below 0.65 means a slope steeper than about 49.5 degrees.
			if (hit.normal.y < 0.65f)
			{
				reason = "The ground at the target is too steep.";
				return false;
			}
			// The hit point can differ from the requested point, so range and interior checks run
			// again on it.
			if (!ValidatePosition(hit.point, ownerPosition, out reason))
				return false;

			Vector3 standing = hit.point + Vector3.up * StandingOffset;
			// The water check is skipped when there is no ZoneSystem instance.
			if (ZoneSystem.instance && standing.y < ZoneSystem.instance.m_waterLevel + 0.2f)
			{
				reason = "The summon location is in water or too close to the water surface.";
				return false;
			}
			int blockerMask = LayerMask.GetMask("Default", "static_solid", "piece", "character", "character_net", "character_ghost");
			if (blockerMask == 0)
			{
				reason = "The available space cannot be checked yet.";
				return false;
			}
			// With radius 1.25, the capsule covers from 0.35 m to 6.25 m above the standing point,
			// so low ground clutter under 0.35 m does not block.
			if (Physics.CheckCapsule(standing + Vector3.up * 1.6f, standing + Vector3.up * 5f, 1.25f, blockerMask, QueryTriggerInteraction.Ignore))
			{
				reason = "There is not enough clear space for a troll at the target.";
				return false;
			}

			ground = hit.point;
			reason = "";
			return true;
		}

		static bool ValidatePosition(Vector3 requested, Vector3 ownerPosition, out string reason)
		{
			reason = "";
			if (!Finite(requested) || !Finite(ownerPosition))
			{
				reason = "Invalid summon target point.";
				return false;
			}
			if (Character.InInterior(requested) || Character.InInterior(ownerPosition))
			{
				reason = "Trolls cannot be summoned indoors.";
				return false;
			}
			// A non-finite or non-positive command range rejects every target.
			float range = RuntimeBridge.Rules.CommandRange;
			if (!Finite(range) || range <= 0 || Vector3.Distance(ownerPosition, requested) > range)
			{
				reason = "The summon target is out of range.";
				return false;
			}
			return true;
		}

		static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
		static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
	}
}
