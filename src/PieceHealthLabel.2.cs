using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix;

/// <summary>
/// Shows a buildable piece's remaining health, read from WearNTear: the exact
/// current/maximum value and its rounded percentage, each independently
/// toggleable.
///
/// Each readout lives in its own label next to the piece health bar, placed
/// to its left.
/// </summary>
internal static class PieceHealthLabel
{
    private const string ValueName = "CyveTix_PieceHealth";
    private const string PercentName = "CyveTix_PieceHealthPercent";

    /// <summary>
    /// Starting at -1 means the first readout always counts as changed.
    /// </summary>
    private static int _current = -1;
    private static int _percentValue = -1;
    private static RectTransform _bar;
    private static TextMeshProUGUI _value;
    private static TextMeshProUGUI _percent;
    private static int _wearId;

    public static void Apply(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Hud), nameof(Hud.UpdateCrosshair)),
            postfix: new HarmonyMethod(typeof(PieceHealthLabel),
                nameof(AfterCrosshair)));
    }

    private static void AfterCrosshair(Player player)
    {
        var showHealth = CyveTixPlugin.ShowPieceHealth != null && CyveTixPlugin.ShowPieceHealth.Value;
        var showPercent = CyveTixPlugin.ShowPieceHealthPercent != null && CyveTixPlugin.ShowPieceHealthPercent.Value;
        if (!showHealth && !showPercent)
        {
            Hide();
            return;
        }

        var bar = Bar();
        if (player == null || bar == null || !bar.gameObject.activeInHierarchy)
        {
            Hide();
            return;
        }

        var piece = player.GetHoveringPiece();
        var wear = piece != null ? piece.GetComponent<WearNTear>() : null;
        if (wear == null || wear.m_health <= 0f)
        {
            Hide();
            return;
        }

        var fraction = Mathf.Clamp01(wear.GetHealthPercentage());
        // Rounding up keeps a damaged piece from showing 0 before its health is gone.
        var current = Mathf.CeilToInt(fraction * wear.m_health);
        var percent = Mathf.RoundToInt(fraction * 100f);
        var maximum = Mathf.CeilToInt(wear.m_health);
        // Text is only rewritten when the piece or either rounded value changes, so an unchanged
        // readout is not rebuilt every crosshair update.
        var changed = wear.GetInstanceID() != _wearId || current != _current || percent != _percentValue;
        _wearId = wear.GetInstanceID();
        _current = current;
        _percentValue = percent;

        var valueSize = Size(CyveTixPlugin.ShowPieceHealthSize, 14f);
        var percentSize = Size(CyveTixPlugin.ShowPieceHealthPercentSize, 14f);

        if (showHealth)
        {
            var label = Ensure(bar, ValueName, ref _value);
            if (changed || label.text.Length == 0)
                label.text = current + "/" + maximum;
            // With both readouts visible, the value sits above the bar's midline and the
            // percentage below it, each offset by half its size plus 2.
            Place(label, bar, showPercent ? (valueSize + 2f) * 0.5f : 0f, valueSize);
            label.gameObject.SetActive(true);
        }
        else if (_value)
        {
            _value.gameObject.SetActive(false);
        }

        if (showPercent)
        {
            var label = Ensure(bar, PercentName, ref _percent);
            if (changed || label.text.Length == 0)
                label.text = percent + "%";
            Place(label, bar, showHealth ? -(percentSize + 2f) * 0.5f : 0f, percentSize);
            label.gameObject.SetActive(true);
        }
        else if (_percent)
        {
            _percent.gameObject.SetActive(false);
        }
    }

    private static float Size(ConfigEntry<float> entry, float fallback)
    {
        // Configured sizes are kept within 8 to 32 whatever the entry holds.
        return Mathf.Clamp(entry != null ? entry.Value : fallback, 8f, 32f);
    }

    private static RectTransform Bar()
    {
        // The bar is cached after it is found; while it is missing, every call searches all
        // RectTransforms again.
        if (_bar)
            return _bar;
        foreach (var candidate in Object.FindObjectsOfType<RectTransform>())
        {
            if (candidate.name == "piecehp")
            {
                _bar = candidate;
                return _bar;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds or builds one label beside the bar and gives it the readout style.
    /// </summary>
    private static TextMeshProUGUI Ensure(RectTransform bar, string name, ref TextMeshProUGUI slot)
    {
        if (slot)
            return slot;

        // An existing label of the same name beside the bar is reused, so a lost reference does
        // not create a duplicate.
        var existing = bar.parent.Find(name);
        var go = existing ? existing.gameObject : new GameObject(name);
        if (!existing)
            go.transform.SetParent(bar.parent, false);

        TmpFont.Ensure();
        var label = go.GetComponent<TextMeshProUGUI>();
        if (!label)
            label = go.AddComponent<TextMeshProUGUI>();
        TmpFont.Apply(label);
        // If the shared font does not set one, the HUD hover-name font is used.
        if (label.font == null && Hud.instance != null && Hud.instance.m_hoverName != null &&
            Hud.instance.m_hoverName.font != null)
        {
            label.font = Hud.instance.m_hoverName.font;
        }
        label.alignment = TextAlignmentOptions.MidlineRight;
        label.color = new Color(0.91f, 0.77f, 0.42f, 1f);
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.raycastTarget = false;

        slot = label;
        return label;
    }

    private static void Place(TextMeshProUGUI label, RectTransform bar, float y, float size)
    {
        var rt = label.rectTransform;
        rt.anchorMin = bar.anchorMin;
        rt.anchorMax = bar.anchorMax;
        rt.pivot = new Vector2(1f, 0.5f);
        // The label's right edge is placed 4 units left of the bar's left edge, computed from the
        // bar's pivot and width.
        var right = bar.anchoredPosition.x - bar.rect.width * bar.pivot.x - 4f;
        rt.anchoredPosition = new Vector2(right, bar.anchoredPosition.y + y);
        rt.sizeDelta = new Vector2(180f, size + 6f);
        label.fontSize = size;
    }

    private static void Hide()
    {
        if (_value && _value.gameObject.activeSelf)
            _value.gameObject.SetActive(false);
        if (_percent && _percent.gameObject.activeSelf)
            _percent.gameObject.SetActive(false);
    }
}
