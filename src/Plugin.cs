/*
 * Sets up a BepInEx plugin that binds settings for turning boss-gated EpicLoot drops into
 * unidentified items and for locking their identification, then installs Harmony patches only when
 * EpicLoot is present. Awake binds every config entry before checking for EpicLoot, so the
 * settings exist even when patching is skipped. The static logger and config entries are shared
 * state read by the patching code. Two parsers turn the comma-separated biome settings into
 * case-insensitive lookups keyed by biome name.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace GatedLootUnidentified
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(EPICLOOT_GUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id passed to Patches.Apply.
        /// </summary>
        public const string GUID = "dordaren.gatedlootunidentified";
        public const string NAME = "GatedLootUnidentified";
        public const string VERSION = "1.1.0";
        private const string EPICLOOT_GUID = "randyknapp.mods.epicloot";

        /// <summary>
        /// Assigned in Awake; stays null until the plugin wakes.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> GatedDropsBecomeUnidentified;
        internal static ConfigEntry<float> GatedDropChance;
        internal static ConfigEntry<bool> BlockIdentifyUntilBossKilled;
        internal static ConfigEntry<string> UnlockCosts;
        internal static ConfigEntry<float> PerItemCostFraction;
        internal static ConfigEntry<bool> AllowPerItemPayment;
        internal static ConfigEntry<bool> RequireTableLevel;
        internal static ConfigEntry<string> TableLevelByBiome;
        internal static ConfigEntry<bool> Verbose;

        private void Awake()
        {
            Log = Logger;

            GatedDropsBecomeUnidentified = Config.Bind("Drops", "GatedDropsBecomeUnidentified", true,
                "When EpicLoot rolls an item that is gated behind a boss you have not killed, drop it as an unidentified item of its " +
                "real tier instead of downgrading it to current-tier gear.");

            GatedDropChance = Config.Bind("Drops", "GatedDropChance", 1.0f,
                "Fraction (0-1) of such gated drops that become unidentified. The rest are downgraded as EpicLoot normally does.");

            BlockIdentifyUntilBossKilled = Config.Bind("Identify", "BlockIdentifyUntilBossKilled", true,
                "Lock identifying an unidentified item until its biome boss is dead, the tier is unlocked at the table, or the per-item fee is paid. " +
                "Off = EpicLoot's default (identifies as lower-tier loot).");

            UnlockCosts = Config.Bind("Identify", "UnlockCosts",
                "BlackForest:Bronze:20,Swamp:Iron:30,Mountain:Silver:40,Plains:BlackMetal:40,Mistlands:Eitr:20,AshLands:FlametalNew:20,DeepNorth:Gold:20",
                "Permanent, world-wide unlock cost per biome as Biome:ItemPrefab:Amount. Paid once at the enchanting table with the Unlock " +
                "button; afterwards everyone can identify that tier without the boss kill.");

            PerItemCostFraction = Config.Bind("Identify", "PerItemCostFraction", 0.1f,
                "Identify a single locked item by paying this fraction of the biome's unlock cost (rounded up, minimum 1) on top of the " +
                "normal identify cost.");

            AllowPerItemPayment = Config.Bind("Identify", "AllowPerItemPayment", true, "Allow the per-item payment path.");

            RequireTableLevel = Config.Bind("Identify", "RequireTableLevel", false,
                "Additionally require the table's Sacrifice feature level to reach the value in TableLevelByBiome. This is a hard lock that " +
                "no payment bypasses.");

            TableLevelByBiome = Config.Bind("Identify", "TableLevelByBiome",
                "Meadows:0,BlackForest:1,Ocean:1,Swamp:2,Mountain:3,Plains:4,Mistlands:5,AshLands:6,DeepNorth:7",
                "Minimum Sacrifice feature level per biome, as Biome:Level pairs. Only used when RequireTableLevel is on.");

            Verbose = Config.Bind("General", "Verbose", false, "Log drop conversions, refusals, payments and unlocks.");

            // EpicLoot is only a soft dependency, so the plugin still loads without it. Here it
            // stops after binding config and applies no patches.
            if (!Chainloader.PluginInfos.TryGetValue(EPICLOOT_GUID, out _))
            {
                Log.LogInfo($"{NAME} idle: EpicLoot not loaded.");
                return;
            }

            // Any exception from patching is caught and logged as an error, so a patch failure
            // does not escape Awake.
            try
            {
                Patches.Apply(new Harmony(GUID));
                Log.LogInfo($"{NAME} {VERSION} active with EpicLoot {Chainloader.PluginInfos[EPICLOOT_GUID].Metadata.Version}.");
            }
            catch (Exception e)
            {
                Log.LogError($"{NAME} failed to patch EpicLoot (its internals probably changed): {e}");
            }
        }

        /// <summary>
        /// Splits the setting on commas, then each entry on colons. Entries without exactly two
        /// parts or with a non-integer level are skipped. Names are trimmed, and a later duplicate
        /// biome overwrites an earlier one. For example, "Swamp:2, mountain:3" yields Swamp=2 and
        /// mountain=3, and mountain is found under "Mountain" too. A null or empty setting gives an
        /// empty map.
        /// </summary>
        internal static Dictionary<string, int> ParseLevelMap()
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var pair in (TableLevelByBiome.Value ?? "").Split(','))
            {
                var parts = pair.Split(':');

                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out var level))
                {
                    result[parts[0].Trim()] = level;
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs an item prefab name with the count required to unlock one biome's tier.
        /// </summary>
        internal struct UnlockCost
        {
            public string Item;
            public int Amount;
        }

        /// <summary>
        /// Works like ParseLevelMap but needs exactly three parts and a positive amount. For
        /// example, "Swamp:Iron:30" maps Swamp to Iron×30, while "Swamp:Iron:0" or "Swamp:Iron" is
        /// dropped. Biomes left out of the result have no unlock cost entry.
        /// </summary>
        internal static Dictionary<string, UnlockCost> ParseUnlockCosts()
        {
            var result = new Dictionary<string, UnlockCost>(StringComparer.OrdinalIgnoreCase);

            foreach (var pair in (UnlockCosts.Value ?? "").Split(','))
            {
                var parts = pair.Split(':');

                if (parts.Length == 3 && int.TryParse(parts[2].Trim(), out var amount) && amount > 0)
                {
                    result[parts[0].Trim()] = new UnlockCost { Item = parts[1].Trim(), Amount = amount };
                }
            }

            return result;
        }
    }
}
