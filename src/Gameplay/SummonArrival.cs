/*
 * Prepares a copy of a native SpawnAbility's arrival visuals once, and then plays them at summon
 * points. Configure reads and validates the timing fields and logs the effect lists. It then runs
 * an EffectGraph that first inspects every prefab reachable through effect lists, then clones each
 * one through Jotunn's PrefabManager with colliders disabled and Aoe damage zeroed, and finally
 * registers the clones. Only after registration does it publish the cloned lists and the impact
 * prefab and set Ready. On any failure, unregistered clones are destroyed and the static state is
 * left as it was. PlayPre and PlayImpact throw until Ready is set. The Harmony prefix makes
 * Aoe.OnHit return false for any object under a CompanionArrivalEffect marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using TrollCompanion.Runtime;
using UnityEngine;

namespace TrollCompanion.Gameplay
{
	/// <summary>
	/// Copies the native Trollstaff arrival presentation onto the companion while allowing this mod to use its own delay.
	/// The original defensive burst cannot impair the companion, so every instantiated native Aoe is made harmless.
	/// </summary>
	public static class SummonArrival
	{
		/// <summary>
		/// MemberwiseClone is protected, so it is reached through reflection to make shallow copies
		/// of EffectData entries.
		/// </summary>
		static readonly MethodInfo CopyObject = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
		/// <summary>
		/// These start empty and are replaced only by a fully successful Configure.
		/// </summary>
		static EffectList preEffects = new EffectList();
		static EffectList spawnEffects = new EffectList();
		static GameObject impactPrefab;

		public static bool Ready { get; private set; }
		public static float InitialDelay { get; private set; }
		public static float PreDelay { get; private set; }
		public static float GroundOffset { get; private set; }
		public static bool WakeUpAnimation { get; private set; }
		public static float TotalDelay => InitialDelay + PreDelay;

		public static void Configure(SpawnAbility native)
		{
			// Only the first successful call takes effect; later calls return at once, even with a
			// different SpawnAbility.
			if (Ready)
				return;
			if (!native)
				throw new ArgumentNullException(nameof(native));

			// Delay rejects NaN and infinity and raises negative values to zero.
			InitialDelay = Delay(native.m_initialSpawnDelay, nameof(SpawnAbility.m_initialSpawnDelay));
			PreDelay = Delay(native.m_preSpawnDelay, nameof(SpawnAbility.m_preSpawnDelay));
			GroundOffset = native.m_spawnGroundOffset;
			WakeUpAnimation = native.m_wakeUpAnimation;
			// Each delay is finite on its own, but their sum can still overflow to infinity, so
			// the total is checked again here.
			if (!Finite(GroundOffset) || !Finite(TotalDelay))
				throw new InvalidOperationException("The native Trollstaff arrival contains an invalid timing or ground value.");
			RuntimeBridge.Log.LogInfo($"Native arrival: {native.gameObject.name}; initialDelay={Number(InitialDelay)}; preDelay={Number(PreDelay)}; spawnDelay={Number(native.m_spawnDelay)}; groundOffset={Number(GroundOffset)}; wakeup={WakeUpAnimation}; target={native.m_targetType}; spawnRadius={Number(native.m_spawnRadius)}");
			LogEffects("preSpawn", native.m_preSpawnEffects);
			LogEffects("spawn", native.m_spawnEffects);
			// A missing preSpawn list only logs a warning. Configure fails only when there is also
			// no enabled spawn effect, no Aoe prefab and no wake-up animation.
			if (!HasEnabledEffect(native.m_preSpawnEffects))
			{
				RuntimeBridge.Log.LogWarning("The native Trollstaff arrival has no enabled preSpawn effects; preserving its empty list.");
				if (!HasEnabledEffect(native.m_spawnEffects) && !native.m_aoePrefab && !WakeUpAnimation)
					throw new InvalidOperationException("The native Trollstaff arrival has no verifiable visual effects or wake-up animation.");
			}

			// The graph is local, so a throw anywhere below leaves the published static fields
			// untouched.
			EffectGraph graph = new EffectGraph();
			try
			{
				graph.Inspect(native);
				EffectList pre = graph.CloneList(native.m_preSpawnEffects, "preSpawn");
				EffectList spawn = graph.CloneList(native.m_spawnEffects, "spawn");
				// Because clones are shared through the graph, a prefab that appears both in an
				// effect list and as the Aoe prefab is cloned only once.
				GameObject impact = native.m_aoePrefab ? graph.ClonePrefab(native.m_aoePrefab, "impact") : null;
				graph.Register();
				// Ready is assigned last, so whenever it is true, all three fields hold verified
				// clones.
				preEffects = pre;
				spawnEffects = spawn;
				impactPrefab = impact;
				Ready = true;
				RuntimeBridge.Log.LogInfo($"Native arrival verified: {graph.Count} isolated effect prefabs; total time until impact={Number(TotalDelay)} s.");
			}
			catch
			{
				// The original exception is rethrown after cleanup. Clones that Register already
				// added are not destroyed.
				graph.DiscardUnregistered();
				throw;
			}
		}

		public static void PlayPre(Vector3 point)
		{
			RequireReady();
			preEffects.Create(point, Quaternion.identity);
		}

		public static void PlayImpact(Vector3 point, Character spawned)
		{
			RequireReady();
			// This is null when the native ability had no Aoe prefab; in that case only the spawn
			// effects play.
			if (impactPrefab)
			{
				GameObject instance = UnityEngine.Object.Instantiate(impactPrefab, point, Quaternion.identity);
				Aoe aoe = instance.GetComponent<Aoe>();
				// The spawned character becomes the Aoe's owner. The clone's damage was already
				// zeroed, and the Harmony prefix also blocks its hits.
				if (aoe)
					aoe.Setup(spawned, Vector3.zero, -1f, null, null, null);
			}

			spawnEffects.Create(point, Quaternion.identity);
		}

		static void RequireReady()
		{
			if (!Ready)
				throw new InvalidOperationException("The native Trollstaff arrival has not been verified.");
		}

		/// <summary>
		/// Unity's bool conversion also treats a destroyed prefab as absent.
		/// </summary>
		static bool HasEnabledEffect(EffectList effects) => effects?.m_effectPrefabs != null
			&& effects.m_effectPrefabs.Any(effect => effect != null && effect.m_enabled && effect.m_prefab);

		static void LogEffects(string context, EffectList effects)
		{
			// Prints "none" for a missing list and "null" for each null entry, so gaps stay
			// visible in the log.
			string entries = effects?.m_effectPrefabs == null
				? "none"
				: string.Join(", ", effects.m_effectPrefabs.Select(effect => effect == null
					? "null"
					: $"{(effect.m_prefab ? effect.m_prefab.name : "null")}(enabled={effect.m_enabled}, variant={effect.m_variant})"));
			RuntimeBridge.Log.LogInfo($"Arrival effects {context}: {entries}");
		}

		static float Delay(float value, string field)
		{
			if (!Finite(value))
				throw new InvalidOperationException($"Invalid native arrival delay: {field}");
			return Math.Max(0f, value);
		}

		static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
		/// <summary>
		/// Uses invariant culture with up to three decimals, so 1.23456 logs as "1.235" and 2 logs
		/// as "2", whatever the locale.
		/// </summary>
		static string Number(float value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

		sealed class EffectGraph
		{
			/// <summary>
			/// These are type names matched by simple name. ValidateComponent accepts them only
			/// when the type comes from the same assembly as Aoe.
			/// </summary>
			static readonly HashSet<string> VisualScripts = new HashSet<string>(StringComparer.Ordinal)
			{
				"ZNetView", "ZSyncTransform", "ZSyncAnimation", "TimedDestruction", "ZSFX", "CamShaker",
				"EffectFade", "EmitterRotation", "LightFlicker", "MaterialFader", "ObjectFlicker",
				"ParticleDecal", "ParticleIntensityScaler", "Billboard", "LightLod", "LodFadeInOut",
				"StaticRotation", "GlobalWind"
			};

			/// <summary>
			/// Maps each source prefab's instance ID to its clone. This deduplicates shared prefabs
			/// and supplies Count.
			/// </summary>
			readonly Dictionary<int, GameObject> copies = new Dictionary<int, GameObject>();
			/// <summary>
			/// Two sources with the same name would produce the same clone name, so a duplicate
			/// throws.
			/// </summary>
			readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
			/// <summary>
			/// Records which clones reached PrefabManager, so that DiscardUnregistered spares them.
			/// </summary>
			readonly HashSet<GameObject> registered = new HashSet<GameObject>();

			public int Count => copies.Count;

			/// <summary>
			/// Walks breadth-first through the effect lists and collects every validation problem
			/// instead of stopping at the first one. It throws once at the end with all issues
			/// sorted, so the message is deterministic.
			/// </summary>
			public void Inspect(SpawnAbility native)
			{
				var pending = new Queue<KeyValuePair<string, GameObject>>();
				var inspected = new HashSet<int>();
				var issues = new HashSet<string>(StringComparer.Ordinal);
				Enqueue(native.m_preSpawnEffects, "preSpawn", pending);
				Enqueue(native.m_spawnEffects, "spawn", pending);
				RuntimeBridge.Log.LogInfo($"Arrival effect impact: {(native.m_aoePrefab ? native.m_aoePrefab.name : "none")}");
				if (native.m_aoePrefab)
					pending.Enqueue(new KeyValuePair<string, GameObject>("impact", native.m_aoePrefab));

				while (pending.Count > 0)
				{
					KeyValuePair<string, GameObject> item = pending.Dequeue();
					GameObject prefab = item.Value;
					// Tracking by instance ID skips repeated prefabs and stops cycles between
					// effect lists.
					if (!inspected.Add(prefab.GetInstanceID()))
						continue;
					// The count is checked after adding, so at most 128 distinct prefabs are
					// inspected.
					if (inspected.Count > 128)
					{
						issues.Add("The arrival effect chain is unexpectedly large; inspection stopped after 128 prefabs.");
						break;
					}

					// Passing true also includes components on inactive children.
					Component[] components = prefab.GetComponentsInChildren<Component>(true);
					RuntimeBridge.Log.LogInfo($"Arrival asset {item.Key}: {prefab.name} [{string.Join(", ", components.Select(component => component ? component.GetType().FullName : "<missing script>").Distinct())}]");
					foreach (Component component in components)
					{
						try
						{
							ValidateComponent(component, prefab.name);
						}
						catch (InvalidOperationException exception)
						{
							issues.Add(exception.Message);
						}
						// A missing script has already been recorded as an issue; it has no fields
						// to search.
						if (!component)
							continue;
						foreach (FieldInfo field in EffectFields(component))
						{
							EffectList effects = (EffectList)field.GetValue(component);
							string context = $"{prefab.name}.{field.Name}";
							LogEffects(context, effects);
							// Hit and chain effects of an Aoe are not followed; they are cleared on the harmless clone.
							bool gameplayChild = component is Aoe && (field.Name == nameof(Aoe.m_hitEffects) || field.Name == nameof(Aoe.m_chainEffects));
							if (!gameplayChild)
								Enqueue(effects, context, pending);
						}
					}
				}

				if (issues.Count > 0)
				{
					foreach (string issue in issues.OrderBy(value => value, StringComparer.Ordinal))
						RuntimeBridge.Log.LogWarning($"Arrival inspection: {issue}");
					throw new InvalidOperationException($"Native arrival unavailable: {string.Join(" | ", issues.OrderBy(value => value, StringComparer.Ordinal))}");
				}
			}

			/// <summary>
			/// Returns new lists whose enabled entries point to clones. Disabled entries or entries
			/// with a dead prefab are kept, but disabled with a null prefab. Null entries are
			/// dropped, so the result can be shorter than the source.
			/// </summary>
			public EffectList CloneList(EffectList source, string context)
			{
				if (source?.m_effectPrefabs == null)
					return new EffectList();
				List<EffectList.EffectData> result = new List<EffectList.EffectData>();
				foreach (EffectList.EffectData data in source.m_effectPrefabs)
				{
					if (data == null)
						continue;
					// The shallow copy keeps the entry's other settings without changing the
					// native EffectData.
					var copy = (EffectList.EffectData)CopyObject.Invoke(data, null);
					if (data.m_enabled && data.m_prefab)
						copy.m_prefab = ClonePrefab(data.m_prefab, context);
					else
					{
						copy.m_enabled = false;
						copy.m_prefab = null;
					}
					result.Add(copy);
				}
				return new EffectList { m_effectPrefabs = result.ToArray() };
			}

			public GameObject ClonePrefab(GameObject source, string context)
			{
				// Returning the existing clone handles both shared prefabs and cycles: the clone
				// is stored below before its nested lists are cloned.
				if (copies.TryGetValue(source.GetInstanceID(), out GameObject existing))
					return existing;
				if (copies.Count >= 128)
					throw new InvalidOperationException("The arrival effect chain is unexpectedly large.");
				string name = "TrollCompanion_Arrival_" + source.name;
				if (!names.Add(name))
					throw new InvalidOperationException($"The arrival effect name is not unique: {source.name}");

				// ValidateComponent is the allow-list and runs before Jotunn's cloner: every component must be
				// an Aoe, an allow-listed visual/presentation script, or a Unity engine component.
				foreach (Component component in source.GetComponentsInChildren<Component>(true))
					ValidateComponent(component, source.name);

				GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
				if (!clone)
					throw new InvalidOperationException($"The arrival effect could not be cloned: {source.name}");
				copies.Add(source.GetInstanceID(), clone);
				clone.AddComponent<CompanionArrivalEffect>();
				// For an Aoe, MakeHarmless replaces the hit and chain lists before the field loop
				// runs, so those lists clone to empty.
				foreach (Component component in clone.GetComponentsInChildren<Component>(true))
				{
					if (component is Collider collider)
						collider.enabled = false;
					if (component is Aoe aoe)
						MakeHarmless(aoe);
					foreach (FieldInfo field in EffectFields(component))
					{
						var effects = (EffectList)field.GetValue(component);
						// After this, the clone's effect lists refer only to other clones, never
						// to native prefabs.
						field.SetValue(component, CloneList(effects, $"{source.name}.{field.Name}"));
					}
				}
				clone.SetActive(true);
				return clone;
			}

			/// <summary>
			/// Yields EffectList fields that Unity would serialize: public or marked
			/// [SerializeField], not readonly. It walks base types up to MonoBehaviour, or to the
			/// root for other components.
			/// </summary>
			static IEnumerable<FieldInfo> EffectFields(Component component)
			{
				for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
				{
					foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
						if (field.FieldType == typeof(EffectList) && !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField), true)))
							yield return field;
				}
			}

			/// <summary>
			/// Example: a ParticleSystem passes through the UnityEngine namespace rule. A "ZSFX"
			/// MonoBehaviour from any assembly other than Aoe's is rejected.
			/// </summary>
			static void ValidateComponent(Component component, string prefab)
			{
				if (!component)
					throw new InvalidOperationException($"Missing script in arrival effect: {prefab}");
				if (component is Aoe)
					return;
				Type type = component.GetType();
				if (component is MonoBehaviour)
				{
					if (type.Assembly == typeof(Aoe).Assembly && VisualScripts.Contains(type.Name))
						return;
					throw new InvalidOperationException($"The arrival effect contains an unverified gameplay script: {prefab} / {type.FullName}");
				}
				if (type.Namespace != null && type.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal))
					return;
				throw new InvalidOperationException($"Unverified component in arrival effect: {prefab} / {type.FullName}");
			}

			/// <summary>
			/// Non-finite timings throw before anything is changed. The remaining timing fields are
			/// only logged and kept.
			/// </summary>
			static void MakeHarmless(Aoe aoe)
			{
				RuntimeBridge.Log.LogInfo($"Arrival AoE {aoe.gameObject.name}: activationDelay={Number(aoe.m_activationDelay)}; ttl={Number(aoe.m_ttl)}; ttlMax={Number(aoe.m_ttlMax)}; hitInterval={Number(aoe.m_hitInterval)}; hitAfterTtl={aoe.m_hitAfterTtl}; useTriggers={aoe.m_useTriggers}");
				if (!Finite(aoe.m_activationDelay) || !Finite(aoe.m_ttl) || !Finite(aoe.m_ttlMax) || !Finite(aoe.m_hitInterval))
					throw new InvalidOperationException($"Invalid timing values in native impact effect: {aoe.gameObject.name}");
				aoe.m_useAttackSettings = false;
				aoe.m_damage = default;
				aoe.m_damagePerLevel = default;
				aoe.m_damageSelf = 0;
				aoe.m_attackForce = 0;
				aoe.m_knockBackForce = 0;
				aoe.m_hitNoise = 0;
				aoe.m_groundLavaValue = 0;
				aoe.m_statusEffect = aoe.m_statusEffectIfBoss = aoe.m_statusEffectIfPlayer = "";
				aoe.m_hitOwner = aoe.m_hitParent = aoe.m_hitSame = false;
				aoe.m_hitFriendly = aoe.m_hitEnemy = false;
				aoe.m_hitCharacters = aoe.m_hitProps = aoe.m_hitTerrain = false;
				aoe.m_launchCharacters = false;
				aoe.m_launchForceMinMax = Vector2.zero;
				aoe.m_launchForceUpFactor = 0;
				aoe.m_canRaiseSkill = false;
				aoe.m_skill = Skills.SkillType.None;
				aoe.m_spawnOnHitTerrain = null;
				aoe.m_chainObj = null;
				aoe.m_chainStartChance = aoe.m_chainChancePerTarget = 0;
				aoe.m_chainMinTargets = aoe.m_chainMaxTargets = 0;
				aoe.m_chainEffects = new EffectList();
				aoe.m_hitEffects = new EffectList();
			}

			/// <summary>
			/// Only enabled entries with a live prefab are followed, which matches what CloneList
			/// actually clones.
			/// </summary>
			static void Enqueue(EffectList effects, string context, Queue<KeyValuePair<string, GameObject>> pending)
			{
				if (effects?.m_effectPrefabs == null)
					return;
				foreach (EffectList.EffectData data in effects.m_effectPrefabs)
					if (data != null && data.m_enabled && data.m_prefab)
						pending.Enqueue(new KeyValuePair<string, GameObject>(context, data.m_prefab));
			}

			public void Register()
			{
				foreach (GameObject prefab in copies.Values)
				{
					PrefabManager.Instance.AddPrefab(prefab);
					// The lookup by name must return this exact object. Otherwise a different
					// prefab already holds the name, and registration fails.
					if (PrefabManager.Instance.GetPrefab(prefab.name) != prefab)
						throw new InvalidOperationException($"The arrival effect could not be registered: {prefab.name}");
					registered.Add(prefab);
				}
			}

			/// <summary>
			/// DestroyImmediate is used so that failed clones do not outlive the exception.
			/// </summary>
			public void DiscardUnregistered()
			{
				foreach (GameObject prefab in copies.Values)
					if (prefab && !registered.Contains(prefab))
						UnityEngine.Object.DestroyImmediate(prefab);
			}
		}
	}

	/// <summary>Marks cloned native arrival presentation objects so their defensive AoE is inert.</summary>
	public sealed class CompanionArrivalEffect : MonoBehaviour
	{
	}

	// Ignore only hits from a clone marked above; vanilla prefabs without a companion parent keep their original behavior.
	[HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit), new Type[] { typeof(Collider), typeof(Vector3) })]
	static class CompanionArrivalHitPatch
	{
		// Returning false skips the original OnHit and reports that no hit happened.
		static bool Prefix(Aoe __instance, ref bool __result)
		{
			if (!__instance.GetComponentInParent<CompanionArrivalEffect>())
				return true;
			__result = false;
			return false;
		}
	}
}
