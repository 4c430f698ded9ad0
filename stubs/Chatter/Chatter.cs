// Stand-in for the Chatter mod: its chat panel, whose placeholder names the channel that plain
// text goes to, and the input prefix ("s " for shout) that follows it.
using BepInEx;

namespace Chatter
{
    [BepInPlugin("redseiko.valheim.chatter", "Chatter", "1.0.0")]
    public class ChatterPlugin : BaseUnityPlugin
    {
        private void Awake() => ChatPanelController.ChatPanel = new ChatPanel();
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
