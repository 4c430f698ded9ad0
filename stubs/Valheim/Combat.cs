// Stand-in for the game's damage and its helpers: HitData (damage types, attacker, damage
// modifiers), Character.Damage / RPC_Damage / OnDeath, MonsterAI's follow target, Heightmap
// biomes, and Localization ($tokens replaced by the words registered for them).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    private Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

public class MonsterAI : BaseAI
{
    public GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

/// <summary>
/// FindBiome ignores the point it is given, unlike the game, which looks up the biome of the
/// terrain at that position.
/// </summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    /// <summary>The stand-in world is all meadows.</summary>
    public static Biome FindBiome(Vector3 point) => Biome.Meadows;
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);

    /// <summary>Localizes, then puts the words in place of $1, $2, ...</summary>
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), words[i]);
        return s;
    }
}

public partial class Character
{
    public bool m_tamed;
    public HitData m_lastHit;
    public Action m_onDeath;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        // Health drops by the raw total with no resistances, armour or blocking applied, unlike
        // the game, where the target's damage modifiers change the damage before any health is
        // lost.
        m_currentHealth -= hit.GetTotalDamage();
    }

    /// <summary>
    /// Called on the first update that finds the health gone. The local player's death leaves a
    /// Death pin where it fell; the stand-in then respawns that player in place, healed.
    /// </summary>
    public void OnDeath()
    {
        m_onDeath?.Invoke();
        if (this == Player.m_localPlayer)
        {
            if (Minimap.instance != null) Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "", true, false);
            m_currentHealth = m_health;
            return;
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}
