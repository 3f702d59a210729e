/*
 * Harmony prefixes forward ZDO destruction, peer disconnects and ZNet shutdown to RuntimeBridge
 * before the game handles each one, and a prefix/postfix pair reports a finished portal teleport.
 */
using HarmonyLib;

namespace TrollCompanion.Runtime {
  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
  internal static class ZdoDestroyPatch {
    static void Prefix(ZDOID uid) => RuntimeBridge.BeforeZdoDestroyed(uid);
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect), new System.Type[] { typeof(ZNetPeer) })]
  internal static class DisconnectPatch {
    static void Prefix(ZNetPeer peer) => RuntimeBridge.BeforeDisconnect(peer);
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
  internal static class ShutdownPatch {
    static void Prefix() => RuntimeBridge.Shutdown();
  }

  [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
  internal static class PortalPatch {
    /// <summary>
    /// __state records whether the local player was teleporting when UpdateTeleport began; Postfix
    /// reports only when that call ended the teleport.
    /// </summary>
    static void Prefix(Player __instance, out bool __state) => __state = __instance == Player.m_localPlayer && __instance.IsTeleporting();
    static void Postfix(Player __instance, bool __state) {
      if (__state && !__instance.IsTeleporting()) RuntimeBridge.ReportPortal();
    }
  }
}
