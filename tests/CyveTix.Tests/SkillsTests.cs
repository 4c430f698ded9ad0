/*
 * Exercises the Skills panel hooks with a rebirth cost that charges both levels and an item. The
 * tests check the cost label's text, its position and when it is hidden; the texts of the prestige
 * and rebirth confirm dialogs; where a rebirth's success or failure is reported; and the kill XP
 * line that is shown either on its own or appended to an existing damage-share message. Every test
 * sets SkillsReworkedApi.Progress for the local player and removes it at the end, so tests do not
 * see each other's level.
 */
using System.Linq;
using SeneaLUI.Inv;
using SkillsReworked.Api;
using SkillsReworked.Bootstrap;
using SkillsReworked.Systems.Progression;
using SkillsReworked.UI.SkillPanel;
using TMPro;
using UnityEngine;
using Xunit;
using static CyveTix.Tests.World;

namespace CyveTix.Tests
{
    [Collection("Plugin")]
    public class SkillsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with mode Both, a loss
        /// of 2 levels and a cost of 50 Coins, even if an earlier test changed the mode.
        /// </summary>
        public SkillsTests(PluginFixture f)
        {
            ModConfig.RebirthCostEnabled = true;
            ModConfig.RebirthCostModeSetting = RebirthCostMode.Both;
            ModConfig.RebirthLevelLoss = 2;
            ModConfig.RebirthItemName = "Coins";
            ModConfig.RebirthItemAmount = 50;
        }

        private static SkillsView View => Find("Skills").GetComponent<SkillsView>();

        private static ItemDrop.ItemData Coins(int n)
        {
            // The drop prefab is named "Coins" to match RebirthItemName, so this stack counts
            // toward the rebirth cost.
            var coins = new ItemDrop.ItemData { m_stack = n, m_dropPrefab = new GameObject("Coins") };
            coins.m_shared.m_name = "$item_coins";
            Me.GetInventory().AddItem(coins);
            return coins;
        }

        [Fact]
        public void RebirthCostShowsBesidePrestigeOrRebirthOutsideResetMode()
        {
            InventoryGui.instance.Show(null);
            Frame.Step();
            SkillsView view = View;
            var label = view.transform.Find("HudLayout_RebirthCost").GetComponent<TextMeshProUGUI>();
            Assert.True(label.gameObject.activeSelf);
            Assert.Equal("Cost: 2 Levels, 50 Coins", label.text);
            // With the prestige button shown, the label sits at x = 230 + 120 + 10 = 360. With it
            // hidden, the label moves to 100 + 120 + 10 = 230.
            Assert.Equal(230f + 120f + 10f, label.rectTransform.anchoredPosition.x);

            view.PrestigeShown = false;
            Frame.Step();
            Assert.Equal(100f + 120f + 10f, label.rectTransform.anchoredPosition.x);
            view.PrestigeShown = true;

            // Any nonzero Allocated hides the label on the next frame.
            SkillUiController.Allocated = 3;
            Frame.Step();
            Assert.False(label.gameObject.activeSelf);
            SkillUiController.Allocated = 0;

            // LevelOnly drops the item part of the cost from the text.
            ModConfig.RebirthCostModeSetting = RebirthCostMode.LevelOnly;
            Frame.Step();
            Assert.Equal("Cost: 2 Levels", label.text);

            using (Set(CyveTixPlugin.ShowRebirthCost, false))
            {
                // Turning the setting off hides the label at once, before any frame runs, and the
                // next frame does not show it again.
                Assert.False(label.gameObject.activeSelf);
                Frame.Step();
                Assert.False(label.gameObject.activeSelf);
            }
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void ConfirmDialogsReadOurPrestigeAndRebirthTexts()
        {
            // At prestige 2 the dialog describes reaching prestige 3.
            SkillsReworkedApi.Progress[Me] = new PlayerProgress { Level = 10, Prestige = 2 };
            SkillsView view = View;
            view.ClickPrestige();
            Assert.Equal(SkillsConfirmMessages.PrestigeBody(3), view.DialogBody);
            view.ClickRebirth();
            // The rebirth body is built from the configured level loss and item amount.
            Assert.Equal(SkillsConfirmMessages.RebirthBody(2, 50), view.DialogBody);
            using (Set(CyveTixPlugin.ShowRebirthCostInDialog, false))
            {
                view.ClickRebirth();
                Assert.Equal("Start over with your skill points returned?", view.DialogBody);
            }
            SkillsReworkedApi.Progress.Remove(Me);
        }

        [Fact]
        public void RebirthResultGoesToChatAndCentreOrBackIntoTheDialog()
        {
            SkillsReworkedApi.Progress[Me] = new PlayerProgress { Level = 10 };
            var coins = Coins(60);
            SkillsView view = View;
            view.ClickRebirth();
            // With 60 Coins and level 10, the rebirth succeeds and takes the level to 10 − 2 = 8.
            // The result goes both to the end of the chat output and to the centre message.
            view.Confirm();
            const string done = "Rebirth complete.\nYour skill points are free to spend again.";
            Assert.Equal(8, SkillsReworkedApi.GetLevel(Me));
            Assert.EndsWith(done, Chat.instance.m_output.text);
            Assert.Equal(done, MessageHud.instance.m_messageText.text);

            // The first rebirth left the stack short of 50 Coins, so this one fails. The failure
            // text goes back into the still-open dialog and also to chat.
            view.ClickRebirth();
            view.Confirm();
            GameObject dialog = SkillUiController._rebirthDialogRoot;
            Assert.True(dialog.activeSelf);
            Assert.Equal("Rebirth needs 50 Coins.", dialog.GetComponentInChildren<TextMeshProUGUI>(true).text);
            Assert.EndsWith("Rebirth needs 50 Coins.", Chat.instance.m_output.text);
            dialog.SetActive(false);
            Me.GetInventory().RemoveItem(coins);
            SkillsReworkedApi.Progress.Remove(Me);
        }

        private static Character Greydwarf()
        {
            // Spawns a Greydwarf 5 units away with 40 health, and steps one frame before
            // returning.
            var g = Spawn<Character>("Greydwarf_clone", 5f);
            g.m_name = "Greydwarf";
            g.m_health = g.m_currentHealth = 40f;
            Frame.Step();
            return g;
        }

        private static void Hit(Character target, Character attacker, float damage)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        [Fact]
        public void KillXpShowsNameShareAndScaledXpOrJoinsADamageShareLine()
        {
            SkillsReworkedApi.Progress[Me] = new PlayerProgress { Level = 3 };
            var wolf = Spawn<Character>("Wolf", 6f);
            var queue = MessageHud.instance.m_msgQeue;
            queue.Clear();
            using (Set(CyveTixPlugin.ShowKillXp, true))
            {
                var g = Greydwarf();
                // Of the 40 damage, the player dealt 25.2, which is the 63% share in the message;
                // the wolf's 14.8 does not count toward it. The player's XP afterwards must equal
                // the 3.4 shown.
                Hit(g, wolf, 14.8f);
                Hit(g, Me, 25.2f);
                // Ten frames leave time for the kill XP message to be queued.
                Frame.Steps(10);
                Assert.Equal("Greydwarf  63%  +3.4 XP", queue.Single().m_text);
                Assert.Equal(3.4f, SkillsReworkedApi.GetXp(Me), 3);

                queue.Clear();
                g = Greydwarf();
                Hit(g, Me, 40f);
                Frame.Step();
                // An existing top-left message that names the creature gets the XP appended, so no
                // second line is queued.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Greydwarf slain 100%");
                Frame.Steps(10);
                Assert.Equal("Greydwarf slain 100%  +3.4 XP", queue.Single().m_text);

                queue.Clear();
                g = Greydwarf();
                Hit(g, Me, 40f);
                Frame.Step();
                // A message that does not name the creature stays as it is, and the XP arrives as
                // its own line after it.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Combo 150%");
                Frame.Steps(10);
                Assert.Equal(new[] { "Combo 150%", "Greydwarf  100%  +3.4 XP" }, queue.Select(m => m.m_text));
            }
            // The wolf and the progress entry are removed so other tests see no leftover creature
            // or level.
            queue.Clear();
            Object.Destroy(wolf.gameObject);
            SkillsReworkedApi.Progress.Remove(Me);
        }
    }
}
