using System;
using System.Linq;
using UnityEngine;

namespace CyveTix.Tests
{
    // Test helpers over the stand-in world the fixture laid.
    internal static class World
    {
        public static Player Me => Player.m_localPlayer;

        public static T Spawn<T>(string name, float x = 0f) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, 0f);
            return go.AddComponent<T>();
        }

        public static GameObject Find(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Concat(Resources.FindObjectsOfTypeAll<Transform>())
                .Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        // The pointer rests on a cell of the player's grid (the inventory is open) for a frame.
        public static void PointAt(Vector2i at)
        {
            var cell = (RectTransform)InventoryGui.instance.m_playerGrid.transform.Find("element (" + at.x + "," + at.y + ")");
            var c = new Vector3[4];
            cell.GetWorldCorners(c);
            Input.mousePosition = (c[0] + c[2]) / 2f;
            Frame.Step();
        }

        // The item goes into the inventory and a right click on its cell (the inventory is open)
        // equips it.
        public static ItemDrop.ItemData Wear(ItemDrop.ItemData item)
        {
            Me.GetInventory().AddItem(item);
            PointAt(item.m_gridPos);
            Click(KeyCode.Mouse1);
            return item;
        }

        public static void Drop(ItemDrop.ItemData item)
        {
            Me.UnequipItem(item);
            Me.GetInventory().RemoveItem(item);
        }

        // A key or mouse button goes down and up in one frame.
        public static void Click(KeyCode key)
        {
            Input.Tap(key);
            Frame.Step();
        }

        // Sets a setting for the length of a using block.
        public static IDisposable Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _restore;
            public Undo(Action restore) { _restore = restore; }
            public void Dispose() => _restore();
        }
    }
}
