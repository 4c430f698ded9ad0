/*
 * Tests the character stats window that opens from its own character tab. It covers how the tab is
 * registered and ordered, the player values shown in each section, toggling with the hotkey,
 * dragging by the title bar with the position kept across reopening, where the portrait comes from
 * and when a new shot is taken, and the talent spec header and guardian power rows. The helpers
 * read the built UI only through GameObject names such as "row", "label", "value" and "heading".
 * Each test enables StatsTab in a using scope and puts the player, inventory and ObjectDB back the
 * way they were before leaving.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SeneaL.API;
using SeneaLUI.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CyveTix.Tests.World;

namespace CyveTix.Tests
{
    [Collection("Plugin")]
    public class StatsTests
    {
        public StatsTests(PluginFixture f) { }

        private static CharacterTab StatsTab => CharacterTabs.All.First(t => t.Id == "teltebex_stats");
        /// <summary>
        /// Gives null until the window has been built under InventoryGui.
        /// </summary>
        private static GameObject Window => InventoryGui.instance.transform.Find("CyveTix_Stats")?.gameObject;

        /// <summary>
        /// Groups rows by their label text. Rows that share a label, such as buff and power rows
        /// whose label is empty, are joined with "|" in hierarchy order.
        /// </summary>
        private static Dictionary<string, string> Rows() =>
            Window.GetComponentsInChildren<Transform>(true).Where(t => t.name == "row")
                .GroupBy(r => r.Find("label").GetComponent<TextMeshProUGUI>().text)
                .ToDictionary(g => g.Key, g => string.Join("|", g.Select(r => r.Find("value").GetComponent<TextMeshProUGUI>().text)));

        private static string Header(string path) => Window.GetComponentsInChildren<Transform>(true).First(t => t.name == path).GetComponent<TextMeshProUGUI>().text;

        private static void Open()
        {
            InventoryGui.instance.Show(null);
            Frame.Step();
            StatsTab.Open();
            Frame.Step();
        }

        [Fact]
        public void StatsTabOpensTheWindowWithThePlayersValues()
        {
            using (Set(CyveTixPlugin.StatsTab, true))
            {
                Frame.Step();
                // Another mod's tab with Order 500 is added first. The stats tab's entry in
                // TabsView.Order (7 plus its index in CharacterTabs.All) must still come last and
                // have an icon sprite.
                CharacterTabs.Add("other.mod", "other_tab", () => "Other", () => { }).Order = 500;
                Assert.Equal("user-circle", StatsTab.IconName);
                InventoryGui.instance.Show(null);
                Frame.Step();
                var tabs = Find("Tabs").GetComponent<TabsView>();
                Assert.Equal(7 + CharacterTabs.All.IndexOf(StatsTab), tabs.Order.Last());
                Assert.NotNull(tabs.Buttons.Last().GetComponent<Image>().sprite);

                Me.m_health = 110f;
                Me.m_currentHealth = 75f;
                // The chest provides the 24 armor and the whole carried weight of 10; the shield
                // adds 28 block and no weight.
                var chest = Wear(new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Chest, m_armor = 24, m_weight = 10f } });
                var shield = Wear(new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Shield, m_blockPower = 28f, m_weight = 0f } });
                Me.m_damageModifiers.m_fire = HitData.DamageModifier.Resistant;
                Me.m_skillLevels[Skills.SkillType.Swords] = 23f;
                var mead = new ItemDrop.ItemData();
                mead.m_shared.m_name = "Honey mead";
                // A burn time of 1200 s shows as "20m 0s".
                mead.m_shared.m_foodBurnTime = 1200f;
                Me.EatFood(mead);
                var rested = ScriptableObject.CreateInstance<StatusEffect>();
                rested.name = rested.m_name = "Rested";
                rested.m_ttl = 300f;
                Me.GetSEMan().AddStatusEffect(rested);

                tabs.Buttons.Last().GetComponent<Button>().onClick.Invoke();
                Frame.Step();
                Assert.True(Window.activeSelf);
                Assert.Equal("Tester", Header("name"));
                var headings = Window.GetComponentsInChildren<Transform>(true).Where(t => t.name == "heading").Select(t => t.GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(new[] { "Vitals", "Defense", "Inventory & mobility", "Buffs & status", "Skills" }, headings);
                var rows = Rows();
                Assert.Equal("75 / 110", rows["Health:"]);
                Assert.Equal(("24", "28"), (rows["Total armor:"], rows["Block:"]));
                Assert.Equal("Fire (Resistant)", rows["Resistances:"]);
                Assert.Equal("10 / 300 kg", rows["Weight:"]);
                Assert.Equal("Honey mead  20m 0s", rows["Food:"]);
                Frame.Step(30f);
                // Rows() is read again because the earlier dictionary is a snapshot. After the
                // 30-second step the row reads 19m 29s.
                Assert.Equal("Honey mead  19m 29s", Rows()["Food:"]);
                // Rested shows in an empty-label row, and its text starts with the effect name
                // followed by two spaces.
                Assert.Contains("Rested  ", rows[""]);
                Assert.Equal("23", rows["Swords:"]);

                // F7 closes the open window and then opens it again, each time after a frame step.
                CyveTixPlugin.StatsHotkey.Value = new KeyboardShortcut(KeyCode.F7);
                Input.Tap(KeyCode.F7);
                Frame.Step();
                Assert.False(Window.activeSelf);
                Input.Tap(KeyCode.F7);
                Frame.Step();
                Assert.True(Window.activeSelf);

                var title = (RectTransform)Window.transform.Find("titleBar");
                var c = new Vector3[4];
                title.GetWorldCorners(c);
                Vector2 start = ((RectTransform)Window.transform).anchoredPosition;
                // The mouse is pressed at the centre of the title bar, moved by (−200, 40) over
                // one frame and then released. The window must move by exactly that offset.
                Input.mousePosition = (c[0] + c[2]) / 2f;
                Input.Press(KeyCode.Mouse0);
                Frame.Step();
                Input.mousePosition += new Vector3(-200f, 40f);
                Frame.Step();
                Input.Release(KeyCode.Mouse0);
                Frame.Step();
                Vector2 moved = ((RectTransform)Window.transform).anchoredPosition;
                Assert.Equal(start + new Vector2(-200f, 40f), moved);

                InventoryGui.instance.Hide();
                Frame.Step();
                Assert.False(Window.activeSelf);
                ((RectTransform)Window.transform).anchoredPosition = Vector2.zero;
                Open();
                Assert.Equal(moved, ((RectTransform)Window.transform).anchoredPosition);

                // Turning the setting off closes the window and drops the stats tab's entry from
                // the tab order.
                CyveTixPlugin.StatsTab.Value = false;
                Frame.Step();
                Assert.False(Window.activeSelf);
                Assert.DoesNotContain(7 + CharacterTabs.All.IndexOf(StatsTab), tabs.Order);

                // Takes off the gear, clears foods and Rested, and resets health and the hotkey,
                // so later tests see a plain player.
                InventoryGui.instance.Hide();
                Drop(chest);
                Drop(shield);
                Me.GetFoods().Clear();
                Me.GetSEMan().RemoveStatusEffect(rested);
                Me.m_currentHealth = 100f;
                Me.m_health = 100f;
                CyveTixPlugin.StatsHotkey.Value = KeyboardShortcut.Empty;
            }
        }

        [Fact]
        public void PortraitIsTheCharacterShotTheSteamAvatarOrAFlatColour()
        {
            using (Set(CyveTixPlugin.StatsTab, true))
            {
                Frame.Step();
                // While dedicated is set, the portrait is the Steam avatar, whose width matches
                // SteamUtils.AvatarSize.
                ZNet.instance.m_dedicated = true;
                Me.SetHairColor(new Vector3(0.2f, 0.1f, 0f));
                Open();
                var portrait = Window.GetComponentsInChildren<RawImage>(true).First(r => r.name == "portrait");
                Assert.Equal(Steamworks.SteamUtils.AvatarSize, portrait.texture.width);

                ZNet.instance.m_dedicated = false;
                InventoryGui.instance.Hide();
                Open();
                // Four frames let the character shot render. The result is a 128×128 texture whose
                // centre pixel is an opaque, non-black backdrop.
                Frame.Steps(4);
                var shot = (Texture2D)portrait.texture;
                Assert.Equal("TalmeVik_CharPortrait", shot.name);
                Assert.Equal((128, 128), (shot.width, shot.height));
                Color32 backdrop = shot.GetPixel(64, 64);
                Assert.True(backdrop.a == 255 && (backdrop.r > 0 || backdrop.g > 0 || backdrop.b > 0));

                // A new look on a dedicated server shows the Steam avatar; the old look brings the
                // cached shot back; a new helmet takes a new shot.
                Me.SetHairColor(new Vector3(0.3f, 0.1f, 0f));
                ZNet.instance.m_dedicated = true;
                InventoryGui.instance.Hide();
                Open();
                Assert.Equal(Steamworks.SteamUtils.AvatarSize, portrait.texture.width);
                Me.SetHairColor(new Vector3(0.2f, 0.1f, 0f));
                ZNet.instance.m_dedicated = false;
                InventoryGui.instance.Hide();
                Open();
                // The same look brings back the very same cached texture object.
                Assert.Same(shot, portrait.texture);
                // A new helmet, and then a new cape, each change the look enough to take a fresh
                // shot.
                var helmet = Wear(new ItemDrop.ItemData { m_dropPrefab = new GameObject("HelmetBronze"), m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Helmet } });
                InventoryGui.instance.Hide();
                Open();
                Frame.Steps(4);
                Assert.NotSame(shot, portrait.texture);
                Assert.Equal("TalmeVik_CharPortrait", portrait.texture.name);
                var helmetShot = portrait.texture;
                var cape = Wear(new ItemDrop.ItemData { m_dropPrefab = new GameObject("CapeDeerHide"), m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Shoulder } });
                InventoryGui.instance.Hide();
                Open();
                Frame.Steps(4);
                Assert.NotSame(helmetShot, portrait.texture);

                // The studio goes with its scene; the next shot builds a new one and the old
                // render target is released.
                GameObject studio = Find("CyveTix_PortraitStudio");
                // The target is read before the studio is destroyed. Unity's == on a destroyed
                // object then compares equal to null, which shows the old target was released.
                RenderTexture target = studio.GetComponentInChildren<Camera>(true).targetTexture;
                Object.Destroy(studio);
                Drop(helmet);
                Drop(cape);
                InventoryGui.instance.Hide();
                Open();
                Frame.Steps(4);
                Assert.NotNull(Find("CyveTix_PortraitStudio"));
                Assert.True(target == null);

                using (Set(CyveTixPlugin.StatsPortrait, false))
                {
                    InventoryGui.instance.Hide();
                    Open();
                    Assert.Null(portrait.texture);
                    // With the portrait turned off, no texture is set and the image shows this
                    // flat colour.
                    Assert.Equal(new Color(0.15f, 0.12f, 0.08f, 1f), portrait.color);
                }
                InventoryGui.instance.Hide();
            }
        }

        [Fact]
        public void TalentSpecLineAndGuardianPowersInTheHeaderAndBuffs()
        {
            // Talent ranks are cleared first, so the spec header starts out hidden.
            var ranks = Core.TalentRuntimeService.Get(Me).State.Ranks;
            ranks.Clear();
            // The two power status effects are registered in ObjectDB so the comma-separated
            // guardian power names below resolve to display names.
            var powers = new[] { ("GP_Eikthyr", "Eikthyr"), ("GP_TheElder", "The Elder") }.Select(p =>
            {
                var se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = p.Item1;
                se.m_name = p.Item2;
                ObjectDB.instance.m_StatusEffects.Add(se);
                return se;
            }).ToList();
            Me.SetGuardianPower("GP_Eikthyr,GP_TheElder");
            using (Set(CyveTixPlugin.StatsTab, true))
            {
                Frame.Step();
                Open();
                // With no talent ranks, the spec header object is inactive.
                Assert.False(Window.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "spec").gameObject.activeSelf);
                var rows = Rows();
                // Each power adds a name row and a passive row, all with empty labels, in the
                // order set.
                Assert.Contains("Eikthyr · Passive|· Passive: +10% movement speed|The Elder · Passive|· Passive: +15% chop damage", rows[""]);

                // Warrior has 2 ranks against Ranger's 1, so the header reads "Warrior spec".
                ranks["warrior_5"] = 2;
                ranks["ranger_1"] = 1;
                InventoryGui.instance.Hide();
                Open();
                Assert.Equal("Warrior spec", Header("spec"));

                // Ranger now totals 4 ranks, against Mystic's 3 and Warrior's 2, and the header
                // becomes "Ranger focus".
                ranks["ranger_6"] = 3;
                ranks["mystic_6"] = 3;
                InventoryGui.instance.Hide();
                Open();
                Assert.Equal("Ranger focus", Header("spec"));

                using (Set(CyveTixPlugin.StatsGuardianPowers, false))
                {
                    InventoryGui.instance.Hide();
                    Open();
                    // With guardian powers off and no buffs active, no empty-label row is left.
                    Assert.False(Rows().ContainsKey(""));
                }
                InventoryGui.instance.Hide();
            }
            // Ranks, the guardian power and the added status effects are removed so other tests
            // see the default state.
            ranks.Clear();
            Me.SetGuardianPower("");
            foreach (var se in powers) ObjectDB.instance.m_StatusEffects.Remove(se);
        }
    }
}
