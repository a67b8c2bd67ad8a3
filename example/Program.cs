// The host's part, played as the game would: a small world, EpicLoot listed with the loader, the
// plugin loaded through the loader, then one step for each job, printing what the player sees.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.GatedItemType;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Biome = Heightmap.Biome;
using ItemType = ItemDrop.ItemData.ItemType;

namespace GatedLootUnidentified.Example
{
    /// <summary>
    /// Builds and inspects a throwaway game world for the walkthrough in Main. Its static
    /// registries (ItemBiomes and the translations) outlive each Create, which rewrites them with
    /// the same values.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// Main lists EpicLoot under this key so that it appears as an installed plugin before the
        /// plugin under test is loaded.
        /// </summary>
        public const string EpicLootGuid = "randyknapp.mods.epicloot";

        // Item prefabs: name, shown name, type, and the biome whose boss gates it (None: not gated).
        private static readonly (string Name, string Shown, ItemType Type, Biome Biome)[] Prefabs =
        {
            ("Coins", "Coins", ItemType.Material, Biome.None),
            ("Bronze", "Bronze", ItemType.Material, Biome.BlackForest),
            ("Iron", "Iron", ItemType.Material, Biome.Swamp),
            ("KnifeFlint", "Flint knife", ItemType.Weapon, Biome.Meadows),
            ("MaceIron", "Iron mace", ItemType.Weapon, Biome.Swamp),
            ("UnidentifiedSwamp", "Unidentified Swamp item", ItemType.Material, Biome.None),
        };

        // A new world: the item prefabs, a local player holding nothing, no boss killed, a table
        // at level 0 and its sacrifice panel.
        public static SacrificeUI Create()
        {
            // A new ObjectDB, ZoneSystem and Player on each call is what lets a later section
            // start over, with no boss killed and an empty inventory.
            ObjectDB.instance = new ObjectDB();
            foreach (var p in Prefabs)
            {
                var prefab = new GameObject(p.Name);
                var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_" + p.Name;
                shared.m_itemType = p.Type;
                Localization.instance.m_translations["item_" + p.Name] = p.Shown;
                ObjectDB.instance.m_items.Add(prefab);
                // Coins and UnidentifiedSwamp stay out of ItemBiomes. They are never gated and
                // never picked as rolled gear, which leaves KnifeFlint for Meadows and MaceIron
                // for Swamp.
                if (p.Biome != Biome.None) GatedItemTypeHelper.ItemBiomes[p.Name] = p.Biome;
            }
            // InventoryManagement reads Player.m_localPlayer on every call, so the instance
            // fetched once in Main follows each new player.
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            ZoneSystem.instance = new ZoneSystem();
            // No feature levels are set, so the Sacrifice level is 0 and the panel's catch rate is
            // 1 - 0/100 = 1.
            EnchantingTableUI.instance = new EnchantingTableUI { SourceTable = new EnchantingTable() };
            // AddComponent runs the panel's Awake, which builds its lists, texts and MainButton.
            return new GameObject("SacrificeUI").AddComponent<SacrificeUI>();
        }

        // The loader's start: EpicLoot is listed, then the plugin is loaded.
        public static void Load()
        {
            // This runs before LoadPlugin, so the listing is already there when the plugin's Awake
            // runs.
            Chainloader.PluginInfos[EpicLootGuid] = new PluginInfo { Metadata = new BepInPlugin(EpicLootGuid, "EpicLoot", "0.11.4") };
            Chainloader.LoadPlugin(typeof(Plugin));
        }

        public static string Inventory()
        {
            // Localize turns "$item_Iron" into "Iron" through the translations that Create
            // registered.
            return string.Join(", ", Player.m_localPlayer.m_inventory.Select(i => $"{i.m_stack} {Localization.instance.Localize(i.m_shared.m_name)}"));
        }

        public static string Panel(SacrificeUI panel)
        {
            // For one unidentified item at catch rate 1, the stub's cost is ceil(1 * 10 * 1) = 10
            // Coins.
            var cost = panel.CostList.Items.Select(r => $"{r.GetItem().m_stack} {Localization.instance.Localize(r.GetItem().m_shared.m_name)}");
            return $"{panel.Explainer.text}\n  Cost: {string.Join(", ", cost)}\n  Identify enabled: {panel.MainButton.interactable}";
        }
    }

    public static class Program
    {
        public static void Main()
        {
            World.Create();
            World.Load();
            var inventory = InventoryManagement.Instance;

            Console.WriteLine("\nA drop gated behind the Swamp boss");
            var drop = new LootDrop { Item = "MaceIron" };
            // With no boss key set, the stub's walk down from Swamp finds no defeated tier and
            // returns Meadows. That differs from Swamp, so the unpatched roll is NoDrop.
            Console.WriteLine($"  Boss alive: an Iron mace drop rolls {LootRoller.SelectDropType(drop, false, false)}");
            // Sets "defeated_Swamp", after which Swamp caps to itself and the unpatched roll is
            // Normal.
            ZoneSystem.instance.SetGlobalKey(GatedItemTypeHelper.BossKey(Biome.Swamp));
            Console.WriteLine($"  Boss dead: the same drop rolls {LootRoller.SelectDropType(drop, false, false)}");

            Console.WriteLine("\nIdentifying a Swamp item while its boss lives");
            // A new world removes the Swamp key, so this section starts with the boss alive again.
            World.Create();
            var selection = new List<Tuple<ItemDrop.ItemData, int>> { Tuple.Create(inventory.GiveItem("UnidentifiedSwamp", 1), 1) };
            // A null result is printed as a refusal, and the player's last message gives the text
            // shown.
            var rolled = EnchantingUIController.LootRollSelectedItems(selection);
            Console.WriteLine($"  Without Iron: {(rolled == null ? "refused" : "identified")}: \"{Player.m_localPlayer.LastMessage}\"");
            inventory.GiveItem("Iron", 5);
            Console.WriteLine($"  Inventory before: {World.Inventory()}");
            // The result is dropped; the change shows in the inventory printed next.
            EnchantingUIController.LootRollSelectedItems(selection);
            Console.WriteLine($"  Inventory after:  {World.Inventory()}");

            Console.WriteLine("\nThe identify panel with a Swamp item selected");
            var panel = World.Create();
            // 50 Coins cover the stock identify cost of 10.
            inventory.GiveItem("Coins", 50);
            var swampItem = new InventoryItemListElement { Item = inventory.GiveItem("UnidentifiedSwamp", 1) };
            // Select calls OnSelectedItemsChanged, which fills the explainer, the cost list and
            // the button state.
            panel.AvailableItems.Select(swampItem, 1);
            Console.WriteLine($"  Without Iron: {World.Panel(panel)}");
            inventory.GiveItem("Iron", 3);
            // The player ticks the item again, which refreshes the panel.
            panel.AvailableItems.ClearSelection();
            // Selecting without clearing first would add a second entry for the same item and
            // double the counted items.
            panel.AvailableItems.Select(swampItem, 1);
            Console.WriteLine($"  With 3 Iron: {World.Panel(panel)}");

            Console.WriteLine("\nUnlocking the Swamp tier for the world");
            panel = World.Create();
            inventory.GiveItem("Coins", 50);
            inventory.GiveItem("Iron", 40);
            panel.AvailableItems.Select(new InventoryItemListElement { Item = inventory.GiveItem("UnidentifiedSwamp", 1) }, 1);
            // Find looks only among the direct children of the panel's transform, where Awake
            // placed MainButton.
            var unlock = panel.MainButton.transform.parent.Find("DordarenUnlockTierButton").GetComponent<Button>();
            // includeInactive true finds the label even if its object is inactive.
            Console.WriteLine($"  Button \"{unlock.GetComponentInChildren<TMP_Text>(true).text}\", enabled: {unlock.interactable}");
            unlock.onClick.Invoke();
            Console.WriteLine($"  Pressed: \"{Player.m_localPlayer.LastMessage}\"; inventory: {World.Inventory()}");
            Console.WriteLine($"  Panel: {World.Panel(panel)}");
            // Invoke runs the listeners whether or not MainButton is interactable.
            panel.MainButton.onClick.Invoke();
            Console.WriteLine($"  Identify pressed; inventory: {World.Inventory()}");
        }
    }
}
