// Stand-in for the game's own types: biomes, item prefabs and their data, the local player with
// what they hold and the messages they are shown, the world's global keys, the item database and
// the localization table.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Heightmap
{
    public enum Biome
    {
        None,
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        AshLands,
        DeepNorth,
        Ocean
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();

        // A copy of the item; the shared data stays shared, as it is for every item of a prefab.
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public enum ItemType
        {
            Material,
            Weapon
        }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
        }
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool m_noPlacementCost;

    // The last message shown to the player, localized as the hud shows it.
    public string LastMessage { get; private set; }

    public void Message(MessageHud.MessageType type, string msg)
    {
        LastMessage = Localization.instance.Localize(msg);
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    private readonly HashSet<string> _globalKeys = new HashSet<string>();

    public bool GetGlobalKey(string name)
    {
        return _globalKeys.Contains(name);
    }

    public void SetGlobalKey(string name)
    {
        _globalKeys.Add(name);
    }
}

public class ObjectDB
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(prefab => prefab.name == name);
    }

    // A new item of the prefab, as a drop or a crafted stack carries it.
    public ItemDrop.ItemData CreateItem(string name, int stack)
    {
        var prefab = GetItemPrefab(name);
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        return item;
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    // "$token" -> the word shown for it.
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
    }
}
