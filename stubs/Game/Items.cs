// Stand-in for the game's items, attacks and spawned effects (global namespace): ItemDrop, Attack with its
// costs, projectile and melee hits, IProjectile, Projectile, SpawnAbility, Aoe, EffectList and the timed or
// spawning components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public class StatusEffect : UnityEngine.Object { }

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_attackForce, m_backstabBonus = 1f, m_attackStatusEffectChance = 1f, m_aiAttackInterval = 2f;
            public StatusEffect m_attackStatusEffect, m_equipStatusEffect, m_setStatusEffect;
            public GameObject m_spawnOnHit, m_spawnOnHitTerrain;
            public EffectList m_hitEffects = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_quality = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            HitData.DamageTypes extra = m_shared.m_damagesPerLevel;
            extra.Modify(m_quality - 1);
            damage.m_blunt += extra.m_blunt; damage.m_slash += extra.m_slash; damage.m_pierce += extra.m_pierce;
            damage.m_fire += extra.m_fire; damage.m_frost += extra.m_frost; damage.m_lightning += extra.m_lightning;
            damage.m_poison += extra.m_poison; damage.m_spirit += extra.m_spirit;
            return damage;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class CharacterAnimEvent : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }

/// <summary>
/// One use of a weapon: it triggers after m_attackHitTime, charges its Eitr and health costs, then fires
/// its projectiles or hits the target in reach, and ends after m_attackDuration.
/// </summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackEitr, m_attackHealth, m_attackHealthPercentage;
    public float m_damageMultiplier = 1f, m_damageMultiplierPerMissingHP, m_damageMultiplierByTotalHealthMissing;
    public float m_attackRange = 2f, m_attackHitTime = 0.3f, m_attackDuration = 0.8f, m_projectileVel = 10f;
    public bool m_hitFriendly = true;
    public GameObject m_attackProjectile, m_spawnOnTrigger, m_spawnOnHit;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public EffectList m_hitEffects = new EffectList();
    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private Character m_target;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();
    internal void SetTarget(Character target) => m_target = target;
    internal bool IsDone() => m_time >= m_attackDuration;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (character is Player player && !player.HaveEitr(GetAttackEitr(character, weapon))) return false;
        m_time = 0f;
        m_triggered = false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= m_attackHitTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger()
    {
        if (m_character is Player player) player.UseEitr(GetAttackEitr(m_character, m_weapon));
        m_character.UseHealth(GetAttackHealth());
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
        else MeleeHit();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackHealth() => m_attackHealth + m_character.GetMaxHealth() * m_attackHealthPercentage / 100f;

    /// <summary>Each level above the first adds half of the base damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetLevelDamageFactor() => 1f + Math.Max(0, m_character.GetLevel() - 1) * 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        if (!m_attackProjectile) return;
        Vector3 origin = m_character.transform.position + Vector3.up * 1.5f;
        Vector3 direction = m_character is Player player ? player.GetAimDir(origin) : m_character.transform.forward;
        for (int burst = 0; burst < m_projectileBursts; burst++)
            for (int i = 0; i < m_projectiles; i++)
            {
                GameObject projectile = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(direction));
                var hit = new HitData { m_damage = m_weapon.GetDamage() };
                hit.SetAttacker(m_character);
                projectile.GetComponent<IProjectile>()?.Setup(m_character, direction * m_projectileVel, 10f, hit, m_weapon, null);
            }
    }

    private void MeleeHit()
    {
        Character target = m_target;
        if (!target || target.IsDead() || Vector3.Distance(target.transform.position, m_character.transform.position) > m_attackRange + 0.5f) return;
        if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, target)) return;
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = target.transform.position };
        hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
}

public class SpawnAbility : MonoBehaviour
{
    public enum TargetType { ClosestEnemy, RandomEnemy, Caster, Position, RandomPathfindablePosition }
    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();
    public GameObject m_aoePrefab;
    public float m_initialSpawnDelay, m_preSpawnDelay, m_spawnDelay, m_spawnGroundOffset, m_spawnRadius;
    public bool m_wakeUpAnimation;
    public TargetType m_targetType;
    public EffectList m_preSpawnEffects = new EffectList(), m_spawnEffects = new EffectList();
}

/// <summary>An area that hits the characters in its radius once, after its activation delay, and ends after its time to live.</summary>
public class Aoe : MonoBehaviour, IProjectile
{
    public bool m_useAttackSettings = true, m_hitAfterTtl, m_useTriggers;
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public float m_damageSelf, m_attackForce, m_knockBackForce, m_hitNoise, m_groundLavaValue, m_radius = 4f;
    public string m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
    public bool m_hitOwner, m_hitParent, m_hitSame, m_hitFriendly, m_hitEnemy = true, m_hitCharacters = true, m_hitProps, m_hitTerrain, m_launchCharacters, m_canRaiseSkill;
    public Vector2 m_launchForceMinMax;
    public float m_launchForceUpFactor, m_chainStartChance, m_chainChancePerTarget;
    public Skills.SkillType m_skill;
    public GameObject m_spawnOnHitTerrain, m_chainObj;
    public int m_chainMinTargets, m_chainMaxTargets;
    public EffectList m_chainEffects = new EffectList(), m_hitEffects = new EffectList();
    public float m_activationDelay, m_ttl = 1f, m_ttlMax, m_hitInterval = 1f;
    [NonSerialized] private Character m_owner;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_hitDone;

    /// <summary>
    /// Only the owner is kept, and the hit data, item, velocity and noise are ignored, so m_damage
    /// stays as set on the prefab. The game's Aoe takes its damage from the hit data when
    /// m_useAttackSettings is on.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) => m_owner = owner;
    public string GetTooltipString(int itemQuality) => "";

    private void FixedUpdate()
    {
        m_time += Time.fixedDeltaTime;
        if (!m_hitDone && m_time >= m_activationDelay)
        {
            m_hitDone = true;
            foreach (Collider collider in Resources.FindObjectsOfTypeAll<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && Vector3.Distance(c.transform.position, transform.position) <= m_radius).ToArray())
                OnHit(collider, collider.transform.position);
        }
        if (m_time >= Math.Max(m_ttl, m_activationDelay)) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character target = collider.GetComponentInParent<Character>();
        if (!target || !m_hitCharacters || (target == m_owner && !m_hitOwner)) return false;
        bool enemy = !m_owner || BaseAI.IsEnemy(m_owner, target);
        if ((enemy && !m_hitEnemy) || (!enemy && !m_hitFriendly)) return false;
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        return true;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>
    /// In this stub baseParent and scale are ignored, so every effect is spawned unparented at its
    /// prefab's scale. The game's EffectList can attach effects to the parent and scale them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
        => (m_effectPrefabs ?? Array.Empty<EffectData>())
            .Where(e => e != null && e.m_enabled && e.m_prefab && (variant < 0 || e.m_variant < 0 || e.m_variant == variant))
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

/// <summary>Destroys its object after the timeout.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    [NonSerialized] private float m_time;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_timeout) return;
        if (GetComponent<ZNetView>() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

// Spawning and timing parts of the game that the mod only strips from its companion clones.
public class CharacterTimedDestruction : MonoBehaviour { }
public class TriggerSpawnAbility : MonoBehaviour { }
public class TriggerSpawner : MonoBehaviour { }
public class SpawnOnDamaged : MonoBehaviour { }
public class DropProjectileOverDistance : MonoBehaviour { }
