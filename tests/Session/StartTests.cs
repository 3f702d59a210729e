/*
 * Boot-time checks: every Harmony patch class applies, the config file holds each default, the
 * roster is ready, asset inspection registers the companion prefabs, and it leaves the wild troll
 * unchanged. One test reads the fixture's output from a failed boot instead of the normal one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using TrollCompanion.Gameplay;
using Xunit;

namespace TrollCompanion.Tests
{
    [Collection("Game")]
    public sealed class StartTests
    {
        private readonly GameFixture game;
        public StartTests(GameFixture game) { this.game = game; }

        [Fact]
        public void EveryPatchOfTheModFindsItsTarget()
        {
            // Collects every type in the plugin assembly that has a HarmonyPatch attribute, and
            // every declaring type of a prefix, postfix or finalizer owned by the plugin.
            // Transpilers are not counted, so a class with only a transpiler would fail.
            Type[] patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToArray();
            var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                .Where(p => p.owner == Plugin.PluginGuid).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            // The lower bound keeps Assert.All from passing with nothing to check if reflection
            // found no patch classes.
            Assert.True(patchClasses.Length >= 30);
            Assert.All(patchClasses, t => Assert.Contains(t, patched));
        }

        [Fact]
        public void LoadingWritesTheDefaultsAndReadiesTheRoster()
        {
            string config = File.ReadAllText(game.Session.ConfigFile);
            // Each schema key must appear as "key = default", with the default written by the same
            // formatter the config writer uses.
            foreach (var definition in Runtime.ConfigSchema.Definitions)
                Assert.Contains(definition.Key + " = " + Runtime.ConfigDocument.Format(definition.Default), config);
            Assert.Contains("MigrationVersion = 1", config);
            Assert.Contains("[Info] TrollCompanion loaded", game.BootLog);
            Assert.Contains("Companion roster ready; old instances removed.", game.BootLog);
            Assert.True(game.Session.Roster().Count >= 2);
        }

        [Fact]
        public void AStaffProjectileWithoutSpawnAbilityLeavesSummoningUnavailable()
        {
            // Reads the output of the failed boot run, in which the staff's arrival has no
            // SpawnAbility. Summoning is reported as unverified both in the log and on the HUD.
            Assert.Equal("Arrival effects are not verified. See LogOutput.log.", game.InspectionFailure);
            Assert.Contains("The native Trollstaff arrival has no direct SpawnAbility.", game.FailedBootLog);
            Assert.Contains("[HUD] TrollCompanion: Arrival effects are not verified. See LogOutput.log.", game.FailedBootLog);
        }

        [Fact]
        public void InspectionRegistersBothVariantsAndLeavesTheWildTrollAlone()
        {
            Assert.Contains("Asset inspection complete. Verified variants: Forest, Ashlands. Wild troll prefabs are unchanged.", game.BootLog);
            foreach (string variant in new[] { "Forest", "Ashlands" })
            {
                var prefab = ZNetScene.instance.GetPrefab("TrollCompanion_" + variant);
                Assert.NotNull(prefab.GetComponent<CompanionAgent>());
                // Every default item of a variant must resolve to a registered prefab, and each
                // variant must have exactly two of them.
                Assert.All(prefab.GetComponent<Humanoid>().m_defaultItems, club => Assert.NotNull(ZNetScene.instance.GetPrefab(club.name)));
                Assert.Equal(2, prefab.GetComponent<Humanoid>().m_defaultItems.Length);
            }
            var dispatcher = PrefabManager.Instance.GetPrefab("TrollCompanion_SummonDispatcher");
            // The dispatcher prefab must carry exactly a Transform and the summon projectile
            // component, in that order.
            Assert.Equal(new[] { "Transform", "CompanionSummonProjectile" }, dispatcher.GetComponents<UnityEngine.Component>().Select(c => c.GetType().Name));
            // The wild Troll must keep its faction, 600 health, three default items and no
            // companion component, which shows that registration did not change the shared prefab.
            var wild = ZNetScene.instance.GetPrefab("Troll").GetComponent<Humanoid>();
            Assert.Equal(Character.Faction.ForestMonsters, wild.m_faction);
            Assert.Equal(600f, wild.m_health);
            Assert.Null(wild.GetComponent<CompanionAgent>());
            Assert.Equal(3, wild.m_defaultItems.Length);
        }
    }
}
