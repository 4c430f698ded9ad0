// Stand-in for the Skills Reworked mod: each player's level, XP toward the next level and
// prestige rank, kept in memory; kill XP awarded when the local player lands the killing blow;
// rebirth and prestige with their costs and notifications; the skill panel's two confirm
// dialogs.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using SkillsReworked.Api;
using SkillsReworked.Bootstrap;
using SkillsReworked.Systems.Progression;
using TMPro;
using UnityEngine;

namespace SkillsReworked
{
    [BepInPlugin("M2Valheim.SkillsReworked", "Skills Reworked", "1.0.0")]
    public class SkillsReworkedPlugin : BaseUnityPlugin
    {
        private readonly HashSet<Character> _watched = new HashSet<Character>();

        private void Awake()
        {
            Localization.instance.AddWord("m2_sr_btn_rebirth", "Rebirth");
            Localization.instance.AddWord("m2_sr_btn_prestige", "Prestige");
            Localization.instance.AddWord("m2_sr_btn_reset", "Reset");
            UI.SkillPanel.SkillUiController._rebirthDialogRoot = Dialog("SR_RebirthDialog");
            UI.SkillPanel.SkillUiController._prestigeDialogRoot = Dialog("SR_PrestigeDialog");
        }

        private static GameObject Dialog(string name)
        {
            var root = new GameObject(name, typeof(RectTransform));
            var label = new GameObject("label", typeof(RectTransform));
            label.transform.SetParent(root.transform, false);
            label.AddComponent<TextMeshProUGUI>();
            root.SetActive(false);
            return root;
        }

        // Every character is watched for its death; the local player's killing blow earns XP.
        private void Update()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c.IsPlayer() || !_watched.Add(c)) continue;
                Character victim = c;
                victim.m_onDeath += () => Systems.Rewards.KillRewardFlow.OnKilled(victim);
            }
        }
    }
}

namespace SkillsReworked.Bootstrap
{
    public enum RebirthCostMode { LevelOnly, ItemOnly, Both }

    /// <summary>The mod's settings, as plain values.</summary>
    public static class ModConfig
    {
        public static bool RebirthCostEnabled { get; set; }
        public static RebirthCostMode RebirthCostModeSetting { get; set; } = RebirthCostMode.Both;
        public static int RebirthLevelLoss { get; set; } = 2;
        public static string RebirthItemName { get; set; } = "Coins";
        public static int RebirthItemAmount { get; set; } = 50;
        public static int PrestigeLevel { get; set; } = 100;
    }
}

namespace SkillsReworked.Systems.Progression
{
    public class PlayerProgress
    {
        public int Level;
        public float Xp;
        public int Prestige;
    }

    public static class LevelXpCalculator
    {
        /// <summary>XP needed to go from this level to the next.</summary>
        public static float XpForNextLevel(int level) => 100f * (level + 1);

        /// <summary>Kill XP shrinks by 5% a level, to no less than a tenth.</summary>
        public static float ApplyLevelScaling(Player player, Heightmap.Biome biome, float xp) =>
            xp * Mathf.Max(0.1f, 1f - 0.05f * Mathf.Max(0, SkillsReworkedApi.GetLevel(player)));
    }
}

namespace SkillsReworked.Systems.Rewards
{
    public static class KillRewardFlow
    {
        /// <summary>Raw kill XP: a tenth of the victim's max health.</summary>
        internal static void OnKilled(Character victim)
        {
            Player player = Player.m_localPlayer;
            if (player == null || victim.m_lastHit == null || victim.m_lastHit.GetAttacker() != player) return;
            AwardXp(player, Heightmap.FindBiome(victim.transform.position), victim.GetMaxHealth() / 10f);
        }

        public static void AwardXp(Player player, Heightmap.Biome biome, float xp) =>
            SkillsReworkedApi.AddXp(player, LevelXpCalculator.ApplyLevelScaling(player, biome, xp));
    }
}

namespace SkillsReworked.Systems.Costs
{
    public static class ItemCostService
    {
        /// <summary>The item's localized name, else the prefab name.</summary>
        public static string GetItemDisplayName(string prefab)
        {
            if (ObjectDB.instance != null)
                foreach (GameObject go in ObjectDB.instance.m_items)
                    if (go.name == prefab && go.GetComponent<ItemDrop>() is ItemDrop drop)
                        return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            return prefab;
        }

        public static int CountInInventory(Player player, string prefab)
        {
            int n = 0;
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) n += item.m_stack;
            return n;
        }

        public static void Remove(Player player, string prefab, int amount)
        {
            foreach (var item in player.GetInventory().GetAllItems().ToArray())
            {
                if (amount <= 0) break;
                if (item.m_dropPrefab == null || item.m_dropPrefab.name != prefab) continue;
                int take = Mathf.Min(amount, item.m_stack);
                item.m_stack -= take;
                amount -= take;
                if (item.m_stack <= 0) player.GetInventory().RemoveItem(item);
            }
        }
    }
}

namespace SkillsReworked.Systems
{
    public class Notification
    {
        public string Message { get; set; }
    }

    public class FlowResult
    {
        public bool Success { get; set; }
        public List<Notification> Notifications { get; } = new List<Notification>();

        internal FlowResult Note(string message) { Notifications.Add(new Notification { Message = message }); return this; }
    }
}

namespace SkillsReworked.Systems.Rebirth
{
    using SkillsReworked.Systems.Costs;

    public static class RebirthFlow
    {
        /// <summary>Pays the cost (levels, coins), clears allocated points.</summary>
        public static FlowResult Execute(Player player)
        {
            var result = new FlowResult();
            if (!SkillsReworkedApi.Progress.TryGetValue(player, out var p)) return result.Note("No progress to rebirth.");
            bool levels = ModConfig.RebirthCostEnabled && ModConfig.RebirthCostModeSetting != RebirthCostMode.ItemOnly;
            bool items = ModConfig.RebirthCostEnabled && ModConfig.RebirthCostModeSetting != RebirthCostMode.LevelOnly;
            if (levels && p.Level < ModConfig.RebirthLevelLoss)
                return result.Note("Rebirth needs " + ModConfig.RebirthLevelLoss + " levels.");
            if (items && ItemCostService.CountInInventory(player, ModConfig.RebirthItemName) < ModConfig.RebirthItemAmount)
                return result.Note("Rebirth needs " + ModConfig.RebirthItemAmount + " " + ItemCostService.GetItemDisplayName(ModConfig.RebirthItemName) + ".");
            if (levels) p.Level -= ModConfig.RebirthLevelLoss;
            if (items) ItemCostService.Remove(player, ModConfig.RebirthItemName, ModConfig.RebirthItemAmount);
            UI.SkillPanel.SkillUiController.Allocated = 0;
            result.Success = true;
            return result.Note("Rebirth complete.").Note("Your skill points are free to spend again.");
        }
    }
}

namespace SkillsReworked.Systems.Prestige
{
    public static class PrestigeFlow
    {
        public static FlowResult Execute(Player player)
        {
            var result = new FlowResult();
            if (!SkillsReworkedApi.Progress.TryGetValue(player, out var p) || p.Level < ModConfig.PrestigeLevel)
                return result.Note("Prestige needs level " + ModConfig.PrestigeLevel + ".");
            p.Level = 0;
            p.Xp = 0f;
            p.Prestige++;
            result.Success = true;
            return result.Note("Prestige rank " + p.Prestige + " reached.");
        }
    }
}

namespace SkillsReworked.UI.SkillPanel
{
    public static class SkillUiController
    {
        /// <summary>Skill points spent since the last rebirth.</summary>
        public static int Allocated;
        public static GameObject _rebirthDialogRoot;
        public static GameObject _prestigeDialogRoot;

        public static int GetTotalAllocated() => Allocated;

        public static void OnRebirthConfirm()
        {
            _rebirthDialogRoot.SetActive(false);
            if (Player.m_localPlayer != null) Systems.Rebirth.RebirthFlow.Execute(Player.m_localPlayer);
        }

        public static void OnPrestigeConfirm()
        {
            _prestigeDialogRoot.SetActive(false);
            if (Player.m_localPlayer != null) Systems.Prestige.PrestigeFlow.Execute(Player.m_localPlayer);
        }
    }
}

namespace SkillsReworked.Api
{
    public static class SkillsReworkedApi
    {
        /// <summary>The progress of each player whose data the mod has loaded.</summary>
        public static readonly Dictionary<Player, PlayerProgress> Progress = new Dictionary<Player, PlayerProgress>();

        /// <summary>-1 for a player whose data is not loaded.</summary>
        public static int GetLevel(Player player) => player != null && Progress.TryGetValue(player, out var p) ? p.Level : -1;
        public static float GetXp(Player player) => player != null && Progress.TryGetValue(player, out var p) ? p.Xp : 0f;
        public static float GetXpForNextLevel(Player player) => player != null && Progress.TryGetValue(player, out var p) ? LevelXpCalculator.XpForNextLevel(p.Level) : 0f;
        public static int GetPrestigeLevel(Player player) => player != null && Progress.TryGetValue(player, out var p) ? p.Prestige : 0;

        public static void AddXp(Player player, float xp)
        {
            if (!Progress.TryGetValue(player, out var p)) Progress[player] = p = new PlayerProgress();
            p.Xp += xp;
            while (p.Xp >= LevelXpCalculator.XpForNextLevel(p.Level))
            {
                p.Xp -= LevelXpCalculator.XpForNextLevel(p.Level);
                p.Level++;
            }
        }
    }
}
