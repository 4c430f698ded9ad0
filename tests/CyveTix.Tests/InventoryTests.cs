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

        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, string prefab = null)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            if (prefab != null) item.m_dropPrefab = new GameObject(prefab);
            return item;
        }

        private static void Drop(ItemDrop.ItemData item)
        {
            Me.UnequipItem(item);
            Me.GetInventory().RemoveItem(item);
        }

        private static Transform Chip(string name) => Find(name).transform;
        private static string Caption(Transform chip) => chip.Find("t").GetComponent<TextMeshProUGUI>().text;

        [Fact]
        public void BackpackChipSitsRightOfTheContainerTitleAndHidesTheWornPack()
        {
            var pack = Item("$item_backpack_meadows", ItemDrop.ItemData.ItemType.Shoulder, "BackpackMeadows");
            Me.GetInventory().AddItem(pack);
            Me.EquipItem(pack);
            var bag = Spawn<Container>("bag");
            bag.m_name = "Backpack";
            InventoryGui.instance.Show(bag);
            Frame.Steps(2);

            Transform chip = Chip("CyveTix_BackpackMesh");
            var sub = chip.parent.Find("sub").GetComponent<TextMeshProUGUI>();
            Assert.Equal("Hide Backpack", Caption(chip));
            Assert.Equal(sub.rectTransform.anchoredPosition.x + sub.preferredWidth + 6f, ((RectTransform)chip).anchoredPosition.x);
            var mesh = Me.GetComponent<VisEquipment>().transform.Find("BackpackMeadows").GetComponentInChildren<Renderer>(true);
            Assert.True(mesh.enabled);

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
            var quiver = Item("$item_quiver_leather", ItemDrop.ItemData.ItemType.Utility, "QuiverLeather");
            Me.GetInventory().AddItem(quiver);
            Me.EquipItem(quiver);
            InventoryGui.instance.Show(null);
            Frame.Steps(2);

            Transform chip = Chip("CyveTix_QuiverMesh");
            var title = chip.parent.Find("QuiverTitle").GetComponent<TextMeshProUGUI>();
            Assert.Equal("Hide Quiver", Caption(chip));
            Assert.Equal(title.rectTransform.anchoredPosition.x + title.preferredWidth + 6f, ((RectTransform)chip).anchoredPosition.x);
            var renderers = BetterArchery.BetterArchery.QuiverGO.GetComponentsInChildren<Renderer>(true);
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
            using (Set(CyveTixPlugin.WishboneInKeySlot, true))
            {
                Assert.True(Slots.IsKey(wish));
                Assert.False(Slots.IsCharm(wish));
                Assert.Equal(-1, Slots.SlotRaw(wish));
                Assert.True(Slots.Accepts(Slots.Charm, wish));

                Assert.False(Me.EquipItem(wish));
                Assert.False(wish.m_equipped);
                Assert.True(Slots.IsKeyCell(inv, wish.m_gridPos.x, wish.m_gridPos.y));
                System.Threading.Thread.Sleep(1100);
                Frame.Step();
                Assert.True(Me.GetSEMan().HaveStatusEffect(finder.NameHash()));
            }
            System.Threading.Thread.Sleep(1100);
            Frame.Step();
            Assert.False(Me.GetSEMan().HaveStatusEffect(finder.NameHash()));
            Assert.True(Me.EquipItem(wish));
            Assert.True(wish.m_equipped);
            Drop(wish);
        }

        [Fact]
        public void PickaxesAreToolsAndOneHandedAxesJoinTheToolsFilter()
        {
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
            Assert.Equal(2, Slots.Category(pick.m_itemData));

            var view = new CraftView();
            view.Rebuild();
            view.Select(2);
            Assert.Equal(new[] { axe.m_itemData, pick.m_itemData }, view.Shown.Select(r => r.Item));
            Assert.Equal(0, view.Rows.First(r => r.Item == axe.m_itemData).Cat);
            view.Select(0);
            Assert.Equal(new[] { axe.m_itemData, sword.m_itemData }, view.Shown.Select(r => r.Item));

            recipes.RemoveAll(r => r.m_item == pick);
            view.Rebuild();
            Assert.True(view.ChipsShown[3] && view.CategoriesOn);
            recipes.Clear();
        }

        private static Tip Combat()
        {
            var tip = new Tip { Title = "Sword", Sub = "One-handed" };
            tip.Head("Damage");
            tip.Add("Slash", "55");
            tip.Head("Stats");
            for (int i = 0; i < 6; i++) tip.Add("Stat number " + i, "10");
            tip.Head("Magic Effects");
            tip.Add("Fire damage", "+12%");
            tip.Add("Movement speed", "+5%");
            tip.Head("Set");
            tip.Add("Bronze set", "");
            tip.Split = (tip.Rows.Count + 1) / 2;
            tip.Version = 1;
            return tip;
        }

        private static int IndexOf(Tip tip, string head) => tip.Rows.FindIndex(r => r.Head && r.Label == head);

        private static (string, int) Layout(Tip tip) => (string.Join("|", tip.Rows.Select(r => r.Label)), tip.Split);

        [Fact]
        public void TooltipKeepsCombatLeftAndBalancesTheRestPerSetting()
        {
            var tip = Combat();
            Tooltip.Build(tip);
            Assert.Equal(0, IndexOf(tip, "Damage"));
            Assert.True(IndexOf(tip, "Magic Effects") < tip.Split);
            Assert.True(IndexOf(tip, "Set") < tip.Split);
            Assert.True(IndexOf(tip, "Stats") >= tip.Split);
            Assert.StartsWith("Damage\nSlash 55", Tooltip.LeftText);
            var first = Layout(tip);

            using (Set(CyveTixPlugin.ItemTipOverflow, ItemTipLeftOverflow.Set))
            {
                tip = Combat();
                Tooltip.Build(tip);
                Assert.True(IndexOf(tip, "Magic Effects") >= tip.Split);
                Assert.True(IndexOf(tip, "Stats") < tip.Split);
            }
            using (Set(CyveTixPlugin.ItemTipOverflow, ItemTipLeftOverflow.SplitEqually))
            {
                tip = Combat();
                var built = Layout(tip);
                Tooltip.Build(tip);
                Assert.Equal(built, Layout(tip));
            }
            tip = Combat();
            Tooltip.Build(tip);
            Tooltip.Build(tip);
            Assert.Equal(first, Layout(tip));
            Tooltip.Hide();
        }

        [Fact]
        public void TooltipShowsTheItemIconLeftOfTheTypeLine()
        {
            var item = Item("Bronze sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            item.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), Vector2.zero) };
            Tooltip.ShowItem(item);
            var panel = Find("SeneaLUI_Tooltip").transform;
            var icon = panel.Find("CyveTix_TipItemIcon").GetComponent<Image>();
            var sub = panel.Find("sub").GetComponent<TextMeshProUGUI>();
            Assert.True(icon.gameObject.activeSelf);
            Assert.Same(item.GetIcon(), icon.sprite);
            Assert.Equal(new Vector2(13f, 13f), icon.rectTransform.sizeDelta);
            Assert.Equal(10f + 13f + 3f, sub.rectTransform.anchoredPosition.x);

            using (Set(CyveTixPlugin.ShowTooltipItemIcon, false))
            {
                Tooltip.ShowItem(item);
                Assert.False(icon.gameObject.activeSelf);
                Assert.Equal(10f, sub.rectTransform.anchoredPosition.x);
            }
            Tooltip.Hide();
        }
    }
}
