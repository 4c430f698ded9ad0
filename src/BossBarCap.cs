/*
 * Limits how many boss health bars are visible at once by adding postfixes to the game's
 * EnemyHud.UpdateHuds and, when present, SeneaLUI's BossBarView.Scan. Both postfixes read private
 * fields through reflection, resolve them once into the cached FieldInfo statics and return
 * without changes if a required one is missing. The vanilla path gathers every boss HUD, ranks
 * them (hovered, then alerted, then idle, nearer first), deactivates those past the cap and can
 * tag the top bar with a hidden count. The SeneaL path moves the hovered boss to the front of the
 * view's parallel lists, trims them to the cap and writes back the hidden count and primary boss.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyveTix;

internal static class BossBarCap
{
    private static FieldInfo? _huds;

    private static FieldInfo? _hudCharacter;

    private static FieldInfo? _hudGui;

    private static FieldInfo? _hudName;

    private static FieldInfo? _want;

    private static FieldInfo? _dist;

    private static FieldInfo? _extra;

    private static FieldInfo? _primary;

    /// <summary>
    /// Set before the lookup runs, so a failed lookup is not retried on every later call.
    /// </summary>
    private static bool _lookedHud;

    private static bool _lookedSenea;

    public static void Apply(Harmony harmony)
    {
        MethodInfo? update = AccessTools.Method(typeof(EnemyHud), "UpdateHuds");
        if (update != null)
        {
            // As a postfix it runs after the game has set each HUD's active state, so its
            // SetActive calls win for that update.
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(BossBarCap), "AfterVanilla"));
        }

        Type? seneaView = AccessTools.TypeByName("SeneaLUI.Hud.BossBarView");
        // The type is resolved by name, so without the SeneaLUI assembly only the vanilla patch is
        // applied.
        MethodInfo? scan = seneaView == null ? null : AccessTools.Method(seneaView, "Scan");
        if (scan != null)
        {
            harmony.Patch(scan, postfix: new HarmonyMethod(typeof(BossBarCap), "AfterSeneaL"));
        }
    }

    private static int Max()
    {
        ConfigEntry<int>? cfg = CyveTixPlugin.BossBarMaxVisible;
        // A missing config entry gives 1; other values are clamped, so 0 becomes 1 and 12 becomes
        // 8.
        return cfg == null ? 1 : Mathf.Clamp(cfg.Value, 1, 8);
    }

    private static bool CountOn()
    {
        return CyveTixPlugin.BossBarShowHiddenCount != null
               && CyveTixPlugin.BossBarShowHiddenCount.Value;
    }

    private static void AfterSeneaL(object __instance, Player p)
    {
        LookupSenea();
        if (__instance == null || _want == null || _dist == null || _extra == null)
        {
            return;
        }

        IList? want = _want.GetValue(__instance) as IList;
        IList? dist = _dist.GetValue(__instance) as IList;
        if (want == null || dist == null || want.Count == 0)
        {
            return;
        }

        int priorHidden = 0;
        try
        {
            // If the stored value cannot be cast to int, priorHidden stays 0.
            priorHidden = (int)_extra.GetValue(__instance);
        }
        catch (Exception)
        {
        }

        // For example, 3 listed bosses plus 2 already counted in _extra gives a total of 5.
        int total = want.Count + priorHidden;

        // The SeneaL view never shows more than 4 bars, even when the config allows up to 8.
        int cap = Mathf.Min(Max(), 4);

        Character? candidateHover = p != null ? p.GetHoverCreature() : null;
        if (candidateHover != null && candidateHover.IsBoss())
        {
            int idx = IndexOf(want, candidateHover);
            // Index 0 is already in front and -1 means not listed, so only a positive index moves;
            // dist is moved with it only when it has an entry at that index, keeping the lists
            // aligned.
            if (idx > 0)
            {
                object? ch = want[idx];
                object? dh = dist.Count > idx ? dist[idx] : null;
                want.RemoveAt(idx);
                want.Insert(0, ch);
                if (dh != null && dist.Count > idx)
                {
                    dist.RemoveAt(idx);
                    dist.Insert(0, dh);
                }
            }
        }

        // Nothing needs trimming and no earlier count must be updated, so the view stays as Scan
        // built it.
        if (want.Count <= cap && priorHidden == 0)
        {
            return;
        }

        while (want.Count > cap)
        {
            want.RemoveAt(want.Count - 1);
        }

        // Trimming dist to want's length keeps the two lists index-aligned.
        while (dist.Count > want.Count)
        {
            dist.RemoveAt(dist.Count - 1);
        }

        // With total 5 and cap 4 this gives 1; when the count option is off, 0 is written instead.
        int hidden = total - want.Count;
        if (!CountOn())
        {
            hidden = 0;
        }

        _extra.SetValue(__instance, hidden);

        if (_primary != null && want.Count > 0)
        {
            // After the reorder this is the hovered boss whenever it was listed.
            _primary.SetValue(__instance, want[0]);
        }
    }

    private static int IndexOf(IList list, Character who)
    {
        for (int i = 0; i < list.Count; i++)
        {
            // Matches by reference, not by value equality.
            if (list[i] == (object)who)
            {
                return i;
            }
        }

        return -1;
    }

    private struct HudEntry
    {
        public Character? Character;

        public GameObject? Gui;

        public TMP_Text? Name;

        public float Rank;
    }

    /// <summary>
    /// Shared across calls to avoid a new list per update; cleared at the start of each
    /// AfterVanilla call.
    /// </summary>
    private static readonly System.Collections.Generic.List<HudEntry> HudPool =
        new System.Collections.Generic.List<HudEntry>(8);

    private static void AfterVanilla(EnemyHud __instance, Player player)
    {
        if (__instance == null)
        {
            return;
        }

        int max = Max();

        LookupHud();
        if (_huds == null || _hudCharacter == null || _hudGui == null)
        {
            return;
        }

        IDictionary? huds = _huds.GetValue(__instance) as IDictionary;
        if (huds == null || huds.Count == 0)
        {
            return;
        }

        HudPool.Clear();

        Character? hover = player != null ? player.GetHoverCreature() : null;
        Vector3 here = player != null ? player.transform.position : Vector3.zero;

        foreach (DictionaryEntry entry in huds)
        {
            object? value = entry.Value;
            if (value == null)
            {
                continue;
            }

            Character? ch = _hudCharacter.GetValue(value) as Character;
            // Non-boss HUDs are skipped and never count toward the cap.
            if (ch == null || !ch.IsBoss())
            {
                continue;
            }

            GameObject? gui = _hudGui.GetValue(value) as GameObject;
            if (gui == null)
            {
                continue;
            }

            TMP_Text? name = _hudName != null ? _hudName.GetValue(value) as TMP_Text : null;
            HudPool.Add(new HudEntry
            {
                Character = ch,
                Gui = gui,
                Name = name,
                Rank = RankOf(ch, hover, here)
            });
        }

        int activeNow = HudPool.Count;
        // At or under the cap the game's own visibility is left untouched.
        if (activeNow <= max)
        {
            return;
        }

        // Ascending rank puts the hovered boss first, then alerted bosses, then idle ones, nearest
        // first within each group.
        HudPool.Sort((HudEntry a, HudEntry b) => a.Rank.CompareTo(b.Rank));

        int hidden = activeNow - max;
        bool count = CountOn();
        for (int i = 0; i < activeNow; i++)
        {
            HudEntry e = HudPool[i];
            bool wantActive = i < max;
            if (e.Gui!.activeSelf != wantActive)
            {
                e.Gui.SetActive(wantActive);
            }

            // Only the first, highest-ranked bar gets the tag: 5 bosses with a cap of 3 appends
            // "(+2)".
            if (wantActive && count && hidden > 0 && e.Name != null && i == 0)
            {
                e.Name!.text = e.Name.text + "  (+" + hidden.ToString() + ")";
            }
        }
    }

    private static float RankOf(Character character, Character? hover, Vector3 here)
    {
        // Ranks fall into bands: 0 for hovered, 1000 plus distance for alerted, 2000 plus distance
        // otherwise. An alerted boss 40 m away scores 1040 and beats an idle one 5 m away at 2005.
        if (character == hover)
        {
            return 0f;
        }

        float dist = Vector3.Distance(character.transform.position, here);
        BaseAI baseAi = character.GetBaseAI();
        if (baseAi != null && baseAi.IsAlerted())
        {
            return 1000f + dist;
        }

        return 2000f + dist;
    }

    private static void LookupHud()
    {
        if (_lookedHud)
        {
            return;
        }

        _lookedHud = true;
        _huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        // Without the nested HudData type only _huds is set, and AfterVanilla then returns because
        // _hudCharacter stays null; _hudName is optional.
        Type? hudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
        if (hudData == null)
        {
            return;
        }

        _hudCharacter = AccessTools.Field(hudData, "m_character");
        _hudGui = AccessTools.Field(hudData, "m_gui");
        _hudName = AccessTools.Field(hudData, "m_name");
    }

    private static void LookupSenea()
    {
        if (_lookedSenea)
        {
            return;
        }

        _lookedSenea = true;
        Type? view = AccessTools.TypeByName("SeneaLUI.Hud.BossBarView");
        if (view == null)
        {
            return;
        }

        _want = AccessTools.Field(view, "_want");
        _dist = AccessTools.Field(view, "_dist");
        _extra = AccessTools.Field(view, "_extra");
        _primary = AccessTools.Field(view, "_primary");
    }
}
