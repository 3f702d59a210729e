/*
 * Connects tamed-troll companions to Valheim's naming, UI, AI and combat code through Harmony
 * patches, and adds a client-side roster window. Rename requests from Tameable.SetText go to
 * RuntimeBridge, the native name RPC is blocked for companions, and CompanionNameDisplay writes a
 * checked name and author onto the owned ZDO. CompanionPanel is driven by Tick: it opens on
 * PanelKey, blocks game input, polls RuntimeBridge for snapshots, and redraws once a second or
 * when the snapshot sequence changes. Closing records the frame so Menu.Update skips that frame.
 * The AI, attack, idle, death and damage patches pass control to CompanionAgent when one is
 * present.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using TMPro;
using TrollCompanion.Core;
using TrollCompanion.Runtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TrollCompanion.Gameplay
{
    internal static class CompanionNameDisplay
    {
        /// <summary>
        /// Hashes compared with zdo.GetPrefab(); Apply accepts a name only for a ZDO of one of
        /// these two prefabs.
        /// </summary>
        private static readonly int ForestPrefab = "TrollCompanion_Forest".GetStableHashCode();
        private static readonly int AshlandsPrefab = "TrollCompanion_Ashlands".GetStableHashCode();

        /// <summary>
        /// Returns the signed-in platform user's ID as text, or "host" when not signed in, and
        /// NativeAuthorValid accepts both forms.
        /// </summary>
        public static string GetLocalAuthor()
        {
            var user = PlatformManager.DistributionPlatform.LocalUser;
            var platformId = user.PlatformUserID;
            return user.IsSignedIn ? platformId.ToString() : "host";
        }

        /// <summary>
        /// An author passes only if CompanionNameRules accepts it and it is also empty, "host", or
        /// parses as a PlatformUserID; a string the rules allow but the platform can't parse is
        /// rejected.
        /// </summary>
        public static bool NativeAuthorValid(string authorId)
        {
            return CompanionNameRules.IsValidAuthor(authorId)
                && (authorId.Length == 0 || authorId == "host"
                    || PlatformUserID.TryParse(authorId, out _));
        }

        /// <summary>
        /// True only for a non-empty, non-"host" author that passes NativeAuthorValid, so only for
        /// a parsed platform ID.
        /// </summary>
        public static bool IsPromotedHostAuthor(string authorId)
        {
            return !string.IsNullOrEmpty(authorId) && authorId != "host"
                && NativeAuthorValid(authorId);
        }

        /// <summary>
        /// Returns false and writes nothing unless the caller owns the ZDO, the prefab is a
        /// companion, and both name and author pass their checks. It writes the native tamed-name
        /// keys, so the game's own name display reads the result.
        /// </summary>
        public static bool Apply(ZDO zdo, string name, string authorId)
        {
            if (zdo == null || !zdo.IsOwner())
                return false;
            var prefab = zdo.GetPrefab();
            if ((prefab != ForestPrefab && prefab != AshlandsPrefab)
                    || !CompanionNameRules.IsValid(name) || !NativeAuthorValid(authorId))
                return false;
            zdo.Set(ZDOVars.s_tamedName, name);
            zdo.Set(ZDOVars.s_tamedNameAuthor, authorId);
            return true;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.SetText))]
    internal static class CompanionNameRequestPatch
    {
        /// <summary>
        /// Returning false skips the native SetText for companions and sends the text to
        /// RuntimeBridge; other tameables run the native code.
        /// </summary>
        private static bool Prefix(Tameable __instance, string text)
        {
            var agent = __instance.GetComponent<CompanionAgent>();
            if (!agent)
                return true;
            RuntimeBridge.RequestRename(agent, text);
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), "RPC_SetName")]
    internal static class CompanionNativeNameRequestPatch
    {
        /// <summary>
        /// The native RPC runs only on objects without a CompanionAgent, so companion names change
        /// only through the bridge path.
        /// </summary>
        private static bool Prefix(Tameable __instance)
        {
            return !__instance.GetComponent<CompanionAgent>();
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverName))]
    internal static class CompanionCustomNameStarsPatch
    {
        /// <summary>
        /// Adds the star count for initialized companions above two stars, and only while a name is
        /// visible after rich-text tags are stripped. For example, a 3-star companion shows "Name
        /// [3 ★]".
        /// </summary>
        private static void Postfix(Tameable __instance, ref string __result)
        {
            var agent = __instance.GetComponent<CompanionAgent>();
            if (!agent || !agent.Initialized || agent.Stars <= 2)
                return;
            var visibleName = __instance.GetText().RemoveRichTextTags();
            if (!string.IsNullOrEmpty(visibleName))
                __result = __result + " [" + agent.Stars + " ★]";
        }
    }

    /// <summary>Client-only native-skin window; all values come from servers.</summary>
    public static class CompanionPanel
    {
        /// <summary>
        /// Every element is anchored at the window center, so the x/y values in BuildWindow are
        /// offsets from the middle of the 1050x650 panel.
        /// </summary>
        private static readonly Vector2 Center = new Vector2(.5f, .5f);
        /// <summary>
        /// Reflection handle for Player's non-public TakeInput; if it is not found, CanOpen skips
        /// that check.
        /// </summary>
        private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly Color Gold = new Color(1f, .82f, .45f);
        private const int PageSize = 8;
        private static bool initialized, open, inputBlocked;
        /// <summary>
        /// Frame number on which an open panel was closed; -1 before any close.
        /// </summary>
        private static int suppressMenuFrame = -1;
        private static int page;
        /// <summary>
        /// -1 means no snapshot has been drawn, so the first snapshot with any sequence differs and
        /// forces a redraw.
        /// </summary>
        private static long shownSequence = -1;
        private static string selected = "";
        private static float nextRender;
        private static GameObject window;
        private static readonly Button[] rows = new Button[PageSize];
        private static Text heading, details, footer, pageLabel;
        private static Button recall, previous, next;
        /// <summary>
        /// Headless instances never set initialized, so Tick does nothing on them.
        /// </summary>
        public static void Initialize() { initialized = !GUIManager.IsHeadless(); }
        /// <summary>
        /// True while open and for the whole frame in which the panel closed, so the Escape press
        /// that closed it is not also handled by Menu.Update.
        /// </summary>
        internal static bool SuppressMenuUpdate
        {
            get { return open || suppressMenuFrame == Time.frameCount; }
        }
        public static void Shutdown()
        {
            initialized = false; Close();
            if (window) UnityEngine.Object.Destroy(window); window = null;
        }

        /// <summary>
        /// Must run every frame. It closes the panel whenever the local player or the network scene
        /// is unusable, handles toggling and conflicting UI, and throttles redraws.
        /// </summary>
        public static void Tick()
        {
            if (!initialized)
                return;
            var player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.IsTeleporting() || player.InCutscene()
                    || !ZNet.instance || !ZNetScene.instance)
            {
                if (open) Close();
                return;
            }
            if (open)
            {
                if (!window)
                {
                    Close();
                    return;
                }
                // The open key also closes the panel, and any other game UI opening or chat taking
                // focus closes it too.
                if (RuntimeBridge.PanelKey.IsDown() || Input.GetKeyDown(KeyCode.Escape)
                        || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                        || (Chat.instance && Chat.instance.HasFocus()))
                {
                    Close();
                    return;
                }
                RuntimeBridge.PollPanel();
                var snapshot = RuntimeBridge.PanelSnapshot;
                // Redraws every second of unscaled time so the recovery countdown moves, or at
                // once when a snapshot with a new sequence has arrived.
                if (Time.unscaledTime >= nextRender
                        || (snapshot != null && shownSequence != snapshot.Sequence))
                {
                    nextRender = Time.unscaledTime + 1f;
                    Render();
                }
            }
            else if (RuntimeBridge.PanelKey.IsDown() && CanOpen(player))
                Open();
        }

        /// <summary>
        /// The cast assumes TakeInput returns bool; it folds in the player's own input gate as well
        /// as the UI checks.
        /// </summary>
        private static bool CanOpen(Player player)
        {
            return player && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Menu.IsVisible()
                && !TextInput.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus())
                && (TakeInput == null || (bool)TakeInput.Invoke(player, null));
        }

        /// <summary>
        /// Each open starts on page 0 with no selection. Any exception discards the window so the
        /// next open rebuilds it from scratch.
        /// </summary>
        private static void Open()
        {
            if (open || GUIManager.IsHeadless())
                return;
            try
            {
                if (!window)
                    BuildWindow();
                if (!window)
                    return;
                // Resetting shownSequence and nextRender makes the next Tick redraw no matter what
                // the snapshot holds.
                page = 0; selected = ""; shownSequence = -1; nextRender = 0f;
                RuntimeBridge.OpenPanelSession();
                window.SetActive(true); ScaleToCanvas();
                GUIManager.BlockInput(true);
                inputBlocked = true;
                open = true;
                // Renders before polling so the window shows the current snapshot, or the
                // synchronizing text, on its first frame.
                Render();
                RuntimeBridge.PollPanel();
            }
            catch (Exception error)
            {
                // Discard the failed window so the next attempt rebuilds it.
                Close();
                if (window)
                    UnityEngine.Object.Destroy(window);
                window = null;
                RuntimeBridge.Log.LogError("Unable to open the companion window: " + error);
            }
        }

        /// <summary>
        /// Can be called while closed: the suppress frame is set only on a real close, and
        /// ReleaseInput unblocks only if this panel blocked input. The panel session is ended on
        /// every call.
        /// </summary>
        public static void Close()
        {
            if (open)
                suppressMenuFrame = Time.frameCount;
            open = false; ReleaseInput();
            if (window) window.SetActive(false);
            RuntimeBridge.EndPanelSession();
        }

        /// <summary>
        /// Keeps GUIManager.BlockInput(false) paired one-to-one with the BlockInput(true) in Open.
        /// </summary>
        private static void ReleaseInput()
        {
            if (!inputBlocked)
                return;
            inputBlocked = false;
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Runs when the window GameObject is destroyed by any means; an older window that was
        /// replaced is ignored. Unlike Close, it does not set the menu-suppress frame.
        /// </summary>
        internal static void WindowDestroyed(GameObject destroyed)
        {
            if (window != destroyed)
                return;
            open = false;
            window = null;
            ReleaseInput();
            RuntimeBridge.EndPanelSession();
        }

        /// <summary>
        /// Leaves window null when CustomGUIFront is missing, which Open checks. The layout puts a
        /// column of PageSize row buttons spaced 57 units apart on the left and the details, recall
        /// and footer on the right and bottom.
        /// </summary>
        private static void BuildWindow()
        {
            var manager = GUIManager.Instance;
            if (!GUIManager.CustomGUIFront)
                return;
            window = manager.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                Center, Center, Vector2.zero, 1050f, 650f, false);
            window.name = "TrollCompanion_CompanionPanel";
            window.AddComponent<CompanionPanelLifetime>();
            MakeText("Your companions", -285f, 281f, 435f, 38f, 28, Gold);
            MakeButton("Close", 430f, 281f, 125f, 36f, Close);
            for (var row = 0; row < PageSize; row++)
            {
                // A per-iteration copy, so each click handler keeps its own row index instead of
                // the loop's final value.
                int captured = row;
                rows[row] = MakeButton("", -291f, 213f - row * 57f, 418f, 52f,
                    () => SelectRow(captured));
            }
            previous = MakeButton("Previous", -412f, -270f, 140f, 35f,
                () => { page = Math.Max(0, page - 1); Render(); });
            // Next increments without a bound; Render clamps page to the last page.
            next = MakeButton("Next", -165f, -270f, 120f, 35f, () => { page++; Render(); });
            pageLabel = MakeText("", -285f, -270f, 80f, 35f, 17, Color.white);
            pageLabel.alignment = TextAnchor.MiddleCenter;
            heading = MakeText("", 216f, 218f, 555f, 43f, 25, Gold);
            details = MakeText("", 216f, -10f, 555f, 400f, 18, Color.white);
            details.alignment = TextAnchor.UpperLeft;
            recall = MakeButton("Recall", 211f, -253f, 230f, 42f, RecallSelected);
            footer = MakeText("", 0f, -310f, 985f, 28f, 15, Gold);
            footer.alignment = TextAnchor.MiddleCenter;
            window.SetActive(false);
        }

        /// <summary>
        /// Rich text is off so names are drawn literally, and raycastTarget is off so labels don't
        /// catch clicks meant for the buttons under them.
        /// </summary>
        private static Text MakeText(string content, float x, float y, float width, float height,
            int size, Color color)
        {
            var text = GUIManager.Instance.CreateText(content, window.transform, Center, Center,
                new Vector2(x, y), GUIManager.Instance.AveriaSerif, size, color, true,
                Color.black, width, height, false).GetComponent<Text>();
            text.supportRichText = false;
            text.raycastTarget = false; text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        private static Button MakeButton(string content, float x, float y, float width,
            float height, UnityAction action)
        {
            var button = GUIManager.Instance.CreateButton(content, window.transform, Center,
                Center, new Vector2(x, y), width, height).GetComponent<Button>();
            button.onClick.AddListener(action);
            SetButtonText(button, content);
            return button;
        }

        /// <summary>
        /// Sets both legacy Text and TMP_Text children, since a button's label may be either kind.
        /// </summary>
        private static void SetButtonText(Button button, string value)
        {
            foreach (var text in button.GetComponentsInChildren<Text>(true))
            {
                text.supportRichText = false; text.fontSize = 17; text.text = value;
            }
            foreach (var text in button.GetComponentsInChildren<TMP_Text>(true))
            {
                text.richText = false; text.fontSize = 17; text.text = value;
            }
        }

        /// <summary>
        /// Fits the panel inside its parent with a 15-unit margin on each side. For example, an
        /// 800x600 parent gives min(770/1050, 570/650) = 0.733; the result is kept within 0.35 to
        /// 1.
        /// </summary>
        private static void ScaleToCanvas()
        {
            var parent = window.transform.parent as RectTransform;
            if (!parent)
                return;
            var size = parent.rect.size;
            var scale = Mathf.Min(1f, Mathf.Min((size.x - 30f) / 1050f, (size.y - 30f) / 650f));
            window.transform.localScale = Vector3.one * Mathf.Clamp(scale, .35f, 1f);
        }

        /// <summary>
        /// Maps a row to an absolute entry index, for example page 2 row 3 gives 2*8+3 = 19; rows
        /// past the end of the list are ignored.
        /// </summary>
        private static void SelectRow(int row)
        {
            var snapshot = RuntimeBridge.PanelSnapshot;
            int index = page * PageSize + row;
            if (snapshot == null || index >= snapshot.Entries.Length)
                return;
            selected = snapshot.Entries[index].Id; Render();
        }
        /// <summary>
        /// Looks up the selection by Id in the current snapshot, so nothing happens if that
        /// companion has left the list.
        /// </summary>
        private static void RecallSelected()
        {
            var snapshot = RuntimeBridge.PanelSnapshot;
            var entry = snapshot == null ? null
                : snapshot.Entries.FirstOrDefault(e => e.Id == selected);
            if (entry == null)
                return;
            RuntimeBridge.RequestRecallOne(entry);
            Render();
        }

        /// <summary>
        /// Returns early if any widget has been destroyed. Page count is ceil(entries/8) with a
        /// minimum of 1: 17 entries give (17+7)/8 = 3 pages, and 0 entries give 1.
        /// </summary>
        private static void Render()
        {
            if (!window || !heading || !details || !footer || !pageLabel
                || !recall || !previous || !next)
                return;
            ScaleToCanvas();
            var snapshot = RuntimeBridge.PanelSnapshot;
            var entries = snapshot?.Entries ?? Array.Empty<CompanionPanelEntry>();
            shownSequence = snapshot?.Sequence ?? -1; int count = Math.Max(1,
                (entries.Length + PageSize - 1)
                    / PageSize);
            page = Mathf.Clamp(page, 0, count - 1);
            // When the selected Id is gone, selection falls back to the first entry, or to "" when
            // the list is empty.
            if (!entries.Any(e => e.Id == selected))
                selected = entries.FirstOrDefault()?.Id ?? "";
            for (int row = 0; row < PageSize; row++)
            {
                int index = page * PageSize + row;
                var button = rows[row];
                if (!button)
                    continue;
                // Hides row buttons past the last entry on this page.
                button.gameObject.SetActive(index < entries.Length);
                if (index >= entries.Length)
                    continue;
                var entry = entries[index];
                SetButtonText(button, (entry.Id == selected ? "> " : "") + DisplayName(entry)
                    + "   " + entry.Stars + " stars\n" + Format(entry.Health) + " / "
                    + Format(entry.MaxHealth) + " HP  |  " + entry.Status);
            }
            previous.interactable = page > 0; next.interactable = page + 1 < count;
            pageLabel.text = (page + 1) + " / " + count;
            var selectedEntry = entries.FirstOrDefault(e => e.Id == selected);
            // Recall is enabled only for an existing entry that allows recall, with a fresh
            // snapshot and no recall already pending for that Id.
            recall.interactable = selectedEntry != null && RuntimeBridge.PanelFresh
                && selectedEntry.CanRecall
                && !RuntimeBridge.PanelRecallPending(selectedEntry.Id);
            if (selectedEntry == null)
            {
                heading.text = "Companion roster";
                details.text = snapshot == null ? "Synchronizing with the server..."
                    : "No companion slots are currently available.";
                SetButtonText(recall, "Recall");
            }
            else
            {
                // selectedEntry is non-null only when snapshot is, because entries is empty
                // otherwise, so the snapshot reads in this branch have data.
                heading.text = DisplayName(selectedEntry) + "  |  " + selectedEntry.Stars
                    + " stars";
                // A negative NextStar means the maximum level has been reached. For example,
                // NextStar 50 with 42 kills shows "8 kills until next star (50 total)", and the
                // remainder never drops below 0.
                var nextText = selectedEntry.NextStar < 0 ? "Maximum available star level"
                    : Math.Max(0L, selectedEntry.NextStar - selectedEntry.Kills) + " kills until "
                        + "next star (" + selectedEntry.NextStar + " total)";
                // Recovery counts down without new packets: server ticks to ReadyAt minus local
                // time elapsed since the snapshot arrived. Example: 45 s left at receipt, 12 s
                // later shows 33 s.
                double readyRemaining = Math.Max(0,
                    (selectedEntry.ReadyAtTicks - snapshot.ServerUtcTicks) / (double)TimeSpan.TicksPerSecond
                    - (Time.unscaledTime - snapshot.ReceivedAt));
                // When stats are pending, the damage figures are replaced with a single notice
                // line.
                var damage = selectedEntry.StatsPending ? "Stats update pending"
                    : selectedEntry.Damage + "\nDamage factor: x"
                    + Format(selectedEntry.DamageFactor) + "\nResistance penetration: "
                    + Format(selectedEntry.Penetration * 100f) + "%\nBoss damage factor: x"
                    + Format(selectedEntry.BossFactor);
                // Slot is zero-based and shown one-based. Recovery is rounded up, so 32.2 s
                // remaining shows "33 s", and the part is left out at 0.
                details.text = "Slot " + (selectedEntry.Slot + 1) + "  |  "
                    + selectedEntry.Variant + " troll\n" + selectedEntry.Status
                    + (readyRemaining > 0 ? "  |  Recovery: " + Math.Ceiling(readyRemaining)
                        .ToString(CultureInfo.InvariantCulture) + " s" : "")
                    + "\n\nHealth: " + Format(selectedEntry.Health) + " / "
                    + Format(selectedEntry.MaxHealth) + "\nKills: " + selectedEntry.Kills
                    + "\n" + nextText + "\n\nNominal damage before defenses\n"
                    + damage + "\n\nValues: " + selectedEntry.ValuesFrom
                    + "\nHits vary with defenses, blocking and native damage rolls.";
                SetButtonText(recall, RuntimeBridge.PanelRecallPending(selectedEntry.Id)
                    ? "Recall pending..." : "Recall this companion");
            }
            // A stale snapshot overrides everything else in the footer; otherwise a server notice,
            // if any, replaces the default help line.
            footer.text = !RuntimeBridge.PanelFresh
                ? "Waiting for a fresh server snapshot. Recall is temporarily disabled."
                : !string.IsNullOrEmpty(snapshot.Notice) ? snapshot.Notice
                    : "Recall preserves health, name and progress. Summon again with the "
                    + "Trollstaff. " + RuntimeBridge.PanelKey + " / Escape to close.";
        }

        /// <summary>
        /// Empty names, and authors that are neither empty, "host" nor a parseable platform ID,
        /// fall back to "Companion N". Otherwise the name goes through the platform's
        /// character-name filter with the parsed author, or the default ID for host or empty
        /// authors.
        /// </summary>
        private static string DisplayName(CompanionPanelEntry entry)
        {
            if (entry.Name.Length == 0)
                return "Companion " + (entry.Slot + 1);
            PlatformUserID author = default;
            if (entry.Author.Length != 0 && entry.Author != "host"
                    && !PlatformUserID.TryParse(entry.Author, out author))
                return "Companion " + (entry.Slot + 1);
            return CensorShittyWords.FilterUGC(entry.Name, UGCType.CharacterName,
                author).RemoveRichTextTags();
        }
        /// <summary>
        /// At most one decimal with invariant culture: 12.0 becomes "12" and 12.34 becomes "12.3".
        /// </summary>
        private static string Format(float value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Attached to the window so that its destruction clears CompanionPanel's static references and
    /// input block.
    /// </summary>
    internal sealed class CompanionPanelLifetime : MonoBehaviour
    {
        private void OnDestroy()
        {
            CompanionPanel.WindowDestroyed(gameObject);
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class CompanionPanelMenuInputPatch
    {
        private static bool Prefix()
        {
            // Skips the pause menu's Update while the panel is open and during the frame in which
            // it closed.
            return !CompanionPanel.SuppressMenuUpdate;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Start")]
    internal static class CompanionInitialEquipmentPatch
    {
        /// <summary>
        /// Only the network owner of a companion equips. Among inventory items whose drop prefab
        /// name starts with "TrollCompanion_Club_", it picks the ordinally smallest name, so the
        /// choice does not depend on inventory order; for example "…_A" wins over "…_B".
        /// </summary>
        private static void Postfix(Humanoid __instance)
        {
            if (!__instance.GetComponent<CompanionAgent>())
                return;
            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner())
                return;
            ItemDrop.ItemData chosen = null;
            foreach (var candidate in __instance.GetInventory().GetAllItems())
            {
                if (!candidate.m_dropPrefab
                        || !candidate.m_dropPrefab.name.StartsWith(
                            "TrollCompanion_Club_", StringComparison.Ordinal))
                    continue;
                if (chosen == null || string.CompareOrdinal(
                        candidate.m_dropPrefab.name, chosen.m_dropPrefab.name) < 0)
                    chosen = candidate;
            }
            if (chosen != null)
                __instance.EquipItem(chosen, false);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class CompanionAiPatch
    {
        /// <summary>
        /// For companions, __result is false, and the native UpdateAI runs only if BeforeUpdateAI
        /// returns true.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            var agent = __instance.GetComponent<CompanionAgent>();
            if (!agent)
                return true;
            __result = false;
            return agent.BeforeUpdateAI();
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class CompanionTargetPatch
    {
        /// <summary>
        /// Lets the companion change the hear and see flags after the native target update has set
        /// them.
        /// </summary>
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget,
            ref bool canSeeTarget)
        {
            var agent = __instance.GetComponent<CompanionAgent>();
            if (agent)
                agent.AfterUpdateTarget(ref canHearTarget, ref canSeeTarget);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new[] { typeof(Character), typeof(bool) })]
    internal static class CompanionAttackAuthorizationPatch
    {
        // A companion may start an attack only while it is authorized and not being removed;
        // otherwise the call reports false and the native attack is skipped.
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            var agent = __instance.GetComponent<CompanionAgent>();
            if (!agent || (agent.Authorized && !agent.IsRemoving))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class CompanionIdlePatch
    {
        /// <summary>
        /// The native idle wander is skipped when HandleIdleMovement reports that it took care of
        /// this frame.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float dt)
        {
            var agent = __instance.GetComponent<CompanionAgent>();
            return !agent || !agent.HandleIdleMovement(dt);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CompanionDeathPatch
    {
        /// <summary>
        /// Runs only on the owner. A dying companion has its drops switched on only if it is
        /// authorized, not being removed and death drops are allowed, and this happens before the
        /// native death code runs. Any other death is reported as a kill only when the last
        /// attacker is an authorized, non-removing companion and the victim is an eligible enemy
        /// for it.
        /// </summary>
        private static void Prefix(Character __instance, HitData ___m_lastHit)
        {
            if (!__instance.IsOwner())
                return;
            var ownAgent = __instance.GetComponent<CompanionAgent>();
            if (ownAgent)
            {
                // Configure CharacterDrop before the native death sequence
                // invokes it.
                foreach (var source in __instance.GetComponentsInChildren<CharacterDrop>(true))
                    source.SetDropsEnabled(ownAgent.Authorized && !ownAgent.IsRemoving
                        && RuntimeBridge.Rules.DeathDrops);
                ownAgent.OnNativeDeath();
                return;
            }
            var attacker = ___m_lastHit?.GetAttacker();
            var killer = attacker ? attacker.GetComponent<CompanionAgent>() : null;
            if (killer && killer.Authorized && !killer.IsRemoving
                    && CompanionAgent.IsEligibleEnemy(killer.Character, __instance))
                RuntimeBridge.ReportKill(killer, __instance);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    internal static class CompanionDamageScalePatch
    {
        /// <summary>
        /// Replaces the native level-based damage factor for companion attacks with
        /// DamageMultiplier, or 0 when the companion is unauthorized or being removed;
        /// non-companions keep the native factor.
        /// </summary>
        private static bool Prefix(Humanoid ___m_character, ref float __result)
        {
            var agent = ___m_character ? ___m_character.GetComponent<CompanionAgent>() : null;
            if (!agent)
                return true;
            __result = agent.Authorized && !agent.IsRemoving ? agent.DamageMultiplier : 0f;
            return false;
        }
    }
}
