// The host's part: boots a host-mode session in the game's order, loads the plug-in as the loader does,
// steps frames and carries out the example's commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Jotunn.Managers;
using TrollCompanion.Core;
using TrollCompanion.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace TrollCompanion.Example
{
    /// <summary>
    /// Drives the host and the plug-in within one process. Start must come before any other call.
    /// Every command goes through Run, and Stop tears down everything except the prefab containers.
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// Used both as the network session's world id and in the roster file name, world-42.json.
        /// </summary>
        public const long WorldId = 42;
        /// <summary>The local player's character id, the same on every start as a saved character's.</summary>
        public const long PlayerId = 1001;
        /// <summary>
        /// Frame length of one simulated step, 20 ms, which gives 50 steps per simulated second.
        /// </summary>
        private const float Frame = 0.02f;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Labels such as Troll1 map to instances made by Spawn; counters numbers them per prefab.
        /// Stop clears both, so numbering restarts at 1.
        /// </summary>
        private readonly Dictionary<string, GameObject> spawned = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, int> counters = new Dictionary<string, int>();
        private GameObject plugin, network;
        private Camera camera;

        public string DataDir { get; }
        public string ConfigPath => Path.Combine(DataDir, "config");
        public string ConfigFile => Path.Combine(ConfigPath, Plugin.PluginGuid + ".cfg");
        public string RosterFile => Path.Combine(ConfigPath, "TrollCompanion", "worlds", "world-" + WorldId + ".json");
        public bool RealTime { get; set; }
        public Player Player => Player.m_localPlayer;

        /// <summary>
        /// Resolved to an absolute path once, so config and roster paths do not depend on a later
        /// working directory.
        /// </summary>
        public Session(string dataDir) { DataDir = Path.GetFullPath(dataDir); }

        /// <summary>Loader, game prefabs, the prefab event, the network session, the world and the local player.</summary>
        public void Start(bool withSpawnAbility = true)
        {
            // This must come before AddComponent<Plugin>, because the BaseUnityPlugin constructor
            // builds its ConfigFile path from Paths.ConfigPath.
            Paths.ConfigPath = ConfigPath;
            plugin = new GameObject("BepInEx_Manager");
            plugin.AddComponent<Plugin>();
            GameWorld.BuildPrefabs(withSpawnAbility);
            // Raised only after the prefabs exist, so the plug-in's handler can find them.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            network = new GameObject("_NetworkSession");
            // The object stays inactive while its components are added, so their Awake runs on
            // activation, with m_worldUID and m_prefabs already set. ToList hands ZNetScene its
            // own copy of the list.
            network.SetActive(false);
            network.AddComponent<ZNet>().m_worldUID = WorldId;
            network.AddComponent<ZNetScene>().m_prefabs = GameWorld.Prefabs.ToList();
            network.AddComponent<ZoneSystem>().m_waterLevel = 30f;
            network.AddComponent<MessageHud>();
            network.AddComponent<Menu>();
            network.AddComponent<Chat>();
            network.SetActive(true);
            GUIManager.CreateCanvas(1920f, 1080f);
            camera = new GameObject("Main Camera").AddComponent<Camera>();
            GameWorld.BuildWorld();
            SpawnPlayer();
        }

        /// <summary>The local player at the start point, with his character id and the Trollstaff equipped.</summary>
        private void SpawnPlayer()
        {
            // Spawned on the ground top at y 32.
            var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0f, 32f, 0f), Quaternion.identity).GetComponent<Player>();
            player.SetPlayerID(PlayerId, "Host");
            Player.m_localPlayer = player;
            // One frame lets the new instance start before its inventory is searched for the
            // staff.
            Step(Frame);
            Equip("TrollStaff");
        }

        /// <summary>Ends the network session, unloads the plug-in and clears the world.</summary>
        public void Stop()
        {
            // Once the plug-in object is gone, Stop returns at once, so a quit command followed by
            // end of input stops only once.
            if (!plugin) return;
            if (ZNet.instance) ZNet.instance.Shutdown();
            // Destroy takes effect at the end of a frame, hence a step after the shutdown and
            // after the plug-in's destruction.
            Step(Frame);
            UnityEngine.Object.Destroy(plugin);
            Step(Frame);
            // The prefab containers survive, so the next Start can reuse them through
            // BuildPrefabs' early return.
            foreach (GameObject go in Engine.AllRootObjects().Where(go => go.name != "_GamePrefabs" && go.name != "_JotunnPrefabs").ToArray())
                UnityEngine.Object.DestroyImmediate(go);
            InventoryGui.SetVisible(false); Minimap.SetOpen(false); Menu.SetVisible(false); TextInput.SetVisible(false);
            spawned.Clear(); counters.Clear();
        }

        /// <summary>Runs the game for the time given; with RealTime each frame also waits its 20 ms.
        /// As the game does, a local player who is gone is spawned again while the network session runs.</summary>
        public void Step(float seconds)
        {
            // The frame count rounds up. For 0.05 s the loop runs at 0, 0.02 and 0.04, giving 3
            // frames. The 1e-4 margin keeps a float sum of 0.04 from gaining an extra frame when
            // asked for 0.04 s. Zero or negative time runs no frame.
            for (float run = 0f; run < seconds - 1e-4f; run += Frame)
            {
                Engine.Step(Frame);
                if (RealTime) Thread.Sleep(20);
                // There is no respawn once the plug-in or the scene is gone, which keeps Stop's
                // own steps from bringing the player back.
                if (plugin && ZNetScene.instance && !Player.m_localPlayer)
                {
                    SpawnPlayer();
                    Console.Out.WriteLine("player respawned");
                }
            }
        }

        public void Run(string line)
        {
            // Anything after # is a comment. A blank line does nothing, so words[0] always exists
            // below.
            string text = line.Split('#')[0].Trim();
            if (text.Length == 0) return;
            Console.Out.WriteLine("> " + text);
            string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only these four exception types are reported and the session goes on; any other
            // exception leaves Run. This includes ArgumentOutOfRangeException, which derives from
            // ArgumentException.
            try { Execute(words[0], words.Skip(1).ToArray(), text); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is ArgumentException)
            {
                Console.Out.WriteLine("error: " + e.Message);
            }
        }

        private void Execute(string command, string[] args, string text)
        {
            switch (command)
            {
                case "wait": Step(Number(args[0])); break;
                case "skill": Player.GetSkills().SetSkillLevel(Skills.SkillType.BloodMagic, Number(args[0])); break;
                case "aim": Aim(Point(args, 0)); break;
                // A bare attack sets the first flag; "attack secondary" sets the second. One frame
                // is stepped so the input is read.
                case "attack": Player.SetControls(args.Length == 0, false, args.Length > 0 && args[0] == "secondary", false); Step(Frame); break;
                // The key name is matched ignoring case; an unknown name throws ArgumentException,
                // which Run reports.
                case "press": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), args[0], true)); Step(Frame); break;
                case "equip": Equip(args[0]); break;
                case "move": Player.transform.position = Point(args, 0); break;
                case "portal": Player.TeleportTo(Point(args, 0), Player.transform.rotation, true); break;
                case "spawn": Spawn(args[0], Point(args, 1)); break;
                case "hit": Hit(args[0], args[1], Number(args[2]), args.Length > 3 ? args[3] : "blunt"); Step(Frame); break;
                // The name is everything after the slot, spaces included: "rename 1 Big Troll"
                // gives "Big Troll", and a missing name gives "".
                case "rename": Companion(args[0]).GetComponent<Tameable>().SetText(text.Split(' ', 3).Skip(2).FirstOrDefault() ?? ""); Step(Frame); break;
                case "ui": Screen(args[0], args[1] == "on"); break;
                case "panel": PrintPanel(); break;
                // The label is the whole rest of the line, so it may contain spaces.
                case "click": Click(text.Substring(text.IndexOf(' ') + 1)); Step(Frame); break;
                case "status": PrintStatus(); break;
                // Takes the form "Section.Key value", and the value may span several words.
                case "config": EditConfig(args[0], string.Join(" ", args.Skip(1))); break;
                case "quit": Stop(); break;
                default: throw new ArgumentException("unknown command " + command);
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same under any system locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, Invariant);
        /// <summary>
        /// Reads three arguments in a row, starting at from: "spawn Troll 10 32 5" reads the point
        /// from index 1.
        /// </summary>
        private static Vector3 Point(string[] args, int from) => new Vector3(Number(args[from]), Number(args[from + 1]), Number(args[from + 2]));

        /// <summary>The camera at the player's eye looks at the point, and the player turns to it.</summary>
        private void Aim(Vector3 point)
        {
            Vector3 eye = Player.GetEyePoint();
            camera.transform.position = eye;
            camera.transform.rotation = Quaternion.LookRotation(point - eye);
            // The player takes the camera's full rotation, pitch included.
            Player.transform.rotation = camera.transform.rotation;
        }

        private void Equip(string name)
        {
            if (name == "none") { Player.UnequipAllItems(); return; }
            // Matches either the prefab name or the display name, so "TrollStaff" and "Trollstaff"
            // both find the staff.
            ItemDrop.ItemData item = Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == name || i.m_shared.m_name == name);
            Player.EquipItem(item);
        }

        public string Spawn(string prefab, Vector3 position)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("unknown prefab " + prefab);
            // The counter goes up before the instance is made. The first Troll is Troll1 and the
            // next is Troll2.
            counters[prefab] = counters.TryGetValue(prefab, out int count) ? count + 1 : 1;
            string label = prefab + counters[prefab];
            GameObject go = UnityEngine.Object.Instantiate(source, position, Quaternion.identity);
            // Only pieces such as Wall get a creator, the local player's id; other prefabs skip
            // this through ?.
            go.GetComponent<Piece>()?.SetCreator(Player.GetPlayerID());
            spawned[label] = go;
            Console.Out.WriteLine("spawned " + label);
            return label;
        }

        /// <summary>player, companionN (slot N) or a spawned label.</summary>
        public GameObject Find(string name)
        {
            if (name == "player") return Player.gameObject;
            // "companion2" is passed on as slot "2".
            if (name.StartsWith("companion", StringComparison.Ordinal)) return Companion(name.Substring("companion".Length)).gameObject;
            return spawned.TryGetValue(name, out GameObject go) && go ? go : throw new ArgumentException("no live " + name);
        }

        public CompanionAgent Companion(string slot)
        {
            // Command slots are 1-based and roster slots 0-based, so companion1 is Slot 0.
            int index = int.Parse(slot, Invariant) - 1;
            CompanionRecord record = Roster().FirstOrDefault(r => r.Slot == index);
            // Agents already being removed are skipped. The error message lists the roster as
            // slot:state pairs to show why none matched.
            return CompanionAgent.All.FirstOrDefault(a => a && record != null && a.CompanionId == record.Id && !a.IsRemoving)
                ?? throw new ArgumentException("no live companion " + slot + " (" + string.Join(", ", Roster().Select(r => r.Slot + ":" + r.State)) + ")");
        }

        private void Hit(string attacker, string target, float amount, string type)
        {
            var hit = new HitData();
            // DamageTypes is a struct, so the field is set on a boxed copy that is then unboxed
            // back; setting it straight on hit.m_damage through reflection would change a
            // throwaway copy.
            object damage = hit.m_damage;
            // The type word names the field: "blunt" sets m_blunt.
            typeof(HitData.DamageTypes).GetField("m_" + type).SetValue(damage, amount);
            hit.m_damage = (HitData.DamageTypes)damage;
            hit.SetAttacker(Find(attacker).GetComponent<Character>());
            GameObject victim = Find(target);
            hit.m_point = victim.transform.position;
            // The receiver is the first behaviour with a public Damage(HitData) method, so
            // characters and destructible objects are hit the same way.
            MonoBehaviour receiver = victim.GetComponents<MonoBehaviour>().First(c => c.GetType().GetMethod("Damage", new[] { typeof(HitData) }) != null);
            receiver.GetType().GetMethod("Damage", new[] { typeof(HitData) }).Invoke(receiver, new object[] { hit });
        }

        private static void Screen(string name, bool open)
        {
            switch (name)
            {
                case "inventory": InventoryGui.SetVisible(open); break;
                case "map": Minimap.SetOpen(open); break;
                case "menu": Menu.SetVisible(open); break;
                case "chat": Chat.instance.m_focused = open; break;
                case "textinput": TextInput.SetVisible(open); break;
                default: throw new ArgumentException("unknown screen " + name);
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so the filter on activeInHierarchy
        /// is what limits it to an open panel.
        /// </summary>
        private static GameObject Window() => Resources.FindObjectsOfTypeAll<Image>().Select(i => i.gameObject).FirstOrDefault(go => go.name == "TrollCompanion_CompanionPanel" && go.activeInHierarchy);

        /// <summary>Each text of the open window, and each visible button's label with "[disabled]" after one that cannot be clicked.</summary>
        public IReadOnlyList<string> Panel()
        {
            GameObject window = Window();
            if (!window) return new[] { "panel closed" };
            var lines = new List<string>();
            foreach (Component part in window.GetComponentsInChildren<Component>().Where(c => c is Text || c is Button))
            {
                // A button is printed once as "[label]", plus " [disabled]" when it is not
                // interactable. Texts inside a button are skipped so its label is not printed
                // twice.
                if (part is Button button) lines.Add("[" + button.GetComponentInChildren<Text>().text + "]" + (button.interactable ? "" : " [disabled]"));
                else if (!part.GetComponentInParent<Button>()) lines.Add(((Text)part).text);
            }
            return lines;
        }

        private void PrintPanel() { foreach (string line in Panel()) Console.Out.WriteLine(line); }

        private static void Click(string label)
        {
            GameObject window = Window() ?? throw new ArgumentException("the window is closed");
            // Takes the first button whose label starts with the given text. A disabled button is
            // found but not clicked, and nothing is printed.
            Button button = window.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text.StartsWith(label, StringComparison.Ordinal));
            if (button.interactable) button.onClick.Invoke();
        }

        public IReadOnlyList<CompanionRecord> Roster()
        {
            // The roster file is read fresh from disk on every call, so it shows what the plug-in
            // last saved. A failed load gives an empty list.
            var store = new RosterStore(Path.GetDirectoryName(RosterFile), WorldId);
            return store.Load() ? store.Data.Companions : new List<CompanionRecord>();
        }

        public IReadOnlyList<string> Status()
        {
            // Prints at most two decimals, with no trailing zeros: 37.456 prints as 37.46 and 100
            // as 100.
            string F(float value) => value.ToString("0.##", Invariant);
            var lines = new List<string>
            {
                $"player hp={F(Player.GetHealth())}/{F(Player.GetMaxHealth())} eitr={F(Player.GetEitr())}/{F(Player.GetMaxEitr())} skill={F(Player.GetSkillLevel(Skills.SkillType.BloodMagic))} pos={Player.transform.position}"
            };
            IReadOnlyList<CompanionRecord> roster = Roster();
            foreach (CompanionAgent agent in CompanionAgent.All.Where(a => a && a.Initialized).OrderBy(a => a.CompanionId))
            {
                CompanionRecord record = roster.FirstOrDefault(r => r.Id == agent.CompanionId);
                Tameable tame = agent.GetComponent<Tameable>();
                // The slot is shown 1-based, and an agent with no roster record prints as
                // companion0.
                lines.Add($"companion{(record?.Slot ?? -1) + 1} name=\"{tame.GetText()}\" hover=\"{tame.GetHoverName()}\" hp={F(agent.Character.GetHealth())}/{F(agent.Character.GetMaxHealth())} level={agent.Character.GetLevel()} stars={agent.Stars} kills={agent.Kills} order={agent.Order} authorized={agent.Authorized.ToString().ToLowerInvariant()} pos={agent.transform.position}");
            }
            foreach (KeyValuePair<string, GameObject> entry in spawned.Where(e => e.Value))
            {
                Character character = entry.Value.GetComponent<Character>();
                DamageableObject thing = entry.Value.GetComponent<DamageableObject>();
                string hp = character ? F(character.GetHealth()) + "/" + F(character.GetMaxHealth()) : thing ? F(thing.GetHealth()) + "/" + F(thing.m_health) : "-";
                lines.Add($"{entry.Key} hp={hp} pos={entry.Value.transform.position}");
            }
            foreach (CompanionRecord record in roster.OrderBy(r => r.OwnerId).ThenBy(r => r.Slot))
                lines.Add($"roster slot={record.Slot} state={record.State} generation={record.Generation} kills={record.Kills} health={F(record.Health)} max={F(record.StoredMaxHealth)} name=\"{record.CustomName}\" ready_in={Math.Max(0, Math.Ceiling((record.ReadyAtUtcTicks - DateTime.UtcNow.Ticks) / 1e7))}");
            return lines;
        }

        private void PrintStatus() { foreach (string line in Status()) Console.Out.WriteLine(line); }

        /// <summary>Edits the value of that line of the configuration file on disk, as a user would.</summary>
        public void EditConfig(string sectionKey, string value)
        {
            // The split is at the first dot: "General.Enabled" gives section General and key
            // Enabled. With no dot, Substring throws ArgumentOutOfRangeException, which Run
            // reports.
            int dot = sectionKey.IndexOf('.');
            string section = sectionKey.Substring(0, dot), key = sectionKey.Substring(dot + 1);
            string[] lines = File.ReadAllLines(ConfigFile);
            string current = "";
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.StartsWith("[")) current = trimmed.Trim('[', ']');
                else if (current == section && trimmed.Split('=')[0].Trim() == key)
                {
                    // Only the first matching line in that section is rewritten, and it is written
                    // back in the form "key = value".
                    lines[i] = key + " = " + value;
                    File.WriteAllLines(ConfigFile, lines);
                    return;
                }
            }
            throw new ArgumentException("no line " + sectionKey);
        }
    }
}
