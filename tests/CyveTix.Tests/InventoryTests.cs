/*
 * Tests the inventory-screen additions: chips that hide the worn backpack and quiver meshes, the
 * wishbone moving into the key pouch, pickaxes and one-handed axes in the craft view's tool
 * filter, and the two-column item tooltip with its icon. Items are built by hand with Item and
 * then worn, dropped or added to the player's inventory through World helpers. Each test opens
 * InventoryGui and drives clicks and pointer moves with PointAt and Click, then reads the UI mod's
 * components and the game objects they change. Every test hides the GUI and removes its items at
 * the end, because the player is shared across the "Plugin" collection.
 */
using System.Linq;
using SeneaLUI.Components;
using SeneaLUI.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CyveTix.Tests.World;

namespace CyveTix.Tests
{
    [Collection("Plugin")]
    public class InventoryTests
    {
        public InventoryTests(PluginFixture f) { }

        /// <summary>
        /// Builds a bare item. The optional prefab becomes a new GameObject of that name, and that
        /// name is what reappears as the child found under VisEquipment.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, string prefab = null)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            if (prefab != null) item.m_dropPrefab = new GameObject(prefab);
            return item;
        }

        private static Transform Chip(string name) => Find(name).transform;
        /// <summary>
        /// A chip's caption is the text component on its child named "t".
        /// </summary>
        private static string Caption(Transform chip) => chip.Find("t").GetComponent<TextMeshProUGUI>().text;

        [Fact]
        public void BackpackChipSitsRightOfTheContainerTitleAndHidesTheWornPack()
        {
            // A container named "Backpack" is opened, so the chip has the container's "sub" title
            // to sit beside.
            var bag = Spawn<Container>("bag");
            bag.m_name = "Backpack";
            InventoryGui.instance.Show(bag);
            Frame.Step();
            var pack = Wear(Item("$item_backpack_meadows", ItemDrop.ItemData.ItemType.Shoulder, "BackpackMeadows"));

            Transform chip = Chip("CyveTix_BackpackMesh");
            var sub = chip.parent.Find("sub").GetComponent<TextMeshProUGUI>();
            Assert.Equal("Hide Backpack", Caption(chip));
            // The chip's x equals the title's x plus the title's preferred width plus a 6-unit
            // gap.
            Assert.Equal(sub.rectTransform.anchoredPosition.x + sub.preferredWidth + 6f, ((RectTransform)chip).anchoredPosition.x);
            var mesh = Me.GetComponent<VisEquipment>().transform.Find("BackpackMeadows").GetComponentInChildren<Renderer>(true);
            Assert.True(mesh.enabled);

            // Clicking the chip flips ShowBackpackMesh to false, disables the pack's renderer and
            // changes the caption; a second click reverses all three.
            chip.GetComponent<Button>().onClick.Invoke();
            Frame.Step();
            Assert.False(BackpackMeshToggle.ShowBackpackMesh.Value);
            Assert.False(mesh.enabled);
            Assert.Equal("Show Backpack", Caption(chip));

            chip.GetComponent<Button>().onClick.Invoke();
            Frame.Step();
            Assert.True(mesh.enabled);
            Assert.Equal("Hide Backpack", Caption(chip));

            InventoryGui.instance.Hide();
            Drop(pack);
            Frame.Step();
        }

        [Fact]
        public void QuiverChipHidesTheBetterArcheryQuiver()
        {
            InventoryGui.instance.Show(null);
            Frame.Step();
            var quiver = Wear(Item("$item_quiver_leather", ItemDrop.ItemData.ItemType.Utility, "QuiverLeather"));

            Transform chip = Chip("CyveTix_QuiverMesh");
            var title = chip.parent.Find("QuiverTitle").GetComponent<TextMeshProUGUI>();
            Assert.Equal("Hide Quiver", Caption(chip));
            Assert.Equal(title.rectTransform.anchoredPosition.x + title.preferredWidth + 6f, ((RectTransform)chip).anchoredPosition.x);
            var renderers = BetterArchery.BetterArchery.QuiverGO.GetComponentsInChildren<Renderer>(true);
            // The BetterArchery quiver object has two renderers, and the chip toggles both of
            // them.
            Assert.Equal(2, renderers.Length);

            chip.GetComponent<Button>().onClick.Invoke();
            Frame.Steps(2);
            Assert.All(renderers, r => Assert.False(r.enabled));
            Assert.Equal("Show Quiver", Caption(chip));

            chip.GetComponent<Button>().onClick.Invoke();
            Frame.Step();
            Assert.All(renderers, r => Assert.True(r.enabled));
            InventoryGui.instance.Hide();
            Drop(quiver);
            Frame.Step();
        }

        [Fact]
        public void WishboneGoesToTheKeyPouchAndKeepsItsFinderEffect()
        {
            var finder = ScriptableObject.CreateInstance<StatusEffect>();
            finder.name = "Wishbone";
            var wish = Item("$item_wishbone", ItemDrop.ItemData.ItemType.Utility, "Wishbone");
            wish.m_shared.m_equipStatusEffect = finder;
            Inventory inv = Me.GetInventory();
            inv.AddItem(wish, new Vector2i(0, 1));
            InventoryGui.instance.Show(null);
            Frame.Step();
            using (Set(CyveTixPlugin.WishboneInKeySlot, true))
            {
                // With WishboneInKeySlot on, the wishbone counts as a key rather than a charm and
                // has no raw slot (-1), yet the charm slot still accepts it.
                Assert.True(Slots.IsKey(wish));
                Assert.False(Slots.IsCharm(wish));
                Assert.Equal(-1, Slots.SlotRaw(wish));
                Assert.True(Slots.Accepts(Slots.Charm, wish));

                // Opening the inventory has moved the wishbone into a key-pouch cell.
                Vector2i key = wish.m_gridPos;
                Assert.True(Slots.IsKeyCell(inv, key.x, key.y));
                PointAt(key);
                // A right-click in the key pouch neither equips the wishbone nor moves it.
                Click(KeyCode.Mouse1);
                Assert.False(wish.m_equipped);
                Assert.Equal(key, wish.m_gridPos);
                // After 1.1 s of wall-clock time and a frame, the finder effect is active even
                // though the wishbone is not equipped.
                System.Threading.Thread.Sleep(1100);
                Frame.Step();
                Assert.True(Me.GetSEMan().HaveStatusEffect(finder.NameHash()));

                // A left-click picks the wishbone up as the drag item, and a second left-click
                // drops it at (3, 2).
                Click(KeyCode.Mouse0);
                Assert.Same(wish, InventoryGui.instance.GetDragItem());
                PointAt(new Vector2i(3, 2));
                Click(KeyCode.Mouse0);
                Assert.Null(InventoryGui.instance.GetDragItem());
                Assert.Equal(new Vector2i(3, 2), wish.m_gridPos);
            }
            // With the setting off and another 1.1 s gone, the effect is removed; a right-click
            // then equips the wishbone the normal way.
            System.Threading.Thread.Sleep(1100);
            Frame.Step();
            Assert.False(Me.GetSEMan().HaveStatusEffect(finder.NameHash()));
            Click(KeyCode.Mouse1);
            Assert.True(wish.m_equipped);
            InventoryGui.instance.Hide();
            Drop(wish);
        }

        [Fact]
        public void PickaxesAreToolsAndOneHandedAxesJoinTheToolsFilter()
        {
            // This local Drop spawns a world item with a recipe-ready ItemData; it hides
            // World.Drop inside this test.
            ItemDrop Drop(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill)
            {
                var drop = Spawn<ItemDrop>(name);
                drop.m_itemData = Item(name, type);
                drop.m_itemData.m_shared.m_skillType = skill;
                return drop;
            }
            var axe = Drop("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes);
            var pick = Drop("PickaxeBronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes);
            var sword = Drop("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords);
            var recipes = ObjectDB.instance.m_recipes;
            foreach (var d in new[] { axe, pick, sword })
            {
                var r = ScriptableObject.CreateInstance<Recipe>();
                r.m_item = d;
                recipes.Add(r);
            }
            // A two-handed pickaxe goes into category 2 even though its item type is a weapon.
            Assert.Equal(2, Slots.Category(pick.m_itemData));

            var view = Find("SeneaLUI_Inventory").GetComponent<InventoryView>().Craft;
            // Closed for a frame, then opened: the UI mod rebuilds its craft view.
            void Reopen()
            {
                InventoryGui.instance.Hide();
                Frame.Step();
                InventoryGui.instance.Show(null);
                Frame.Step();
            }
            Reopen();
            // Filter 2 lists the axe and the pickaxe. The axe's row keeps Cat 0, so filter 0 lists
            // it with the sword, and the pickaxe is not in filter 0.
            view.Select(2);
            Assert.Equal(new[] { axe.m_itemData, pick.m_itemData }, view.Shown.Select(r => r.Item));
            Assert.Equal(0, view.Rows.First(r => r.Item == axe.m_itemData).Cat);
            view.Select(0);
            Assert.Equal(new[] { axe.m_itemData, sword.m_itemData }, view.Shown.Select(r => r.Item));

            // Once the pickaxe recipe is removed, reopening still shows chip 3 with categories on.
            recipes.RemoveAll(r => r.m_item == pick);
            Reopen();
            Assert.True(view.ChipsShown[3] && view.CategoriesOn);
            InventoryGui.instance.Hide();
            Frame.Step();
            // Clears the whole recipe list that the test filled.
            recipes.Clear();
        }

        // An armour piece of a set, with two magic effects, in the player's bag at (4, 1).
        private static ItemDrop.ItemData Armour()
        {
            var mail = Item("Bronze chain mail", ItemDrop.ItemData.ItemType.Chest);
            mail.m_shared.m_armor = 24;
            mail.m_shared.m_setName = "Bronze armor set";
            EpicLoot.ItemDataExtensions.SetMagicItem(mail, new EpicLoot.MagicItem { Effects = { new EpicLoot.MagicItemEffect { EffectType = "Fire resistance", EffectValue = 12f },
                new EpicLoot.MagicItemEffect { EffectType = "Movement speed", EffectValue = 5f } } });
            Me.GetInventory().AddItem(mail, new Vector2i(4, 1));
            return mail;
        }

        // The pointer leaves for an empty cell (the tip hides) and comes back to (4, 1).
        private static void Hover()
        {
            PointAt(new Vector2i(5, 1));
            Assert.False(Tooltip.Visible);
            PointAt(new Vector2i(4, 1));
            Assert.True(Tooltip.Visible);
        }

        [Fact]
        public void TooltipKeepsCombatLeftAndBalancesTheRestPerSetting()
        {
            var mail = Armour();
            InventoryGui.instance.Show(null);
            Hover();
            // By default the combat sections, Defense and Magic Effects, are on the left, and
            // Stats opens the right column.
            Assert.StartsWith("Defense\nArmor 24", Tooltip.LeftText);
            Assert.Contains("Magic Effects\nFire resistance +12%", Tooltip.LeftText);
            Assert.StartsWith("Stats\nWeight 1.0", Tooltip.RightText);
            string left = Tooltip.LeftText;
            // The Set overflow mode moves Stats to the left column and puts Magic Effects first on
            // the right.
            using (Set(CyveTixPlugin.ItemTipOverflow, ItemTipLeftOverflow.Set))
            {
                Hover();
                Assert.Contains("Stats", Tooltip.LeftText);
                Assert.StartsWith("Magic Effects", Tooltip.RightText);
            }
            using (Set(CyveTixPlugin.ItemTipOverflow, ItemTipLeftOverflow.SplitEqually))
            {
                Hover();
                // SplitEqually leaves exactly Defense and Stats on the left.
                Assert.Equal("Defense\nArmor 24\nStats\nWeight 1.0\nStack 1", Tooltip.LeftText);
            }
            // Once the setting is restored, hovering again gives the same left text as before.
            Hover();
            Assert.Equal(left, Tooltip.LeftText);
            // Moving the pointer off-screen hides the tip on the next frame.
            Input.mousePosition = new Vector3(-100f, -100f);
            Frame.Step();
            Assert.False(Tooltip.Visible);
            InventoryGui.instance.Hide();
            Frame.Step();
            Me.GetInventory().RemoveItem(mail);
        }

        [Fact]
        public void TooltipShowsTheItemIconLeftOfTheTypeLine()
        {
            var item = Armour();
            item.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), Vector2.zero) };
            InventoryGui.instance.Show(null);
            Hover();
            var panel = Find("SeneaLUI_Tooltip").transform;
            var icon = panel.Find("CyveTix_TipItemIcon").GetComponent<Image>();
            var sub = panel.Find("sub").GetComponent<TextMeshProUGUI>();
            Assert.True(icon.gameObject.activeSelf);
            Assert.Same(item.GetIcon(), icon.sprite);
            // The 32 px sprite is drawn at 13 × 13, and the type line shifts to 10 + 13 + 3: the
            // padding, the icon width and a 3-unit gap.
            Assert.Equal(new Vector2(13f, 13f), icon.rectTransform.sizeDelta);
            Assert.Equal(10f + 13f + 3f, sub.rectTransform.anchoredPosition.x);

            using (Set(CyveTixPlugin.ShowTooltipItemIcon, false))
            {
                Hover();
                Assert.False(icon.gameObject.activeSelf);
                // With the icon off, the type line goes back to the bare padding of 10.
                Assert.Equal(10f, sub.rectTransform.anchoredPosition.x);
            }
            // Next a tip that is no item's, as the UI mod builds for other things.
            Hover();
            // A tip built directly, with no item behind it, hides the icon and keeps the title at
            // the padding of 10.
            Tooltip.Build(new Tip { Title = "Sneak" });
            Tooltip.Layout();
            Assert.False(icon.gameObject.activeSelf);
            Assert.Equal(10f, panel.Find("title").GetComponent<TextMeshProUGUI>().rectTransform.anchoredPosition.x);
            InventoryGui.instance.Hide();
            Frame.Step();
            Assert.False(Tooltip.Visible);
            Me.GetInventory().RemoveItem(item);
        }
    }
}
