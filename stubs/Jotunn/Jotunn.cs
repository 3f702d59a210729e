// Small replacement of the Jotunn modding library (Jotunn, .Managers, .Entities, .Utils, .Configs, .Extensions):
// prefab and item registration, the GUI helpers, the custom RPC and synced configuration binding.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Tags a configuration entry; admin-only entries are the ones the server synchronizes.</summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static readonly Dictionary<ConfigEntryBase, ConfigurationManagerAttributes> Attributes = new Dictionary<ConfigEntryBase, ConfigurationManagerAttributes>();

        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description, bool synced = true)
        {
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);
            Attributes[entry] = new ConfigurationManagerAttributes { IsAdminOnly = synced };
            return entry;
        }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>
        /// fixReference is ignored here. Jotunn uses it to swap mock references in the prefab for
        /// the game's real assets.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
        }
    }

    public sealed class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);
        private readonly CoroutineHandler onServerReceive, onClientReceive;
        public string Name { get; }

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name; onServerReceive = serverReceive; onClientReceive = clientReceive;
        }

        /// <summary>Hands the package to the peer's connection; a host session has none for itself.</summary>
        public void SendPackage(long target, ZPackage package)
        {
            // Nothing is sent or run: a copy only lands in the peer's m_sent list, and a target
            // with no peer loses the package. Jotunn sends it over the network to the target
            // instead.
            ZNetPeer peer = ZNet.instance ? ZNet.instance.GetPeer(target) : null;
            peer?.m_sent.Add(new KeyValuePair<string, ZPackage>(Name, new ZPackage(package.GetArray())));
        }

        /// <summary>Host-facing: a package arrives from the sender and runs the server or client handler.</summary>
        public void Receive(long sender, ZPackage package, bool asServer)
        {
            // The handler's coroutine runs to its end inside this call, and whatever it yields is
            // ignored. Jotunn runs the handler as a coroutine spread over frames.
            IEnumerator routine = (asServer ? onServerReceive : onClientReceive)(sender, package);
            while (routine.MoveNext()) { }
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        internal IEnumerable<GameObject> Registered => prefabs.Values.Where(p => p);

        /// <summary>Host-facing: the game's prefabs exist now.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        private Transform Container()
        {
            if (!container) { container = new GameObject("_JotunnPrefabs"); container.SetActive(false); }
            return container.transform;
        }

        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject custom) && custom) return custom;
            if (ZNetScene.instance && ZNetScene.instance.GetPrefab(name)) return ZNetScene.instance.GetPrefab(name);
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(go => go.name == name && !go.activeInHierarchy);
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container(), false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject prefab = UnityEngine.Object.Instantiate(baseObject, Container());
            prefab.name = name;
            return prefab;
        }

        /// <summary>Registers the prefab, and with the scene when one runs, unless the name is taken.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefabs.ContainsKey(prefab.name) || (ZNetScene.instance && ZNetScene.instance.GetPrefab(prefab.name))) return;
            prefabs.Add(prefab.name, prefab);
            if (ZNetScene.instance) ZNetScene.instance.AddPrefab(prefab);
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem item)
        {
            if (item.ItemDrop == null || PrefabManager.Instance.Registered.Any(p => p.name == item.ItemPrefab.name)) return false;
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            return PrefabManager.Instance.GetPrefab(item.ItemPrefab.name) == item.ItemPrefab;
        }
    }

    public sealed class NetworkManager
    {
        private readonly Dictionary<string, CustomRPC> rpcs = new Dictionary<string, CustomRPC>();
        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
            => rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);

        public CustomRPC GetRPC(string name) => rpcs.TryGetValue(name, out CustomRPC rpc) ? rpc : null;
    }

    public sealed class GUIManager
    {
        private static int blocks;
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront { get; private set; }
        public static bool InputBlocked => blocks > 0;
        public Font AveriaSerif { get; } = new Font { name = "AveriaSerif" };

        /// <summary>The host shows its GUI.</summary>
        public static bool IsHeadless() => false;

        /// <summary>Host-facing: creates the front canvas of the given size.</summary>
        public static void CreateCanvas(float width, float height)
        {
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            ((RectTransform)CustomGUIFront.transform).sizeDelta = new Vector2(width, height);
        }

        public static void BlockInput(bool block) => blocks = Math.Max(0, blocks + (block ? 1 : -1));

        /// <summary>
        /// draggable is ignored, and the panel gets a plain Image without the wood sprite that
        /// Jotunn applies.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject panel = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>();
            return panel;
        }

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored. Jotunn adds an Outline
        /// component and a ContentSizeFitter for them.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            Text component = go.AddComponent<Text>();
            component.text = text; component.font = font; component.fontSize = fontSize; component.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            CreateText(text, go.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerif, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
