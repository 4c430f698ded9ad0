/*
 * Credits kills to the local player and shows the kill's XP as one top-left message. Damage the
 * local player, or a creature following them, deals to untamed non-player characters is summed per
 * creature. At death the creature's name and share of its max health are stored. When the reward
 * flow awards XP to the local player, the amount is scaled and held back for a moment. If a
 * damage-share message without XP arrives first, the XP is appended to it. Otherwise Tick, which
 * must be called regularly, shows a separate line.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CyveTix;

/// <summary>
/// One notification per kill. SkillsReworked posts its KillReward banner in the
/// same frame as the death, and a banner shown later cancels this one, so the
/// line is held back until the reward has had a chance to appear.
/// </summary>
internal static class KillXpNotice
{
    /// <summary>
    /// The name and percent stored at death are kept only if the award comes within 2 seconds of
    /// it; a later award shows no name or percent.
    /// </summary>
    private const float ShareWindow = 2f;
    private const float NoticeSeconds = 2f;
    /// <summary>
    /// The 0.08 seconds gives a damage-share message time to reach BeforeShowMessage before Tick
    /// posts a line of its own.
    /// </summary>
    private const float FallbackDelay = 0.08f;

    /// <summary>
    /// Damage summed per Unity instance ID. An entry is removed only in BeforeDeath, so a creature
    /// that leaves without OnDeath keeps its entry.
    /// </summary>
    private static readonly Dictionary<int, float> _dealt = new();
    /// <summary>
    /// Finds the first number of one to three digits that follows a word boundary and comes before
    /// a percent sign, with optional whitespace between them.
    /// </summary>
    private static readonly Regex PercentLine = new(@"\b([0-9]{1,3})\s*%", RegexOptions.CultureInvariant);
    private static MethodInfo _applyScaling;
    /// <summary>
    /// Set before the lookup runs, so a failed reflection lookup is not retried on every award.
    /// </summary>
    private static bool _scalingLookup;

    private static string _killName;
    private static float _killPct;
    private static float _shareUntil;

    private static float _killXp;
    private static float _killUntil;
    private static bool _awaitingMessage;
    private static float _showOwnAt;

    /// <summary>
    /// Each hook is patched only if its target method resolves. Without the award hook no notice
    /// ever starts.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        var damage = AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage));
        if (damage != null)
        {
            harmony.Patch(damage, postfix: new HarmonyMethod(
                typeof(KillXpNotice), nameof(AfterDamage)));
        }

        var death = AccessTools.Method(typeof(Character), nameof(Character.OnDeath));
        if (death != null)
        {
            harmony.Patch(death, prefix: new HarmonyMethod(
                typeof(KillXpNotice), nameof(BeforeDeath)));
        }

        var award = AccessTools.Method(
            "SkillsReworked.Systems.Rewards.KillRewardFlow:AwardXp");
        if (award != null)
        {
            harmony.Patch(award, postfix: new HarmonyMethod(
                typeof(KillXpNotice), nameof(AfterAwardXp)));
        }

        // Runs first so an active notice can extend a damage-share line before
        // any other prefix sees it.
        var message = AccessTools.Method(typeof(MessageHud), nameof(MessageHud.ShowMessage));
        if (message != null)
        {
            harmony.Patch(message,
                prefix: new HarmonyMethod(typeof(KillXpNotice), nameof(BeforeShowMessage)) { priority = Priority.First });
        }
    }

    public static void Tick()
    {
        // Waits until the fallback delay has passed. Clearing the flag then means the XP can no
        // longer be appended to a later message.
        if (!_awaitingMessage || Time.unscaledTime < _showOwnAt)
            return;
        _awaitingMessage = false;

        // Nothing is shown if BeforeShowMessage has already used the XP, or if the two-second
        // notice window is over.
        if (_killXp <= 0f || Time.unscaledTime > _killUntil)
            return;
        ShowOwn();
    }

    private static void AfterDamage(Character __instance, HitData hit)
    {
        if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsTamed() || !IsLocalAttacker(hit))
            return;

        var dealt = hit.GetTotalDamage();
        if (dealt <= 0f)
            return;

        var id = __instance.GetInstanceID();
        // For a creature's first hit, prior stays 0, so the entry starts at that hit's damage.
        _dealt.TryGetValue(id, out var prior);
        _dealt[id] = prior + dealt;
    }

    private static void BeforeDeath(Character __instance)
    {
        if (__instance == null || __instance.IsPlayer() || __instance.IsTamed())
            return;

        var id = __instance.GetInstanceID();
        _dealt.TryGetValue(id, out var dealt);
        _dealt.Remove(id);

        var max = __instance.GetMaxHealth();
        _killName = CreatureName(__instance);
        // Example: 150 damage against 200 max health gives 75. Overkill is clamped to 100, and a
        // max health near zero gives 0.
        _killPct = max > 0.01f ? Mathf.Clamp(dealt / max * 100f, 0f, 100f) : 0f;
        _shareUntil = Time.unscaledTime + ShareWindow;
    }

    private static void AfterAwardXp(Player player, Heightmap.Biome biome, float xp)
    {
        if (CyveTixPlugin.ShowKillXp == null || !CyveTixPlugin.ShowKillXp.Value)
            return;
        if (player == null || player != Player.m_localPlayer || xp <= 0f)
            return;

        // Level scaling is applied so the number shown matches the scaled award.
        _killXp = ScaleXp(player, biome, xp);
        if (_killXp <= 0f)
            return;

        if (Time.unscaledTime > _shareUntil)
        {
            _killName = null;
            _killPct = 0f;
        }

        _killUntil = Time.unscaledTime + NoticeSeconds;
        _awaitingMessage = true;
        _showOwnAt = Time.unscaledTime + FallbackDelay;
    }

    /// <summary>
    /// Always returns true, so the original message is still shown. Only its text may change.
    /// </summary>
    private static bool BeforeShowMessage(ref string text)
    {
        if (!_awaitingMessage || _killXp <= 0f || string.IsNullOrEmpty(text))
            return true;

        // Lines that already carry an XP amount, and anything that is not a
        // damage-share line, are left untouched.
        if (text.IndexOf(" XP", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        if (!LooksLikeDamageShare(text))
            return true;

        // Example: "You dealt 75%" becomes "You dealt 75%  +12 XP". The XP is cleared so Tick will
        // not show it a second time.
        text = text.TrimEnd() + XpSuffix();
        _awaitingMessage = false;
        _killXp = 0f;
        return true;
    }

    private static void ShowOwn()
    {
        if (MessageHud.instance == null)
            return;

        var name = string.IsNullOrEmpty(_killName) ? "Kill" : _killName;
        // A share under 0.5 would print as 0%, so the percent is left out. Example: "Troll  75%
        // +12 XP".
        var text = _killPct >= 0.5f
            ? name + "  " + _killPct.ToString("0") + "%" + XpSuffix()
            : name + XpSuffix();

        _killXp = 0f;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
    }

    private static string XpSuffix()
    {
        var amount = _killXp;
        // Example: 9.94 prints as "9.9", while 9.95 and above print whole, as in "10". A value of
        // 3.0 prints as "3".
        var formatted = amount >= 9.95f ? amount.ToString("0") : amount.ToString("0.#");
        return "  +" + formatted + " XP";
    }

    private static bool LooksLikeDamageShare(string text)
    {
        // Lines longer than 96 characters are not treated as a damage share.
        if (text.Length > 96)
            return false;
        var match = PercentLine.Match(text);
        if (!match.Success)
            return false;
        // A match such as "250%" fits the pattern but is above 100, so the line is rejected.
        return int.TryParse(match.Groups[1].Value, out var pct) && pct <= 100;
    }

    private static float ScaleXp(Player player, Heightmap.Biome biome, float xp)
    {
        if (!_scalingLookup)
        {
            _scalingLookup = true;
            var calc = ModTypes.Find("SkillsReworked",
                "SkillsReworked.Systems.Progression.LevelXpCalculator");
            _applyScaling = calc == null ? null : AccessTools.Method(calc, "ApplyLevelScaling",
                new[] { typeof(Player), typeof(Heightmap.Biome), typeof(float) });
        }

        if (_applyScaling == null)
            return xp;
        try
        {
            // If the call throws, the unscaled XP is used.
            return (float)_applyScaling.Invoke(null, new object[] { player, biome, xp });
        }
        catch (Exception)
        {
            return xp;
        }
    }

    private static bool IsLocalAttacker(HitData hit)
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return false;

        var attacker = hit.GetAttacker();
        if (attacker == null)
            return false;
        if (attacker == player)
            return true;

        // Creatures following the player credit their damage to the player.
        var ai = attacker.GetComponent<MonsterAI>();
        if (ai == null)
            return false;
        var target = ai.GetFollowTarget();
        return target != null && target.GetComponent<Player>() == player;
    }

    private static string CreatureName(Character character)
    {
        var raw = character.m_name;
        // If m_name is empty, the GameObject name is used unlocalized. Otherwise the name is
        // localized when Localization is available.
        if (string.IsNullOrEmpty(raw))
            return character.name;
        return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
    }
}
