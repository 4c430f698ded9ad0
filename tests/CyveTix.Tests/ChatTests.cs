/*
 * Drives the plugin's chat changes against the game's live Chat singleton and checks what the
 * player would see. Each test changes plugin config entries inside using blocks from World.Set,
 * advances frames with Frame.Step so the plugin's per-frame code runs, and then reads back the
 * input text, chat lines, world texts, scroll offset and panel layout. Some of these values come
 * from private Terminal fields, which are read through Harmony's AccessTools. All tests share one
 * game instance in the "Plugin" collection, so each one ends with chat closed and puts back
 * anything the using blocks do not cover. Input always follows one pattern: open the chat, set the
 * text, tap Return, then step a frame.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SeneaLUI.Hud;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CyveTix.Tests.World;

namespace CyveTix.Tests
{
    [Collection("Plugin")]
    public class ChatTests
    {
        /// <summary>
        /// Closes chat before every test, because an earlier test in the shared collection may have
        /// left the input focused.
        /// </summary>
        public ChatTests(PluginFixture f) { Close(); }

        private static Chat Chat => Chat.instance;
        /// <summary>
        /// Reads Terminal's private line list by reflection. Each message that reaches chat appends
        /// to it, so tests compare Buffer.Last() for content and Buffer.Count to show that nothing
        /// was added.
        /// </summary>
        private static List<string> Buffer => (List<string>)AccessTools.Field(typeof(Terminal), "m_chatBuffer").GetValue(Chat);
        /// <summary>
        /// Reads and writes Terminal's private scroll offset by reflection. A value of 0 is the
        /// view that ends on the newest line, as the paging assertions below show.
        /// </summary>
        private static int Scroll
        {
            get => (int)AccessTools.Field(typeof(Terminal), "m_scrollHeight").GetValue(Chat);
            set => AccessTools.Field(typeof(Terminal), "m_scrollHeight").SetValue(Chat, value);
        }

        /// <summary>
        /// Taps Return only when chat lacks focus, because with focus the same key submits the
        /// input instead of opening it.
        /// </summary>
        private static void Open() { if (!Chat.HasFocus()) { Input.Tap(KeyCode.Return); Frame.Step(); } }
        private static void Close() { if (Chat.HasFocus()) { Input.Tap(KeyCode.Escape); Frame.Step(); } }
        /// <summary>
        /// Opens chat first so the text goes into a focused input. Return then submits the text,
        /// and one frame lets the game and plugin handle the key.
        /// </summary>
        private static void Send(string text) { Open(); Chat.m_input.text = text; Input.Tap(KeyCode.Return); Frame.Step(); }

        [Fact]
        public void ChatTextTakesTheConfiguredFontAndClampedSize()
        {
            var output = Chat.m_output;
            var before = output.font;
            using (Set(CyveTixPlugin.ChatFontSettingOn, true))
            using (Set(CyveTixPlugin.ChatFontAsset, "Valheim-Norse"))
            using (Set(CyveTixPlugin.ChatFontSize, 20f))
            {
                // Steps just over two seconds, so the periodic font lookup has run before the font
                // name is checked.
                Frame.Step(2.1f);
                Assert.Equal(("Valheim-Norse", 20f), (output.font.name, output.fontSize));
                // A size of 3 comes out as 6, which shows the configured size is clamped to a
                // floor of 6 before it is applied.
                CyveTixPlugin.ChatFontSize.Value = 3f;
                Frame.Step();
                Assert.Equal(6f, output.fontSize);

                // A name set within two seconds of the last scan is looked up once they pass.
                CyveTixPlugin.ChatFontAsset.Value = "Valheim-Prstartk";
                // The first step records the new name; the 2.1 s step then passes the two-second
                // window, so the lookup runs and finds the asset.
                Frame.Step();
                Frame.Step(2.1f);
                Assert.Equal("Valheim-Prstartk", output.font.name);

                // Remembers the log length, so only warnings caused by the unknown name below are
                // counted.
                int logged = UnityEngine.Debug.Lines.Count;
                CyveTixPlugin.ChatFontAsset.Value = "No Such Font";
                Frame.Step();
                Frame.Step(2.1f);
                // An unknown name keeps the last font that loaded instead of clearing the font.
                Assert.Equal("Valheim-Prstartk", output.font.name);
                // Exactly one warning must be logged for the failed lookup, and it must mention
                // Valheim-AveriaSansLibre.
                var warning = Assert.Single(UnityEngine.Debug.Lines.Skip(logged), l => l.Contains("Chat font asset not loaded"));
                Assert.Contains("Valheim-AveriaSansLibre", warning);
            }
            // Puts the font and a size of 16 back on the output component by hand, so later tests
            // do not inherit what the plugin last applied.
            output.font = before;
            output.fontSize = 16f;
        }

        [Fact]
        public void BackgroundAlphaFollowsTheSettingAndKeepsItsColour()
        {
            var bg = ChatSkin.Panel.Find("bg").GetComponent<Image>();
            Color was = bg.color;
            using (Set(CyveTixPlugin.ChatBackgroundOpacity, 0.3f))
            {
                Frame.Step();
                // Only the alpha takes the setting; the red, green and blue values are kept from
                // the panel's original colour.
                Assert.Equal(new Color(was.r, was.g, was.b, 0.3f), bg.color);
            }
        }

        [Fact]
        public void DefaultToShoutPrefillsSwallowsAndRemembersSay()
        {
            var panel = Chatter.ChatPanelController.ChatPanel;
            using (Set(CyveTixPlugin.DefaultToShout, true))
            using (Set(CyveTixPlugin.RememberLastUsed, true))
            {
                // With RememberLastUsed on, sending through /s makes shout the remembered channel
                // for the next time chat opens.
                Send("/s first");
                Close();
                Open();
                // Reopening pre-fills "/s " with the caret at 3, just past the prefix, so typed
                // text follows it.
                Assert.Equal(("/s ", 3), (Chat.m_input.text, Chat.m_input.caretPosition));
                Assert.Equal("Shout...", panel.Placeholder);
                // No prefix is typed here; the pre-filled "/s " sends the message as a shout, and
                // with ShoutKeepsCapitalization true the text arrives upper-cased.
                using (Set(CyveTixPlugin.ShoutKeepsCapitalization, true)) Send("both on");
                Assert.EndsWith("<color=#FFEB04FF>BOTH ON</color>", Buffer.Last());
                Close();
                Open();

                // Pressing Return on the bare pre-filled prefix must add no line, because an empty
                // shout is swallowed.
                int lines = Buffer.Count;
                Input.Tap(KeyCode.Return);
                Frame.Step();
                Assert.Equal(lines, Buffer.Count);

                // Typing /say over the pre-fill switches channel: the message goes out as white
                // say text and "say" is stored as the last channel in PlayerPrefs.
                Chat.m_input.text = "/say hi";
                Input.Tap(KeyCode.Return);
                Frame.Step();
                Assert.EndsWith("<color=#FFFFFFFF>hi</color>", Buffer.Last());
                Assert.Equal("say", PlayerPrefs.GetString("pelsavex.CyveTix.ChatLastChannel"));
                Close();
                Open();
                // Once say is remembered, reopening gives an empty input and the "Say..."
                // placeholder.
                Assert.Equal("", Chat.m_input.text);
                Assert.Equal("Say...", panel.Placeholder);
                Send("both on");
                Assert.Equal((Talker.Type.Normal, "both on"), (Chat.m_worldTexts.Last().m_type, Chat.m_worldTexts.Last().m_text));
                // Leaves shout as the remembered channel before the settings go back.
                Send("/s back");
                Close();
            }
        }

        [Fact]
        public void AllChatShoutSendsPlainTextAsShout()
        {
            // Resets the input prefix to Normal, so no "/s " from an earlier test is still in the
            // input.
            Chatter.ChatTextInputUtils.SetChatTextInputPrefix(Chatter.ChatPanelController.ChatPanel, Talker.Type.Normal);
            using (Set(CyveTixPlugin.AllChatShout, true))
            {
                // With AllChatShout on, plain text goes out as a shout, while an explicit /say
                // still sends Normal.
                Send("hello");
                Assert.Equal(Talker.Type.Shout, Chat.m_worldTexts.Last().m_type);
                Send("/say quiet");
                Assert.Equal(Talker.Type.Normal, Chat.m_worldTexts.Last().m_type);
            }
            Close();
        }

        [Fact]
        public void ShoutTextKeepsCaseAndTakesConfiguredColours()
        {
            using (Set(CyveTixPlugin.ShoutKeepsCapitalization, false))
            {
                Send("/s Hello There");
                // With ShoutKeepsCapitalization false, the case is kept as typed, both in the chat
                // line and in the overhead world text.
                Assert.EndsWith(">Hello There</color>", Buffer.Last());
                Assert.Equal("Hello There", Chat.m_worldTexts.Last().m_text);
            }
            using (Set(CyveTixPlugin.ShoutKeepsCapitalization, true))
            {
                Send("/s Hello There");
                Assert.EndsWith("<color=#FFEB04FF>HELLO THERE</color>", Buffer.Last());
            }
            using (Set(CyveTixPlugin.ShoutWhite, true))
            using (Set(CyveTixPlugin.ShoutColorHex, "#ff8800"))
            {
                Send("/s loud");
                // The custom hex is written out as upper-case RGBA with FF alpha, so "#ff8800"
                // becomes FF8800FF.
                Assert.Contains("<color=#FF8800FF>", Buffer.Last());
                // A value with only four hex digits gives FFFFFFFF instead of a parsed colour.
                CyveTixPlugin.ShoutColorHex.Value = "#ff88";
                Send("/s loud");
                Assert.Contains("<color=#FFFFFFFF>", Buffer.Last());
            }
            using (Set(CyveTixPlugin.SayLightGrey, true))
            using (Set(CyveTixPlugin.SayColorHex, "#123"))
            {
                Send("quiet");
                // The three-digit short form doubles each digit: 1→11, 2→22 and 3→33, plus FF
                // alpha, giving 112233FF.
                Assert.Contains("<color=#112233FF>", Buffer.Last());
            }
            using (Set(CyveTixPlugin.HideShoutOverHead, true))
            {
                // With HideShoutOverHead on, the shout adds no world text and the say line adds
                // one, so the count grows by exactly one.
                int texts = Chat.m_worldTexts.Count;
                Send("/s unseen");
                Send("seen");
                Assert.Equal(texts + 1, Chat.m_worldTexts.Count);
                Assert.Equal("seen", Chat.m_worldTexts.Last().m_text);
            }
            Close();
        }

        [Fact]
        public void ChatWindowMovesClipsPagesAndRestores()
        {
            RectTransform Panel() => ChatSkin.Panel;
            using (Set(CyveTixPlugin.ChatWindowPosX, 30f))
            using (Set(CyveTixPlugin.ChatWindowPosY, 20f))
            using (Set(CyveTixPlugin.ChatWindowWidth, 40f))
            using (Set(CyveTixPlugin.ChatWindowHeight, 10f))
            {
                // Runs several frames so the panel layout has settled before positions are read.
                Frame.Steps(6);
                // Position and size settings are offsets added to the stock values, not absolute
                // values.
                Assert.Equal(ChatSkin.DefaultPos + new Vector2(30f, 20f), Panel().anchoredPosition);
                Assert.Equal(ChatSkin.DefaultSize + new Vector2(40f, 10f), Panel().sizeDelta);

                // Shrinking the height by 100 makes the output get reparented under a
                // "CyveTix_ChatClip" object.
                CyveTixPlugin.ChatWindowHeight.Value = -100f;
                Frame.Step();
                Assert.Equal("CyveTix_ChatClip", Chat.m_output.transform.parent.name);

                // Sixty lines overflow the clipped window, which gives PageUp something to scroll
                // back through.
                for (int i = 0; i < 60; i++) Chat.AddString("line " + i);
                Open();
                Input.Tap(KeyCode.PageUp);
                Frame.Step();
                int page = Scroll;
                Assert.True(page > 0);
                Assert.DoesNotContain("line 59", Chat.m_output.text);
                Input.Tap(KeyCode.PageDown);
                Frame.Step();
                Assert.Equal(0, Scroll);
                Close();

                // Sets a scrolled-back offset directly; adding a line must snap the offset back to
                // 0 and show the newest text.
                Scroll = 7;
                Chat.AddString("newest");
                Assert.Equal(0, Scroll);
                Assert.EndsWith("newest", Chat.m_output.text);

                CyveTixPlugin.ChatWindowPosX.Value = 0f;
                CyveTixPlugin.ChatWindowPosY.Value = 0f;
                CyveTixPlugin.ChatWindowWidth.Value = 0f;
                CyveTixPlugin.ChatWindowHeight.Value = 0f;
                // Zero for all four settings restores the stock position and size, and moves the
                // output back under m_chatWindow.
                Frame.Step();
                Assert.Equal((ChatSkin.DefaultPos, ChatSkin.DefaultSize), (Panel().anchoredPosition, Panel().sizeDelta));
                Assert.Same(Chat.m_chatWindow, Chat.m_output.transform.parent);
            }
            using (Set(CyveTixPlugin.ChatWindowRecommendedLayout, true))
            {
                Frame.Steps(6);
                // The recommended layout applies fixed offsets: (84, -88) to the position and
                // (-88, -9) to the size.
                Assert.Equal(ChatSkin.DefaultPos + new Vector2(84f, -88f), Panel().anchoredPosition);
                Assert.Equal(ChatSkin.DefaultSize + new Vector2(-88f, -9f), Panel().sizeDelta);
            }
            using (Set(CyveTixPlugin.HideChat, true))
            {
                // HideChat deactivates the panel; one frame after the setting is restored, the
                // panel is active again.
                Frame.Step();
                Assert.False(Panel().gameObject.activeSelf);
            }
            Frame.Step();
            Assert.True(Panel().gameObject.activeSelf);
        }
    }
}
