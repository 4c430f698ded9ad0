// Stand-in for the game's HUD classes: Hud (crosshair, hover name, piece health bar, ship HUD),
// EnemyHud (one HUD a nearby character), MessageHud (top-left queue and centre text) and
// Minimap (pins). Each does its stock work plainly in Update.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public RectTransform m_pieceHealthRoot;
    public Image m_pieceHealthBar;
    public GameObject m_shipHudRoot;
    public RectTransform m_shipWindIndicatorRoot;

    private void Awake() => instance = this;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        // The bow draw is always passed as 0 and UpdateCrosshair never reads it, so no bow-draw
        // crosshair is shown, unlike the game, which fills one as the bow is drawn.
        UpdateCrosshair(player, 0f);
        if (m_shipHudRoot != null) m_shipHudRoot.SetActive(player != null && player.GetControlledShip() != null);
    }

    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        Piece piece = player != null ? player.GetHoveringPiece() : null;
        WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
        m_hoverName.text = piece != null ? piece.m_name : "";
        m_pieceHealthRoot.gameObject.SetActive(wear != null);
        if (wear != null) m_pieceHealthBar.fillAmount = wear.GetHealthPercentage();
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
    }

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, null, Time.deltaTime);

    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        Vector3 here = player != null ? player.transform.position : Vector3.zero;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || c.IsDead() || Vector3.Distance(c.transform.position, here) > m_maxShowDistance) continue;
            if (!m_huds.TryGetValue(c, out HudData hud))
            {
                var gui = new GameObject(c.IsBoss() ? "BossHud" : "EnemyHud", typeof(RectTransform));
                gui.transform.SetParent(m_hudRoot.transform, false);
                var name = new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                name.transform.SetParent(gui.transform, false);
                hud = new HudData { m_character = c, m_gui = gui, m_name = name };
                m_huds[c] = hud;
            }
            hud.m_gui.SetActive(true);
            if (c.IsBoss()) hud.m_name.text = c.GetHoverName();
        }
        foreach (var pair in new List<KeyValuePair<Character, HudData>>(m_huds))
        {
            Character c = pair.Key;
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, here) > m_maxShowDistance)
            {
                Object.Destroy(pair.Value.m_gui);
                m_huds.Remove(c);
            }
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    public static MessageHud instance;
    public TextMeshProUGUI m_messageText;
    public Image m_messageCenterIcon;
    /// <summary>Top-left messages waiting to show, oldest first.</summary>
    public Queue<MsgData> m_msgQeue = new Queue<MsgData>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false, bool log = true)
    {
        if (log) Debug.Log("Message: " + text);
        if (type == MessageType.TopLeft)
        {
            // Top-left messages only pile up in this stub; nothing dequeues or displays them,
            // while the game's MessageHud takes them off the queue one at a time and shows each.
            m_msgQeue.Enqueue(new MsgData { m_icon = icon, m_text = text, m_amount = amount });
            return;
        }
        m_messageText.text = text;
        m_messageCenterIcon.sprite = icon;
        m_messageCenterIcon.gameObject.SetActive(icon != null);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }
}
