// Stand-in for the game's world objects and screens (global namespace, Splatform): built pieces, trees and
// rocks that take damage, the HUD message line, the open/closed states of the inventory, map, menu, text
// input and chat, and the platform's user and word filter (plain: not signed in, nothing filtered).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public long GetCreator() { ZNetView view = GetComponent<ZNetView>(); return view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : 0L; }
    public void SetCreator(long uid) { ZNetView view = GetComponent<ZNetView>(); if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, uid); }
}

/// <summary>A world object with health that each hit lowers; at zero it is destroyed.</summary>
public abstract class DamageableObject : MonoBehaviour
{
    public float m_health = 100f;

    public float GetHealth()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    protected void TakeHit(HitData hit)
    {
        ZNetView view = GetComponent<ZNetView>();
        // A hit on an object this peer doesn't own is dropped, and damage is applied unreduced.
        // The game sends such a hit to the owner and applies the object's damage modifiers.
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        view.GetZDO().Set(ZDOVars.s_health, Math.Max(0f, health));
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class WearNTear : DamageableObject { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => TakeHit(hit); }
public class TreeBase : DamageableObject { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => TakeHit(hit); }
public class TreeLog : DamageableObject { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => TakeHit(hit); }
public class Destructible : DamageableObject { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => TakeHit(hit); }
public class MineRock : DamageableObject { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => TakeHit(hit); }
public class MineRock5 : DamageableObject { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => TakeHit(hit); }

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This only writes the text to the console and ignores type, amount, icon and both flags. The
    /// game shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showRepeats = false, bool log = false)
        => Console.Out.WriteLine("[HUD] " + text);
}

// The screens' open states; the host opens and closes them.
public static class InventoryGui { private static bool visible; public static bool IsVisible() => visible; public static void SetVisible(bool value) => visible = value; }
public static class Minimap { private static bool open; public static bool IsOpen() => open; public static void SetOpen(bool value) => open = value; }
public static class TextInput { private static bool visible; public static bool IsVisible() => visible; public static void SetVisible(bool value) => visible = value; }

public class Menu : MonoBehaviour
{
    private static bool visible;
    public static bool IsVisible() => visible;
    public static void SetVisible(bool value) => visible = value;

    /// <summary>Escape opens or closes the game menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) visible = !visible; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }
    public bool m_focused;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}

public enum UGCType { CharacterName, Text }

public static class CensorShittyWords
{
    public static string FilterUGC(string text, UGCType type, Splatform.PlatformUserID author) => text;
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string Platform, Id;
        public static bool TryParse(string text, out PlatformUserID id)
        {
            id = default;
            int split = text?.IndexOf('_') ?? -1;
            if (split <= 0 || split == text.Length - 1) return false;
            id = new PlatformUserID { Platform = text.Substring(0, split), Id = text.Substring(split + 1) };
            return true;
        }
        public override string ToString() => Platform + "_" + Id;
    }

    public sealed class LocalUser
    {
        public PlatformUserID PlatformUserID { get; } = default;
        public bool IsSignedIn => false;
    }

    public sealed class DistributionPlatform
    {
        public LocalUser LocalUser { get; } = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}
