/*
 * Decides whether damage involving companion trolls may go through and keeps native tame logic,
 * level visuals and death drops from acting on companions. Damage methods on characters,
 * buildings, trees and rocks all route through AllowDamage. AllowDamage recognises a companion
 * attacker from its live component, from its network record, or from a short-lived cache filled as
 * records are destroyed. The cache is shared static state that resets when the network session
 * object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TrollCompanion.Runtime;
using UnityEngine;

namespace TrollCompanion.Gameplay;

/// <summary>Filters damage dealt by companions against the selected protection rules.</summary>
[HarmonyPatch] internal static class CompanionDamageProtectionPatch
{
    /// <summary>
    /// Maps attacker ids to their last known right to deal damage; each entry lasts 120 seconds
    /// from when it was last recorded.
    /// </summary>
    private static readonly Dictionary<ZDOID, KnownAttacker> KnownAttackers = new();
    private static ZNet attackerSession;
    private static float nextAttackerCleanup;
    private static readonly int ForestPrefab = "TrollCompanion_Forest".GetStableHashCode();
    private static readonly int AshlandsPrefab = "TrollCompanion_Ashlands".GetStableHashCode();

    private sealed class KnownAttacker
    {
        internal bool CanDealDamage;
        internal float Expires;
    }

    /// <summary>
    /// DeclaredOnly stops a base-class method being returned again for each subclass in the list;
    /// only overloads that take a HitData are patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var types = new[] { typeof(Character), typeof(WearNTear), typeof(TreeBase), typeof(TreeLog), typeof(Destructible), typeof(MineRock), typeof(MineRock5) };
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        foreach (var type in types)
            foreach (var method in type.GetMethods(flags))
                if ((method.Name == "Damage" || method.Name == "RPC_Damage") && method.GetParameters().Any(p => p.ParameterType == typeof(HitData)))
                    yield return method;
    }

    /// <summary>
    /// Returning false skips the original method. HitData is found by type because its position
    /// differs between overloads; with none found the attacker counts as non-companion.
    /// </summary>
    private static bool Prefix(Component __instance, object[] __args)
    {
        if (IsFrozenCompanion(__instance)) return false;
        HitData hit = null;
        foreach (object arg in __args) if (arg is HitData data) { hit = data; break; }
        return AllowDamage(__instance, hit);
    }

    /// <summary>
    /// Checks run in order: a frozen victim is blocked, non-companion attackers pass, companions
    /// without the right to deal damage are blocked, then the victim rules apply. Companions cannot
    /// damage other companions, and a piece with a zero creator counts as environment rather than
    /// structure.
    /// </summary>
    internal static bool AllowDamage(Component victim, HitData hit)
    {
        if (IsFrozenCompanion(victim)) return false;
        if (!TryCompanionAttacker(hit, out bool canDealDamage)) return true;
        if (!canDealDamage) return false;
        var rules = RuntimeBridge.Rules;
        if (victim is Character character)
        {
            if (character.GetComponent<CompanionAgent>()) return false;
            if (rules.ProtectPlayers && character.IsPlayer()) return false;
            if (rules.ProtectTames && character.IsTamed()) return false;
            return true;
        }

        var piece = victim.GetComponent<Piece>();
        if (piece && piece.GetCreator() != 0L) return !rules.ProtectStructures;
        return !rules.ProtectEnvironment;
    }

    private static bool IsFrozenCompanion(Component victim)
    {
        // A companion that is being removed or is not authorized takes no damage at all.
        if (!(victim is Character)) return false;
        var agent = victim.GetComponent<CompanionAgent>();
        return agent && (agent.IsRemoving || !agent.Authorized);
    }

    private static bool TryCompanionAttacker(HitData hit, out bool canDealDamage)
    {
        canDealDamage = false;
        if (hit == null || hit.m_attacker.IsNone()) return false;
        MaintainAttackerCache();
        var attacker = hit.GetAttacker();
        var agent = attacker ? attacker.GetComponent<CompanionAgent>() : null;
        if (agent)
        {
            canDealDamage = agent.Authorized && !agent.IsRemoving;
            RememberAttacker(hit.m_attacker, canDealDamage);
            return true;
        }
        // Covers attackers whose object is not loaded here by reading the same flags from the
        // synced record.
        var zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
        if (zdo != null && IsCompanionZdo(zdo))
        {
            canDealDamage = zdo.GetBool("tc_authorized") && !zdo.GetBool("tc_retired");
            RememberAttacker(hit.m_attacker, canDealDamage);
            return true;
        }
        // Last resort for attackers whose record is already gone; an expired entry is ignored even
        // before it is pruned.
        if (KnownAttackers.TryGetValue(hit.m_attacker, out var known) && known.Expires > Time.unscaledTime)
        {
            canDealDamage = known.CanDealDamage;
            return true;
        }
        return false;
    }

    /// <summary>
    /// All four conditions must hold, so a record with a matching prefab but generation 0 is not
    /// treated as a companion.
    /// </summary>
    private static bool IsCompanionZdo(ZDO zdo)
    {
        int prefab = zdo.GetPrefab();
        return (prefab == ForestPrefab || prefab == AshlandsPrefab)
            && zdo.GetString("trollcompanion_id", "").Length > 0
            && zdo.GetInt("trollcompanion_generation") > 0
            && zdo.GetLong("trollcompanion_owner") != 0L;
    }

    /// <summary>
    /// Runs before the destroyed record is handled, while its flags can still be read, so later
    /// hits from that attacker are still judged.
    /// </summary>
    internal static void RememberDestroyedAttacker(ZDOID id)
    {
        MaintainAttackerCache();
        var zdo = ZDOMan.instance?.GetZDO(id);
        if (zdo != null && IsCompanionZdo(zdo)) RememberAttacker(id, zdo.GetBool("tc_authorized") && !zdo.GetBool("tc_retired"));
    }
    private static void RememberAttacker(ZDOID id, bool canDealDamage) =>
        KnownAttackers[id] = new KnownAttacker { CanDealDamage = canDealDamage, Expires = Time.unscaledTime + 120f };

    private static void MaintainAttackerCache()
    {
        // Clearing on a new session stops ids from an earlier world from matching.
        var world = ZNet.instance;
        if (world != attackerSession)
        {
            KnownAttackers.Clear();
            attackerSession = world;
            nextAttackerCleanup = 0f;
        }
        if (Time.unscaledTime < nextAttackerCleanup) return;
        // Pruning runs at most every 5 seconds, so a cleanup at 10 seconds skips further work
        // until 15.
        nextAttackerCleanup = Time.unscaledTime + 5f;
        var expired = new List<ZDOID>();
        foreach (var entry in KnownAttackers)
            if (entry.Value.Expires <= Time.unscaledTime) expired.Add(entry.Key);
        foreach (var id in expired) KnownAttackers.Remove(id);
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class CompanionAppliedDamageProtectionPatch
{
    /// <summary>
    /// Second check on the damage path into characters; __0 is the HitData argument.
    /// </summary>
    private static bool Prefix(Character __instance, HitData __0) =>
        CompanionDamageProtectionPatch.AllowDamage(__instance, __0);
}

[HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
internal static class CompanionAttackerTombstonePatch
{
    private static void Prefix(ZDOID uid) => CompanionDamageProtectionPatch.RememberDestroyedAttacker(uid);
}

/// <summary>Do not run native summon/follow logic on companions.</summary>
[HarmonyPatch] internal static class CompanionNativeSummonPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "UpdateSavedFollowTarget", "UnSummon", "RPC_UnSummon", "OnDeath", "Command", "RPC_Command" })
            yield return AccessTools.Method(typeof(Tameable), name);
    }

    /// <summary>
    /// Returning false skips the native summon and command handlers for any tame that carries a
    /// companion component.
    /// </summary>
    private static bool Prefix(Tameable __instance) => !__instance.GetComponent<CompanionAgent>();
}

[HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
internal static class CompanionVisualLevelPatch
{
    private static void Prefix(LevelEffects __instance, ref int level)
    {
        // Caps the level at the number of level setups plus one, so with two setups a level 5
        // companion is shown as level 3.
        if (__instance.GetComponentInParent<CompanionAgent>()) level = Math.Min(level, __instance.m_levelSetups.Count + 1);
    }
}

[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class CompanionDropsPatch
{
    private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
    {
        var agent = __instance.GetComponentInParent<CompanionAgent>();
        // Drops are replaced by an empty list when the companion is unauthorized, being removed,
        // or death drops are turned off.
        if (!agent || (agent.Authorized && !agent.IsRemoving && RuntimeBridge.Rules.DeathDrops)) return true;
        __result = new List<KeyValuePair<GameObject, int>>();
        return false;
    }
}
