/*
 * Runs a summoned companion creature whose state lives in its networked ZDO. The ZDO owner writes
 * the owner, the stat snapshot, the kills, the stars and the current order, and every peer's
 * CompanionAgent reads them back in ReadState, so stars and visuals match everywhere while only
 * the owner drives the AI. The stock MonsterAI is steered through public hooks and reflected
 * private members. Harmony patches share CompanionCombatContext.Current: the RPC_Damage prefix
 * opens a frame for an eligible companion hit, GetDamageModifiers marks it ready, and
 * ApplyResistance rescales the damage once, but not while a block is in progress.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TrollCompanion.Core;
using TrollCompanion.Runtime;

namespace TrollCompanion.Gameplay
{
    /// <summary>
    /// Attached to each companion creature. Its state is read from the ZDO on every FixedUpdate and
    /// AI hook, so the fields here are caches that ReadState overwrites. Only the ZDO owner writes
    /// the ZDO or changes the AI.
    /// </summary>
    public sealed class CompanionAgent : MonoBehaviour
    {
        /// <summary>
        /// All companion ZDO keys use this prefix except tc_authorized and tc_retired, which are
        /// read by their literal names.
        /// </summary>
        public const string Prefix = "trollcompanion_";
        public const string IdKey = Prefix + "id";
        public const string OwnerKey = Prefix + "owner";
        public const string GenerationKey = Prefix + "generation";

        /// <summary>
        /// The set gets an agent in OnEnable and loses it only in OnDestroy, so a disabled agent
        /// stays listed until it is destroyed.
        /// </summary>
        public static IEnumerable<CompanionAgent> All => Instances;
        public ZNetView View { get; private set; }
        public Character Character { get; private set; }
        public MonsterAI AI { get; private set; }
        public long OwnerId { get; private set; }
        public string CompanionId { get; private set; } = "";
        public int Generation { get; private set; }
        public bool Initialized { get; private set; }
        /// <summary>
        /// Authorized is read from the shared ZDO flag, which Initialize sets to false and the
        /// server's authorize action raises once the summon is saved. Nothing below acts on orders
        /// or combat until it is raised.
        /// </summary>
        public bool Authorized => Initialized && View && View.IsValid() && View.GetZDO().GetBool("tc_authorized", false);
        /// <summary>
        /// This is true when the local flag is set or when the shared tc_retired flag is set. The
        /// setter changes only the local flag, so setting false cannot undo a retired ZDO.
        /// </summary>
        public bool IsRemoving
        {
            get => _isRemoving || (View && View.IsValid() && View.GetZDO().GetBool("tc_retired", false));
            set => _isRemoving = value;
        }
        /// <summary>
        /// If this is positive when Initialize runs, it replaces Character.m_health as the health
        /// base before the rules multiplier is applied.
        /// </summary>
        public float BaseHealthSnapshot;
        public long Kills { get; private set; }
        public int Stars { get; private set; }
        public CompanionOrder Order { get; private set; }
        public Vector3 OrderPoint { get; private set; }
        public ZDOID OrderTarget { get; private set; } = ZDOID.None;
        /// <summary>
        /// SetOrder ignores any sequence that is not greater than this value, so a stale or
        /// repeated order has no effect.
        /// </summary>
        public long OrderSequence { get; private set; }
        public float ResistancePenetration { get; private set; }
        public float DamageMultiplier { get; private set; } = 1f;
        public float BossDamageMultiplier { get; private set; } = 1f;

        /// <summary>
        /// Holds the ownership seen on the last authorized FixedUpdate, so a change of owner can be
        /// caught and the local-only AI settings applied again.
        /// </summary>
        private bool _wasOwner;
        private bool _isRemoving;
        private bool _deathReported;
        private float _reportTimer;
        private float _catchUpTimer;
        /// <summary>
        /// Seconds of idle movement without getting more than 0.25 closer than _bestDistance. When
        /// it reaches the StuckSeconds rule, the companion holds in place.
        /// </summary>
        private float _noProgress;
        private float _bestDistance = float.PositiveInfinity;
        /// <summary>
        /// The point the combat leash is measured from. It is fixed when an engagement starts and
        /// cleared through _inCombat.
        /// </summary>
        private Vector3 _combatOrigin;
        private bool _inCombat;
        private float _baseHealth;
        private float _baseDamageMultiplier = 1f;
        private float _healthPerStar = 1f;
        private float _damagePerStar = 0.5f;
        /// <summary>
        /// Starting at -1 means the first ReadState or FixedUpdate always sees a mismatch with
        /// Stars, even at zero stars.
        /// </summary>
        private int _visualStars = -1;
        private int _appliedStars = -1;
        private string _baseName = "";
        /// <summary>
        /// An enemy dropped for leaving the combat radius, skipped as a target until _ignoreUntil
        /// in Time.time.
        /// </summary>
        private Character _ignoredEnemy;
        private float _ignoreUntil;
        private static readonly HashSet<CompanionAgent> Instances = new HashSet<CompanionAgent>();
        /// <summary>
        /// Reflected private members of the stock AI, looked up once per type. MoveTo is matched by
        /// its exact parameter list.
        /// </summary>
        private static readonly MethodInfo MoveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly MethodInfo SetAlertedMethod = AccessTools.Method(typeof(MonsterAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly MethodInfo WakeupMethod = AccessTools.Method(typeof(MonsterAI), "Wakeup", Type.EmptyTypes);
        private static readonly FieldInfo TargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo StaticTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly FieldInfo LastPositionField = AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos");
        private static readonly FieldInfo BeenAtPositionField = AccessTools.Field(typeof(MonsterAI), "m_beenAtLastPos");
        private static readonly FieldInfo SensedTimeField = AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature");
        private static readonly FieldInfo SpawnPointField = AccessTools.Field(typeof(BaseAI), "m_spawnPoint");
        private static readonly FieldInfo EventField = AccessTools.Field(typeof(MonsterAI), "m_eventCreature");
        private static readonly FieldInfo DespawnField = AccessTools.Field(typeof(MonsterAI), "m_despawnInDay");
        /// <summary>
        /// Holds the unmodified scale, materials and active flags of each LevelEffects, so the
        /// visuals can be reset before a new star level is applied.
        /// </summary>
        private readonly Dictionary<LevelEffects, VisualBaseline> _visualBaselines = new Dictionary<LevelEffects, VisualBaseline>();

        /// <summary>
        /// Baselines are cached before ReadState can apply any level visuals. ReadState does
        /// nothing until the ZDO carries the ready flag.
        /// </summary>
        private void Awake()
        {
            EnsureComponents();
            CacheVisualBaselines();
            ReadState();
        }

        private void OnEnable() { Instances.Add(this); }
        private void OnDestroy() { Instances.Remove(this); }

        private void EnsureComponents()
        {
            if (!View) View = GetComponent<ZNetView>();
            if (!Character) Character = GetComponent<Character>();
            if (!AI) AI = GetComponent<MonsterAI>();
            // The name is captured once, before UpdateVisuals appends the star tag, so the tag
            // never stacks.
            if (_baseName.Length == 0 && Character) _baseName = Character.m_name;
        }

        /// <summary>
        /// Must run on the ZDO owner, or it throws. It writes a snapshot of the rules into the ZDO,
        /// and from then on ReadState takes the base stats from the ZDO, not from the current
        /// rules.
        /// </summary>
        public void Initialize(long ownerId, string id, int generation, long kills, float health, string customName, string customNameAuthor, RuntimeRules rules, long rulesRevision)
        {
            EnsureComponents();
            if (!View || !View.IsValid() || !View.IsOwner() || !Character || !AI) throw new InvalidOperationException("A companion must be initialized by its ZDO owner.");
            var zdo = View.GetZDO();
            // For example, a snapshot of 1000 with BaseHealthMultiplier 1.5 gives a base health of
            // 1500.
            _baseHealth = (BaseHealthSnapshot > 0f ? BaseHealthSnapshot : Character.m_health) * rules.BaseHealthMultiplier;
            _baseDamageMultiplier = rules.BaseDamageMultiplier;
            _healthPerStar = rules.HealthPerStar;
            _damagePerStar = rules.DamagePerStar;
            zdo.Set(OwnerKey, ownerId);
            zdo.Set(IdKey, id);
            zdo.Set(GenerationKey, generation);
            zdo.Set("trollcompanion_basehealth", _baseHealth);
            zdo.Set("trollcompanion_basedamage", _baseDamageMultiplier);
            zdo.Set("trollcompanion_healthperstar", _healthPerStar);
            zdo.Set("trollcompanion_damageperstar", _damagePerStar);
            zdo.Set("trollcompanion_resistancepenetration", rules.ResistancePenetration);
            zdo.Set("trollcompanion_bossdamage", rules.BossDamageMultiplier);
            zdo.Set("trollcompanion_kills", Math.Max(0, kills));
            zdo.Set("trollcompanion_stars", Progression.Stars(kills, rules.FirstStarKills, rules.StarGrowth, rules.MaxStars));
            zdo.Set("trollcompanion_rulesrevision", rulesRevision);
            zdo.Set("trollcompanion_order", (int)CompanionOrder.Follow);
            zdo.Set("trollcompanion_sequence", 0L);
            zdo.Set("trollcompanion_point", transform.position);
            zdo.Set("trollcompanion_target", ZDOID.None);
            // A new summon always starts unauthorized. Orders, progress and combat hooks do
            // nothing until the flag is raised elsewhere.
            zdo.Set("tc_authorized", false);
            // A failure here throws before the ready flag is written, so ReadState keeps ignoring
            // this ZDO.
            if (!CompanionNameDisplay.Apply(zdo, customName, customNameAuthor)) throw new InvalidOperationException("Unable to apply the saved companion name.");
            // The ready flag is written after every other key, so a ReadState that passes the
            // ready check finds all the fields set.
            zdo.Set("trollcompanion_ready", true);
            ReadState();
            ApplyOwnerSettings();
            // A health of zero or less becomes infinity, which ApplyStats clamps to max health, so
            // the companion spawns at full health.
            ApplyStats(health > 0f ? health : float.PositiveInfinity);
            RuntimeBridge.Log.LogInfo($"Companion summoned: {gameObject.name}, stars={Stars}, HP={Character.GetHealth():0.##}/{Character.GetMaxHealth():0.##}, damage factor={DamageMultiplier:0.###}, resistance penetration={ResistancePenetration:0.###}, boss factor={BossDamageMultiplier:0.###}.");
            // Marks this peer as the known owner, so the first FixedUpdate does not run
            // ApplyOwnerSettings a second time.
            _wasOwner = true;
        }

        /// <summary>
        /// Kills only ever rise, because the larger of the stored and given counts is kept. Stars
        /// are worked out from the current RuntimeBridge.Rules, not from the snapshot. Current
        /// health is kept, then clamped to the new maximum.
        /// </summary>
        public void ApplyProgress(long kills)
        {
            if (!Authorized || !View.IsOwner() || IsRemoving) return;
            var health = Character.GetHealth();
            View.GetZDO().Set("trollcompanion_kills", Math.Max(Kills, kills));
            View.GetZDO().Set("trollcompanion_stars", StarsForKills(Math.Max(Kills, kills)));
            ReadState();
            ApplyStats(health);
        }

        /// <summary>
        /// Unlike ApplyProgress, this needs no authorization. It only re-reads the ZDO and
        /// reapplies the stats while keeping the given health.
        /// </summary>
        public void ApplySynchronizedStats(float health)
        {
            if (!View || !View.IsValid() || !View.IsOwner() || IsRemoving) return;
            ReadState();
            ApplyStats(health);
        }

        /// <summary>
        /// Takes effect only for an authorized owner and a newer sequence. The target and stuck
        /// tracking are cleared, so the old engagement does not carry into the new order.
        /// </summary>
        public void SetOrder(CompanionOrder order, Vector3 point, ZDOID target, long sequence)
        {
            if (!Authorized || !View.IsOwner() || IsRemoving || sequence <= OrderSequence) return;
            var zdo = View.GetZDO();
            zdo.Set("trollcompanion_order", (int)order);
            zdo.Set("trollcompanion_point", point);
            zdo.Set("trollcompanion_target", target);
            zdo.Set("trollcompanion_sequence", sequence);
            ReadState();
            ClearTarget();
            ResetMovement();
            ApplyFollowTarget();
        }

        /// <summary>
        /// Copies the ZDO into the properties on every peer. When the order or sequence changes,
        /// including a change written by TransitionToHold or by another peer, it resets the
        /// movement tracking, and on the owner it clears the AI target and reapplies follow.
        /// </summary>
        private void ReadState()
        {
            if (!View || !View.IsValid()) return;
            var zdo = View.GetZDO();
            if (!zdo.GetBool("trollcompanion_ready", false)) return;
            var previousSequence = OrderSequence;
            var previousOrder = Order;
            OwnerId = zdo.GetLong(OwnerKey, 0);
            CompanionId = zdo.GetString(IdKey, "");
            Generation = zdo.GetInt(GenerationKey, 0);
            Kills = zdo.GetLong("trollcompanion_kills", 0);
            Stars = Math.Max(0, zdo.GetInt("trollcompanion_stars", 0));
            Order = (CompanionOrder)zdo.GetInt("trollcompanion_order", 0);
            OrderPoint = zdo.GetVec3("trollcompanion_point", transform.position);
            OrderTarget = zdo.GetZDOID("trollcompanion_target");
            OrderSequence = zdo.GetLong("trollcompanion_sequence", 0L);
            // Until the snapshot is written, the base health falls back to the creature's own
            // m_health, with a floor of 1.
            _baseHealth = zdo.GetFloat("trollcompanion_basehealth", Math.Max(1f, Character.m_health));
            _baseDamageMultiplier = zdo.GetFloat("trollcompanion_basedamage", 1f);
            _healthPerStar = zdo.GetFloat("trollcompanion_healthperstar", 1f);
            _damagePerStar = zdo.GetFloat("trollcompanion_damageperstar", 0.5f);
            DamageMultiplier = CombatBalance.StarMultiplier(_baseDamageMultiplier, Stars, _damagePerStar);
            // Penetration must lie in 0–1 and the boss factor in 0–1e6. A value outside that
            // range, or a NaN or infinite one, falls back to the default.
            ResistancePenetration = ReadCombatSnapshot(zdo, "trollcompanion_resistancepenetration", 0f, 1f);
            BossDamageMultiplier = ReadCombatSnapshot(zdo, "trollcompanion_bossdamage", 1f, 1e6f);
            // Counts as initialized only when the owner, id and generation are all set. A
            // generation of 0 means not initialized.
            Initialized = OwnerId != 0 && CompanionId.Length > 0 && Generation > 0;
            if (previousSequence != OrderSequence || previousOrder != Order)
            {
                ResetMovement();
                if (AI && View.IsOwner())
                {
                    ClearTarget();
                    if (Authorized) ApplyFollowTarget();
                }
            }
            UpdateVisuals();
        }

        private static int StarsForKills(long kills)
        {
            var rules = RuntimeBridge.Rules;
            return Progression.Stars(kills, rules.FirstStarKills, rules.StarGrowth, rules.MaxStars);
        }

        private static float ReadCombatSnapshot(ZDO zdo, string key, float fallback, float maximum)
        {
            var value = zdo.GetFloat(key, fallback);
            // For example, a stored penetration of 1.5 exceeds the maximum of 1, so 0 is used.
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > maximum ? fallback : value;
        }

        /// <summary>
        /// Resets m_health to the base before setting the level and the maximum. Zero stars is
        /// level 1. The maximum is at least 1, and the kept health is clamped to it.
        /// </summary>
        private void ApplyStats(float preservedHealth)
        {
            Character.m_health = _baseHealth;
            Character.SetLevel(Stars + 1);
            Character.SetMaxHealth(Math.Max(1f, CombatBalance.StarMultiplier(_baseHealth, Stars, _healthPerStar)));
            Character.SetHealth(Math.Min(preservedHealth, Character.GetMaxHealth()));
            _appliedStars = Stars;
            UpdateVisuals();
        }

        /// <summary>
        /// Acts only when Stars differs from the last star count shown. Each LevelEffects is first
        /// reset to its cached baseline, so losing stars does not leave higher-level objects
        /// active. The name gets a tag only above 2 stars.
        /// </summary>
        private void UpdateVisuals()
        {
            if (!Initialized || !Character || _visualStars == Stars) return;
            CacheVisualBaselines();
            _visualStars = Stars;
            Character.m_name = Stars <= 2 ? _baseName : $"{_baseName} [{Stars} ★]";
            foreach (var visual in GetComponentsInChildren<LevelEffects>(true))
            {
                if (!_visualBaselines.TryGetValue(visual, out var baseline)) continue;
                visual.transform.localScale = baseline.Scale;
                if (visual.m_mainRender && baseline.Materials != null) visual.m_mainRender.sharedMaterials = baseline.Materials;
                foreach (var original in baseline.EnabledObjects)
                    if (original.Key) original.Key.SetActive(original.Value);
                // The level is capped at the number of level setups plus one. For example, with 2
                // setups and 5 stars, level 3 is used.
                var level = Math.Min(Stars + 1, visual.m_levelSetups.Count + 1);
                visual.SetupLevelVisualization(level);
            }
        }

        /// <summary>
        /// Records each LevelEffects the first time it is seen. Later calls only add new children
        /// and never overwrite an existing baseline.
        /// </summary>
        private void CacheVisualBaselines()
        {
            foreach (var visual in GetComponentsInChildren<LevelEffects>(true))
            {
                if (_visualBaselines.ContainsKey(visual)) continue;
                var baseline = new VisualBaseline { Scale = visual.transform.localScale, Materials = visual.m_mainRender ? visual.m_mainRender.sharedMaterials : null };
                if (visual.m_baseEnableObject) baseline.EnabledObjects[visual.m_baseEnableObject] = visual.m_baseEnableObject.activeSelf;
                foreach (var setup in visual.m_levelSetups)
                    if (setup.m_enableObject) baseline.EnabledObjects[setup.m_enableObject] = setup.m_enableObject.activeSelf;
                _visualBaselines.Add(visual, baseline);
            }
        }

        private sealed class VisualBaseline
        {
            internal Vector3 Scale;
            internal Material[] Materials;
            internal readonly Dictionary<GameObject, bool> EnabledObjects = new Dictionary<GameObject, bool>();
        }

        /// <summary>
        /// Every peer refreshes its state here, but only the living owner reapplies settings,
        /// repairs stats and reports. Gaining ownership reapplies the owner settings, because they
        /// live on local components and are not synced.
        /// </summary>
        private void FixedUpdate()
        {
            EnsureComponents();
            ReadState();
            if (!Authorized || !View.IsValid() || IsRemoving) return;
            var owner = View.IsOwner();
            if (owner && !_wasOwner)
            {
                ApplyOwnerSettings();
                ApplyStats(Character.GetHealth());
                ResetMovement();
            }
            _wasOwner = owner;
            if (!owner || Character.IsDead()) return;
            var desiredMax = Math.Max(1f, CombatBalance.StarMultiplier(_baseHealth, Stars, _healthPerStar));
            // Repairs drift when the level or max health no longer matches the stars. For example,
            // a max health off by more than 0.01 from the star value triggers a reapply that keeps
            // current health.
            if (_appliedStars != Stars || Character.GetLevel() != Stars + 1 || Math.Abs(Character.GetMaxHealth() - desiredMax) > 0.01f) ApplyStats(Character.GetHealth());
            _reportTimer += Time.fixedDeltaTime;
            _catchUpTimer += Time.fixedDeltaTime;
            // Health reports and follow catch-up checks each run at most once every 2 seconds of
            // fixed time.
            if (_reportTimer >= 2f) { _reportTimer = 0f; RuntimeBridge.ReportHealth(this); }
            if (Order == CompanionOrder.Follow && _catchUpTimer >= 2f)
            {
                _catchUpTimer = 0f;
                var player = Player.GetPlayer(OwnerId);
                // A catch-up is requested only when the owner's player is present on this peer,
                // alive and farther away than the FollowDistance rule.
                if (player && !player.IsDead() && Vector3.Distance(transform.position, player.transform.position) > RuntimeBridge.Rules.FollowDistance)
                    RuntimeBridge.RequestCatchUp(this);
            }
        }

        /// <summary>
        /// Sets up the local AI and components as a tamed ally on the Players faction. It turns off
        /// player hunting and sleep, clears the private event and despawn-in-day flags, zeroes the
        /// Tameable unsummon and level-up values, and sets drops from the DeathDrops rule.
        /// </summary>
        private void ApplyOwnerSettings()
        {
            Character.SetTamed(true);
            Character.m_faction = Character.Faction.Players;
            AI.SetHuntPlayer(false);
            AI.m_enableHuntPlayer = false;
            AI.m_attackPlayerObjects = false;
            AI.m_fallAsleepDistance = 0f;
            WakeupMethod.Invoke(AI, Array.Empty<object>());
            AI.ResetPatrolPoint();
            EventField.SetValue(AI, false);
            DespawnField.SetValue(AI, false);
            var tameable = GetComponent<Tameable>();
            if (tameable)
            {
                tameable.m_unsummonDistance = 0f;
                tameable.m_unsummonOnOwnerLogoutSeconds = 0f;
                tameable.m_levelUpFactor = 0f;
            }
            foreach (var drop in GetComponentsInChildren<CharacterDrop>(true))
                drop.SetDropsEnabled(RuntimeBridge.Rules.DeathDrops);
            ApplyFollowTarget();
        }

        /// <summary>
        /// Returns true only for an authorized, live, owned companion. The AI spawn point is moved
        /// to the current position on every call, so any spawn-relative behaviour in the stock AI
        /// is anchored where the companion stands.
        /// </summary>
        public bool BeforeUpdateAI()
        {
            EnsureComponents();
            ReadState();
            if (!Authorized || IsRemoving || !View || !View.IsValid() || !View.IsOwner()) return false;
            ApplyFollowTarget();
            SpawnPointField.SetValue(AI, transform.position);
            return true;
        }

        /// <summary>
        /// Follows the owner's player only under the Follow order and only if that player is found.
        /// Otherwise the follow target is cleared.
        /// </summary>
        private void ApplyFollowTarget()
        {
            AI.ResetPatrolPoint();
            var owner = Order == CompanionOrder.Follow ? Player.GetPlayer(OwnerId) : null;
            AI.SetFollowTarget(owner ? owner.gameObject : null);
        }

        /// <summary>
        /// Excludes self, players, tamed creatures and other companions before the stock enemy
        /// check.
        /// </summary>
        public static bool IsEligibleEnemy(Character companion, Character target)
        {
            if (!target || target == companion || target.IsPlayer() || target.IsTamed() || target.GetComponent<CompanionAgent>()) return false;
            return BaseAI.IsEnemy(companion, target);
        }

        /// <summary>
        /// Runs after the stock target selection and overrides it. Static targets are always
        /// cleared. FocusTarget swaps in the ordered creature, or holds in place if that creature
        /// is gone, dead, ineligible or beyond CombatRadius from OrderPoint. Other non-Follow
        /// orders apply a leash around _combatOrigin.
        /// </summary>
        public void AfterUpdateTarget(ref bool canHearTarget, ref bool canSeeTarget)
        {
            if (!Authorized || !View.IsOwner() || IsRemoving) return;
            StaticTargetField.SetValue(AI, null);
            var target = AI.GetTargetCreature();
            if (Order == CompanionOrder.FocusTarget)
            {
                var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(OrderTarget) : null;
                var focus = instance ? instance.GetComponent<Character>() : null;
                if (!focus || focus.IsDead() || !IsEligibleEnemy(Character, focus) || Vector3.Distance(focus.transform.position, OrderPoint) > RuntimeBridge.Rules.CombatRadius)
                {
                    HoldHere();
                    target = null;
                }
                else target = focus;
            }
            if (target && (target.IsDead() || !IsEligibleEnemy(Character, target) || (target == _ignoredEnemy && Time.time < _ignoreUntil))) target = null;
            if (target && Order != CompanionOrder.Follow && Order != CompanionOrder.FocusTarget)
            {
                if (!_inCombat)
                {
                    // Under Hold, the leash is centred on the held point. Under other orders, it
                    // is centred on where the companion stood when the fight began.
                    _combatOrigin = Order == CompanionOrder.Hold ? OrderPoint : transform.position;
                    _inCombat = true;
                }
                // For example, with CombatRadius 20, an enemy 25 m from the origin is dropped and
                // skipped for 5 seconds. The same happens if the companion itself has strayed past
                // 20 m.
                if (Vector3.Distance(target.transform.position, _combatOrigin) > RuntimeBridge.Rules.CombatRadius || Vector3.Distance(transform.position, _combatOrigin) > RuntimeBridge.Rules.CombatRadius)
                {
                    _ignoredEnemy = target;
                    _ignoreUntil = Time.time + 5f;
                    target = null;
                }
            }
            if (!target)
            {
                _inCombat = false;
                ClearTarget();
                canHearTarget = false;
                canSeeTarget = false;
                return;
            }
            TargetField.SetValue(AI, target);
            canHearTarget = AI.CanHearTarget(target);
            canSeeTarget = AI.CanSeeTarget(target);
            // A focused target has its last known position refreshed even when it is neither heard
            // nor seen, so the AI keeps pursuing it.
            if (Order == CompanionOrder.FocusTarget || canHearTarget || canSeeTarget)
            {
                LastPositionField.SetValue(AI, target.transform.position);
                BeenAtPositionField.SetValue(AI, false);
                SensedTimeField.SetValue(AI, 0f);
                SetAlertedMethod.Invoke(AI, new object[] { true });
            }
            // While a target exists, the stuck tracking restarts, so time spent in combat never
            // counts toward the stuck limit.
            _noProgress = 0f;
            _bestDistance = float.PositiveInfinity;
        }

        /// <summary>
        /// Returning false leaves idle movement to the stock AI, which happens only under Follow.
        /// Returning true means this method took over, or that nothing should move.
        /// </summary>
        public bool HandleIdleMovement(float dt)
        {
            if (!Authorized || !View.IsOwner() || IsRemoving) return true;
            if (Order == CompanionOrder.Follow) return false;
            if (AI.GetTargetCreature() || Character.InAttack()) return true;
            var destination = OrderPoint;
            // FocusTarget with no current target turns into Hold at the current position, so the
            // arrival check right below normally stops the companion at once.
            if (Order == CompanionOrder.FocusTarget)
            {
                HoldHere();
                destination = OrderPoint;
            }
            var offset = destination - transform.position;
            var horizontal = new Vector2(offset.x, offset.z).magnitude;
            var arrivalDistance = Math.Max(0.5f, RuntimeBridge.Rules.ArrivalDistance);
            // Arrival needs the horizontal gap within the arrival distance (at least 0.5), a
            // vertical gap within the smaller of 2 and that distance, and ground contact. For
            // example, with ArrivalDistance 3 the limits are 3 m across and 2 m up.
            if (horizontal <= arrivalDistance && Math.Abs(offset.y) <= Math.Min(2f, arrivalDistance) && Character.IsOnGround())
            {
                AI.StopMoving();
                // Once an AttackMove destination is reached, the order becomes Hold at that point.
                if (Order == CompanionOrder.AttackMove) TransitionToHold(destination);
                _noProgress = 0f;
                return true;
            }
            var distance = offset.magnitude;
            // Progress counts only when the distance improves on the best so far by more than
            // 0.25. Otherwise the elapsed time adds to the stuck counter.
            if (distance < _bestDistance - 0.25f) { _bestDistance = distance; _noProgress = 0f; }
            else _noProgress += dt;
            if (_noProgress >= RuntimeBridge.Rules.StuckSeconds)
            {
                HoldHere();
                RuntimeBridge.ReportStuck(this);
                return true;
            }
            // The stop radius passed to MoveTo is at most 1, even when the arrival distance is
            // larger.
            MoveToMethod.Invoke(AI, new object[] { dt, destination, Math.Min(1f, arrivalDistance), true });
            return true;
        }

        /// <summary>
        /// Writes Hold without changing the sequence, so the next SetOrder with a higher sequence
        /// is still accepted. ReadState sees the order change and resets the movement tracking. It
        /// does no authorization check of its own.
        /// </summary>
        private void TransitionToHold(Vector3 point)
        {
            var zdo = View.GetZDO();
            zdo.Set("trollcompanion_order", (int)CompanionOrder.Hold);
            zdo.Set("trollcompanion_point", point);
            zdo.Set("trollcompanion_target", ZDOID.None);
            ReadState(); ClearTarget(); ResetMovement(); AI.StopMoving();
        }

        private void HoldHere() { TransitionToHold(transform.position); }

        private void ResetMovement()
        {
            _noProgress = 0f; _bestDistance = float.PositiveInfinity; _inCombat = false;
        }

        private void ClearTarget()
        {
            TargetField.SetValue(AI, null); StaticTargetField.SetValue(AI, null);
        }

        /// <summary>
        /// The death is reported at most once per agent, and only by an authorized owner that is
        /// not already being removed.
        /// </summary>
        public void OnNativeDeath()
        {
            if (_deathReported || IsRemoving || !Authorized || !View || !View.IsOwner()) return;
            _deathReported = true;
            RuntimeBridge.ReportDeath(this);
        }
    }

    /// <summary>
    /// Logs the health before and after an ApplyDamage call when combat logging is on, the victim
    /// is owned here, and either side is a companion. The Sample travels from Prefix to Postfix
    /// through Harmony's __state. The logged HP lost is never negative.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class CompanionCombatDiagnostics
    {
        private sealed class Sample
        {
            internal float Health;
            internal string Attacker = "";
            internal string Victim = "";
            internal int WeakSpot;
            internal bool Boss;
        }

        private static void Prefix(Character __instance, HitData __0, out Sample __state)
        {
            __state = null;
            if (!RuntimeBridge.LogCombat || !__instance.IsOwner()) return;
            var attacker = __0.GetAttacker();
            var victimAgent = __instance.GetComponent<CompanionAgent>();
            var attackerAgent = attacker ? attacker.GetComponent<CompanionAgent>() : null;
            if (!victimAgent && !attackerAgent) return;
            __state = new Sample { Health = __instance.GetHealth(), Attacker = attacker ? attacker.name : "unknown/environment", Victim = __instance.name, WeakSpot = __0.m_weakSpot, Boss = __instance.IsBoss() };
        }

        private static void Postfix(Character __instance, Sample __state)
        {
            if (__state == null || !__instance) return;
            var after = __instance.GetHealth();
            RuntimeBridge.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Combat: {0} -> {1}; HP {2:0.##} -> {3:0.##}/{4:0.##}; HP lost={5:0.##}; WeakSpot={6}; Boss={7}", __state.Attacker, __state.Victim, __state.Health, after, __instance.GetMaxHealth(), Math.Max(0f, __state.Health - after), __state.WeakSpot, __state.Boss));
        }
    }

    /// <summary>
    /// Opens a combat frame for a hit from an authorized companion on an eligible enemy. Bosses get
    /// no penetration but get the boss factor, and other targets get penetration with a factor of
    /// 1. If both would leave damage unchanged, no frame is opened. The hit is cloned, so later
    /// changes land on the clone and not on the HitData the caller passed.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class CompanionCombatRpcPatch
    {
        [HarmonyPriority(Priority.Low)] // After the protection prefix, whose __args write-back would put the untagged hit back.
        private static void Prefix(Character __instance, ref HitData hit, out CompanionCombatContext.ScopeState __state)
        {
            __state = new CompanionCombatContext.ScopeState { Previous = CompanionCombatContext.Current };
            CompanionCombatContext.Current = null;
            if (hit == null || !__instance.IsOwner()) return;
            var attacker = hit.GetAttacker();
            var owner = attacker ? attacker.GetComponent<CompanionAgent>() : null;
            if (!owner || !owner.Authorized || owner.IsRemoving || !CompanionAgent.IsEligibleEnemy(owner.Character, __instance)) return;
            var boss = __instance.IsBoss();
            var penetration = boss ? 0f : owner.ResistancePenetration;
            var bossMultiplier = boss ? owner.BossDamageMultiplier : 1f;
            if (penetration == 0f && bossMultiplier == 1f) return;
            hit = hit.Clone();
            CompanionCombatContext.Current = new CompanionCombatContext.Frame { Victim = __instance, Hit = hit, ResistancePenetration = penetration, BossMultiplier = bossMultiplier };
        }

        /// <summary>
        /// Restores the previous frame even when RPC_Damage throws, so a frame never outlives its
        /// call and nested damage calls get their own frame.
        /// </summary>
        private static void Finalizer(CompanionCombatContext.ScopeState __state)
        {
            if (__state != null) CompanionCombatContext.Current = __state.Previous;
        }
    }

    /// <summary>
    /// Marks the open frame ready for its body-resistance pass and stores whether a weak spot was
    /// struck. This happens only for the frame's own victim, outside a block, and before the frame
    /// has been applied.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
    internal static class CompanionCombatModifiersPatch
    {
        private static void Postfix(Character __instance, WeakSpot weakspot)
        {
            var frame = CompanionCombatContext.Current;
            if (frame == null || frame.Applied || frame.BlockDepth != 0 || frame.Victim != __instance) return;
            frame.BodyResistanceReady = true;
            frame.WeakSpot = weakspot;
        }
    }

    /// <summary>
    /// Counts nested BlockAttack calls on the frame's victim. While the count is above zero, the
    /// modifier and resistance patches ignore the frame. The finalizer lowers the count even if the
    /// block throws.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class CompanionCombatBlockPatch
    {
        private static void Prefix(Humanoid __instance, out CompanionCombatContext.Frame __state)
        {
            var frame = CompanionCombatContext.Current;
            __state = frame != null && frame.Victim == __instance ? frame : null;
            if (__state != null) __state.BlockDepth++;
        }

        private static void Finalizer(CompanionCombatContext.Frame __state)
        {
            if (__state != null) __state.BlockDepth--;
        }
    }

    /// <summary>
    /// Rescales each damage type once per frame, and only for the frame's own cloned hit after the
    /// modifiers pass. A weak-spot hit gets no penetration but still gets the boss factor. The
    /// local copy is written back to m_damage.
    /// </summary>
    [HarmonyPatch(typeof(HitData), "ApplyResistance")]
    internal static class CompanionCombatResistancePatch
    {
        private static void Prefix(HitData __instance, HitData.DamageModifiers modifiers)
        {
            var frame = CompanionCombatContext.Current;
            if (frame == null || frame.Applied || !frame.BodyResistanceReady || frame.BlockDepth != 0 || frame.Hit != __instance) return;
            frame.Applied = true;
            frame.BodyResistanceReady = false;
            var penetration = frame.WeakSpot ? 0f : frame.ResistancePenetration;
            var damage = __instance.m_damage;
            damage.m_blunt *= Scale(modifiers.m_blunt, penetration, frame.BossMultiplier);
            damage.m_slash *= Scale(modifiers.m_slash, penetration, frame.BossMultiplier);
            damage.m_pierce *= Scale(modifiers.m_pierce, penetration, frame.BossMultiplier);
            damage.m_fire *= Scale(modifiers.m_fire, penetration, frame.BossMultiplier);
            damage.m_frost *= Scale(modifiers.m_frost, penetration, frame.BossMultiplier);
            damage.m_lightning *= Scale(modifiers.m_lightning, penetration, frame.BossMultiplier);
            damage.m_poison *= Scale(modifiers.m_poison, penetration, frame.BossMultiplier);
            damage.m_spirit *= Scale(modifiers.m_spirit, penetration, frame.BossMultiplier);
            damage.m_nonPlayer *= Scale(modifiers.m_nonPlayer, penetration, frame.BossMultiplier);
            __instance.m_damage = damage;
        }

        /// <summary>
        /// Only the three resistant tiers are compensated for penetration. Any other modifier
        /// returns the boss factor alone. For example, a Normal modifier with a boss factor of 2
        /// doubles that damage type.
        /// </summary>
        private static float Scale(HitData.DamageModifier modifier, float penetration, float bossMultiplier)
        {
            float effective;
            switch (modifier)
            {
                case HitData.DamageModifier.VeryResistant: effective = 0.25f; break;
                case HitData.DamageModifier.Resistant: effective = 0.5f; break;
                case HitData.DamageModifier.SlightlyResistant: effective = 0.75f; break;
                default: return bossMultiplier;
            }
            return bossMultiplier * CombatBalance.CompensateResistance(effective, penetration);
        }
    }
}
