/*
 * Runs the mod under BepInEx. Awake turns every setting into a static ConfigEntry field that the
 * feature classes read directly. It then hands one shared Harmony instance to each feature's
 * Apply, and Update calls each feature's Tick once per frame. These static fields are the shared
 * state, so binding has to finish before any patch or Tick can read them. The layout for the
 * plug-in named by EpicLootGuid is reapplied each frame only while that plug-in is loaded, and
 * OnDestroy asks it to restore the UI root.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveTix
{
    // The plug-in's start. BepInEx creates it; Awake binds every setting, prunes the .cfg of
    // entries no setting owns, then applies each feature's patches; Update ticks the features.
    [BepInPlugin(GUID, "CyveTix", Version)]
    [BepInDependency(UiModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(EpicLootGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("M2Valheim.SkillsReworked", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("M2Valheim.TalentTree", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("PassivePowers", BepInDependency.DependencyFlags.SoftDependency)]
    public class CyveTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plug-in id and as the Harmony id, so every patch this mod
        /// applies is registered under it.
        /// </summary>
        public const string GUID = "pelsavex.CyveTix";
        /// <summary>
        /// Passed to BepInPlugin and written into the start-up log line in Awake.
        /// </summary>
        public const string Version = "1.5.81";
        public const string UiModGuid = "TalmeVik.UI";
        /// <summary>
        /// Looked up in Chainloader.PluginInfos every frame; that dictionary is keyed by plug-in
        /// GUID, so this must match the other plug-in's GUID exactly.
        /// </summary>
        public const string EpicLootGuid = "randyknapp.mods.epicloot";

        // Which XP display may draw. The hotbar card is the only one.
        public enum XpBarOwner
        {
            Hotbar,
        }

        /// <summary>
        /// Every entry below stays null until Awake runs BindSettings; feature classes read these
        /// fields statically, so anything touching them earlier sees null, which only
        /// ChatSettingsOn guards against.
        /// </summary>
        public static ConfigEntry<bool> ChatSettings;
        public static ConfigEntry<float> ChatBackgroundOpacity;
        public static ConfigEntry<bool> ChatFontSettingOn;
        public static ConfigEntry<string> ChatFontAsset;
        public static ConfigEntry<float> ChatFontSize;
        public static ConfigEntry<bool> DefaultToShout;
        public static ConfigEntry<bool> RememberLastUsed;
        public static ConfigEntry<bool> AllChatShout;
        public static ConfigEntry<bool> ShoutKeepsCapitalization;
        public static ConfigEntry<bool> HideShoutOverHead;
        public static ConfigEntry<bool> ShoutWhite;
        public static ConfigEntry<string> ShoutColorHex;
        public static ConfigEntry<bool> SayLightGrey;
        public static ConfigEntry<string> SayColorHex;
        public static ConfigEntry<bool> ChatWindowRecommendedLayout;
        public static ConfigEntry<float> ChatWindowPosX;
        public static ConfigEntry<float> ChatWindowPosY;
        public static ConfigEntry<float> ChatWindowWidth;
        public static ConfigEntry<float> ChatWindowHeight;
        public static ConfigEntry<bool> HideChat;
        public static ConfigEntry<bool> ChatAutoScrollOnNewMessage;

        public static ConfigEntry<bool> CenterMessageToNotices;
        public static ConfigEntry<float> CompassTop;
        public static ConfigEntry<bool> DeathPinOnCompass;
        public static ConfigEntry<float> HealthBarMaxHeight;
        public static ConfigEntry<int> BossBarMaxVisible;
        public static ConfigEntry<bool> BossBarShowHiddenCount;
        public static ConfigEntry<bool> ShowShipHealth;
        public static ConfigEntry<bool> ShowShipHealthNumbers;
        public static ConfigEntry<bool> ShowPieceHealth;
        public static ConfigEntry<bool> ShowPieceHealthPercent;
        public static ConfigEntry<float> ShowPieceHealthSize;
        public static ConfigEntry<float> ShowPieceHealthPercentSize;
        public static ConfigEntry<bool> PotionCooldowns;
        public static ConfigEntry<float> PotionCooldownDimOpacity;
        public static ConfigEntry<bool> ShowKillXp;

        public static ConfigEntry<bool> ShowSlotXpBar;
        public static ConfigEntry<float> ShowSlotXpBarScale;
        public static ConfigEntry<float> ShowSlotXpBarOpacity;
        public static ConfigEntry<float> ShowSlotXpBarTrackOpacity;
        public static ConfigEntry<bool> ShowSlotXpBarBorder;
        public static ConfigEntry<float> ShowSlotXpBarBorderWidth;
        public static ConfigEntry<float> ShowSlotXpBarBorderOpacity;
        public static ConfigEntry<bool> ShowSlotXpBarWhiteNumbers;
        public static ConfigEntry<XpBarAnchor> ShowSlotXpBarAnchor;
        public static ConfigEntry<float> ShowSlotXpBarPaddingX;
        public static ConfigEntry<float> ShowSlotXpBarPaddingY;
        public static ConfigEntry<bool> ShowSlotXpBarCompact;
        public static ConfigEntry<float> ShowSlotXpBarCompactBarWidth;
        public static ConfigEntry<float> ShowSlotXpBarCompactBottomPad;

        public static ConfigEntry<bool> WishboneInKeySlot;

        public static ConfigEntry<ItemTipLeftOverflow> ItemTipOverflow;
        public static ConfigEntry<bool> ShowTooltipItemIcon;

        public static ConfigEntry<bool> StatsTab;
        public static ConfigEntry<KeyboardShortcut> StatsHotkey;
        public static ConfigEntry<bool> StatsPortrait;
        public static ConfigEntry<bool> StatsGuardianPowers;

        public static ConfigEntry<bool> ShardSocketWindow;
        public static ConfigEntry<KeyboardShortcut> ShardSocketHotkey;
        public static ConfigEntry<bool> ShardWindowRequireConfirmClose;
        public static ConfigEntry<float> ShardWindowPanelScale;
        public static ConfigEntry<float> EpicLootAbilitiesOffsetX;
        public static ConfigEntry<float> EpicLootAbilitiesOffsetY;

        public static ConfigEntry<bool> ShowRebirthCost;
        public static ConfigEntry<bool> ShowRebirthCostInDialog;

        /// <summary>
        /// The one Harmony instance, created in Awake after the settings exist and passed to every
        /// feature's Apply.
        /// </summary>
        private Harmony _harmony;

        // Our own chat master switch; the chat features check it before their own settings.
        public static bool ChatSettingsOn() => ChatSettings == null || ChatSettings.Value;

        /// <summary>
        /// Hotbar is the enum's only named value, so this gives true for every named owner; only an
        /// integer cast to XpBarOwner could give false.
        /// </summary>
        public static bool XpBarOwned(XpBarOwner owner) => owner == XpBarOwner.Hotbar;

        /// <summary>
        /// Binding comes first because the pruning step can only tell owned .cfg lines from unowned
        /// ones once every setting is bound, and patches applied before binding could read null
        /// entries.
        /// </summary>
        private void Awake()
        {
            BindSettings();
            ConfigHousekeeping.PruneLegacyEntries(Config, Logger);
            _harmony = new Harmony(GUID);
            BossBarCap.Apply(_harmony);
            HealthBarCap.Apply(_harmony);
            CompassPin.Apply(_harmony);
            DeathPinCompass.Apply(_harmony);
            PieceHealthLabel.Apply(_harmony);
            CenterMessageRoute.Apply(_harmony);
            ChatPrefix.Apply(_harmony);
            ChatShoutText.Apply(_harmony);
            ChatWindowLayout.Apply(_harmony);
            BackpackMeshToggle.Apply(_harmony);
            QuiverMeshToggle.Apply(_harmony);
            WishboneKeySlot.Apply(_harmony);
            CraftToolCategory.Apply(_harmony);
            TipColumnOverflow.Apply(_harmony);
            TipItemIcon.Apply(_harmony);
            TalmeVikRebirthCostHint.Apply(_harmony);
            RebirthNotice.Apply(_harmony);
            KillXpNotice.Apply(_harmony);
            EpicLootShardWindow.Apply(_harmony);
            StatsWindow.Apply(_harmony);
            Logger.LogInfo("CyveTix " + Version + " started.");
        }

        /// <summary>
        /// Unity calls this once per frame, and every Tick is called unconditionally, so each
        /// feature must check its own setting and whether its UI exists inside Tick.
        /// </summary>
        private void Update()
        {
            ShipHealthMeter.Tick();
            ChatBackground.Tick();
            ChatFont.Tick();
            ChatPrefix.Tick();
            ChatWindowLayout.Tick();
            ActionSlotXpBar.Tick();
            PotionCooldown.Tick();
            BackpackMeshToggle.Tick();
            QuiverMeshToggle.Tick();
            WishboneKeySlot.Tick();
            KillXpNotice.Tick();
            EpicLootShardWindow.Tick();
            StatsWindow.Tick();
            // The dependency is soft, so its presence is checked here; the layout is applied again
            // on every frame rather than once, with HudLayout.UiRoot read fresh each time.
            if (Chainloader.PluginInfos.ContainsKey(EpicLootGuid))
                EpicLootAbilitiesLayout.Apply(HudLayout.UiRoot);
        }

        /// <summary>
        /// Restore is called whether or not the plug-in named by EpicLootGuid was ever loaded.
        /// </summary>
        private void OnDestroy()
        {
            EpicLootAbilitiesLayout.Restore(HudLayout.UiRoot);
        }

        /// <summary>
        /// Binds a float whose accepted range is min to max; BepInEx clamps out-of-range values, so
        /// an opacity of 1.5 typed into the .cfg reads back as 1.
        /// </summary>
        private ConfigEntry<float> Range(string section, string key, float value, float min, float max, string description) =>
            Config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));

        /// <summary>
        /// Each section and key string here is the name used in the .cfg file; renaming one leaves
        /// the user's stored value under the old name, so the setting falls back to its default and
        /// the old line counts as unowned when pruned.
        /// </summary>
        private void BindSettings()
        {
            const string chat = "Chat";
            ChatSettings = Config.Bind(chat, "ChatSettings", true, "Master switch for the chat settings below.");
            ChatBackgroundOpacity = Range(chat, "ChatBackgroundOpacity", 0.5f, 0f, 1f, "Opacity of the chat window's background.");
            ChatFontSettingOn = Config.Bind(chat, "ChatFontSettingOn", false, "Use the font and size below for the chat text.");
            ChatFontAsset = Config.Bind(chat, "ChatFontAsset", "", "TMP font asset for the chat text; empty keeps the current font.");
            // The bounds are ChatFont's own MinFontSize and MaxFontSize, so changing those
            // constants also changes what this setting accepts.
            ChatFontSize = Range(chat, "ChatFontSize", 16f, ChatFont.MinFontSize, ChatFont.MaxFontSize, "Chat text size.");
            DefaultToShout = Config.Bind(chat, "DefaultToShout", false, "Opening the chat input pre-fills /s.");
            RememberLastUsed = Config.Bind(chat, "RememberLastUsed", false, "Remember whether the last line was a shout or a normal line.");
            AllChatShout = Config.Bind(chat, "AllChatShout", false, "Send every plain line as a shout.");
            ShoutKeepsCapitalization = Config.Bind(chat, "ShoutKeepsCapitalization", true, "On: shouts are upper-cased as in the game. Off: shouts keep the typed case.");
            HideShoutOverHead = Config.Bind(chat, "HideShoutOverHead", false, "Do not show shouts as text over the speaker's head.");
            ShoutWhite = Config.Bind(chat, "ShoutWhite", false, "Colour shouts with ShoutColorHex.");
            ShoutColorHex = Config.Bind(chat, "ShoutColorHex", "#FFFFFF", "Shout colour: #rgb, #rrggbb or #rrggbbaa.");
            SayLightGrey = Config.Bind(chat, "SayLightGrey", false, "Colour normal lines with SayColorHex.");
            SayColorHex = Config.Bind(chat, "SayColorHex", "#D3D3D3", "Normal line colour: #rgb, #rrggbb or #rrggbbaa.");
            ChatWindowRecommendedLayout = Config.Bind(chat, "ChatWindowRecommendedLayout", false, "Use the recommended chat window offsets.");
            // These four offsets are bound without a range, so any float from the file is kept as
            // written, negative ones included.
            ChatWindowPosX = Config.Bind(chat, "ChatWindowPosX", 0f, "Chat window offset right from the skin's layout; all four 0 leaves the layout alone.");
            ChatWindowPosY = Config.Bind(chat, "ChatWindowPosY", 0f, "Chat window offset up.");
            ChatWindowWidth = Config.Bind(chat, "ChatWindowWidth", 0f, "Chat window width change.");
            ChatWindowHeight = Config.Bind(chat, "ChatWindowHeight", 0f, "Chat window height change; negative clips the log.");
            HideChat = Config.Bind(chat, "HideChat", false, "Hide the chat window.");
            ChatAutoScrollOnNewMessage = Config.Bind(chat, "ChatAutoScrollOnNewMessage", true, "Scroll to the newest line when a message arrives.");

            const string hud = "HUD";
            CenterMessageToNotices = Config.Bind(hud, "CenterMessageToNotices", false, "Centre messages with an icon go to the UI mod's notices.");
            CompassTop = Config.Bind(hud, "CompassTop", 40f, "Top of the compass strip, before the UI scale.");
            DeathPinOnCompass = Config.Bind(hud, "DeathPinOnCompass", false, "Show death pins on the compass.");
            HealthBarMaxHeight = Config.Bind(hud, "HealthBarMaxHeight", 0f, "Largest height of the vital bars; below 40 means no cap.");
            // An int range: a 0 in the file is clamped up to 1 and a 12 down to 8.
            BossBarMaxVisible = Config.Bind(hud, "BossBarMaxVisible", 1, new ConfigDescription("Most boss bars shown at once.", new AcceptableValueRange<int>(1, 8)));
            BossBarShowHiddenCount = Config.Bind(hud, "BossBarShowHiddenCount", false, "Show how many boss bars are hidden.");
            ShowShipHealth = Config.Bind(hud, "ShowShipHealth", false, "Show the hull health of the ship you steer.");
            ShowShipHealthNumbers = Config.Bind(hud, "ShowShipHealthNumbers", true, "Show the hull health as numbers.");
            ShowPieceHealth = Config.Bind(hud, "ShowPieceHealth", false, "Show the hovered build piece's health.");
            ShowPieceHealthPercent = Config.Bind(hud, "ShowPieceHealthPercent", false, "Show the hovered build piece's health in percent.");
            ShowPieceHealthSize = Range(hud, "ShowPieceHealthSize", 14f, 8f, 32f, "Text size of the piece health.");
            ShowPieceHealthPercentSize = Range(hud, "ShowPieceHealthPercentSize", 14f, 8f, 32f, "Text size of the piece health percent.");
            PotionCooldowns = Config.Bind(hud, "PotionCooldowns", true, "Show potion cooldowns on hotbar slots.");
            PotionCooldownDimOpacity = Range(hud, "PotionCooldownDimOpacity", 0.55f, 0f, 1f, "Opacity of the dim over a slot on cooldown.");
            ShowKillXp = Config.Bind(hud, "ShowKillXp", false, "Show the XP a kill gave.");

            const string xp = "XP Bar";
            ShowSlotXpBar = Config.Bind(xp, "ShowSlotXpBar", true, "Show the XP card.");
            ShowSlotXpBarScale = Range(xp, "ShowSlotXpBarScale", 1f, 0.5f, 3f, "Scale of the XP card.");
            ShowSlotXpBarOpacity = Range(xp, "ShowSlotXpBarOpacity", 0.75f, 0f, 1f, "Opacity of the card's plate.");
            ShowSlotXpBarTrackOpacity = Range(xp, "ShowSlotXpBarTrackOpacity", 0.25f, 0f, 1f, "Opacity of the bar's track.");
            ShowSlotXpBarBorder = Config.Bind(xp, "ShowSlotXpBarBorder", true, "Draw a hairline border round the card.");
            ShowSlotXpBarBorderWidth = Range(xp, "ShowSlotXpBarBorderWidth", 0.5f, 0.1f, 4f, "Border width.");
            ShowSlotXpBarBorderOpacity = Range(xp, "ShowSlotXpBarBorderOpacity", 0.15f, 0f, 1f, "Border opacity.");
            ShowSlotXpBarWhiteNumbers = Config.Bind(xp, "ShowSlotXpBarWhiteNumbers", true, "Draw the digits white.");
            // Stored by enum member name; a name that cannot be parsed leaves the default, because
            // BepInEx logs unreadable values and ignores them.
            ShowSlotXpBarAnchor = Config.Bind(xp, "ShowSlotXpBarAnchor", XpBarAnchor.RightOfSlots, "Where the card sits.");
            // The horizontal range is asymmetric, unlike the vertical one: -500 is clamped to
            // -400, while 1600 is the top for both.
            ShowSlotXpBarPaddingX = Range(xp, "ShowSlotXpBarPaddingX", 12f, -400f, 1600f, "Horizontal padding.");
            ShowSlotXpBarPaddingY = Range(xp, "ShowSlotXpBarPaddingY", 12f, -1600f, 1600f, "Vertical padding.");
            ShowSlotXpBarCompact = Config.Bind(xp, "ShowSlotXpBarCompact", false, "One-row layout.");
            ShowSlotXpBarCompactBarWidth = Range(xp, "ShowSlotXpBarCompactBarWidth", 70f, 30f, 400f, "Bar width in the one-row layout.");
            ShowSlotXpBarCompactBottomPad = Range(xp, "ShowSlotXpBarCompactBottomPad", 4f, 0f, 40f, "Bottom padding in the one-row layout.");

            const string inventory = "Inventory";
            WishboneInKeySlot = Config.Bind(inventory, "WishboneInKeySlot", false, "Keep the Wishbone in the key pouch instead of equipping it.");
            // These two entries are stored on the toggle classes rather than on this plug-in, so
            // they are read as BackpackMeshToggle.ShowBackpackMesh and
            // QuiverMeshToggle.ShowQuiverMesh, not as plug-in fields.
            BackpackMeshToggle.ShowBackpackMesh = Config.Bind(inventory, "ShowBackpackMesh", true, "Show the worn backpack.");
            QuiverMeshToggle.ShowQuiverMesh = Config.Bind(inventory, "ShowQuiverMesh", true, "Show the worn quiver.");

            const string tips = "Tooltips";
            ItemTipOverflow = Config.Bind(tips, "ItemTipOverflow", ItemTipLeftOverflow.SetThenMagic, "Which sections may join the left tooltip column.");
            ShowTooltipItemIcon = Config.Bind(tips, "ShowTooltipItemIcon", true, "Show the item's icon in its tooltip.");

            const string stats = "Stats";
            StatsTab = Config.Bind(stats, "StatsTab", false, "Add a Stats tab to the character window.");
            // Defaults to KeyboardShortcut.Empty, which has no main key, so the hotkey does
            // nothing until the user sets one.
            StatsHotkey = Config.Bind(stats, "StatsHotkey", KeyboardShortcut.Empty, "Toggles the stats window while the inventory is open.");
            StatsPortrait = Config.Bind(stats, "StatsPortrait", true, "Show a portrait in the stats header.");
            StatsGuardianPowers = Config.Bind(stats, "StatsGuardianPowers", true, "List guardian powers in the stats window.");

            const string epic = "Epic Loot";
            ShardSocketWindow = Config.Bind(epic, "ShardSocketWindow", false, "Open socketed items' shard sockets in a movable window.");
            // Unlike StatsHotkey, this one has a key bound by default, the E key.
            ShardSocketHotkey = Config.Bind(epic, "ShardSocketHotkey", new KeyboardShortcut(KeyCode.E), "Opens the shard socket window for the hovered item.");
            ShardWindowRequireConfirmClose = Config.Bind(epic, "ShardWindowRequireConfirmClose", false, "Ask before closing the shard window.");
            ShardWindowPanelScale = Range(epic, "ShardWindowPanelScale", 1f, 0.5f, 1.5f, "Scale of the socket panel in the window.");
            // Unbounded, like the chat window offsets; OffsetX starts at 10 and OffsetY at 0.
            EpicLootAbilitiesOffsetX = Config.Bind(epic, "EpicLootAbilitiesOffsetX", 10f, "Gap between the guardian power and the ability row.");
            EpicLootAbilitiesOffsetY = Config.Bind(epic, "EpicLootAbilitiesOffsetY", 0f, "Vertical offset of the ability row.");

            const string skills = "Skills";
            ShowRebirthCost = Config.Bind(skills, "ShowRebirthCost", true, "Show the rebirth cost beside the skills view's button.");
            ShowRebirthCostInDialog = Config.Bind(skills, "ShowRebirthCostInDialog", true, "Show the rebirth cost in the confirm dialog.");
            // Only ShowRebirthCost gets a change handler here; BepInEx raises SettingChanged when
            // the value is later set to something different, not for the value Bind read from the
            // file, so the handler sees only changes made after start-up.
            ShowRebirthCost.SettingChanged += (_, _) => TalmeVikRebirthCostHint.OnToggleChanged();
        }
    }
}
