// Stand-in for the Passive Powers mod: each boss power's passive and active bonuses with their
// descriptions, and how many powers a player may hold at once.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace PassivePowers
{
    [BepInPlugin("PassivePowers", "Passive Powers", "1.0.0")]
    public class PassivePowers : BaseUnityPlugin
    {
        public class PowerConfig
        {
            public int BoxedActive;
            public int BoxedPassive;
            public string Desc;
        }

        public class BossConfig
        {
            public List<PowerConfig> Configs = new List<PowerConfig>();
        }

        public static Dictionary<string, BossConfig> activeBossConfigs = new Dictionary<string, BossConfig>();
        public static ConfigEntry<int> maximumBossPowers;

        private void Awake()
        {
            maximumBossPowers = Config.Bind("General", "Maximum boss powers", 2, "How many boss powers a player may hold.");
            Localization.instance.AddWord("powers_type_passive", "Passive");
            Localization.instance.AddWord("powers_type_active", "Active");
            // This stub gives entries only to Eikthyr and the Elder. Passive Powers itself also
            // configures the other bosses' powers.
            activeBossConfigs["GP_Eikthyr"] = new BossConfig { Configs = { new PowerConfig { BoxedPassive = 10, BoxedActive = 60, Desc = "+$1% movement speed" }, new PowerConfig { BoxedPassive = 0, BoxedActive = 20, Desc = "-$1% stamina use" } } };
            activeBossConfigs["GP_TheElder"] = new BossConfig { Configs = { new PowerConfig { BoxedPassive = 15, BoxedActive = 100, Desc = "+$1% chop damage" } } };
        }
    }
}
