// Stand-in only: lays out a small world the way the game has it when a player is in: the GUI
// canvas with the Hud, EnemyHud and MessageHud, the Minimap, the game's TMP fonts, and the
// local player. A host or test calls Lay() before the plug-ins start.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StandInWorld
{
    public static readonly string[] FontNames = { "Valheim-AveriaSansLibre", "Valheim-Norse", "AveriaSansLibre-Bold SDF", "Valheim-Prstartk" };
    public static GameObject Gui { get; private set; }

    public static void Lay()
    {
        foreach (string f in FontNames) new TMP_FontAsset { name = f };
        TMP_FontAsset font = System.Array.Find(Resources.FindObjectsOfTypeAll<TMP_FontAsset>(), a => a.name == FontNames[0]);

        Gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        var gui = (RectTransform)Gui.transform;
        gui.sizeDelta = new Vector2(Screen.width, Screen.height);
        gui.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);

        var hudGo = Child(gui, "hud", stretch: true);
        GameObject root = Child(hudGo.transform, "hudroot", stretch: true);
        var hud = hudGo.gameObject.AddComponent<Hud>();
        hud.m_rootObject = root;
        hud.m_hoverName = Child(root.transform, "HoverName").AddComponent<TextMeshProUGUI>();
        hud.m_hoverName.font = font;
        GameObject piecehp = Child(root.transform, "piecehp");
        hud.m_pieceHealthRoot = (RectTransform)piecehp.transform;
        hud.m_pieceHealthRoot.sizeDelta = new Vector2(200f, 10f);
        hud.m_pieceHealthRoot.anchoredPosition = new Vector2(0f, -40f);
        hud.m_pieceHealthBar = Child(piecehp.transform, "bar", stretch: true).AddComponent<Image>();
        piecehp.SetActive(false);
        hud.m_shipHudRoot = Child(root.transform, "ShipHud", stretch: true);
        hud.m_shipWindIndicatorRoot = (RectTransform)Child(hud.m_shipHudRoot.transform, "WindIndicator").transform;
        hud.m_shipWindIndicatorRoot.sizeDelta = new Vector2(40f, 40f);
        hud.m_shipWindIndicatorRoot.anchoredPosition = new Vector2(100f, -50f);
        hud.m_shipHudRoot.SetActive(false);

        var enemy = Child(gui, "EnemyHud", stretch: true).AddComponent<EnemyHud>();
        enemy.m_hudRoot = Child(enemy.transform, "HudRoot", stretch: true);

        var messages = Child(gui, "MessageHud", stretch: true).AddComponent<MessageHud>();
        messages.m_messageText = Child(messages.transform, "CenterText").AddComponent<TextMeshProUGUI>();
        messages.m_messageCenterIcon = Child(messages.transform, "CenterIcon").AddComponent<Image>();

        Child(gui, "Minimap", stretch: true).AddComponent<Minimap>();

        var chat = Child(gui, "Chat", stretch: true).AddComponent<Chat>();
        chat.m_chatWindow = (RectTransform)Child(chat.transform, "ChatWindow", stretch: true).transform;
        chat.m_output = Child(chat.m_chatWindow, "Output").AddComponent<TextMeshProUGUI>();
        chat.m_output.font = font;
        chat.m_output.fontSize = 16f;
        chat.m_input = Child(chat.m_chatWindow, "Input").AddComponent<GuiInputField>();
        chat.m_input.gameObject.SetActive(false);

        var inv = Child(gui, "InventoryGui", stretch: true).AddComponent<InventoryGui>();
        inv.m_inventoryRoot = Child(inv.transform, "root", stretch: true);
        inv.m_playerGrid = Child(inv.m_inventoryRoot.transform, "PlayerGrid").AddComponent<InventoryGrid>();
        inv.m_containerGrid = Child(inv.m_inventoryRoot.transform, "ContainerGrid").AddComponent<InventoryGrid>();
        inv.m_crafting = (RectTransform)Child(inv.m_inventoryRoot.transform, "Crafting").transform;
        Child(inv.m_crafting, "bkg", stretch: true).AddComponent<Image>().color = new Color(0.2f, 0.17f, 0.13f, 0.92f);
        GameObject tabs = Child(inv.m_inventoryRoot.transform, "tabs");
        Child(tabs.transform, "gear");
        GameObject orn = Child(tabs.transform, "orn");
        Child(orn.transform, "t").AddComponent<TextMeshProUGUI>().font = System.Array.Find(Resources.FindObjectsOfTypeAll<TMP_FontAsset>(), a => a.name == "Valheim-Norse");
        inv.m_inventoryRoot.SetActive(false);

        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("EnvMan").AddComponent<EnvMan>().m_dirLight = new GameObject("Sun").AddComponent<Light>();
        new GameObject("Game").AddComponent<Game>().m_playerPrefab = PlayerPrefab();
        Steamworks.SteamAPI.Init();

        // The local player is made from a new object rather than instantiated from the prefab
        // given to Game, so it has no Visual child, Head bone, animator or Rigidbody, whereas the
        // game spawns the player from that prefab.
        var player = new GameObject("Player").AddComponent<Player>();
        player.gameObject.AddComponent<VisEquipment>();
        player.m_name = "Tester";
        Player.m_localPlayer = player;
    }

    // The player prefab as the game keeps it: not in the world (inactive), with its equipment
    // visuals and an animated rig whose head bone the camera can aim at.
    private static GameObject PlayerPrefab()
    {
        var prefab = new GameObject("Player");
        prefab.SetActive(false);
        prefab.AddComponent<Player>();
        prefab.AddComponent<VisEquipment>();
        prefab.AddComponent<Rigidbody>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(prefab.transform, false);
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        var head = new GameObject("Head");
        head.transform.SetParent(visual.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        new GameObject("body").transform.SetParent(visual.transform, false);
        visual.transform.Find("body").gameObject.AddComponent<SkinnedMeshRenderer>();
        return prefab;
    }

    private static GameObject Child(Transform parent, string name, bool stretch = false)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        if (stretch)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
        }
        return go;
    }
}
