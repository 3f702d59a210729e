/*
 * Lets the local player command a companion with a staff and summon it through the staff's primary
 * attack, using Harmony patches on Valheim player and attack methods. A cast starts in the
 * Attack.Start prefix. There the projectile is swapped for the summon dispatcher, and TrackCast
 * opens a ledger entry in Costs. While Attack.Update or FireProjectileBurst runs, currentCast
 * marks the active cast, so the UseEitr and UseHealth patches can record what was actually
 * debited. The dispatcher's Setup calls DispatchCurrentCast, which sends the summon request or
 * resolves the cast as failed. Tick drains resolved casts and applies refunds, then reads the
 * recall, follow and goto keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TrollCompanion.Core;
using TrollCompanion.Runtime;
using UnityEngine;

namespace TrollCompanion.Gameplay;

public static class StaffControls
{
    /// <summary>
    /// Reflected handle to the player's TakeInput method; when it is null, CanTakeStaffInput skips
    /// that check.
    /// </summary>
    private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
    /// <summary>
    /// Layers hit by TryAim's aiming ray; TrySummonGround uses a narrower ground-only mask for its
    /// downward ray.
    /// </summary>
    private static readonly int AimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
        "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv",
        "vehicle");
    private static bool initialized;
    private static float lastNotice;
    private static GameObject marker;
    private static Material markerMaterial;
    private static float markerUntil;
    /// <summary>
    /// One summon cast from Attack.Start until its ledger entry is consumed. Triggered limits a
    /// cast to one accepted trigger, and Submitted limits it to a single dispatch or failure
    /// resolution.
    /// </summary>
    private sealed class CastState {
        internal string Id = ""; internal Player? Player; internal long Owner;
        internal Vector3 Ground; internal float Created; internal bool Triggered; internal bool Submitted;
    }
    /// <summary>
    /// Snapshot of eitr or health taken before a debit, so EndDebit can measure how much was
    /// removed.
    /// </summary>
    internal sealed class DebitCapture {
        internal string Id = ""; internal Player? Player; internal bool Eitr; internal float Before;
    }

    /// <summary>
    /// Keyed weakly by Attack, so an entry goes away with its attack object; ClearCastSession swaps
    /// in a new table, which is why the field is not readonly.
    /// </summary>
    private static ConditionalWeakTable<Attack, CastState> Casts = new();
    /// <summary>
    /// Non-null only inside a cost scope opened by StaffNativeCostScopePatch.
    /// </summary>
    private static CastState? currentCast;
    /// <summary>
    /// Casts whose ledger entry has not yet been consumed or forgotten, keyed by cast Id.
    /// </summary>
    private static readonly Dictionary<string, CastState> PendingCasts = new();
    private static readonly SummonCostLedger Costs = new();

    /// <summary>
    /// The Id is a new Guid formatted without hyphens. If an Attack object is reused, its previous
    /// cast is replaced in Casts but stays in PendingCasts until DrainCastOutcomes removes it.
    /// </summary>
    internal static void TrackCast(Attack attack, Player player, Vector3 ground)
    {
        var cast = new CastState
        {
            Id = Guid.NewGuid().ToString("N"), Player = player, Owner = player.GetPlayerID(), Ground = ground,
            Created = Time.unscaledTime
        };
        Costs.Begin(cast.Id, cast.Owner, player);
        PendingCasts.Add(cast.Id, cast);
        // ConditionalWeakTable.Add throws when the key already exists, so any old entry is removed
        // first.
        Casts.Remove(attack);
        Casts.Add(attack, cast);
    }

    /// <summary>
    /// Attacks that are not tracked always pass, and a tracked cast passes only on its first
    /// trigger.
    /// </summary>
    internal static bool AcceptTrigger(Attack attack)
    {
        if (!Casts.TryGetValue(attack, out var cast)) return true;
        if (cast.Triggered) return false;
        cast.Triggered = true;
        return true;
    }

    /// <summary>
    /// Returns the outer cast so ExitCostScope can restore it when scopes nest.
    /// </summary>
    internal static object? EnterCostScope(Attack attack)
    {
        var previous = currentCast;
        currentCast = Casts.TryGetValue(attack, out var cast) ? cast : null;
        return previous;
    }

    internal static void ExitCostScope(object? previous, Exception? exception)
    {
        var cast = currentCast;
        currentCast = previous as CastState;
        // A patched attack method threw before the cast was dispatched, so the cast is resolved
        // here as a failure; Submitted stops DispatchCurrentCast from resolving it a second time.
        if (exception is not null && cast is not null && !cast.Submitted)
        {
            cast.Submitted = true;
            CompleteSummon(cast.Id, false, RuntimeBridge.Rules.RefundFailedSummons,
                "Technical failure during the Trollstaff attack: " + exception.Message);
        }
    }

    internal static DebitCapture? BeginDebit(Character character, bool eitr)
    {
        var cast = currentCast;
        // Debits are captured only for the local player who owns the in-scope cast, while that
        // cast is still pending and the player's ZNetView is owned.
        if (cast is null || !ReferenceEquals(character, cast.Player) ||
            !ReferenceEquals(character, Player.m_localPlayer) || !PendingCasts.ContainsKey(cast.Id))
            return null;
        var view = character.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return null;
        return new DebitCapture { Id = cast.Id, Player = cast.Player, Eitr = eitr,
            Before = eitr ? cast.Player!.GetEitr() : character.GetHealth() };
    }

    internal static void EndDebit(DebitCapture? capture)
    {
        if (capture is null || !capture.Player) return;
        var after = capture.Eitr ? capture.Player.GetEitr() : capture.Player.GetHealth();
        // Only positive, finite differences are recorded. For example, eitr going from 80 to 50
        // records 30 eitr and 0 health, while a gain or a NaN records nothing.
        var used = capture.Before - after;
        if (used > 0f && !float.IsNaN(used) && !float.IsInfinity(used))
            Costs.RecordDebit(capture.Id, capture.Eitr ? used : 0f, capture.Eitr ? 0f : used);
    }

    /// <summary>
    /// Called from the dispatcher projectile's Setup while the attack's cost scope is open.
    /// </summary>
    internal static void DispatchCurrentCast(Player player)
    {
        var cast = currentCast;
        if (cast is null || !ReferenceEquals(cast.Player, player) || !PendingCasts.ContainsKey(cast.Id))
        {
            RuntimeBridge.Log.LogWarning("Trollstaff projectile has no matching cast; no summon request was sent.");
            return;
        }
        // A second projectile or burst in the same cast sends no further request.
        if (cast.Submitted) return;
        cast.Submitted = true;
        // If the player died, teleported, went indoors, changed ID, or moved beyond CommandRange
        // from the stored ground, the cast is canceled with no refund.
        if (player.IsDead() || player.IsTeleporting() || player.InInterior() || player.GetPlayerID() != cast.Owner ||
            Vector3.Distance(player.transform.position, cast.Ground) > RuntimeBridge.Rules.CommandRange)
        {
            CompleteSummon(cast.Id, false, false, "Summon canceled because the player state changed.");
            return;
        }
        // The ground found at Attack.Start is checked again at firing time; if it has become
        // invalid, the refund depends on RefundFailedSummons.
        if (!SummonGround.TryExact(cast.Ground, player.transform.position, out var exactGround, out var failure))
        {
            CompleteSummon(cast.Id, false, RuntimeBridge.Rules.RefundFailedSummons,
                "The summon location is no longer clear: " + failure);
            return;
        }
        // The ledger entry stays unresolved here until CompleteSummon is called with the result.
        RuntimeBridge.RequestSummon(exactGround, cast.Id);
    }

    public static void CompleteSummon(string castId, bool success, bool refund, string reason)
        => Costs.Resolve(castId, success, refund, reason);

    private static void DrainCastOutcomes()
    {
        // Skipped while a cost scope is open, so no entry is consumed in the middle of an attack.
        if (currentCast is not null) return;
        var local = Player.m_localPlayer;
        // Iterates over a snapshot because entries are removed from the dictionary inside the
        // loop.
        foreach (var cast in PendingCasts.Values.ToArray())
        {
            var player = cast.Player!;
            // Passes owner 0 when the local player no longer matches both the cast's player
            // instance and its player ID.
            var owned = local && ReferenceEquals(local, cast.Player) && local.GetPlayerID() == cast.Owner;
            var alive = owned && !player.IsDead() && player.GetHealth() > 0f;
            if (Costs.TryConsume(cast.Id, owned ? cast.Owner : 0L, local, alive, out var outcome))
            {
                PendingCasts.Remove(cast.Id);
                if (alive)
                {
                    var eitr = player.GetEitr();
                    var health = player.GetHealth();
                    if (outcome.Eitr > 0f) player.AddEitr(outcome.Eitr);
                    if (outcome.Health > 0f) player.Heal(outcome.Health, false);
                    // Refunds are measured from before and after values rather than taken from the
                    // outcome, so the message reports what the player actually received.
                    var actualEitr = Math.Max(0f, player.GetEitr() - eitr);
                    var actualHealth = Math.Max(0f, player.GetHealth() - health);
                    var reason = outcome.Reason;
                    if (actualEitr > 0f || actualHealth > 0f)
                        reason += " Refunded: " + actualEitr.ToString("0.##") + " Eitr, " +
                            actualHealth.ToString("0.##") + " health.";
                    RuntimeBridge.Notify(reason);
                }
            }
            else if (!owned || !alive || Time.unscaledTime - cast.Created > 120f)
            {
                Costs.Forget(cast.Id);
                PendingCasts.Remove(cast.Id);
            }
        }
    }

    public static void ClearCastSession()
    {
        // Costs is cleared as well, so no refund from the old session is applied afterwards.
        Costs.Clear();
        PendingCasts.Clear();
        Casts = new ConditionalWeakTable<Attack, CastState>();
        currentCast = null;
    }

    public static void Initialize() => initialized = true;

    public static void Shutdown()
    {
        initialized = false;
        ClearCastSession();
        ClearMarker();
    }

    public static void Tick()
    {
        // Draining outcomes and expiring the marker run before the input gate, so they still
        // happen while staff input is blocked.
        DrainCastOutcomes();
        if (marker != null && Time.unscaledTime >= markerUntil) ClearMarker();
        var player = Player.m_localPlayer;
        if (!initialized || !CanTakeStaffInput(player)) return;
        // The keys are checked in priority order (recall, then follow, then goto), and at most one
        // request is sent per call.
        if (RuntimeBridge.RecallKey.IsDown())
        {
            RuntimeBridge.RequestRecall();
            return;
        }
        if (RuntimeBridge.FollowKey.IsDown())
        {
            RuntimeBridge.RequestFollow();
            return;
        }
        if (RuntimeBridge.GotoKey.IsDown())
        {
            if (TryAim(player, out var point, out var target))
            {
                // A target is sent only when it is alive and hostile; otherwise the order carries
                // the default ZDOID and is a move order.
                var enemy = target != null && !target.IsDead() && BaseAI.IsEnemy(player, target);
                RuntimeBridge.RequestOrder(point, enemy ? target.GetZDOID() : default, enemy);
            }
            else Notice("No reachable target within command range.");
        }
    }

    internal static bool CanTakeStaffInput(Player? player)
    {
        // Rejects input unless the local player holds a staff with no menu, inventory, text input,
        // map or chat focus open.
        if (player == null || !ReferenceEquals(player, Player.m_localPlayer) ||
            !PrefabCatalog.IsStaff(player.GetCurrentWeapon()) || player.IsDead() || player.IsTeleporting() ||
            player.InCutscene() || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() ||
            Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus())) return false;
        return TakeInput == null || (bool)TakeInput.Invoke(player, null);
    }

    internal static void Notice(string message)
    {
        // Messages arriving within one second of the last shown message are dropped, not queued.
        if (Time.unscaledTime - lastNotice < 1f) return;
        lastNotice = Time.unscaledTime;
        RuntimeBridge.Notify(message);
    }

    /// <summary>
    /// Aims along the main camera, or from the player's eye when no camera exists. The ray runs 10
    /// units past the range, so a first hit beyond range fails instead of being skipped in favor of
    /// a farther hit.
    /// </summary>
    internal static bool TryAim(Player player, out Vector3 point, out Character? target)
    {
        point = default; target = null;
        var camera = Camera.main;
        var origin = camera != null ? camera.transform.position : player.GetEyePoint();
        var direction = camera != null ? camera.transform.forward : player.GetAimDir(origin);
        var range = Mathf.Max(1f, RuntimeBridge.Rules.CommandRange);
        var hits = Physics.RaycastAll(origin, direction, range + 10f, AimMask, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no particular order, so they are sorted nearest first, and
        // the player's own colliders are skipped.
        foreach (var hit in hits.OrderBy(entry => entry.distance))
        {
            var hitCharacter = hit.collider.GetComponentInParent<Character>();
            if (hitCharacter == player) continue;
            if (Vector3.Distance(player.transform.position, hit.point) > range) return false;
            point = hit.point;
            target = hitCharacter;
            return true;
        }
        return false;
    }

    internal static bool TrySummonGround(Player player, out Vector3 point, out string reason)
    {
        point = default; reason = "No summon target found within range.";
        if (!TryAim(player, out var aim, out var target)) return false;
        // The downward ray starts 3 units above a character target or 2 units above the aim point,
        // then searches 12 units down for ground layers.
        var ray = target != null ? target.transform.position + Vector3.up * 3f : aim + Vector3.up * 2f;
        var mask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece", "piece_nonsolid");
        if (!Physics.Raycast(ray, Vector3.down, out var ground, 12f, mask, QueryTriggerInteraction.Ignore))
        {
            reason = "No solid ground found at the summon target.";
            return false;
        }
        // SummonGround.TryFind makes the final choice of point and reason.
        return SummonGround.TryFind(ground.point, player.transform.position, out point, out reason);
    }

    /// <summary>
    /// Draws a 32-point ring with a radius of 0.8, lifted 0.12 above the position, for 2 seconds.
    /// Each call replaces the previous marker, and no ring is drawn when markers are disabled or no
    /// shader is found.
    /// </summary>
    public static void ShowMarker(Vector3 position)
    {
        ClearMarker();
        if (!RuntimeBridge.ShowMarkers) return;
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (shader == null) return;
        marker = new GameObject("TrollCompanion_OrderMarker");
        markerMaterial = new Material(shader) { color = new Color(0.35f, 1f, 0.6f, 0.9f) };
        var renderer = marker.AddComponent<LineRenderer>();
        renderer.material = markerMaterial;
        renderer.useWorldSpace = true;
        renderer.loop = true;
        renderer.startWidth = 0.06f;
        renderer.endWidth = 0.06f;
        renderer.startColor = markerMaterial.color;
        renderer.endColor = markerMaterial.color;
        renderer.positionCount = 32;
        for (var index = 0; index < renderer.positionCount; index++)
        {
            // Each step is 2π/32, about 0.196 radians, so the 32 points close the loop evenly.
            var angle = index * Mathf.PI * 2f / renderer.positionCount;
            renderer.SetPosition(index, position + new Vector3(Mathf.Cos(angle) * 0.8f, 0.12f,
                Mathf.Sin(angle) * 0.8f));
        }
        markerUntil = Time.unscaledTime + 2f;
    }

    private static void ClearMarker()
    {
        if (marker != null) UnityEngine.Object.Destroy(marker);
        // The material was created with new and is not destroyed along with the GameObject, so it
        // is destroyed separately.
        if (markerMaterial != null) UnityEngine.Object.Destroy(markerMaterial);
        marker = null;
        markerMaterial = null;
    }
}

/// <summary>
/// Wraps Attack.Update and FireProjectileBurst in a cost scope. The finalizer runs even when the
/// method throws, so the outer cast is always restored and failures reach ExitCostScope.
/// </summary>
[HarmonyPatch]
internal static class StaffNativeCostScopePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Attack), "Update", new[] { typeof(float) });
        yield return AccessTools.Method(typeof(Attack), "FireProjectileBurst", Type.EmptyTypes);
    }
    private static void Prefix(Attack __instance, out object? __state) => __state = StaffControls.EnterCostScope(__instance);
    private static void Finalizer(object? __state, Exception? __exception) => StaffControls.ExitCostScope(__state, __exception);
}

/// <summary>
/// Measures eitr spent while a cast is in scope; the state is null, and nothing is recorded,
/// outside a matching cast.
/// </summary>
[HarmonyPatch(typeof(Player), "UseEitr")]
internal static class StaffEitrDebitPatch
{
    private static void Prefix(Player __instance, out StaffControls.DebitCapture? __state) => __state = StaffControls.BeginDebit(__instance, true);
    private static void Finalizer(StaffControls.DebitCapture? __state) => StaffControls.EndDebit(__state);
}
[HarmonyPatch(typeof(Character), "UseHealth")]
internal static class StaffHealthDebitPatch
{
    private static void Prefix(Character __instance, out StaffControls.DebitCapture? __state) => __state = StaffControls.BeginDebit(__instance, false);
    private static void Finalizer(StaffControls.DebitCapture? __state) => StaffControls.EndDebit(__state);
}

/// <summary>
/// Used as the staff's projectile. It only dispatches the current cast, and the finally block
/// destroys it even if dispatching throws.
/// </summary>
public sealed class CompanionSummonProjectile : MonoBehaviour, IProjectile
{
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData? hitData,
        ItemDrop.ItemData? item, ItemDrop.ItemData? ammo)
    {
        try
        {
            if (owner is Player player && ReferenceEquals(player, Player.m_localPlayer) &&
                PrefabCatalog.IsStaff(item)) StaffControls.DispatchCurrentCast(player);
        }
        finally
        {
            Destroy(gameObject);
        }
    }

    public string GetTooltipString(int itemQuality) => "";
}

/// <summary>
/// Clears both secondary-attack inputs while the local player holds a staff, so only the primary
/// summon attack starts.
/// </summary>
[HarmonyPatch(typeof(Player), "SetControls")]
internal static class StaffSecondaryInputPatch
{
    private static void Prefix(Player __instance, ref bool secondaryAttack,
        ref bool secondaryAttackHold)
    {
        if (!ReferenceEquals(__instance, Player.m_localPlayer) ||
            !PrefabCatalog.IsStaff(__instance.GetCurrentWeapon())) return;
        secondaryAttack = false;
        secondaryAttackHold = false;
    }
}

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class StaffStartAttackPatch
{
    // Requirements and player eligibility must be checked before Valheim's
    // generic weapon/animation setup. Returning true after this Prefix allows
    // the native primary attack to proceed.
    private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        if (__instance is not Player player || !ReferenceEquals(player, Player.m_localPlayer) ||
            !PrefabCatalog.IsStaff(player.GetCurrentWeapon())) return true;
        // Every rejection below reports that no attack started.
        __result = false;
        if (secondaryAttack || !StaffControls.CanTakeStaffInput(player)) return false;
        if (!PrefabCatalog.CanUseVariant(RuntimeBridge.Rules.Variant, out string error))
        {
            StaffControls.Notice("TrollCompanion: " + error);
            return false;
        }
        if (!RuntimeBridge.CanSummon(out var blocker))
        {
            StaffControls.Notice(blocker);
            return false;
        }
        if (!StaffControls.TrySummonGround(player, out _, out var reason))
        {
            StaffControls.Notice(reason);
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Attack), "Start")]
internal static class StaffAttackProjectilePatch
{
    /// <summary>
    /// The arguments are positional: __0 is the attacker and __5 is the weapon item.
    /// </summary>
    private static bool Prefix(Attack __instance, Humanoid __0, ItemDrop.ItemData __5, ref bool __result)
    {
        if (__0 is not Player player || !ReferenceEquals(player, Player.m_localPlayer) ||
            !PrefabCatalog.IsStaff(__5)) return true;
        // Without a ready catalog and a dispatcher prefab, the attack is refused without notifying
        // the player.
        if (!PrefabCatalog.Ready || PrefabCatalog.SummonDispatcher == null) { __result = false; return false; }
        if (!StaffControls.TrySummonGround(player, out var ground, out var reason))
        {
            StaffControls.Notice(reason);
            __result = false;
            return false;
        }
        // Forces a single projectile in a single burst with no spawn effects, so one cast yields
        // one dispatcher Setup call.
        __instance.m_attackProjectile = PrefabCatalog.SummonDispatcher;
        __instance.m_spawnOnTrigger = null;
        __instance.m_spawnOnHit = null;
        __instance.m_projectiles = 1;
        __instance.m_projectileBursts = 1;
        // Tracked only after the ground check succeeds, so a refused attack leaves no ledger
        // entry.
        StaffControls.TrackCast(__instance, player, ground);
        return true;
    }
}

[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
internal static class StaffSingleCastTriggerPatch
{
    // Only the first animation event of a tracked cast is accepted.
    private static bool Prefix(Attack __instance) => StaffControls.AcceptTrigger(__instance);
}

[HarmonyPatch]
internal static class StaffEitrCostPatch
{
    /// <summary>
    /// Targets the overload taking a Character and an item; __1 is that item.
    /// </summary>
    private static MethodBase TargetMethod() => AccessTools.Method(typeof(Attack), "GetAttackEitr",
        new[] { typeof(Character), typeof(ItemDrop.ItemData) });

    private static void Postfix(ItemDrop.ItemData __1, ref float __result)
    {
        // Scales the staff's eitr cost; for example, a base cost of 40 with a multiplier of 0.5
        // becomes 20.
        if (PrefabCatalog.IsStaff(__1)) __result *= RuntimeBridge.Rules.EitrCostMultiplier;
    }
}

[HarmonyPatch(typeof(Attack), "GetAttackHealth")]
internal static class StaffHealthCostPatch
{
    /// <summary>
    /// ___m_weapon is the attack's own weapon field, not a method argument.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData ___m_weapon, ref float __result)
    {
        if (PrefabCatalog.IsStaff(___m_weapon)) __result *= RuntimeBridge.Rules.HealthCostMultiplier;
    }
}
