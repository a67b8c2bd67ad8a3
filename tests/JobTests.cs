// Each job played through the plugin as the loader starts it, on a new world for each test.
// Harmony's patches last for the whole process, so the plugin is started with EpicLoot once and the
// tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.GatedItemType;
using EpicLoot_UnityLib;
using GatedLootUnidentified.Example;
using HarmonyLib;
using TMPro;
using UnityEngine.UI;
using Xunit;
using Biome = Heightmap.Biome;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GatedLootUnidentified.Tests
{
    /// <summary>
    /// Plays the plugin's gated-loot jobs through the EpicLoot entry points it patches, and checks
    /// return values, player messages, inventory counts and panel state. The static constructor
    /// loads the world once inside a fresh temp directory and keeps the console output of that
    /// start. Each instance then builds a new panel, resets the gating mode and restarts the plugin
    /// idle, so no setting or mode change carries over between tests. The tests change settings,
    /// give items to the local inventory and call the patched methods. Small helpers build identify
    /// inputs, read the cost list and find the unlock button.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// One mode serves both as the world's gating mode and as the mode the Capped helper asks
        /// EpicLoot about, so the two always agree.
        /// </summary>
        private const GatedItemTypeMode Capping = GatedItemTypeMode.BossKillUnlocksBiome;
        /// <summary>
        /// Only the start test reads this log, looking for the message written when the plugin
        /// started alongside EpicLoot.
        /// </summary>
        private static readonly string StartLog;
        private readonly SacrificeUI _panel;
        private readonly InventoryManagement _inventory = InventoryManagement.Instance;

        static JobTests()
        {
            // Relative paths such as the config file read in the start test resolve inside this
            // throwaway directory.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            StartLog = Logged(World.Load);
        }

        public JobTests()
        {
            _panel = World.Create();
            // This is reset on every construction because a test switches the mode to Unlimited,
            // and that change would otherwise leak into later tests.
            EpicLoot.EpicLoot.ItemGatingMode = Capping;
            StartIdle();
        }

        // Started without EpicLoot, the plugin binds every setting afresh from its config file and
        // patches nothing, so each test begins from the settings in the file.
        private static string StartIdle()
        {
            // The entry is removed so the plugin finds EpicLoot missing and binds settings without
            // patching. The saved entry is put back in the finally block even if loading throws.
            var epicLoot = Chainloader.PluginInfos[World.EpicLootGuid];
            Chainloader.PluginInfos.Remove(World.EpicLootGuid);
            try { return Logged(() => Chainloader.LoadPlugin(typeof(Plugin))); }
            finally { Chainloader.PluginInfos[World.EpicLootGuid] = epicLoot; }
        }

        private static string Logged(Action start)
        {
            // Console output is redirected into a StringWriter while start runs, and the original
            // writer is restored even on an exception. In that case the exception propagates and
            // no log is returned.
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { start(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        private static Biome Capped(Biome biome)
        {
            // Tests expect Meadows for Swamp while the Swamp tier is still locked, so a Meadows
            // result shows that nothing was unlocked.
            return GatedItemTypeHelper.GetCurrentOrLowerBiomeByDefeatedBossSettings(biome, Capping);
        }

        private List<Tuple<ItemDrop.ItemData, int>> Swamp(int count)
        {
            // At least one item is always given, but the requested count is kept, so Swamp(0)
            // pairs a real item with a count of 0.
            return new List<Tuple<ItemDrop.ItemData, int>> { Tuple.Create(_inventory.GiveItem("UnidentifiedSwamp", Math.Max(1, count)), count) };
        }

        private void SelectSwampItem()
        {
            _inventory.GiveItem("Coins", 10);
            // The 10 Coins show up as the "10 Coins" cost row in the panel tests, next to any Iron
            // fee.
            _panel.AvailableItems.Select(new InventoryItemListElement { Item = _inventory.GiveItem("UnidentifiedSwamp", 1) }, 1);
        }

        private string[] CostRows()
        {
            // Formats each row as "stack prefab", for example "3 Iron".
            return _panel.CostList.Items.Select(r => $"{r.GetItem().m_stack} {r.GetItem().m_dropPrefab.name}").ToArray();
        }

        private Button UnlockButton()
        {
            // The button is found by name among the main button's siblings. Transform.Find returns
            // null if no child has that name, and the GetComponent call would then throw.
            return _panel.MainButton.transform.parent.Find("DordarenUnlockTierButton").GetComponent<Button>();
        }

        [Fact]
        public void Start_BindsTheConfigFile_AndPatchesOnlyWithEpicLoot()
        {
            // Only prefixes and postfixes owned by the plugin's GUID are counted, not transpilers
            // or finalizers.
            int Patches() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .Sum(info => info.Prefixes.Concat(info.Postfixes).Count(p => p.owner == Plugin.GUID));

            Assert.Contains("GatedLootUnidentified 1.1.0 active with EpicLoot 0.11.4.", StartLog);
            Assert.Equal(new[] { "GetCurrentOrLowerBiomeByDefeatedBossSettings", "GetPotentialItemRollsByCategory", "LootRollSelectedItems", "OnSelectedItemsChanged", "SelectDropType" },
                Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID)).Select(m => m.Name).OrderBy(n => n));
            // Five methods carry seven patches, so at least one method has more than one.
            Assert.Equal(7, Patches());

            var file = Path.Combine("BepInEx", "config", "dordaren.gatedlootunidentified.cfg");
            var written = File.ReadAllText(file);
            // Counts uncommented "key = value" lines, which gives the nine bound settings.
            Assert.Equal(9, written.Split('\n').Count(line => !line.StartsWith("#") && line.Contains(" = ")));
            try
            {
                // If the file has no "GatedDropChance = 1" text, Replace changes nothing and the
                // assertion on 0.25 fails.
                File.WriteAllText(file, written.Replace("GatedDropChance = 1", "GatedDropChance = 0.25"));
                Assert.Contains("GatedLootUnidentified idle: EpicLoot not loaded.", StartIdle());
                Assert.Equal(0.25f, Plugin.GatedDropChance.Value);
                // The idle restart reads the edited value but adds no patches, and the earlier
                // patches persist for the process, so the count stays at 7.
                Assert.Equal(7, Patches());
            }
            finally { File.WriteAllText(file, written); }
        }

        [Fact]
        public void Settings_SkipMalformedEntries_KeepTheLastRepeat_AndDropAmountsBelowOne()
        {
            // "swamp : 5" is trimmed and upper-cased to SWAMP and overrides the earlier 2. Plains
            // has no level, x is not a number, and Ocean:1:2 has too many parts, which leaves one
            // entry.
            Plugin.TableLevelByBiome.Value = "Swamp:2, swamp : 5,Plains,Mountain:x,Ocean:1:2";
            var levels = Plugin.ParseLevelMap();
            Assert.Single(levels);
            Assert.Equal(5, levels["SWAMP"]);

            // The second Swamp entry wins with a trimmed "Silver" and 10. Amounts of 0 and -4 are
            // dropped, Chitin has no amount and x is not a number.
            Plugin.UnlockCosts.Value = "Swamp:Iron:30,swamp: Silver :10,Plains:BlackMetal:0,Mountain:Silver:-4,Ocean:Chitin,Meadows:Wood:x";
            var costs = Plugin.ParseUnlockCosts();
            Assert.Single(costs);
            Assert.Equal(("Silver", 10), (costs["SWAMP"].Item, costs["SWAMP"].Amount));

            Plugin.TableLevelByBiome.Value = "";
            Plugin.UnlockCosts.Value = "";
            Assert.Empty(Plugin.ParseLevelMap());
            Assert.Empty(Plugin.ParseUnlockCosts());
        }

        [Fact]
        public void GatedDrop_ComesBackUnidentified_UntilTheBossDies()
        {
            var drop = new LootDrop { Item = "MaceIron" };
            // With no Swamp boss key set, an iron mace drop is turned into an unidentified one.
            Assert.Equal(LootDropType.Unidentified, LootRoller.SelectDropType(drop, false, false));
            ZoneSystem.instance.SetGlobalKey(GatedItemTypeHelper.BossKey(Biome.Swamp));
            Assert.Equal(LootDropType.Normal, LootRoller.SelectDropType(drop, false, false));
        }

        [Fact]
        public void GatedDrop_IsLeftAlone_ForCheatsMaterialsChanceZeroOrTheSettingOff()
        {
            var mace = new LootDrop { Item = "MaceIron" };
            // Setting either flag to true leaves the drop at NoDrop, as does a non-gated material
            // such as Iron.
            Assert.Equal(LootDropType.NoDrop, LootRoller.SelectDropType(mace, true, false));
            Assert.Equal(LootDropType.NoDrop, LootRoller.SelectDropType(mace, false, true));
            Assert.Equal(LootDropType.NoDrop, LootRoller.SelectDropType(new LootDrop { Item = "Iron" }, false, false));
            Plugin.GatedDropChance.Value = 0f;
            Assert.Equal(LootDropType.NoDrop, LootRoller.SelectDropType(mace, false, false));
            Plugin.GatedDropChance.Value = 1f;
            Plugin.GatedDropsBecomeUnidentified.Value = false;
            Assert.Equal(LootDropType.NoDrop, LootRoller.SelectDropType(mace, false, false));
            EpicLoot.EpicLoot.ItemGatingMode = GatedItemTypeMode.Unlimited;
            // With gating Unlimited the result is Normal, even with GatedDropsBecomeUnidentified
            // off.
            Assert.Equal(LootDropType.Normal, LootRoller.SelectDropType(mace, false, false));
        }

        [Fact]
        public void Identify_LockedItem_IsRefusedUntilTheFeeIsHeld_ThenRollsItsOwnTier()
        {
            var items = Swamp(1);
            // A null result means the roll was refused. The message shows a 3 Iron fee for one
            // item.
            Assert.Null(EnchantingUIController.LootRollSelectedItems(items));
            Assert.Equal("Locked: you cannot afford the identify fee (3 Iron).", Player.m_localPlayer.LastMessage);

            _inventory.GiveItem("Iron", 5);
            // The fee is paid, so the mace rolls at the Swamp tier rather than the capped
            // KnifeFlint. It takes 3 of the 5 Iron and consumes the unidentified item.
            Assert.Equal("MaceIron", Assert.Single(EnchantingUIController.LootRollSelectedItems(items)).Item.m_dropPrefab.name);
            Assert.Equal(2, _inventory.CountItem("Iron"));
            Assert.Equal(0, _inventory.CountItem("UnidentifiedSwamp"));
        }

        [Fact]
        public void Identify_Refusals_TakeNothing_AndLeaveNoBypass()
        {
            _inventory.GiveItem("Iron", 30);
            var items = Swamp(1);
            void Refused(string message)
            {
                // Every refusal returns null, keeps all 30 Iron and leaves Swamp capped, so no
                // path charges or unlocks anything.
                Assert.Null(EnchantingUIController.LootRollSelectedItems(items));
                Assert.Equal(message, Player.m_localPlayer.LastMessage);
                Assert.Equal(30, _inventory.CountItem("Iron"));
                Assert.Equal(Biome.Meadows, Capped(Biome.Swamp));
            }

            Plugin.RequireTableLevel.Value = true;
            Refused("Sacrifice level 2 required to identify Swamp gear (table is level 0).");
            // A table at the required level passes that lock, so the next reason shows.
            EnchantingTableUI.instance.SourceTable.FeatureLevels[EnchantingFeature.Sacrifice] = 2;
            // Swamp now has no cost entry, because only BlackForest is configured.
            Plugin.UnlockCosts.Value = "BlackForest:Bronze:20";
            Refused("No unlock cost configured for Swamp gear.");
            Plugin.AllowPerItemPayment.Value = false;
            Refused("Locked: defeat the Swamp boss or unlock the tier at this table first.");
        }

        [Fact]
        public void Identify_Fee_SumsOverItemsAndStacks_IsNotTakenWhenNothingRolls_OrUnderTheCheat()
        {
            _inventory.GiveItem("Iron", 20);
            // A count of 0 rolls nothing and takes none of the 20 Iron.
            Assert.Empty(EnchantingUIController.LootRollSelectedItems(Swamp(0)));
            Assert.Equal(20, _inventory.CountItem("Iron"));

            // The stacks add up to three items, so the fee is 3 × 3 = 9 Iron and 20 − 9 = 11 Iron
            // remain.
            var items = Swamp(2).Concat(Swamp(1)).ToList();
            Assert.Equal(3, EnchantingUIController.LootRollSelectedItems(items).Count);
            Assert.Equal(11, _inventory.CountItem("Iron"));

            // Under the no-cost cheat a fee beyond the 11 Iron held is affordable, and none is taken.
            Player.m_localPlayer.m_noPlacementCost = true;
            // Four items would cost 12 Iron, one more than the 11 held.
            Assert.Equal(4, EnchantingUIController.LootRollSelectedItems(Swamp(4)).Count);
            Assert.Equal(11, _inventory.CountItem("Iron"));
        }

        [Fact]
        public void Preview_ShowsThePayableTier_ThenCapsAgain()
        {
            var items = Swamp(1).Select(t => t.Item1).ToList();
            // With per-item payment allowed, the preview shows the Swamp tier, but Capped still
            // returns Meadows, so previewing unlocks nothing.
            Assert.Equal("MaceIron", Assert.Single(EnchantingUIController.GetPotentialItemRollsByCategory(items)).m_dropPrefab.name);
            Assert.Equal(Biome.Meadows, Capped(Biome.Swamp));
            Plugin.AllowPerItemPayment.Value = false;
            // Without payment the preview falls back to the capped Meadows item.
            Assert.Equal("KnifeFlint", Assert.Single(EnchantingUIController.GetPotentialItemRollsByCategory(items)).m_dropPrefab.name);
        }

        [Fact]
        public void Panel_ShowsTheLockAndFee_AndEnablesIdentifyOnlyWhenPayable()
        {
            SelectSwampItem();
            Assert.Equal("Identifying can yield: Iron mace\n<color=#ff7a7a>Swamp boss not defeated.</color> Identify fee: 3 Iron per item, " +
                "or unlock Swamp permanently for 30 Iron.", _panel.Explainer.text);
            Assert.Equal(new[] { "10 Coins", "3 Iron" }, CostRows());
            // With no Iron the fee cannot be paid. After 3 Iron are given and mode 1 is set again,
            // the button is enabled with exactly the fee held.
            Assert.False(_panel.MainButton.interactable);

            _inventory.GiveItem("Iron", 3);
            _panel.SetMode(1);
            Assert.True(_panel.MainButton.interactable);
        }

        [Fact]
        public void Panel_WithoutPayment_UnderTheLevelLock_AndInOtherModes()
        {
            _inventory.GiveItem("Iron", 40);
            Plugin.AllowPerItemPayment.Value = false;
            SelectSwampItem();
            // Even with 40 Iron, turning per-item payment off leaves only the lock text and the
            // unlock button.
            Assert.EndsWith("\n<color=#ff7a7a>Swamp boss not defeated.</color> Locked until the boss is killed or the tier is unlocked.", _panel.Explainer.text);
            Assert.False(_panel.MainButton.interactable);
            Assert.True(UnlockButton().gameObject.activeSelf);

            Plugin.RequireTableLevel.Value = true;
            _panel.SetMode(1);
            // The table-level lock replaces the boss text and hides the unlock button.
            Assert.EndsWith("\nSacrifice level 2 required to identify Swamp gear (table is level 0).", _panel.Explainer.text);
            Assert.False(_panel.MainButton.interactable);
            Assert.False(UnlockButton().gameObject.activeSelf);

            _panel.SetMode(0);
            // In mode 0 the panel shows no lock text and the button stays enabled.
            Assert.Equal("", _panel.Explainer.text);
            Assert.True(_panel.MainButton.interactable);
            Assert.False(UnlockButton().gameObject.activeSelf);
        }

        [Fact]
        public void UnlockButton_PaysOnce_SetsTheWorldKey_AndFreesTheTier()
        {
            _inventory.GiveItem("Iron", 40);
            SelectSwampItem();
            var unlock = UnlockButton();
            // The label uses the default Swamp cost, 30 Iron.
            Assert.Equal("Unlock Swamp (30 Iron)", unlock.GetComponentInChildren<TMP_Text>(true).text);
            Assert.True(unlock.interactable);

            _panel.SetMode(1);
            unlock.onClick.Invoke();
            Assert.Equal("Swamp identification unlocked for this world.", Player.m_localPlayer.LastMessage);
            // The unlock takes 30 of the 40 Iron once, sets the world key and leaves the
            // unidentified item in place. The panel then drops the lock text and the Iron fee row.
            Assert.Equal(10, _inventory.CountItem("Iron"));
            Assert.True(ZoneSystem.instance.GetGlobalKey("dordaren_identify_unlocked_Swamp"));
            Assert.Equal(1, _inventory.CountItem("UnidentifiedSwamp"));
            Assert.Equal("Identifying can yield: Iron mace", _panel.Explainer.text);
            Assert.Equal(new[] { "10 Coins" }, CostRows());
            Assert.True(_panel.MainButton.interactable);

            // The unlock counts only while BlockIdentifyUntilBossKilled is on.
            Plugin.BlockIdentifyUntilBossKilled.Value = false;
            Assert.Equal(Biome.Meadows, Capped(Biome.Swamp));
        }
    }
}
