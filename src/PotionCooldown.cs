/*
 * Dims each hotbar and action slot whose item has a consume status effect still running on the
 * local player, and writes the seconds left over it. Tick refreshes at most ten times a second.
 * Each refresh walks the slots from SlotCue, and Paint either shows a slot's overlay and label or
 * hides them. Shown remembers the last second written for each slot, and Hide and Clear remove
 * entries when a readout goes away.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    // Puts a countdown and a dim on each hotbar slot whose consume effect is
    // still running, reading the seconds off the running status effect.
    internal static class PotionCooldown
    {
        private const string OverlayName = "CyveTix_CoolDim";
        private const string LabelName = "CyveTix_CoolTime";
        private static readonly Color Dim = new Color(0.08f, 0.07f, 0.05f, 0.55f);

        // Throttles how often the slots are refreshed.
        private const float Interval = 0.1f;

        public static void Tick()
        {
            // A null config entry counts as on; only an explicit false turns it off.
            if (CyveTixPlugin.PotionCooldowns != null && !CyveTixPlugin.PotionCooldowns.Value)
            {
                // Clear runs once when the setting switches off, not on every disabled tick.
                if (_on) { _on = false; Clear(); }
                return;
            }
            _on = true;

            // Unscaled time keeps the refresh rate independent of the game's time scale.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Interval;
            Update();
        }

        private static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            SEMan seman = player.GetSEMan();
            if (seman == null) return;

            List<object> slots = SlotCue.HotbarSlots();
            slots.AddRange(SlotCue.ActionSlots());
            for (int i = 0; i < slots.Count; i++) Paint(slots[i], seman);
        }

        // The second count last written to each slot's label.
        private static readonly Dictionary<object, int> Shown = new Dictionary<object, int>();

        private static void Paint(object slot, SEMan seman)
        {
            float left = Left(SlotCue.ItemFor(slot), seman);
            // Under one second the cue is dropped, so a slot with 0.6s left shows nothing;
            // otherwise the ceiling shows 4.2s as 5.
            if (left < 1f) { Hide(slot); return; }

            int seconds = Mathf.CeilToInt(left);

            Image dim = SlotCue.EnsureSlotOverlay(slot, OverlayName);
            if (dim != null)
            {
                if (!dim.gameObject.activeSelf) dim.gameObject.SetActive(true);

                // Without a config entry the dim keeps its built-in 0.55 alpha; a configured value
                // is clamped to 0..1.
                float opacity = CyveTixPlugin.PotionCooldownDimOpacity == null
                    ? Dim.a
                    : Mathf.Clamp01(CyveTixPlugin.PotionCooldownDimOpacity.Value);
                Color color = Dim;
                color.a = opacity;
                dim.color = color;

                // A fully transparent dim is hidden.
                if (opacity <= 0f) dim.gameObject.SetActive(false);
            }

            TextMeshProUGUI label = SlotCue.EnsureSlotLabel(slot, LabelName);
            if (label == null) return;

            // The label is rewritten only when the shown second changes.
            bool changed = !Shown.TryGetValue(slot, out int shown) || shown != seconds;
            Shown[slot] = seconds;
            // When the second is unchanged, the label only needs switching back on if something
            // hid it.
            if (changed) SlotCue.ShowSlotSeconds(slot, label, seconds, SlotCue.SlotCountText(slot), 11f, TextAlignmentOptions.Top);
            else if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        }

        // What the status reports, or 0 when there is nothing to wait on.
        private static float Left(ItemDrop.ItemData item, SEMan seman)
        {
            if (item == null || item.m_shared == null) return 0f;

            StatusEffect template = item.m_shared.m_consumeStatusEffect;
            if (template == null) return 0f;

            // The running effect is found by the template's name hash, so only an effect with that
            // name on this player counts.
            StatusEffect effect = seman.GetStatusEffect(template.NameHash());
            if (effect == null) return 0f;

            float left = effect.GetRemaningTime();
            // The negated test also turns NaN into 0.
            if (!(left > 0f)) return 0f;

            return left;
        }

        private static void Hide(object slot)
        {
            // Dropping the entry makes the next Paint treat the slot as changed and rewrite its
            // label.
            Shown.Remove(slot);
            RectTransform root = SlotCue.SlotRoot(slot);
            if (root == null) return;

            Transform dim = root.Find(OverlayName);
            if (dim != null && dim.gameObject.activeSelf) dim.gameObject.SetActive(false);

            Transform label = root.Find(LabelName);
            if (label != null && label.gameObject.activeSelf) label.gameObject.SetActive(false);
        }

        // Switched off, the readout must not linger on whatever last shone.
        private static void Clear()
        {
            List<object> slots = SlotCue.HotbarSlots();
            slots.AddRange(SlotCue.ActionSlots());
            for (int i = 0; i < slots.Count; i++) Hide(slots[i]);
            // Clearing also removes entries for slots that SlotCue no longer returns.
            Shown.Clear();
        }

        /// <summary>
        /// Zero lets the first enabled Tick refresh at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Starting true makes the first disabled Tick still clear any overlays left behind.
        /// </summary>
        private static bool _on = true;
    }
}
