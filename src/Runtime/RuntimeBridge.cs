/*
 * Runs a companion-summoning game mod's client/server protocol over one custom RPC channel, and
 * keeps the server's persistent companion roster in step with the networked troll instances in the
 * world. Clients send requests (summon, recall, order, rename, panel queries, agent events), each
 * stamped with a request GUID. The server checks them against the roster and peer identity, then
 * answers with snapshots, permits, notices or queries. Changes to a companion's networked state
 * are pushed to whichever peer owns its ZDO as actuations, which are resent every second until
 * acknowledged or expired. All state lives in static fields. Initialize must run before Tick, Tick
 * drives every timer every 0.25 s, and a change of ZNet instance wipes the whole session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TrollCompanion.Core;
using TrollCompanion.Gameplay;
using UnityEngine;

namespace TrollCompanion.Runtime
{
    /// <summary>
    /// All state is held in static fields, so there is one bridge per process; ClearSession resets
    /// it whenever Tick sees a different ZNet instance.
    /// </summary>
    public static class RuntimeBridge
    {
        /// <summary>
        /// Values below 100 travel from client to server and are dispatched by HandleServer; values
        /// from 100 up travel from server to client and are dispatched by HandleReply. Members are
        /// numbered by position after Hello = 1 and Snapshot = 100, so inserting a member shifts
        /// the wire value of every later member in that group.
        /// </summary>
        private enum Message
        {
            Hello = 1, Summon, Recall, Order, Death, Kill, Health, CatchUp, Stuck, Portal, SpawnResult, GroundResult,
            ActuationAck, RecallSnapshotResult, Rename, PanelQuery, RecallOne,
            Snapshot = 100, Notice, SkillReward, SpawnPermit, GroundQuery, Actuation, RecallSnapshot, CancelArrival, SummonOutcome,
            PanelSnapshot, RulesSnapshot
        }
        /// <summary>
        /// The kinds of ZDO change the server can ask the owning peer to make. ActuationKey
        /// combines instance and kind, so each instance has at most one pending actuation per kind.
        /// </summary>
        private enum ActuationKind
        {
            Authorize = 1, Order, Progress, Teleport, Name
        }
        /// <summary>
        /// Server side, keyed by ActuationKey. TickActuations resends each entry once a second
        /// until HandleActuationAck removes it, the companion stops matching, or 30 s pass.
        /// </summary>
        private static readonly Dictionary<string, Actuation> pendingActuations = new Dictionary<string, Actuation>();
        /// <summary>
        /// On the ZDO-owning side, maps each applied token to the time (applied + 120 s) until
        /// which a resend of that token is acknowledged again without being applied a second time.
        /// </summary>
        private static readonly Dictionary<string, float> appliedActuationTokens = new Dictionary<string, float>();
        /// <summary>
        /// Session-wide counter stamped on every new actuation. Owners store the applied revision
        /// on the ZDO, so an actuation carrying an older revision is refused after a newer one has
        /// been applied.
        /// </summary>
        private static long actuationRevision;
        /// <summary>
        /// Earliest time PruneActuationTokens may scan again, which limits the scan to once every 5
        /// s.
        /// </summary>
        private static float nextActuationTokenCleanup;
        /// <summary>
        /// ZDO keys holding the last applied sequence or revision for each kind. ApplyActuation
        /// compares against them: an equal value counts as already done, and a lower one is
        /// refused.
        /// </summary>
        private const string AppliedOrderKey = "tc_applied_order_sequence";
        private const string AppliedProgressKey = "tc_applied_progress_revision";
        private const string AppliedTeleportKey = "tc_applied_teleport_revision";
        private const string AppliedNameKey = "tc_applied_name_revision";
        /// <summary>
        /// One shape serves every kind. Only the fields its Kind uses carry meaning, but all fields
        /// are serialized. EnqueueActuation fills Instance, CompanionId, Generation and Owner from
        /// the ZDO, so they always describe the incarnation the action was queued for.
        /// </summary>
        private sealed class Actuation
        {
            internal string Token = "";
            internal string CompanionId = "";
            internal string Name = "";
            internal string NameAuthor = "";
            internal int Generation;
            internal ZDOID Instance;
            internal long Owner, Revision, Sequence, Kills;
            internal int Stars;
            internal ActuationKind Kind;
            internal CompanionOrder Order;
            internal Vector3 Point;
            internal ZDOID Target;
            internal long RulesRevision;
            internal float BaseHealth, BaseDamage, HealthPerStar, DamagePerStar, ResistancePenetration, BossDamage, Expires, NextSend;
        }
        /// <summary>
        /// Joins the ZDOID text and the numeric kind with a slash, for example an Order actuation
        /// ends in "/2". Replacement, lookup and acknowledgment all depend on this one key format.
        /// </summary>
        private static string ActuationKey(ZDOID id, ActuationKind kind) { return id + "/" + ((int)kind); }
        /// <summary>
        /// Sets tc_authorized on the owner. CleanupClientSpawns and CancelClientArrival stop
        /// destroying a client-spawned instance once that flag is present.
        /// </summary>
        private static void QueueAuthorization(ZDO zdo)
        {
            EnqueueActuation(zdo, new Actuation { Kind = ActuationKind.Authorize });
        }
        /// <summary>
        /// The name is checked here so that invalid data is never queued, and ApplyActuation checks
        /// it again on receipt.
        /// </summary>
        private static void QueueName(ZDO zdo, string name, string author)
        {
            if (!CompanionNameRules.IsValid(name, author)) return;
            EnqueueActuation(zdo, new Actuation { Kind = ActuationKind.Name, Name = name, NameAuthor = author });
        }
        /// <summary>
        /// A pending teleport with an older sequence belongs to a follow order that this order
        /// replaces. Left queued, it would fail on the owner once the new sequence is written,
        /// never be acknowledged, and expire with a warning notice to the player.
        /// </summary>
        private static void QueueOrder(ZDO zdo, CompanionOrder order, Vector3 point, ZDOID target, long sequence)
        {
            // Undefined enum values, NaN or infinite points and non-positive sequences are dropped
            // before queueing, so the owner never has to reject them.
            if (!Enum.IsDefined(typeof(CompanionOrder), order) || !Finite(point) || sequence <= 0) return;
            string key = ActuationKey(zdo.m_uid, ActuationKind.Teleport);
            if (pendingActuations.TryGetValue(key, out Actuation pending) && pending.Sequence < sequence) pendingActuations.Remove(key);
            EnqueueActuation(zdo, new Actuation { Kind = ActuationKind.Order, Order = order, Point = point, Target = target, Sequence = sequence });
        }
        /// <summary>
        /// Takes a snapshot of the current Rules and rulesRevision. BaseHealth is sent as an
        /// absolute value (forest base health times the multiplier), while BaseDamage stays a
        /// multiplier. The 0–100 star range matches what HealthSnapshot.Valid accepts.
        /// </summary>
        private static void QueueProgress(ZDO zdo, long kills, int stars)
        {
            if (kills < 0 || stars < 0 || stars > 100) return;
            EnqueueActuation(zdo, new Actuation
            {
                Kind = ActuationKind.Progress, Kills = kills, Stars = stars,
                RulesRevision = rulesRevision, BaseHealth = PrefabCatalog.ForestBaseHealth * Rules.BaseHealthMultiplier,
                BaseDamage = Rules.BaseDamageMultiplier, HealthPerStar = Rules.HealthPerStar,
                DamagePerStar = Rules.DamagePerStar, ResistancePenetration = Rules.ResistancePenetration,
                BossDamage = Rules.BossDamageMultiplier
            });
        }
        /// <summary>
        /// The follow sequence is the order sequence seen when the ground query was made, so the
        /// owner teleports only if that same follow order is still current. Zero is allowed; only
        /// negative values are rejected.
        /// </summary>
        private static void QueueTeleport(ZDO zdo, Vector3 point, long followSequence)
        {
            if (!Finite(point) || followSequence < 0) return;
            EnqueueActuation(zdo, new Actuation
            {
                Kind = ActuationKind.Teleport, Point = point, Sequence = followSequence,
                Order = CompanionOrder.Follow, Target = ZDOID.None
            });
        }
        /// <summary>
        /// Runs only on the server. Retired instances get nothing. A ZDO without a companion id, a
        /// positive generation or an owner has not been initialized as a companion, so the action
        /// is dropped.
        /// </summary>
        private static void EnqueueActuation(ZDO zdo, Actuation action)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !IsOwnPrefab(zdo) ||
                zdo.GetBool("tc_retired")) return;
            action.Instance = zdo.m_uid;
            action.CompanionId = zdo.GetString("trollcompanion_id");
            action.Generation = zdo.GetInt("trollcompanion_generation");
            action.Owner = zdo.GetLong("trollcompanion_owner");
            if (action.CompanionId.Length == 0 || action.Generation <= 0 || action.Owner == 0) return;
            string key = ActuationKey(action.Instance, action.Kind);
            // A pending action for the same incarnation is kept when the new one has the same
            // payload, so the token and retry timing continue unchanged. It is also kept when the
            // new one is older: a lower order or teleport sequence, or fewer kills. In any other
            // case the new action replaces it below.
            if (pendingActuations.TryGetValue(key, out Actuation pending) &&
                pending.Generation == action.Generation && pending.CompanionId == action.CompanionId)
            {
                if (SameActuationPayload(pending, action)) return;
                if ((action.Kind == ActuationKind.Order || action.Kind == ActuationKind.Teleport) &&
                    action.Sequence < pending.Sequence) return;
                if (action.Kind == ActuationKind.Progress && action.Kills < pending.Kills) return;
            }
            // Each queued or replacing action gets a fresh 32-hex-digit GUID token and the next
            // revision. An acknowledgment still in flight for the replaced token no longer matches
            // and is ignored. The 30 s expiry starts now.
            action.Token = Guid.NewGuid().ToString("N"); action.Revision = ++actuationRevision;
            action.Expires = Time.unscaledTime + 30f; pendingActuations[key] = action;
        }
        /// <summary>
        /// Compares every payload field but leaves out identity, token, revision and timing. The
        /// caller has already matched generation and companion id.
        /// </summary>
        private static bool SameActuationPayload(Actuation a, Actuation b)
        {
            return a.Kind == b.Kind && a.Owner == b.Owner && a.Sequence == b.Sequence &&
                a.Kills == b.Kills && a.Stars == b.Stars && a.Order == b.Order &&
                a.Point == b.Point && a.Target == b.Target && a.Name == b.Name &&
                a.NameAuthor == b.NameAuthor &&
                a.RulesRevision == b.RulesRevision && a.BaseHealth == b.BaseHealth &&
                a.BaseDamage == b.BaseDamage && a.HealthPerStar == b.HealthPerStar &&
                a.DamagePerStar == b.DamagePerStar && a.ResistancePenetration == b.ResistancePenetration &&
                a.BossDamage == b.BossDamage;
        }
        /// <summary>
        /// True only while the ZDO is still the same companion incarnation: same instance, id,
        /// generation and owner, and not retired.
        /// </summary>
        private static bool MatchesActuation(Actuation action, ZDO zdo)
        {
            return IsOwnPrefab(zdo) && zdo.m_uid == action.Instance && !zdo.GetBool("tc_retired") &&
                zdo.GetString("trollcompanion_id") == action.CompanionId &&
                zdo.GetInt("trollcompanion_generation") == action.Generation &&
                zdo.GetLong("trollcompanion_owner") == action.Owner;
        }
        /// <summary>
        /// The roster must still list this exact instance as Active. As soon as a recall moves the
        /// record to Recalling, TickActuations drops every pending actuation for it.
        /// </summary>
        private static bool HasActiveActuationRecord(Actuation action)
        {
            return store != null && store.IsHealthy && store.Data.Companions.Any(r =>
                r.Id == action.CompanionId && r.OwnerId == action.Owner &&
                r.Generation == action.Generation && r.ActiveZdo == action.Instance.ToString() &&
                r.State == CompanionState.Active);
        }
        /// <summary>
        /// Called on clients as well, but there it only prunes applied tokens, because the server
        /// check returns before the send loop. The loop runs over a copy because entries are
        /// removed during it.
        /// </summary>
        private static void TickActuations()
        {
            float now = Time.unscaledTime;
            PruneActuationTokens(now);
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            Actuation[] actions = pendingActuations.Values.ToArray();
            for (int i = 0; i < actions.Length; i++)
            {
                Actuation action = actions[i]; string key = ActuationKey(action.Instance, action.Kind);
                // When the server itself owns the ZDO, Reply handles the actuation and its
                // acknowledgment synchronously. The entry can therefore already be gone, or
                // replaced under the same key, by the time it is reached here.
                if (!pendingActuations.TryGetValue(key, out Actuation current) || current.Token != action.Token) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(action.Instance);
                // The action is dropped silently when the instance is gone, has changed
                // incarnation, is no longer active in the roster, or has zero health.
                if (zdo == null || !MatchesActuation(action, zdo) || !HasActiveActuationRecord(action) ||
                    zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                { pendingActuations.Remove(key); continue; }
                // After 30 s without an acknowledgment the owner is told to repeat the command
                // instead of the server retrying forever.
                if (now >= action.Expires)
                {
                    pendingActuations.Remove(key); Log.LogWarning("Companion action was not acknowledged: " + action.Kind + ", " + action.CompanionId + ".");
                    NoticeOwner(action.Owner, "A companion action was not acknowledged. Please issue the command again.");
                    continue;
                }
                if (now < action.NextSend) continue;
                // The actuation goes to the current ZDO owner. If nobody owns the ZDO, the server
                // takes ownership so that it can apply the change itself through Reply's local
                // path.
                long target = zdo.GetOwner();
                if (target == 0) { zdo.SetOwner(ZNet.GetUID()); target = ZNet.GetUID(); }
                // Resends happen at most once per second for each action.
                action.NextSend = now + 1f;
                Reply(target, Message.Actuation, p => WriteActuation(p, action));
            }
        }
        /// <summary>
        /// Field order must match ReadActuation exactly. Every field is written whatever the kind.
        /// </summary>
        private static void WriteActuation(ZPackage p, Actuation action)
        {
            p.Write(action.Token); p.Write(action.CompanionId); p.Write(action.Generation); p.Write(action.Instance);
            p.Write(action.Owner); p.Write((int)action.Kind); p.Write(action.Revision); p.Write((int)action.Order);
            p.Write(action.Point); p.Write(action.Target); p.Write(action.Sequence); p.Write(action.Kills);
            p.Write(action.Stars); p.Write(action.Name); p.Write(action.NameAuthor); p.Write(action.RulesRevision);
            p.Write(action.BaseHealth); p.Write(action.BaseDamage); p.Write(action.HealthPerStar);
            p.Write(action.DamagePerStar); p.Write(action.ResistancePenetration); p.Write(action.BossDamage);
        }
        /// <summary>
        /// Reads fields in the order WriteActuation wrote them. The casts do not check enum ranges;
        /// HandleActuation and ApplyActuation do that.
        /// </summary>
        private static Actuation ReadActuation(ZPackage p)
        {
            return new Actuation { Token = p.ReadString(), CompanionId = p.ReadString(), Generation = p.ReadInt(),
                Instance = p.ReadZDOID(), Owner = p.ReadLong(), Kind = (ActuationKind)p.ReadInt(), Revision = p.ReadLong(),
                Order = (CompanionOrder)p.ReadInt(), Point = p.ReadVector3(), Target = p.ReadZDOID(), Sequence = p.ReadLong(),
                Kills = p.ReadLong(), Stars = p.ReadInt(), Name = p.ReadString(), NameAuthor = p.ReadString(), RulesRevision = p.ReadLong(), BaseHealth = p.ReadSingle(),
                BaseDamage = p.ReadSingle(), HealthPerStar = p.ReadSingle(), DamagePerStar = p.ReadSingle(),
                ResistancePenetration = p.ReadSingle(), BossDamage = p.ReadSingle() };
        }
        /// <summary>
        /// Runs on whichever peer the server chose as ZDO owner, including the server itself. The
        /// action is applied at most once per token, and every accepted receipt is acknowledged so
        /// that the server stops resending.
        /// </summary>
        private static void HandleActuation(ZPackage package)
        {
            float receivedAt = Time.unscaledTime; PruneActuationTokens(receivedAt);
            Actuation action = ReadActuation(package);
            // The token must be exactly 32 hex digits in "N" form, the id at most 64 characters,
            // generation and revision positive, the kind defined and the point finite. Anything
            // else is dropped without an acknowledgment.
            if (action.Token.Length != 32 || !Guid.TryParseExact(action.Token, "N", out _) ||
                action.CompanionId.Length > 64 || action.Generation <= 0 || action.Revision <= 0 ||
                !Enum.IsDefined(typeof(ActuationKind), action.Kind) || !Finite(action.Point) ||
                ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(action.Instance);
            // The receiver must own the ZDO, the incarnation must match, the trollcompanion_ready
            // flag must be set and health must be positive. If any check fails the action is
            // ignored and the server resends it a second later.
            if (zdo == null || !zdo.IsOwner() || !MatchesActuation(action, zdo) || !zdo.GetBool("trollcompanion_ready") ||
                zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) return;
            // When the object is loaded it needs a live agent that is not being removed. When it
            // is not loaded, the change is written straight to the ZDO.
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(action.Instance) : null;
            CompanionAgent agent = go ? go.GetComponent<CompanionAgent>() : null;
            if (go && (!agent || agent.IsRemoving || (agent.Character && agent.Character.IsDead()))) return;
            // If applying fails, nothing is recorded and no acknowledgment is sent, so the server
            // keeps resending until the 30 s expiry.
            if (!appliedActuationTokens.ContainsKey(action.Token))
            {
                if (!ApplyActuation(action, zdo, go)) return;
                appliedActuationTokens[action.Token] = Time.unscaledTime + 120f;
            }
            // The acknowledgment echoes the identity fields HandleActuationAck matches on. A
            // Progress acknowledgment also carries a fresh health sample taken under the stats
            // just written.
            Send(Message.ActuationAck, p =>
            {
                p.Write(action.Token); p.Write(action.CompanionId); p.Write(action.Generation); p.Write(action.Instance);
                p.Write((int)action.Kind); p.Write(action.Revision);
                if (action.Kind == ActuationKind.Progress) WriteHealth(p, SampleOwnerHealth(zdo));
            });
        }
        /// <summary>
        /// Returns true when the ZDO already reflects the action or now does, and false when it
        /// must not be applied. False leaves the action unacknowledged.
        /// </summary>
        private static bool ApplyActuation(Actuation action, ZDO zdo, GameObject go)
        {
            switch (action.Kind)
            {
                case ActuationKind.Authorize: zdo.Set("tc_authorized", true); return true;
                case ActuationKind.Name:
                    if (!CompanionNameRules.IsValid(action.Name, action.NameAuthor)) return false;
                    long nameApplied = zdo.GetLong(AppliedNameKey);
                    // A higher stored name revision means a newer name already won. An equal one
                    // means this exact resend was applied before.
                    if (nameApplied > action.Revision) return false;
                    if (nameApplied == action.Revision) return true;
                    if (!CompanionNameDisplay.Apply(zdo, action.Name, action.NameAuthor)) return false;
                    zdo.Set(AppliedNameKey, action.Revision);
                    return true;
                case ActuationKind.Order:
                    // The order is refused when the ZDO already carries a later sequence, whether
                    // written directly or applied earlier. An equal applied sequence means the
                    // order is already in effect.
                    if (!Enum.IsDefined(typeof(CompanionOrder), action.Order) || action.Sequence <= 0) return false;
                    long currentSequence = zdo.GetLong("trollcompanion_sequence"), appliedSequence = zdo.GetLong(AppliedOrderKey);
                    if (currentSequence > action.Sequence || appliedSequence > action.Sequence) return false;
                    if (appliedSequence == action.Sequence) return true;
                    SetActuatedOrder(zdo, action.Order, action.Point, action.Target, action.Sequence);
                    zdo.Set(AppliedOrderKey, action.Sequence);
                    return true;
                case ActuationKind.Progress:
                    // Every stat must be finite and in range: base values positive, per-star
                    // values not negative, and resistance penetration between 0 and 1. One bad
                    // field rejects the whole update.
                    if (action.Kills < 0 || action.Stars < 0 || action.Stars > 100 || action.RulesRevision <= 0 ||
                        !Finite(action.BaseHealth) || action.BaseHealth <= 0f ||
                        !Finite(action.BaseDamage) || action.BaseDamage <= 0f ||
                        !Finite(action.HealthPerStar) || action.HealthPerStar < 0f ||
                        !Finite(action.DamagePerStar) || action.DamagePerStar < 0f ||
                        !Finite(action.ResistancePenetration) || action.ResistancePenetration < 0f ||
                        action.ResistancePenetration > 1f || !Finite(action.BossDamage) || action.BossDamage < 0f) return false;
                    // Stored kills must never go down, and an older progress revision is refused,
                    // so resends arriving out of order cannot roll the companion back.
                    long currentProgressRevision = zdo.GetLong(AppliedProgressKey);
                    if (currentProgressRevision > action.Revision || zdo.GetLong("trollcompanion_kills") > action.Kills) return false;
                    if (currentProgressRevision == action.Revision) return true;
                    // The current health is sampled under the old stats and passed, with the new
                    // base health, per-star health and stars, to CompanionHealth.Calculate, which
                    // gives the health to use under the new stats.
                    HealthSnapshot sourceHealth = CaptureHealth(zdo);
                    if (!sourceHealth.Valid || sourceHealth.Health <= 0f) return false;
                    var expectedHealth = CompanionHealth.Calculate(sourceHealth.Health, sourceHealth.MaxHealth,
                        sourceHealth.Stars, action.BaseHealth, action.HealthPerStar, action.Stars);
                    zdo.Set("trollcompanion_basehealth", action.BaseHealth);
                    zdo.Set("trollcompanion_basedamage", action.BaseDamage);
                    zdo.Set("trollcompanion_healthperstar", action.HealthPerStar);
                    zdo.Set("trollcompanion_damageperstar", action.DamagePerStar);
                    zdo.Set("trollcompanion_resistancepenetration", action.ResistancePenetration);
                    zdo.Set("trollcompanion_bossdamage", action.BossDamage);
                    zdo.Set("trollcompanion_kills", action.Kills);
                    zdo.Set("trollcompanion_stars", action.Stars);
                    // A loaded agent applies the synchronized stats itself. An unloaded instance
                    // gets maximum and current health written straight to the ZDO.
                    if (go) go.GetComponent<CompanionAgent>().ApplySynchronizedStats(expectedHealth.Health);
                    else { zdo.Set(ZDOVars.s_maxHealth, expectedHealth.MaxHealth); zdo.Set(ZDOVars.s_health, expectedHealth.Health); }
                    // The rules revision and applied progress revision are written last, after all
                    // stats. A HealthSnapshot captured later therefore carries the new revision
                    // together with the new basis.
                    zdo.Set("trollcompanion_rulesrevision", action.RulesRevision); zdo.Set(AppliedProgressKey, action.Revision);
                    return true;
                case ActuationKind.Teleport:
                    if (action.Sequence < 0) return false;
                    // The teleport applies only while the follow order it was computed for is
                    // still current: same sequence and order Follow. Any newer order cancels it.
                    if (zdo.GetLong("trollcompanion_sequence") != action.Sequence || zdo.GetInt("trollcompanion_order") != (int)CompanionOrder.Follow) return false;
                    long appliedTeleport = zdo.GetLong(AppliedTeleportKey);
                    if (appliedTeleport > action.Revision) return false;
                    if (appliedTeleport == action.Revision) return true;
                    // The rigidbody position and velocities are reset together with the transform,
                    // so physics does not carry the old momentum to the new spot.
                    if (go)
                    {
                        Rigidbody body = go.GetComponent<Rigidbody>();
                        if (body) { body.position = action.Point; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                        go.transform.position = action.Point;
                    }
                    // The ZDO position and a Follow order with this point are written with the
                    // unchanged sequence, so the teleport does not count as a newer order.
                    zdo.SetPosition(action.Point); SetActuatedOrder(zdo, CompanionOrder.Follow, action.Point, ZDOID.None, action.Sequence);
                    zdo.Set(AppliedTeleportKey, action.Revision);
                    return true;
            }
            // Reached only for kinds outside the cases above, which HandleActuation's enum check
            // already filters out.
            return false;
        }
        /// <summary>
        /// The four order fields are always written together, so readers never see a mix of two
        /// orders.
        /// </summary>
        private static void SetActuatedOrder(ZDO zdo, CompanionOrder order, Vector3 point, ZDOID target, long sequence)
        {
            zdo.Set("trollcompanion_order", (int)order); zdo.Set("trollcompanion_point", point);
            zdo.Set("trollcompanion_target", target); zdo.Set("trollcompanion_sequence", sequence);
        }
        /// <summary>
        /// Runs on the server. The acknowledgment must match the pending action's token, id,
        /// generation and revision, and the sender must still own the ZDO. A late acknowledgment
        /// for a replaced action therefore changes nothing.
        /// </summary>
        private static void HandleActuationAck(long sender, ZPackage p)
        {
            string token = p.ReadString(), id = p.ReadString(); int generation = p.ReadInt(); ZDOID instance = p.ReadZDOID();
            ActuationKind kind = (ActuationKind)p.ReadInt(); long revision = p.ReadLong(); string key = ActuationKey(instance, kind);
            if (!pendingActuations.TryGetValue(key, out Actuation action) || action.Token != token || action.CompanionId != id ||
                action.Generation != generation || action.Revision != revision) return;
            ZDO zdo = ZDOMan.instance.GetZDO(instance);
            if (zdo == null || zdo.GetOwner() != sender || !MatchesActuation(action, zdo) ||
                !HasActiveActuationRecord(action)) return;
            if (kind == ActuationKind.Progress)
            {
                HealthSnapshot health = ReadHealth(p);
                // The health sample must come from the same revision, generation and stat basis
                // that the actuation set, so only health measured under the new stats is saved.
                if (!health.Valid || health.Health <= 0f || health.Revision != action.Revision ||
                    health.Generation != generation || health.BaseHealth != action.BaseHealth ||
                    health.HealthPerStar != action.HealthPerStar || health.Stars != action.Stars) return;
                // If the save fails, the pending entry is kept, so the server resends and waits
                // for another acknowledgment.
                if (!Commit(data =>
                        SaveHealth(data.Companions.Single(r => r.Id == id), health))) return;
                // A buffered sample with a lower revision was measured under the previous stats,
                // so it is discarded.
                if (healthUpdates.TryGetValue(id, out HealthSnapshot current) &&
                    current.Revision < health.Revision) healthUpdates.Remove(id);
            }
            pendingActuations.Remove(key);
        }
        /// <summary>
        /// Resets actuation state and restarts the revision counter at zero for the new session.
        /// </summary>
        private static void ClearActuations()
        {
            pendingActuations.Clear(); appliedActuationTokens.Clear(); actuationRevision = 0;
            nextActuationTokenCleanup = 0f;
        }

        /// <summary>
        /// Runs at most every 5 s. After the 120 s window, a resend would go through ApplyActuation
        /// again, and the applied-revision keys on the ZDO then treat it as already done.
        /// </summary>
        private static void PruneActuationTokens(float now)
        {
            if (now < nextActuationTokenCleanup) return;
            nextActuationTokenCleanup = now + 5f;
            foreach (string token in appliedActuationTokens.Where(p => p.Value <= now).Select(p => p.Key).ToArray())
                appliedActuationTokens.Remove(token);
        }
        /// <summary>
        /// These accessors read the local configuration, not the server-synchronized Rules.
        /// </summary>
        public static KeyboardShortcut RecallKey => settings.Local.Recall;
        public static KeyboardShortcut GotoKey => settings.Local.Order;
        public static KeyboardShortcut FollowKey => settings.Local.Follow;
        public static KeyboardShortcut PanelKey => settings.Local.PanelKey;
        public static bool ShowMarkers => settings.Local.ShowMarkers;
        public static bool LogCombat => settings.Local.CombatDiagnostics;
        /// <summary>
        /// Set by Initialize and null before it runs.
        /// </summary>
        public static ManualLogSource Log { get; private set; } = null;
        /// <summary>
        /// The rules in force. On a server they are a clone of the local configuration; on clients
        /// ReceiveRules replaces them with the server's copy.
        /// </summary>
        public static RuntimeRules Rules { get; private set; } = new RuntimeRules();

        private static Settings settings = null;
        private static CustomRPC rpc = null;
        private static MonoBehaviour coroutineHost = null;
        private static bool configValid = true;
        /// <summary>
        /// Returned by CanSummon on clients until a Snapshot from the server replaces it.
        /// </summary>
        private static string clientReason = "Synchronizing companion roster.";
        private static string configError = "";
        /// <summary>
        /// Server side: Blood Magic level per character id as last reported. SetSkill keeps it
        /// within 0–100, and it drives capacity and death cooldown; unknown owners count as 0.
        /// </summary>
        private static readonly Dictionary<long, float> skills = new Dictionary<long, float>();
        /// <summary>
        /// Server side: the newest accepted health sample per companion id, waiting to be saved.
        /// MaintainRoster writes these every 2 s; recalls and the start-up sweep also use them.
        /// </summary>
        private static readonly Dictionary<string, HealthSnapshot> healthUpdates = new Dictionary<string, HealthSnapshot>();
        /// <summary>
        /// Server side: every request GUID seen from each sender, so duplicates are dropped. A
        /// sender's set is cleared only when its protocol state is cleared or the session ends.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> seenRequests = new Dictionary<long, HashSet<string>>();
        /// <summary>
        /// Client side: skill reward event ids already applied, so a repeated reward does not raise
        /// the skill twice.
        /// </summary>
        private static readonly HashSet<string> rewarded = new HashSet<string>();
        /// <summary>
        /// Server side: facts about destroyed character ZDOs, kept for 30 s so that kill, death and
        /// recall reports arriving after the destruction can still be checked.
        /// </summary>
        private static readonly Dictionary<ZDOID, Tombstone> tombstones = new Dictionary<ZDOID, Tombstone>();
        private static readonly List<ZDO> sweep = new List<ZDO>();
        /// <summary>
        /// ZDOs handed to RetireZdo whose destruction has not yet been observed. SweepOldInstances
        /// waits for this set to empty.
        /// </summary>
        private static readonly HashSet<ZDOID> retiring = new HashSet<ZDOID>();
        /// <summary>
        /// The two companion prefabs. IsOwnPrefab and both scans use their stable hashes.
        /// </summary>
        private static readonly string[] prefabNames = { "TrollCompanion_Forest", "TrollCompanion_Ashlands" };
        /// <summary>
        /// Time of each owner's last approved summon, used for the 0.5 s spacing in Spawn.
        /// </summary>
        private static readonly Dictionary<long, float> lastSpawn = new Dictionary<long, float>();
        /// <summary>
        /// Highest action sequence accepted per sender. Summon, Recall, Order and RecallOne share
        /// it, so all four must draw from the client's single localActionSequence.
        /// </summary>
        private static readonly Dictionary<long, long> lastActionSequence = new Dictionary<long, long>();
        private static readonly PeerIdentityBindings peerIdentities = new PeerIdentityBindings();
        private static readonly Dictionary<long, float> nextIdentityWarning = new Dictionary<long, float>();
        /// <summary>
        /// Peers whose handshake has already been logged, so the log entry appears once per
        /// connection.
        /// </summary>
        private static readonly HashSet<long> confirmedHello = new HashSet<long>();
        private static RuntimeRules localRules = new RuntimeRules();
        /// <summary>
        /// Server side, it increases whenever accepted rules change; clients copy the server's
        /// value.
        /// </summary>
        private static long rulesRevision = 1;
        /// <summary>
        /// Rules revision last sent to each peer, so SendRules does not resend unchanged rules
        /// every tick.
        /// </summary>
        private static readonly Dictionary<long, long> sentRules = new Dictionary<long, long>();
        private static string lastSettingsError = "";
        /// <summary>
        /// Server side, per sender and companion id, the last rename sequence accepted.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, long>> renameSequences = new Dictionary<long, Dictionary<string, long>>();
        /// <summary>
        /// Client side, the token of the open companion panel; empty means the panel is closed.
        /// </summary>
        private static string panelSession = "";
        /// <summary>
        /// Client side, companion id mapped to the time until which a recall request counts as
        /// pending (5 s).
        /// </summary>
        private static readonly Dictionary<string, float> panelRecalls = new Dictionary<string, float>();
        /// <summary>
        /// Server side, the earliest time each sender's next panel query is answered (0.5 s
        /// spacing).
        /// </summary>
        private static readonly Dictionary<long, float> panelRateLimits = new Dictionary<long, float>();
        private static readonly Dictionary<string, RecallLease> pendingRecalls = new Dictionary<string, RecallLease>();
        /// <summary>
        /// Casts accepted per peer, and, in the next field, casts whose outcome has been sent.
        /// Together they allow at most one SummonOutcome per cast.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> summonCasts = new Dictionary<long, HashSet<string>>();
        private static readonly Dictionary<long, HashSet<string>> settledSummonCasts = new Dictionary<long, HashSet<string>>();
        /// <summary>
        /// Server record of one recall in progress, valid for 8 s. Peer is the ZDO owner last asked
        /// for a snapshot, and only its answer is accepted.
        /// </summary>
        private sealed class RecallLease
        {
            internal string Token = "";
            internal string Id = "";
            internal long Owner;
            internal int Generation;
            internal ZDOID Instance;
            internal long Peer;
            internal float Expires;
            internal float NextAttempt;
        }
        /// <summary>
        /// The parts of a destroyed character ZDO that later checks need, kept for 30 s.
        /// </summary>
        private sealed class Tombstone
        {
            internal long Owner;
            internal int Prefab;
            internal bool Tamed;
            internal bool Aggravated;
            internal Vector3 Position;
            internal float Expires;
        }
        /// <summary>
        /// A health reading together with the stat basis it was measured under. Revision is the
        /// applied progress revision and SampleSequence advances on every owner-side sample, so the
        /// pair (Revision, SampleSequence) orders samples of one generation.
        /// </summary>
        private sealed class HealthSnapshot
        {
            internal float Health, MaxHealth, BaseHealth, HealthPerStar;
            internal int Stars;
            internal int Generation;
            internal long Revision;
            internal long SampleSequence;
            /// <summary>
            /// Besides range checks, MaxHealth must exactly equal the maximum computed from the
            /// sample's own basis and stars. A sample taken while the stats were only partly
            /// written fails this exact float comparison and is ignored.
            /// </summary>
            internal bool Valid
            {
                get
                {
                    if (!Finite(Health) || Health < 0f || !Finite(MaxHealth) || MaxHealth <= 0f ||
                        !Finite(BaseHealth) || BaseHealth <= 0f || !Finite(HealthPerStar) ||
                        HealthPerStar < 0f || Stars < 0 || Stars > 100 || Revision < 0 ||
                        Generation <= 0 || SampleSequence < 0) return false;
                    try
                    {
                        return MaxHealth == CompanionHealth.Maximum(BaseHealth, HealthPerStar, Stars);
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Server record of one approved summon, kept from permit until activation or failure.
        /// Instance stays None until the client reports success. Rules is a clone taken at
        /// approval, so later rule changes do not alter the checks made at activation.
        /// </summary>
        private sealed class SpawnLease
        {
            internal string Token = "", Id = "", Variant = "";
            internal string CastId = "";
            internal long Peer, Owner, Kills, RulesRevision;
            internal int Generation;
            internal Vector3 Point;
            internal float Expires, Health;
            internal RuntimeRules Rules = new RuntimeRules();
            internal ZDOID Instance = ZDOID.None;
            internal ZDOID Summoner = ZDOID.None;
        }
        /// <summary>
        /// Client record of an instance it created. CleanupClientSpawns destroys it after 35 s
        /// unless the server has authorized it.
        /// </summary>
        private sealed class ClientSpawn { internal ZDOID Instance; internal float Expires; }
        /// <summary>
        /// Server record of a catch-up ground query. OrderSequence is the follow order sequence
        /// when the query was sent, so the answer is used only if that order still stands.
        /// </summary>
        private sealed class GroundLease
        {
            internal string Id = "";
            internal long Peer, OrderSequence;
            internal int Generation;
            internal float Expires;
        }
        /// <summary>
        /// Remembers an instance's companion id, generation and position for 30 s. Rename and kill
        /// credit use it for instances that have just stopped being active.
        /// </summary>
        private sealed class GenerationLease { internal string Id = ""; internal int Generation; internal Vector3 Position; internal float Expires; }
        /// <summary>
        /// Travels on the wire as an int, so member order matters. Ground, Prefab, Effect and
        /// Initialization count as technical failures, which IsTechnicalFailure uses for refunds.
        /// </summary>
        private enum SpawnFailure
        {
            None, Ground, Prefab, Effect, Initialization,
            Cancelled, OwnerDied, Teleport, OutOfRange, SessionEnded
        }
        private static readonly Dictionary<string, SpawnLease> pendingSpawns = new Dictionary<string, SpawnLease>();
        private static readonly Dictionary<string, ClientSpawn> clientSpawns = new Dictionary<string, ClientSpawn>();
        private static readonly HashSet<string> clientPermits = new HashSet<string>();
        private static readonly HashSet<string> clientArrivals = new HashSet<string>();
        private static readonly Dictionary<string, GroundLease> groundQueries = new Dictionary<string, GroundLease>();
        private static readonly Dictionary<ZDOID, GenerationLease> recentGenerations = new Dictionary<ZDOID, GenerationLease>();
        private static readonly Dictionary<string, float> missingInstances = new Dictionary<string, float>();
        private static readonly List<ZDO> audit = new List<ZDO>();
        private static readonly Dictionary<ZDOID, long> requestedOrders = new Dictionary<ZDOID, long>();
        /// <summary>
        /// Cursor of the start-up sweep: which prefab, and how far through the iterative scan.
        /// </summary>
        private static int sweepPrefab = 0, sweepIndex = 0;
        private static bool sweepFound = false;
        /// <summary>
        /// Server counter for order sequences; see WriteOrder.
        /// </summary>
        private static long commandSequence = 0;
        /// <summary>
        /// Client counter shared by every action and rename request; see lastActionSequence.
        /// </summary>
        private static long localActionSequence = 0;
        private static long receivedRulesRevision = 0;
        private static long panelQuerySequence = 0, panelReceivedSequence = 0;
        private static float panelNextQuery = 0f;
        private static CompanionPanelSnapshot panelSnapshot;
        private static bool shuttingDown = false;
        private static int auditPrefab = 0, auditIndex = 0;
        private static RosterStore store;
        private static ZNet session;
        private static bool ready, pendingSummon, snapshotValid, clientCanSummon;
        /// <summary>
        /// nextTick limits Tick to four runs a second, and nextHello to one handshake every 2 s.
        /// snapshotAt is when the last Snapshot arrived, and nextHealthSave limits health saves to
        /// one every 2 s.
        /// </summary>
        private static float nextTick, nextHello, snapshotAt, nextHealthSave;

        /// <summary>
        /// Must run before any Tick. Settings are read first so that Rules is valid before the RPC
        /// that delivers messages is registered.
        /// </summary>
        public static void Initialize(ManualLogSource logger, ConfigFile config, MonoBehaviour host)
        {
            Log = logger; coroutineHost = host;
            settings = new Settings(config);
            RefreshRules();
            rpc = NetworkManager.Instance.AddRPC("TrollCompanion_Protocol2", ReceiveServer, ReceiveClient);
        }
        /// <summary>
        /// If reading fails, the previous Rules stay in place and summoning is disabled. The error
        /// is logged only when its message changes.
        /// </summary>
        private static void RefreshRules()
        {
            try
            {
                localRules = settings.Read(); Rules = localRules.Clone();
                configValid = true; configError = "";
            }
            catch (Exception e)
            {
                configValid = false;
                if (configError != e.Message) Log.LogError("Invalid configuration; summoning disabled: " + e.Message);
                configError = e.Message;
            }
        }
        /// <summary>
        /// Throttled to every 0.25 s. Rules are ticked before the world checks, so configuration
        /// changes are picked up even without a loaded world.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.25f;
            ZNet net = ZNet.instance;
            // A new or missing ZNet instance means a new session, so everything from the previous
            // one is wiped first.
            if (net != session) { ClearSession(); session = net; shuttingDown = false; }
            TickRules();
            if (!net || !ZNetScene.instance || ZDOMan.instance == null || shuttingDown) return;
            if (net.IsServer())
            {
                // If loading fails, store stays non-null but unhealthy, so the world is not
                // reopened every tick.
                if (store == null) OpenWorld();
                if (store != null && store.IsHealthy)
                {
                    // Until the sweep has made the roster ready, none of the normal processing
                    // runs.
                    if (!ready) SweepOldInstances();
                    else { ProcessPendingSpawns(); MaintainRoster(); AuditInstances(); TickActuations(); }
                }
                else if (store != null)
                {
                    // While storage is locked, every pending summon fails as a technical failure,
                    // so it can be refunded if the configuration allows refunds.
                    foreach (SpawnLease lease in pendingSpawns.Values.ToArray())
                        FailSpawn(lease, "Summon failed: companion storage is locked.", true);
                }
                // Recalls are ticked even before ready, so they can finish or time out.
                TickRecalls();
            }
            else TickActuations();
            // The host's own player also sends Hello, which Send handles locally. The message
            // carries the skill and the last received rules revision so the server can tell
            // whether to resend rules.
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() != 0 && Time.unscaledTime >= nextHello)
            {
                nextHello = Time.unscaledTime + 2f;
                Send(Message.Hello, p =>
                {
                    p.Write(Player.m_localPlayer.GetSkillLevel(Skills.SkillType.BloodMagic));
                    p.Write(receivedRulesRevision);
                });
            }
            // Expired tombstones and generation records are cleared here once expired, whether
            // this peer is the server or a client.
            foreach (ZDOID id in tombstones.Where(x => x.Value.Expires < Time.unscaledTime).Select(x => x.Key).ToArray())
                tombstones.Remove(id);
            foreach (ZDOID id in recentGenerations.Where(x => x.Value.Expires < Time.unscaledTime).Select(x => x.Key).ToArray())
                recentGenerations.Remove(id);
            CleanupClientSpawns();
        }
        /// <summary>
        /// The roster file is kept per world id under the config path. Records left Active or
        /// Spawning by a previous run are set to Recalling, because their old network instances are
        /// about to be swept.
        /// </summary>
        private static void OpenWorld()
        {
            long world = ZNet.instance.GetWorldUID();
            store = new RosterStore(Path.Combine(Paths.ConfigPath, "TrollCompanion", "worlds"), world);
            if (!store.Load()) { Log.LogError("Companion roster locked: " + store.Error); return; }
            Log.LogInfo("Companion roster loaded; reconciling old network objects. World " + world);
            Commit(data =>
            {
                foreach (CompanionRecord record in data.Companions)
                    if (record.State == CompanionState.Active || record.State == CompanionState.Spawning)
                        record.State = CompanionState.Recalling;
            });
        }
        /// <summary>
        /// Processes up to 8 iterative batches per tick. Every companion ZDO found is retired. One
        /// that matches a recalling record and is alive has its health buffered first; because
        /// ready is still false here, BufferHealth skips its basis check.
        /// </summary>
        private static void SweepOldInstances()
        {
            for (int batch = 0; sweepPrefab < prefabNames.Length && batch < 8; ++batch)
            {
                sweep.Clear();
                bool complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabNames[sweepPrefab], sweep, ref sweepIndex);
                foreach (ZDO zdo in sweep.ToArray())
                {
                    sweepFound = true;
                    string id = zdo.GetString("trollcompanion_id");
                    CompanionRecord record = store.Data.Companions.FirstOrDefault(r => r.Id == id);
                    if (record != null && record.State == CompanionState.Recalling &&
                        record.Generation == zdo.GetInt("trollcompanion_generation") &&
                        record.ActiveZdo == zdo.m_uid.ToString() && zdo.GetFloat(ZDOVars.s_health, record.Health) > 0f)
                        BufferHealth(record, CaptureHealth(zdo));
                    RetireZdo(zdo);
                }
                if (complete) { ++sweepPrefab; sweepIndex = 0; }
            }
            // Entries leave the retiring set once their ZDO no longer exists. The roster waits
            // until every retired instance is really gone.
            retiring.RemoveWhere(id => ZDOMan.instance.GetZDO(id) == null);
            if (sweepPrefab != prefabNames.Length || retiring.Count != 0) return;
            // If the last pass found anything, the whole scan is repeated. Only a full pass that
            // finds no companion ZDO lets the roster become ready.
            if (sweepFound) { sweepFound = false; sweepPrefab = sweepIndex = 0; return; }
            // Every in-world record becomes Available with its buffered health. ready becomes true
            // only if this commit succeeds.
            ready = Commit(data =>
            {
                foreach (CompanionRecord record in data.Companions)
                {
                    if (record.State != CompanionState.Recalling && record.State != CompanionState.Spawning &&
                        record.State != CompanionState.Active) continue;
                    if (healthUpdates.TryGetValue(record.Id, out HealthSnapshot health)) SaveHealth(record, health);
                    record.State = CompanionState.Available;
                    record.ActiveZdo = "";
                }
            });
            // Buffered health from the sweep is dropped here, including entries the commit did not
            // save.
            healthUpdates.Clear();
            if (ready) Log.LogInfo("Companion roster ready; old instances removed.");
        }
        /// <summary>
        /// Runs each ready tick on the server. It first refreshes stored stats for companions not
        /// in the world, then handles each Active record, completes finished recalls, and saves
        /// buffered health every 2 s.
        /// </summary>
        private static void MaintainRoster()
        {
            RefreshStoredStats();
            foreach (CompanionRecord record in store.Data.Companions.Where(x => x.State == CompanionState.Active).ToArray())
            {
                bool connected = IsConnected(record.OwnerId);
                int capacity = Progression.Capacity(Skill(record.OwnerId), Rules.CapacityCurve);
                ZDO player = PlayerZdo(record.OwnerId);
                ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo(record.ActiveZdo));
                // The companion is recalled when its owner is disconnected, has no character or is
                // dead, or when its slot is at or beyond the current capacity, for example after
                // the skill dropped.
                if (!connected || OwnerHasNoCharacter(record.OwnerId) ||
                    (player != null && player.GetFloat(ZDOVars.s_health, 1f) <= 0f) || record.Slot >= capacity)
                    BeginRecall(record);
                else if (zdo == null) MissingInstance(record);
                else
                {
                    missingInstances.Remove(record.Id);
                    BufferHealth(record, CaptureHealth(zdo));
                    if (zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) RecordDeath(record);
                    else if (zdo.GetInt("trollcompanion_order") == (int)CompanionOrder.Follow && player != null &&
                        Vector3.Distance(zdo.GetPosition(), player.GetPosition()) > Rules.FollowDistance)
                        QueueCatchUp(record);
                    // Progress and name are compared every tick. Queueing an unchanged payload
                    // keeps the existing pending actuation, so nothing extra is sent.
                    SyncProgress(record, zdo);
                    SyncName(record, zdo);
                }
            }
            // A recall is complete once no lease remains and the instance is gone, or was never
            // recorded. FinishRecall only saves health; this step makes the record Available.
            HashSet<string> completed = store.Data.Companions.Where(r =>
                    r.State == CompanionState.Recalling && !IsRecallPending(r) &&
                    (r.ActiveZdo.Length == 0 || ZDOMan.instance.GetZDO(ParseZdo(r.ActiveZdo)) == null))
                .Select(r => r.Id).ToHashSet();
            if (completed.Count != 0)
                Commit(d =>
                {
                    foreach (CompanionRecord r in d.Companions.Where(x => completed.Contains(x.Id)))
                    { r.State = CompanionState.Available; r.ActiveZdo = ""; }
                });
            // Only Active records with positive health are saved. The buffer is cleared only after
            // a successful commit, so a failed save is retried 2 s later.
            if (Time.unscaledTime >= nextHealthSave && healthUpdates.Count > 0)
            {
                nextHealthSave = Time.unscaledTime + 2f;
                var updates = new Dictionary<string, HealthSnapshot>(healthUpdates);
                if (Commit(d =>
                {
                    foreach (CompanionRecord r in d.Companions)
                        if (r.State == CompanionState.Active && updates.TryGetValue(r.Id, out HealthSnapshot health) && health.Health > 0f)
                            SaveHealth(r, health);
                })) healthUpdates.Clear();
            }
        }
        /// <summary>
        /// Client-side gate for the summon spell. A host checks the roster directly. A remote
        /// client relies on the last Snapshot, which counts only for 6 s; Hello every 2 s keeps it
        /// fresh.
        /// </summary>
        public static bool CanSummon(out string reason)
        {
            if (!configValid) { reason = "Invalid TrollCompanion configuration."; return false; }
            if (Rules.DiagnosticOnly) { reason = "TrollCompanion is in diagnostic mode."; return false; }
            if (!PrefabCatalog.CanUseVariant(Rules.Variant, out reason)) return false;
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead()) { reason = "No living summoner."; return false; }
            if (Player.m_localPlayer.InInterior()) { reason = "There is no safe space for a troll here."; return false; }
            if (pendingSummon) { reason = "Waiting for summon confirmation."; return false; }
            if (ZNet.instance && ZNet.instance.IsServer())
                return Available(Player.m_localPlayer.GetPlayerID(), out reason) != null;
            reason = clientReason;
            return snapshotValid && Time.unscaledTime - snapshotAt < 6f && clientCanSummon;
        }
        /// <summary>
        /// The cast id must be a 32-hex-digit GUID, because the server keys outcomes and refunds by
        /// it. pendingSummon blocks further casts until a Snapshot or SummonOutcome arrives, or
        /// until Send finds no server.
        /// </summary>
        public static void RequestSummon(Vector3 position, string castId)
        {
            if (castId.Length != 32 || !Guid.TryParseExact(castId, "N", out _)) return;
            ZDOID casterId = Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            pendingSummon = true;
            Send(Message.Summon, p =>
            {
                p.Write(++localActionSequence); p.Write(LocalSkill()); p.Write(position);
                p.Write(castId); p.Write(casterId);
            });
        }
        public static void RequestRecall()
        {
            Send(Message.Recall, p => p.Write(++localActionSequence));
        }
        public static void RequestFollow() { RequestOrder(Vector3.zero, ZDOID.None, false, true); }
        public static void RequestOrder(Vector3 point, ZDOID enemy, bool focus) { RequestOrder(point, enemy, focus, false); }
        /// <summary>
        /// Follow takes precedence over focus. Follow sends a zero point because the server uses
        /// each companion's own position for it.
        /// </summary>
        private static void RequestOrder(Vector3 point, ZDOID enemy, bool focus, bool follow)
        {
            Send(Message.Order, p =>
            {
                p.Write(++localActionSequence);
                p.Write((int)(follow ? CompanionOrder.Follow : focus ? CompanionOrder.FocusTarget : CompanionOrder.AttackMove));
                p.Write(point); p.Write(enemy);
            });
        }
        /// <summary>
        /// The server cancels pending summons and sends every active companion a catch-up query
        /// after a portal.
        /// </summary>
        public static void ReportPortal() { Send(Message.Portal, _ => { }); }
        public static void ReportDeath(CompanionAgent agent) { AgentEvent(Message.Death, agent); }
        public static void ReportHealth(CompanionAgent agent) { AgentEvent(Message.Health, agent); }
        public static void RequestCatchUp(CompanionAgent agent) { AgentEvent(Message.CatchUp, agent); }
        public static void ReportStuck(CompanionAgent agent) { AgentEvent(Message.Stuck, agent); }
        /// <summary>
        /// Only the peer that owns the victim's network object reports the kill, and AwardKill
        /// checks the sender against the victim's owner.
        /// </summary>
        public static void ReportKill(CompanionAgent killer, Character victim)
        {
            ZNetView view = victim.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner() || !killer.View || !killer.View.IsValid()) return;
            Send(Message.Kill, p =>
            {
                p.Write(killer.CompanionId); p.Write(killer.Generation);
                p.Write(killer.View.GetZDO().m_uid); p.Write(view.GetZDO().m_uid);
            });
        }
        /// <summary>
        /// Sends id, generation and instance, then a health sample; the sample advances the
        /// sequence when this peer owns the ZDO.
        /// </summary>
        private static void AgentEvent(Message kind, CompanionAgent agent)
        {
            if (!agent.View || !agent.View.IsValid()) return;
            Send(kind, p =>
            {
                p.Write(agent.CompanionId); p.Write(agent.Generation); p.Write(agent.View.GetZDO().m_uid);
                WriteHealth(p, SampleOwnerHealth(agent.View.GetZDO()));
            });
        }
        /// <summary>
        /// Every request starts with its kind and a fresh request GUID, which the server uses to
        /// drop duplicates. On a host the package is rewound and handled locally under the host's
        /// own UID.
        /// </summary>
        private static void Send(Message kind, Action<ZPackage> write)
        {
            if (!ZNet.instance || rpc == null) return;
            var package = new ZPackage();
            package.Write((int)kind);
            package.Write(Guid.NewGuid().ToString("N"));
            write(package);
            if (ZNet.instance.IsServer())
            {
                package.SetPos(0);
                HandleServer(ZNet.GetUID(), package);
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null) { rpc.SendPackage(server.m_uid, package); return; }
            // With no server peer the request cannot be delivered, so the summon wait is cleared
            // and CanSummon does not stay blocked.
            pendingSummon = false;
        }
        /// <summary>
        /// Server messages are handled only when this instance really is the server.
        /// </summary>
        private static IEnumerator ReceiveServer(long sender, ZPackage package)
        {
            if (ZNet.instance && ZNet.instance.IsServer()) HandleServer(sender, package);
            yield break;
        }
        /// <summary>
        /// Replies are accepted only when they come from the current server peer.
        /// </summary>
        private static IEnumerator ReceiveClient(long sender, ZPackage package)
        {
            ZNetPeer server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            if (server != null && server.m_uid == sender) HandleReply(package);
            yield break;
        }
        /// <summary>
        /// Order: identity preparation, header, duplicate check, owner resolution, then dispatch.
        /// Results and acknowledgments carry their own matching data and are dispatched before the
        /// readiness checks. Any exception, including reads past the end of a short package,
        /// rejects the request.
        /// </summary>
        private static void HandleServer(long sender, ZPackage p)
        {
            try
            {
                // A remote sender must be a ready peer. A new connection object for the same UID
                // resets that peer's protocol state.
                if (sender != ZNet.GetUID())
                {
                    ZNetPeer peer = ZNet.instance.GetPeer(sender);
                    if (peer == null || !peer.IsReady()) return;
                    PreparePeerConnection(sender, peer);
                }
                else if (Player.m_localPlayer) PreparePeerConnection(sender, ZNet.instance);
                Message kind = (Message)p.ReadInt();
                string request = p.ReadString();
                // The request id must be a 32-hex-digit GUID, and a repeated id is ignored.
                if (request.Length != 32 || !Guid.TryParseExact(request, "N", out _)) return;
                if (!seenRequests.TryGetValue(sender, out HashSet<string> seen))
                    seenRequests[sender] = seen = new HashSet<string>();
                if (!seen.Add(request)) return;
                // owner is 0 while the sender's character identity cannot be resolved or bound.
                long owner = ResolveOwner(sender, out _, out string identityReason);
                if (kind == Message.PanelQuery) { ReceivePanelQuery(sender, owner, p); return; }
                if (kind == Message.ActuationAck) { HandleActuationAck(sender, p); return; }
                if (kind == Message.RecallSnapshotResult) { HandleRecallSnapshotResult(sender, p); return; }
                if (kind == Message.SpawnResult) { ReceiveSpawnResult(sender, p); return; }
                if (kind == Message.GroundResult) { ReceiveGroundResult(sender, p); return; }
                if (kind == Message.Hello)
                {
                    float skill = p.ReadSingle();
                    // A client reporting another rules revision has its sent marker cleared, so
                    // SendRules sends the current rules again.
                    if (p.ReadLong() != rulesRevision) sentRules.Remove(sender);
                    SendRules(sender);
                    // Before the identity resolves, the client gets a negative Snapshot and the
                    // warning is logged at most once every 30 s per peer.
                    if (owner == 0)
                    {
                        if (!nextIdentityWarning.TryGetValue(sender, out float warnAt) || Time.unscaledTime >= warnAt)
                        {
                            nextIdentityWarning[sender] = Time.unscaledTime + 30f;
                            Log.LogWarning("TrollCompanion handshake waiting for peer " + sender + ": " + identityReason);
                        }
                        Reply(sender, Message.Snapshot, response =>
                        {
                            response.Write(false); response.Write("Synchronizing player identity.");
                        });
                        return;
                    }
                    // SetSkill throws on a value outside 0–100, and the catch below rejects the
                    // whole Hello.
                    SetSkill(owner, skill);
                    if (confirmedHello.Add(sender))
                        Log.LogInfo("TrollCompanion handshake confirmed for peer " + sender + "; character " + owner + ".");
                    // Slots are added up to the capacity for the reported skill, for example a
                    // skill that now allows 3 companions when 2 records exist.
                    if (ready && store != null && store.IsHealthy)
                    {
                        int count = Progression.Capacity(Skill(owner), Rules.CapacityCurve);
                        if (store.Data.Companions.Count(x => x.OwnerId == owner) < count)
                            Commit(d => RosterOperations.EnsureSlots(d, owner, count));
                    }
                    Snapshot(sender, owner);
                    return;
                }
                // Summons are dispatched before the readiness check because ReceiveSummon reports
                // readiness problems through SummonOutcome, so the client can settle the cast.
                if (kind == Message.Summon) { ReceiveSummon(sender, owner, p); return; }
                if (!ready || store == null || !store.IsHealthy)
                {
                    Notice(sender, "Companion roster is not ready or is locked.");
                    Snapshot(sender, owner);
                    return;
                }
                if (kind == Message.Rename) { RenameCompanion(sender, owner, p); return; }
                if (kind == Message.RecallOne) { ReceiveRecallOne(sender, owner, p); return; }
                // Recall and Order must carry a sequence above the sender's last accepted one;
                // older or repeated ones are ignored.
                if (kind == Message.Recall || kind == Message.Order)
                {
                    long sequence = p.ReadLong();
                    if (owner == 0 || sequence <= 0 ||
                        (lastActionSequence.TryGetValue(sender, out long lastSequence) && sequence <= lastSequence)) return;
                    lastActionSequence[sender] = sequence;
                    // A recall also cancels summons still arriving, so nothing appears after the
                    // player recalled.
                    if (kind == Message.Recall)
                    {
                        foreach (CompanionRecord record in store.Data.Companions.Where(x =>
                                     x.OwnerId == owner && x.State == CompanionState.Active))
                            BeginRecall(record);
                        foreach (SpawnLease lease in pendingSpawns.Values.Where(x => x.Owner == owner).ToArray())
                            FailSpawn(lease, "Summon recalled during arrival.", false);
                        Notice(sender, "Recalling companions.");
                    }
                    else IssueOrder(sender, owner, (CompanionOrder)p.ReadInt(), p.ReadVector3(), p.ReadZDOID());
                    Snapshot(sender, owner);
                    return;
                }
                // After a portal, pending summons are cancelled and every active companion is sent
                // a ground query to catch up near its owner.
                if (kind == Message.Portal)
                {
                    if (owner == 0) return;
                    foreach (SpawnLease lease in pendingSpawns.Values.Where(x => x.Owner == owner).ToArray())
                        FailSpawn(lease, "Summon cancelled after a portal transition.", false);
                    foreach (CompanionRecord record in store.Data.Companions.Where(r =>
                                 r.OwnerId == owner && r.State == CompanionState.Active))
                        QueueCatchUp(record);
                    return;
                }
                // The remaining messages are agent events. Each starts with id, generation and
                // instance; Kill adds a victim id, and the others add a health sample.
                string id = p.ReadString(); int generation = p.ReadInt(); ZDOID activeId = p.ReadZDOID();
                if (id.Length > 64) return;
                if (kind == Message.Kill) { AwardKill(sender, id, generation, activeId, p.ReadZDOID()); return; }
                // The event must refer to the record's current instance while it is Active. Death
                // is also accepted while Recalling, so a companion that dies during recall
                // finishes as a death.
                CompanionRecord target = store.Data.Companions.FirstOrDefault(r =>
                    r.Id == id && r.Generation == generation && r.ActiveZdo == activeId.ToString() &&
                    (r.State == CompanionState.Active || (kind == Message.Death && r.State == CompanionState.Recalling)));
                if (target == null) return;
                HealthSnapshot health = ReadHealth(p);
                float value = health.Health;
                if (!Finite(value) || health.Generation != generation) return;
                ZDO zdo = ZDOMan.instance.GetZDO(activeId);
                // The sender must own the ZDO. If the ZDO is already destroyed, the tombstone must
                // show the sender as its last owner.
                if (!(zdo != null ? zdo.GetOwner() == sender
                        : tombstones.TryGetValue(activeId, out Tombstone tombstone) && tombstone.Owner == sender)) return;
                if (kind == Message.Death)
                {
                    // A Death report counts only when its health is zero or below.
                    if (value <= 0f)
                    {
                        if (target.State == CompanionState.Recalling) ConfirmRecallDeath(target);
                        else RecordDeath(target);
                    }
                }
                else if (kind == Message.Health && value > 0f) BufferHealth(target, health);
                else if (kind == Message.CatchUp) QueueCatchUp(target);
                else if (kind == Message.Stuck)
                    NoticeOwner(target.OwnerId, "The troll cannot reach its destination and is holding position.");
            }
            catch (Exception e)
            {
                Log.LogWarning("TrollCompanion request rejected: " + e.Message);
            }
        }
        /// <summary>
        /// Returns the lowest-slot record within capacity that is Available, or Recovering with its
        /// cooldown over, and whose generation can still increase. For example, with capacity 2,
        /// slot 0 Active and slot 1 still cooling down, it returns null with the "All companion
        /// slots" reason.
        /// </summary>
        private static CompanionRecord Available(long owner, out string reason)
        {
            reason = "Preparing companion roster.";
            if (!ready || store == null || !store.IsHealthy || !configValid) return null;
            if (Rules.DiagnosticOnly) { reason = "Diagnostic-only mode is enabled."; return null; }
            if (!PrefabCatalog.CanUseVariant(Rules.Variant, out reason)) return null;
            ZDO player = PlayerZdo(owner);
            if (player == null || player.GetFloat(ZDOVars.s_health, 1f) <= 0f) { reason = "No living owner."; return null; }
            int capacity = Progression.Capacity(Skill(owner), Rules.CapacityCurve);
            CompanionRecord record = store.Data.Companions.Where(r => r.OwnerId == owner && r.Slot < capacity)
                .OrderBy(r => r.Slot).ToArray()
                .FirstOrDefault(r => (r.State == CompanionState.Available || r.State == CompanionState.Recovering) &&
                    r.ReadyAtUtcTicks <= DateTime.UtcNow.Ticks && r.Generation < int.MaxValue);
            reason = record != null ? "" : "All companion slots are active, being recalled or recovering.";
            return record;
        }
        /// <summary>
        /// The server takes ownership and sets tc_retired, so actuations and recall matches skip
        /// the ZDO. A loaded object is flagged as removing and has its drops disabled before it is
        /// destroyed. The id stays in retiring until the ZDO disappears.
        /// </summary>
        private static void RetireZdo(ZDO zdo)
        {
            retiring.Add(zdo.m_uid);
            zdo.SetOwner(ZNet.GetUID());
            zdo.Set("tc_retired", true);
            GameObject go = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (go)
            {
                CompanionAgent agent = go.GetComponent<CompanionAgent>();
                if (agent) agent.IsRemoving = true;
                CharacterDrop drops = go.GetComponent<CharacterDrop>();
                if (drops) drops.SetDropsEnabled(false);
                ZNetScene.instance.Destroy(go);
                return;
            }
            ZDOMan.instance.DestroyZDO(zdo);
        }
        /// <summary>
        /// Casts down from 8 m above the point for up to 24 m. The hit surface must have normal.y
        /// of at least 0.65 (slopes up to about 49 degrees) and lie more than 0.2 m above water. A
        /// capsule of radius 1.25 from 1.6 m to 5 m above the spot must be clear of solids and
        /// characters.
        /// </summary>
        private static bool SafeGround(Vector3 requested, out Vector3 result)
        {
            result = default(Vector3);
            if (!Finite(requested) || Character.InInterior(requested)) return false;
            int ground = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            if (ground == 0 || !Physics.Raycast(requested + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 24f, ground,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < 0.65f) return false;
            result = hit.point + Vector3.up * 0.1f;
            if (ZoneSystem.instance && result.y < ZoneSystem.instance.m_waterLevel + 0.2f) return false;
            int blockers = LayerMask.GetMask("Default", "static_solid", "piece", "character", "character_net", "character_ghost");
            return !Physics.CheckCapsule(result + Vector3.up * 1.6f, result + Vector3.up * 5f, 1.25f, blockers,
                QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Called on the server before any ZDO is destroyed. Only character prefabs get a 30 s
        /// tombstone, so late kill and death reports can still be checked.
        /// </summary>
        public static void BeforeZdoDestroyed(ZDOID id)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (!prefab || !prefab.GetComponent<Character>()) return;
            tombstones[id] = new Tombstone
            {
                Owner = zdo.GetOwner(), Prefab = zdo.GetPrefab(), Tamed = zdo.GetBool(ZDOVars.s_tamed),
                Aggravated = zdo.GetBool(ZDOVars.s_aggravated), Position = zdo.GetPosition(),
                Expires = Time.unscaledTime + 30f
            };
        }
        public static void BeforeDisconnect(ZNetPeer peer)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            // The identity bound to this connection is tried first. The live lookup is used only
            // while this exact peer object is still registered.
            long owner = peerIdentities.BoundCharacter(peer.m_uid, peer);
            if (owner == 0 && ZNet.instance.GetPeer(peer.m_uid) == peer) owner = OwnerFromPeer(peer.m_uid);
            // The departing owner's active companions are recalled and their pending summons
            // cancelled.
            if (owner != 0 && ready && store != null && store.IsHealthy)
            {
                foreach (CompanionRecord record in store.Data.Companions.Where(r =>
                             r.OwnerId == owner && r.State == CompanionState.Active))
                    BeginRecall(record);
                foreach (SpawnLease lease in pendingSpawns.Values.Where(x => x.Owner == owner).ToArray())
                    FailSpawn(lease, "Summon cancelled because the connection ended.", false);
            }
            if (peerIdentities.Forget(peer.m_uid, peer)) ClearPeerProtocol(peer.m_uid);
        }
        /// <summary>
        /// Active companions are recalled. The pending recalls are then finished at once from
        /// conservative values, because no owner reply can arrive during shutdown.
        /// </summary>
        public static void Shutdown()
        {
            shuttingDown = true;
            if (store != null && store.IsHealthy && ZNet.instance && ZNet.instance.IsServer() &&
                ZDOMan.instance != null && ZNetScene.instance)
                foreach (CompanionRecord record in store.Data.Companions.Where(r => r.State == CompanionState.Active))
                    BeginRecall(record);
            FinishRecallsForShutdown();
            ClearSession();
        }
        /// <summary>
        /// Resets every session field, including actuation, recall, panel, rule and cast state.
        /// </summary>
        private static void ClearSession()
        {
            store = null; ready = false; pendingSummon = false; snapshotValid = false; clientCanSummon = false;
            clientReason = "Synchronizing companion roster.";
            sweepPrefab = sweepIndex = 0;
            commandSequence = localActionSequence = 0;
            sweepFound = false;
            skills.Clear(); healthUpdates.Clear(); seenRequests.Clear(); rewarded.Clear(); tombstones.Clear();
            sweep.Clear(); retiring.Clear(); lastSpawn.Clear(); lastActionSequence.Clear(); pendingSpawns.Clear();
            clientSpawns.Clear(); clientPermits.Clear(); clientArrivals.Clear(); groundQueries.Clear();
            recentGenerations.Clear(); missingInstances.Clear();
            auditPrefab = auditIndex = 0;
            ClearActuations();
            ClearRecalls();
            requestedOrders.Clear();
            nextHello = nextHealthSave = 0f;
            peerIdentities.Clear(); nextIdentityWarning.Clear(); confirmedHello.Clear();
            summonCasts.Clear(); settledSummonCasts.Clear();
            StaffControls.ClearCastSession();
            renameSequences.Clear();
            ClearPanelSession();
            ClearRulesSession();
        }
        /// <summary>
        /// can needs a resolved owner. The second call only obtains the reason text; for owner 0 it
        /// reports "No living owner."
        /// </summary>
        private static void Snapshot(long peer, long owner)
        {
            bool can = owner != 0 && Available(owner, out _) != null;
            Available(owner, out string reason);
            Reply(peer, Message.Snapshot, p => { p.Write(can); p.Write(reason); });
        }
        private static void Notice(long peer, string text, bool marker = false, Vector3 position = default(Vector3))
        {
            Reply(peer, Message.Notice, p => { p.Write(text); p.Write(marker); p.Write(position); });
        }
        /// <summary>
        /// Nothing is sent when the owner has no connected peer.
        /// </summary>
        private static void NoticeOwner(long owner, string text)
        {
            long peer = PeerForOwner(owner);
            if (peer != 0) Notice(peer, text);
        }
        /// <summary>
        /// Server-to-client messages carry no request GUID. A reply addressed to the host's own UID
        /// is handled locally.
        /// </summary>
        private static void Reply(long peer, Message kind, Action<ZPackage> write)
        {
            var package = new ZPackage();
            package.Write((int)kind);
            write(package);
            if (peer == ZNet.GetUID())
            {
                package.SetPos(0);
                HandleReply(package);
                return;
            }
            rpc.SendPackage(peer, package);
        }
        /// <summary>
        /// Dispatches server messages on the receiving side. A malformed or rejected message,
        /// including a thrown validation error, is logged and dropped.
        /// </summary>
        private static void HandleReply(ZPackage p)
        {
            try
            {
                Message kind = (Message)p.ReadInt();
                if (kind == Message.RulesSnapshot) ReceiveRules(p);
                else if (kind == Message.PanelSnapshot) ReceivePanelSnapshot(p);
                else if (kind == Message.SpawnPermit) ExecuteSpawn(p);
                else if (kind == Message.SummonOutcome)
                {
                    string castId = p.ReadString(); bool success = p.ReadBool(), refund = p.ReadBool();
                    string reason = p.ReadString();
                    pendingSummon = false;
                    StaffControls.CompleteSummon(castId, success, refund, reason);
                }
                else if (kind == Message.CancelArrival) CancelClientArrival(p.ReadString());
                else if (kind == Message.Actuation) HandleActuation(p);
                else if (kind == Message.RecallSnapshot) HandleRecallSnapshot(p);
                else if (kind == Message.GroundQuery) ExecuteGroundQuery(p);
                else if (kind == Message.Snapshot)
                {
                    // Stores the server's verdict and timestamps it for CanSummon's 6 s freshness
                    // window. Any Snapshot also ends the summon wait.
                    clientCanSummon = p.ReadBool(); clientReason = p.ReadString();
                    snapshotAt = Time.unscaledTime;
                    if (!snapshotValid) Log.LogInfo("TrollCompanion network: received the first roster response from the server.");
                    snapshotValid = true; pendingSummon = false;
                }
                else if (kind == Message.Notice)
                {
                    Notify(p.ReadString());
                    bool marker = p.ReadBool(); Vector3 position = p.ReadVector3();
                    if (marker) StaffControls.ShowMarker(position);
                }
                else if (kind == Message.SkillReward)
                {
                    // A reward is applied only for the local character, only with a finite
                    // non-negative amount, and only once per event id.
                    string eventId = p.ReadString(); long owner = p.ReadLong(); float xp = p.ReadSingle();
                    if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == owner && Finite(xp) && xp >= 0f &&
                        rewarded.Add(eventId))
                        Player.m_localPlayer.RaiseSkill(Skills.SkillType.BloodMagic, xp);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Invalid server response: " + e.Message);
            }
        }
        public static void Notify(string text)
        {
            Log.LogInfo(text);
            if (settings.Local.ShowMessages && MessageHud.instance)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }
        /// <summary>
        /// A failed save clears ready. Tick then runs SweepOldInstances again, which retires every
        /// companion instance before the roster can become ready.
        /// </summary>
        private static bool Commit(Action<RosterData> mutate)
        {
            if (store == null) return false;
            if (store.Commit(mutate)) return true;
            ready = false;
            Log.LogError("Unable to save companion data; actions disabled: " + store.Error);
            return false;
        }
        private static float LocalSkill()
        {
            if (!Player.m_localPlayer) return 0f;
            return Player.m_localPlayer.GetSkillLevel(Skills.SkillType.BloodMagic);
        }
        /// <summary>
        /// Throws on NaN, infinite or out-of-range values; callers run inside HandleServer's catch.
        /// </summary>
        private static void SetSkill(long owner, float value)
        {
            if (!Finite(value) || value < 0f || value > 100f) throw new ArgumentException("Invalid skill value.");
            skills[owner] = value;
        }
        private static float Skill(long owner) => skills.TryGetValue(owner, out float value) ? value : 0f;
        private static bool IsConnected(long owner) => PeerForOwner(owner) != 0;
        /// <summary>
        /// False when the owner is not connected. Otherwise true when the host has no local player,
        /// or when the peer's character id is none.
        /// </summary>
        private static bool OwnerHasNoCharacter(long owner)
        {
            long peer = PeerForOwner(owner);
            if (peer == 0) return false;
            if (peer == ZNet.GetUID()) return !Player.m_localPlayer;
            ZNetPeer connection = ZNet.instance.GetPeer(peer);
            return connection != null && connection.m_characterID.IsNone();
        }
        private static long OwnerFromPeer(long sender) => ResolveOwner(sender, out _, out _);
        /// <summary>
        /// Forgets everything tracked per peer, so a reconnect under the same UID starts with fresh
        /// sequences and duplicate sets.
        /// </summary>
        private static void ClearPeerProtocol(long peer)
        {
            sentRules.Remove(peer); panelRateLimits.Remove(peer); seenRequests.Remove(peer);
            lastActionSequence.Remove(peer); renameSequences.Remove(peer); nextIdentityWarning.Remove(peer);
            confirmedHello.Remove(peer); summonCasts.Remove(peer); settledSummonCasts.Remove(peer);
        }
        /// <summary>
        /// Clears the peer's protocol state when the identity bindings report that a new connection
        /// has begun for that UID.
        /// </summary>
        private static void PreparePeerConnection(long peer, object connection)
        {
            if (peerIdentities.BeginConnection(peer, connection)) ClearPeerProtocol(peer);
        }
        /// <summary>
        /// Maps a sender to the player id stored on its character ZDO. The host uses its local
        /// player's view and a remote peer its announced character id. peerIdentities.TryBind must
        /// accept the binding, and returns 0 with a reason when it does not.
        /// </summary>
        private static long ResolveOwner(long sender, out ZDO character, out string reason)
        {
            character = null;
            reason = "The network world is not ready.";
            if (!ZNet.instance || !ZNetScene.instance || ZDOMan.instance == null || sender == 0) return 0;
            object connection;
            ZDOID characterId;
            if (sender == ZNet.GetUID())
            {
                if (!Player.m_localPlayer) { reason = "Local player is unavailable."; return 0; }
                ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) { reason = "The local player has no network object yet."; return 0; }
                connection = ZNet.instance;
                characterId = view.GetZDO().m_uid;
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || !peer.IsReady()) { reason = "The sender is not a connected peer."; return 0; }
                connection = peer;
                characterId = peer.m_characterID;
            }
            PreparePeerConnection(sender, connection);
            if (characterId.IsNone()) { reason = "Waiting for native character identity synchronization."; return 0; }
            ZDO zdo = ZDOMan.instance.GetZDO(characterId);
            if (zdo == null) { reason = "The announced player ZDO has not arrived yet."; return 0; }
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            long playerId = zdo.GetLong(ZDOVars.s_playerID);
            if (!peerIdentities.TryBind(sender, connection, zdo.m_uid.UserID, zdo.GetOwner(), playerId,
                    prefab && prefab.GetComponent<Player>(), out reason)) return 0;
            character = zdo;
            return playerId;
        }
        /// <summary>
        /// Checks the local host first, then each ready peer, by bound identity or fresh
        /// resolution. Returns 0 when no connected peer controls that character.
        /// </summary>
        private static long PeerForOwner(long owner)
        {
            if (owner == 0 || !ZNet.instance) return 0;
            long local = ZNet.GetUID();
            if (peerIdentities.BoundCharacter(local, ZNet.instance) == owner || OwnerFromPeer(local) == owner) return local;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && (peerIdentities.BoundCharacter(peer.m_uid, peer) == owner ||
                                       OwnerFromPeer(peer.m_uid) == owner))
                    return peer.m_uid;
            return 0;
        }
        private static CompanionAgent FindAgent(ZDOID id)
        {
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go ? go.GetComponent<CompanionAgent>() : null;
        }
        /// <summary>
        /// Accepts only "user:id" text in invariant culture. Empty or malformed text, such as an
        /// unset ActiveZdo, yields ZDOID.None.
        /// </summary>
        private static ZDOID ParseZdo(string text)
        {
            string[] parts = text.Split(':');
            if (parts.Length != 2 ||
                !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user) ||
                !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                return ZDOID.None;
            return new ZDOID(user, id);
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        /// <summary>
        /// settings.Tick reports new rules when the configuration changed. A server or offline
        /// instance adopts them if they differ and increases the revision, which forces a resend to
        /// every peer. Clients keep their local copy but go on using the server's rules.
        /// </summary>
        private static void TickRules()
        {
            if (settings.Tick(out RuntimeRules updated))
            {
                localRules = updated;
                if (!ZNet.instance || ZNet.instance.IsServer())
                {
                    if (!configValid || Rules.Serialize() != updated.Serialize())
                    {
                        Rules = updated.Clone();
                        ++rulesRevision;
                        sentRules.Clear();
                        Log.LogInfo("Server configuration accepted; companion stats are being synchronized.");
                    }
                    configValid = true;
                }
            }
            if (settings.LastError != lastSettingsError)
            {
                lastSettingsError = settings.LastError;
                if (lastSettingsError.Length > 0)
                    Log.LogError("Configuration rejected; the last accepted rules remain active: " + lastSettingsError);
            }
            // The server offers the rules to every ready peer each tick, and SendRules skips peers
            // already up to date.
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) SendRules(peer.m_uid);
        }
        /// <summary>
        /// An invalid configuration is sent as valid = false with empty rules, which disables
        /// summoning on clients.
        /// </summary>
        private static void SendRules(long peer)
        {
            if (peer == ZNet.GetUID()) return;
            if (sentRules.TryGetValue(peer, out long sent) && sent == rulesRevision) return;
            sentRules[peer] = rulesRevision;
            Reply(peer, Message.RulesSnapshot, p =>
            {
                p.Write(rulesRevision); p.Write(configValid); p.Write(configValid ? Rules.Serialize() : "");
            });
        }
        /// <summary>
        /// Only newer revisions of at most 16384 characters are accepted. Validate throws on bad
        /// rules and HandleReply catches it, so the previous rules stay.
        /// </summary>
        private static void ReceiveRules(ZPackage p)
        {
            if (!ZNet.instance || ZNet.instance.IsServer()) return;
            long revision = p.ReadLong(); bool valid = p.ReadBool(); string serialized = p.ReadString();
            if (revision <= receivedRulesRevision || revision <= 0 || serialized.Length > 16384) return;
            if (!valid) { configValid = false; receivedRulesRevision = revision; return; }
            RuntimeRules rules = RuntimeRules.ReadSerialized(serialized);
            rules.Validate();
            Rules = rules;
            rulesRevision = receivedRulesRevision = revision;
            configValid = true;
        }
        /// <summary>
        /// Clients start a session without valid rules until the server's arrive; a server starts
        /// from its own configuration.
        /// </summary>
        private static void ClearRulesSession()
        {
            sentRules.Clear();
            receivedRulesRevision = 0;
            rulesRevision = 1;
            Rules = localRules.Clone();
            configValid = settings.HasValidConfiguration && (!ZNet.instance || ZNet.instance.IsServer());
        }
        public static void DisposeSettings() { settings.Dispose(); }
        /// <summary>
        /// Only the owner of an authorized, active companion may rename it. The name is normalized
        /// locally to at most 10 characters, and the author must resolve and be valid before
        /// anything is sent.
        /// </summary>
        public static void RequestRename(CompanionAgent agent, string text)
        {
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || !agent.Authorized || agent.IsRemoving || agent.OwnerId != player.GetPlayerID())
            { Notify("Only the owner can rename this active companion."); return; }
            if (!CompanionNameRules.TryNormalize(text, out string name))
            { Notify("Invalid name: use at most 10 characters, with no control characters."); return; }
            string author;
            try { author = CompanionNameDisplay.GetLocalAuthor(); }
            catch (Exception e)
            {
                Log.LogWarning("Unable to resolve the name author: " + e.GetType().Name);
                Notify("Unable to save the name.");
                return;
            }
            if (!CompanionNameRules.IsValid(name, author) || !CompanionNameDisplay.NativeAuthorValid(author))
            { Notify("Unable to save the name: invalid name data."); return; }
            long sequence = ++localActionSequence;
            Send(Message.Rename, p =>
            {
                p.Write(agent.CompanionId); p.Write(agent.Generation); p.Write(agent.View.GetZDO().m_uid);
                p.Write(sequence); p.Write(name); p.Write(author);
            });
        }
        /// <summary>
        /// The rename is checked against the record and must target either the current active or
        /// recalling instance, or an instance retired within the last 30 s. Renames from a sender
        /// must arrive with increasing sequences per companion.
        /// </summary>
        private static void RenameCompanion(long sender, long owner, ZPackage p)
        {
            string id = p.ReadString(); int generation = p.ReadInt(); ZDOID instance = p.ReadZDOID();
            long sequence = p.ReadLong(); string text = p.ReadString(), author = p.ReadString();
            if (owner == 0 || id.Length > 64 || generation <= 0 || instance.IsNone() || sequence <= 0 ||
                !CompanionNameRules.TryNormalize(text, out string name) || !CompanionNameRules.IsValid(name, author) ||
                !CompanionNameDisplay.NativeAuthorValid(author)) return;
            CompanionRecord record = store.Data.Companions.FirstOrDefault(r =>
                r.Id == id && r.OwnerId == owner && r.Generation == generation);
            if (record == null) { Notice(sender, "Rename rejected: the companion instance changed."); return; }
            ZDO zdo = ZDOMan.instance.GetZDO(instance);
            bool active = (record.State == CompanionState.Active || record.State == CompanionState.Recalling) &&
                record.ActiveZdo == instance.ToString() && zdo != null && Matches(record, zdo);
            bool recentlyRetired = recentGenerations.TryGetValue(instance, out GenerationLease lease) &&
                lease.Id == id && lease.Generation == generation && lease.Expires >= Time.unscaledTime;
            if (!active && !recentlyRetired) { Notice(sender, "Rename rejected: the companion instance changed."); return; }
            if (!renameSequences.TryGetValue(sender, out Dictionary<string, long> sequences))
                renameSequences[sender] = sequences = new Dictionary<string, long>();
            // An older or repeated rename sequence is ignored without a notice.
            if (sequences.TryGetValue(id, out long lastSequence) && sequence <= lastSequence) return;
            bool renamed = false;
            if (!Commit(data =>
            {
                CompanionRecord current = data.Companions.FirstOrDefault(r => r.Id == id);
                if (current != null)
                    renamed = RosterOperations.TryRename(current, owner, generation, instance.ToString(), name, author,
                        recentlyRetired);
            }))
            { Notice(sender, "Unable to save the name: companion storage is locked."); return; }
            if (!renamed) { Notice(sender, "Rename rejected: the companion instance changed."); return; }
            // The sequence is recorded only after a successful save, so a rejected attempt does
            // not block a later one.
            sequences[id] = sequence;
            // Only an Active companion with a live, unretired instance is sent the name now;
            // others get it from SyncName or the next summon permit.
            if (zdo != null && !zdo.GetBool("tc_retired") && record.State == CompanionState.Active)
                QueueName(zdo, name, author);
            Notice(sender, name.Length == 0 ? "Default name saved." : "Companion name saved.");
        }
        /// <summary>
        /// A host-authored record also matches when the ZDO shows the promoted host author. Any
        /// other difference queues a name actuation.
        /// </summary>
        private static void SyncName(CompanionRecord record, ZDO zdo)
        {
            if (!Matches(record, zdo) || zdo.GetBool("tc_retired")) return;
            string currentAuthor = zdo.GetString(ZDOVars.s_tamedNameAuthor);
            bool sameAuthor = currentAuthor == record.CustomNameAuthor ||
                (record.CustomNameAuthor == "host" && CompanionNameDisplay.IsPromotedHostAuthor(currentAuthor));
            if (zdo.GetString(ZDOVars.s_tamedName) != record.CustomName || !sameAuthor)
                QueueName(zdo, record.CustomName, record.CustomNameAuthor);
        }
        internal static CompanionPanelSnapshot PanelSnapshot => panelSnapshot;
        /// <summary>
        /// A panel snapshot counts as fresh for 4 s after it is received.
        /// </summary>
        internal static bool PanelFresh => panelSnapshot != null &&
            Time.unscaledTime - panelSnapshot.ReceivedAt < 4f;
        /// <summary>
        /// A new GUID starts each session, so ReceivePanelSnapshot rejects answers to an earlier
        /// session.
        /// </summary>
        internal static void OpenPanelSession()
        {
            panelSession = Guid.NewGuid().ToString("N"); panelQuerySequence = panelReceivedSequence = 0;
            panelSnapshot = null; panelRecalls.Clear(); panelNextQuery = 0f;
        }
        internal static void EndPanelSession() { panelSession = ""; panelSnapshot = null; panelRecalls.Clear(); }
        /// <summary>
        /// Polls at most once a second while a panel session is open.
        /// </summary>
        internal static void PollPanel()
        {
            if (panelSession.Length == 0 || Time.unscaledTime < panelNextQuery ||
                !Player.m_localPlayer || !ZNet.instance) return;
            panelNextQuery = Time.unscaledTime + 1f;
            string token = panelSession; long query = ++panelQuerySequence;
            Send(Message.PanelQuery, p => { p.Write(token); p.Write(query); });
        }
        internal static bool PanelRecallPending(string id)
        {
            return panelRecalls.TryGetValue(id, out float expires) && Time.unscaledTime < expires;
        }
        /// <summary>
        /// Marks the entry pending for 5 s and resets the poll timer so the next poll is not
        /// delayed. The recall message also carries a query number, so the server's answer is
        /// accepted as a snapshot.
        /// </summary>
        internal static void RequestRecallOne(CompanionPanelEntry entry)
        {
            if (!PanelFresh || panelSession.Length == 0 || !entry.CanRecall || PanelRecallPending(entry.Id) ||
                !Player.m_localPlayer || Player.m_localPlayer.IsDead()) return;
            panelRecalls[entry.Id] = Time.unscaledTime + 5f;
            string token = panelSession; long sequence = ++localActionSequence, query = ++panelQuerySequence;
            Send(Message.RecallOne, p =>
            {
                p.Write(sequence); p.Write(token); p.Write(query);
                p.Write(entry.Id); p.Write(entry.Generation); p.Write(entry.Instance);
            });
            panelNextQuery = 0f;
        }
        /// <summary>
        /// Queries arriving less than 0.5 s after the sender's last one are dropped without a
        /// reply.
        /// </summary>
        private static void ReceivePanelQuery(long sender, long owner, ZPackage p)
        {
            string token = p.ReadString(); long sequence = p.ReadLong();
            if (!ValidPanelToken(token, sequence) || owner == 0) return;
            if (panelRateLimits.TryGetValue(sender, out float limit) && Time.unscaledTime < limit) return;
            panelRateLimits[sender] = Time.unscaledTime + .5f;
            SendPanelSnapshot(sender, owner, token, sequence);
        }
        /// <summary>
        /// A stale sequence only refreshes the panel. Otherwise the companion must be alive, owned
        /// by a living player, exactly matched and carrying current stats before
        /// RosterOperations.CanRecallOne is asked and the recall begins.
        /// </summary>
        private static void ReceiveRecallOne(long sender, long owner, ZPackage p)
        {
            long sequence = p.ReadLong(); string token = p.ReadString();
            long query = p.ReadLong(); string id = p.ReadString(); int generation = p.ReadInt(); ZDOID instance = p.ReadZDOID();
            if (owner == 0 || !ValidPanelToken(token, query) || id.Length > 64 || generation <= 0 ||
                instance.IsNone() || sequence <= 0) return;
            if (lastActionSequence.TryGetValue(sender, out long lastSequence) && sequence <= lastSequence)
            { SendPanelSnapshot(sender, owner, token, query); return; }
            lastActionSequence[sender] = sequence;
            ZDO player = PlayerZdo(owner);
            CompanionRecord record = store.Data.Companions.FirstOrDefault(r => r.OwnerId == owner && r.Id == id);
            ZDO instanceZdo = ZDOMan.instance.GetZDO(instance);
            bool activeVerified = player != null && player.GetFloat(ZDOVars.s_health) > 0f && record != null &&
                instanceZdo != null && Matches(record, instanceZdo) && instanceZdo.GetFloat(ZDOVars.s_health) > 0f &&
                !instanceZdo.GetBool("tc_retired") && MatchesCurrentStats(instanceZdo, record.Kills,
                    Progression.Stars(record.Kills, Rules.FirstStarKills, Rules.StarGrowth, Rules.MaxStars));
            if (!RosterOperations.CanRecallOne(record, owner, id, generation, instance.ToString(),
                    Progression.Capacity(Skill(owner), Rules.CapacityCurve), activeVerified))
            { SendPanelSnapshot(sender, owner, token, query, "Recall unavailable: the companion state changed."); return; }
            BeginRecall(record);
            SendPanelSnapshot(sender, owner, token, query, "Companion recall requested.");
        }
        private static bool ValidPanelToken(string token, long sequence)
        {
            return sequence > 0 && token.Length == 32 && Guid.TryParseExact(token, "N", out _);
        }
        /// <summary>
        /// Entries are built only while the roster is ready and the forest base health is known,
        /// because health display depends on it. Otherwise an empty list is sent with a notice.
        /// </summary>
        private static void SendPanelSnapshot(long peer, long owner, string token, long sequence,
            string notice = "")
        {
            bool available = ready && store != null && store.IsHealthy &&
                PrefabCatalog.ForestBaseHealth > 0;
            CompanionPanelEntry[] records = available
                ? store.Data.Companions.Where(r => r.OwnerId == owner).OrderBy(r => r.Slot)
                    .Select(BuildPanelEntry).ToArray()
                : Array.Empty<CompanionPanelEntry>();
            long world = ZNet.instance.GetWorldUID();
            Reply(peer, Message.PanelSnapshot, p =>
            {
                p.Write(token); p.Write(sequence); p.Write(world); p.Write(owner);
                p.Write(DateTime.UtcNow.Ticks); p.Write(available
                    ? notice : "Companion roster is synchronizing or unavailable.");
                p.Write(records.Length);
                foreach (CompanionPanelEntry e in records) WritePanelEntry(p, e);
            });
        }
        /// <summary>
        /// Starts from the stored record and switches to the live instance when the exact
        /// incarnation is present and unretired. A live sample counts only when it is newer than
        /// the stored one, compared by revision and then by sample sequence.
        /// </summary>
        private static CompanionPanelEntry BuildPanelEntry(CompanionRecord record)
        {
            RuntimeRules r = Rules;
            int recordStars = Progression.Stars(record.Kills, r.FirstStarKills, r.StarGrowth, r.MaxStars);
            ZDO zdo = record.ActiveZdo.Length == 0 ? null : ZDOMan.instance.GetZDO(ParseZdo(record.ActiveZdo));
            bool exactInstance = zdo != null && Matches(record, zdo) && !zdo.GetBool("tc_retired");
            bool active = record.State == CompanionState.Active && exactInstance;
            HealthSnapshot health = exactInstance ? CaptureHealth(zdo) : null;
            bool sampleAccepted = health != null && health.Valid && health.Generation == record.Generation &&
                (health.Revision > record.AppliedStateRevision ||
                 health.Revision == record.AppliedStateRevision && health.SampleSequence >= record.AppliedHealthSequence);
            // An active companion whose sample was not accepted, or whose ZDO stats differ from
            // the current rules, is shown as having a stats update pending.
            bool pending = active && (!sampleAccepted || !MatchesCurrentStats(zdo, record.Kills, recordStars));
            bool instance = exactInstance && ZNetScene.instance.FindInstance(zdo.m_uid);
            // Slots at or beyond the current capacity are locked.
            bool locked = record.Slot >= Progression.Capacity(Skill(record.OwnerId), r.CapacityCurve);
            float displayMax = record.StoredMaxHealth > 0 ? record.StoredMaxHealth
                : CompanionHealth.Maximum(PrefabCatalog.ForestBaseHealth * r.BaseHealthMultiplier, r.HealthPerStar, recordStars);
            // A negative stored health is shown as full health; the ValuesFrom text then reads
            // "Next summon".
            float displayHealth = record.Health < 0f ? displayMax : Math.Min(record.Health, displayMax);
            string panelVariant = r.Variant;
            float panelDamage = CombatBalance.StarMultiplier(r.BaseDamageMultiplier, recordStars, r.DamagePerStar);
            float panelResistance = r.ResistancePenetration, panelBoss = r.BossDamageMultiplier;
            string state = record.State == CompanionState.Available ? "Recalled" : record.State.ToString();
            if (exactInstance)
            {
                if (sampleAccepted)
                {
                    displayMax = health.MaxHealth;
                    displayHealth = Math.Min(health.Health, displayMax);
                    recordStars = health.Stars;
                }
                else if (record.AppliedStars >= 0)
                {
                    recordStars = record.AppliedStars;
                }
                // For a live instance, the damage figures come from the stats written on the ZDO,
                // with the rules as fallback for any missing key.
                panelDamage = CombatBalance.StarMultiplier(zdo.GetFloat("trollcompanion_basedamage",
                    r.BaseDamageMultiplier), recordStars, zdo.GetFloat("trollcompanion_damageperstar", r.DamagePerStar));
                panelResistance = zdo.GetFloat("trollcompanion_resistancepenetration", panelResistance);
                panelBoss = zdo.GetFloat("trollcompanion_bossdamage", panelBoss);
                // The variant name is derived from the instance's prefab hash, not from the
                // configured variant.
                panelVariant = zdo.GetPrefab() == "TrollCompanion_Forest".GetStableHashCode()
                    ? "Forest" : "Ashlands";
                if (active) state = PanelOrder((CompanionOrder)zdo.GetInt("trollcompanion_order"));
            }
            if (record.State == CompanionState.Recovering && record.ReadyAtUtcTicks <= DateTime.UtcNow.Ticks) state = "Ready to summon";
            // Prefixes stack, for example "Locked / Stats update pending / Following".
            if (pending) state = "Stats update pending / " + state;
            if (locked) state = "Locked / " + state;
            return new CompanionPanelEntry
            {
                Id = record.Id, Slot = record.Slot, Generation = record.Generation,
                Instance = exactInstance ? zdo.m_uid : ZDOID.None,
                Name = record.CustomName, Author = record.CustomNameAuthor, Variant = panelVariant,
                Stars = recordStars, Kills = record.Kills,
                NextStar = Progression.NextStarThreshold(record.Kills, r.FirstStarKills, r.StarGrowth, r.MaxStars)
                    ?? -1L, ReadyAtTicks = record.ReadyAtUtcTicks,
                Health = displayHealth, MaxHealth = displayMax,
                DamageFactor = panelDamage, Penetration = panelResistance, BossFactor = panelBoss,
                Damage = PanelDamage(panelVariant, panelDamage), Status = state,
                ValuesFrom = exactInstance
                    ? (!sampleAccepted ? "Stored health / waiting for a complete state"
                        : instance ? "Live network state" : "Last known network state")
                    : record.Health < 0f ? "Next summon" : "Stored health / next summon combat",
                CanRecall = active && displayHealth > 0 && !locked && !pending,
                StatsPending = pending
            };
        }
        /// <summary>
        /// Maps orders to display text; any other value reads "Active".
        /// </summary>
        private static string PanelOrder(CompanionOrder order)
        {
            switch (order)
            {
                case CompanionOrder.Follow: return "Following";
                case CompanionOrder.AttackMove: return "Advancing and fighting";
                case CompanionOrder.FocusTarget: return "Focus attack";
                case CompanionOrder.Hold: return "Holding position";
                default: return "Active";
            }
        }
        /// <summary>
        /// For each default item with an attack, sums the damage types and multiplies by the attack
        /// multiplier and the star factor. For example, 10 slash plus 5 blunt with multiplier 1.5
        /// and factor 2 gives 45. Labels count only the items included.
        /// </summary>
        private static string PanelDamage(string variant, float factor)
        {
            GameObject prefab = PrefabCatalog.GetCompanionPrefab(variant);
            Humanoid humanoid = prefab
                ? prefab.GetComponent<Humanoid>()
                : null;
            if (!humanoid || humanoid.m_defaultItems == null) return "Attack data not yet verified";
            var values = new List<string>(); int index = 0;
            foreach (GameObject item in humanoid.m_defaultItems)
            {
                ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                if (!drop || drop.m_itemData?.m_shared?.m_attack == null) continue;
                HitData.DamageTypes d = drop.m_itemData.GetDamage();
                float damage = (d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit)
                    * drop.m_itemData.m_shared.m_attack.m_damageMultiplier * factor;
                if (Finite(damage) && damage >= 0f) values.Add("Club attack " + (++index) + ": " + damage.ToString("0.#", CultureInfo.InvariantCulture));
            }
            return values.Count == 0 ? "Attack data not yet verified" : string.Join("\n", values);
        }
        /// <summary>
        /// Field order must match ReadPanelEntry exactly.
        /// </summary>
        private static void WritePanelEntry(ZPackage p, CompanionPanelEntry e)
        {
            p.Write(e.Id); p.Write(e.Slot); p.Write(e.Generation); p.Write(e.Instance);
            p.Write(e.Name); p.Write(e.Author); p.Write(e.Variant);
            p.Write(e.Status); p.Write(e.ValuesFrom); p.Write(e.Damage);
            p.Write(e.Stars); p.Write(e.Kills); p.Write(e.NextStar); p.Write(e.ReadyAtTicks);
            p.Write(e.Health); p.Write(e.MaxHealth); p.Write(e.DamageFactor);
            p.Write(e.Penetration); p.Write(e.BossFactor); p.Write(e.CanRecall); p.Write(e.StatsPending);
        }
        private static CompanionPanelEntry ReadPanelEntry(ZPackage p)
        {
            var e = new CompanionPanelEntry
            {
                Id = p.ReadString(), Slot = p.ReadInt(), Generation = p.ReadInt(), Instance = p.ReadZDOID(),
                Name = p.ReadString(), Author = p.ReadString(), Variant = p.ReadString(),
                Status = p.ReadString(), ValuesFrom = p.ReadString(), Damage = p.ReadString(),
                Stars = p.ReadInt(), Kills = p.ReadLong(), NextStar = p.ReadLong(), ReadyAtTicks = p.ReadLong(),
                Health = p.ReadSingle(), MaxHealth = p.ReadSingle(),
                DamageFactor = p.ReadSingle(), Penetration = p.ReadSingle(), BossFactor = p.ReadSingle(),
                CanRecall = p.ReadBool(), StatsPending = p.ReadBool()
            };
            // Every field is bounded, and a thrown error makes HandleReply drop the whole
            // snapshot, not just this entry.
            if (e.Id.Length > 64 || e.Slot < 0 || e.Slot >= 64 || e.Generation < 0 || e.Stars < 0 || e.Stars > 100 ||
                e.Kills < 0 || e.ReadyAtTicks < 0 || e.ReadyAtTicks > DateTime.MaxValue.Ticks ||
                e.Variant.Length > 32 || e.Status.Length > 128 ||
                e.ValuesFrom.Length > 128 || e.Damage.Length > 2048 ||
                !CompanionNameRules.IsValid(e.Name, e.Author) || !Finite(e.Health) || e.Health < 0f ||
                !Finite(e.MaxHealth) || e.MaxHealth <= 0f || !Finite(e.DamageFactor) || e.DamageFactor <= 0f ||
                !Finite(e.Penetration) || e.Penetration < 0f || e.Penetration > 1f || !Finite(e.BossFactor) || e.BossFactor < 0f)
                throw new ArgumentException("Invalid companion panel entry.");
            return e;
        }
        /// <summary>
        /// The token must match the open session, the sequence must lie above the last received and
        /// not above the last sent, the owner must be the local character, and the world must not
        /// change within the session.
        /// </summary>
        private static void ReceivePanelSnapshot(ZPackage p)
        {
            string token = p.ReadString(); long sequence = p.ReadLong(), world = p.ReadLong(), owner = p.ReadLong();
            if (panelSession.Length == 0 || token != panelSession || sequence <= panelReceivedSequence ||
                sequence > panelQuerySequence || !Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != owner ||
                (panelSnapshot != null && panelSnapshot.World != world)) return;
            long serverTicks = p.ReadLong();
            string notice = p.ReadString();
            int count = p.ReadInt();
            if (serverTicks < 0 || serverTicks > DateTime.MaxValue.Ticks || notice.Length > 512 || count < 0 || count > 64) throw new ArgumentException("Invalid companion panel snapshot.");
            CompanionPanelEntry[] entries = new CompanionPanelEntry[count];
            var ids = new HashSet<string>();
            for (int i = 0; i < count; ++i)
            {
                entries[i] = ReadPanelEntry(p);
                // Duplicate ids reject the snapshot. Entries that can no longer be recalled drop
                // their pending recall marker.
                if (!ids.Add(entries[i].Id)) throw new ArgumentException("Duplicate companion panel entry.");
                if (!entries[i].CanRecall) panelRecalls.Remove(entries[i].Id);
            }
            panelReceivedSequence = sequence;
            panelSnapshot = new CompanionPanelSnapshot
            {
                Sequence = sequence, World = world, Owner = owner,
                ServerUtcTicks = serverTicks, ReceivedAt = Time.unscaledTime,
                Notice = notice,
                Entries = entries
            };
        }
        /// <summary>
        /// Closes the panel and resets its counters and the server-side rate limits.
        /// </summary>
        private static void ClearPanelSession()
        {
            CompanionPanel.Close(); EndPanelSession(); panelQuerySequence = panelReceivedSequence = 0;
            panelRateLimits.Clear();
        }
        /// <summary>
        /// Marks the record Recalling in a commit, then asks the ZDO owner for a final health
        /// reading under an 8 s lease. If the save fails, the instance is retired at once without a
        /// lease.
        /// </summary>
        private static void StartRecall(CompanionRecord record)
        {
            if (record.State != CompanionState.Active || IsRecallPending(record)) return;
            ZDOID zdoId = ParseZdo(record.ActiveZdo); ZDO zdo = ZDOMan.instance.GetZDO(zdoId);
            if (zdo != null && !Matches(record, zdo)) zdo = null;
            // Recording the generation lets late renames and kill reports still reach this
            // instance for 30 s.
            RememberGeneration(record, zdo?.GetPosition() ?? Vector3.zero);
            var lease = new RecallLease { Token = Guid.NewGuid().ToString("N"), Id = record.Id,
                Owner = record.OwnerId, Generation = record.Generation, Instance = zdoId,
                Expires = Time.unscaledTime + 8f };
            bool reserved = false;
            if (!Commit(data =>
            {
                CompanionRecord current = data.Companions.FirstOrDefault(r =>
                    r.Id == lease.Id && r.Generation == lease.Generation &&
                    r.State == CompanionState.Active && r.ActiveZdo == lease.Instance.ToString());
                if (current == null) return;
                current.State = CompanionState.Recalling;
                reserved = true;
            }))
            {
                RetireRecallInstance(lease);
                return;
            }
            if (!reserved) return;
            pendingRecalls.Add(lease.Token, lease);
            // An instance already at zero health finishes as a death without asking the owner.
            if (zdo != null && zdo.GetFloat(ZDOVars.s_health, record.Health) <= 0f)
            {
                FinishRecall(lease, 0f, false);
                return;
            }
            SendRecallSnapshot(lease);
        }
        /// <summary>
        /// A lease for the same id and generation counts as pending, whatever its instance.
        /// </summary>
        private static bool IsRecallPending(CompanionRecord record)
        {
            return pendingRecalls.Values.Any(lease =>
                lease.Id == record.Id && lease.Generation == record.Generation);
        }
        /// <summary>
        /// Runs every server tick. Leases whose store broke or whose record left Recalling are
        /// retired and dropped. Timed-out leases, or leases whose owner disconnected, finish with
        /// conservative values. A dead instance finishes as a death, and the rest are resent each
        /// second.
        /// </summary>
        private static void TickRecalls()
        {
            foreach (RecallLease lease in pendingRecalls.Values.ToArray())
            {
                if (!pendingRecalls.ContainsKey(lease.Token)) continue;
                if (store == null || !store.IsHealthy) { RetireRecallInstance(lease); pendingRecalls.Remove(lease.Token); continue; }
                CompanionRecord record = FindRecallingRecord(lease);
                if (record == null) { RetireRecallInstance(lease); pendingRecalls.Remove(lease.Token); continue; }
                if (Time.unscaledTime >= lease.Expires || !IsConnected(lease.Owner))
                {
                    HealthSnapshot conservative = ConservativeRecallSnapshot(record, lease);
                    FinishRecall(lease, conservative.Health, true, conservative);
                    continue;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(lease.Instance);
                if (zdo != null && Matches(record, zdo) && zdo.GetFloat(ZDOVars.s_health, record.Health) <= 0f)
                { FinishRecall(lease, 0f, false); continue; }
                if (Time.unscaledTime >= lease.NextAttempt) SendRecallSnapshot(lease);
            }
        }
        /// <summary>
        /// NextAttempt is set before the checks, so attempts that cannot be sent also wait a
        /// second. The chosen owner is remembered in Peer, and only its answer is accepted.
        /// </summary>
        private static void SendRecallSnapshot(RecallLease lease)
        {
            lease.NextAttempt = Time.unscaledTime + 1f;
            ZDO zdo = ZDOMan.instance.GetZDO(lease.Instance);
            if (zdo == null || !RecallIdentityMatches(lease, zdo)) return;
            long owner = zdo.GetOwner();
            if (owner == 0 || (owner != ZNet.GetUID() && ZNet.instance.GetPeer(owner) == null)) return;
            lease.Peer = owner;
            Reply(owner, Message.RecallSnapshot, p =>
            {
                p.Write(lease.Token); p.Write(lease.Id); p.Write(lease.Generation); p.Write(lease.Instance);
            });
        }
        /// <summary>
        /// Runs on the ZDO owner. The instance is marked retired, its AI stopped, its drops
        /// disabled and its velocity cleared, so it stays put while the server decides. Its health
        /// is then reported, with 0 for a dead character.
        /// </summary>
        private static void HandleRecallSnapshot(ZPackage package)
        {
            string token = package.ReadString(), id = package.ReadString(); int generation = package.ReadInt();
            ZDOID instance = package.ReadZDOID();
            if (!Guid.TryParseExact(token, "N", out _) || id.Length > 64 || generation <= 0 || instance.IsNone()) return;
            ZDO zdo = ZDOMan.instance.GetZDO(instance);
            if (zdo == null || !zdo.IsOwner() || !IsOwnPrefab(zdo) ||
                zdo.GetString("trollcompanion_id") != id || zdo.GetInt("trollcompanion_generation") != generation) return;
            GameObject go = ZNetScene.instance.FindInstance(instance);
            Character character = go ? go.GetComponent<Character>() : null;
            zdo.Set("tc_retired", true);
            if (go)
            {
                CompanionAgent agent = go.GetComponent<CompanionAgent>();
                if (agent)
                {
                    agent.IsRemoving = true;
                    if (agent.AI) agent.AI.StopMoving();
                }
                CharacterDrop drops = go.GetComponent<CharacterDrop>();
                if (drops) drops.SetDropsEnabled(false);
                Rigidbody body = go.GetComponent<Rigidbody>();
                if (body) body.linearVelocity = Vector3.zero;
            }
            float health = character ? (character.IsDead() ? 0f : character.GetHealth()) : zdo.GetFloat(ZDOVars.s_health);
            if (!Finite(health)) health = 0f;
            // The sample keeps the sequence advance and the stat basis, but its health is replaced
            // by the live character value when the object is loaded.
            HealthSnapshot snapshot = SampleOwnerHealth(zdo);
            snapshot.Health = health;
            Send(Message.RecallSnapshotResult, p =>
            {
                p.Write(token);
                WriteHealth(p, snapshot);
            });
        }
        /// <summary>
        /// The token and sender must match the lease. A positive reading must be a valid sample of
        /// this generation and not older than the stored revision. Zero health is accepted without
        /// those checks.
        /// </summary>
        private static void HandleRecallSnapshotResult(long sender, ZPackage package)
        {
            string token = package.ReadString();
            HealthSnapshot snapshot = ReadHealth(package);
            float health = snapshot.Health;
            if (!Finite(health) || !pendingRecalls.TryGetValue(token, out RecallLease lease) || lease.Peer != sender) return;
            CompanionRecord record = FindRecallingRecord(lease);
            if (record == null) return;
            if (health > 0f && (!snapshot.Valid || snapshot.Generation != record.Generation ||
                snapshot.Revision < record.AppliedStateRevision)) return;
            ZDO zdo = ZDOMan.instance.GetZDO(lease.Instance);
            if (zdo != null)
            {
                if (!RecallIdentityMatches(lease, zdo) || zdo.GetOwner() != sender) return;
                // If the ZDO still exists it must be owned by the sender, and a zero health on it
                // overrides the reported value.
                if (zdo.GetFloat(ZDOVars.s_health, health) <= 0f) health = 0f;
            }
            else
            {
                // If the ZDO is gone, the tombstone must show the sender as its owner.
                if (!tombstones.TryGetValue(lease.Instance, out Tombstone replacement) || replacement.Owner != sender) return;
            }
            snapshot.Health = health;
            FinishRecall(lease, health, false, snapshot);
        }
        private static void ConfirmRecallDeath(CompanionRecord record)
        {
            foreach (RecallLease lease in pendingRecalls.Values.Where(r =>
                         r.Id == record.Id && r.Generation == record.Generation).ToArray())
                FinishRecall(lease, 0f, false);
        }
        /// <summary>
        /// Returns the record only while it is still Recalling for this lease's generation and
        /// instance.
        /// </summary>
        private static CompanionRecord FindRecallingRecord(RecallLease lease)
        {
            RosterStore current = store;
            return current?.Data.Companions.FirstOrDefault(r =>
                r.Id == lease.Id && r.Generation == lease.Generation &&
                r.State == CompanionState.Recalling && r.ActiveZdo == lease.Instance.ToString());
        }
        /// <summary>
        /// Works on a normalized clone, so the stored record stays unchanged. The live ZDO sample
        /// and the buffered sample are rescaled to the stored basis, and the lowest positive value
        /// wins. For example, stored 800, live 650 and buffered 700 give 650. If nothing positive
        /// is found, the result is 0.
        /// </summary>
        private static HealthSnapshot ConservativeRecallSnapshot(CompanionRecord record, RecallLease lease)
        {
            CompanionRecord basis = record.Clone();
            NormalizeStoredHealth(basis);
            var result = new HealthSnapshot
            {
                Health = basis.Health > 0f ? basis.Health : 0f, MaxHealth = basis.StoredMaxHealth,
                BaseHealth = basis.AppliedBaseHealth, HealthPerStar = basis.AppliedHealthPerStar,
                Stars = basis.AppliedStars, Generation = basis.Generation,
                Revision = basis.AppliedStateRevision, SampleSequence = basis.AppliedHealthSequence
            };
            bool hasPositive = basis.Health > 0f;
            void Include(HealthSnapshot value)
            {
                if (!value.Valid || value.Generation != record.Generation ||
                    value.Revision < record.AppliedStateRevision || value.Health <= 0f) return;
                var scaled = CompanionHealth.Calculate(value.Health, value.MaxHealth, value.Stars,
                    basis.AppliedBaseHealth, basis.AppliedHealthPerStar, basis.AppliedStars);
                result.Health = hasPositive ? Math.Min(result.Health, scaled.Health) : scaled.Health;
                result.Revision = Math.Max(result.Revision, value.Revision);
                result.SampleSequence = Math.Max(result.SampleSequence, value.SampleSequence);
                hasPositive = true;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(lease.Instance);
            if (zdo != null && RecallIdentityMatches(lease, zdo))
            {
                float live = zdo.GetFloat(ZDOVars.s_health, record.Health);
                // A live health of exactly zero means the companion died, and the stored value
                // must not bring it back.
                if (Finite(live) && live == 0f) { result.Health = 0f; return result; }
                Include(CaptureHealth(zdo));
            }
            if (healthUpdates.TryGetValue(record.Id, out HealthSnapshot buffered)) Include(buffered);
            if (!hasPositive) result.Health = 0f;
            return result;
        }
        /// <summary>
        /// A positive health saves the snapshot but leaves the record Recalling, and MaintainRoster
        /// later makes it Available. Zero or less records a death with the cooldown. A fallback
        /// whose snapshot is rejected keeps the lower of stored and reported health, capped at the
        /// stored maximum.
        /// </summary>
        private static void FinishRecall(RecallLease lease, float health, bool fallback,
            HealthSnapshot snapshot = null)
        {
            if (!pendingRecalls.ContainsKey(lease.Token)) return;
            if (fallback) Log.LogWarning("Recall without a health confirmation; preserving a conservative health value for companion " + lease.Id + ".");
            bool applied = false, died = false, retry = false;
            double cooldown = Progression.DeathCooldown(Skill(lease.Owner), Rules.DeathCooldownStart, Rules.DeathCooldownMinimum);
            bool committed = Commit(data =>
            {
                CompanionRecord record = data.Companions.FirstOrDefault(r =>
                    r.Id == lease.Id && r.Generation == lease.Generation &&
                    r.State == CompanionState.Recalling && r.ActiveZdo == lease.Instance.ToString());
                if (record == null) return;
                if (Finite(health) && health > 0f)
                {
                    if (snapshot == null) return;
                    bool saved = SaveHealth(record, snapshot);
                    NormalizeStoredHealth(record);
                    if (!saved && fallback)
                    {
                        record.Health = record.Health > 0f
                            ? Math.Min(record.Health, health) : health;
                        if (record.StoredMaxHealth > 0f)
                            record.Health = Math.Min(record.Health, record.StoredMaxHealth);
                    }
                    else if (!saved && (snapshot.Generation != record.Generation ||
                        snapshot.Revision > record.AppliedStateRevision ||
                        snapshot.Revision == record.AppliedStateRevision &&
                        snapshot.SampleSequence > record.AppliedHealthSequence))
                    {
                        // A rejected snapshot that is newer than stored data leaves the record
                        // recalling and keeps its lease, so it is retried rather than lost.
                        retry = true; return;
                    }
                    applied = true; return;
                }
                // The record is switched back to Active and handed to TryRecordDeath, the same
                // call RecordDeath uses for active companions.
                record.State = CompanionState.Active;
                died = RosterOperations.TryRecordDeath(record, lease.Generation, DateTime.UtcNow, cooldown);
                applied = died;
            });
            if (committed && retry) return;
            pendingRecalls.Remove(lease.Token);
            // If the save fails, the instance is still retired. The record stays Recalling until
            // the roster is swept again.
            if (!committed) RetireRecallInstance(lease);
            else if (applied)
            {
                healthUpdates.Remove(lease.Id);
                RetireRecallInstance(lease);
                if (died)
                    NoticeOwner(lease.Owner, "A troll has fallen. Available again in " + Math.Ceiling(cooldown) + " seconds.");
            }
        }
        /// <summary>
        /// Unlike MatchesActuation, this ignores the retired flag, because the owner sets
        /// tc_retired itself while answering the snapshot request.
        /// </summary>
        private static bool RecallIdentityMatches(RecallLease lease, ZDO zdo)
        {
            return IsOwnPrefab(zdo) && zdo.GetString("trollcompanion_id") == lease.Id &&
                zdo.GetInt("trollcompanion_generation") == lease.Generation && zdo.GetLong("trollcompanion_owner") == lease.Owner;
        }
        private static void RetireRecallInstance(RecallLease lease)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(lease.Instance);
            if (zdo != null && RecallIdentityMatches(lease, zdo)) RetireZdo(zdo);
        }
        /// <summary>
        /// Each pending recall is finished with conservative values; leases without a recalling
        /// record are retired and dropped.
        /// </summary>
        private static void FinishRecallsForShutdown()
        {
            foreach (RecallLease pending in pendingRecalls.Values.ToArray())
            {
                CompanionRecord record = FindRecallingRecord(pending);
                if (record != null)
                {
                    HealthSnapshot conservative = ConservativeRecallSnapshot(record, pending);
                    FinishRecall(pending, conservative.Health, true, conservative);
                }
                else { RetireRecallInstance(pending); pendingRecalls.Remove(pending.Token); }
            }
        }
        private static void ClearRecalls() { pendingRecalls.Clear(); }
        /// <summary>
        /// Missing keys read as 0, which Valid rejects through MaxHealth and Generation, so samples
        /// from uninitialized instances are ignored.
        /// </summary>
        private static HealthSnapshot CaptureHealth(ZDO zdo)
        {
            return new HealthSnapshot { Health = zdo.GetFloat(ZDOVars.s_health),
                MaxHealth = zdo.GetFloat(ZDOVars.s_maxHealth), BaseHealth = zdo.GetFloat("trollcompanion_basehealth"),
                HealthPerStar = zdo.GetFloat("trollcompanion_healthperstar"), Stars = zdo.GetInt("trollcompanion_stars"),
                Generation = zdo.GetInt("trollcompanion_generation"),
                Revision = zdo.GetLong(AppliedProgressKey), SampleSequence = zdo.GetLong("tc_health_sample_sequence") };
        }
        /// <summary>
        /// Only the owning peer advances the sequence, and only for initialized companions.
        /// </summary>
        public static void MarkHealthChanged(Character character)
        {
            CompanionAgent agent = character.GetComponent<CompanionAgent>();
            ZNetView view = character.GetComponent<ZNetView>();
            if (agent && view && view.IsValid() && view.IsOwner() && view.GetZDO().GetString("trollcompanion_id").Length > 0)
                AdvanceHealthSequence(view.GetZDO());
        }
        /// <summary>
        /// The sequence stops at long.MaxValue instead of wrapping to a negative value, which Valid
        /// would reject.
        /// </summary>
        private static void AdvanceHealthSequence(ZDO zdo)
        {
            long sequence = zdo.GetLong("tc_health_sample_sequence");
            if (sequence < long.MaxValue) zdo.Set("tc_health_sample_sequence", sequence + 1L);
        }
        /// <summary>
        /// The owner advances the sequence before sampling, so each sample it sends orders after
        /// its earlier ones.
        /// </summary>
        private static HealthSnapshot SampleOwnerHealth(ZDO zdo)
        {
            if (zdo.IsOwner()) AdvanceHealthSequence(zdo);
            return CaptureHealth(zdo);
        }
        /// <summary>
        /// Field order must match ReadHealth exactly.
        /// </summary>
        private static void WriteHealth(ZPackage p, HealthSnapshot value)
        {
            p.Write(value.Health); p.Write(value.MaxHealth); p.Write(value.BaseHealth);
            p.Write(value.HealthPerStar); p.Write(value.Stars); p.Write(value.Generation);
            p.Write(value.Revision); p.Write(value.SampleSequence);
        }
        private static HealthSnapshot ReadHealth(ZPackage p)
        {
            return new HealthSnapshot { Health = p.ReadSingle(), MaxHealth = p.ReadSingle(),
                BaseHealth = p.ReadSingle(), HealthPerStar = p.ReadSingle(), Stars = p.ReadInt(),
                Generation = p.ReadInt(), Revision = p.ReadLong(), SampleSequence = p.ReadLong() };
        }
        /// <summary>
        /// CompanionHealth.AcceptsSample decides whether the sample is newer than what is stored.
        /// The stored maximum is recomputed from the sample's basis, and health is capped at it.
        /// </summary>
        private static bool SaveHealth(CompanionRecord record, HealthSnapshot health)
        {
            if (!health.Valid || !CompanionHealth.AcceptsSample(record, health.Generation,
                health.Revision, health.SampleSequence)) return false;
            record.StoredMaxHealth = CompanionHealth.Maximum(health.BaseHealth, health.HealthPerStar, health.Stars);
            record.Health = Math.Min(health.Health, record.StoredMaxHealth);
            record.AppliedBaseHealth = health.BaseHealth; record.AppliedHealthPerStar = health.HealthPerStar;
            record.AppliedStars = health.Stars; record.AppliedStateRevision = health.Revision;
            record.AppliedHealthSequence = health.SampleSequence;
            return true;
        }
        /// <summary>
        /// Once ready, a sample is buffered only if its basis equals the stored applied basis or
        /// the pending Progress actuation's basis, so health measured under unrecorded stats is not
        /// kept. Within one generation, only a sample that orders after the buffered one replaces
        /// it.
        /// </summary>
        private static void BufferHealth(CompanionRecord record, HealthSnapshot health)
        {
            if (!health.Valid || !CompanionHealth.AcceptsSample(record, health.Generation,
                health.Revision, health.SampleSequence)) return;
            bool matchesApplied = health.Revision == record.AppliedStateRevision &&
                health.BaseHealth == record.AppliedBaseHealth &&
                health.HealthPerStar == record.AppliedHealthPerStar &&
                health.Stars == record.AppliedStars;
            bool hasPendingState = pendingActuations.TryGetValue(ActuationKey(
                    ParseZdo(record.ActiveZdo), ActuationKind.Progress), out Actuation pendingState) &&
                pendingState.Generation == health.Generation && pendingState.CompanionId == record.Id &&
                pendingState.Revision == health.Revision && pendingState.BaseHealth == health.BaseHealth &&
                pendingState.HealthPerStar == health.HealthPerStar && pendingState.Stars == health.Stars;
            if (ready && !matchesApplied && !hasPendingState) return;
            if (healthUpdates.TryGetValue(record.Id, out HealthSnapshot pending) &&
                pending.Generation == health.Generation &&
                (pending.Revision > health.Revision ||
                 pending.Revision == health.Revision && pending.SampleSequence >= health.SampleSequence))
                return;
            healthUpdates[record.Id] = health;
        }
        /// <summary>
        /// Recomputes stored health against current rules and the star count for the record's
        /// kills. It is skipped until the forest base health is known.
        /// </summary>
        private static void NormalizeStoredHealth(CompanionRecord record)
        {
            if (PrefabCatalog.ForestBaseHealth <= 0)
                return;
            int stars = Progression.Stars(record.Kills, Rules.FirstStarKills, Rules.StarGrowth, Rules.MaxStars);
            CompanionHealth.Apply(record,
                PrefabCatalog.ForestBaseHealth * Rules.BaseHealthMultiplier, Rules.HealthPerStar, stars);
        }
        /// <summary>
        /// Uses exact equality on every stat and on the rules revision. Any accepted rules change
        /// therefore sends a Progress actuation to every active companion.
        /// </summary>
        private static bool MatchesCurrentStats(ZDO zdo, long kills, int stars)
        {
            return zdo.GetLong("trollcompanion_kills") == kills && zdo.GetInt("trollcompanion_stars") == stars &&
                zdo.GetFloat("trollcompanion_basehealth") == PrefabCatalog.ForestBaseHealth * Rules.BaseHealthMultiplier &&
                zdo.GetFloat("trollcompanion_basedamage") == Rules.BaseDamageMultiplier &&
                zdo.GetFloat("trollcompanion_healthperstar") == Rules.HealthPerStar &&
                zdo.GetFloat("trollcompanion_damageperstar") == Rules.DamagePerStar &&
                zdo.GetFloat("trollcompanion_resistancepenetration") == Rules.ResistancePenetration &&
                zdo.GetFloat("trollcompanion_bossdamage") == Rules.BossDamageMultiplier &&
                zdo.GetLong("trollcompanion_rulesrevision") == rulesRevision;
        }
        /// <summary>
        /// Only records without an in-world instance are refreshed here; active ones are updated
        /// through actuations.
        /// </summary>
        private static bool NeedsStoredStats(CompanionRecord record)
        {
            return record.State != CompanionState.Active && record.State != CompanionState.Spawning &&
                record.State != CompanionState.Recalling && (record.StoredMaxHealth <= 0 ||
                record.AppliedBaseHealth != PrefabCatalog.ForestBaseHealth * Rules.BaseHealthMultiplier ||
                record.AppliedHealthPerStar != Rules.HealthPerStar ||
                record.AppliedStars != Progression.Stars(record.Kills, Rules.FirstStarKills,
                    Rules.StarGrowth, Rules.MaxStars));
        }
        /// <summary>
        /// Commits only when at least one record needs new stats, so a tick with no changes does
        /// not write the store.
        /// </summary>
        private static void RefreshStoredStats()
        {
            if (store == null || !store.IsHealthy || PrefabCatalog.ForestBaseHealth <= 0f)
                return;
            if (!store.Data.Companions.Any(NeedsStoredStats))
                return;
            Commit(data =>
            {
                foreach (CompanionRecord record in data.Companions.Where(NeedsStoredStats))
                    NormalizeStoredHealth(record);
            });
        }
        /// <summary>
        /// The cast id, sequence and duplicate-cast checks come first. A repeated packet returns
        /// here before the sequence is recorded. From this point every path settles the cast with a
        /// SummonOutcome.
        /// </summary>
        private static void ReceiveSummon(long sender, long owner, ZPackage p)
        {
            long actionSequence = p.ReadLong(); float requestedSkill = p.ReadSingle(); Vector3 point = p.ReadVector3(); string castId = p.ReadString(); ZDOID casterId = p.ReadZDOID();
            if (castId.Length != 32 || !Guid.TryParseExact(castId, "N", out _)) return;
            if (actionSequence <= 0 || (lastActionSequence.TryGetValue(sender, out long lastSequence) && actionSequence <= lastSequence)) return;
            if (!summonCasts.TryGetValue(sender, out HashSet<string> casts)) summonCasts[sender] = casts = new HashSet<string>();
            if (!casts.Add(castId)) return; // A repeated transport packet has no additional effect.
            lastActionSequence[sender] = actionSequence;
            if (!Finite(requestedSkill) || requestedSkill < 0f || requestedSkill > 100f || !Finite(point) || casterId.IsNone())
            { CompleteServerSummon(sender, castId, false, false, "Summon rejected: invalid request."); return; }
            // Identity and readiness failures are technical, so a refund can apply. An invalid
            // request is not.
            if (owner == 0) { CompleteServerSummon(sender, castId, false, true, "Summon failed: player identity is not ready."); return; }
            if (!ready || store == null || !store.IsHealthy || !configValid)
            { CompleteServerSummon(sender, castId, false, true, "Summon failed: the companion roster is not ready or is locked."); return; }
            SetSkill(owner, requestedSkill);
            Spawn(sender, owner, point, castId, casterId);
            Snapshot(sender, owner);
        }
        /// <summary>
        /// Only known, unsettled casts get an outcome, and each gets it once. A refund is granted
        /// only for technical failures when the rules enable refunds.
        /// </summary>
        private static void CompleteServerSummon(long peer, string castId, bool success,
            bool technicalFailure, string reason)
        {
            if (!summonCasts.TryGetValue(peer, out HashSet<string> active) ||
                !active.Contains(castId)) return;
            if (!settledSummonCasts.TryGetValue(peer, out HashSet<string> settled))
                settledSummonCasts[peer] = settled = new HashSet<string>();
            if (!settled.Add(castId)) return;
            bool refund = !success && technicalFailure && Rules.RefundFailedSummons;
            Reply(peer, Message.SummonOutcome, p =>
            {
                p.Write(castId); p.Write(success); p.Write(refund); p.Write(reason);
            });
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure wins: cancellation, session, caster,
        /// death, teleport or interior, then range. A respawned character is a different Player
        /// object and counts as OwnerDied.
        /// </summary>
        private static SpawnFailure ArrivalFailure(string token, long owner, Vector3 point,
            ZDOID casterId, Player caster)
        {
            if (!clientArrivals.Contains(token)) return SpawnFailure.Cancelled;
            if (!ZNet.instance || !ZNetScene.instance || !Player.m_localPlayer ||
                Player.m_localPlayer.GetPlayerID() != owner)
                return SpawnFailure.SessionEnded;
            if (!ReferenceEquals(Player.m_localPlayer, caster) || Player.m_localPlayer.GetZDOID() != casterId)
                return SpawnFailure.OwnerDied;
            if (Player.m_localPlayer.IsDead()) return SpawnFailure.OwnerDied;
            if (Player.m_localPlayer.IsTeleporting() || Player.m_localPlayer.InInterior())
                return SpawnFailure.Teleport;
            if (Vector3.Distance(Player.m_localPlayer.transform.position, point) > Rules.CommandRange)
                return SpawnFailure.OutOfRange;
            return SpawnFailure.None;
        }
        private static bool IsTechnicalFailure(SpawnFailure failure)
        {
            return failure == SpawnFailure.Ground || failure == SpawnFailure.Prefab ||
                failure == SpawnFailure.Effect || failure == SpawnFailure.Initialization;
        }
        private static string FailureReason(SpawnFailure failure)
        {
            switch (failure)
            {
                case SpawnFailure.Ground: return "Summon failed: the destination no longer has safe, clear ground.";
                case SpawnFailure.Prefab: return "Summon failed: the companion prefab is unavailable.";
                case SpawnFailure.Effect: return "Summon failed: unable to create the arrival effect.";
                case SpawnFailure.Initialization: return "Summon failed: unable to initialize the companion.";
                case SpawnFailure.OwnerDied: return "Summon cancelled because the player died.";
                case SpawnFailure.Teleport: return "Summon cancelled after a portal transition or entering an interior.";
                case SpawnFailure.OutOfRange: return "Summon cancelled: the destination is no longer in range.";
                case SpawnFailure.SessionEnded: return "Summon cancelled because the connection ended.";
                default: return "Summon cancelled.";
            }
        }
        /// <summary>
        /// Returns the owner's character ZDO only while a connected peer still resolves to that
        /// owner.
        /// </summary>
        private static ZDO PlayerZdo(long owner)
        {
            long peer = PeerForOwner(owner);
            return peer != 0 && ResolveOwner(peer, out ZDO zdo, out _) == owner ? zdo : null;
        }
        /// <summary>
        /// Checks caster identity, slot availability, the 0.5 s spacing and range. It then reserves
        /// the slot in a commit, opens a lease and sends the client a permit with the approved
        /// rules.
        /// </summary>
        private static void Spawn(long sender, long owner, Vector3 point, string castId, ZDOID casterId)
        {
            CompanionRecord record = Available(owner, out string reason); ZDO zdo = PlayerZdo(owner);
            // If the caster's character has changed or died, the summon is cancelled as a
            // non-technical failure, so there is no refund.
            if (zdo != null && (zdo.m_uid != casterId || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f))
            { CompleteServerSummon(sender, castId, false, false, FailureReason(SpawnFailure.OwnerDied)); return; }
            if (record == null || zdo == null) { CompleteServerSummon(sender, castId, false, true, "Summon failed: " + reason); return; }
            if (lastSpawn.TryGetValue(owner, out float last) && Time.unscaledTime - last < 0.5f) { CompleteServerSummon(sender, castId, false, true, "Summon failed: the previous spell is still in progress."); return; }
            if (!Finite(point) || Vector3.Distance(zdo.GetPosition(), point) > Rules.CommandRange || Character.InInterior(point))
            { CompleteServerSummon(sender, castId, false, false, "Summon cancelled: the destination is out of range or inside an interior."); return; }
            bool reserved = false;
            if (!Commit(data =>
            {
                CompanionRecord current = data.Companions.Single(r => r.Id == record.Id);
                NormalizeStoredHealth(current);
                reserved = RosterOperations.TryBeginSummon(current, DateTime.UtcNow);
            }) || !reserved)
            {
                CompleteServerSummon(sender, castId, false, true, "Summon failed: unable to save the companion slot.");
                return;
            }
            // Read back from the store, so the permit carries the values as committed, including
            // any changes made by TryBeginSummon.
            record = store.Data.Companions.Single(r => r.Id == record.Id);
            // The lease lasts the arrival time plus 15 s, and at least 30 s. For example, a total
            // delay of 4 s gives 30 s, and 20 s gives 35 s.
            var lease = new SpawnLease { Token = Guid.NewGuid().ToString("N"), Id = record.Id,
                Generation = record.Generation, Owner = owner, Peer = sender, Point = point,
                Variant = Rules.Variant, CastId = castId,
                Summoner = zdo.m_uid, Rules = Rules.Clone(),
                RulesRevision = rulesRevision, Kills = record.Kills,
                Expires = Time.unscaledTime + Math.Max(SummonArrival.TotalDelay + 15f, 30f) };
            pendingSpawns.Add(lease.Token, lease);
            lastSpawn[owner] = Time.unscaledTime;
            Reply(sender, Message.SpawnPermit, p => { p.Write(lease.Token); p.Write(lease.Id); p.Write(lease.Generation); p.Write(owner);
                p.Write(record.Kills); p.Write(record.Health); p.Write(lease.Variant); p.Write(point); p.Write(lease.Summoner);
                p.Write(record.CustomName); p.Write(record.CustomNameAuthor);
                p.Write(lease.Rules.Serialize()); p.Write(lease.RulesRevision); });
        }
        /// <summary>
        /// Runs on the client that cast the spell. A token already in clientPermits, including one
        /// cancelled before its permit arrived, is ignored. The current local player is captured so
        /// that a later respawn can be detected.
        /// </summary>
        private static void ExecuteSpawn(ZPackage p)
        {
            string token = p.ReadString(), id = p.ReadString(); int generation = p.ReadInt(); long owner = p.ReadLong(), kills = p.ReadLong(); float health = p.ReadSingle();
            string variant = p.ReadString(); Vector3 point = p.ReadVector3(); ZDOID casterId = p.ReadZDOID();
            string customName = p.ReadString(), customNameAuthor = p.ReadString();
            RuntimeRules spawnRules = RuntimeRules.ReadSerialized(p.ReadString());
            long spawnRevision = p.ReadLong();
            if (!CompanionNameRules.IsValid(customName, customNameAuthor))
                throw new InvalidOperationException("Invalid saved name data.");
            if (!clientPermits.Add(token)) return;
            clientArrivals.Add(token);
            coroutineHost.StartCoroutine(SpawnAfterArrival(token, id, generation, owner, kills, health, variant,
                point, casterId, Player.m_localPlayer, customName, customNameAuthor, spawnRules, spawnRevision));
        }
        /// <summary>
        /// Waits the initial delay, checks the arrival conditions, finds exact ground and plays the
        /// pre-arrival effect. After the second delay it spawns. failure is set before each step,
        /// so the catch reports the step that threw.
        /// </summary>
        private static IEnumerator SpawnAfterArrival(string token, string id, int generation, long owner,
            long kills, float health, string variant, Vector3 point, ZDOID casterId, Player caster,
            string customName, string customNameAuthor, RuntimeRules spawnRules, long spawnRevision)
        {
            if (SummonArrival.InitialDelay > 0f)
                yield return new WaitForSeconds(SummonArrival.InitialDelay);
            Vector3 spawn = default(Vector3);
            bool arrived = false;
            SpawnFailure failure = ArrivalFailure(token, owner, point, casterId, caster);
            string detail = "";
            if (failure != SpawnFailure.None)
            {
                FinishClientSpawn(token, ZDOID.None, 0f, failure, detail);
                yield break;
            }
            try
            {
                failure = SpawnFailure.Ground;
                if (!SummonGround.TryExact(point, Player.m_localPlayer.transform.position, out Vector3 ground, out detail))
                    throw new InvalidOperationException(detail);
                failure = SpawnFailure.Effect;
                if (!SummonArrival.Ready) throw new InvalidOperationException("Arrival effects are not available yet.");
                spawn = ground + Vector3.up * SummonArrival.GroundOffset;
                SummonArrival.PlayPre(spawn);
                arrived = true;
            }
            catch (Exception e)
            {
                detail = e.Message;
                Log.LogWarning("Summon arrival failed [" + failure + "]: " + detail);
            }
            if (!arrived)
            {
                FinishClientSpawn(token, ZDOID.None, 0f, failure, detail);
                yield break;
            }
            if (SummonArrival.PreDelay > 0f)
                yield return new WaitForSeconds(SummonArrival.PreDelay);
            CompleteArrivalSpawn(token, id, generation, owner, kills, health, variant, point, spawn, casterId,
                caster, customName, customNameAuthor, spawnRules, spawnRevision);
        }
        /// <summary>
        /// Conditions are checked again after the delay. The ground must not have moved by more
        /// than 0.5 m. The instance is created and initialized, and then tracked so it is destroyed
        /// if the server never authorizes it.
        /// </summary>
        private static void CompleteArrivalSpawn(string token, string id, int generation, long owner,
            long kills, float health, string variant, Vector3 point, Vector3 spawn, ZDOID casterId,
            Player caster, string customName, string customNameAuthor, RuntimeRules spawnRules, long spawnRevision)
        {
            GameObject go = null; ZDOID instance = ZDOID.None; float spawnedHealth = 0f;
            SpawnFailure failure = ArrivalFailure(token, owner, point, casterId, caster);
            string detail = "";
            if (failure != SpawnFailure.None)
            {
                FinishClientSpawn(token, instance, 0f, failure, detail);
                return;
            }
            try
            {
                Player p = Player.m_localPlayer;
                failure = SpawnFailure.Ground;
                if (!SummonGround.TryExact(point, p.transform.position, out Vector3 currentGround, out detail))
                    throw new InvalidOperationException(detail);
                if (Vector3.Distance(spawn, currentGround + Vector3.up * SummonArrival.GroundOffset) > 0.5f)
                    throw new InvalidOperationException("The ground at the destination changed during arrival.");
                failure = SpawnFailure.Prefab;
                GameObject prefab = PrefabCatalog.GetCompanionPrefab(variant);
                if (!prefab) throw new InvalidOperationException("The club variant has not been verified.");
                failure = SpawnFailure.Initialization;
                go = UnityEngine.Object.Instantiate(prefab, spawn, p.transform.rotation);
                CompanionAgent agent = go.GetComponent<CompanionAgent>();
                agent.Initialize(owner, id, generation, kills, health, customName, customNameAuthor,
                    spawnRules, spawnRevision);
                if (SummonArrival.WakeUpAnimation)
                {
                    ZSyncAnimation animations = go.GetComponent<ZSyncAnimation>();
                    if (animations) animations.SetBool("wakeup", true);
                }
                instance = agent.View.GetZDO().m_uid; spawnedHealth = agent.Character.GetHealth();
                clientSpawns[token] = new ClientSpawn { Instance = instance, Expires = Time.unscaledTime + 35f };
                failure = SpawnFailure.Effect;
                SummonArrival.PlayImpact(spawn, agent.Character);
                failure = SpawnFailure.None;
            }
            catch (Exception e)
            {
                detail = e.Message;
                Log.LogWarning("Local summon failed [" + failure + "]: " + detail);
                // A half-created network object is claimed, marked retired and destroyed through
                // the network scene; an object that never got a valid view is destroyed locally.
                if (go)
                {
                    ZNetView view = go.GetComponent<ZNetView>();
                    if (view && view.IsValid()) { view.ClaimOwnership(); view.GetZDO().Set("tc_retired", true); ZNetScene.instance.Destroy(go); }
                    else UnityEngine.Object.Destroy(go);
                }
                instance = ZDOID.None;
                clientSpawns.Remove(token);
            }
            FinishClientSpawn(token, instance, spawnedHealth, failure, detail);
        }
        /// <summary>
        /// Only the first result for a token is sent, and a cancelled arrival sends none. Detail is
        /// cut to 240 characters, the server's limit.
        /// </summary>
        private static void FinishClientSpawn(string token, ZDOID instance, float health,
            SpawnFailure failure, string detail)
        {
            if (!clientArrivals.Remove(token)) return;
            if (detail.Length > 240) detail = detail.Substring(0, 240);
            Send(Message.SpawnResult, result =>
            {
                result.Write(token); result.Write(instance); result.Write(health);
                result.Write((int)failure); result.Write(detail);
            });
        }
        /// <summary>
        /// Adding the token to the permits makes a permit that arrives later be ignored. Removing
        /// the arrival silences the coroutine's result. A created instance not yet authorized is
        /// destroyed.
        /// </summary>
        private static void CancelClientArrival(string token)
        {
            clientPermits.Add(token);
            clientArrivals.Remove(token);
            if (!clientSpawns.TryGetValue(token, out ClientSpawn candidate)) return;
            ZDO zdo = ZDOMan.instance.GetZDO(candidate.Instance);
            if (zdo != null && zdo.IsOwner() && !zdo.GetBool("tc_authorized"))
            {
                zdo.Set("tc_retired", true);
                GameObject go = ZNetScene.instance.FindInstance(zdo.m_uid);
                if (go) ZNetScene.instance.Destroy(go); else ZDOMan.instance.DestroyZDO(zdo);
            }
            clientSpawns.Remove(token);
        }
        /// <summary>
        /// Only the first result from the permitted peer is used. Owner changes or death fail the
        /// summon without a refund, and client-reported failures keep their technical
        /// classification. Success only records the instance and health; activation happens in
        /// ProcessPendingSpawns.
        /// </summary>
        private static void ReceiveSpawnResult(long sender, ZPackage p)
        {
            string token = p.ReadString(); ZDOID id = p.ReadZDOID(); float health = p.ReadSingle();
            SpawnFailure failure = (SpawnFailure)p.ReadInt();
            string detail = p.ReadString();
            if (!pendingSpawns.TryGetValue(token, out SpawnLease lease) || lease.Peer != sender || !lease.Instance.IsNone()) return;
            ZDO playerZdo = PlayerZdo(lease.Owner);
            if (OwnerHasNoCharacter(lease.Owner) ||
                (playerZdo != null && (playerZdo.m_uid != lease.Summoner ||
                    playerZdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)))
            { FailSpawn(lease, FailureReason(SpawnFailure.OwnerDied), false); return; }
            if (!Enum.IsDefined(typeof(SpawnFailure), failure) || detail.Length > 240)
            { FailSpawn(lease, "Summon failed: invalid spawn response.", false); return; }
            if (failure != SpawnFailure.None)
            {
                Log.LogWarning("Summon " + lease.CastId + " cancelled by the client [" + failure + "]: "
                    + detail.Replace('\n', ' ').Replace('\r', ' '));
                FailSpawn(lease, FailureReason(failure), IsTechnicalFailure(failure)); return;
            }
            if (id.IsNone() || !Finite(health) || health <= 0f)
            { FailSpawn(lease, "Summon failed: no valid companion instance was confirmed.", true); return; }
            lease.Instance = id; lease.Health = health;
        }
        /// <summary>
        /// Each lease is checked in this order: connection, owner alive, expiry, player present,
        /// same character, instance reported and ready. Then the instance's identity, position and
        /// stat basis are verified before the record is activated and the instance authorized.
        /// </summary>
        private static void ProcessPendingSpawns()
        {
            foreach (SpawnLease lease in pendingSpawns.Values.ToArray())
            {
                if (!IsConnected(lease.Owner))
                { FailSpawn(lease, FailureReason(SpawnFailure.SessionEnded), false); continue; }
                ZDO player = PlayerZdo(lease.Owner);
                if (OwnerHasNoCharacter(lease.Owner) || (player != null && player.GetFloat(ZDOVars.s_health, 1f) <= 0f))
                { FailSpawn(lease, FailureReason(SpawnFailure.OwnerDied), false); continue; }
                if (lease.Expires < Time.unscaledTime)
                {
                    string waitingFor = player == null ? "player ZDO" :
                        lease.Instance.IsNone() ? "spawn response" : "companion ZDO";
                    Log.LogWarning("Summon " + lease.CastId + " expired; waiting for: " + waitingFor + ".");
                    FailSpawn(lease,
                        "Summon failed: network confirmation timed out (" + waitingFor + ").", true);
                    continue;
                }
                if (player == null) continue;
                if (player.m_uid != lease.Summoner)
                {
                    FailSpawn(lease, FailureReason(SpawnFailure.OwnerDied), false);
                    continue;
                }
                if (lease.Instance.IsNone()) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(lease.Instance);
                if (zdo == null || !zdo.GetBool("trollcompanion_ready")) continue;
                CompanionRecord record = store.Data.Companions.FirstOrDefault(r => r.Id == lease.Id);
                GameObject spawnPrefab = PrefabCatalog.GetCompanionPrefab(lease.Variant);
                // The slot must still be reserved and within capacity. The instance must use the
                // approved prefab, have been created by the requesting peer, carry this
                // companion's identity, and lie within 25 m of the requested point.
                if (record == null || record.Generation != lease.Generation ||
                    record.State != CompanionState.Spawning || record.Slot >=
                    Progression.Capacity(Skill(lease.Owner), Rules.CapacityCurve) ||
                    !spawnPrefab ||
                    zdo.GetPrefab() != spawnPrefab.name.GetStableHashCode() ||
                    zdo.m_uid.UserID != lease.Peer ||
                    zdo.GetString("trollcompanion_id") != lease.Id ||
                    zdo.GetInt("trollcompanion_generation") != lease.Generation ||
                    zdo.GetLong("trollcompanion_owner") != lease.Owner ||
                    !Finite(zdo.GetPosition()) ||
                    Vector3.Distance(zdo.GetPosition(), lease.Point) > 25f)
                {
                    FailSpawn(lease,
                        "Summon failed: companion data or slot reservation could not be confirmed.", true);
                    continue;
                }
                if (Vector3.Distance(zdo.GetPosition(), player.GetPosition()) > Rules.CommandRange + 25f)
                {
                    FailSpawn(lease, FailureReason(SpawnFailure.OutOfRange), false);
                    continue;
                }
                var spawnedHealth = CaptureHealth(zdo);
                // A sample that is not yet valid is checked again next tick, until the lease
                // expires.
                if (!spawnedHealth.Valid) continue;
                if (spawnedHealth.BaseHealth !=
                        PrefabCatalog.ForestBaseHealth * lease.Rules.BaseHealthMultiplier ||
                    spawnedHealth.HealthPerStar != lease.Rules.HealthPerStar ||
                    spawnedHealth.Stars != Progression.Stars(lease.Kills, lease.Rules.FirstStarKills,
                        lease.Rules.StarGrowth, lease.Rules.MaxStars))
                {
                    FailSpawn(lease,
                        "Summon failed: the companion stat basis did not match the approved spell.", true);
                    continue;
                }
                // The saved health never exceeds the health the client reported when spawning.
                spawnedHealth.Health = Math.Min(spawnedHealth.Health, lease.Health);
                bool activated = false;
                if (!Commit(data =>
                {
                    CompanionRecord pending = data.Companions.Single(x => x.Id == lease.Id);
                    activated = RosterOperations.TryActivate(pending, lease.Generation,
                        lease.Instance.ToString());
                    if (activated) SaveHealth(pending, spawnedHealth);
                }) || !activated)
                {
                    FailSpawn(lease, "Summon failed: unable to save the companion persistently.",
                        true);
                    continue;
                }
                // Authorization keeps the client from destroying its spawn after 35 s.
                QueueAuthorization(zdo);
                pendingSpawns.Remove(lease.Token);
                CompleteServerSummon(lease.Peer, lease.CastId, true, false,
                    "Troll companion " + (record.Slot + 1) + " summoned.");
                Snapshot(lease.Peer, lease.Owner);
            }
            // An expired ground query with no answer recalls the companion if the same follow
            // order still stands.
            foreach (string token in groundQueries.Where(x => x.Value.Expires < Time.unscaledTime).Select(x => x.Key).ToArray())
            {
                GroundLease query = groundQueries[token]; groundQueries.Remove(token);
                CompanionRecord record = store.Data.Companions.FirstOrDefault(x => x.Id == query.Id && x.Generation == query.Generation && x.State == CompanionState.Active);
                if (record == null) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo(record.ActiveZdo));
                if (zdo != null && zdo.GetLong("trollcompanion_sequence") == query.OrderSequence && zdo.GetInt("trollcompanion_order") == (int)CompanionOrder.Follow)
                    BeginRecall(record);
            }
        }
        /// <summary>
        /// Runs once per lease. The client's arrival is cancelled, any reported instance is
        /// retired, and the record goes to Recalling with that instance, so MaintainRoster makes it
        /// Available once the ZDO is gone.
        /// </summary>
        private static void FailSpawn(SpawnLease lease, string reason, bool technicalFailure)
        {
            if (!pendingSpawns.Remove(lease.Token)) return;
            Reply(lease.Peer, Message.CancelArrival, p => p.Write(lease.Token));
            string retiringId = "";
            if (!lease.Instance.IsNone())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(lease.Instance);
                if (zdo != null && IsOwnPrefab(zdo) && zdo.GetString("trollcompanion_id") == lease.Id &&
                    zdo.GetInt("trollcompanion_generation") == lease.Generation &&
                    zdo.GetLong("trollcompanion_owner") == lease.Owner)
                { retiringId = zdo.m_uid.ToString(); RetireZdo(zdo); }
            }
            if (store != null && store.IsHealthy)
                Commit(d =>
                {
                    CompanionRecord current = d.Companions.FirstOrDefault(x =>
                        x.Id == lease.Id && x.Generation == lease.Generation &&
                        x.State == CompanionState.Spawning);
                    if (current != null) { current.State = CompanionState.Recalling; current.ActiveZdo = retiringId; }
                });
            CompleteServerSummon(lease.Peer, lease.CastId, false, technicalFailure, reason);
            Snapshot(lease.Peer, lease.Owner);
        }
        /// <summary>
        /// Client side. Instances that vanished or were authorized are forgotten. After 35 s an
        /// unauthorized instance still owned here is retired and destroyed.
        /// </summary>
        private static void CleanupClientSpawns()
        {
            foreach (KeyValuePair<string, ClientSpawn> item in clientSpawns.ToArray())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(item.Value.Instance);
                if (zdo == null || zdo.GetBool("tc_authorized")) { clientSpawns.Remove(item.Key); continue; }
                if (Time.unscaledTime > item.Value.Expires)
                {
                    if (zdo.IsOwner())
                    {
                        zdo.Set("tc_retired", true);
                        GameObject go = ZNetScene.instance.FindInstance(zdo.m_uid);
                        if (go) ZNetScene.instance.Destroy(go); else ZDOMan.instance.DestroyZDO(zdo);
                    }
                    clientSpawns.Remove(item.Key);
                }
            }
        }
        /// <summary>
        /// Clients may request Follow, AttackMove or FocusTarget; Hold is not accepted. A focus
        /// target must be an eligible enemy, and its position becomes the destination, which must
        /// be in range and outside interiors.
        /// </summary>
        private static void IssueOrder(long sender, long owner, CompanionOrder order, Vector3 point, ZDOID target)
        {
            ZDO player = PlayerZdo(owner);
            if (player == null || player.GetFloat(ZDOVars.s_health, 1f) <= 0f) return;
            if (order != CompanionOrder.Follow && order != CompanionOrder.AttackMove && order != CompanionOrder.FocusTarget) return;
            if (order == CompanionOrder.FocusTarget)
            {
                ZDO targetZdo = ZDOMan.instance.GetZDO(target);
                if (targetZdo == null || !EligibleEnemy(targetZdo))
                { Notice(sender, "No valid hostile target."); return; }
                point = targetZdo.GetPosition();
            }
            if (order != CompanionOrder.Follow && (!Finite(point) || Vector3.Distance(player.GetPosition(), point) > Rules.CommandRange || Character.InInterior(point)))
            { Notice(sender, "Command destination is out of range or inside an unsuitable interior."); return; }
            CompanionRecord[] records = store.Data.Companions
                .Where(r => r.OwnerId == owner && r.State == CompanionState.Active).ToArray();
            int applied = 0;
            foreach (CompanionRecord record in records)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo(record.ActiveZdo));
                if (zdo == null || !Matches(record, zdo)) continue;
                // A new order cancels that companion's pending catch-up queries.
                foreach (string token in groundQueries.Where(x => x.Value.Id == record.Id).Select(x => x.Key).ToArray())
                    groundQueries.Remove(token);
                // Follow orders use each companion's own position as the point.
                WriteOrder(zdo, order, order == CompanionOrder.Follow ? zdo.GetPosition() : point, target);
                ++applied;
            }
            // A marker is shown at the destination for every order except Follow.
            Notice(sender, applied == 0 ? "No active companions."
                : order == CompanionOrder.FocusTarget ? "Attack the target, then hold position."
                : order == CompanionOrder.Follow ? "Companions are following again."
                : "Advance and fight, then hold position.",
                applied > 0 && order != CompanionOrder.Follow, point);
        }
        /// <summary>
        /// The sequence rises above both the server counter and the ZDO's current value; for
        /// example, counter 5 and ZDO 9 give 10. requestedOrders lets QueueCatchUp wait until this
        /// order has been applied.
        /// </summary>
        private static void WriteOrder(ZDO zdo, CompanionOrder order, Vector3 point, ZDOID target)
        {
            commandSequence = Math.Max(commandSequence, zdo.GetLong("trollcompanion_sequence")) + 1L;
            requestedOrders[zdo.m_uid] = commandSequence;
            QueueOrder(zdo, order, point, target, commandSequence);
        }
        /// <summary>
        /// A Progress actuation is queued only when the ZDO stats differ from the record and the
        /// current rules.
        /// </summary>
        private static void SyncProgress(CompanionRecord record, ZDO zdo)
        {
            int recordStars = Progression.Stars(record.Kills, Rules.FirstStarKills, Rules.StarGrowth, Rules.MaxStars);
            if (MatchesCurrentStats(zdo, record.Kills, recordStars)) return;
            QueueProgress(zdo, record.Kills, recordStars);
        }
        private static void BeginRecall(CompanionRecord record) { StartRecall(record); }
        /// <summary>
        /// Records the death through a commit and tells the owner the cooldown in whole seconds,
        /// rounded up.
        /// </summary>
        private static void RecordDeath(CompanionRecord record)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo(record.ActiveZdo));
            RememberGeneration(record, zdo?.GetPosition() ?? Vector3.zero);
            double wait = Progression.DeathCooldown(Skill(record.OwnerId), Rules.DeathCooldownStart,
                Rules.DeathCooldownMinimum);
            bool died = false;
            if (Commit(d => died = RosterOperations.TryRecordDeath(d.Companions.Single(r => r.Id == record.Id), record.Generation, DateTime.UtcNow, wait)) && died)
                NoticeOwner(record.OwnerId, "A troll has fallen. Available again in " + Math.Ceiling(wait) + " seconds.");
        }
        /// <summary>
        /// The first call only notes the time. A death is recorded only when the instance is still
        /// missing 5 s later.
        /// </summary>
        private static void MissingInstance(CompanionRecord record)
        {
            if (!missingInstances.TryGetValue(record.Id, out float since))
                missingInstances[record.Id] = Time.unscaledTime;
            else if (Time.unscaledTime - since >= 5f)
            { RecordDeath(record); missingInstances.Remove(record.Id); }
        }
        /// <summary>
        /// Only a following companion with no newer order pending and no open query gets a
        /// catch-up. Without a connected owner it is recalled instead. The query expires after 8 s.
        /// </summary>
        private static void QueueCatchUp(CompanionRecord record)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo(record.ActiveZdo));
            if (zdo == null || zdo.GetInt("trollcompanion_order") != (int)CompanionOrder.Follow ||
                (requestedOrders.TryGetValue(zdo.m_uid, out long requested) &&
                    requested > zdo.GetLong("trollcompanion_sequence")) ||
                groundQueries.Values.Any(q => q.Id == record.Id)) return;
            long peer = PeerForOwner(record.OwnerId);
            if (peer == 0) { BeginRecall(record); return; }
            string token = Guid.NewGuid().ToString("N");
            groundQueries[token] = new GroundLease { Id = record.Id, Generation = record.Generation,
                Peer = peer, OrderSequence = zdo.GetLong("trollcompanion_sequence"),
                Expires = Time.unscaledTime + 8f };
            Reply(peer, Message.GroundQuery, p => { p.Write(token); p.Write(record.OwnerId); p.Write(record.Slot); });
        }
        /// <summary>
        /// Tries 8 points on a 7 m circle around the player, 45 degrees apart, starting at slot ×
        /// 20 degrees; slot 2 starts at 40 degrees. A reply is always sent, even when nothing is
        /// found.
        /// </summary>
        private static void ExecuteGroundQuery(ZPackage p)
        {
            string token = p.ReadString(); long owner = p.ReadLong(); int slot = p.ReadInt();
            Player player = Player.m_localPlayer; bool found = false; Vector3 destination = default(Vector3);
            if (player && player.GetPlayerID() == owner && !player.IsDead() && !player.InInterior())
                for (int i = 0; i < 8 && !found; ++i)
                {
                    float angle = (i * 45 + slot * 20) * Mathf.Deg2Rad;
                    found = SafeGround(player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 7f, out destination);
                }
            Send(Message.GroundResult, result => { result.Write(token); result.Write(found); result.Write(destination); });
        }
        /// <summary>
        /// The query must belong to the sender. The follow order must be unchanged, and the spot
        /// must be found, finite, within 30 m of the player and outside interiors. Otherwise the
        /// companion is recalled with a notice.
        /// </summary>
        private static void ReceiveGroundResult(long sender, ZPackage p)
        {
            string token = p.ReadString(); bool found = p.ReadBool(); Vector3 destination = p.ReadVector3();
            if (!groundQueries.TryGetValue(token, out GroundLease query) || query.Peer != sender) return;
            groundQueries.Remove(token);
            CompanionRecord record = store?.Data.Companions.FirstOrDefault(r => r.Id == query.Id && r.Generation == query.Generation && r.State == CompanionState.Active);
            if (record == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(ParseZdo(record.ActiveZdo));
            ZDO player = PlayerZdo(record.OwnerId);
            if (zdo == null || zdo.GetLong("trollcompanion_sequence") != query.OrderSequence || zdo.GetInt("trollcompanion_order") != (int)CompanionOrder.Follow)
                return;
            if (!found || !Finite(destination) || player == null ||
                Vector3.Distance(destination, player.GetPosition()) > 30f || Character.InInterior(destination))
                { BeginRecall(record); NoticeOwner(record.OwnerId, "No safe catch-up position; the troll was recalled."); return; }
            // The teleport carries the sequence seen when the query was sent, so the owner refuses
            // it if the order changed in between.
            QueueTeleport(zdo, destination, query.OrderSequence);
        }
        /// <summary>
        /// Matches the record's id, generation and owner on a companion prefab; the retired flag is
        /// not checked here.
        /// </summary>
        private static bool Matches(CompanionRecord record, ZDO zdo)
        {
            return IsOwnPrefab(zdo) && zdo.GetString("trollcompanion_id") == record.Id &&
                zdo.GetInt("trollcompanion_generation") == record.Generation && zdo.GetLong("trollcompanion_owner") == record.OwnerId;
        }
        /// <summary>
        /// Compares the ZDO's prefab hash against the hashes of both companion prefab names.
        /// </summary>
        private static bool IsOwnPrefab(ZDO zdo) => prefabNames.Any(name => name.GetStableHashCode() == zdo.GetPrefab());
        /// <summary>
        /// Companions, tamed creatures and dead ones are never valid targets.
        /// </summary>
        private static bool EligibleEnemy(ZDO zdo)
        {
            if (IsOwnPrefab(zdo) || zdo.GetBool(ZDOVars.s_tamed) || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) return false;
            return EnemyPrefab(zdo.GetPrefab(), zdo.GetBool(ZDOVars.s_aggravated));
        }
        /// <summary>
        /// Players, companions, the Players faction and the forest companion's own group are
        /// excluded. Dverger count only when aggravatable and aggravated. The result is false until
        /// the forest companion prefab is available.
        /// </summary>
        private static bool EnemyPrefab(int hash, bool aggravated)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            Character target = prefab ? prefab.GetComponent<Character>() : null;
            GameObject templateObject = PrefabCatalog.GetCompanionPrefab("Forest");
            Character template = templateObject ? templateObject.GetComponent<Character>() : null;
            if (!target || target is Player || prefab.GetComponent<CompanionAgent>() || !template) return false;
            if (target.GetFaction() == Character.Faction.Players || (template.GetGroup().Length > 0 && template.GetGroup() == target.GetGroup())) return false;
            var ai = prefab.GetComponent<BaseAI>();
            if (target.GetFaction() == Character.Faction.Dverger)
                return ai && ai.m_aggravatable && aggravated;
            return true;
        }
        /// <summary>
        /// Kept 30 s for rename and kill credit. Entries without a parsable instance id are
        /// skipped.
        /// </summary>
        private static void RememberGeneration(CompanionRecord record, Vector3 position)
        {
            ZDOID id = ParseZdo(record.ActiveZdo);
            if (id.IsNone()) return;
            recentGenerations[id] = new GenerationLease { Id = record.Id, Generation = record.Generation, Position = position, Expires = Time.unscaledTime + 30f };
        }
        /// <summary>
        /// Credit goes to the current instance or to one seen within 30 s. The victim comes from
        /// its ZDO or tombstone, must have been owned by the reporting peer, and must be an
        /// eligible enemy within 60 m of the killer. The event id is the world plus the victim, so
        /// each victim yields one event id.
        /// </summary>
        private static void AwardKill(long sender, string companionId, int generation, ZDOID activeId, ZDOID victimId)
        {
            if (victimId.IsNone() || victimId == activeId) return;
            CompanionRecord killer = store.Data.Companions.FirstOrDefault(r => r.Id == companionId);
            if (killer == null) return;
            ZDO killerZdo = ZDOMan.instance.GetZDO(activeId);
            bool activeOwner = killer.State == CompanionState.Active && killer.Generation == generation &&
                killer.ActiveZdo == activeId.ToString() && killerZdo != null && Matches(killer, killerZdo);
            recentGenerations.TryGetValue(activeId, out GenerationLease lease);
            bool recentOwner = generation > 0 && generation <= killer.Generation && lease != null &&
                lease.Id == companionId && lease.Generation == generation && lease.Expires >= Time.unscaledTime;
            if (!activeOwner && !recentOwner) return;
            ZDO victim = ZDOMan.instance.GetZDO(victimId); Tombstone tombstone = null;
            if (victim == null && !tombstones.TryGetValue(victimId, out tombstone)) return;
            long victimOwner = victim?.GetOwner() ?? tombstone.Owner;
            bool owned = victimOwner == sender;
            bool tamed = victim?.GetBool(ZDOVars.s_tamed) ?? tombstone.Tamed;
            int prefab = victim?.GetPrefab() ?? tombstone.Prefab;
            bool aggravated = victim?.GetBool(ZDOVars.s_aggravated) ?? tombstone.Aggravated;
            if (!owned || tamed || !EnemyPrefab(prefab, aggravated)) return;
            Vector3 victimPosition = victim?.GetPosition() ?? tombstone.Position;
            if (Vector3.Distance(victimPosition, activeOwner ? killerZdo.GetPosition() : lease.Position) > 60f) return;
            string eventId = store.Data.WorldId.ToString(CultureInfo.InvariantCulture) + ":" + victimId;
            var recipients = new HashSet<string> { companionId };
            // When sharing is on, the owner's other active companions near the victim may also get
            // progress, as RosterOperations.CanShareKill decides.
            if (Rules.ShareKillProgress)
                foreach (CompanionRecord ally in store.Data.Companions.Where(r =>
                             r.OwnerId == killer.OwnerId && r.State == CompanionState.Active))
                {
                    ZDO allyZdo = ZDOMan.instance.GetZDO(ParseZdo(ally.ActiveZdo));
                    if (allyZdo != null && RosterOperations.CanShareKill(killer, ally, Matches(ally, allyZdo),
                            allyZdo.GetBool("tc_retired"), allyZdo.GetFloat(ZDOVars.s_health), Vector3.Distance(
                                allyZdo.GetPosition(), victimPosition), Rules.SharedKillRadius)) recipients.Add(ally.Id);
                }
            // Kill counts from before the award are kept so a star gained by any recipient can be
            // announced.
            var before = store.Data.Companions.Where(r => recipients.Contains(r.Id))
                .ToDictionary(r => r.Id, r => r.Kills);
            bool awarded = false;
            if (!Commit(d => awarded = RosterOperations.TryRecordSharedKill(
                           d, companionId, recipients, eventId)) || !awarded)
                return;
            foreach (CompanionRecord record in store.Data.Companions.Where(r => recipients.Contains(r.Id)))
            {
                ZDO recipientZdo = ZDOMan.instance.GetZDO(ParseZdo(record.ActiveZdo));
                if (recipientZdo != null && record.State == CompanionState.Active)
                    SyncProgress(record, recipientZdo);
                if (Progression.Stars(before[record.Id], Rules.FirstStarKills, Rules.StarGrowth, Rules.MaxStars) !=
                    Progression.Stars(record.Kills, Rules.FirstStarKills, Rules.StarGrowth, Rules.MaxStars))
                    NoticeOwner(killer.OwnerId, "Troll companion " + (record.Slot + 1) + " gained a star!");
            }
            long peer = PeerForOwner(killer.OwnerId);
            // The skill reward reuses the event id, so the client applies it at most once.
            if (Rules.BloodMagicXp > 0 && peer != 0)
                Reply(peer, Message.SkillReward, p => { p.Write(eventId); p.Write(killer.OwnerId);
                    p.Write(Rules.BloodMagicXp); });
        }
        /// <summary>
        /// One iterative batch per tick, alternating between the two prefabs. Active matching
        /// instances refresh their generation record. Any other instance is retired unless a
        /// recalling record or an unexpired spawn lease still claims it.
        /// </summary>
        private static void AuditInstances()
        {
            audit.Clear(); bool scanComplete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabNames[auditPrefab], audit, ref auditIndex);
            foreach (ZDO zdo in audit.ToArray())
            {
                string companionId = zdo.GetString("trollcompanion_id");
                int generation = zdo.GetInt("trollcompanion_generation");
                CompanionRecord record = store.Data.Companions.FirstOrDefault(r =>
                    r.Id == companionId && r.Generation == generation &&
                    r.State == CompanionState.Active && r.ActiveZdo == zdo.m_uid.ToString());
                if (record != null && Matches(record, zdo)) RememberGeneration(record, zdo.GetPosition());
                else if (!store.Data.Companions.Any(r =>
                             r.Id == companionId && r.Generation == generation &&
                             r.State == CompanionState.Recalling && r.ActiveZdo == zdo.m_uid.ToString()) &&
                    !pendingSpawns.Values.Any(lease =>
                             lease.Expires >= Time.unscaledTime && (
                                 (lease.Id == companionId && lease.Generation == generation) ||
                                 (lease.Instance == zdo.m_uid && zdo.m_uid.UserID == lease.Peer))))
                    RetireZdo(zdo);
            }
            if (scanComplete) { auditPrefab = (auditPrefab + 1) % prefabNames.Length; auditIndex = 0; }
        }
    }
}
