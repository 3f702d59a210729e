/*
 * Finds the game's troll staff and troll creatures once vanilla prefabs exist, checks that the
 * staff's projectile chain really spawns a troll, and builds tamed, player-faction companion
 * clones from them. Initialize hooks InspectAndRegister to Jotunn's OnVanillaPrefabsAvailable
 * event. That handler collects staff candidates and walks each projectile's spawn graph with
 * InspectSpawnGraph. It then registers a Forest variant and, when the staff's graph holds exactly
 * one other troll, an Ashlands variant, before configuring arrival effects and an empty dispatcher
 * prefab. Ready becomes true only at the end of that sequence, and each variant's clubs are cloned
 * with damage and effects taken from a matched forest troll club.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using TrollCompanion.Core;
using TrollCompanion.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrollCompanion.Gameplay
{
    public static class PrefabCatalog
    {
        /// <summary>
        /// Verified companion prefabs keyed by variant name ("Forest" or "Ashlands"); lookups
        /// ignore case, so "forest" finds the Forest entry.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Companions =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names of every staff candidate whose skill is BloodMagic, compared case-sensitively by
        /// IsStaff.
        /// </summary>
        private static readonly HashSet<string> RecognizedStaffNames =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Handle to object.MemberwiseClone, used to make a shallow copy of a club's SharedData so
        /// edits land on the clone instead of the native item.
        /// </summary>
        private static readonly MethodInfo CopyObjectMethod =
            typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Guards Initialize and Shutdown so the handler is attached at most once at a time.
        /// </summary>
        private static bool subscribed;
        /// <summary>
        /// Text returned by CanUseVariant while not Ready; InspectAndRegister rewrites it as it
        /// enters later stages, so a failure reports the stage that was running.
        /// </summary>
        private static string unavailableReason =
            "Troll prefabs are not verified yet. See LogOutput.log.";

        public static bool Ready { get; private set; }
        public static ItemDrop Staff { get; private set; }
        /// <summary>
        /// Health of the vanilla forest troll, given to every variant clone and its CompanionAgent
        /// so all variants share one HP value.
        /// </summary>
        public static float ForestBaseHealth { get; private set; }
        /// <summary>
        /// Empty prefab carrying only a Transform and CompanionSummonProjectile, created near the
        /// end of InspectAndRegister.
        /// </summary>
        internal static GameObject SummonDispatcher { get; private set; }

        /// <summary>
        /// A second call before Shutdown returns without adding the handler again.
        /// </summary>
        public static void Initialize()
        {
            if (subscribed)
            {
                return;
            }

            subscribed = true;
            PrefabManager.OnVanillaPrefabsAvailable += InspectAndRegister;
        }

        /// <summary>
        /// Only detaches the handler; Ready, Staff, SummonDispatcher and registered companions keep
        /// their values.
        /// </summary>
        public static void Shutdown()
        {
            if (!subscribed)
            {
                return;
            }

            PrefabManager.OnVanillaPrefabsAvailable -= InspectAndRegister;
            subscribed = false;
        }

        /// <summary>
        /// Returns null for an unknown variant; the case-insensitive dictionary makes "ASHLANDS"
        /// match the Ashlands entry.
        /// </summary>
        public static GameObject GetCompanionPrefab(string variant)
        {
            return Companions.TryGetValue(variant, out GameObject prefab) ? prefab : null;
        }

        /// <summary>
        /// Global readiness is checked first, so a failed inspection reports its stage message
        /// rather than a per-variant one; on success the reason is an empty string.
        /// </summary>
        public static bool CanUseVariant(string variant, out string reason)
        {
            if (!Ready)
            {
                reason = unavailableReason;
                return false;
            }

            if (GetCompanionPrefab(variant) == null)
            {
                reason = $"Troll variant {variant} is not verified. See LogOutput.log.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Matches on the exact name of the item's drop prefab against the recorded BloodMagic
        /// staff names.
        /// </summary>
        public static bool IsStaff(ItemDrop.ItemData item)
        {
            return item != null &&
                item.m_dropPrefab != null &&
                RecognizedStaffNames.Contains(item.m_dropPrefab.name);
        }

        /// <summary>
        /// Runs each time vanilla prefabs become available, but returns at once after a successful
        /// run. The steps are ordered so that Staff and ForestBaseHealth exist before the variants
        /// that use them, and Ready is set last.
        /// </summary>
        private static void InspectAndRegister()
        {
            if (Ready)
            {
                return;
            }

            // Reset so that a rerun after an earlier failure starts with the first stage's
            // message.
            unavailableReason = "Troll prefabs are not verified yet. See LogOutput.log.";
            try
            {
                PrefabManager catalog = PrefabManager.Instance;
                var staffs = new List<ItemDrop>();
                // Known staff names are tried first. The Resources scan then adds loaded ItemDrops
                // whose names contain "troll" together with "staff" or "stav", in any case,
                // skipping "(Clone)" instances. Overlap between both sources is removed by
                // Distinct below.
                foreach (string name in new[] { "StaffTroll", "Trollstav", "TrollStaff" })
                {
                    GameObject candidate = catalog.GetPrefab(name);
                    ItemDrop component = candidate != null ? candidate.GetComponent<ItemDrop>() : null;
                    if (component != null)
                    {
                        staffs.Add(component);
                    }
                }
                staffs.AddRange(Resources.FindObjectsOfTypeAll<ItemDrop>().Where(item =>
                    Contains(item.name, "troll") && !item.name.EndsWith("(Clone)", StringComparison.Ordinal) &&
                    (Contains(item.name, "staff") || Contains(item.name, "stav"))));

                var compatible = new List<KeyValuePair<ItemDrop, List<GameObject>>>();
                foreach (ItemDrop candidate in staffs.Distinct())
                {
                    ItemDrop.ItemData.SharedData data = candidate.m_itemData?.m_shared;
                    // Only BloodMagic items qualify; skill and attack type are compared by their
                    // enum names as strings.
                    if (data == null || data.m_skillType.ToString() != "BloodMagic")
                    {
                        continue;
                    }

                    // Recorded before the projectile check, so IsStaff also recognizes a
                    // BloodMagic staff that later fails the summoning checks.
                    RecognizedStaffNames.Add(candidate.gameObject.name);
                    Attack attack = data.m_attack;
                    if (attack == null || attack.m_attackProjectile == null ||
                        attack.m_attackType.ToString() != "Projectile")
                    {
                        RuntimeBridge.Log.LogWarning(
                            $"Staff candidate unavailable: no verified projectile attack: {candidate.name}");
                        continue;
                    }

                    List<GameObject> graph = InspectSpawnGraph(attack.m_attackProjectile);
                    // A staff counts as compatible when any prefab reachable from its projectile
                    // passes IsTrollCreature.
                    if (graph.Any(IsTrollCreature))
                    {
                        compatible.Add(new KeyValuePair<ItemDrop, List<GameObject>>(candidate, graph));
                    }
                }

                // Grouping by prefab name merges entries for the same staff name. Exactly one name
                // must remain: two differently named compatible staffs give Count 2, and none
                // gives 0; either aborts the whole inspection.
                List<IGrouping<string, KeyValuePair<ItemDrop, List<GameObject>>>> mappings =
                    compatible.GroupBy(pair => pair.Key.gameObject.name, StringComparer.Ordinal).ToList();
                if (mappings.Count != 1)
                {
                    throw new InvalidOperationException(
                        $"Trollstaff mapping could not be uniquely verified ({mappings.Count} candidates).");
                }

                // The first pair of the single group supplies both Staff and the spawn graph that
                // is searched for the Ashlands troll.
                KeyValuePair<ItemDrop, List<GameObject>> native = mappings[0].First();
                Staff = native.Key;
                RuntimeBridge.Log.LogInfo(
                    $"Asset inspection: Trollstaff={Staff.gameObject.name}, " +
                    $"Projectile={Staff.m_itemData.m_shared.m_attack.m_attackProjectile.name}, " +
                    $"Eitr={Staff.m_itemData.m_shared.m_attack.m_attackEitr}, " +
                    $"Health={Staff.m_itemData.m_shared.m_attack.m_attackHealth}, " +
                    $"HealthPercentage={Staff.m_itemData.m_shared.m_attack.m_attackHealthPercentage}");

                // The Forest variant needs the prefab named "Troll" to pass IsTrollCreature and to
                // belong to the ForestMonsters faction.
                GameObject forest = catalog.GetPrefab("Troll");
                if (forest == null || !IsTrollCreature(forest) || forest.GetComponent<Character>().m_faction != Character.Faction.ForestMonsters)
                {
                    throw new InvalidOperationException("The forest troll prefab and faction could not be verified.");
                }
                // Forest clubs are collected once here and serve as the damage baseline for every
                // variant, Forest included.
                IReadOnlyList<ItemDrop> forestClubs = FindClubs(forest);
                ForestBaseHealth = forest.GetComponent<Character>().m_health;
                if (ForestBaseHealth <= 0f)
                {
                    throw new InvalidOperationException("Invalid forest troll base health.");
                }
                // The forest troll is both the clone source and its own baseline.
                RegisterVariant("Forest", forest, forest, forestClubs);

                // Other troll creatures in the staff's chain, excluding the forest troll by
                // reference and by name. For example, a chain holding "Troll" and one other troll
                // prefab yields exactly one candidate.
                List<GameObject> ashlandsCandidates = native.Value
                    .Where(IsTrollCreature)
                    .Where(prefab => prefab != forest && prefab.name != forest.name)
                    .Distinct()
                    .ToList();
                if (ashlandsCandidates.Count == 1)
                {
                    // An Ashlands failure is only logged, so inspection continues and Ready can
                    // still become true with Forest alone.
                    try { RegisterVariant("Ashlands", ashlandsCandidates[0], forest, forestClubs); }
                    catch (Exception exception)
                    {
                        RuntimeBridge.Log.LogError($"Ashlands variant unavailable: {exception.Message}");
                    }
                }
                else
                {
                    RuntimeBridge.Log.LogWarning(
                        $"Ashlands variant unavailable: the summon chain contains {ashlandsCandidates.Count} distinct troll prefabs.");
                }

                unavailableReason = "Arrival effects are not verified. See LogOutput.log.";
                // GetComponent looks only at the projectile's root object, not at its children.
                SpawnAbility arrival = Staff.m_itemData.m_shared.m_attack.m_attackProjectile.GetComponent<SpawnAbility>();
                if (arrival == null)
                {
                    throw new InvalidOperationException("The native Trollstaff arrival has no direct SpawnAbility.");
                }
                SummonArrival.Configure(arrival);
                if (!SummonArrival.Ready)
                {
                    throw new InvalidOperationException("Native arrival effects are not verified.");
                }

                unavailableReason = "The summon could not be prepared. See LogOutput.log.";
                GameObject dispatcher = catalog.CreateEmptyPrefab("TrollCompanion_SummonDispatcher", false);
                if (dispatcher == null)
                {
                    throw new InvalidOperationException("The summon endpoint could not be created.");
                }
                // Strips every component except the Transform, which Unity does not allow to be
                // removed, so the dispatcher carries only the component added below.
                foreach (Component component in dispatcher.GetComponents<Component>())
                {
                    if (!(component is Transform))
                    {
                        Object.DestroyImmediate(component);
                    }
                }
                dispatcher.SetActive(true);
                dispatcher.AddComponent<CompanionSummonProjectile>();
                SummonDispatcher = dispatcher;

                // Set last, so Ready implies that Staff, ForestBaseHealth, the arrival
                // configuration and SummonDispatcher are all in place.
                Ready = true;
                RuntimeBridge.Log.LogInfo(
                    $"Asset inspection complete. Verified variants: {string.Join(", ", Companions.Keys)}. Wild troll prefabs are unchanged.");
            }
            catch (Exception exception)
            {
                // Variants added before the failure stay in Companions; a later rerun skips them
                // in RegisterVariant.
                Ready = false;
                RuntimeBridge.Log.LogError($"TrollCompanion summoning remains unavailable: {exception}");
            }
        }

        /// <summary>
        /// Breadth-first walk from the root over prefabs reachable through Projectile spawn fields,
        /// SpawnAbility spawn and AoE prefabs, and Aoe terrain and chain objects, searching
        /// children including inactive ones. Each prefab visited is logged with its component types
        /// and returned in visit order.
        /// </summary>
        private static List<GameObject> InspectSpawnGraph(GameObject root)
        {
            var result = new List<GameObject>();
            var pending = new Queue<GameObject>();
            var visited = new HashSet<int>();
            pending.Enqueue(root);
            // Stops after collecting 128 prefabs. If anything is still queued at that point, the
            // check below throws instead of returning a partial graph.
            while (pending.Count > 0 && result.Count < 128)
            {
                GameObject prefab = pending.Dequeue();
                // Null entries and repeats, detected by instance ID, are skipped without counting
                // toward the limit, so cycles between prefabs terminate.
                if (prefab == null || !visited.Add(prefab.GetInstanceID()))
                {
                    continue;
                }

                result.Add(prefab);
                RuntimeBridge.Log.LogInfo(
                    $"Asset chain: {prefab.name} [{string.Join(", ", prefab.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType().Name))}]");
                foreach (Projectile projectile in prefab.GetComponentsInChildren<Projectile>(true))
                {
                    Enqueue(projectile.m_spawnOnHit, pending);
                    if (projectile.m_randomSpawnOnHit != null)
                    {
                        foreach (GameObject child in projectile.m_randomSpawnOnHit)
                        {
                            Enqueue(child, pending);
                        }
                    }
                }
                foreach (SpawnAbility spawner in prefab.GetComponentsInChildren<SpawnAbility>(true))
                {
                    if (spawner.m_spawnPrefab != null)
                    {
                        foreach (GameObject child in spawner.m_spawnPrefab)
                        {
                            Enqueue(child, pending);
                        }
                    }
                    Enqueue(spawner.m_aoePrefab, pending);
                }
                foreach (Aoe aoe in prefab.GetComponentsInChildren<Aoe>(true))
                {
                    Enqueue(aoe.m_spawnOnHitTerrain, pending);
                    Enqueue(aoe.m_chainObj, pending);
                }
            }
            if (pending.Count > 0)
            {
                throw new InvalidOperationException("The summon chain exceeds the inspection limit.");
            }
            return result;
        }

        /// <summary>
        /// Requires "troll" in the name, in any case, plus Humanoid, MonsterAI and ZNetView on the
        /// root. A prefab with "troll" in its name but no MonsterAI fails the test.
        /// </summary>
        private static bool IsTrollCreature(GameObject prefab)
        {
            return prefab != null && Contains(prefab.name, "troll") &&
                prefab.GetComponent<Humanoid>() != null &&
                prefab.GetComponent<MonsterAI>() != null &&
                prefab.GetComponent<ZNetView>() != null;
        }

        /// <summary>
        /// Gathers every equipment prefab the humanoid can spawn with: default items, random
        /// weapons, random-set items and random items. Nulls are dropped and duplicates merged, and
        /// the prefabs with an ItemDrop are passed to ClubLoadout.Select.
        /// </summary>
        private static IReadOnlyList<ItemDrop> FindClubs(GameObject source)
        {
            var equipmentPrefabs = new List<GameObject>();
            Humanoid humanoid = source.GetComponent<Humanoid>();
            equipmentPrefabs.AddRange(humanoid.m_defaultItems ?? Array.Empty<GameObject>());
            equipmentPrefabs.AddRange(humanoid.m_randomWeapon ?? Array.Empty<GameObject>());
            foreach (Humanoid.ItemSet set in humanoid.m_randomSets ?? Array.Empty<Humanoid.ItemSet>())
            {
                if (set?.m_items != null)
                {
                    equipmentPrefabs.AddRange(set.m_items);
                }
            }
            foreach (Humanoid.RandomItem item in humanoid.m_randomItems ?? Array.Empty<Humanoid.RandomItem>())
            {
                if (item?.m_prefab != null)
                {
                    equipmentPrefabs.Add(item.m_prefab);
                }
            }
            var clubs = new List<ItemDrop>();
            // Distinct after the null filter, so an item listed both as a default and as a random
            // weapon is logged and considered once.
            foreach (GameObject prefab in equipmentPrefabs.Where(go => go != null).Distinct())
            {
                ItemDrop item = prefab.GetComponent<ItemDrop>();
                if (item == null)
                {
                    continue;
                }

                Attack attack = item.m_itemData.m_shared.m_attack;
                RuntimeBridge.Log.LogInfo(
                    $"Equipment {source.name}: {prefab.name}, Animation={attack?.m_attackAnimation}, Projectile={(attack != null && attack.m_attackProjectile != null ? attack.m_attackProjectile.name : "none")}");
                clubs.Add(item);
            }

            // The three selectors give ClubLoadout.Select each item's prefab name, its primary
            // attack animation and whether that attack fires a projectile.
            IReadOnlyList<ItemDrop> result = ClubLoadout.Select(
                clubs,
                item => item.gameObject.name,
                item => item.m_itemData.m_shared.m_attack?.m_attackAnimation,
                item => item.m_itemData.m_shared.m_attack?.m_attackProjectile != null);
            RuntimeBridge.Log.LogInfo(
                $"Club attacks verified: {source.name} [{string.Join(", ", result.Select(item => $"{item.gameObject.name}={item.m_itemData.m_shared.m_attack.m_attackAnimation}"))}]");
            return result;
        }

        /// <summary>
        /// Builds one companion. The clubs are cloned first, then the creature; its loadout is
        /// replaced, spawning and despawning components are removed, and it is tamed before being
        /// added to Jotunn and Companions. It returns early if the variant already exists, so
        /// reruns never clone it twice.
        /// </summary>
        private static void RegisterVariant(
            string variant,
            GameObject source,
            GameObject forest,
            IReadOnlyList<ItemDrop> forestClubs)
        {
            if (Companions.ContainsKey(variant))
            {
                return;
            }

            IReadOnlyList<ItemDrop> nativeClubs = FindClubs(source);
            // Each native club is paired with a forest baseline through ClubLoadout.MatchBaseline,
            // keyed by attack animation. The first ToArray finishes all matching before any club
            // clone is registered.
            GameObject[] companionWeapons = nativeClubs.Select(club => new { Native = club, Baseline = ClubLoadout.MatchBaseline(club, forestClubs, item => item.m_itemData.m_shared.m_attack.m_attackAnimation) })
                .ToArray()
                .Select(pair => RegisterClubAttack(variant, pair.Native, pair.Baseline))
                .ToArray();
            // The clone is named "TrollCompanion_" plus the variant, for example
            // "TrollCompanion_Forest".
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("TrollCompanion_" + variant, source);
            if (prefab == null)
            {
                throw new InvalidOperationException("The companion clone could not be created: " + variant);
            }
            prefab.SetActive(true);

            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            humanoid.m_name = variant == "Ashlands" ? "Ashlands troll companion" : "Forest troll companion";
            // The equipment is reduced to the cloned clubs, and every random equipment source is
            // emptied so a spawned companion carries nothing else.
            humanoid.m_defaultItems = companionWeapons;
            humanoid.m_randomWeapon = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();
            humanoid.m_randomArmor = Array.Empty<GameObject>();
            humanoid.m_randomShield = Array.Empty<GameObject>();
            // Every variant takes the forest troll's health and damage modifiers while switching
            // to the Players faction.
            humanoid.m_health = ForestBaseHealth;
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_damageModifiers = forest.GetComponent<Character>().m_damageModifiers;
            // A fresh empty list, so the companion plays no death effects.
            humanoid.m_deathEffects = new EffectList();

            // Removes timed-destruction and spawning components from the clone and its children,
            // so the companion neither expires nor spawns other objects.
            RemoveComponents<CharacterTimedDestruction>(prefab);
            RemoveComponents<TimedDestruction>(prefab);
            RemoveComponents<SpawnAbility>(prefab);
            RemoveComponents<TriggerSpawnAbility>(prefab);
            RemoveComponents<TriggerSpawner>(prefab);
            RemoveComponents<SpawnOnDamaged>(prefab);
            RemoveComponents<DropProjectileOverDistance>(prefab);
            RemoveComponents<Aoe>(prefab);
            foreach (CharacterDrop drop in prefab.GetComponentsInChildren<CharacterDrop>(true))
            {
                drop.SetDropsEnabled(false);
            }

            // Reuses an existing Tameable or adds one, then sets it to start tamed, with commands
            // off and zero unsummon distance, logout delay and level-up factor.
            var tameable = prefab.GetComponent<Tameable>() ?? prefab.AddComponent<Tameable>();
            tameable.m_startsTamed = true;
            tameable.m_commandable = false;
            tameable.m_unsummonDistance = 0f;
            tameable.m_unsummonOnOwnerLogoutSeconds = 0f;
            tameable.m_levelUpFactor = 0f;
            MonsterAI monster = prefab.GetComponent<MonsterAI>();
            monster.m_enableHuntPlayer = false;
            monster.m_attackPlayerObjects = false;
            monster.m_passiveAggresive = false;
            monster.m_consumeItems = new List<ItemDrop>();

            var agent = prefab.AddComponent<CompanionAgent>();
            agent.BaseHealthSnapshot = ForestBaseHealth;
            // Entered into Companions only after AddPrefab; an exception earlier leaves the
            // variant unregistered, so a later run retries it.
            PrefabManager.Instance.AddPrefab(prefab);
            Companions.Add(variant, prefab);
            // Diagnostic only: logs how many star-level setups the source creature has.
            foreach (LevelEffects stars in source.GetComponentsInChildren<LevelEffects>(true))
            {
                RuntimeBridge.Log.LogInfo($"Star appearance {source.name}: {stars.m_levelSetups.Count} configured levels.");
            }

            RuntimeBridge.Log.LogInfo(
                $"Variant verified: {variant} <= {source.name}; native club attacks=" + string.Join(", ", nativeClubs.Select(club => club.gameObject.name)) +
                "; companion club attacks=" + string.Join(", ", companionWeapons.Select(weapon => weapon.name)) +
                $"; shared HP={ForestBaseHealth}");
        }

        /// <summary>
        /// Clones the native club and gives it its own ItemData and a shallow-copied SharedData. It
        /// then overwrites damage, force, status effects, the AI interval and every EffectList from
        /// the forest baseline, and registers the result as a custom item. A native club "X" on
        /// Ashlands becomes "TrollCompanion_Club_Ashlands_X".
        /// </summary>
        private static GameObject RegisterClubAttack(string variant, ItemDrop nativeClub, ItemDrop forestClub)
        {
            GameObject weapon = PrefabManager.Instance.CreateClonedPrefab(
                "TrollCompanion_Club_" + variant + "_" + nativeClub.gameObject.name,
                nativeClub.gameObject);
            if (weapon == null)
            {
                throw new InvalidOperationException("The club clone could not be created: " + variant);
            }
            weapon.SetActive(true);
            ItemDrop item = weapon.GetComponent<ItemDrop>();
            // A separate ItemData whose drop prefab is the clone rather than the native club.
            item.m_itemData = nativeClub.m_itemData.Clone();
            item.m_itemData.m_dropPrefab = weapon;
            // Shallow copy: the assignments below change only the clone's data, while reference
            // fields that are not reassigned still point at the native club's objects.
            ItemDrop.ItemData.SharedData data = (ItemDrop.ItemData.SharedData)CopyObjectMethod.Invoke(nativeClub.m_itemData.m_shared, null);
            item.m_itemData.m_shared = data;
            ItemDrop.ItemData.SharedData baseline = forestClub.m_itemData.m_shared;
            // Preserve the native club model, animation, and reach while using forest troll damage.
            data.m_damages = baseline.m_damages;
            data.m_damagesPerLevel = baseline.m_damagesPerLevel;
            data.m_attackForce = baseline.m_attackForce;
            data.m_backstabBonus = baseline.m_backstabBonus;
            data.m_attackStatusEffect = baseline.m_attackStatusEffect;
            data.m_attackStatusEffectChance = baseline.m_attackStatusEffectChance;
            data.m_equipStatusEffect = baseline.m_equipStatusEffect;
            data.m_setStatusEffect = baseline.m_setStatusEffect;
            // On-hit spawns are cleared so club hits spawn nothing.
            data.m_spawnOnHit = null;
            data.m_spawnOnHitTerrain = null;
            data.m_aiAttackInterval = baseline.m_aiAttackInterval;
            CopyEffects(data, baseline);
            // Primary and secondary attacks are both rebuilt, keeping the native motion and taking
            // multipliers and effects from the baseline attacks.
            data.m_attack = CopyAttack(data.m_attack, baseline.m_attack);
            data.m_secondaryAttack = CopyAttack(data.m_secondaryAttack, baseline.m_secondaryAttack);
            if (!ItemManager.Instance.AddItem(new CustomItem(weapon, false)))
            {
                throw new InvalidOperationException("The companion club could not be registered: " + variant);
            }
            RuntimeBridge.Log.LogInfo(
                $"Club profile {nativeClub.gameObject.name} -> {weapon.name}; forest troll baseline={forestClub.gameObject.name}; " +
                $"base blunt={data.m_damages.m_blunt}, Slash={data.m_damages.m_slash}, Pierce={data.m_damages.m_pierce}, Fire={data.m_damages.m_fire}, Frost={data.m_damages.m_frost}, Lightning={data.m_damages.m_lightning}, Poison={data.m_damages.m_poison}, Spirit={data.m_damages.m_spirit}; attack multiplier={data.m_attack.m_damageMultiplier}");
            return weapon;
        }

        /// <summary>
        /// Clones the source attack and takes the baseline's damage multiplier. It zeroes both
        /// missing-health multipliers, clears the trigger, hit and projectile spawns, disables
        /// friendly hits and copies the baseline's EffectLists.
        /// </summary>
        private static Attack CopyAttack(Attack source, Attack baseline)
        {
            Attack attack = source.Clone();
            // Keep the native attack animation and timing; use only troll attack damage values.
            attack.m_damageMultiplier = baseline.m_damageMultiplier;
            attack.m_damageMultiplierPerMissingHP = 0f;
            attack.m_damageMultiplierByTotalHealthMissing = 0f;
            attack.m_spawnOnTrigger = null;
            attack.m_spawnOnHit = null;
            attack.m_attackProjectile = null;
            attack.m_hitFriendly = false;
            CopyEffects(attack, baseline);
            return attack;
        }

        /// <summary>
        /// Copies every public instance field of type EffectList from baseline to target by
        /// reference, so both objects then share those lists. Fields are read from the static type
        /// T, and fields of any other type are left alone.
        /// </summary>
        private static void CopyEffects<T>(T target, T baseline) where T : class
        {
            var flags = BindingFlags.Instance | BindingFlags.Public;
            foreach (FieldInfo field in typeof(T).GetFields(flags))
            {
                if (field.FieldType == typeof(EffectList))
                {
                    field.SetValue(target, field.GetValue(baseline));
                }
            }
        }

        /// <summary>
        /// Removes every T on the prefab and its children, inactive ones included, using
        /// DestroyImmediate so the change applies at once.
        /// </summary>
        private static void RemoveComponents<T>(GameObject prefab) where T : Component
        {
            foreach (T component in prefab.GetComponentsInChildren<T>(true))
            {
                Object.DestroyImmediate(component);
            }
        }

        /// <summary>
        /// Case-insensitive substring test; for example, "StaffTroll" contains both "troll" and
        /// "staff".
        /// </summary>
        private static bool Contains(string value, string part)
        {
            return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keeps null references from these fields out of the queue; a null root is still handled
        /// by the check at dequeue.
        /// </summary>
        private static void Enqueue(GameObject child, Queue<GameObject> pending)
        {
            if (child != null)
            {
                pending.Enqueue(child);
            }
        }
    }
}
