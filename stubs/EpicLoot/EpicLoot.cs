// Stand-in for EpicLoot, the loot mod that the plugin patches: gating of items by the bosses the
// world has killed, the drop-type roll, identifying unidentified items at the enchanting table and
// the table's sacrifice panel. The methods the plugin patches keep the names and types it binds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot.GatedItemType;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Biome = Heightmap.Biome;

namespace EpicLoot
{
    public enum GatedItemTypeMode
    {
        Unlimited,
        BossKillUnlocksBiome
    }

    public enum LootDropType
    {
        NoDrop,
        Normal,
        Unidentified
    }

    public class LootDrop
    {
        public string Item;
    }

    public class EpicLoot
    {
        // EpicLoot's own gating setting.
        public static GatedItemTypeMode ItemGatingMode = GatedItemTypeMode.BossKillUnlocksBiome;

        public static GatedItemTypeMode GetGatedItemTypeMode()
        {
            return ItemGatingMode;
        }

        // Gear can be magic; materials cannot.
        public static bool IsAllowedMagicItemType(ItemDrop.ItemData item)
        {
            return item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material;
        }
    }

    public static class LootRoller
    {
        public static bool CheatDisableGating;

        // An item gated behind a boss the world has not killed gives no drop.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LootDropType SelectDropType(LootDrop lootDrop, bool rerolled, bool cheatsActive)
        {
            if (!CheatDisableGating && !GatedItemTypeHelper.IsItemAvailableUngated(lootDrop.Item, EpicLoot.GetGatedItemTypeMode()))
                return LootDropType.NoDrop;
            return LootDropType.Normal;
        }
    }

    public static class ItemDataExtensions
    {
        // Unidentified items are the prefabs "Unidentified<Biome>", one for each biome.
        public const string UnidentifiedPrefix = "Unidentified";

        public static bool IsUnidentified(this ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(UnidentifiedPrefix);
        }
    }

    // The local player's inventory, counted and changed by prefab name.
    public class InventoryManagement
    {
        public static InventoryManagement Instance { get; } = new InventoryManagement();

        private static List<ItemDrop.ItemData> Items => Player.m_localPlayer.m_inventory;

        public int CountItem(string prefab)
        {
            return Items.Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        }

        public ItemDrop.ItemData GiveItem(string prefab, int amount)
        {
            var item = ObjectDB.instance.CreateItem(prefab, amount);
            Items.Add(item);
            return item;
        }

        // Takes the amount from the prefab's stacks; an emptied stack leaves the inventory.
        public void RemoveItem(string prefab, int amount)
        {
            foreach (var item in Items.Where(i => i.m_dropPrefab.name == prefab).ToList())
            {
                int taken = Math.Min(amount, item.m_stack);
                item.m_stack -= taken;
                amount -= taken;
                if (item.m_stack == 0) Items.Remove(item);
            }
        }
    }
}

namespace EpicLoot.GatedItemType
{
    public static class GatedItemTypeHelper
    {
        // EpicLoot's item info: the biome whose boss gates each item prefab.
        public static readonly Dictionary<string, Biome> ItemBiomes = new Dictionary<string, Biome>();

        // Tiers from lowest to highest; Meadows gear needs no boss.
        private static readonly Biome[] Tiers =
        {
            Biome.Meadows, Biome.BlackForest, Biome.Ocean, Biome.Swamp, Biome.Mountain, Biome.Plains,
            Biome.Mistlands, Biome.AshLands, Biome.DeepNorth
        };

        // The world key that killing a biome's boss sets.
        public static string BossKey(Biome biome)
        {
            return "defeated_" + biome;
        }

        public static bool UsesBossBiomeCap(GatedItemTypeMode mode)
        {
            return mode != GatedItemTypeMode.Unlimited;
        }

        // The biome itself when its boss is dead, else the nearest lower tier whose boss is.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Biome GetCurrentOrLowerBiomeByDefeatedBossSettings(Biome biome, GatedItemTypeMode mode)
        {
            if (!UsesBossBiomeCap(mode)) return biome;
            for (int i = Array.IndexOf(Tiers, biome); i > 0; i--)
            {
                if (ZoneSystem.instance.GetGlobalKey(BossKey(Tiers[i]))) return Tiers[i];
            }
            return Biome.Meadows;
        }

        public static bool IsItemAvailableUngated(string itemName, GatedItemTypeMode mode)
        {
            return !ItemBiomes.TryGetValue(itemName, out var biome) || GetCurrentOrLowerBiomeByDefeatedBossSettings(biome, mode) == biome;
        }
    }
}

namespace EpicLoot.Biomes
{
    public static class BiomeDataManager
    {
        public static string GetName(Biome biome)
        {
            return biome.ToString();
        }
    }
}

namespace EpicLoot.Crafting
{
    public static class EnchantHelper
    {
        public static Biome GetBiomeFromUnidentifiedItem(ItemDrop.ItemData item)
        {
            return (Biome)Enum.Parse(typeof(Biome), item.m_dropPrefab.name.Substring(ItemDataExtensions.UnidentifiedPrefix.Length));
        }
    }
}

namespace EpicLoot.CraftingV2
{
    public static class EnchantingUIController
    {
        private const int IdentifyCoinsPerItem = 10;

        // Each unidentified item rolls one piece of gear of its biome's tier, capped by the bosses
        // the world has killed, and is taken from the inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<InventoryItemListElement> LootRollSelectedItems(List<Tuple<ItemDrop.ItemData, int>> items)
        {
            var inventory = InventoryManagement.Instance;
            var rolled = new List<InventoryItemListElement>();
            foreach (var t in items.Where(t => t.Item1.IsUnidentified()))
            {
                var gear = GearOfCappedTier(t.Item1);
                for (int n = 0; n < t.Item2; n++)
                {
                    var pick = gear[(int)(UnityEngine.Random.value * gear.Count)];
                    rolled.Add(new InventoryItemListElement { Item = inventory.GiveItem(pick, 1) });
                }
                inventory.RemoveItem(t.Item1.m_dropPrefab.name, t.Item2);
            }
            return rolled;
        }

        // What identifying the selection can yield.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ItemDrop.ItemData> GetPotentialItemRollsByCategory(List<ItemDrop.ItemData> itemsSelected)
        {
            return itemsSelected.Where(i => i.IsUnidentified()).SelectMany(GearOfCappedTier).Distinct()
                .Select(prefab => ObjectDB.instance.CreateItem(prefab, 1)).ToList();
        }

        // The stock identify cost: coins for each unidentified item, scaled by the table's catch
        // rate. Every category costs the same.
        public static List<InventoryItemListElement> GetIdentifyCostForCategory(string category, List<Tuple<ItemDrop.ItemData, int>> items, float catchRate)
        {
            int count = items.Where(t => t.Item1.IsUnidentified()).Sum(t => t.Item2);
            var cost = new List<InventoryItemListElement>();
            if (count > 0) cost.Add(new InventoryItemListElement { Item = ObjectDB.instance.CreateItem("Coins", Mathf.CeilToInt(count * IdentifyCoinsPerItem * catchRate)) });
            return cost;
        }

        // The gear prefabs of the tier that the item's biome is capped to.
        private static List<string> GearOfCappedTier(ItemDrop.ItemData unidentified)
        {
            var tier = GatedItemTypeHelper.GetCurrentOrLowerBiomeByDefeatedBossSettings(
                EnchantHelper.GetBiomeFromUnidentifiedItem(unidentified), EpicLoot.GetGatedItemTypeMode());
            return GatedItemTypeHelper.ItemBiomes
                .Where(kv => kv.Value == tier && EpicLoot.IsAllowedMagicItemType(ObjectDB.instance.GetItemPrefab(kv.Key).GetComponent<ItemDrop>().m_itemData))
                .Select(kv => kv.Key).ToList();
        }
    }
}

namespace EpicLoot_UnityLib
{
    public enum EnchantingFeature
    {
        Sacrifice
    }

    public interface IListElement
    {
        ItemDrop.ItemData GetItem();
    }

    public class InventoryItemListElement : IListElement
    {
        public ItemDrop.ItemData Item;

        public ItemDrop.ItemData GetItem()
        {
            return Item;
        }
    }

    public class EnchantingTableUI
    {
        public static EnchantingTableUI instance;

        public EnchantingTable SourceTable;
    }

    public class EnchantingTable
    {
        public readonly Dictionary<EnchantingFeature, int> FeatureLevels = new Dictionary<EnchantingFeature, int>();

        public int GetFeatureLevel(EnchantingFeature feature)
        {
            return FeatureLevels.TryGetValue(feature, out var level) ? level : 0;
        }

        // The feature's value at this level and at the next: a percentage that rises 5 a level.
        public Tuple<float, float> GetFeatureCurrentValue(EnchantingFeature feature)
        {
            int level = GetFeatureLevel(feature);
            return Tuple.Create(5f * level, 5f * (level + 1));
        }
    }

    // A list of item rows; the panel's available items are also selected, each with a count.
    public class MultiSelectItemList
    {
        private readonly Action _onSelectionChanged;
        private readonly List<Tuple<IListElement, int>> _selected = new List<Tuple<IListElement, int>>();

        public MultiSelectItemList(Action onSelectionChanged)
        {
            _onSelectionChanged = onSelectionChanged;
        }

        public List<IListElement> Items { get; private set; } = new List<IListElement>();

        public void SetItems(List<IListElement> items)
        {
            Items = items;
        }

        public List<Tuple<T, int>> GetSelectedItems<T>()
        {
            return _selected.Select(s => Tuple.Create((T)s.Item1, s.Item2)).ToList();
        }

        // What the player does by ticking an item and setting its count.
        public void Select(IListElement item, int count)
        {
            _selected.Add(Tuple.Create(item, count));
            _onSelectionChanged();
        }

        public void ClearSelection()
        {
            _selected.Clear();
            _onSelectionChanged();
        }
    }

    // The enchanting table's sacrifice panel; in identify mode (1) it identifies unidentified items.
    public class SacrificeUI : MonoBehaviour
    {
        public MultiSelectItemList AvailableItems;
        public MultiSelectItemList CostList;
        public Button MainButton;
        public TMP_Text Explainer;
        public TMP_Dropdown IdentifyStyle;
        private int _sacrificeMode = 1;

        // Lays the panel out as its prefab does: the explainer, the identify style and a main
        // button with its label, placed under the panel.
        private void Awake()
        {
            AvailableItems = new MultiSelectItemList(OnSelectedItemsChanged);
            CostList = new MultiSelectItemList(null);
            Explainer = gameObject.AddComponent<TMP_Text>();
            IdentifyStyle = gameObject.AddComponent<TMP_Dropdown>();
            IdentifyStyle.options.Add(new TMP_Dropdown.OptionData { text = "Random" });

            var button = new GameObject("MainButton");
            var rect = button.AddComponent<RectTransform>();
            rect.rect = new Rect(40f);
            rect.parent = transform;
            new GameObject("Label").AddComponent<TMP_Text>().transform.parent = rect;
            MainButton = button.AddComponent<Button>();
            MainButton.onClick.AddPersistentListener(OnMainButtonClicked);
        }

        // The tab the player picks: 1 identifies, the others sacrifice.
        public void SetMode(int mode)
        {
            _sacrificeMode = mode;
            OnSelectedItemsChanged();
        }

        private List<Tuple<ItemDrop.ItemData, int>> SelectedItems()
        {
            return AvailableItems.GetSelectedItems<IListElement>().Select(x => Tuple.Create(x.Item1.GetItem(), x.Item2)).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSelectedItemsChanged()
        {
            var items = SelectedItems();
            if (_sacrificeMode != 1)
            {
                // Sacrificing has no cost; it needs only a selection.
                Explainer.text = "";
                CostList.SetItems(new List<IListElement>());
                MainButton.interactable = items.Count > 0;
                return;
            }

            float catchRate = 1f - EnchantingTableUI.instance.SourceTable.GetFeatureCurrentValue(EnchantingFeature.Sacrifice).Item1 / 100f;
            var cost = EnchantingUIController.GetIdentifyCostForCategory(IdentifyStyle.options[IdentifyStyle.value].text, items, catchRate);
            CostList.SetItems(cost.Cast<IListElement>().ToList());
            var rolls = EnchantingUIController.GetPotentialItemRollsByCategory(items.Select(t => t.Item1).ToList());
            Explainer.text = "Identifying can yield: " + string.Join(", ", rolls.Select(r => Localization.instance.Localize(r.m_shared.m_name)));
            MainButton.interactable = items.Count > 0 && cost.All(c => InventoryManagement.Instance.CountItem(c.Item.m_dropPrefab.name) >= c.Item.m_stack);
        }

        private void OnMainButtonClicked()
        {
            if (_sacrificeMode != 1) return;
            // A refused identify returns null and leaves the selection as it was.
            if (EnchantingUIController.LootRollSelectedItems(SelectedItems()) != null) AvailableItems.ClearSelection();
        }
    }
}
