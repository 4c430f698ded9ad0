/*
 * Covers several HUD behaviours the plugin adds or changes: capping boss bars, the vital bar
 * height, compass placement, death pins shown on the compass, a ship hull meter, piece health text
 * and routing of centre messages. Tests create objects through World.Spawn, point the player's
 * hover, ship or health fields at them, change config, and step frames. They then inspect the
 * game's HUD components and the UI mod's views reached through HudRoot.Instance. Player fields,
 * spawned objects and cleared queues are put back at the end, because the "Plugin" collection
 * shares one world.
 */
using System.Linq;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CyveTix.Tests.World;

namespace CyveTix.Tests
{
    [Collection("Plugin")]
    public class HudTests
    {
        public HudTests(PluginFixture f) { }

        [Fact]
        public void BossBarsAreCappedHoveredThenAlertedThenNearest()
        {
            // Spawns five boss characters named by their second Spawn argument, each with a BaseAI
            // so one of them can be alerted.
            var bosses = new[] { 5f, 10f, 15f, 20f, 25f }.Select(d =>
            {
                var b = Spawn<Character>("Boss" + d, d);
                b.m_boss = true;
                b.m_name = "Boss" + d;
                b.gameObject.AddComponent<BaseAI>();
                return b;
            }).ToArray();
            bosses[3].GetBaseAI().SetAlerted(true);
            Me.m_hoveringCreature = bosses[4];
            using (Set(CyveTixPlugin.BossBarMaxVisible, 2))
            using (Set(CyveTixPlugin.BossBarShowHiddenCount, true))
            {
                Frame.Steps(2);
                // Collects every boss label, including inactive ones, by taking text components
                // whose parent is named "BossHud".
                var huds = EnemyHud.instance.m_hudRoot.GetComponentsInChildren<TextMeshProUGUI>(true).Where(t => t.transform.parent.name == "BossHud").ToArray();
                var shown = huds.Where(t => t.transform.parent.gameObject.activeSelf).Select(t => t.text).ToArray();
                // With a cap of 2, the hovered Boss25 and the alerted Boss20 are shown, and the
                // count of the three hidden bosses is appended to one label; the labels are sorted
                // because display order is not checked.
                Assert.Equal(new[] { "Boss20", "Boss25  (+3)" }, shown.OrderBy(s => s));
                Assert.Equal(3, huds.Count(t => !t.transform.parent.gameObject.activeSelf));

                BossBarView view = HudRoot.Instance.BossBars;
                Assert.Equal(new[] { bosses[0], bosses[1] }, view.Wanted);
                Assert.Equal(3, view.Extra);
            }
            Me.m_hoveringCreature = null;
            foreach (var b in bosses) Object.Destroy(b.gameObject);
            Frame.Step();
        }

        [Fact]
        public void VitalBarHeightIsCappedFromForty()
        {
            VitalsView vitals = HudRoot.Instance.Vitals;
            using (Set(CyveTixPlugin.HealthBarMaxHeight, 60f))
            {
                Frame.Step();
                // A cap of 60 sets the bar height to 60.
                Assert.Equal(60f, vitals._barH);
                Assert.Equal(60f, vitals.Health.Rect.sizeDelta.y);
                // Thin bars: Thick 12.5 gives 50 and the default Thick of 20 gives 80, so the
                // uncapped height is four times Thick and 50 stays under the cap.
                Style.Current.Thick = 12.5f;
                Frame.Step();
                Assert.Equal(50f, vitals._barH);
                // Puts Thick back to 20, which the next block and later tests rely on.
                Style.Current.Thick = 20f;
            }
            using (Set(CyveTixPlugin.HealthBarMaxHeight, 30f))
            {
                Frame.Step();
                // A cap of 30 still leaves the full 80, so caps below 40 are not applied.
                Assert.Equal(80f, vitals._barH);
            }
        }

        [Fact]
        public void CompassTopComesFromTheSettingTimesScale()
        {
            HudRoot.Scale = 1.5f;
            using (Set(CyveTixPlugin.CompassTop, 40f))
            {
                Frame.Step();
                CompassView c = HudRoot.Instance.Compass;
                // The top placement is the setting times the scale: 40 × 1.5 = 60. The strip is
                // anchored 60 down from the top.
                Assert.Equal((60f, 0f, 0f), (c.PlacedTop, c.PlacedRight, c.PlacedBottom));
                Assert.Equal(new Vector2(0f, -60f), c.Strip.anchoredPosition);
            }
            // Resets the shared scale, so later tests lay out at 1.
            HudRoot.Scale = 1f;
        }

        [Fact]
        public void DeathPinsAreCheckedAndShownOnTheCompass()
        {
            CompassView c = HudRoot.Instance.Compass;
            var pins = Minimap.instance.GetPins();
            // Sets health to zero and steps one frame; the newest pin in the list is the one
            // created for that death.
            Minimap.PinData Die()
            {
                Me.m_currentHealth = 0f;
                Frame.Step();
                return pins.Last();
            }
            Me.transform.position = new Vector3(5f, 0f, 7f);
            using (Set(CyveTixPlugin.DeathPinOnCompass, true))
            {
                var death = Die();
                // With the setting on, the death pin is at the player's position, is marked
                // checked, and appears in the compass pins.
                Assert.Equal((Minimap.PinType.Death, new Vector3(5f, 0f, 7f), true), (death.m_type, death.m_pos, death.m_checked));
                Assert.Contains(death, c.Pins());
                // A checked pin that is not a death pin is still left off the compass.
                var other = new Minimap.PinData { m_type = Minimap.PinType.Icon0, m_checked = true };
                pins.Add(other);
                Assert.DoesNotContain(other, c.Pins());
                pins.Remove(other);
            }
            // With the setting off, the death pin stays unchecked and is not on the compass.
            var stock = Die();
            Assert.False(stock.m_checked);
            Assert.DoesNotContain(stock, c.Pins());
            Me.transform.position = Vector3.zero;
        }

        [Fact]
        public void ShipHullMeterShowsWhileSteering()
        {
            var ship = Spawn<Ship>("Karve");
            var hull = ship.gameObject.AddComponent<WearNTear>();
            hull.m_health = 1000f;
            // 400 out of 1000 is a fill amount of 0.4.
            hull.m_currentHealth = 400f;
            Me.m_controlledShip = ship;
            using (Set(CyveTixPlugin.ShowShipHealth, true))
            {
                Frame.Steps(2);
                var root = Find("CyveTix_ShipHealth");
                Assert.True(root.activeInHierarchy);
                // The meter is parented beside the wind indicator, under the same parent.
                Assert.Same(HudRoot.Ship.Wind.parent, root.transform.parent);
                var fill = root.transform.Find("track/fill").GetComponent<Image>();
                Assert.Equal(0.4f, fill.fillAmount, 3);
                Assert.Equal(new Color(0.95f, 0.75f, 0.22f, 1f), fill.color);
                Assert.Equal("400/1000", root.GetComponentInChildren<TextMeshProUGUI>().text);

                // Colour thresholds: 0.4 and exactly 0.5 are amber, 0.501 is green, and 0.25 is
                // red.
                hull.m_currentHealth = 500f;
                Frame.Step();
                Assert.Equal(new Color(0.95f, 0.75f, 0.22f, 1f), fill.color);
                hull.m_currentHealth = 501f;
                Frame.Step();
                Assert.Equal(new Color(0.45f, 0.82f, 0.38f, 1f), fill.color);
                hull.m_currentHealth = 250f;
                Frame.Step();
                Assert.Equal(new Color(0.9f, 0.28f, 0.2f, 1f), fill.color);

                // Leaving the helm hides the meter on the next frame.
                Me.m_controlledShip = null;
                Frame.Step();
                Assert.False(root.activeSelf);
            }
            Object.Destroy(ship.gameObject);
        }

        [Fact]
        public void HoveredPieceShowsHealthAndPercentBesideTheBar()
        {
            var piece = Spawn<Piece>("wall");
            var wear = piece.gameObject.AddComponent<WearNTear>();
            wear.m_health = 560f;
            wear.m_currentHealth = 280f;
            Me.m_hoveringPiece = piece;
            var bar = Hud.instance.m_pieceHealthRoot;
            using (Set(CyveTixPlugin.ShowPieceHealth, true))
            using (Set(CyveTixPlugin.ShowPieceHealthPercent, true))
            {
                Frame.Step();
                var value = bar.parent.Find("CyveTix_PieceHealth").GetComponent<TextMeshProUGUI>();
                var percent = bar.parent.Find("CyveTix_PieceHealthPercent").GetComponent<TextMeshProUGUI>();
                // 280 out of 560 gives "280/560" and 50%.
                Assert.Equal(("280/560", "50%"), (value.text, percent.text));
                Assert.True(value.gameObject.activeSelf && percent.gameObject.activeSelf);
                // The value label sits at a fixed (-104, -32) offset inside the bar's parent and
                // uses the Valheim-AveriaSansLibre font.
                Assert.Equal(-104f, value.rectTransform.anchoredPosition.x);
                Assert.Equal(-32f, value.rectTransform.anchoredPosition.y);
                Assert.Equal("Valheim-AveriaSansLibre", value.font.name);

                // Turning both settings off hides both labels on the next frame.
                CyveTixPlugin.ShowPieceHealth.Value = false;
                CyveTixPlugin.ShowPieceHealthPercent.Value = false;
                Frame.Step();
                Assert.False(value.gameObject.activeSelf || percent.gameObject.activeSelf);
            }
            Me.m_hoveringPiece = null;
            Object.Destroy(piece.gameObject);
        }

        [Fact]
        public void CentreMessagesWithIconGoToNoticesOrTopLeft()
        {
            MessageHud hud = MessageHud.instance;
            var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
            // Clears both the notice list and the game's message queue, so the counts below start
            // from zero.
            Notices.Shown.Clear();
            hud.m_msgQeue.Clear();
            using (Set(CyveTixPlugin.CenterMessageToNotices, true))
            {
                // Up to Notices.Max centre messages that carry an icon go to notices, and none of
                // them is queued.
                for (int i = 0; i < Notices.Max; i++) hud.ShowMessage(MessageHud.MessageType.Center, "Found " + i, 0, icon);
                Assert.Equal(Notices.Max, Notices.Shown.Count);
                Assert.Empty(hud.m_msgQeue);

                // Once notices are full, the next icon message is declined and lands in the game's
                // queue instead of replacing the current centre text.
                hud.ShowMessage(MessageHud.MessageType.Center, "Declined", 0, icon);
                Assert.Equal("Declined", hud.m_msgQeue.Single().m_text);
                Assert.NotEqual("Declined", hud.m_messageText.text);

                // A message without an icon is not redirected; it goes straight to the centre
                // text.
                hud.ShowMessage(MessageHud.MessageType.Center, "Plain");
                Assert.Equal("Plain", hud.m_messageText.text);
            }
            Notices.Shown.Clear();
            hud.m_msgQeue.Clear();
        }
    }
}
