/*
 * Puts a socketing panel from another plugin inside a floating window that the user can drag over
 * the inventory. Apply first checks that the plugin is loaded. Lookup then finds its types and
 * members by reflection, and Harmony prefixes and postfixes route that plugin's hotkey target
 * lookup, its Open and Close calls, its panel placement and the inventory's hover and hide events
 * through this class. Host builds the window once through EnsureWindow and marks it as hosting.
 * Dock then moves the plugin's panel root under the window's host rect, hides the panel's own
 * chrome, and FitPanel sizes the window to fit the socket count and the title text. Tick polls
 * input, keeps the window in front and closes it when the inventory hides, a store or recycle view
 * opens, or the item leaves the player's inventory. All state is static, shared by the patches,
 * Tick and the nested drag handler.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyveTix
{
    /// <summary>
    /// Holds only static state. Every entry point checks FeatureOn or _hosting, so calls made while
    /// the feature is off or no window is shown return without doing anything.
    /// </summary>
    internal static class EpicLootShardWindow
    {
        /// <summary>
        /// Looked up in the BepInEx Chainloader plugin table. When it is absent, Apply logs once
        /// and installs no patches.
        /// </summary>
        private const string EpicGuid = "randyknapp.mods.epicloot";
        private const string WindowName = "CyveTix_ShardSockets";
        private const string ButtonName = "CyveTix_Sockets";
        private const string HostName = "socketHost";
        /// <summary>
        /// The window canvas sorts at FrontSort, and drag icons are raised to DragSort so that a
        /// carried item draws above the window. FrontSortOrder keeps the window's order below
        /// DragSort.
        /// </summary>
        private const int FrontSort = 27000;
        private const int DragSort = 28000;

        /// <summary>
        /// Makes Lookup run its reflection scan only once. Later calls only report whether _open
        /// was found.
        /// </summary>
        private static bool _looked;
        private static bool _available;
        /// <summary>
        /// One-shot flags, so repeated Apply calls log each inactive reason at most once.
        /// </summary>
        private static bool _loggedMissing;
        private static bool _loggedNoApi;
        /// <summary>
        /// True from Host until CloseWindow. Dock, AfterPlace, BeforeEpicClose and the per-tick
        /// upkeep all depend on it.
        /// </summary>
        private static bool _hosting;
        /// <summary>
        /// The layout key last applied by FitPanel. Host resets it to -1 so the next fit always
        /// resizes the window.
        /// </summary>
        private static int _fittedKey = -1;

        /// <summary>
        /// Filled by Lookup with AccessTools. Any of these can be null when the member is not
        /// found. Only _open is required, since Lookup's result depends on it alone, and the other
        /// uses check for null or catch the failure.
        /// </summary>
        private static Type _shardUi;
        private static Type _panelType;
        private static Type _overlayInput;
        private static Type _itemExt;
        private static MethodInfo _open;
        private static MethodInfo _closeGui;
        private static MethodInfo _close;
        private static MethodInfo _isOpen;
        private static MethodInfo _hasSockets;
        private static MethodInfo _blocked;
        private static MethodInfo _isSlotGrid;
        private static MethodInfo _getMagic;
        private static MethodInfo _displayName;
        private static MethodInfo _getRarity;
        private static MethodInfo _magicHasSockets;
        private static MethodInfo _panelGet;
        private static MethodInfo _panelGrid;
        private static FieldInfo _panelRoot;
        private static FieldInfo _socketCount;
        private static FieldInfo _guiHover;
        private static FieldInfo _elItem;
        private static MethodInfo _gatherCursor;
        private static FieldInfo _talmeVikPressItem;
        private static MethodInfo _resetUse;

        /// <summary>
        /// UI objects created once by EnsureWindow and reused on every open. _host is the stretched
        /// child rect that receives the plugin's panel root.
        /// </summary>
        private static GameObject _window;
        private static RectTransform _windowRt;
        private static Image _panelFill;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _hint;
        private static Image _icon;
        private static RectTransform _host;
        /// <summary>
        /// The panel root's parent before its first reparent, kept so RestoreParent can put the
        /// root back.
        /// </summary>
        private static Transform _storedParent;
        /// <summary>
        /// _item is the hosted item. _cachedHover and _cachedInv are the slot most recently
        /// entered, written by AfterEnterElement and cleared by BeforeHide.
        /// </summary>
        private static ItemDrop.ItemData _item;
        private static ItemDrop.ItemData _cachedHover;
        private static Inventory _cachedInv;
        /// <summary>
        /// While false, BeforeEpicClose may veto the plugin's own Close. CloseWindow and BeforeHide
        /// set it true before anything closes. Host resets it.
        /// </summary>
        private static bool _allowEpicClose;
        /// <summary>
        /// The user's dragged position in anchored units. ApplyWindowPosition uses it once
        /// _hasDragPos is set and centres the window until then.
        /// </summary>
        private static Vector2 _dragPos;
        private static bool _hasDragPos;
        /// <summary>
        /// The width the title and hint need, from MeasureTextWidth. FitPanel uses it as a lower
        /// bound for the panel width.
        /// </summary>
        private static float _textWidth;
        /// <summary>
        /// Dock does nothing unless this is set. The hotkey prefix, AfterEpicOpen and OpenFor set
        /// it, and CloseWindow clears it.
        /// </summary>
        private static bool _wantHost;
        /// <summary>
        /// Set by Host and read once by Tick. Tick then skips its own hotkey check, so the press
        /// that opened the window cannot open it a second time in the same pass.
        /// </summary>
        private static bool _openedThisFrame;
        private static bool _socketsButtonRemoved;
        private static Sprite _slotFrame;
        /// <summary>
        /// A four-corner buffer shared by SizeInParentUnits and CanvasScaleFactor. Each call
        /// overwrites it, and no values carry over between calls.
        /// </summary>
        private static readonly Vector3[] _parentCorners = new Vector3[4];

        /// <summary>
        /// Layout values are in window units, with y measured down from the top edge. TitleBand
        /// (54) is the strip for the icon, title and hint. The socket grid starts below it, and
        /// only drags that begin inside it move the window.
        /// </summary>
        private const float TitleTop = 8f;
        private const float TitleHeight = 22f;
        private const float TitleRightPad = 44f;
        private const float GridTop = 38f;
        private const float TitleBand = 54f;
        private const float BottomPad = 10f;
        private const float SidePad = 16f;
        private const float GridPad = 20f;
        private const float MinPanelWidth = 220f;
        private const float MaxPanelWidth = 720f;
        private const float IconSize = 28f;
        private const float IconLeft = 12f;
        private const float IconGap = 8f;
        private const float HintTop = 32f;
        private const float HintHeight = 18f;

        /// <summary>
        /// Runs the plugin check and Lookup. It marks the feature available only when both pass,
        /// and only then installs the patches. A failed check leaves _available false, so every
        /// patch body and Tick stay inert.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(EpicGuid))
            {
                if (!_loggedMissing)
                {
                    _loggedMissing = true;
                    Debug.Log("[CyveTix] Epic Loot is not loaded; shard socket window is inactive.");
                }
                return;
            }
            if (!Lookup())
            {
                if (!_loggedNoApi)
                {
                    _loggedNoApi = true;
                    Debug.Log("[CyveTix] Epic Loot is loaded but ShardUI.Open was not found; shard socket window is inactive.");
                }
                return;
            }
            _available = true;
            // The Place postfix re-docks the panel after the plugin positions it. The Hide prefix
            // closes the window along with the inventory. The TryGetPressTarget prefix claims the
            // hotkey. The Close prefix can veto closes while hosting. The Open prefix blocks
            // opening during trade or recycle, and its postfix hosts the opened item. The
            // OnEnterElement postfix tracks the hovered slot.
            Patch(harmony, AccessTools.Method(_panelType, "Place"), null, "AfterPlace");
            Patch(harmony, AccessTools.Method(typeof(InventoryGui), "Hide"), "BeforeHide", null);
            Patch(harmony, AccessTools.Method(_overlayInput, "TryGetPressTarget"), "BeforeTryGetPress", null);
            Patch(harmony, AccessTools.Method(_shardUi, "Close", new[] { typeof(InventoryGui) }), "BeforeEpicClose", null);
            Patch(harmony, AccessTools.Method(_shardUi, "Open", new[] { typeof(InventoryGui), typeof(ItemDrop.ItemData) }), "BeforeEpicOpen", "AfterEpicOpen");
            Patch(harmony, AccessTools.Method(typeof(InventoryGui), "OnEnterElement"), null, "AfterEnterElement");
        }

        /// <summary>
        /// An original that was not found is skipped silently. A patch that throws is logged, and
        /// Apply goes on to the remaining patches.
        /// </summary>
        private static void Patch(Harmony harmony, MethodInfo original, string prefix, string postfix)
        {
            if (harmony == null || original == null) return;
            try
            {
                harmony.Patch(original,
                    prefix == null ? null : new HarmonyMethod(typeof(EpicLootShardWindow), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(EpicLootShardWindow), postfix));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CyveTix] Could not patch " + original.DeclaringType.Name + "." + original.Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Runs at most once. Missing types make the dependent AccessTools lookups return null
        /// instead of failing, so a partial API still yields whatever members exist.
        /// </summary>
        private static bool Lookup()
        {
            if (_looked) return _open != null;
            _looked = true;
            _shardUi = AccessTools.TypeByName("EpicLoot.ShardStones.ShardUI");
            _panelType = AccessTools.TypeByName("EpicLoot.ShardStones.ShardSlotPanel");
            _overlayInput = AccessTools.TypeByName("EpicLoot.ShardStones.SocketOverlayInput");
            _itemExt = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
            Type magic = AccessTools.TypeByName("EpicLoot.MagicItem");
            _open = AccessTools.Method(_shardUi, "Open", new[] { typeof(InventoryGui), typeof(ItemDrop.ItemData) });
            _closeGui = AccessTools.Method(_shardUi, "Close", new[] { typeof(InventoryGui) });
            _close = AccessTools.Method(_shardUi, "Close", Type.EmptyTypes);
            _isOpen = AccessTools.Method(_shardUi, "get_IsOpen");
            _isSlotGrid = AccessTools.Method(_shardUi, "IsSlotGrid", new[] { typeof(InventoryGrid) });
            _hasSockets = AccessTools.Method(_overlayInput, "HasSockets", new[] { typeof(ItemDrop.ItemData) });
            _blocked = AccessTools.Method(_overlayInput, "IsBlockedFor", new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            _getMagic = AccessTools.Method(_itemExt, "GetMagicItem", new[] { typeof(ItemDrop.ItemData) });
            _displayName = AccessTools.Method(_itemExt, "GetDisplayName", new[] { typeof(ItemDrop.ItemData) });
            _getRarity = AccessTools.Method(_itemExt, "GetRarity", new[] { typeof(ItemDrop.ItemData) });
            _magicHasSockets = AccessTools.Method(magic, "HasSockets");
            _socketCount = AccessTools.Field(magic, "SocketCount");
            _panelGrid = AccessTools.Method(_panelType, "get_Grid");
            _panelGet = AccessTools.Method(_panelType, "Get", new[] { typeof(InventoryGui) });
            _panelRoot = AccessTools.Field(_panelType, "_root");
            _elItem = AccessTools.Field(_shardUi, "_item");
            // Tries two field names for the inventory's hovered item and uses whichever exists.
            _guiHover = AccessTools.Field(typeof(InventoryGui), "m_hoveredItem") ?? AccessTools.Field(typeof(InventoryGui), "m_hoverItem");
            // An optional selection type from another UI mod. When it is absent, the cursor gather
            // method and the press item field stay null, and TalmeVikCursorItem returns null.
            Type selectionType = AccessTools.TypeByName("SeneaLUI.Inv.Selection");
            _gatherCursor = AccessTools.Method(selectionType, "GatherAtCursor");
            _talmeVikPressItem = AccessTools.Field(selectionType, "_pItem");
            _resetUse = AccessTools.Method(typeof(ZInput), "ResetButtonStatus", new[] { typeof(string) });
            // Availability hinges only on Open(InventoryGui, ItemData). Every other handle is
            // optional.
            return _open != null;
        }

        /// <summary>
        /// Requires Apply to have succeeded and the ShardSocketWindow config entry to exist and be
        /// enabled.
        /// </summary>
        private static bool FeatureOn()
        {
            return _available && CyveTixPlugin.ShardSocketWindow != null && CyveTixPlugin.ShardSocketWindow.Value;
        }

        /// <summary>
        /// A prefix on the plugin's press-target query. __0 is the InventoryGui, __1 and __2 are
        /// the item and container flag it hands back, and __result is its return value. Returning
        /// false skips the original and gives the plugin the item this class resolved. Any failed
        /// check returns true, so the original runs untouched.
        /// </summary>
        private static bool BeforeTryGetPress(InventoryGui __0, ref ItemDrop.ItemData __1, ref bool __2, ref bool __result)
        {
            if (!FeatureOn() || __0 == null || !InventoryGui.IsVisible() || !HotkeyPressed() || !CanClaimHotkey())
                return true;
            // When the player is aiming at a world object or creature, the press belongs to the
            // world and the original query decides.
            if (WorldHoverOwnsUse()) return true;
            bool container;
            ItemDrop.ItemData item = ResolveLiveHover(out container);
            if (item == null || !ItemHasSockets(item) || ItemBlocked(item, container)) return true;
            __1 = item;
            __2 = container;
            __result = true;
            // Set before the plugin opens, so its Open postfix and the Place postfix will dock the
            // panel into the window.
            _wantHost = true;
            // Clears the Use button state after claiming the press.
            EatUse();
            return false;
        }

        /// <summary>
        /// True when the hovered world object has an Interactable on itself or a parent, or when a
        /// creature is hovered. With no local player it is false.
        /// </summary>
        private static bool WorldHoverOwnsUse()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            GameObject hovered = player.GetHoverObject();
            // Interactable covers chests, torches, and pieces that open GUIs
            if (hovered != null && hovered.GetComponentInParent<Interactable>() != null) return true;
            return player.GetHoverCreature() != null;
        }

        /// <summary>
        /// Returning false cancels the plugin's Open while a store or recycle view is up.
        /// AfterEpicOpen checks the same condition, so no window is hosted in that case either.
        /// </summary>
        private static bool BeforeEpicOpen()
        {
            if (FeatureOn() && TradeOrRecycleOpen()) return false;
            return true;
        }

        /// <summary>
        /// The plugin may close when the feature is off, when nothing is hosted, when CloseWindow
        /// or BeforeHide started the close, when a store or recycle view opened, or when the hosted
        /// item left the inventory. In every other case the veto keeps the panel alive inside the
        /// window.
        /// </summary>
        private static bool BeforeEpicClose()
        {
            if (!FeatureOn()) return true;
            if (!_hosting || _allowEpicClose) return true;
            if (TradeOrRecycleOpen()) return true;
            if (!HostedItemStillOwned()) return true;
            return false;
        }

        /// <summary>
        /// Hosts the item that Open received. When OpenFor started the open, this runs Host a
        /// second time, which only resets the same state again.
        /// </summary>
        private static void AfterEpicOpen(ItemDrop.ItemData item)
        {
            if (!FeatureOn() || item == null || TradeOrRecycleOpen()) return;
            _wantHost = true;
            Host(item);
        }

        /// <summary>
        /// __0 is the grid and __1 the slot position. An empty slot stores a null item, which
        /// clears the cached hover.
        /// </summary>
        private static void AfterEnterElement(InventoryGrid __0, Vector2i __1)
        {
            if (__0 == null) return;
            _cachedHover = __0.GetItem(__1);
            _cachedInv = __0.GetInventory();
        }

        /// <summary>
        /// Sets _allowEpicClose first so that the plugin's Close, called from CloseWindow, passes
        /// BeforeEpicClose. The hover cache is dropped because it is tied to the closing inventory.
        /// </summary>
        private static void BeforeHide()
        {
            _allowEpicClose = true;
            _cachedHover = null;
            _cachedInv = null;
            if (_hosting) CloseWindow(true);
        }

        /// <summary>
        /// __instance is the plugin's panel. Docking after its Place call overrides whatever
        /// position the plugin just set.
        /// </summary>
        private static void AfterPlace(object __instance)
        {
            if (!_hosting) return;
            Dock(__instance);
        }

        /// <summary>
        /// Polls keys with GetKeyDown-style calls. The order is: close on disable, remove the extra
        /// button, close on invalid context, handle back or escape, keep the window in front and
        /// docked, then check the open hotkey.
        /// </summary>
        public static void Tick()
        {
            // Read then cleared, so the flag affects exactly one Tick after Host set it.
            bool openedFrame = _openedThisFrame;
            _openedThisFrame = false;

            if (!FeatureOn())
            {
                if (_window != null && _window.activeSelf) CloseWindow(true);
                RemoveSocketsButton();
                return;
            }
            RemoveSocketsButton();
            // Any one of these conditions closes a hosted window. HostedItemStillOwned is true
            // when nothing is hosted, so it only matters while hosting.
            if (InventoryGui.instance == null || !InventoryGui.IsVisible() || TradeOrRecycleOpen() || !HostedItemStillOwned())
            {
                if (_hosting) CloseWindow(true);
                return;
            }
            if (_hosting)
            {
                // The back button or Escape closes the window only if CanClose allows it. Tick
                // returns either way, so that press is never also read as the open hotkey.
                if (ZInput.GetButtonDown("JoyButtonB") || Input.GetKeyDown(KeyCode.Escape))
                {
                    if (CanClose()) CloseWindow(true);
                    return;
                }
                // Repeated on every Tick while hosting. This covers other UI moving to the front,
                // new drag icons, and the plugin re-creating its panel. FitPanel skips the resize
                // while the layout key is unchanged.
                BringToFront();
                LiftDragIcons();
                Dock(CurrentPanel());
            }
            // Skips the hotkey on the pass right after an open and while the console or a text
            // input is showing.
            if (openedFrame || ConsoleIsOpen() || TextInput.IsVisible()) return;
            if (HotkeyPressed() && CanClaimHotkey()) TryOpenHovered();
        }

        /// <summary>
        /// With no config entry, the hotkey defaults to E. For example, a Ctrl+E shortcut needs
        /// Ctrl held, and then either the game's Use button or a raw E key-down counts as the
        /// press. For any other main key, only that key's down event counts.
        /// </summary>
        private static bool HotkeyPressed()
        {
            BepInEx.Configuration.KeyboardShortcut hotkey = CyveTixPlugin.ShardSocketHotkey != null
                ? CyveTixPlugin.ShardSocketHotkey.Value
                : new BepInEx.Configuration.KeyboardShortcut(KeyCode.E);
            // A shortcut whose main key is None is treated as unbound, and never fires.
            if (hotkey.MainKey == KeyCode.None) return false;
            if (!ModifiersHeld(hotkey)) return false;
            if (ZInput.GetButtonDown("Use") && (hotkey.MainKey == KeyCode.E || MainKeyIsUse(hotkey.MainKey))) return true;
            return ZInput.GetKeyDown(hotkey.MainKey, false) || Input.GetKeyDown(hotkey.MainKey);
        }

        private static bool MainKeyIsUse(KeyCode key) { return key == KeyCode.E; }

        /// <summary>
        /// Each modifier can be held through either ZInput or Unity's Input. None entries are
        /// skipped, and an empty modifier list passes.
        /// </summary>
        private static bool ModifiersHeld(BepInEx.Configuration.KeyboardShortcut hotkey)
        {
            foreach (KeyCode mod in hotkey.Modifiers)
            {
                if (mod == KeyCode.None) continue;
                if (!ZInput.GetKey(mod, false) && !Input.GetKey(mod)) return false;
            }
            return true;
        }

        /// <summary>
        /// Prefers the reflected ResetButtonStatus(string) handle and falls back to a direct call.
        /// Any exception is swallowed, so a failed reset never interrupts the hotkey path.
        /// </summary>
        private static void EatUse()
        {
            try { if (_resetUse != null) _resetUse.Invoke(null, new object[] { "Use" }); else ZInput.ResetButtonStatus("Use"); }
            catch (Exception) { }
        }

        private static bool ConsoleIsOpen()
        {
            return Console.instance != null && Console.IsVisible();
        }

        /// <summary>
        /// True when the store GUI is visible, or when the optional recycle type's static On is
        /// true and its static Item is non-null. The recycle type and fields are looked up again on
        /// every call.
        /// </summary>
        private static bool TradeOrRecycleOpen()
        {
            if (StoreGui.instance != null && StoreGui.IsVisible()) return true;
            Type recycleBehaviour = AccessTools.TypeByName("SeneaLUI.Mods.Recycle");
            FieldInfo onField, itemField;
            if (recycleBehaviour != null)
            {
                onField = AccessTools.Field(recycleBehaviour, "On");
                if (onField != null && onField.GetValue(null) is bool && (bool)onField.GetValue(null))
                {
                    itemField = AccessTools.Field(recycleBehaviour, "Item");
                    if (itemField != null && itemField.GetValue(null) != null) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Always true when nothing is hosted. Otherwise it takes the item from _item, or from the
        /// plugin's static _item field. It is false when there is no item, no local player or no
        /// inventory, or when the player's inventory no longer holds that item.
        /// </summary>
        private static bool HostedItemStillOwned()
        {
            if (!_hosting) return true;
            ItemDrop.ItemData item = _item ?? (_elItem != null ? _elItem.GetValue(null) as ItemDrop.ItemData : null);
            Player player = Player.m_localPlayer;
            return item != null && player != null && player.GetInventory() != null && player.GetInventory().ContainsItem(item);
        }

        /// <summary>
        /// Guards Dock from pulling the player's own inventory into the window. Names with shard
        /// markers are never treated as the player's. After that come hierarchy checks against the
        /// player grid and the plugin's _playerPanel, and then a name test. For example,
        /// "PlayerGrid" is true, while "PlayerSockets" and "EpicLoot_ShardPanel" are false.
        /// </summary>
        private static bool IsPlayerInventoryTransform(RectTransform root, object panel)
        {
            if (root == null) return false;
            string n = root.name;
            if (n.IndexOf("EpicLoot_Shard", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("ShardSlots", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return false;
            InventoryGrid playerGrid = inv.m_playerGrid;
            if (playerGrid != null)
            {
                Transform pg = playerGrid.transform;
                // Matches the grid itself, anything under it, or any ancestor that contains it.
                if (root == pg || root.IsChildOf(pg) || pg.IsChildOf(root)) return true;
            }
            FieldInfo playerPanel = AccessTools.Field(_panelType, "_playerPanel");
            if (playerPanel != null && panel != null)
            {
                Transform pp = playerPanel.GetValue(panel) as Transform;
                if (root == pp) return true;
            }
            if (n.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0 &&
                n.IndexOf("Shard", StringComparison.OrdinalIgnoreCase) < 0 &&
                n.IndexOf("Socket", StringComparison.OrdinalIgnoreCase) < 0) return true;
            return false;
        }

        /// <summary>
        /// Only the confirm-close config limits closing. When it is enabled, the window stays open
        /// while InventoryGui's m_dragGo exists, meaning an item is being dragged. With no
        /// inventory instance, closing is allowed.
        /// </summary>
        private static bool CanClose()
        {
            if (CyveTixPlugin.ShardWindowRequireConfirmClose == null ||
                !CyveTixPlugin.ShardWindowRequireConfirmClose.Value) return true;
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return true;
            FieldInfo dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
            GameObject drag = dragGo != null ? dragGo.GetValue(inv) as GameObject : null;
            return drag == null;
        }

        /// <summary>
        /// The hotkey is refused while a store or recycle view, the console or a text input is up,
        /// or while a world object or creature is hovered. It also needs a visible InventoryGui.
        /// </summary>
        private static bool CanClaimHotkey()
        {
            if (TradeOrRecycleOpen() || ConsoleIsOpen() || TextInput.IsVisible()) return false;
            if (WorldHoverOwnsUse()) return false;
            return InventoryGui.instance != null && InventoryGui.IsVisible();
        }

        /// <summary>
        /// Hosts only socketed items that ItemBlocked allows for their inventory.
        /// </summary>
        private static void TryOpenHovered()
        {
            bool container;
            ItemDrop.ItemData item = ResolveLiveHover(out container);
            if (item == null || !ItemHasSockets(item) || ItemBlocked(item, container)) return;
            OpenFor(item);
        }

        /// <summary>
        /// Scans every InventoryGrid under InventoryGui, including inactive ones, but skips those
        /// not active in the hierarchy and the plugin's own slot grids. The first grid that reports
        /// a hover wins. container is true when that grid's inventory is not the player's, and
        /// false when the player has no inventory.
        /// </summary>
        private static ItemDrop.ItemData ResolveLiveHover(out bool container)
        {
            container = false;
            InventoryGui inv = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (inv == null || player == null || !InventoryGui.IsVisible()) return null;
            Inventory playerInv = player.GetInventory();
            foreach (InventoryGrid grid in inv.GetComponentsInChildren<InventoryGrid>(true))
            {
                if (grid == null || !grid.gameObject.activeInHierarchy) continue;
                if (_isSlotGrid != null)
                {
                    // If IsSlotGrid throws, the grid is treated as an ordinary grid and scanned.
                    try { if ((bool)_isSlotGrid.Invoke(null, new object[] { grid })) continue; }
                    catch (Exception) { }
                }
                ItemDrop.ItemData hovered;
                if (!TryHover(grid, out hovered)) continue;
                Inventory gridInv = grid.GetInventory();
                container = playerInv != null && gridInv != playerInv;
                return hovered;
            }
            return null;
        }

        /// <summary>
        /// Host runs before the plugin's Open, so the window exists and _hosting is true when Open
        /// and its Place postfix run and dock the panel. If Open throws, the window closes without
        /// calling back into the plugin.
        /// </summary>
        private static void OpenFor(ItemDrop.ItemData item)
        {
            InventoryGui inv = InventoryGui.instance;
            if (inv == null || item == null || TradeOrRecycleOpen()) return;
            _wantHost = true;
            Host(item);
            try
            {
                _open.Invoke(null, new object[] { inv, item });
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CyveTix] Epic Loot ShardUI.Open failed: " + e.Message);
                CloseWindow(false);
                return;
            }
            // Docks once more after Open, because the panel may only exist once Open has run.
            Dock(CurrentPanel());
        }

        /// <summary>
        /// Resets the per-open state. Setting _fittedKey to -1 forces FitPanel to resize for the
        /// new item even when the socket count matches the last one.
        /// </summary>
        private static void Host(ItemDrop.ItemData item)
        {
            EnsureWindow();
            _item = item;
            _hosting = true;
            _openedThisFrame = true;
            _allowEpicClose = false;
            _fittedKey = -1;
            _window.SetActive(true);
            BringToFront();
            PaintTitle(item);
            Dock(CurrentPanel());
        }

        /// <summary>
        /// _allowEpicClose is set first so the plugin's Close passes the BeforeEpicClose veto.
        /// Close(InventoryGui) is preferred over the parameterless Close. RestoreParent runs while
        /// the panel can still be found, before the hosting state is cleared.
        /// </summary>
        private static void CloseWindow(bool callEpic)
        {
            InventoryGui inv = InventoryGui.instance;
            _allowEpicClose = true;
            if (callEpic)
            {
                try
                {
                    if (_closeGui != null && inv != null) _closeGui.Invoke(null, new object[] { inv });
                    else if (_close != null) _close.Invoke(null, null);
                }
                catch (Exception) { }
            }
            RestoreParent();
            _hosting = false;
            _wantHost = false;
            _item = null;
            if (_window != null) _window.SetActive(false);
        }

        /// <summary>
        /// Returns the plugin's panel for the current inventory, or null when the getter is missing
        /// or throws.
        /// </summary>
        private static object CurrentPanel()
        {
            InventoryGui inv = InventoryGui.instance;
            if (_panelGet == null || inv == null) return null;
            try { return _panelGet.Invoke(null, new object[] { inv }); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Does nothing unless a window is hosted and wanted, the host and panel exist, and the
        /// panel root is not the player's inventory. The root is stretched to fill the host with
        /// zero offsets and unit scale, and its chrome is hidden before the window is sized around
        /// it.
        /// </summary>
        private static void Dock(object panel)
        {
            if (!_hosting || !_wantHost || _host == null || panel == null || _panelRoot == null) return;
            RectTransform root = _panelRoot.GetValue(panel) as RectTransform;
            if (root == null || IsPlayerInventoryTransform(root, panel)) return;
            if (root.parent != _host)
            {
                // Only the first reparent records the parent. Later docks of a root that is
                // already hosted leave the saved parent alone.
                if (_storedParent == null) _storedParent = root.parent;
                root.SetParent(_host, false);
            }
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.pivot = new Vector2(0.5f, 0.5f);
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.localScale = Vector3.one;
            root.gameObject.SetActive(true);
            HideVanillaChrome(root);
            FitPanel(panel);
        }

        /// <summary>
        /// The key packs socket count, slot size and text width, with the width in 16-unit steps.
        /// For example, 3 sockets, space 70 and text 300 give 3,000,000 + 70,000 + 19 × 10 =
        /// 3,070,190. The width is then max(220, 210 + 20 + 32, 300) = 300, capped at 720, and the
        /// height is 54 + 70 + 10 = 134.
        /// </summary>
        private static void FitPanel(object panel)
        {
            if (_windowRt == null) return;
            float space = SlotSpace(panel);
            int count = SocketCount();
            float textWidth = _textWidth;
            int key = count * 1000000 + Mathf.RoundToInt(space) * 1000 + Mathf.RoundToInt(textWidth / 16f) * 10;
            if (key != _fittedKey)
            {
                _fittedKey = key;
                float rowWidth = count * space;
                float panelWidth = Mathf.Max(new[] { MinPanelWidth, rowWidth + GridPad + 32f, textWidth });
                float panelHeight = TitleBand + space + BottomPad;
                _windowRt.sizeDelta = new Vector2(Mathf.Min(panelWidth, MaxPanelWidth), panelHeight);
                LayoutTitleBar();
            }
            // Centring, scale and position are applied on every call, because the plugin can reset
            // them even when the size key is unchanged.
            CenterSocketGrid(panel, space, count);
            ApplyPanelScale();
            ApplyWindowPosition();
        }

        /// <summary>
        /// Uses the grid's element spacing when it is between 8 and 256, exclusive. A missing or
        /// failing grid, or any other value, gives 64.
        /// </summary>
        private static float SlotSpace(object panel)
        {
            try
            {
                InventoryGrid grid = _panelGrid == null ? null : _panelGrid.Invoke(panel, null) as InventoryGrid;
                if (grid != null)
                {
                    float space = grid.m_elementSpace;
                    if (space > 8f && space < 256f) return space;
                }
            }
            catch (Exception) { }
            return 64f;
        }

        /// <summary>
        /// Reads SocketCount from the hosted item's magic data and clamps it to at most 8. A
        /// missing item, a failed call, or a count of zero or less gives 1.
        /// </summary>
        private static int SocketCount()
        {
            ItemDrop.ItemData item = _item ?? (_elItem != null ? _elItem.GetValue(null) as ItemDrop.ItemData : null);
            if (item != null && _getMagic != null && _socketCount != null)
            {
                try
                {
                    object magic = _getMagic.Invoke(null, new object[] { item });
                    if (magic != null)
                    {
                        object n = _socketCount.GetValue(magic);
                        if (n is int && (int)n > 0) return Mathf.Min((int)n, 8);
                    }
                }
                catch (Exception) { }
            }
            return 1;
        }

        /// <summary>
        /// Anchors the socket grid at top-centre just below TitleBand. Its width is count × space,
        /// at least one slot, so three 64-unit slots give a 192-wide row.
        /// </summary>
        private static void CenterSocketGrid(object panel, float space, int count)
        {
            try
            {
                InventoryGrid grid = _panelGrid == null ? null : _panelGrid.Invoke(panel, null) as InventoryGrid;
                RectTransform rt = grid != null ? grid.transform as RectTransform : null;
                if (rt == null) return;
                rt.anchorMin = new Vector2(0.5f, 1f);
                rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(0f, -TitleBand);
                rt.sizeDelta = new Vector2(Mathf.Max(space, count * space), space);
            }
            catch (Exception) { }
        }

        private static void LayoutTitleBar()
        {
            if (_title == null || _windowRt == null) return;
            // With a sprite the text starts past the icon and its gap (12 + 28 + 8 = 48). Without
            // one it starts at the icon's edge.
            float textLeft = _icon != null && _icon.sprite != null ? IconLeft + IconSize + IconGap : IconLeft;
            RectTransform titleRt = _title.rectTransform;
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0f, 1f);
            titleRt.anchoredPosition = new Vector2(textLeft, -TitleTop);
            // With stretched anchors, a negative width shrinks the text by textLeft plus 44. This
            // leaves the right strip for the 28-wide close button placed 12 from the edge.
            titleRt.sizeDelta = new Vector2(-(textLeft + TitleRightPad), TitleHeight);
            _title.alignment = TextAlignmentOptions.MidlineLeft;
            _title.enableWordWrapping = false;
            _title.overflowMode = TextOverflowModes.Ellipsis;
            if (_hint != null)
            {
                RectTransform hintRt = _hint.rectTransform;
                hintRt.anchorMin = new Vector2(0f, 1f);
                hintRt.anchorMax = new Vector2(1f, 1f);
                hintRt.pivot = new Vector2(0f, 1f);
                hintRt.anchoredPosition = new Vector2(textLeft, -HintTop);
                hintRt.sizeDelta = new Vector2(-(textLeft + TitleRightPad), HintHeight);
                _hint.alignment = TextAlignmentOptions.MidlineLeft;
                _hint.enableWordWrapping = false;
                _hint.overflowMode = TextOverflowModes.Ellipsis;
            }
            if (_icon != null)
            {
                RectTransform icRt = _icon.rectTransform;
                icRt.anchorMin = new Vector2(0f, 1f);
                icRt.anchorMax = new Vector2(0f, 1f);
                icRt.pivot = new Vector2(0f, 1f);
                icRt.anchoredPosition = new Vector2(IconLeft, -TitleTop);
                icRt.sizeDelta = new Vector2(IconSize, IconSize);
            }
        }

        /// <summary>
        /// The target is the dragged position, or the centre before any drag, clamped to the
        /// parent. It is written only when it differs by more than 0.01 in either axis.
        /// </summary>
        private static void ApplyWindowPosition()
        {
            if (_windowRt == null) return;
            Vector2 target = ClampToScreen(_windowRt, _hasDragPos ? _dragPos : Vector2.zero);
            Vector2 current = _windowRt.anchoredPosition;
            if (Mathf.Abs(current.x - target.x) > 0.01f || Mathf.Abs(current.y - target.y) > 0.01f)
                _windowRt.anchoredPosition = target;
        }

        private static void ApplyPanelScale()
        {
            if (_windowRt == null) return;
            float s = PanelScale();
            if (!Mathf.Approximately(_windowRt.localScale.x, s))
                _windowRt.localScale = new Vector3(s, s, 1f);
        }

        /// <summary>
        /// The configured scale is clamped to 0.5–1.5. A missing config entry means 1.
        /// </summary>
        private static float PanelScale()
        {
            ConfigEntry<float> entry = CyveTixPlugin.ShardWindowPanelScale;
            return entry == null ? 1f : Mathf.Clamp(entry.Value, 0.5f, 1.5f);
        }

        /// <summary>
        /// The anchored position is measured from the parent's centre, so half of the leftover
        /// space bounds each axis. For example, a 1920×1080 parent with a 300×134 window gives maxX
        /// 810 and maxY 473, so (1000, 0) becomes (810, 0). A window wider than its parent gets a
        /// max of 0 and stays centred on that axis.
        /// </summary>
        private static Vector2 ClampToScreen(RectTransform rt, Vector2 pos)
        {
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null || parent.rect.width <= 0f || parent.rect.height <= 0f) return pos;
            float factor = CanvasScaleFactor(rt);
            Vector2 size = SizeInParentUnits(rt, factor);
            size.x *= Mathf.Max(0.01f, rt.localScale.x);
            size.y *= Mathf.Max(0.01f, rt.localScale.y);
            float maxX = Mathf.Max(0f, (parent.rect.width - size.x) * 0.5f);
            float maxY = Mathf.Max(0f, (parent.rect.height - size.y) * 0.5f);
            pos.x = Mathf.Clamp(pos.x, -maxX, maxX);
            pos.y = Mathf.Clamp(pos.y, -maxY, maxY);
            return pos;
        }

        /// <summary>
        /// Projects the window's bottom-left and top-right corners to the screen and divides by the
        /// canvas pixels-per-unit factor. This turns on-screen size back into parent units.
        /// </summary>
        private static Vector2 SizeInParentUnits(RectTransform rt, float factor)
        {
            try
            {
                rt.GetWorldCorners(_parentCorners);
                Canvas canvas = rt.GetComponentInParent<Canvas>();
                Camera cam = CanvasCamera(canvas);
                Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, _parentCorners[0]);
                Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, _parentCorners[2]);
                float width = Mathf.Abs(b.x - a.x) / Mathf.Max(0.01f, factor);
                float height = Mathf.Abs(b.y - a.y) / Mathf.Max(0.01f, factor);
                // A measurement of 1 unit or less is treated as failed, and the rect size is used
                // instead. The corners already hold the window's own scale, which ClampToScreen
                // applies, so it is taken out here.
                if (width > 1f && height > 1f)
                    return new Vector2(width / Mathf.Max(0.01f, rt.localScale.x), height / Mathf.Max(0.01f, rt.localScale.y));
            }
            catch (Exception) { }
            return new Vector2(rt.rect.width, rt.rect.height);
        }

        /// <summary>
        /// Returns null for overlay canvases, which is what RectTransformUtility expects for them.
        /// Other modes use the canvas camera or the root canvas's camera.
        /// </summary>
        private static Camera CanvasCamera(Canvas canvas)
        {
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            if (canvas.worldCamera != null) return canvas.worldCamera;
            return canvas.rootCanvas == null ? null : canvas.rootCanvas.worldCamera;
        }

        /// <summary>
        /// Screen pixels per parent unit, measured across the parent's projected width. For
        /// example, a parent 1920 units wide drawn 960 pixels wide gives 0.5. A degenerate width
        /// gives 1, and the result is never below 0.01.
        /// </summary>
        private static float CanvasScaleFactor(RectTransform rt)
        {
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null || parent.rect.width <= 0f) return 1f;
            parent.GetWorldCorners(_parentCorners);
            Canvas parentCanvas = parent.GetComponentInParent<Canvas>();
            Camera cam = CanvasCamera(parentCanvas);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, _parentCorners[0]);
            float widthPx = Mathf.Abs(RectTransformUtility.WorldToScreenPoint(cam, _parentCorners[2]).x - a.x);
            if (widthPx <= 0f) return 1f;
            return Mathf.Max(0.01f, widthPx / parent.rect.width);
        }

        /// <summary>
        /// Hides the panel's background, title and selection frame. It disables the Image on the
        /// root and on each grid, then adds border frames to every slot cell so the empty sockets
        /// stay visible on the window's fill.
        /// </summary>
        private static void HideVanillaChrome(RectTransform root)
        {
            SetChildActive(root, "Bkg", false);
            SetChildActive(root, "Title", false);
            SetChildActive(root, "selected_frame", false);
            Image image = root.GetComponent<Image>();
            if (image != null) image.enabled = false;
            InventoryGrid[] grids = root.GetComponentsInChildren<InventoryGrid>(true);
            for (int i = 0; i < grids.Length; i++)
            {
                Image gridImage = grids[i].GetComponent<Image>();
                if (gridImage != null) gridImage.enabled = false;
                FrameSlotCells(grids[i]);
            }
        }

        /// <summary>
        /// Reads InventoryGrid's private element list. Each cell gets at most one border, because
        /// an existing child with the border's name is skipped, so repeated Dock calls never stack
        /// frames. The border extends 2 units beyond the cell on every side and ignores raycasts,
        /// so it does not block drops.
        /// </summary>
        private static void FrameSlotCells(InventoryGrid grid)
        {
            System.Collections.IList elements = AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid)
                as System.Collections.IList;
            if (elements == null) return;
            for (int i = 0; i < elements.Count; i++)
            {
                RectTransform touch = ElementRect(elements[i]);
                if (touch == null || touch.Find("CyveTix_SlotBorder") != null) continue;
                GameObject borderGo = new GameObject("CyveTix_SlotBorder", typeof(RectTransform), typeof(Image));
                borderGo.transform.SetParent(touch, false);
                borderGo.transform.SetAsLastSibling();
                RectTransform drt = (RectTransform)borderGo.transform;
                drt.anchorMin = Vector2.zero;
                drt.anchorMax = Vector2.one;
                drt.offsetMin = new Vector2(-2f, -2f);
                drt.offsetMax = new Vector2(2f, 2f);
                Image b = borderGo.GetComponent<Image>();
                b.sprite = SlotFrameSprite();
                b.type = Image.Type.Sliced;
                b.fillCenter = false;
                b.color = new Color(0.62f, 0.48f, 0.28f, 1f);
                b.raycastTarget = false;
            }
        }

        /// <summary>
        /// Built once and cached. It is an 8×8 point-filtered texture with a 2-pixel opaque white
        /// edge and a clear centre. The 2-pixel slice border keeps the edge 2 pixels thick at any
        /// size, and Image.color tints it.
        /// </summary>
        private static Sprite SlotFrameSprite()
        {
            if (_slotFrame != null) return _slotFrame;
            Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color border = Color.white;
            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    bool edge = x < 2 || y < 2 || x >= 6 || y >= 6;
                    tex.SetPixel(x, y, edge ? border : clear);
                }
            tex.Apply();
            _slotFrame = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(2f, 2f, 2f, 2f));
            return _slotFrame;
        }

        /// <summary>
        /// Re-enables the background, the title, and the Images on the root and grids before the
        /// root is returned to its own parent.
        /// </summary>
        private static void ShowVanillaChrome(RectTransform root)
        {
            SetChildActive(root, "Bkg", true);
            SetChildActive(root, "Title", true);
            Image image = root.GetComponent<Image>();
            if (image != null) image.enabled = true;
            InventoryGrid[] grids = root.GetComponentsInChildren<InventoryGrid>(true);
            for (int i = 0; i < grids.Length; i++)
            {
                Image gridImage = grids[i].GetComponent<Image>();
                if (gridImage != null) gridImage.enabled = true;
            }
        }

        /// <summary>
        /// Looks up a direct child by name and changes it only when its active state differs. A
        /// missing child is ignored.
        /// </summary>
        private static void SetChildActive(Transform root, string name, bool active)
        {
            Transform child = root.Find(name);
            if (child != null && child.gameObject.activeSelf != active) child.gameObject.SetActive(active);
        }

        /// <summary>
        /// Fetches the panel again instead of keeping a reference. It moves the root back only if
        /// the root still sits under the host. The saved parent is cleared on every path, so the
        /// next Dock records it fresh.
        /// </summary>
        private static void RestoreParent()
        {
            object panel = CurrentPanel();
            if (panel == null || _panelRoot == null || _storedParent == null) { _storedParent = null; return; }
            RectTransform root = _panelRoot.GetValue(panel) as RectTransform;
            if (root != null && root.parent == _host)
            {
                ShowVanillaChrome(root);
                root.SetParent(_storedParent, false);
            }
            _storedParent = null;
        }

        /// <summary>
        /// Tries the overlay's HasSockets(ItemData) first. If that is missing or returns false, it
        /// asks the item's magic data. Any exception counts as no sockets.
        /// </summary>
        private static bool ItemHasSockets(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            try
            {
                if (_hasSockets != null && (bool)_hasSockets.Invoke(null, new object[] { item })) return true;
                if (_getMagic != null && _magicHasSockets != null)
                {
                    object mi = _getMagic.Invoke(null, new object[] { item });
                    if (mi != null) return (bool)_magicHasSockets.Invoke(mi, null);
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Without the plugin's check, or if that check throws, container items count as blocked
        /// and player items do not.
        /// </summary>
        private static bool ItemBlocked(ItemDrop.ItemData item, bool container)
        {
            if (_blocked == null) return container;
            try { return (bool)_blocked.Invoke(null, new object[] { item, container }); }
            catch (Exception) { return container; }
        }

        /// <summary>
        /// Tries sources in order. First the other UI mod's cursor item, then the cached entered
        /// slot if its inventory still holds it, then InventoryGui's hovered field (only when
        /// socketed), and finally a grid scan like ResolveLiveHover. container is true whenever the
        /// item is not in the player's inventory.
        /// </summary>
        private static ItemDrop.ItemData ResolveItem(out bool container)
        {
            container = false;
            InventoryGui inv = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (inv == null || player == null) return null;
            Inventory playerInv = player.GetInventory();
            ItemDrop.ItemData live = TalmeVikCursorItem();
            if (live != null)
            {
                container = playerInv != null && !playerInv.ContainsItem(live);
                return live;
            }
            // A null cached inventory skips the membership test and accepts the cached item.
            if (_cachedHover != null && (_cachedInv == null || _cachedInv.ContainsItem(_cachedHover)))
            {
                container = playerInv != null && _cachedInv != null && _cachedInv != playerInv;
                return _cachedHover;
            }
            if (_guiHover != null)
            {
                ItemDrop.ItemData hovered = _guiHover.GetValue(inv) as ItemDrop.ItemData;
                if (hovered != null && ItemHasSockets(hovered))
                {
                    container = playerInv != null && !playerInv.ContainsItem(hovered);
                    return hovered;
                }
            }
            foreach (InventoryGrid grid in inv.GetComponentsInChildren<InventoryGrid>(true))
            {
                if (grid == null || !grid.gameObject.activeInHierarchy) continue;
                if (_isSlotGrid != null)
                {
                    try { if ((bool)_isSlotGrid.Invoke(null, new object[] { grid })) continue; }
                    catch (Exception) { }
                }
                ItemDrop.ItemData hovered;
                if (!TryHover(grid, out hovered)) continue;
                Inventory gridInv = grid.GetInventory();
                container = playerInv != null && gridInv != playerInv;
                return hovered;
            }
            return null;
        }

        /// <summary>
        /// Calls GatherAtCursor first so the static press item reflects the current cursor, then
        /// reads it. Any failure yields null.
        /// </summary>
        private static ItemDrop.ItemData TalmeVikCursorItem()
        {
            try
            {
                if (_gatherCursor != null) _gatherCursor.Invoke(null, null);
                if (_talmeVikPressItem != null) return _talmeVikPressItem.GetValue(null) as ItemDrop.ItemData;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// First asks the grid for its hovered element. If that gives no valid item, it hit-tests
        /// each element's rect against the mouse. An item counts only when the grid's inventory
        /// still contains it, which filters out stale slot contents.
        /// </summary>
        private static bool TryHover(InventoryGrid grid, out ItemDrop.ItemData item)
        {
            item = null;
            Inventory inv = grid.GetInventory();
            if (inv == null) return false;
            MethodInfo hoveredElement = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
            object hovered = hoveredElement == null ? null : hoveredElement.Invoke(grid, null);
            if (hovered != null)
            {
                Vector2i pos = ElementPos(hovered);
                item = grid.GetItem(pos);
                if (item != null && inv.ContainsItem(item)) return true;
            }
            System.Collections.IList elements = AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid) as System.Collections.IList;
            if (elements == null) return false;
            Vector2 mouse = Input.mousePosition;
            for (int i = 0; i < elements.Count; i++)
            {
                object element = elements[i];
                if (element == null) continue;
                RectTransform rt = ElementRect(element);
                if (rt == null) continue;
                Canvas canvas = rt.GetComponentInParent<Canvas>();
                Camera cam = null;
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    cam = canvas.worldCamera != null ? canvas.worldCamera : canvas.rootCanvas.worldCamera;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rt, mouse, cam)) continue;
                Vector2i pos = ElementPos(element);
                item = grid.GetItem(pos);
                if (item != null && inv.ContainsItem(item)) return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers the element's m_button transform, then its m_touchRect, then the element itself
        /// when it is a Component. A null result makes callers skip the element.
        /// </summary>
        private static RectTransform ElementRect(object element)
        {
            Type t = element.GetType();
            Component touch = AccessTools.Field(t, "m_button")?.GetValue(element) as Component;
            if (touch != null) return touch.transform as RectTransform;
            RectTransform rect = AccessTools.Field(t, "m_touchRect")?.GetValue(element) as RectTransform;
            if ((object)rect == null) rect = (element as Component)?.transform as RectTransform;
            return rect;
        }

        /// <summary>
        /// Reads the Position property or the m_pos field, whichever holds a Vector2i. Otherwise it
        /// returns (0,0), which points TryHover at the top-left slot.
        /// </summary>
        private static Vector2i ElementPos(object element)
        {
            PropertyInfo prop = AccessTools.Property(element.GetType(), "Position");
            if (prop != null)
            {
                object v = prop.GetValue(element, null);
                if (v is Vector2i) return (Vector2i)v;
            }
            FieldInfo posField = AccessTools.Field(element.GetType(), "m_pos");
            if (posField != null)
            {
                object v = posField.GetValue(element);
                if (v is Vector2i) return (Vector2i)v;
            }
            return new Vector2i();
        }

        /// <summary>
        /// Uses the plugin's display name when it is non-empty, or else the item's shared name. The
        /// name is localized, and the rarity is appended after a dot separator when present. The
        /// layout runs before measuring, because MeasureTextWidth depends on whether an icon sprite
        /// was set.
        /// </summary>
        private static void PaintTitle(ItemDrop.ItemData item)
        {
            string name = item.m_shared.m_name;
            string rarity = "";
            try
            {
                if (_displayName != null)
                {
                    string resolved = _displayName.Invoke(null, new object[] { item }) as string;
                    if (!string.IsNullOrEmpty(resolved)) name = resolved;
                }
                if (_getRarity != null)
                {
                    object raw = _getRarity.Invoke(null, new object[] { item });
                    if (raw != null) rarity = raw.ToString();
                }
            }
            catch (Exception) { }
            if (Localization.instance != null) name = Localization.instance.Localize(name);
            if (_title != null) _title.text = string.IsNullOrEmpty(rarity) ? name : name + "  ·  " + rarity;
            if (_icon != null)
            {
                Sprite sprite = null;
                try { sprite = item.GetIcon(); } catch (Exception) { }
                _icon.sprite = sprite;
                _icon.enabled = sprite != null;
            }
            LayoutTitleBar();
            if (_hint != null) _hint.text = "Drag shard stones or runes into empty sockets.";
            _textWidth = MeasureTextWidth();
        }

        /// <summary>
        /// The result is the left inset plus the wider of the two texts plus the right pad. For
        /// example, with an icon, a title of 200 and a hint of 250 give 48 + 250 + 44 = 342. Two
        /// empty texts give 0, so the text puts no bound on FitPanel's width.
        /// </summary>
        private static float MeasureTextWidth()
        {
            float titleW = PreferredWidth(_title);
            float hintW = PreferredWidth(_hint);
            float left = _icon != null && _icon.sprite != null ? IconLeft + IconSize + IconGap : IconLeft;
            float textW = Mathf.Max(titleW, hintW);
            if (textW <= 0f) return 0f;
            return left + textW + TitleRightPad;
        }

        /// <summary>
        /// Forces a mesh update so preferredWidth reflects the new text. When it is outside 0–4000,
        /// the width is estimated as length × font size × 0.62, capped at 3600. For example, 20
        /// characters at size 18 give 223.2.
        /// </summary>
        private static float PreferredWidth(TextMeshProUGUI text)
        {
            if (text == null || string.IsNullOrEmpty(text.text)) return 0f;
            try
            {
                text.ForceMeshUpdate();
                float w = text.preferredWidth;
                if (w > 0f && w < 4000f) return w;
            }
            catch (Exception) { }
            return Mathf.Min(3600f, text.text.Length * text.fontSize * 0.62f);
        }

        /// <summary>
        /// Searches the whole InventoryGui hierarchy, including inactive objects, for ButtonName.
        /// When it finds it, it destroys it and stops searching. If it does not find it but an
        /// object named "tabs" exists, it marks the search done without destroying anything.
        /// </summary>
        private static void RemoveSocketsButton()
        {
            if (_socketsButtonRemoved) return;
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return;
            Transform existing = null;
            bool tabsFound = false;
            Transform[] all = inv.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == ButtonName) existing = all[i];
                if (all[i].name == "tabs") tabsFound = true;
            }
            if (existing != null)
            {
                UnityEngine.Object.Destroy(existing.gameObject);
                _socketsButtonRemoved = true;
                return;
            }
            if (tabsFound) _socketsButtonRemoved = true;
        }

        /// <summary>
        /// Creates the window only once. The root has its own sorted canvas and raycaster, and its
        /// tinted plate acts as the border. An inner fill is inset 1 unit and made the first
        /// sibling so it draws behind. The labels, icon, close button and drag handler come next.
        /// The host is added last so the docked panel draws above all of them. The window starts
        /// inactive, and Host shows it.
        /// </summary>
        private static void EnsureWindow()
        {
            if (_window != null) return;
            Transform parent = BestParent() ?? InventoryGui.instance.transform;
            GameObject win = new GameObject(WindowName, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(Image));
            win.transform.SetParent(parent, false);
            ApplyFrontCanvas(win.GetComponent<Canvas>());
            RectTransform rt = (RectTransform)win.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(MinPanelWidth, 128f);
            _windowRt = rt;
            Image back = win.GetComponent<Image>();
            back.sprite = CharacterExtras.Plate();
            back.color = new Color(0.62f, 0.48f, 0.28f, 1f);
            back.raycastTarget = true;
            _window = win;
            GameObject fillGo = new GameObject("fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(rt, false);
            fillGo.transform.SetAsFirstSibling();
            RectTransform frt = (RectTransform)fillGo.transform;
            frt.anchorMin = Vector2.zero;
            frt.anchorMax = Vector2.one;
            frt.offsetMin = new Vector2(1f, 1f);
            frt.offsetMax = new Vector2(-1f, -1f);
            _panelFill = fillGo.GetComponent<Image>();
            _panelFill.sprite = CharacterExtras.Plate();
            _panelFill.color = new Color(0.08f, 0.07f, 0.05f, 0.96f);
            _panelFill.raycastTarget = true;
            _title = AddLabel(rt, "Shard sockets", 18f, new Vector2(0f, -8f), FontStyles.Bold);
            _hint = AddLabel(rt, "", 13f, new Vector2(0f, -40f), FontStyles.Normal);
            _hint.color = new Color(0.78f, 0.72f, 0.6f);
            _icon = AddIcon(rt);
            AddClose(rt);
            win.AddComponent<ShardWindowDrag>();
            GameObject hostGo = new GameObject(HostName, typeof(RectTransform));
            hostGo.transform.SetParent(rt, false);
            _host = (RectTransform)hostGo.transform;
            _host.anchorMin = Vector2.zero;
            _host.anchorMax = Vector2.one;
            _host.offsetMin = Vector2.zero;
            _host.offsetMax = Vector2.zero;
            win.SetActive(false);
        }

        /// <summary>
        /// Prefers a static HUD root exposed by another UI mod. After that it uses the inventory's
        /// nearest canvas, and then the inventory itself. It is null only when no inventory exists.
        /// </summary>
        private static Transform BestParent()
        {
            FieldInfo hudRoot = AccessTools.Field(AccessTools.TypeByName("SeneaLUI.Hud.HudRoot"), "Root");
            Transform hud = hudRoot != null ? hudRoot.GetValue(null) as Transform : null;
            if (hud != null) return hud;
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return null;
            Canvas canvas = inv.GetComponentInParent<Canvas>();
            return canvas != null ? canvas.transform : inv.transform;
        }

        /// <summary>
        /// Copies the render mode, camera and pixel-perfect setting from the nearest ancestor
        /// canvas, so the window renders in the same space. Override sorting then lets its own
        /// order apply.
        /// </summary>
        private static void ApplyFrontCanvas(Canvas canvas)
        {
            if (canvas == null) return;
            Canvas inherit = null;
            Transform parent = canvas.transform.parent;
            if (parent != null) inherit = parent.GetComponentInParent<Canvas>();
            if (inherit != null)
            {
                canvas.renderMode = inherit.renderMode;
                canvas.worldCamera = inherit.worldCamera;
                canvas.pixelPerfect = inherit.pixelPerfect;
            }
            canvas.overrideSorting = true;
            canvas.sortingOrder = FrontSortOrder(inherit);
        }

        /// <summary>
        /// Sits 20 above the inherited canvas when that is higher than FrontSort, but always below
        /// DragSort. For example, an inherited 100 gives 27000, 27500 gives 27520, and 27990 gives
        /// 28010, which is cut to 27950.
        /// </summary>
        private static int FrontSortOrder(Canvas inherit)
        {
            int order = FrontSort;
            if (inherit != null && inherit.sortingOrder + 20 > order && inherit.sortingOrder < DragSort)
                order = inherit.sortingOrder + 20;
            if (order >= DragSort) order = DragSort - 50;
            return order;
        }

        /// <summary>
        /// Raises the other UI mod's selection layer and InventoryGui's m_dragGo to DragSort, so a
        /// dragged item draws over the window.
        /// </summary>
        private static void LiftDragIcons()
        {
            FieldInfo layerField = AccessTools.Field(AccessTools.TypeByName("SeneaLUI.Inv.Selection"), "_layer");
            Component layer = layerField != null ? layerField.GetValue(null) as Component : null;
            RaiseCanvas(layer != null ? layer.gameObject : null, DragSort, false);
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return;
            FieldInfo dragField = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
            RaiseCanvas(dragField != null ? dragField.GetValue(inv) as GameObject : null, DragSort, false);
        }

        /// <summary>
        /// Adds a canvas when none exists, copying the render settings of the nearest parent
        /// canvas. The order is only ever raised, never lowered, so a layer already above DragSort
        /// keeps its own order.
        /// </summary>
        private static void RaiseCanvas(GameObject go, int order, bool addRaycaster)
        {
            if (go == null) return;
            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = go.AddComponent<Canvas>();
                Canvas parent = go.GetComponentInParent<Canvas>();
                if (parent != null && parent != canvas)
                {
                    canvas.renderMode = parent.renderMode;
                    canvas.worldCamera = parent.worldCamera;
                    canvas.pixelPerfect = parent.pixelPerfect;
                }
            }
            canvas.overrideSorting = true;
            if (canvas.sortingOrder < order) canvas.sortingOrder = order;
            if (addRaycaster && go.GetComponent<GraphicRaycaster>() == null) go.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// Reparents the window when BestParent changes, for example when a HUD root appears later.
        /// It also moves the window to the last sibling and re-applies the sort order each time.
        /// </summary>
        private static void BringToFront()
        {
            if (_window == null) return;
            Transform parent = BestParent();
            if (parent != null && _window.transform.parent != parent) _window.transform.SetParent(parent, false);
            _window.transform.SetAsLastSibling();
            ApplyFrontCanvas(_window.GetComponent<Canvas>());
            LiftDragIcons();
        }

        private static Image AddIcon(RectTransform parent)
        {
            GameObject go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.sprite = null;
            img.preserveAspect = true;
            img.enabled = false;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// A 28-unit square placed 12 units in from the top-right corner. A click goes through
        /// CanClose like the back key does.
        /// </summary>
        private static void AddClose(RectTransform window)
        {
            GameObject go = new GameObject("close", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(window, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-12f, -12f);
            rt.sizeDelta = new Vector2(IconSize, IconSize);
            go.GetComponent<Image>().color = new Color(0.28f, 0.14f, 0.1f, 1f);
            TextMeshProUGUI x = AddLabel(rt, "X", 16f, Vector2.zero, FontStyles.Bold);
            x.rectTransform.anchorMin = Vector2.zero;
            x.rectTransform.anchorMax = Vector2.one;
            x.rectTransform.offsetMin = Vector2.zero;
            x.rectTransform.offsetMax = Vector2.zero;
            go.GetComponent<Button>().onClick.AddListener(delegate()
            {
                if (CanClose()) CloseWindow(true);
            });
        }

        /// <summary>
        /// Top-stretched with a 28-unit margin each side and a height of font size plus 10. It
        /// ignores raycasts so it never blocks drags, and TmpFont supplies the font.
        /// </summary>
        private static TextMeshProUGUI AddLabel(RectTransform parent, string text, float size, Vector2 pos, FontStyles style)
        {
            GameObject go = new GameObject("label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(-56f, size + 10f);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.fontStyle = style;
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(0.93f, 0.84f, 0.62f);
            label.raycastTarget = false;
            TmpFont.Apply(label);
            return label;
        }

        /// <summary>
        /// Starts a drag only for a left press that lands in the top TitleBand strip. It moves the
        /// window by the pointer delta converted to anchored units, then clamps it and stores it in
        /// _dragPos so later fits keep that position.
        /// </summary>
        public sealed class ShardWindowDrag : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
        {
            private bool _dragging;

            public void OnPointerDown(PointerEventData eventData)
            {
                if (EpicLootShardWindow._windowRt == null || eventData.button != PointerEventData.InputButton.Left)
                {
                    _dragging = false;
                    return;
                }
                RectTransform rt = EpicLootShardWindow._windowRt;
                Canvas canvas = rt.GetComponentInParent<Canvas>();
                // Uses the root canvas's camera, which is null for overlay canvases.
                Camera cam = canvas != null && canvas.rootCanvas != null ? canvas.rootCanvas.worldCamera : null;
                Vector2 local;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, cam, out local))
                {
                    _dragging = false;
                    return;
                }
                // The pivot is centred, so yMax is the top edge. A press within 54 units of it
                // starts the drag, while presses lower down fall through to the sockets.
                _dragging = local.y > rt.rect.yMax - EpicLootShardWindow.TitleBand;
            }

            public void OnDrag(PointerEventData eventData)
            {
                if (!_dragging || EpicLootShardWindow._windowRt == null || eventData.button != PointerEventData.InputButton.Left) return;
                // The pointer delta is in screen pixels. Dividing by pixels per parent unit turns
                // it into anchored units, so at a factor of 0.5 a 10-pixel move shifts the window
                // 20 units.
                float factor = EpicLootShardWindow.CanvasScaleFactor(EpicLootShardWindow._windowRt);
                Vector2 p = EpicLootShardWindow._windowRt.anchoredPosition + eventData.delta / factor;
                EpicLootShardWindow._dragPos = EpicLootShardWindow.ClampToScreen(EpicLootShardWindow._windowRt, p);
                EpicLootShardWindow._hasDragPos = true;
                EpicLootShardWindow._windowRt.anchoredPosition = EpicLootShardWindow._dragPos;
            }

            public void OnPointerUp(PointerEventData eventData)
            {
                _dragging = false;
            }
        }
    }
}
