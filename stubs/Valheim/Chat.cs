// Stand-in for the game's chat: Terminal (the chat buffer, scroll and rebuild, AddString in both
// forms), Chat (open/close with Enter and Escape, InputText sending /s, /shout, /say and plain
// lines, over-head world texts), Talker.Type, UserInfo, ZInput and PlatformPrefs.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class UserInfo
{
    public string Name = "";
}

public class GuiInputField : TMP_InputField
{
}

/// <summary>The game's input layer: keys, and named buttons mapped to keys ("Use" is E).</summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode> { { "Use", KeyCode.E } };
    private static readonly HashSet<string> Reset = new HashSet<string>();
    private static int _resetFrame = -1;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetButtonDown(string name)
    {
        if (_resetFrame != Time.frameCount) Reset.Clear();
        return !Reset.Contains(name) && Buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }

    /// <summary>The button counts as not pressed for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name)
    {
        if (_resetFrame != Time.frameCount) { Reset.Clear(); _resetFrame = Time.frameCount; }
        Reset.Add(name);
    }
}

/// <summary>The game's cross-platform preferences, kept in PlayerPrefs here.</summary>
public static class PlatformPrefs
{
    public static string GetString(string key, string defaultValue = "") => PlayerPrefs.GetString(key, defaultValue);
    public static void SetString(string key, string value) => PlayerPrefs.SetString(key, value);
    public static void Save() => PlayerPrefs.Save();
}

public class Terminal : MonoBehaviour
{
    public GuiInputField m_input;
    public TMP_Text m_output;
    private readonly List<string> m_chatBuffer = new List<string>();
    private int m_maxBufferLength = 200;
    protected int m_maxVisibleBufferLength = 30;
    private int m_scrollHeight;

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        Color color = Color.white;
        if (type == Talker.Type.Shout)
        {
            color = Color.yellow;
            text = text.ToUpper();
        }
        string stamp = timestamp ? "[" + DateTime.Now.ToString("HH:mm:ss") + "] " : "";
        AddString(stamp + "<color=orange>" + user + "</color>: <color=#" + ColorUtility.ToHtmlStringRGBA(color) + ">" + text + "</color>");
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
        UpdateChat();
    }

    /// <summary>Rebuilds the log: the visible lines ending m_scrollHeight lines above the newest.</summary>
    public void UpdateChat()
    {
        int end = Mathf.Max(0, m_chatBuffer.Count - m_scrollHeight);
        int start = Mathf.Max(0, end - m_maxVisibleBufferLength);
        m_output.text = string.Join("\n", m_chatBuffer.Skip(start).Take(end - start));
    }

    /// <summary>
    /// The body is empty in this stub, unlike the game's terminal, which treats the entered line as
    /// a console command.
    /// </summary>
    protected virtual void InputText()
    {
    }
}

public class Chat : Terminal
{
    public class WorldTextInstance
    {
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public Talker.Type m_type;
        public string m_name;
        public string m_text;
    }

    public static Chat instance;
    public RectTransform m_chatWindow;
    public float m_hideDelay = 10f;
    public float m_hideTimer = 9999f;
    public readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake() => instance = this;

    public bool HasFocus() => m_input != null && m_input.gameObject.activeInHierarchy;

    private void Update()
    {
        m_hideTimer += Time.deltaTime;
        if (ZInput.GetKeyDown(KeyCode.Return))
        {
            if (!HasFocus())
            {
                m_input.gameObject.SetActive(true);
                m_input.ActivateInputField();
            }
            else if (m_input.text.Length > 0)
            {
                InputText();
                m_input.text = "";
            }
            else
            {
                m_input.gameObject.SetActive(false);
            }
            m_hideTimer = 0f;
        }
        else if (HasFocus() && ZInput.GetKeyDown(KeyCode.Escape))
        {
            m_input.gameObject.SetActive(false);
        }
        m_chatWindow.gameObject.SetActive(HasFocus() || m_hideTimer < m_hideDelay);
    }

    protected override void InputText()
    {
        string text = m_input.text;
        if (text.Length == 0) return;
        if (text[0] != '/')
        {
            SendText(Talker.Type.Normal, text);
            return;
        }
        int space = text.IndexOf(' ');
        string command = (space < 0 ? text.Substring(1) : text.Substring(1, space - 1)).ToLowerInvariant();
        string rest = space < 0 ? "" : text.Substring(space + 1);
        if (command == "s" || command == "shout") SendText(Talker.Type.Shout, rest);
        else if (command == "say") SendText(Talker.Type.Normal, rest);
        else AddString("Unknown command: " + command);
    }

    /// <summary>Sends a line; the local echo goes to the log and over the speaker's head.</summary>
    public void SendText(Talker.Type type, string text)
    {
        if (text.Trim().Length == 0) return;
        Player player = Player.m_localPlayer;
        var user = new UserInfo { Name = player != null ? player.GetPlayerName() : "" };
        // Only the local echo happens here, unlike the game, which also sends the chat line to the
        // other peers over the network.
        AddString(user.Name, text, type, false);
        if (player != null) AddInworldText(player.gameObject, 0L, player.transform.position, type, user, text);
        m_hideTimer = 0f;
    }

    private void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        if (type == Talker.Type.Shout)
        {
            text = text.ToUpper();
        }
        m_worldTexts.Add(new WorldTextInstance { m_talkerID = senderID, m_go = go, m_position = position, m_type = type, m_name = user.Name, m_text = text });
    }
}
