// Stand-in for the game's characters: Character, BaseAI, Humanoid, Player, and the objects a
// player hovers or steers (Piece, WearNTear, Ship, Sadle). Fields keep the state the game
// would keep in its network objects.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    /// <summary>Stand-in: the current health the game keeps in the character's network object.</summary>
    public float m_currentHealth = 100f;

    protected SEMan m_seman;

    protected virtual void Awake() { s_characters.Add(this); m_seman = new SEMan(this); }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        if (IsDead()) OnDeath();
    }

    public SEMan GetSEMan() => m_seman;
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsBoss() => m_boss;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public string GetHoverName() => m_name;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public bool IsDead() => m_currentHealth <= 0f;
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
    /// <summary>Stand-in: the world object the crosshair rests on.</summary>
    public GameObject m_hovering;

    public GameObject GetHoverObject() => m_hovering;
}

/// <summary>Things in the world the player can use (chests, doors, beds).</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    /// <summary>Stand-in: what the player's crosshair rests on and what it steers.</summary>
    public Character m_hoveringCreature;
    public Piece m_hoveringPiece;
    public Ship m_controlledShip;
    public bool m_teleporting;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public Character GetHoverCreature() => m_hoveringCreature;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public Ship GetControlledShip() => m_controlledShip;
    public bool IsTeleporting() => m_teleporting;
    public string GetPlayerName() => m_name;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    /// <summary>Stand-in: the health the game keeps in the piece's network object.</summary>
    public float m_currentHealth = 100f;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(m_currentHealth / m_health) : 0f;
}

public class Ship : MonoBehaviour
{
}

public class Sadle : MonoBehaviour
{
}
