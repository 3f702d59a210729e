// The host's part: the game's prefabs (names the mod looks for, invented values) and the world geometry.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrollCompanion.Example
{
    /// <summary>
    /// Builds the prefabs Session hands to ZNetScene, plus the level geometry; Prefabs holds every
    /// object made through Prefab and nothing else, so Session copies exactly these into the
    /// scene's prefab list.
    /// </summary>
    internal static class GameWorld
    {
        /// <summary>
        /// Parent of every prefab; together with builtWithSpawnAbility it decides whether a later
        /// BuildPrefabs call can reuse the set already built.
        /// </summary>
        private static GameObject container;
        private static bool builtWithSpawnAbility;
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();

        /// <summary>Builds the game's prefabs once per process, under an inactive parent as the game keeps them.</summary>
        internal static void BuildPrefabs(bool withSpawnAbility = true)
        {
            // A second call with the same variant keeps the existing set, so Session.Stop can
            // leave _GamePrefabs alive and the next Start reuses it; a call with the other variant
            // falls through and rebuilds.
            if (container && builtWithSpawnAbility == withSpawnAbility) return;
            // The list is cleared along with the old container so Prefabs never holds destroyed
            // objects when a new ZNetScene copies it.
            if (container) { UnityEngine.Object.DestroyImmediate(container); Prefabs.Clear(); }
            builtWithSpawnAbility = withSpawnAbility;
            container = new GameObject("_GamePrefabs");
            // Because the parent is inactive, components on the prefabs stay dormant; an
            // Instantiate copy is made as a root object with the prefab's own active flag and so
            // comes to life.
            container.SetActive(false);
            // The hide comes first because both trolls' drop tables point at it; it has no attack.
            GameObject hide = Item("TrollHide", "Troll hide", null);
            // The clubs and the thrower become the troll's default items in the order passed.
            GameObject forest = Creature("Troll", Character.Faction.ForestMonsters, 600f, 4f, Club("TrollClub_Log_Swing", "swing_h", 50f), Club("TrollClub_Log_Slam", "swing_v", 70f), Thrower("TrollThrow_Stone"));
            forest.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = hide });
            GameObject ashlands = Creature("Troll_Ashlands", Character.Faction.Demon, 900f, 4f, Club("AshTrollClub_Swing", "swing_h", 80f), Club("AshTrollClub_Slam", "swing_v", 90f));
            ashlands.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = hide });
            // Only the Ashlands troll carries CharacterTimedDestruction; the forest troll does
            // not.
            ashlands.AddComponent<CharacterTimedDestruction>();
            // One projectile prefab serves both staff attacks; in this variant its SpawnAbility is
            // what brings out the Ashlands troll.
            var arrival = Prefab("staff_troll_projectile", typeof(Projectile), typeof(SpawnAbility));
            SpawnAbility spawn = arrival.GetComponent<SpawnAbility>();
            spawn.m_spawnPrefab = new[] { ashlands };
            // The spawn runs 0.5 s after the projectile's initial delay starts, then waits 1 s
            // more for the pre-spawn effects, so the troll appears about 1.5 s after arrival.
            spawn.m_initialSpawnDelay = 0.5f;
            spawn.m_preSpawnDelay = 1f;
            spawn.m_wakeUpAnimation = true;
            spawn.m_preSpawnEffects = Effects(Effect("vfx_troll_prespawn"));
            spawn.m_spawnEffects = Effects(Effect("vfx_troll_spawn"));
            spawn.m_aoePrefab = Prefab("troll_summon_impact", typeof(Aoe));
            GameObject staff = Item("TrollStaff", "Trollstaff", new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_summon", m_attackEitr = 40f, m_attackHealth = 5f, m_attackProjectile = arrival });
            staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.BloodMagic;
            staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_secondary", m_attackEitr = 10f, m_attackProjectile = arrival };
            if (!withSpawnAbility)
            {
                // A staff whose projectile reaches the troll without a SpawnAbility.
                arrival.GetComponent<Projectile>().m_spawnOnHit = ashlands;
                // DestroyImmediate removes the component from the prefab at once, so no later
                // instance of the projectile carries a SpawnAbility.
                UnityEngine.Object.DestroyImmediate(spawn);
            }
            // A player box 1 m wide and 2 m tall on the character layer; Body returns the Player
            // component as the Humanoid.
            Humanoid player = Body(Prefab("Player", typeof(Player)), "character", 1f, 2f);
            player.m_name = "Player"; player.m_health = 100f; player.m_faction = Character.Faction.Players;
            ((Player)player).m_maxEitr = 200f;
            // The staff is the only default item; Session.SpawnPlayer equips it by name after the
            // first frame.
            player.m_defaultItems = new[] { staff };
            Creature("Brute", Character.Faction.Undead, 200f, 1.5f, Club("Brute_Club", "swing_h", 20f));
            // The golem resists blunt, the only damage the clubs and the thrown stone set.
            Creature("Golem", Character.Faction.MountainMonsters, 1000f, 2f, Club("Golem_Fist", "swing_h", 20f)).GetComponent<Character>().m_damageModifiers.m_blunt = HitData.DamageModifier.Resistant;
            Character warlord = Creature("Warlord", Character.Faction.Boss, 2000f, 2f, Club("Warlord_Club", "swing_h", 30f)).GetComponent<Character>();
            warlord.m_boss = true;
            GameObject boar = Creature("Boar", Character.Faction.AnimalsVeg, 50f, 1f);
            // The boar is the one creature whose prefab starts tamed.
            boar.AddComponent<Tameable>().m_startsTamed = true;
            GameObject wall = Prefab("Wall", typeof(Piece), typeof(WearNTear));
            // The box centre is raised by half its height (1.5 of 3 m), so the wall stands on its
            // origin instead of sinking half into the ground.
            Box(wall, "piece", new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 0.5f));
            wall.GetComponent<WearNTear>().m_health = 400f;
            GameObject tree = Prefab("Tree", typeof(TreeBase));
            // Same idea: an 8 m trunk centred at 4 m, so its base sits at the spawn point.
            Box(tree, "static_solid", new Vector3(0f, 4f, 0f), new Vector3(1f, 8f, 1f));
            tree.GetComponent<TreeBase>().m_health = 200f;
        }

        /// <summary>Ground with its top at y = 32 for 500 m around, a lake, a rock and an interior floor at y = 5000.</summary>
        internal static void BuildWorld()
        {
            // The four ground slabs leave a 30 m by 30 m hole at x 40..70, z -15..15; the top at
            // 32 matches the player's spawn height.
            Solid("ground_west", "terrain", -500f, 40f, 22f, 32f, -500f, 500f);
            Solid("ground_east", "terrain", 70f, 500f, 22f, 32f, -500f, 500f);
            Solid("ground_south", "terrain", 40f, 70f, 22f, 32f, -500f, -15f);
            Solid("ground_north", "terrain", 40f, 70f, 22f, 32f, 15f, 500f);
            // The lake bottom fills that hole 5 m lower, topping out at 27, so it lies below the
            // water level of 30 that Session gives ZoneSystem.
            Solid("lake_bottom", "terrain", 40f, 70f, 17f, 27f, -15f, 15f);
            // A rock 4 m by 4 m in plan, rising 13 m above the ground top.
            Solid("rock", "static_solid", 20f, 24f, 32f, 45f, 20f, 24f);
            // A 1 m thick floor whose top is at y 5000, far above everything else.
            Solid("interior_floor", "static_solid", -20f, 20f, 4999f, 5000f, -20f, 20f);
        }

        /// <summary>
        /// Turns min/max bounds into a box collider: ground_west, x -500..40, gets centre x -230
        /// and width 540. These objects are scene roots, not prefabs, so they are not added to
        /// Prefabs and Session.Stop destroys them.
        /// </summary>
        private static void Solid(string name, string layer, float x0, float x1, float y0, float y1, float z0, float z1)
        {
            var go = new GameObject(name);
            Box(go, layer, new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, (z0 + z1) / 2f), new Vector3(x1 - x0, y1 - y0, z1 - z0));
        }

        /// <summary>
        /// Callable only after BuildPrefabs has set container. ZNetView is added before the listed
        /// components, so each prefab has its network view first.
        /// </summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(container.transform, false);
            go.AddComponent<ZNetView>();
            foreach (Type type in components) go.AddComponent(type);
            Prefabs.Add(go);
            return go;
        }

        /// <summary>
        /// Puts the object on the named layer and gives it one box collider; each call adds another
        /// collider.
        /// </summary>
        private static void Box(GameObject go, string layer, Vector3 center, Vector3 size)
        {
            go.layer = LayerMask.NameToLayer(layer);
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        /// <summary>
        /// Places a standing box whose base sits at the origin, then adds physics and animation
        /// sync. Returns whatever Humanoid-typed component the prefab already has.
        /// </summary>
        private static Humanoid Body(GameObject go, string layer, float width, float height)
        {
            Box(go, layer, new Vector3(0f, height / 2f, 0f), new Vector3(width, height, width));
            go.AddComponent<Rigidbody>();
            go.AddComponent<ZSyncAnimation>();
            return go.GetComponent<Humanoid>();
        }

        /// <summary>
        /// The width is half the height: a 4 m troll is 2 m wide. The two level setups on the
        /// Visual child scale it to 1.1 and 1.2.
        /// </summary>
        private static GameObject Creature(string name, Character.Faction faction, float health, float size, params GameObject[] weapons)
        {
            GameObject go = Prefab(name, typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop));
            Humanoid body = Body(go, "character", size / 2f, size);
            body.m_name = name; body.m_faction = faction; body.m_health = health; body.m_defaultItems = weapons;
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            LevelEffects stars = visual.AddComponent<LevelEffects>();
            stars.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f });
            stars.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f });
            return go;
        }

        private static GameObject Item(string name, string displayName, Attack attack)
        {
            // The drop prefab points back at the item's own prefab, which lets Session.Equip find
            // an item by prefab name.
            GameObject go = Prefab(name, typeof(ItemDrop));
            ItemDrop.ItemData data = go.GetComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = displayName;
            data.m_shared.m_attack = attack;
            data.m_dropPrefab = go;
            return go;
        }

        private static GameObject Club(string name, string animation, float blunt)
        {
            // Clubs reuse their prefab name as display name, with a horizontal swing of 3.5 m
            // range.
            GameObject go = Item(name, name, new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = animation, m_attackRange = 3.5f });
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_blunt = blunt;
            return go;
        }

        private static GameObject Thrower(string name)
        {
            // The thrown stone is its own registered prefab, named with a _projectile suffix, so
            // ZNetScene can instantiate it.
            GameObject stone = Prefab(name + "_projectile", typeof(Projectile));
            GameObject go = Item(name, name, new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "throw", m_attackProjectile = stone });
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_blunt = 60f;
            return go;
        }

        /// <summary>
        /// Effect prefabs remove themselves after a 2 s timeout.
        /// </summary>
        private static GameObject Effect(string name) { GameObject go = Prefab(name, typeof(TimedDestruction)); go.GetComponent<TimedDestruction>().m_timeout = 2f; return go; }
        /// <summary>
        /// Wraps one prefab in an EffectList with a single entry.
        /// </summary>
        private static EffectList Effects(GameObject prefab) => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };
    }
}
