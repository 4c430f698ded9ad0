// Stand-in for the Chatter mod: its chat panel, whose placeholder names the channel that plain
// text goes to, and the input prefix ("s " for shout) that follows it: a plain line sent while
// the prefix is "s " goes out as a shout.
using BepInEx;
using HarmonyLib;

namespace Chatter
{
    [BepInPlugin("redseiko.valheim.chatter", "Chatter", "1.0.0")]
    public class ChatterPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ChatPanelController.ChatPanel = new ChatPanel();
            new Harmony("redseiko.valheim.chatter").Patch(AccessTools.Method(typeof(Chat), "InputText"),
                prefix: new HarmonyMethod(typeof(ChatterPlugin), nameof(SendWithPrefix)));
        }

        private static void SendWithPrefix(Chat __instance)
        {
            string text = __instance.m_input.text;
            if (text.Length > 0 && text[0] != '/' && ChatTextInputUtils.ChatTextInputPrefix == "s ")
                __instance.m_input.text = "/s " + text;
        }
    }

    public class ChatPanel
    {
        public string Placeholder = "Say...";
    }

    public static class ChatPanelController
    {
        public static ChatPanel ChatPanel { get; internal set; }
    }

    public static class ChatTextInputUtils
    {
        public static string ChatTextInputPrefix { get; private set; } = "";

        public static void SetChatTextInputPrefix(ChatPanel chatPanel, Talker.Type talkerType)
        {
            bool shout = talkerType == Talker.Type.Shout;
            ChatTextInputPrefix = shout ? "s " : "";
            chatPanel.Placeholder = shout ? "Shout..." : "Say...";
        }
    }
}
