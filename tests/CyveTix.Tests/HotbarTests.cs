/*
 * Checks HUD pieces the plugin adds around the UI mod's hotbar: an XP card fed from
 * SkillsReworkedApi progress, cooldown overlays on potion slots, and the placement of EpicLoot
 * ability icons. Each test changes game state or config, steps frames so the plugin's update code
 * runs, and then finds the created objects by name under the "SeneaLUI_Hud" root. It compares
 * their text, visibility and world edges, using the edge positions that HudLayout.EdgeX and
 * HudLayout.EdgeY return. Tests share the "Plugin" collection and undo what they toggle, so later
 * tests start from the stock HUD.
 */
using System.Linq;
using SkillsReworked.Api;
using SkillsReworked.Systems.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CyveTix.Tests.World;

namespace CyveTix.Tests
{
    [Collection("Plugin")]
    public class HotbarTests
    {
        public HotbarTests(PluginFixture f) { }

        private static Transform UiRoot => Hud.instance.m_rootObject.transform.Find("SeneaLUI_Hud");
        /// <summary>
        /// Uses the parsed text, so rich-text tags are stripped and the asserts compare only the
        /// visible string.
        /// </summary>
        private static string Text(Transform card, string path) => card.Find(path).GetComponent<TextMeshProUGUI>().GetParsedText();

        [Fact]
        public void XpCardShowsLevelBarPercentAndAmountRightOfTheSlots()
        {
            // Level 7 with 350 XP: the card shows "350 / 800", and 350 / 800 = 0.4375, which is
            // displayed rounded as 44%.
            SkillsReworkedApi.Progress[Me] = new PlayerProgress { Level = 7, Xp = 350f };
            Frame.Steps(10);
            Transform card = Find("CyveTix_SlotXp").transform;
            Assert.True(card.gameObject.activeInHierarchy);
            Assert.Same(HudLayout.HotbarShift, card.parent);
            Assert.Equal("Level 7", Text(card, "plateTop/level"));
            Assert.Equal("44%", Text(card, "plateTop/percent"));
            Assert.Equal("350 / 800", Text(card, "plateAmount/amount"));
            // The fill width divided by the 98 px track equals the same 0.4375 fraction, to four
            // digits.
            Assert.Equal(0.4375f, card.Find("plateTop/bar/fill").GetComponent<RectTransform>().sizeDelta.x / 98f, 4);
            var actions = (RectTransform)UiRoot.Find("Hotbar/actions");
            // The card's x sits 12 units past the right edge of the whole actions row.
            Assert.Equal(HudLayout.EdgeX(actions, false) + 12f, card.position.x, 3);
            Assert.True(card.Find("borderTop").GetComponent<Image>().enabled);
            // With slots 6 and 7 hidden, the card must follow the last visible slot: 12 units past
            // slot5's top-right corner, which is corners[2].
            actions.Find("slot6").gameObject.SetActive(false);
            actions.Find("slot7").gameObject.SetActive(false);
            Frame.Step();
            var corners = new Vector3[4];
            ((RectTransform)actions.Find("slot5")).GetWorldCorners(corners);
            Assert.Equal(corners[2].x + 12f, card.position.x, 3);
            actions.Find("slot6").gameObject.SetActive(true);
            actions.Find("slot7").gameObject.SetActive(true);

            // Compact mode shortens the label to "Lv", moves a space-free amount onto the top
            // plate, and disables the amount plate; the border setting turns the border images
            // off.
            using (Set(CyveTixPlugin.ShowSlotXpBarCompact, true))
            using (Set(CyveTixPlugin.ShowSlotXpBarBorder, false))
            {
                Frame.Step();
                Assert.Equal("Lv 7", Text(card, "plateTop/level"));
                Assert.Equal("350/800", Text(card, "plateTop/amount"));
                Assert.False(card.Find("plateAmount").GetComponent<Image>().enabled);
                Assert.False(card.Find("borderLeft").GetComponent<Image>().enabled);
            }
            using (Set(CyveTixPlugin.ShowSlotXpBarAnchor, XpBarAnchor.TopLeft))
            {
                Frame.Step();
                // The TopLeft anchor moves the card out of HotbarShift to the UI root, at x = 12.
                Assert.Null(HudLayout.HotbarShift.Find("CyveTix_SlotXp"));
                card = UiRoot.Find("CyveTix_SlotXp");
                Assert.Equal(12f, card.position.x, 3);
            }
            using (Set(CyveTixPlugin.ShowSlotXpBarAnchor, XpBarAnchor.UnderFoodBar))
            {
                Frame.Step();
                // UnderFoodBar reparents the card under the vitals row, and the card is hidden
                // whenever the food bar is inactive.
                card = UiRoot.Find("Food/fx/vitals/" + "CyveTix_SlotXp");
                Assert.True(card.gameObject.activeSelf);
                var food = UiRoot.Find("Food/fx/vitals/food").gameObject;
                food.SetActive(false);
                Frame.Step();
                Assert.False(card.gameObject.activeSelf);
                food.SetActive(true);
            }
            Frame.Step();
            card = HudLayout.HotbarShift.Find("CyveTix_SlotXp");
            // Teleporting hides the card on the next frame.
            Me.m_teleporting = true;
            Frame.Step();
            Assert.False(card.gameObject.activeSelf);
            Me.m_teleporting = false;
            // After the player's progress entry is removed, the card stays hidden through ten
            // frames.
            SkillsReworkedApi.Progress.Remove(Me);
            Frame.Steps(10);
            Assert.False(card.gameObject.activeSelf);
        }

        [Fact]
        public void PotionCooldownDimsTheSlotAndCountsSecondsUp()
        {
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = "Potion_health_medium";
            var mead = new ItemDrop.ItemData();
            mead.m_shared.m_name = "$item_mead_hp_medium";
            mead.m_shared.m_consumeStatusEffect = effect;
            // Places the mead in inventory cell (2, 0), which the assertions read as hotbar slot2,
            // and starts the mead's consume effect so it counts as a running cooldown.
            Me.GetInventory().AddItem(mead, new Vector2i(2, 0));
            StatusEffect running = Me.GetSEMan().AddStatusEffect(effect);
            Transform slot = HudLayout.HotbarShift.Find("slot2");

            using (Set(CyveTixPlugin.PotionCooldownDimOpacity, 0.3f))
            {
                // 4.45 s left is shown as "5", so the remaining seconds are rounded up; the dim
                // image takes the configured 0.3 alpha.
                running.m_ttl = 4.45f;
                Frame.Steps(15);
                var dim = slot.Find("CyveTix_CoolDim").GetComponent<Image>();
                var label = slot.Find("CyveTix_CoolTime").GetComponent<TextMeshProUGUI>();
                Assert.True(dim.gameObject.activeSelf && label.gameObject.activeSelf);
                Assert.Equal("5", label.text);
                Assert.Equal(0.3f, dim.color.a);

                running.ResetTime();
                // With 0.85 s left, both the dim image and the label are hidden.
                running.m_ttl = 0.85f;
                Frame.Steps(15);
                Assert.False(dim.gameObject.activeSelf || label.gameObject.activeSelf);

                running.ResetTime();
                running.m_ttl = 30f;
                Frame.Steps(15);
                Assert.True(label.gameObject.activeSelf);
                // Turning PotionCooldowns off hides both at once, even with 30 s of cooldown left.
                using (Set(CyveTixPlugin.PotionCooldowns, false))
                {
                    Frame.Step();
                    Assert.False(dim.gameObject.activeSelf || label.gameObject.activeSelf);
                }
            }
            // Removes the effect and the item, then steps frames so the slot overlays clear before
            // the next test.
            Me.GetSEMan().RemoveStatusEffect(effect);
            Me.GetInventory().RemoveItem(mead);
            Frame.Steps(15);
        }

        [Fact]
        public void EpicLootAbilitiesLineUpPastTheGuardianPowerOrFoodBar()
        {
            var root = (RectTransform)UiRoot;
            RectTransform Rect(string path) => (RectTransform)root.Find(path);
            var ability0 = Rect("Abilities/fx/vitals/ability0");
            var ability1 = Rect("Abilities/fx/vitals/ability1");
            Vector2 home0 = ability0.anchoredPosition, home1 = ability1.anchoredPosition;
            RectTransform power0 = Rect("Abilities/fx/vitals/ability0/power"), power1 = Rect("Abilities/fx/vitals/ability1/power");
            RectTransform gp = Rect("GuardianPower/fx/vitals/gp0/power"), food = Rect("Food/fx/vitals/food");
            // Gives the vertical centre of a rect, averaging its top and bottom edges.
            float MidY(RectTransform r) => (HudLayout.EdgeY(r, true) + HudLayout.EdgeY(r, false)) / 2f;

            // Activates both ability icons so the layout has something to place.
            ability0.gameObject.SetActive(true);
            ability1.gameObject.SetActive(true);
            using (Set(CyveTixPlugin.EpicLootAbilitiesOffsetX, 10f))
            using (Set(CyveTixPlugin.EpicLootAbilitiesOffsetY, 5f))
            {
                Frame.Step();
                // The first ability's left edge sits 10 units past the guardian power's right
                // edge, and its centre is 5 units above the guardian power's centre.
                Assert.Equal(HudLayout.EdgeX(gp, false) + 10f, HudLayout.EdgeX(power0, true), 3);
                Assert.Equal(MidY(gp) + 5f, MidY(power0), 3);
                // The second ability follows the first with the same 10-unit gap, on the same
                // centre line.
                Assert.Equal(HudLayout.EdgeX(power0, false) + 10f, HudLayout.EdgeX(power1, true), 3);
                Assert.Equal(MidY(power0), MidY(power1), 3);

                // With the guardian power hidden, the chain starts from the food bar instead.
                gp.parent.gameObject.SetActive(false);
                Frame.Step();
                Assert.Equal(HudLayout.EdgeX(food, false) + 10f, HudLayout.EdgeX(power0, true), 3);
                Assert.Equal(MidY(food) + 5f, MidY(power0), 3);
                gp.parent.gameObject.SetActive(true);
            }
            // Restore must return both icons to the anchored positions they had before the offsets
            // were applied.
            EpicLootAbilitiesLayout.Restore(root);
            Assert.Equal((home0, home1), (ability0.anchoredPosition, ability1.anchoredPosition));
            ability0.gameObject.SetActive(false);
            ability1.gameObject.SetActive(false);
        }
    }
}
