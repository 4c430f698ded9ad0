// Stand-in for the Epic Loot mod: its plug-in, so CyveTix sees it loaded. Its ability icons sit
// in the UI mod's "Abilities" row.
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public class EpicLoot : BaseUnityPlugin
    {
    }
}
