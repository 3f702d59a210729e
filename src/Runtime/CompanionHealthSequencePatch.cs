/*
 * Harmony postfix that tells RuntimeBridge a character's health changed, after each call to
 * Character.SetHealth(float) completes.
 */
using HarmonyLib;

namespace TrollCompanion.Runtime {
  [HarmonyPatch(typeof(Character), nameof(Character.SetHealth), new System.Type[] { typeof(float) })]
  internal static class CompanionHealthSequencePatch {
    static void Postfix(Character __instance) => RuntimeBridge.MarkHealthChanged(__instance);
  }
}
