/*
 * Drives the shard socket window through the test world. A magic sword and a plain club go into
 * the inventory, and the hotkey is pressed over each cell. Only the socketed sword opens the
 * window; the inventory's socket panel then moves under the window's "socketHost" and ShardUI
 * reports itself open. Each way of closing (Escape, the close button, hiding the inventory) must
 * return the panel to the inventory root. The drag handler must move the window by the pointer
 * delta, clamp it to a 1920-wide screen, and move it only when the drag starts near the top edge.
 */
using EpicLoot;
using EpicLoot.ShardStones;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static CyveTix.Tests.World;

namespace CyveTix.Tests
{
    [Collection("Plugin")]
    public class ShardWindowTests
    {
        public ShardWindowTests(PluginFixture f) { }

        /// <summary>
        /// Builds an epic MagicItem sword with the given socket count and places it in the given
        /// inventory cell.
        /// </summary>
        private static ItemDrop.ItemData Sword(int sockets, Vector2i at)
        {
            var sword = new ItemDrop.ItemData();
            sword.m_shared.m_name = "$item_sword_iron";
            sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            sword.SetMagicItem(new MagicItem { Rarity = ItemRarity.Epic, DisplayName = "Flaming Iron Sword", SocketCount = sockets });
            Me.GetInventory().AddItem(sword, at);
            return sword;
        }

        // The pointer rests on the item's cell and the hotkey goes down.
        private static void PressOn(Vector2i at)
        {
            PointAt(at);
            Click(KeyCode.E);
        }

        private static GameObject Window => Find("CyveTix_ShardSockets");
        /// <summary>
        /// The parent of this root shows whether the socket panel sits in the inventory or in the
        /// shard window.
        /// </summary>
        private static RectTransform PanelRoot => ShardSlotPanel.Get(InventoryGui.instance).Root;

        [Fact]
        public void HotkeyOpensAMovableWindowHoldingTheSocketPanelAndEachCloseHandsItBack()
        {
            var sword = Sword(3, new Vector2i(1, 0));
            var plain = new ItemDrop.ItemData();
            plain.m_shared.m_name = "$item_club";
            Me.GetInventory().AddItem(plain, new Vector2i(2, 0));
            Transform home = InventoryGui.instance.m_inventoryRoot.transform;
            using (Set(CyveTixPlugin.ShardSocketWindow, true))
            using (Set(CyveTixPlugin.ShardWindowPanelScale, 0.5f))
            {
                InventoryGui.instance.Show(null);
                Frame.Step();
                PressOn(new Vector2i(2, 0));
                // The club has no magic item, so the window either was never built or stays
                // inactive.
                Assert.True(Window == null || !Window.activeSelf);

                PressOn(new Vector2i(1, 0));
                GameObject win = Window;
                Assert.True(win.activeSelf);
                // The label joins the display name and the rarity with two spaces, a middle dot
                // and two spaces.
                Assert.Equal("Flaming Iron Sword  ·  Epic", win.transform.Find("label").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal("socketHost", PanelRoot.parent.name);
                Assert.True(ShardUI.IsOpen);

                var rt = (RectTransform)win.transform;
                var drag = win.GetComponent<EpicLootShardWindow.ShardWindowDrag>();
                Vector3 centre = rt.position;
                // The press lands 10 px below the top edge of the window, inside the strip that
                // starts a drag. From there a drag of (100, 50) moves the window by exactly that
                // amount from its centred start.
                drag.OnPointerDown(new PointerEventData(null) { position = centre + new Vector3(0f, rt.rect.height / 2f - 10f) });
                drag.OnDrag(new PointerEventData(null) { delta = new Vector2(100f, 50f) });
                Assert.Equal(new Vector2(100f, 50f), rt.anchoredPosition);
                drag.OnDrag(new PointerEventData(null) { delta = new Vector2(5000f, 0f) });
                // The window is drawn at scale 0.5, so the x position is clamped at half of (1920
                // minus the scaled width). For a width of 600 that gives (1920 − 300) / 2 = 810.
                Assert.Equal((1920f - rt.rect.width * 0.5f) / 2f, rt.anchoredPosition.x);
                drag.OnPointerUp(new PointerEventData(null));
                // This press lands at the window's centre, outside the drag strip, so the next
                // delta does not move the window and x stays at the clamp.
                drag.OnPointerDown(new PointerEventData(null) { position = rt.position });
                drag.OnDrag(new PointerEventData(null) { delta = new Vector2(-100f, 0f) });
                Assert.Equal((1920f - rt.rect.width * 0.5f) / 2f, rt.anchoredPosition.x);

                Input.Tap(KeyCode.Escape);
                Frame.Step();
                Assert.False(win.activeSelf);
                Assert.Same(home, PanelRoot.parent);
                Assert.False(ShardUI.IsOpen);

                PressOn(new Vector2i(1, 0));
                Assert.True(win.activeSelf);
                win.transform.Find("close").GetComponent<Button>().onClick.Invoke();
                Assert.False(win.activeSelf);
                Assert.Same(home, PanelRoot.parent);

                PressOn(new Vector2i(1, 0));
                Assert.True(win.activeSelf);
                InventoryGui.instance.Hide();
                Assert.False(win.activeSelf);
                Assert.Same(home, PanelRoot.parent);
            }
            // The items are removed so later tests in the collection start with the inventory they
            // expect.
            Me.GetInventory().RemoveItem(sword);
            Me.GetInventory().RemoveItem(plain);
        }
    }
}
