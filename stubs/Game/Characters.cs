// Stand-in for the game's creatures (global namespace): Character with health and damage, Humanoid with its
// inventory and attacks, Player, Skills, HitData, Tameable, LevelEffects, CharacterDrop and the AI (BaseAI,
// MonsterAI).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; m_nonPlayer *= multiplier;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public short m_weakSpot = -1;
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }

    /// <summary>Scales each damage type by the fraction its modifier lets through.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        DamageTypes d = m_damage;
        d.m_blunt *= Fraction(modifiers.m_blunt); d.m_slash *= Fraction(modifiers.m_slash); d.m_pierce *= Fraction(modifiers.m_pierce);
        d.m_chop *= Fraction(modifiers.m_chop); d.m_pickaxe *= Fraction(modifiers.m_pickaxe); d.m_fire *= Fraction(modifiers.m_fire);
        d.m_frost *= Fraction(modifiers.m_frost); d.m_lightning *= Fraction(modifiers.m_lightning); d.m_poison *= Fraction(modifiers.m_poison);
        d.m_spirit *= Fraction(modifiers.m_spirit); d.m_nonPlayer *= Fraction(modifiers.m_nonPlayer);
        // The modifier of the largest damage type is the one worth reporting.
        var byType = new[] { (m_damage.m_blunt, modifiers.m_blunt), (m_damage.m_slash, modifiers.m_slash), (m_damage.m_pierce, modifiers.m_pierce),
            (m_damage.m_fire, modifiers.m_fire), (m_damage.m_frost, modifiers.m_frost), (m_damage.m_lightning, modifiers.m_lightning),
            (m_damage.m_poison, modifiers.m_poison), (m_damage.m_spirit, modifiers.m_spirit) };
        significantModifier = byType.OrderByDescending(t => t.Item1).First().Item2;
        m_damage = d;
    }

    public static float Fraction(DamageModifier modifier)
    {
        switch (modifier)
        {
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            default: return 1f;
        }
    }
}

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

public class Skills
{
    public enum SkillType { None = 0, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes }
    /// <summary>
    /// Levels are stored as plain floats that experience raises directly. In the game, raising a
    /// skill fills an accumulator instead, and the level climbs one whole step at a time once a
    /// requirement is met.
    /// </summary>
    private readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => levels.TryGetValue(skill, out float level) ? level : 0f;
    /// <summary>Experience raises the level directly, up to 100.</summary>
    public void RaiseSkill(SkillType skill, float value) => SetSkillLevel(skill, GetSkillLevel(skill) + value);
    public void SetSkillLevel(SkillType skill, float level) => levels[skill] = Mathf.Clamp(level, 0f, 100f);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public void AddItem(ItemDrop.ItemData item) => items.Add(item);
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    private static readonly List<Character> characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 5f;
    public HitData.DamageModifiers m_damageModifiers;
    public WeakSpot[] m_weakSpots = Array.Empty<WeakSpot>();
    public EffectList m_deathEffects = new EffectList();
    [NonSerialized] protected ZNetView m_nview;
    private HitData m_lastHit;
    private bool m_dead;

    public static List<Character> GetAllCharacters() => characters.Where(c => c).ToList();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        characters.Add(this);
        if (m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth) <= 0f)
        {
            SetMaxHealth(m_health);
            SetHealth(m_health);
        }
    }

    protected virtual void OnDestroy() => characters.Remove(this);

    public virtual bool IsPlayer() => false;
    public bool IsOwner() => m_nview.IsValid() && m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
    public int GetLevel() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public void SetLevel(int level) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level); }
    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : 0f;
    public float GetMaxHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public virtual bool InAttack() => false;
    public bool InInterior() => InInterior(transform.position);
    /// <summary>The host puts its interiors at or above y = 5000.</summary>
    public static bool InInterior(Vector3 point) => point.y >= 5000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public void SetMaxHealth(float health)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(Math.Min(GetMaxHealth(), GetHealth() + hp)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHealth(float hp) { if (hp > 0f) SetHealth(GetHealth() - hp); }

    public bool IsOnGround()
    {
        int ground = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
        return Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.8f, ground, QueryTriggerInteraction.Ignore);
    }

    /// <summary>A hit lands on the owner, who applies it.</summary>
    public void Damage(HitData hit)
    {
        // In this stub a hit reaches RPC_Damage only when the local peer owns the character, and
        // on any other peer the hit is dropped. The game's Character.Damage instead sends the hit
        // to the owner by RPC.
        if (IsOwner()) RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || IsDead()) return;
        if (BlockAttack(hit, hit.GetAttacker())) return;
        WeakSpot weakspot = hit.m_weakSpot >= 0 && hit.m_weakSpot < m_weakSpots.Length ? m_weakSpots[hit.m_weakSpot] : null;
        hit.ApplyResistance(GetDamageModifiers(weakspot), out HitData.DamageModifier modifier);
        ApplyDamage(hit, true, true, modifier);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => weakspot ? weakspot.m_damageModifiers : m_damageModifiers;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (!IsOwner() || IsDead()) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>Drops (when enabled), death effects, then the object is destroyed through the scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        GetComponent<Tameable>()?.OnDeath();
        foreach (CharacterDrop drop in GetComponentsInChildren<CharacterDrop>(true)) drop.DropItems(transform.position);
        m_deathEffects.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    [Serializable] public class ItemSet { public GameObject[] m_items = Array.Empty<GameObject>(); }
    [Serializable] public class RandomItem { public GameObject m_prefab; }

    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomArmor = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    public RandomItem[] m_randomItems = Array.Empty<RandomItem>();
    [NonSerialized] protected Inventory m_inventory = new Inventory();
    [NonSerialized] private ItemDrop.ItemData m_rightItem;
    [NonSerialized] private Attack m_currentAttack;
    [NonSerialized] internal bool m_blocking;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public override bool InAttack() => m_currentAttack != null;

    /// <summary>The owner gets the default items, and a creature holds the first weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        foreach (GameObject prefab in m_defaultItems.Where(p => p))
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
        }
        if (!IsPlayer() && m_rightItem == null) m_rightItem = m_inventory.GetAllItems().FirstOrDefault(i => !string.IsNullOrEmpty(i.m_shared.m_attack?.m_attackAnimation));
    }

    /// <summary>
    /// In this stub any item goes into the right hand, triggerEquipEffects is ignored and the call
    /// always returns true. The game's Humanoid.EquipItem picks a slot by item type and can refuse
    /// an item.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        return true;
    }

    public void UnequipAllItems() => m_rightItem = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (InAttack() || IsDead() || weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return false;
        attack.SetTarget(target);
        if (!attack.Start(this, GetComponent<Rigidbody>(), GetComponent<ZSyncAnimation>(), null, null, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    protected virtual void FixedUpdate()
    {
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.fixedDeltaTime);
        if (m_currentAttack != null && m_currentAttack.IsDone()) m_currentAttack = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker) => m_blocking && m_rightItem != null;
}

public class Player : Humanoid
{
    private static readonly List<Player> players = new List<Player>();
    public static Player m_localPlayer;
    public float m_maxEitr = 100f;
    [NonSerialized] private float m_eitr = -1f;
    [NonSerialized] private readonly Skills m_skills = new Skills();
    [NonSerialized] private bool m_teleporting;
    [NonSerialized] private float m_teleportTimer;
    [NonSerialized] private Vector3 m_teleportTargetPos;

    protected override void Awake()
    {
        base.Awake();
        players.Add(this);
        m_eitr = m_maxEitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static Player GetPlayer(long playerID) => players.FirstOrDefault(p => p && p.GetPlayerID() == playerID);
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public void SetPlayerID(long playerID, string name) { m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); m_name = name; }
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public bool HaveEitr(float amount) => m_eitr >= amount;
    public void AddEitr(float value) => m_eitr = Math.Min(m_maxEitr, m_eitr + value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float value) { if (value > 0f) m_eitr = Math.Max(0f, m_eitr - value); }

    /// <summary>The host has no cutscenes.</summary>
    public bool InCutscene() => false;
    public bool IsTeleporting() => m_teleporting;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetAimDir(Vector3 fromPoint) => transform.forward;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !Jotunn.Managers.GUIManager.InputBlocked && !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible()
            && !Minimap.IsOpen() && (!Chat.instance || !Chat.instance.HasFocus());
    }

    /// <summary>The controls of one frame: a pressed attack starts the weapon's primary or secondary attack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold)
    {
        if (attack) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        return true;
    }

    /// <summary>A teleport moves the player after two seconds of loading.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        m_nview.GetZDO().SetPosition(m_teleportTargetPos);
        m_teleporting = false;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateTeleport(Time.fixedDeltaTime);
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_startsTamed, m_commandable = true;
    public float m_unsummonDistance, m_unsummonOnOwnerLogoutSeconds, m_levelUpFactor = 1f;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Character m_character;
    [NonSerialized] private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_startsTamed && m_nview.IsValid() && m_nview.IsOwner()) m_character.SetTamed(true);
    }

    /// <summary>The name dialog's result, sent to the owner with the local author.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (!m_nview.IsValid()) return;
        var user = Splatform.PlatformManager.DistributionPlatform.LocalUser;
        RPC_SetName(ZNet.GetUID(), text, user.IsSignedIn ? user.PlatformUserID.ToString() : "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetName(long sender, string name, string authorId)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamedName, name);
        m_nview.GetZDO().Set(ZDOVars.s_tamedNameAuthor, authorId);
    }

    public string GetText()
    {
        if (!m_nview.IsValid()) return "";
        Splatform.PlatformUserID.TryParse(m_nview.GetZDO().GetString(ZDOVars.s_tamedNameAuthor), out Splatform.PlatformUserID author);
        return CensorShittyWords.FilterUGC(m_nview.GetZDO().GetString(ZDOVars.s_tamedName), UGCType.CharacterName, author);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        string text = GetText().RemoveRichTextTags();
        return text.Length > 0 ? text : m_character.m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSavedFollowTarget()
    {
        if (m_monsterAI && m_nview.IsValid() && !m_monsterAI.GetFollowTarget())
            m_monsterAI.SetFollowTarget(Player.GetPlayer(m_nview.GetZDO().GetLong("follow"))?.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnSummon() { if (m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_UnSummon(long sender) => UnSummon();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() { if (m_nview.IsValid()) m_nview.GetZDO().Set("follow", 0L); }

    /// <summary>A command toggles following the commanding player, who is saved for a reload.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Command(Humanoid user, bool message = true)
    {
        if (!m_commandable || !m_monsterAI || !m_nview.IsValid()) return;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        m_nview.GetZDO().Set("follow", follow && user is Player player ? player.GetPlayerID() : 0L);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        GameObject user = ZNetScene.instance ? ZNetScene.instance.FindInstance(characterID) : null;
        if (user && user.GetComponent<Humanoid>()) Command(user.GetComponent<Humanoid>(), message);
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable] public class LevelSetup { public float m_scale = 1f; public GameObject m_enableObject; }
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;

    /// <summary>Level 2 shows the first setup, level 3 the second; level 1 keeps the base look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count == 0) return;
        LevelSetup setup = m_levelSetups[Math.Min(level - 2, m_levelSetups.Count - 1)];
        transform.localScale = Vector3.one * setup.m_scale;
        if (m_baseEnableObject) m_baseEnableObject.SetActive(false);
        if (setup.m_enableObject) setup.m_enableObject.SetActive(true);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable] public class Drop { public GameObject m_prefab; public int m_amountMax = 1; }
    public List<Drop> m_drops = new List<Drop>();
    [NonSerialized] private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
        => m_drops.Where(d => d.m_prefab).Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, d.m_amountMax)).ToList();

    internal void DropItems(Vector3 position)
    {
        if (!m_dropsEnabled) return;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++) Instantiate(drop.Key, position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class StaticTarget : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;
    public float m_viewRange = 30f;
    [NonSerialized] protected Character m_character;
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] private Vector3 m_spawnPoint;
    [NonSerialized] private GameObject m_followTarget;
    [NonSerialized] private bool m_patrol;
    [NonSerialized] protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    private void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual bool UpdateAI(float dt) => true;

    /// <summary>Same faction, tamed pairs and tames with players are not enemies; other factions are.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
        if (aTamed && bTamed) return false;
        if ((aTamed && b.GetFaction() == Character.Faction.Players) || (bTamed && a.GetFaction() == Character.Faction.Players)) return false;
        if (aTamed || bTamed) return true;
        return a.GetFaction() != b.GetFaction();
    }

    public GameObject GetFollowTarget() => m_followTarget;
    public void SetFollowTarget(GameObject go) => m_followTarget = go;
    public void ResetPatrolPoint() => m_patrol = false;
    public void StopMoving() { Rigidbody body = GetComponent<Rigidbody>(); if (body) body.linearVelocity = Vector3.zero; }
    protected virtual void SetAlerted(bool alert) => m_alerted = alert;

    public bool CanSeeTarget(Character target)
    {
        Vector3 eye = transform.position + Vector3.up * 1.5f, to = target.transform.position + Vector3.up - eye;
        if (to.magnitude > m_viewRange) return false;
        int solid = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        return !Physics.Raycast(eye, to, out _, to.magnitude, solid, QueryTriggerInteraction.Ignore);
    }

    public bool CanHearTarget(Character target) => Vector3.Distance(transform.position, target.transform.position) <= m_viewRange / 2f;

    /// <summary>Walks the body toward the point over the ground; it climbs no step higher than half a metre.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        if (offset.magnitude <= dist) { StopMoving(); return true; }
        Vector3 next = transform.position + offset.normalized * Math.Min(offset.magnitude, m_character.m_speed * (run ? 1.5f : 1f) * dt);
        int solid = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        if (!Physics.Raycast(next + Vector3.up * 0.5f, Vector3.down, out RaycastHit ground, 3f, solid, QueryTriggerInteraction.Ignore)
            || Physics.CheckCapsule(next + Vector3.up * 0.8f, next + Vector3.up * 1.6f, 0.3f, solid, QueryTriggerInteraction.Ignore))
        {
            StopMoving();
            return false;
        }
        next.y = ground.point.y;
        // The body is placed directly at the next point on a straight line, with no pathfinding.
        // The game's BaseAI steers its character along a path from its pathfinder through movement
        // controls.
        transform.position = next;
        transform.rotation = Quaternion.LookRotation(offset);
        return false;
    }

    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        MoveTo(dt, go.transform.position, 3f, distance > 10f);
    }

    /// <summary>An idle creature goes back toward where it spawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        if (Vector3.Distance(transform.position, m_spawnPoint) > 10f) MoveTo(dt, m_spawnPoint, 2f, false);
        else StopMoving();
    }
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer, m_attackPlayerObjects = true, m_passiveAggresive;
    public float m_fallAsleepDistance = 50f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    [NonSerialized] private Character m_targetCreature;
    [NonSerialized] private StaticTarget m_targetStatic;
    [NonSerialized] private Vector3 m_lastKnownTargetPos;
    [NonSerialized] private bool m_beenAtLastPos;
    [NonSerialized] private float m_timeSinceSensedTargetCreature;
    [NonSerialized] private float m_timeSinceAttacking = 10f;
    [NonSerialized] private bool m_eventCreature, m_despawnInDay, m_sleeping;

    public Character GetTargetCreature() => m_targetCreature;
    public void SetHuntPlayer(bool hunt) => m_enableHuntPlayer = hunt;
    private void Wakeup() => m_sleeping = false;

    /// <summary>Fight the target in view, else follow, else idle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        var humanoid = (Humanoid)m_character;
        m_timeSinceAttacking += dt;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature)
        {
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            float range = weapon?.m_shared.m_attack?.m_attackRange ?? 2f;
            if (Vector3.Distance(transform.position, m_targetCreature.transform.position) > range) MoveTo(dt, m_targetCreature.transform.position, range * 0.8f, true);
            else if (!humanoid.InAttack() && m_timeSinceAttacking >= (weapon?.m_shared.m_aiAttackInterval ?? 1f) && humanoid.StartAttack(m_targetCreature, false))
                m_timeSinceAttacking = 0f;
            return true;
        }
        if (GetFollowTarget()) { Follow(GetFollowTarget(), dt); return true; }
        IdleMovement(dt);
        return true;
    }

    /// <summary>Keeps a living target, otherwise picks the nearest enemy in view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_timeSinceSensedTargetCreature += dt;
        if (!m_targetCreature || m_targetCreature.IsDead() || !IsEnemy(humanoid, m_targetCreature) || !CanSeeTarget(m_targetCreature))
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => !c.IsDead() && IsEnemy(humanoid, c) && CanSeeTarget(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        canSeeTarget = m_targetCreature && CanSeeTarget(m_targetCreature);
        canHearTarget = m_targetCreature && CanHearTarget(m_targetCreature);
        if (canSeeTarget || canHearTarget)
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_timeSinceSensedTargetCreature = 0f;
        }
    }
}
