// Stand-in for the Adventure Backpacks mod: when the local player's worn shoulder item changes,
// BoneReorder.ApplyOnEquipmentChanged moves the backpack model to the end of the player's
// equipment children, as the mod reorders its bones.
using BepInEx;
using UnityEngine;

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "Adventure Backpacks", "1.0.0")]
    public class AdventureBackpacks : BaseUnityPlugin
    {
        private string _worn = "";

        private void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string worn = "";
            foreach (var item in p.GetEquippedItems())
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && item.m_dropPrefab != null) worn = item.m_dropPrefab.name;
            if (worn == _worn) return;
            _worn = worn;
            Vapok.Common.Tools.BoneReorder.ApplyOnEquipmentChanged(p.GetComponent<VisEquipment>(), worn);
        }
    }
}

namespace Vapok.Common.Tools
{
    public static class BoneReorder
    {
        public static void ApplyOnEquipmentChanged(VisEquipment vis, string backpack)
        {
            if (vis == null || string.IsNullOrEmpty(backpack)) return;
            Transform model = vis.transform.Find(backpack);
            if (model != null) model.SetAsLastSibling();
        }
    }
}
